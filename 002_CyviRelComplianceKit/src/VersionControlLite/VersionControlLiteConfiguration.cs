/*
 * Top-level configuration holding the versioning schemes and workflows. It picks the scheme that
 * applies to an object version and has each scheme fill itself from the vault. Both lists start
 * empty, so lookups work on a new instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Common;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.VersionControlLite
{
    [DataContract(Namespace="")]
	[JsonConfEditor(HelpTextResourceId = "VersionControlLite_cVersionControlLiteConfiguration")]
	public class VersionControlLiteConfiguration : ComplianceKitBasicConfiguration
	{
        [DataMember(Order = 2)]
        [JsonConfEditor(HelpTextResourceId = "VersionControlLite_cVersionControlLiteConfiguration_pSchemes")]
        public List<VersioningScheme> Schemes
		{
			get;
			set;
		}

		[DataMember(Order = 3)]
		[JsonConfEditor(HelpTextResourceId = "VersionControlLite_cVersionControlLiteConfiguration_pWorkflows", ChildName = "Workflow")]
		public List<VersioningWorkflow> Workflows
		{
			get;
			set;
		}

		public VersionControlLiteConfiguration()
		{
			Schemes = new List<VersioningScheme>();
			Workflows = new List<VersioningWorkflow>();
		}

		/// <summary>
		/// Returns null for an object with no workflow (-1). Otherwise it returns the first scheme
		/// whose workflow ID and object type ID both match, so among duplicates the earlier entry
		/// wins, and with no match the result is null.
		/// </summary>
		public VersioningScheme GetScheme(ObjVerEx objVerEx)
		{
			if (objVerEx.Workflow == -1)
			{
				return null;
			}

			return Schemes.FirstOrDefault(s => s.Workflow.ID == objVerEx.Workflow && s.ObjType.ID == objVerEx.Type);
		}

        /// <summary>
        /// Skips null entries in Schemes and passes each scheme both the vault and this whole
        /// configuration.
        /// </summary>
        public void Fill(Vault vault)
        {
            Schemes.ForEach(s =>
            {
                if (s != null)
                {
					s.Fill(vault, this);
                }
            });
        }
	}
}
