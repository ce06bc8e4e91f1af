/*
 * Defines two activities run against a processed object. One creates a report object that carries
 * one extra property value; the other writes an end status and checks the object in. The merge
 * creation resolves its property by alias in the object's vault at run time, then hands the value
 * to the base creation routine. The check-in activity has no temporary files or vault setup to
 * handle.
 */
using System;
using System.Collections.Generic;
using CyviRel.VAF;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Domain.ConfigurationStorage;
using CyviRel.VAF.Configuration.Logging;
using CyviRel.VAF.Core;
using CyviRelAPI;
using static CyviRel.ComplianceKit.PDFProcessor.PDFProcessor;


namespace CyviRel.ComplianceKit.PDFProcessor
{
	/// <summary>
	/// Activity to create a report object of the given file.
	/// </summary>
	public class MergeReportObjectCreation : ReportObjectCreation
	{
		public String MergePropertyAlias { get; }
		public int? MergePropertyValue { get; }

		public MergeReportObjectCreation(AutoTempFile filePath, string title, int reportOutputClass, ObjVerEx processingInstruction, string mergePropertyAlias, int mergePropertyValue , ObjVerEx propertySource = null, String propertyCopy = null)
			: base(filePath, title, reportOutputClass, processingInstruction, false, false, propertySource, propertyCopy)
		{
			this.MergePropertyAlias = mergePropertyAlias;
			this.MergePropertyValue = mergePropertyValue;
		}

		public override IEnumerable<ObjVerEx> Execute(int originalUser, ObjVerEx objVerEx)
		{
			var vault = objVerEx.Vault;
			var values = new MFPropertyValuesBuilder(vault);
			var propertyDefId = vault.PropertyDefOperations.GetPropertyDefIDByAlias(MergePropertyAlias);
			// The data type is looked up so the builder adds the integer value under the
			// property's own type.
			var dataType = vault.PropertyDefOperations.GetPropertyDef(propertyDefId).DataType;

			values.Add(MergePropertyAlias, dataType, MergePropertyValue);

			// Created objects from the base routine are passed through lazily, one at a time.
			foreach (var x in CreateWithProperties(originalUser, objVerEx, values))
				yield return x;
		}
    }

    public class CheckInTargetObject : IObjectActivity
    {
        public Guid EndStatusGuid { get; private set; }

        public CheckInTargetObject(string endStatusGuid)
        {
            // Guid.Parse throws on a malformed string, so a bad end status fails at construction.
            EndStatusGuid = Guid.Parse(endStatusGuid);
        }

        public IEnumerable<ObjVerEx> Execute(int originalUser, ObjVerEx objVerEx)
        {
            // The status is set only when the PDF status property definition resolves in this
            // vault, so vaults without it are still saved and checked in.
            if (PDFProcessor.Properties.PDFStatus.Resolve(objVerEx.Vault, typeof(PropertyDef), false).IsResolved)
            {
                objVerEx.SetLookup(Properties.PDFStatus, EndStatusGuid.ToString("B"));
            }
            // Properties are saved before check-in so the status change is part of the checked-in
            // version.
            objVerEx.SaveProperties();
            objVerEx.CheckIn();
            yield return objVerEx;
        }

        public void DeleteTemporaryFiles()
        {
            // nothing to delete
        }

        public void VaultUpdate(Vault vault)
        {
            // nothing to update
        }
    }
}
