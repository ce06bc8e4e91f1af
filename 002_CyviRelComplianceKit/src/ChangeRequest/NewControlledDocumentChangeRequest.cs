/*
 * Handles a change request that creates a new controlled document and keeps track of the working
 * copies made for it. A first approval records the target's working copy as affected, while
 * re-approval reconciles branch working copies against the mapped branch property. Complete
 * requires a checked-in working copy and clears the document's authorizing change request. Cancel
 * cancels every affected working copy unless a version has already been released. The overrides
 * ActOnNewControlledDocumentCollection, ActOnApproved and ActOnRelease all go through
 * AddVersionControlledDocument, which sets TargetDocument, the controlled-document lookup and the
 * affected list.
 */
using System;
using System.Linq;
using CyviRel.ComplianceKit.Resources;
using CyviRel.ComplianceKit.VersionControl;
using CyviRel.VAF.Common;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.ChangeRequest
{
	internal class NewControlledDocumentChangeRequest : DocumentChangeRequest
	{
		public NewControlledDocumentChangeRequest(ChangeRequestModule module, ObjVerEx objVer, NewControlledDocumentClassConfiguration classConf) : 
				base(module, objVer, classConf) {}

		protected override void ActOnStatusChangeImpl(ChangeRequestStatus newStatus)
		{
			switch (newStatus)
			{
				case ChangeRequestStatus.Approved:
					Approve();
					break;
				case ChangeRequestStatus.Completed:
					Complete();
					break;
				case ChangeRequestStatus.Cancelled:
					Cancel();
					break;
			}
		}

		private void Approve()
		{
			// A non-empty affected list means an earlier approval already ran, so this is treated
			// as a re-approval.
			if (AffectedWorkingCopies.Any())
				Reapprove();
			else if (TargetDocument != null)
				AddToAffectedList(AffectedWorkingCopies, TargetDocument.ObjVerEx);
		}

		private void Complete()
		{
            var controlledDocument = ObjVerEx.GetDirectReference(ObjVerEx.Vault.ResolveID(typeof(PropertyDef), "M-Files.ChangeRequest.ControlledDocument"));
            var workingCopy = ObjVerEx.GetDirectReference(ObjVerEx.Vault.ResolveID(typeof(PropertyDef), "M-Files.ChangeRequest.TargetWorkingCopy"));

			if (controlledDocument == null)
				throw new Exception(TextResources.ControlledDocumentNotAssigned);

			// An existing, checked-in working copy is required; deleted, destroyed or checked-out
			// copies fail with the same message, which names the document.
			if (workingCopy == null || workingCopy.IsDeleted || workingCopy.IsDestroyed || workingCopy.Info.ObjectCheckedOut)
				throw new Exception(string.Format(TextResources.WorkingCopyCheckedOut, controlledDocument.ToString(true)));

			// Once the request completes, the document no longer points to it as its authorizing
			// change request.
			controlledDocument.RemoveProperty("M-Files.ChangeRequest.AuthorizingChangeRequest");
			controlledDocument.SaveProperties();
		}

		private void Cancel()
		{
			// A request can no longer be cancelled once any of its versions has been released.
			if (AffectedReleasedVersions.Any())
				throw new Exception(TextResources.ReleasedFound);

			var controlledDocument = ObjVerEx.GetDirectReference("M-Files.ChangeRequest.ControlledDocument");
			if (controlledDocument != null)
			{
				var changedCheckoutOutState = controlledDocument.StartRequireCheckedOut(); // Additional properties are edited
                var vcControlledDoc = new ControlledDocument((VersionControlConfiguration)Module.VersionControlModule.Configuration, controlledDocument);

				AffectedWorkingCopies.Lock(); // Lock the list to avoid possible modification
                // Select is lazy, so each working copy is refreshed only as CancelWorkingCopies
                // enumerates it, after the list has been locked.
                var refreshedWC = AffectedWorkingCopies.Select(GetRefreshedObjectAsWorkingCopy);
                vcControlledDoc.CancelWorkingCopies(refreshedWC);
				vcControlledDoc.ObjVerEx.RemoveProperty("M-Files.ChangeRequest.AuthorizingChangeRequest");
				vcControlledDoc.ObjVerEx.SaveProperties();

				// Restores whatever checkout state StartRequireCheckedOut reported, after the
				// document's edits have been saved.
				controlledDocument.EndRequireCheckedOut(changedCheckoutOutState, -1);
			}
		}

		public override void ActOnRelease(WorkingCopy workingCopy)
		{
			// Release and approval both run ActOnApprovedOrRelease before the base behaviour, so
			// both throw unless this request is approved.
			ActOnApprovedOrRelease(workingCopy);
			base.ActOnRelease(workingCopy);
		}

		public override bool AutoComplete(ObjID wcObjID, int currentUserID)
		{
			// With auto-complete on, an empty affected list blocks completion, and every affected
			// working copy except the one named by wcObjID must already be released; with it off,
			// the base alone decides.
			if (ClassConf.AutoComplete)
			{
				if (AffectedWorkingCopies.Count == 0)
					return false;

				foreach (var awc in AffectedWorkingCopies)
				{
					var wc = GetRefreshedObjectAsWorkingCopy(awc);
					if (wc.Status != VersionControlStatus.Released && awc.ID != wcObjID.ID)
					{
						return false;
					}
				}
			}
			return base.AutoComplete(wcObjID, currentUserID);
		}


		public override void ActOnApproved(WorkingCopy workingCopy)
		{
			ActOnApprovedOrRelease(workingCopy);
			base.ActOnApproved(workingCopy);
		}
		 
        protected override void ValidateCheckIn()
		{
			// While InProgress the references may change freely. After that, check-in is blocked
			// if either the TargetWorkingCopy or the ControlledDocument lookup differs from a
			// previous version that still held a reference, so filling a reference that was empty
			// is allowed.
			if (Status != ChangeRequestStatus.InProgress)
			{
				var objVerEx = this.ObjVerEx;
				var previousCR = objVerEx.PreviousVersion;

				if (previousCR != null && objVerEx.GetLookupID("M-Files.ChangeRequest.TargetWorkingCopy") != previousCR.GetLookupID("M-Files.ChangeRequest.TargetWorkingCopy"))
				{
					if (previousCR.GetDirectReference("M-Files.ChangeRequest.TargetWorkingCopy") != null)
					{
						throw new Exception(TextResources.TargetWorkingCopyChangedAfterApproval);
					}
				}

				if (previousCR != null && previousCR.GetLookupID("M-Files.ChangeRequest.ControlledDocument") != objVerEx.GetLookupID("M-Files.ChangeRequest.ControlledDocument"))
				{
					if (previousCR.GetDirectReference("M-Files.ChangeRequest.ControlledDocument") != null)
					{
						throw new Exception(TextResources.ControlledDocumentChangedAfterApproval);
					}
				}
			}
		}
 
        public override void ActOnNewControlledDocumentCollection(ControlledDocument controlledDoc)
		{
			var vcClassConfig = ChangeRequestHelpers.GetControlledDocumentClassConfiguration(this.Configuration, controlledDoc.ObjVerEx);
			// A class without a configuration raises a NullReferenceException named after the
			// variable.
			if (vcClassConfig == null)
				throw new NullReferenceException(nameof(vcClassConfig));

			// Classes that require a change request can only gain a document once this request is
			// approved, and a request accepts only one target document.
			if (!IsApproved && vcClassConfig.PreventNewDocumentCreationWithoutCR)
				throw new Exception(TextResources.NewControlledDocumentChangeRequestNotApproved);

			if (TargetDocument != null)
				throw new Exception(TextResources.TargetWorkingCopyAlreadyExists);

			AddVersionControlledDocument(controlledDoc);

			// This path saves right away, whereas the approval and release paths only set
			// PropertiesChanged.
			this.ObjVerEx.SaveProperties();
		}

		protected override void ActOnChange(EventHandlerEnvironment env)
		{
			// The target's working copy is recorded only while the affected list is still empty,
			// so repeated changes add nothing.
			if (TargetDocument != null && !AffectedWorkingCopies.Any())
			{
				AddToAffectedList(AffectedWorkingCopies, TargetDocument.ObjVerEx);
			}
		}

		private void Reapprove()
		{
			// Non-branchable targets pass re-approval unchanged; a branchable target needs a set
			// mapped property and must still have affected working copies at the end, or the call
			// throws.
			if (IsTargetBranchable())
			{
				var createNewWC = false;
                int branchPropertyIndex;

				// if target doc branch has changed, we need to update our lists of wc's to be removed and wc's to be created.
				var mappedProperty = GetMappedPropertyAndIndex(TargetDocument, out branchPropertyIndex);
				if (mappedProperty != null && !mappedProperty.TypedValue.IsNULL())
				{
					// Make sure that branch value still exists in mapped property - if not, reject the action and throw exception
					if (mappedProperty.TypedValue.GetValueAsLookups().GetLookupIndexByItem(TargetDocument.GetBranchValueIDs().ElementAt(branchPropertyIndex)) == -1)
					{
						throw new Exception(TextResources.CannotDiscardTarget);
					}

					// If the target is final, we can discard already existing WC's so any changed value that may exist has been discarded.
					// if it was not final, it would be better not to change anything.
                    if (TargetDocument.Final)
                    {
                        // The mapped value on the last approved version is the baseline passed to
                        // both the removal and the creation helpers.
                        var oldTargetLookup = GetLastApprovedVersion().GetProperty(mappedProperty.PropertyDef);
                        var lookupsToBeRemoved = GetWorkingCopiesToBeRemoved(mappedProperty, oldTargetLookup);
                        CancelWorkingCopies(lookupsToBeRemoved, branchPropertyIndex);
                        var lookupsToBeCreated = GetWorkingCopiesToBeCreated(mappedProperty, oldTargetLookup);

                        // This is already the target doc and no need to change it
                        lookupsToBeCreated.Remove(TargetDocument.GetBranchValueIDs().ElementAt(branchPropertyIndex));

                        CreateNewWorkingCopies(lookupsToBeCreated, branchPropertyIndex);
                    }

					if (AffectedWorkingCopies.Any())
                        createNewWC = true;
				}
				if(!createNewWC)
                    throw new Exception(TextResources.NoWorkingCopiesCanBeCreated);
			}
		}

		private void AssertRightBranchValue(ControlledDocument controlledDocument)
		{
			// Only the first working copy is checked, and unbranched schemes pass at once.
			var wc0 = controlledDocument.WorkingCopies.First();
			if (!wc0.Scheme.BranchProperties.Any())
				return;
            int branchPropertyIndex = -1;
			var mappedProperty = GetMappedPropertyAndIndex(wc0, out branchPropertyIndex);
			// The working copy's branch value at branchPropertyIndex must be one of the mapped
			// property's lookups, while an unset mapped property accepts any value; the error
			// names the document's first branch property.
			if (mappedProperty != null && !mappedProperty.TypedValue.IsNULL())
			{
				var branchValueID = wc0.GetBranchValueIDs().ElementAt(branchPropertyIndex);
				if (mappedProperty.TypedValue.GetValueAsLookups().Cast<Lookup>().Any(l => l.Item == branchValueID))
				{
				    return;		
				}
	            var branchProperties = controlledDocument.GetBranchProperties();
	            var variationDef = Vault.PropertyDefOperations.GetPropertyDef(branchProperties[0]);
	            throw new Exception(string.Format(TextResources.SpecifiedBranchValueNotFound, variationDef.Name));
			}
		}

		private void CreateRemainingFromWorkingCopy(WorkingCopy branch)
		{
			// Further branch working copies are created only for an approved request with a
			// branchable target and no mapped-property gap.
			if (IsApproved && IsTargetBranchable())
			{
                int branchPropertyIndex = 0;
				var mappedProperty = GetMappedPropertyAndIndex(branch, out branchPropertyIndex);
				if (mappedProperty == null)
					return;

				// If we have more than one wc, then we are should not attempt to create more, especially not when
				// we have just been processing a wc
				if (AffectedWorkingCopies.Count <= 1)
				{
                    var lookupsToBeCreated = GetWorkingCopiesToBeCreated(mappedProperty);
					// This is already the target doc and no need to change it
					lookupsToBeCreated.Remove(TargetDocument.GetBranchValueIDs().ElementAt(branchPropertyIndex));

					CreateNewWorkingCopies(lookupsToBeCreated, branchPropertyIndex);
				}
			}
		}

        /// <summary>
        /// Approval is required before any working copy of the new document can be approved or
        /// released through this request.
        /// </summary>
        private void ActOnApprovedOrRelease(WorkingCopy workingCopy)
		{
			if (!IsApproved)
				throw new Exception(TextResources.NewControlledDocumentChangeRequestNotApproved);

			AddVersionControlledDocument(workingCopy.ControlledDoc);
			CreateRemainingFromWorkingCopy(workingCopy);
		}

		private void AddVersionControlledDocument(ControlledDocument controlledDoc)
		{
			AssertRightBranchValue(controlledDoc);
            var onlyBranch = controlledDoc.WorkingCopies.FirstOrDefault();
            if (onlyBranch == null)
	            throw new NullReferenceException(nameof(onlyBranch));

			var mustSave = false;
			// The first working copy becomes the target only when no target is set yet.
			if (TargetDocument == null)
			{
                TargetDocument = onlyBranch;
				mustSave = true;
			}

			// The controlled-document lookup is filled only when empty, and an existing reference
			// is kept.
			if (!this.ObjVerEx.HasValue("M-Files.ChangeRequest.ControlledDocument"))
			{
				this.ObjVerEx.SetProperty("M-Files.ChangeRequest.ControlledDocument", MFDataType.MFDatatypeLookup, controlledDoc.ObjVerEx.ID);
				mustSave = true;
			}

            // The working copy goes to AddToAffectedList on every call; mustSave tracks only
            // changes to TargetDocument and the lookup.
            AddToAffectedList(AffectedWorkingCopies, onlyBranch.ObjVerEx);
			if (mustSave)
				PropertiesChanged = true;
		}
	}
}
