using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.ChangeRequest
{
    /// <summary>
    /// Change Request Object
    /// </summary>
    public class ChangeRequest
    {
        /// <summary>
        /// M-Files Object Version of the CR
        /// </summary>
        public ObjVerEx ObjVerEx { get; private set; }

        /// <summary>
        /// Unknown means "not read yet". The Status getter replaces it with the stored value the
        /// first time it is read, then keeps returning the cached value.
        /// </summary>
        private ChangeRequestStatus status = ChangeRequestStatus.Unknown;

        /// <summary>
        /// Status of the CR
        /// </summary>
        public ChangeRequestStatus Status
        {
            get
            {
                // A stored status that itself resolves to Undefined is never cached, so every read
                // of it goes back to the helper.
                if (this.status == ChangeRequestStatus.Unknown)
                {
                    this.status = ChangeRequestHelpers.GetChangeRequestStatus(this.ObjVerEx);
                }
                return this.status;
            }
            set
            {
                // Assigning the current status does nothing, so no property write happens and the
                // object is not marked dirty.
                if(this.status == value)
                {
                    return;
                }

                // The cached value changes before the vault lookup. If resolving or setting the
                // property throws, Status already reports the new value while the object's
                // property still holds the old one.
                this.status = value;

                var statusID = ChangeRequestHelpers.GetIdentifierFromStatus(this.status).Resolve(this.Vault, typeof(ObjID));

                var changeRequestProp = this.ObjVerEx.GetProperty(new MFIdentifier("M-Files.ChangeRequest.ChangeRequestStatuses"));
                // This writes only to the in-memory ObjVerEx. Nothing reaches the vault until
                // SavePropertiesIfChanged runs.
                changeRequestProp.TypedValue.SetValue(MFDataType.MFDatatypeLookup, statusID.ID);
                this.ObjVerEx.SetProperty(changeRequestProp);

                this.PropertiesChanged = true;
            }
        }

        /// <summary>
        /// Getter for the type specific configuration
        /// </summary>
        public IChangeRequestClassConfiguration ClassConf { get; private set; }

        /// <summary>
        /// Convenience getter for if the CR is in a terminal state (either cancelled or completed)
        /// </summary>
        public bool IsTerminal
        {
            get
            {
                return this.Status == ChangeRequestStatus.Cancelled || this.Status == ChangeRequestStatus.Completed;
            }
        }

        /// <summary>
        /// Convenience getter for if the CR is approved
        /// </summary>
        public bool IsApproved
        {
            get
            {
                return this.Status == ChangeRequestStatus.Approved;
            }
        }

        /// <summary>
        /// Getter for CR vault reference
        /// </summary>
        protected Vault Vault
        {
            get
            {
                return this.ObjVerEx.Vault;
            }
        }

        private bool propertiesChanged;

        /// <summary>
        /// Getter/Setter for whether the object's properties have changed.
        /// </summary>
        protected bool PropertiesChanged
        {
            get
            {
                return this.propertiesChanged;
            }
            // This setter can only raise the flag. Assigning false is ignored; only
            // SavePropertiesIfChanged clears the flag, by writing the field directly.
            set
            {
                if (value)
                {
                    this.propertiesChanged = true;
                }
            }
        }

        /// <summary>
        /// Getter for the type specific configuration
        /// </summary>
        protected ChangeRequestConfiguration Configuration
        {
            get
            {
                return this.Module.Config;
            }
        }

        /// <summary>
        /// Getter for the CyviRel.ComplianceKit.ChangeRequest Module
        /// </summary>
        protected ChangeRequestModule Module { get; private set; }

        /// <summary>
        /// Constructor For a Change Request Object
        /// </summary>
        /// <param name="module">Change Request Module</param>
        /// <param name="objVerEx">Object Version</param>
        /// <param name="classConf">Type Configuration</param>
        public ChangeRequest(ChangeRequestModule module, ObjVerEx objVerEx, IChangeRequestClassConfiguration classConf)
        {
            // objVerEx must be null-checked before Info is read. A deleted object is rejected just
            // like a null one.
            if (objVerEx == null || objVerEx.Info.Deleted)
            {
                throw new ArgumentException("objVerEx");
            }

            if (module == null)
            {
                throw new ArgumentException("module");
            }
            
            this.Module = module;
            this.ObjVerEx = objVerEx;
            this.ClassConf = classConf;
        }

        /// <summary>
        /// Acts on Check In of the CR
        /// </summary>
        /// <param name="env"></param>
        public void ActOnCheckIn(EventHandlerEnvironment env)
        {
            // Validation runs first, so an invalid CR throws before any child CR is examined or
            // changed.
            this.ValidateCheckIn();

            // If the status has changed, the type specific behvior needs to respond
            if (ChangeRequestHelpers.HasChangeRequestStatusChanged(this))
            {
                // The order is: before-event, child checks, type-specific handling, after-event. A
                // child that fails its check throws before this CR's own status logic runs.
                this.Configuration.BeforeChangeRequestStatusChange(this, this.Status);

                this.ChildOperations(this.Status);
                this.ActOnStatusChange(this.Status);

                this.Configuration.AfterChangeRequestStatusChange(this, this.Status);
            }

            // This runs on every check-in, whether or not the status changed.
            this.ActOnChange(env);

            this.SavePropertiesIfChanged();

            // A user recorded by AutoComplete is preferred over the event's user when marking who
            // made the save. Zero or a negative value falls back to env.CurrentUserID.
            int userID = this.Module.GetUserIDForCR(env.ObjVerEx.ID, true);
            this.ObjVerEx.SetModifiedBy(userID > 0 ? userID : env.CurrentUserID);
        }

        /// <summary>
        /// Applies rules to make sure the CR is in a valid state
        /// </summary>
        protected virtual void ValidateCheckIn()
        {
        }

        /// <summary>
        /// Act of the CR on a Status Change
        /// </summary>
        /// <param name="newStatus"></param>
        protected virtual void ActOnStatusChange(ChangeRequestStatus newStatus)
        {
        }

        /// <summary>
        /// Act of the CR on any change, including status change
        /// </summary>
        /// <param name="env"></param>
        protected virtual void ActOnChange(EventHandlerEnvironment env)
        {
        }

        /// <summary>
        /// This method is invoked from within an Event Handler to attempt to automatically complete
        /// the CR.  It should either return false or throw an exception.  If the CR can not automatically
        /// Complete (due to validation rules or otherwise, it should return false.  If there is an unexpected
        /// error, the handler will throw an exception.
        /// </summary>
        /// <returns></returns>
        public virtual bool AutoComplete(ObjID wcObjID, int currentUserID)
        {
            // The acting user is recorded so that the check-in handler triggered by the save below
            // can attribute the change to that user.
            if (currentUserID > 0)
            {
                this.Module.AddUserIDForCR(ObjVerEx.ID, currentUserID);
            }

            // The previous status is kept so that the cache and the property can be restored if
            // the save fails.
            ChangeRequestStatus oldStatus = this.Status;
            this.Status = ChangeRequestStatus.Completed;
            try
            {
                this.SavePropertiesIfChanged();
            }
            catch (Exception)
            {
                // This goes through the setter, so the property is written back to the old status
                // and the object stays marked as changed.
                this.Status = oldStatus;
                throw;
            }
            if (currentUserID > 0)
            {
                // This wait and the follow-up lookup happen only when a user was recorded above.
                Thread.Sleep(5000);
                this.Module.GetUserIDForCR(ObjVerEx.ID, true);
            }
            return true;
        }

        private void ChildOperations(ChangeRequestStatus newStatus)
        {
            List<ObjVerEx> childCrs = this.ObjVerEx.GetDirectReferences(new MFIdentifier("M-Files.ChangeRequest.ChildChangeRequests"), false, true);
            
            // Fewer resolved references than lookup entries means a referenced child could not be
            // loaded. The whole operation fails before any child is changed.
            if(childCrs.Count != this.ObjVerEx.GetLookups(new MFIdentifier("M-Files.ChangeRequest.ChildChangeRequests")).Count)
            {
                throw new Exception(TextResources.ChildChangeRequestDeletedOrDestroyed);
            }

            foreach (var childCr in childCrs)
            {
                var child = ChangeRequestHelpers.CreateChangeRequest(this.Module, childCr);
                bool saveproperties = false;

                // Checks status change in child, auto completes child (if configured)
                if (newStatus == ChangeRequestStatus.Approved)
                {
                    // Auto-approve only moves children that are InProgress or UnderRevisement.
                    // Children in any other state are left as they are, without an error.
                    if (this.Configuration.AutoApproveChildCRs)
                    {
                        if (child.Status == ChangeRequestStatus.InProgress || child.Status == ChangeRequestStatus.UnderRevisement)
                        {
                            child.Status = ChangeRequestStatus.Approved;
                            saveproperties = true;
                        }
                    }
                    else if (!child.IsApproved && !child.IsTerminal)
                    {
                        throw new Exception(TextResources.NotApprovedFound);
                    }
                }
                else if (newStatus == ChangeRequestStatus.Cancelled)
                {
                    // Cancelling never changes a child. Every child must already be cancelled or
                    // completed.
                    if (!child.IsTerminal)
                    {
                        throw new Exception(TextResources.NotCancelledFound);
                    }
                }
                else if (newStatus == ChangeRequestStatus.Completed)
                {
                    if (this.Configuration.AutoCompleteChildCRs)
                    {
                        // Approved children are completed and terminal children are skipped. A
                        // child in any other state aborts the operation.
                        if(child.IsApproved)
                        {
                            child.Status = ChangeRequestStatus.Completed;
                            saveproperties = true;
                        }
                        else if(!child.IsTerminal)
                        {
                            throw new Exception(TextResources.WrongStatusInChild);
                        } 
                    }
                    else if(!child.IsTerminal)
                    {
                        throw new Exception(TextResources.NotCompletedFound);
                    }
                }

                if (saveproperties)
                {
                    // Each child is saved as soon as it is processed. If a later child throws, the
                    // children handled before it stay saved.
                    childCr.SaveProperties(null);
                }
            }
        }

        /// <summary>
        /// Returns the last version of the CR with approved status
        /// </summary>
        /// <returns></returns>
        protected ObjVerEx GetLastApprovedVersion()
        {
            // Skip(1) leaves out the first history entry. The result is null when no other version
            // carries the matching status. The GUID is compared as an exact string.
            return this.ObjVerEx.History.Skip(1).FirstOrDefault(version => version.GetProperty(new MFIdentifier("M-Files.ChangeRequest.ChangeRequestStatuses"))?.TypedValue.GetValueAsLookup().ItemGUID == "{43CA9A34-72FC-4894-A7DD-B2BC7092398B}");
        }

        /// <summary>
        /// Saves properties only when they have changed
        /// </summary>
        protected void SavePropertiesIfChanged()
        {
            if (this.PropertiesChanged)
            {
                this.ObjVerEx.SaveProperties();
            }
            // The flag is cleared even when nothing was saved. If SaveProperties throws, this line
            // is not reached and the flag stays set.
            this.propertiesChanged = false;
        }
    }
}
