/*
 * Handles change requests that version an existing working copy. Approval creates a new version of
 * the target document at a level chosen through a configured value list. Re-approval cancels the
 * earlier working copies and creates a fresh one only when that level differs from the last
 * approved version. Cancellation cancels the affected working copies through the controlled
 * document and refuses once a released version is recorded. When the class enables auto-complete,
 * completion also requires at least one affected working copy, with every one except the passed
 * copy released.
 */
using System;
using System.Linq;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using CyviRel.ComplianceKit.VersionControl;

namespace CyviRel.ComplianceKit.ChangeRequest
{
    internal class VersionWorkingCopyChangeRequest
        : DocumentChangeRequest
    {
        /// <summary>
        /// Version level used when no value list mapping applies to the request.
        /// </summary>
        private const int DEFAULT_VERSION_LEVEL = 0;

        #region Constructors

        public VersionWorkingCopyChangeRequest(ChangeRequestModule module, ObjVerEx objVer, VersionWorkingCopyClassConfiguration classConf)
            : base(module, objVer, classConf)
        {
        }

        #endregion
        #region Methods

        protected override void ActOnStatusChangeImpl(ChangeRequestStatus newStatus)
        {
            // Only Approved and Cancelled trigger work here; other statuses leave the document
            // untouched.
            switch (newStatus)
            {
                case ChangeRequestStatus.Approved:
                    // Affected working copies exist only after an earlier approval created a
                    // version.
                    if (AffectedWorkingCopies.Any())
                    {
                        // At least one working copy is already created, so this change request should be re-approved instead
                        Reapprove();
                    }
                    else
                    {
                        Approve();
                    }
                    break;
                case ChangeRequestStatus.Cancelled:
                    Cancel(true);
                    break;
            }
        }

        public override bool AutoComplete(ObjID wcObjID, int currentUserID)
        {
            if (ClassConf.AutoComplete)
            {
                //must have version created - there is no sense closing change request for that
                if (AffectedWorkingCopies.Count == 0)
                {
                    return false;
                }

                // Any other affected copy not yet Released returns false, which the module's retry
                // loop treats as a failed attempt. Example: copies A and B with A passed in; if B
                // is still approved but not released, completion waits.
                foreach (var affectedWc in AffectedWorkingCopies)
                {
                    //any other affected working copy that is not released blocks completion
                    if (affectedWc.ID != wcObjID.ID && GetRefreshedObjectAsWorkingCopy(affectedWc).Status != VersionControlStatus.Released)
                    {
                        return false;
                    }
                }
            }

            return base.AutoComplete(wcObjID, currentUserID);
        }


        private void Reapprove()
        {
            // Example: the last approved version chose level 0 and the request now chooses level
            // 1. The old copies are cancelled without locking, the list is cleared and a level-1
            // version is created. With the same level, nothing happens.
            if (GetChangeSignificance(this.ObjVerEx) != GetChangeSignificance(GetLastApprovedVersion()))
            {
                Cancel(false);
                this.AffectedWorkingCopies.Clear();
                Approve();
            }
        }

        private void Approve()
        {
            if (this.TargetDocument == null)
            {
                // The message names the missing target working copy reference and the request.
                throw new Exception(string.Format(Resources.TextResources.RequiredPropertyNotFound, "M-Files.ChangeRequest.TargetWorkingCopy", this.ObjVerEx.ToString(true)));
            }

            int versionLevel = GetChangeSignificance(this.ObjVerEx);

            // Checks the target out if needed, then restores the earlier checkout state after the
            // new version is recorded in the affected list.
            bool wasCheckedOut = this.TargetDocument.ObjVerEx.StartRequireCheckedOut();

            this.TargetDocument.NewVersion(versionLevel);

            this.AddToAffectedList(AffectedWorkingCopies, this.TargetDocument.ObjVerEx);

            this.TargetDocument.ObjVerEx.EndRequireCheckedOut(wasCheckedOut, -1);
        }

        private void Cancel(bool lockWorkingCopies)
        {
            // Once a released version is recorded, the request can no longer be cancelled or
            // re-approved.
            if (AffectedReleasedVersions.Any())
            {
                throw new Exception(Resources.TextResources.ReleasedFound);
            }

            if (AffectedWorkingCopies.Any())
            {
                // Only the Cancelled status locks the affected list; re-approval passes false and
                // clears it instead.
                if (lockWorkingCopies)
                {
                    this.AffectedWorkingCopies.Lock();
                }

                // Working copies are refreshed lazily as CancelWorkingCopies enumerates them, so
                // it sees their current status.
                var workingCopies = AffectedWorkingCopies.Select(GetRefreshedObjectAsWorkingCopy);

                this.TargetDocument.ControlledDoc.CancelWorkingCopies(workingCopies);
            }
        }

        private int GetChangeSignificance(ObjVerEx changeRequest)
        {
            var valueListMap = GetValueListMapping(changeRequest);
            int versionLevel = DEFAULT_VERSION_LEVEL;

            // Without a matching mapping the level stays 0. A mapping whose property holds no
            // valid level raises an error naming the property definition, or the raw identifier if
            // the definition is not found.
            if (valueListMap != null)
            {
                versionLevel = GetVersionLevel(changeRequest, valueListMap);

                if (versionLevel == -1)
                {
                    var propDef = changeRequest.Vault.PropertyDefOperations.GetPropertyDef((int)valueListMap.ValueListProperty);

                    string propName = propDef != null ? propDef.Name : valueListMap.ValueListProperty.ToString();

                    throw new Exception(string.Format(Resources.TextResources.InvalidVersionLevelSelected_Name, propName));
                }
            }

            return versionLevel;
        }

        private int GetVersionLevel(ObjVerEx changeRequest, ValueListMapping valueListMap)
        {
            // A missing property yields level 0, while a property present without a matching level
            // yields -1.
            var vlMapping = changeRequest.GetProperty(valueListMap.ValueListProperty);


            if (vlMapping != null)
            {
                var levels = valueListMap.Levels ?? new MFIdentifier[0];

                var lookup = vlMapping.TypedValue.GetValueAsLookup();

                if (lookup != null)
                {
                    // The level is the index of the first configured item whose GUID equals the
                    // selected lookup item. Example: Levels holds items X and Y, and selecting Y
                    // gives level 1.
                    for (int i = 0; i < levels.Count(); i++)
                    {
                        if (levels[i].Guid == lookup.ItemGUID)
                        {
                            return i;
                        }
                    }
                }

                return -1;
            }

            return 0;
        }

        private ValueListMapping GetValueListMapping(ObjVerEx changeRequest)
        {
            if (this.Configuration != null && this.Configuration.ValueLists != null)
            {
                // The first mapping whose property the request carries wins, so the order of
                // Configuration.ValueLists decides ties.
                for (int i = 0; i < this.Configuration.ValueLists.Count; i++)
                {
                    if (changeRequest.HasProperty(this.Configuration.ValueLists[i].ValueListProperty))
                    {
                        return this.Configuration.ValueLists[i];
                    }
                }
            }
            return null;
        }


        #endregion
    }
}
