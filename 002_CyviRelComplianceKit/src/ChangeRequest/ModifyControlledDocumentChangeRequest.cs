/*
 * Handles a change request that modifies an existing controlled document by moving its significant
 * property values back and forth as the request's status changes. Check-in validation stops a
 * first version from starting out Approved, and once the request has left InProgress it stops the
 * controlled-document reference from changing. Entering InProgress copies the document's values
 * onto the request. Approve checks that required significant properties have values. Complete
 * writes the request's values to the document and to any targeted released versions. All three
 * steps share GetSignificantProperties, so the same property set travels in both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.ComplianceKit.Resources;
using CyviRel.ComplianceKit.VersionControl;
using CyviRel.VAF.Common;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.ChangeRequest
{
	public class ModifyControlledDocumentChangeRequest : DocumentChangeRequest
	{
		/// <summary>
		/// Typed view of the base ClassConf, relying on the constructor having passed this
		/// configuration type to the base.
		/// </summary>
		public ModifyControlledDocumentClassConfiguration ModifyControlledDocumentClassConf { get { return (ModifyControlledDocumentClassConfiguration)ClassConf; } }

		public ModifyControlledDocumentChangeRequest(ChangeRequestModule module, ObjVerEx objVer, ModifyControlledDocumentClassConfiguration classConf) : 
				base(module, objVer, classConf) {}

		protected override void ValidateCheckIn()
		{
			// With no previous version this is the request's first version, which may not be
			// created already Approved.
			if (ObjVerEx.PreviousVersion == null)
			{
				if (Status == ChangeRequestStatus.Approved)
					throw new Exception(TextResources.CannotCreateChangeRequestAsApproved);
			}
			else if (Status != ChangeRequestStatus.InProgress)
			{
				// Maps each guarded property alias to the message thrown when it changes; only the
				// controlled-document reference is guarded here.
				var properties = new Dictionary<object, string> {
					{ "M-Files.ChangeRequest.ControlledDocument", TextResources.ControlledDocumentChangedAfterApproval }
				};
				var objVerChanges = new ObjVerChanges(ObjVerEx);
				foreach (var p in properties.Keys)
				{
					if (objVerChanges.HasChanged(p))
						throw new Exception(properties[p]);
				}
			}
		}

		protected override void ActOnStatusChangeImpl(ChangeRequestStatus newStatus)
		{
			// Other statuses, such as Cancelled, need no work from this class.
			switch (newStatus)
			{
				case ChangeRequestStatus.InProgress:
					InProgress();
					break;
				case ChangeRequestStatus.Approved:
					Approve();
					break;
				case ChangeRequestStatus.Completed:
					Complete();
					break;
			}
		}

        public void Approve()
		{
            var controlledDocument = ObjVerEx.GetDirectReference("M-Files.ChangeRequest.ControlledDocument");

			// Without a controlled document there is nothing to check, so approval goes ahead.
			if (controlledDocument == null)
				return;

			var significantPropertyIDs = GetSignificantProperties(controlledDocument);

            var controlledDocVaultObjectClass = Vault.ClassOperations.GetObjectClass(controlledDocument.Class);
            var missingRequiredProperties = new List<string>();
			// A property is reported only if the document's class requires it, it is in the
			// significant set and the request has no value for it; a required property outside the
			// significant set is ignored.
			foreach (AssociatedPropertyDef apd in controlledDocVaultObjectClass.AssociatedPropertyDefs)
			{
				if (apd.Required &&
				   significantPropertyIDs.Contains(apd.PropertyDef) &&
                   !ObjVerEx.HasValue(apd.PropertyDef))
				{
					// Names are collected so that every missing property appears in one exception,
					// one per line.
					missingRequiredProperties.Add(Vault.PropertyDefOperations.GetPropertyDef(apd.PropertyDef).Name);
				}
            }

			if (missingRequiredProperties.Any())
				throw new Exception(string.Format(TextResources.ValueRequiredByControlledDoc, string.Join("\n", missingRequiredProperties)));

			// Targeting released versions is only allowed when the version control module has
			// property sync disabled; Complete checks this again.
			if (ObjVerEx.HasValue("M-Files.ChangeRequest.TargetReleasedVersions") && !((VersionControlConfiguration)Module.VersionControlModule.Configuration).DisablePropertySync)
				throw new Exception(TextResources.TargetReleasedVersionsAndActiveSyncNotAllowed);
		}

		public void Complete()
		{
			var controlledDocument = ObjVerEx.GetDirectReference("M-Files.ChangeRequest.ControlledDocument");
			if (controlledDocument == null)
				return;

			// An ID of -1 is treated as an unresolved alias and leaves the list of released
			// versions empty.
			var targetReleasedVersions = Vault.ResolveID(typeof(PropertyDef), "M-Files.ChangeRequest.TargetReleasedVersions");
			var templateLookups = targetReleasedVersions != -1 
				? ObjVerEx.GetDirectReferences(targetReleasedVersions)
				: new List<ObjVerEx>();

            var signficantPropertyDefIDs = GetSignificantProperties(controlledDocument);
            var excludedProperties = new List<int>();

            // Exclusions are gathered only when released versions are targeted, because they limit
            // only what those versions receive; the controlled document gets every value.
            if (templateLookups.Any())
			{
				var vcModuleConfig = (VersionControlConfiguration)Module.VersionControlModule.Configuration;
				if (!vcModuleConfig.DisablePropertySync)
					throw new Exception(TextResources.TargetReleasedVersionsAndActiveSyncNotAllowed);

				var vcClassConf = vcModuleConfig.GetClassConfiguration(Vault, controlledDocument.Class);
				if (vcClassConf.BlackListPropertiesFromControlledDoc != null)
				{
					// Both the controlled-document black list and the working-copy white list are
					// kept out of released versions.
					excludedProperties
						.AddRange(vcClassConf.BlackListPropertiesFromControlledDoc
							.Select(p => p.Resolve(Vault, typeof(PropertyDef), false).ID));
				}
				if (vcClassConf.WhiteListPropertiesFromWorkingCopy != null)
				{
					excludedProperties
						.AddRange(vcClassConf.WhiteListPropertiesFromWorkingCopy
							.Select(p => p.Resolve(Vault, typeof(PropertyDef), false).ID));
				}
			}

            // Sync properties from change request to released versions
            bool hasChanges = false;
			foreach (var pdid in signficantPropertyDefIDs)
			{
				var newValue = ObjVerEx.GetProperty(pdid);

				// Null values are skipped, so a significant property the request lacks leaves the
				// document's value as it was.
				if (newValue != null)
				{
					controlledDocument.SetProperty(newValue);

					if (!excludedProperties.Contains(pdid))
					{
						foreach (var releasedVersion in templateLookups)
							releasedVersion.SetProperty(newValue);
					}

					hasChanges = true;
				}
			}

			// Saving happens only if at least one value was copied, and each saved released
			// version is recorded in AffectedReleasedVersions.
			if (hasChanges)
			{
				controlledDocument.SaveProperties();
				foreach (var releasedVersion in templateLookups)
				{
					releasedVersion.SaveProperties();
					AddToAffectedList(AffectedReleasedVersions, releasedVersion);
				}
			}
		}

		public void InProgress()
		{
			var controlledDocument = ObjVerEx.GetDirectReference("M-Files.ChangeRequest.ControlledDocument");
			if (controlledDocument == null)
				return;

			var significantPropertyIDs = GetSignificantProperties(controlledDocument);
			foreach (var pdid in significantPropertyIDs)
			{
				// Values the request already holds are kept, and only missing ones are filled in
				// from the document.
				if (!ObjVerEx.HasValue(pdid))
				{
                    CyviRelAPI.PropertyValue crProperty; 
                    // If the document also lacks the property, an empty value of the property's
                    // data type is set, so the property still appears on the request.
                    if (!controlledDocument.TryGetProperty(pdid, out crProperty))
                    {
					    var value = new PropertyValue { PropertyDef = pdid };
						var propertyDef = Vault.PropertyDefOperations.GetPropertyDef(pdid);
                        value.TypedValue.SetValueToNULL(propertyDef.DataType);
                        crProperty = value;
                    }
					ObjVerEx.SetProperty(crProperty);
				}
			}
			// Flags the request for saving even if no property was filled.
			PropertiesChanged = true;
		}

		private int[] GetSignificantProperties(ObjVerEx objVer)
		{
			// A configured list of specific properties replaces the set from the version control
			// module, which depends on the user associated with this request.
			if (ModifyControlledDocumentClassConf.UseSpecificProperties)
				return ModifyControlledDocumentClassConf.SpecificProperties.Select(mfid => mfid.Resolve(Vault, typeof(PropertyDef), false).ID).ToArray();

			var controlledDocument = new ControlledDocument((VersionControlConfiguration)Module.VersionControlModule.Configuration, objVer);
			var contextUserId = Module.GetUserIDForCR(ObjVerEx.ID);

			return controlledDocument.GetSignificantProperties(contextUserId);
		}
	}
}
