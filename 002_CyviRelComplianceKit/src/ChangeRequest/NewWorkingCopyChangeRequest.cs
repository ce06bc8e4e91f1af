/*
 * Handles a change request that adds working copies for new branch values to an existing
 * controlled document. A first approval creates one working copy per lookup that
 * GetWorkingCopiesToBeCreated returns for the target's mapped branch property, and fails if none
 * is created. A re-approval cancels and creates working copies relative to the last approved
 * version. Cancelling goes through the target's controlled document and is refused once a version
 * has been released.
 */
using System;
using System.Linq;
using CyviRel.ComplianceKit.Resources;
using CyviRel.ComplianceKit.VersionControl;
using CyviRel.VAF.Common;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.ChangeRequest
{
	internal class NewWorkingCopyChangeRequest : DocumentChangeRequest
	{
		public NewWorkingCopyChangeRequest(ChangeRequestModule module, ObjVerEx objVerEx, NewWorkingCopyClassConfiguration classConf) : 
				base(module, objVerEx, classConf) {}

		protected override void ActOnStatusChangeImpl(ChangeRequestStatus newStatus)
		{
			switch (newStatus)
			{
				case ChangeRequestStatus.Approved:
					Approve();
					break;

				case ChangeRequestStatus.Cancelled:
					Cancel();
					break;
			}
		}

        private void Approve()
		{
			if (AffectedWorkingCopies.Any())
				Reapprove();
			else
			{
				var createNewWC = false;
				if (IsTargetBranchable())
				{
                    int branchPropertyIndex = -1;
					var mappedProperty = GetMappedPropertyAndIndex(TargetDocument, out branchPropertyIndex);
					// An unset mapped property or an empty creation list leaves createNewWC false,
					// so approval throws.
					if (mappedProperty != null && !mappedProperty.TypedValue.IsNULL())
					{
                        var lookupsToBeCreated = GetWorkingCopiesToBeCreated(mappedProperty);
						if (lookupsToBeCreated.Count > 0)
						{
							CreateNewWorkingCopies(lookupsToBeCreated, branchPropertyIndex);
							createNewWC = true;
						}
					}
				}
				if (!createNewWC)
					throw new Exception(TextResources.NoWorkingCopiesCanBeCreated);
			}
		}

		private void Cancel()
		{
			if (AffectedReleasedVersions.Any())
				throw new Exception(TextResources.ReleasedFound);

			AffectedWorkingCopies.Lock(); // Lock the list to avoid possible modification
            // The lazy Select refreshes each working copy as it is enumerated, after the list has
            // been locked.
            var refreshedWC = AffectedWorkingCopies.Select(GetRefreshedObjectAsWorkingCopy);
			// Needs TargetDocument to be set, because its controlled document carries out the
			// cancellation.
			TargetDocument.ControlledDoc.CancelWorkingCopies(refreshedWC);
		}

		public override bool AutoComplete(ObjID wcObjID, int currentUserID)
		{
			if (ClassConf.AutoComplete)
			{
				// An empty affected list always blocks auto-completion.
				if (AffectedWorkingCopies.Count == 0)
					return false;

				// Completion is allowed only when every unreleased working copy is the one being
				// released now, e.g. copies A released, B unreleased and wcObjID = B completes.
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

		private void Reapprove()
		{           
            bool retVal = false;
            if (IsTargetBranchable())
			{
                int branchPropertyIndex = -1;
				var mappedProperty = GetMappedPropertyAndIndex(TargetDocument, out branchPropertyIndex);
				if (mappedProperty != null && !mappedProperty.TypedValue.IsNULL())
				{
					// The last approved mapped value is the baseline for both removal and
					// creation, and afterwards at least one affected working copy must remain or
					// re-approval throws.
					var oldTargetLookup = GetLastApprovedVersion().GetProperty(mappedProperty.PropertyDef);
					var lookupsToBeRemoved = GetWorkingCopiesToBeRemoved(mappedProperty, oldTargetLookup);
					CancelWorkingCopies(lookupsToBeRemoved, branchPropertyIndex);
                    var lookupsToBeCreated = GetWorkingCopiesToBeCreated(mappedProperty, oldTargetLookup);
					CreateNewWorkingCopies(lookupsToBeCreated, branchPropertyIndex);
					if (AffectedWorkingCopies.Any())
                        retVal = true;
				}
			}
			if(!retVal)
                throw new Exception(TextResources.NoWorkingCopiesCanBeCreated);
		}
	}
}
