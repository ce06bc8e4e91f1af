/*
 * Defines a versioning scheme: an identifier that class configurations select through
 * "vc_schemes", ordered levels that together form a version, branch properties, and a
 * synchronization level. The synchronization level marks which leading levels synchronize
 * branches. GetObjectVersion reads each level's property text in level order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Extensions;

namespace CyviRel.ComplianceKit.VersionControl
{
	[DataContract(Namespace = "")]
	[JsonConfEditor(
		NameMember = nameof(Name),
		HelpTextResourceId = "VersionControl_cVersioningScheme")]
	public class VersioningScheme
	{
		[DataMember(Order = 1)]
		[JsonConfEditor(
			IsRequired = true,
			HelpTextResourceId = "VersionControl_cVersioningScheme_pIdentifier",
			ClearOnCopy = true)]
		[VAF.Configuration.DynamicList.DynamicListMember(ListName = "vc_schemes")]
		public string Identifier
		{ get; set; }

		[DataMember(Order = 2)]
		[JsonConfEditor(
			HelpTextResourceId = "VersionControl_cVersioningScheme_pName",
			ClearOnCopy = true)]
		public string Name
		{ get; set; }

		[DataMember(Order = 3)]
		[JsonConfEditor(
			HelpTextResourceId = "VersionControl_cVersioningScheme_pDescription")]
		public string Description
		{ get; set; }

		[DataMember(Order = 4)]
		[JsonConfEditor(
			HelpTextResourceId = "VersionControl_cVersioningScheme_pSequence")]
		[MFDeprecated(MessageResourceId = nameof(Resources.TextResources.DeprecatedSchemeSequenceConfiguration), IsError = true)]
		public string Sequence
		{ get; set; }

		[DataMember(Order = 5)]
		[JsonConfEditor(
			DefaultValue = -1,
			HelpTextResourceId = "VersionControl_cVersioningScheme_pSynchronizationLevel",
			Label = "Synchronization Level")]
		public int SynchronizationLevel
		{
			get { return synchLevel; }
			// This setter and the Levels setter both recompute the level flags, so the result is
			// the same whichever one is set last during loading.
			set
			{
				synchLevel = value;
				SetSynchronizationLevel();
			}
		}
		private int synchLevel;

		[DataMember(Order = 6)]
		[JsonConfEditor(
			IsRequired = true,
			HelpTextResourceId = "VersionControl_cVersioningScheme_pLevels",
			ChildName = "Level")]
		public List<VersionLevel> Levels
		{
			get { return levels; }
			set
			{
				levels = value;
				SetSynchronizationLevel();
			}
		}
		private List<VersionLevel> levels;

		[DataMember(Order = 7)]
		[JsonConfEditor(
			HelpTextResourceId = "VersionControl_cVersioningScheme_pBranchProperties",
			Label = "Branch Properties",
			ChildName = "Branch Property")]
		public List<BranchProperty> BranchProperties
		{ get; set; }

		public VersioningScheme ()
		{
			// A value of -1 means no level synchronizes; Levels is still null at this point, so
			// only the field is set.
			SynchronizationLevel = -1;
		}

		public string [] GetObjectVersion (ObjVerEx objVerEx)
		{
			return
				Levels
				.Select (l => objVerEx.GetPropertyText (l.PropertyDef))
				.ToArray ();
		}

		void SetSynchronizationLevel ()
		{
			if (Levels == null)
			{
				return;
			}
			// Levels at indexes 0 through SynchronizationLevel synchronize. For example, a value
			// of 1 with three levels flags indexes 0 and 1 and clears index 2, and any negative
			// value clears them all.
			for (int i = 0; i < Levels.Count; i++)
			{
				Levels [i].SynchronizeBranches = SynchronizationLevel >= 0 && i <= SynchronizationLevel;
			}
		}
	}
}
