/*
 * Serializable version control settings: schemes, controlled classes, workflows and two switches.
 * Its lookup helpers resolve vault references to IDs before they match anything. It also acts as
 * an event hub: each On method raises its event only when handlers are attached, so version
 * control operations can notify other code around create, release, approve, version, delete,
 * synchronize and action steps. The Has methods decide which role an object plays from its class.
 * They check the built-in classes first and then the classes configured per controlled class or
 * per scheme level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.DynamicList;
using CyviRelAPI;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRel.VAF.Common;

namespace CyviRel.ComplianceKit.VersionControl
{
    [DataContract(Namespace = "")]
    [JsonConfEditor(HelpTextResourceId = "VersionControl_cVersionControlConfiguration")]
    public class VersionControlConfiguration : ComplianceKitBasicConfiguration
    {
        /// <summary>
        /// Not a DataMember, so it is not part of the serialized configuration; it starts empty.
        /// </summary>
        internal Dictionary<string, string> OptionsByDeprecatedOption = new Dictionary<string, string>();
        public delegate void ControlledDocDelegate(Vault vault, ControlledDocument controlledDoc);
        public delegate void ReleasedVersionDelegate(Vault vault, ReleasedVersion version);
        public delegate void WorkingCopiesDelegate(Vault vault, WorkingCopy workingCopy, IEnumerable<WorkingCopy> workingCopies);
        public delegate void WorkingCopyActionDelegate(Vault vault, WorkingCopy workingCopy, string action);
        public delegate void WorkingCopyDelegate(Vault vault, WorkingCopy workingCopy);

        /// <summary>
        /// Handlers attach to this instance only; the events are not DataMembers and are not saved
        /// with the configuration.
        /// </summary>
        public event ControlledDocDelegate ControlledDocumentCreated;
        public event ControlledDocDelegate BeforeControlledDocumentDeleted;
        public event WorkingCopyDelegate WorkingCopyReleased;
        public event WorkingCopyDelegate BeforeWorkingCopyReleased;
        public event WorkingCopyDelegate WorkingCopyApproved;
        public event WorkingCopyDelegate WorkingCopyVersioned;
        public event WorkingCopyDelegate BeforeWorkingCopyDeleted;
        public event WorkingCopiesDelegate BranchesSynchronizing;
        public event ReleasedVersionDelegate BeforeReleasedVersionDeleted;
        public event ReleasedVersionDelegate ReleasedVersionCreated;
        public event WorkingCopyActionDelegate WorkingCopyAction;

        /// <summary>
        /// The null check covers the case of no subscribers. Handlers run synchronously in
        /// subscription order, and an exception from one of them stops the rest and reaches the
        /// caller.
        /// </summary>
        public void OnControlledDocumentCreated(Vault vault, ControlledDocument controlledDoc)
        {
            if (ControlledDocumentCreated != null)
                ControlledDocumentCreated(vault, controlledDoc);
        }
        public void OnBeforeControlledDocumentDeleted(Vault vault, ControlledDocument controlledDoc)
        {
            if (BeforeControlledDocumentDeleted != null)
                BeforeControlledDocumentDeleted(vault, controlledDoc);
        }
        public void OnBeforeWorkingCopyReleased(Vault vault, WorkingCopy branch)
        {
            if (BeforeWorkingCopyReleased != null)
                BeforeWorkingCopyReleased(vault, branch);
        }
        public void OnWorkingCopyReleased(Vault vault, WorkingCopy branch)
        {
            if (WorkingCopyReleased != null)
                WorkingCopyReleased(vault, branch);
        }
        public void OnWorkingCopyApproved(Vault vault, WorkingCopy branch)
        {
            if (WorkingCopyApproved != null)
                WorkingCopyApproved(vault, branch);
        }
        public void OnWorkingCopyVersioned(Vault vault, WorkingCopy branch)
        {
            if (WorkingCopyVersioned != null)
                WorkingCopyVersioned(vault, branch);
        }
        public void OnBeforeWorkingCopyDeleted(Vault vault, WorkingCopy branch)
        {
            if (BeforeWorkingCopyDeleted != null)
                BeforeWorkingCopyDeleted(vault, branch);
        }
        public void OnBranchesSynchronizing(Vault vault, WorkingCopy branch, IEnumerable<WorkingCopy> branches)
        {
            if (BranchesSynchronizing != null)
                BranchesSynchronizing(vault, branch, branches);
        }
        public void OnBeforeReleasedVersionDeleted(Vault vault, ReleasedVersion version)
        {
            if (BeforeReleasedVersionDeleted != null)
                BeforeReleasedVersionDeleted(vault, version);
        }
        /// <summary>
        /// This method raises ReleasedVersionCreated, even though its own name differs from the
        /// event's.
        /// </summary>
        public void OnVersionReleased(Vault vault, ReleasedVersion version)
        {
            if (ReleasedVersionCreated != null)
                ReleasedVersionCreated(vault, version);
        }
        /// <summary>
        /// Passes the action string through unchanged to the WorkingCopyAction handlers.
        /// </summary>
        public void OnWorkingCopyVaultExtensionMethod(Vault vault, WorkingCopy workingCopy, string action)
        {
            if (WorkingCopyAction != null)
                WorkingCopyAction(vault, workingCopy, action);
        }

        /// <summary>
        /// DataMember Order sets the serialized order: DisablePropertySync 2, DisablePreviewer 3,
        /// Schemes 4, Classes 5, Workflows 6. The lists can be null after deserialization, and most
        /// helpers below check for that.
        /// </summary>
        [DataMember(Order = 4)]
        [DynamicListRoot(ListNames = new[] { "vc_schemes" })]
        [JsonConfEditor(ChildName = "Scheme", HelpTextResourceId = "VersionControl_cVersionControlConfiguration_pSchemes")]
        public List<VersioningScheme> Schemes { get; set; }

        [DataMember(Order = 5)]
        [JsonConfEditor(ChildName = "Class", HelpTextResourceId = "VersionControl_cVersionControlConfiguration_pClasses", ForceChildLeafBehavior = true)]
        public List<VersionControlledClass> Classes { get; set; }
        [DataMember(Order = 6)]
        [JsonConfEditor(ChildName = "Workflow", HelpTextResourceId = "VersionControl_cVersionControlConfiguration_pWorkflows", ForceChildLeafBehavior = true)]
        public List<VersionControlWorkflow> Workflows { get; set; }

        [DataMember(Order = 2)]
        [JsonConfEditor(HelpTextResourceId = "VersionControlHelpTextDisablePropertySync", Label = "Disable Property Sync")]
        public bool DisablePropertySync { get; set; }

        /// <summary>
        /// EmitDefaultValue = false leaves the member out of the output while it is false.
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        [JsonConfEditor(HelpTextResourceId = "VersionControl_cVersionControlConfiguration_pDisablePreviewer", Label = "Disable Previewer")]
        public bool DisablePreviewer { get; set; }

        /// <summary>
        /// True when GetClassConfiguration finds a configured entry for the object's class.
        /// </summary>
        public bool HasVersionControlledClass(ObjVerEx objVerEx)
        {
            return GetClassConfiguration(objVerEx.Vault, objVerEx.Class) != null;
        }

        /// <summary>
        /// Resolves both the given reference and every configured class to vault IDs and compares
        /// those, so two differently written references to the same class still match. Returns the
        /// first match, or null when the list is null or empty or has no match.
        /// </summary>
        public VersionControlledClass GetClassConfiguration(Vault vault, object classRef)
        {
            if (Classes == null || Classes.Count < 1)
                return null;
            int id = vault.ResolveID(typeof(ObjectClass), classRef);
            return Classes.FirstOrDefault(c => vault.ResolveID(typeof(ObjectClass), c.Class) == id);
        }

        /// <summary>
        /// Exact string comparison that returns the first match, or null when Schemes is null.
        /// </summary>
        public VersioningScheme GetSchemeDefinition(string identifier)
        {
            if (Schemes == null)
                return null;
            return Schemes.FirstOrDefault(s => s.Identifier == identifier);
        }

        /// <summary>
        /// Uses the same ID-based matching as GetClassConfiguration, applied to workflows.
        /// </summary>
        public VersionControlWorkflow GetWorkflowConfiguration(Vault vault, MFIdentifier workflow)
        {
            if (Workflows == null || Workflows.Count < 1)
                return null;
            int id = vault.ResolveID(typeof(CyviRelAPI.Workflow), workflow);
            return Workflows.FirstOrDefault(wf => vault.ResolveID(typeof(CyviRelAPI.Workflow), wf.Workflow) == id);
        }

        /// <summary>
        /// Scans every level of every scheme and skips levels with no collection class. Unlike the
        /// other helpers, it expects Schemes to be non-null.
        /// </summary>
        public bool HasVersionCollectionClass(ObjVerEx objVerEx)
        {
            foreach (var scheme in Schemes)
                foreach (var level in scheme.Levels)
                    if (level.VersionCollectionClass != null && objVerEx.HasClass(level.VersionCollectionClass))
                        return true;
            return false;
        }

        /// <summary>
        /// Checks the built-in Branch class first, then each configured working copy class,
        /// skipping null or empty identifiers. A null Classes list counts as empty.
        /// </summary>
        public bool HasWorkingCopyClass(ObjVerEx objVerEx)
        {
            if (objVerEx.HasClass(VersionControl.Class.Branch))
                return true;
            foreach (var vcClass in Classes ?? Enumerable.Empty<VersionControlledClass>())
                if (vcClass.WorkingCopyClass != null && !vcClass.WorkingCopyClass.IsEmpty && objVerEx.HasClass(vcClass.WorkingCopyClass))
                    return true;
            return false;
        }

        /// <summary>
        /// Released is a const string, hence the cast before HasClass.
        /// </summary>
        public bool HasReleasedVersionClass(ObjVerEx objVerEx)
        {
            if (objVerEx.HasClass((MFIdentifier)VersionControl.Class.Released))
                return true;
            foreach (var vcClass in Classes ?? Enumerable.Empty<VersionControlledClass>())
                if (vcClass.ReleasedVersionClass != null && !vcClass.ReleasedVersionClass.IsEmpty && objVerEx.HasClass(vcClass.ReleasedVersionClass))
                    return true;
            return false;
        }

        /// <summary>
        /// Returns the first state mapped to the status in the matching workflow configuration.
        /// Returns null when the workflow is not configured or has no states for that status.
        /// </summary>
        public MFIdentifier GetFirstStateByStatus(Vault vault, MFIdentifier workflow, VersionControlStatus status)
        {
            VersionControlWorkflow wf = GetWorkflowConfiguration(vault, workflow);
            if (wf != null)
            {
                MFIdentifier[] states = wf.StatesByStatus[status];
                if (states != null && states.Any())
                    return states.First();
            }
            return null;
        }

        /// <summary>
        /// Not a DataMember; it starts false on each new instance.
        /// </summary>
        public bool  ConfigurationUpgraded { get; set; } = false;
    }
}
