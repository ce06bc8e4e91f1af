/*
 * Wraps an object version to read and write its version-control status lookup and to keep that
 * status and the workflow state in line, in either direction. Subclasses supply the configuration,
 * class, scheme and the allowed status sets. Setting Status checks it against ValidStatuses,
 * writes the lookup and saves. AlignStateWithStatus moves the object to the first state configured
 * for its status, and AlignStatusWithState goes the other way through the Status setter.
 */
using CyviRelAPI;
using System.Linq;
using System;
using System.Collections.Generic;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.VersionControl
{

    public abstract class VersionControlObjectWrapperBase
    {
        public VersionControlObjectWrapperBase(ObjVerEx objVerEx)
        {
            if (null == objVerEx)
                throw new ArgumentNullException(nameof(objVerEx));

            this.ObjVerEx = objVerEx;
        }

        public CyviRelAPI.Vault Vault => this.ObjVerEx.Vault;

        public ObjVerEx ObjVerEx { get; internal set; }

        public VersionControlStatus Status
        {
            get
            {
                var statuses = this.ObjVerEx.GetLookups(VersionControl.Property.ControlledStatus);
                var statusCount = statuses.Count;
                // When there is no lookup value, the status is Undefined.
                return statusCount > 0 ? VersionControl.StatusFromGuid(statuses[1].ItemGUID) : VersionControlStatus.Undefined;
            }
            set
            {
                // An unchanged value returns early, so no validation runs and nothing is saved.
                if (this.Status == value) return;

                if (!this.ValidStatuses.Contains(value))
                    throw new InvalidStatusChangeException(this, value, TextResources.InvalidStatus);

                var statusId = VersionControl.IDFromStatus(this.Vault, value);
                var propDefId = VersionControl.Property.ControlledStatus.Resolve(this.Vault, typeof(PropertyDef))
                    .ID;
                // The lookup is written by the resolved property definition id, and SaveProperties
                // then persists it.
                this.ObjVerEx.SetProperty(propDefId, MFDataType.MFDatatypeLookup, statusId);
                this.ObjVerEx.SaveProperties();
            }
        }

        public abstract VersionControlConfiguration Conf { get; }
        public abstract VersionControlledClass Class { get; }

        public abstract VersioningScheme Scheme { get; }

        public abstract IEnumerable<VersionControlStatus> ValidStatuses { get; }

        public abstract IEnumerable<VersionControlStatus> ValidAlignmentStatusChanges { get; }

        public virtual bool AlignStateWithStatus()
        {
            // A value of -1 means there is no workflow or no state, so nothing is aligned.
            if (this.ObjVerEx.Workflow == -1 || this.ObjVerEx.State == -1)
                return false;
            var workflowConf = this.Conf.GetWorkflowConfiguration(this.Vault, this.ObjVerEx.Workflow);
            // The state is moved only when the current status maps to a non-empty list of states
            // and the current state is not already one of them.
            if (workflowConf != null &&
                workflowConf.StatesByStatus.TryGetValue(this.Status, out var states) &&
                states != null &&
                states.Any() &&
                !states.Any(s => s.Resolve(this.Vault, typeof(State)).ID == this.ObjVerEx.State))
            {
                // Align state with status
                this.ObjVerEx.SetWorkflowState(this.ObjVerEx.Workflow, states.First());
                this.ObjVerEx.SaveProperties();
                return true;
            }

            return false;
        }

        public virtual bool AlignStatusWithState()
        {
            if (this.ObjVerEx.Workflow == -1 || this.ObjVerEx.State == -1)
                return false;

            var workflowConf = this.Conf.GetWorkflowConfiguration(this.Vault, this.ObjVerEx.Workflow);
            if (workflowConf != null)
            {
                var alignStatus = workflowConf.GetStatusByState(this.Vault, this.ObjVerEx.State);
                // Assigning Status runs the setter, which checks ValidStatuses, saves, and can
                // throw InvalidStatusChangeException.
                if (alignStatus != VersionControlStatus.Undefined &&
                    alignStatus != this.Status &&
                    this.ValidAlignmentStatusChanges.Contains(alignStatus))
                {
                    this.Status = alignStatus;
                    return true;
                }
            }

            return false;
        }
    }
}
