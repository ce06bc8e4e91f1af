/*
 * Connects version control to vault events and to extension methods that client code calls.
 * LoadConfiguration stores the configuration, replaces null lists with empty ones and rebuilds
 * NoCheckOutClasses; ValidateConfiguration checks classes, schemes, levels, branch properties and
 * level workflows, then sets the configuration's validity. Each event handler first tests the
 * event object's class against the configuration, then loads the matching ControlledDocument,
 * WorkingCopy, ReleasedVersion or VersionCollection wrapper and lets it align statuses, release,
 * synchronize or cascade deletions. The branch extension methods share one sequence: parse the
 * object version from InputParams[1], require the latest version and a working copy class, load
 * the branch, check the user's permission for the action, act, and return the visible actions as
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRelAPI;

using CyviRel.VAF;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Module;

using Newtonsoft.Json;
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.Utilities;

namespace CyviRel.ComplianceKit.VersionControl
{
    /**<summary>
     * Module for version control functionality.
     * </summary>
     */
    public class VersionControlModule : CKBasicModule
    {
        /// <summary>
        /// Transaction cache key. BeforeCheckInReleasedVersion sets it to true while superseding
        /// earlier versions and reads it before it updates the controlled document's effective
        /// version property.
        /// </summary>
        private const string TRANSKEY_DISABLE_EFFECTIVE_VERSIONS_UPDATE = "DisableEffectiveVersionPropertyUpdate";
        public VersionControlModule() { }

        /// <summary>
        /// Looks the utilities module up again on every access. It returns null when that module is
        /// not registered, has no configuration or is disabled. Callers such as CreateTrunk,
        /// WorkingCopy.Load and ControlledDocument then receive null.
        /// </summary>
        internal UtilitiesModule UtilitiesModule
        {
            get
            {
                var util = (UtilitiesModule)ModuleManager.GetModule("M-Files.ComplianceKit.Utilities");
                if (util != null && util.Configuration != null && util.Configuration.Enabled)
                {
                    return util;
                }
                return null;
            }
        }

        /// <summary>
        /// A hard cast of the base Configuration. A null configuration gives null, and every
        /// handler would then fail on its first Config member access.
        /// </summary>
        private VersionControlConfiguration Config 
        {
            get
            {
                return (VersionControlConfiguration)this.Configuration;
            }
        }

        public override Type GetConfigType()
        {
            return typeof(VersionControlConfiguration);
        }

        /// <summary>
        /// LoadConfiguration uses the same key to load the stored configuration, so changing it
        /// changes where the settings are read from.
        /// </summary>
        public override string GetConfigKey()
        {
            return "M-Files.ComplianceKit.VersionControl";
        }

        public override string GetModuleName()
        {
            return "Version Control";
        }

        public override string GetModuleDescription()
        {
            return Resources.TextResources.VersionControlModuleDescription;
        }

        /// <summary>
        /// Does nothing. All configuration-dependent preparation happens in LoadConfiguration.
        /// </summary>
        public override void Initialize(CyviRelAPI.Vault vault)
        {
            
        }

        /// <summary>
        /// Loads the stored configuration and normalizes it, so that later code can iterate
        /// Classes, Schemes, BranchProperties and Workflows without null checks on the lists or
        /// their entries.
        /// </summary>
        public override void LoadConfiguration(Vault vault)
        {


            // Replaces the current configuration object. Config and everything derived from it,
            // including NoCheckOutClasses below, read from this new instance.
            Configuration = (IModuleConfiguration)ModuleManager.ConfigurationStorage.Load<VersionControlConfiguration>(vault, GetConfigKey(), StorageKey);

            // A missing list becomes an empty list, and RemoveNulls drops null entries. The
            // ForEach loops in GetVersionControlElements and GetBranchClasses depend on this.
            if (Config.Classes == null)
            {
                Config.Classes = new List<VersionControlledClass>();
            }
            Config.Classes.RemoveNulls();

            if (Config.Schemes == null)
            {
                Config.Schemes = new List<VersioningScheme>();
            }
            // Each scheme's BranchProperties list gets the same treatment, because
            // GetAllCommandDefs iterates it for every scheme.
            foreach (var scheme in Config.Schemes.RemoveNulls())
            {
                if (scheme.BranchProperties == null)
                {
                    scheme.BranchProperties = new List<BranchProperty>();
                }
                scheme.BranchProperties.RemoveNulls();
            }

            // Rebuilt from scratch on every load and not de-duplicated. For example, two
            // controlled classes where only one names a released version class give 2 + 1 entries,
            // plus the fixed released version alias added below, for 4 in total.
            NoCheckOutClasses = new List<MFIdentifier>();
            foreach (var cls in Config.Classes)
            {
                NoCheckOutClasses.Add(cls.Class);
                if (cls.ReleasedVersionClass != null && !cls.ReleasedVersionClass.IsEmpty)
                {
                    NoCheckOutClasses.Add(cls.ReleasedVersionClass);
                }
            }
            NoCheckOutClasses.Add((MFIdentifier)"M-Files.VersionControl.ReleasedVersion");

            if (Config.Workflows == null)
            {
                Config.Workflows = new List<VersionControlWorkflow>();
            }
            Config.Workflows.RemoveNulls();
        }

        /// <summary>
        /// Checks syntax only by deserializing the text and discarding the result. Any exception
        /// thrown by Deserialize is the failure signal.
        /// </summary>
        public override void ValidateConfigurationSyntax(string configurationData)
        {
            ModuleManager.ConfigurationStorage.Deserialize<VersionControlConfiguration>(configurationData);
        }

        /// <summary>
        /// Every check reports its own failures into validationResult and sets invalid, so all
        /// problems are reported in one pass instead of stopping at the first. Validity is set once
        /// at the end.
        /// </summary>
        public override void ValidateConfiguration(Vault vault, ValidationResultBase validationResult)
        {
            bool invalid = false;
            // The validator call sits on the left of "|| invalid" so it always runs. If it were on
            // the right, short-circuiting would skip it once invalid was already true.
            invalid = !ModuleManager.MetadataStructureValidator.ValidateItem(vault, this.Configuration, typeof(VersionControl), validationResult, null, 15) || invalid;
            invalid = !ModuleManager.MetadataStructureValidator.ValidateItem(vault, this.Configuration, Config, validationResult, null, 15) || invalid;

            if (Config.Classes == null || Config.Classes.Count == 0)
            {
                // An empty class list after LoadConfiguration's normalization gets a custom
                // failure on the "Classes" item.
                validationResult.ReportCustomFailure(this.Configuration, Resources.TextResources.CustomFailureTypeConfiguration, (MFIdentifier)"Classes", Resources.TextResources.ValidationErrorNoClasses);
            }
            else
            {
                foreach (var cls in Config.Classes)
                {
                    if (cls != null && cls.Scheme != null)
                    {
                        // Each class that names a scheme must find a matching scheme definition; a
                        // class without a scheme is skipped.
                        var schemeDef = Config.GetSchemeDefinition(cls.Scheme);

                        if (schemeDef == null)
                        {
                            // Names the class in the message by its alias, or by its list position
                            // when Class is null. For example, the third entry with no class gives
                            // "Class 2".
                            var clsStr = (cls.Class == null)
                                ? "Class " + Config.Classes.IndexOf(cls)
                                : cls.Class.Alias;
                            validationResult.ReportCustomFailure(this.Configuration, Resources.TextResources.CustomFailureTypeScheme, (MFIdentifier)cls.Scheme, String.Format(Resources.TextResources.ValidationErrorSchemeRequestedNotDefined, clsStr));
                            invalid = true;
                        }
                        else
                        {
                            // The working copy class defaults to the built-in Branch class and is
                            // replaced by the class's own WorkingCopyClass only when that
                            // resolves. Workflows are checked only when the chosen class resolved.
                            var workingCopyClass = VersionControl.Class.Branch;

                            if (!cls.WorkingCopyClass.IsNullOrUnresolved())
                            {
                                workingCopyClass = cls.WorkingCopyClass;
                            }
                            if (workingCopyClass.IsResolved && schemeDef.Levels != null)
                            {
                                foreach (var vLevel in schemeDef.Levels)
                                {
                                    if (!vLevel.Workflow.IsNullOrUnresolved())
                                    {
                                        var workflow = vault.WorkflowOperations.GetWorkflowForClient((int)vLevel.Workflow, false);
                                        // A level workflow is accepted if its ObjectClass is -3 or
                                        // equals the working copy class. Any other class is
                                        // reported as unsuitable, naming the scheme identifier and
                                        // the working copy class.
                                        if (workflow.ObjectClass != -3
                                            && workflow.ObjectClass != (int)workingCopyClass)
                                        {
                                            var wfClass = vault.ClassOperations.GetObjectClass((int)workingCopyClass);
                                            // Falls back to the class ID's string form when the
                                            // class has no name.
                                            var wfClassName = wfClass.Name ?? workingCopyClass.ToString();
                                            validationResult.ReportCustomFailure(this.Configuration, CyviRelAPI.MFMetadataStructureItem.MFMetadataStructureItemWorkflow, vLevel.Workflow, String.Format(Resources.TextResources.ValidationErrorUnsuitableWorkflow, schemeDef.Identifier, wfClassName), true);
                                            invalid = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Collects identifiers already seen so that a repeat can be detected. Three schemes
            // all named "A" give two duplicate reports: one each for the second and third.
            List<string> schemeIdentifiers = new List<string>();
            foreach (var sch in Config.Schemes)
            {
                if (sch != null)
                {
                    // A null or empty identifier is reported as a missing value, labeled with the
                    // scheme name or an empty string.
                    if (sch.Identifier == null || sch.Identifier.Length == 0)
                    {
                        validationResult.MissingValue(this.Configuration, "Identifier", true, true, sch.Name != null ? sch.Name : "");
                        invalid = true;
                    }
                    else if (schemeIdentifiers.Contains(sch.Identifier))
                    {
                        validationResult.ReportCustomFailure(this.Configuration, Resources.TextResources.CustomFailureTypeScheme, (MFIdentifier)sch.Identifier, Resources.TextResources.ValidationErrorDuplicateIdentifierValue);
                        invalid = true;
                    }
                    if (sch.Identifier != null)
                    {
                        // Duplicates are added again as well. This is harmless, because only
                        // Contains is used on the list.
                        schemeIdentifiers.Add(sch.Identifier);
                    }
                    // A scheme needs at least one level; a null or empty Levels list is reported
                    // as missing.
                    if (sch.Levels.IsNullOrEmpty())
                    {
                        validationResult.MissingValue(this.Configuration, "Levels", true, true, "");
                        invalid = true;
                    }
                    else
                    {
                        foreach (var vLevel in sch.Levels)
                        {
                            if (vLevel != null)
                            {
                                if (vLevel.Action == null)
                                {
                                    validationResult.MissingValue(this.Configuration, Resources.TextResources.CustomFailureTypeSchemeLevelAction, true, true, vLevel.Name != null ? vLevel.Name : sch.Name != null ? sch.Name : "");
                                    invalid = true;
                                }
                                else
                                {
                                    // Builds the property alias that Validate reports against from
                                    // the scheme and level names. Scheme "Std" with level "Major"
                                    // gives "Std.Major.Action".
                                    string propAlias = sch.Name + "." + vLevel.Name + ".Action";
                                    if (!vLevel.Action.Validate(validationResult, this.Configuration, Resources.TextResources.CustomFailureTypeConfiguration, propAlias, false))
                                    {
                                        invalid = true;
                                    }
                                }
                            }
                        }
                    }
                    // More than one branch property is reported as a scheme failure. Every branch
                    // property is still validated individually below.
                    if (sch.BranchProperties != null && sch.BranchProperties.Count > 1)
                    {
                        validationResult.ReportCustomFailure(this.Configuration, Resources.TextResources.CustomFailureTypeScheme, (MFIdentifier)sch.Name, Resources.TextResources.ValidationErrorMultipleBranchProperties);
                        invalid = true;
                    }
                    if (sch.BranchProperties != null)
                    {
                        foreach (var branchProp in sch.BranchProperties)
                        {
                            if (branchProp != null)
                            {
                                if (branchProp.Action == null)
                                {
                                    validationResult.MissingValue(this.Configuration, Resources.TextResources.CustomFailureTypeSchemeBranchPropertiesAction, true, true, branchProp.Name != null ? branchProp.Name : sch.Name != null ? sch.Name : "");
                                    invalid = true;
                                }
                                else
                                {
                                    // Builds the same kind of alias as for levels, from the scheme
                                    // name and the branch property name.
                                    string propAlias = sch.Name + "." + branchProp.Name + ".Action";
                                    if (!branchProp.Action.Validate(validationResult, this.Configuration, Resources.TextResources.CustomFailureTypeConfiguration, propAlias, false))
                                    {
                                        invalid = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // An upgraded configuration is always marked invalid in this pass, and an
            // informational event log entry records that the upgrade happened.
            if (Config.ConfigurationUpgraded)
            {
                invalid = true;
                CyviRel.VAF.Common.SysUtils.ReportInfoToEventLog(QMSCore.EventSourceId, Resources.TextResources.VersionControlSequenceUpgradeDone);

            }

            // Applies the single validity flag gathered from every check above.
            this.Configuration.SetValidity(!invalid);
        }
        
        /**<summary>
		* Handler for a BeforeCreateNewObjectFinalize event in M-Files. Checks if the new
		* controlled document should be created as a version control object and does so if necessary.
		* </summary>
		* 
		* <param name="env">
		* Parameter passed by M-Files indicating the context of the event.
		* </param>
		*/
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize, ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument, FilterOptions = (MFEventFilterOptions)1)]
        public void BeforeFinalizeNewControlledDocument(EventHandlerEnvironment env)
        {
            // Runs only for documents of a version controlled class. A promoted object is rejected
            // before any trunk is created.
            ObjVerEx objver = env.ObjVerEx;
            if (Config.HasVersionControlledClass(objver))
            {
                // this is needed, as otherwise the version numbers may get mixed up..
                if (objver.IsPromoted)
                {
                    throw new Exception(Resources.TextResources.VersionControlError_NoPromotedObjects);
                }
                // Creates the trunk working copy from the new object and then notifies the
                // configuration about its controlled document. The event object is refreshed only
                // after both calls, and SetModifiedBy then acts on that reloaded object.
                WorkingCopy branch = WorkingCopy.CreateTrunk(Config, objver, UtilitiesModule);
                Config.OnControlledDocumentCreated(env.Vault, branch.ControlledDoc);
                env.ObjVerEx.Refresh();
                env.ObjVerEx.SetModifiedBy(env.CurrentUserID);

            }
        }

        /**<summary>
		* Handler for a BeforeCreateNewObjectFinalize event in M-Files. Checks that if a
		* new document collection is created for a version control object via GUI, the user policy
        * prevents this.
		* </summary>
		* 
		* <param name="env">
		* Parameter passed by M-Files indicating the context of the event.
		* </param>
		*/
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize, ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocumentCollection)]
        public void BeforeFinalizeNewDocumentCollection(EventHandlerEnvironment env)
        {
            // For controlled collection classes, creation is blocked for every session user except
            // the server user ID. Only the server user can create these collections.
            if (Config.HasVersionControlledClass(env.ObjVerEx))
            {
                // created automatically by M-Files
                if (env.CurrentUserSessionInfo.UserID != Constants.MFServerUserID)
                {
                    throw new VersionControlException(Resources.TextResources.CannotCreateControlledDocumentCollection);
                }
            }
        }

        /**<summary>
         * Handler for an object creation event in M-Files. Prevents 
         * working copy creation to be finished.
         * </summary>
         * 
         * <param name="env">
         * Parameter passed by M-Files indicating the context of the event.
         * </param>
         */
        [EventHandler((MFEventHandlerType)29, ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument, FilterOptions = (MFEventFilterOptions)1)]
        public void PreventCancelWorkingCopyCreation(EventHandlerEnvironment env)
        {
            // Any working copy class object reaching this event makes the handler throw. Objects
            // of other classes pass through untouched.
            if (!(Config.HasWorkingCopyClass(env.ObjVerEx)))
            {
                return;
            }
            throw new VersionControlException(Resources.TextResources.CannotCancelWorkingCopyCreation);
        }

        /**<summary>
         * Handler for a BeforeCheckIn event in M-Files. This handler is executed when
         * a working copy is checked in. Versioning values, status, state and version label
         * are aligned and the modified by value is adjusted.
         * </summary>
         * 
         * <param name="env">
         * Parameter passed by M-Files indicating the context of the event.
         * </param>
         */
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChanges, ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument, FilterOptions = (MFEventFilterOptions)1)]
        public void BeforeCheckInWorkingCopy(EventHandlerEnvironment env)
        {
            // Only working copy class objects are processed. If loading fails, the handler returns
            // silently here, while the after-check-in handler writes an event log entry in the
            // same case.
            if (!(Config.HasWorkingCopyClass(env.ObjVerEx)))
            {
                return;
            }
            WorkingCopy branch = WorkingCopy.Load(Config, env.ObjVerEx);
            if (branch == null)
            {
                return;
            }
            // Validation receives whether the caller is the server user, so that the server user's
            // automatic check-ins can be treated differently from a user's.
            branch.AssertValid(env.CurrentUserSessionInfo.UserID == Constants.MFServerUserID);

            // Versioning values are adjusted only while the branch is InProgress.
            if(branch.Status == VersionControlStatus.InProgress)
            {
                branch.AdjustVersioningValues();
            }

            //Only one of the alignment is needed.
            if (env.ObjVerEx.Version == 1 || env.ObjVerEx.PreviousVersion == null || env.ObjVerEx.State != env.ObjVerEx.PreviousVersion.State)
            {
                // Status follows state when this is version 1, there is no previous version, or
                // the workflow state changed. For example, a state change from version 4 to
                // version 5 aligns status to state; an unchanged state with an edited status
                // aligns state to status instead.
                branch.AlignStatusWithState();
            }
            else
            {
                branch.AlignStateWithStatus();
            }

            // The version label is refreshed after alignment so it reflects the final status.
            // Modified-by is then set to the acting user.
            branch.UpdateVersionLabel();
            branch.ObjVerEx.SetModifiedBy(env.CurrentUserID);
        }

        /**<summary>
         * Handler for a BeforeCheckIn event in M-Files. Checks if the new
         * controlled document should be created as a version control object 
         * and does so if necessary.
         * </summary>
         * 
         * <param name="env">
         * Parameter passed by M-Files indicating the context of the event.
         * </param>
         */
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChanges, ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument, FilterOptions = (MFEventFilterOptions)1)]
        public void BeforeCheckInNewControlledDocument(EventHandlerEnvironment env)
        {
            // Handles an existing document that is reclassified into a controlled class. Its
            // current version is controlled but its previous version is not. A brand-new object
            // has no previous version, so it is skipped here; BeforeFinalizeNewControlledDocument
            // handles it instead.
            ObjVerEx objver = env.ObjVerEx;
            if (Config.HasVersionControlledClass(objver))
            {
                if ((objver.PreviousVersion != null) && !Config.HasVersionControlledClass(objver.PreviousVersion))
                {
                    // this is needed, as otherwise the version numbers may get mixed up..
                    if (objver.IsPromoted)
                    {
                        throw new Exception(Resources.TextResources.VersionControlError_NoPromotedObjects);
                    }
                    WorkingCopy branch = WorkingCopy.CreateTrunk(Config, objver, UtilitiesModule);
                    Config.OnControlledDocumentCreated(env.Vault, branch.ControlledDoc);
                    env.ObjVerEx.Refresh();
                    env.ObjVerEx.SetModifiedBy(env.CurrentUserID);
                }
            }
        }

        /**<summary>
		* Handler for CheckIn of Document Collection - used to update calalculated fields.
		* </summary>
		* 
		* <param name="env">
		* Parameter passed by M-Files indicating the context of the event.
		* </param>
		*/
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChanges, ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocumentCollection, FilterOptions = (MFEventFilterOptions)1)]
        public void BeforeCheckInCollection(EventHandlerEnvironment env)
        {
            // Controlled document collections are validated, their auto-calculated properties are
            // recomputed, and their state is aligned with their status. Version collection classes
            // are handled in the else branch.
            if (Config.HasVersionControlledClass(env.ObjVerEx))
            {
                var controlledDoc = new ControlledDocument(Config, env.ObjVerEx);
                controlledDoc.UtilitiesModule = UtilitiesModule;
                controlledDoc.AssertValid();
                // Recomputed with the current user ID; the result is kept in changed.
                bool changed = controlledDoc.UpdateAutoCalculatedProperties(env.CurrentUserID, true);
                // AlignStateWithStatus is on the left of the "||", so it runs even when changed is
                // already true. Modified-by is set when either step changed something.
                if (controlledDoc.AlignStateWithStatus() || changed)
                {
                    controlledDoc.ObjVerEx.SetModifiedBy(env.CurrentUserID);
                }
            }
            else if (Config.HasVersionCollectionClass(env.ObjVerEx))
            {
                // A version collection that cannot be loaded is logged to the event log, and the
                // check-in continues without recalculation.
                var collection = VersionCollection.Load(Config, env.ObjVerEx);
                if (collection == null)
                {
                    ReportInvalidObjectToWindowsEventLog(env.ObjVerEx);
                    return;
                }
                if (collection.UpdateAutoCalculatedProperties())
                {
                    collection.ObjVerEx.SetModifiedBy(env.CurrentUserID);
                }
            }
        }


        /**<summary>
         * Handler for a BeforeCheckIn event in M-Files. Aligns the status and state
         * of a released version and updates the related controlled document.
         * </summary>
         * 
         * <param name="env">
         * Parameter passed by M-Files indicating the context of the event.
         * </param>
         */
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChanges, ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument, FilterOptions = (MFEventFilterOptions)1)]
        public void BeforeCheckInReleasedVersion(EventHandlerEnvironment env)
        {
            // Only released version class objects are processed. A failed load returns without
            // logging.
            if (!Config.HasReleasedVersionClass(env.ObjVerEx))
            {
                return;
            }
            ReleasedVersion released = ReleasedVersion.Load(Config, env.ObjVerEx);
            if (released == null)
            {
                return;
            }
            bool changed = false;
            //Only one of the alignment is needed.
            if (env.ObjVerEx.Version == 1 || env.ObjVerEx.PreviousVersion == null || env.ObjVerEx.State != env.ObjVerEx.PreviousVersion.State)
            {
                changed = released.AlignStatusWithState();                  
            }
            else
            {
                changed = released.AlignStateWithStatus();
            }
            // The follow-up work runs only when the ControlledStatus lookup differs from the
            // previous version's, or when there is no previous version to compare with.
            if (env.ObjVerEx.Version == 1 || env.ObjVerEx.PreviousVersion == null || env.ObjVerEx.GetLookupID(VersionControl.Property.ControlledStatus) != env.ObjVerEx.PreviousVersion.GetLookupID(VersionControl.Property.ControlledStatus))
            {
                bool controlledDocChanged = false;
                if (released.Status == VersionControlStatus.Effective)
                {
                    // While the flag is true, the effective version update below is marked as
                    // suppressed. The flag is set back to false right after superseding.
                    env.TransactionCache[TRANSKEY_DISABLE_EFFECTIVE_VERSIONS_UPDATE] = true;
                    released.ControlledDoc.SupersedePreviousVersions(released);
                    env.TransactionCache[TRANSKEY_DISABLE_EFFECTIVE_VERSIONS_UPDATE] = false;
                }
                else if (released.Status == VersionControlStatus.Retired)
                {
                    // A missing, empty or not-yet-past retire date is replaced with the current
                    // time. For example, a retire date of tomorrow becomes now, and a retire date
                    // of last week is kept.
                    var propVal = released.ObjVerEx.GetProperty(VersionControl.Property.RetireDate);
                    if (propVal == null || propVal.Value.IsNULL() || (DateTime)propVal.Value.Value >= DateTime.Now)
                    {
                        propVal = new PropertyValue();
                        propVal.Value.SetValue(MFDataType.MFDatatypeDate, DateTime.Now);
                        released.ScheduleRetirement(propVal);
                    }
                }
                // Runs when the cache has no entry for the key or the entry is false. The
                // Effective branch above leaves it false after superseding.
                if (!env.TransactionCache.Contains(TRANSKEY_DISABLE_EFFECTIVE_VERSIONS_UPDATE) || !(bool)env.TransactionCache[TRANSKEY_DISABLE_EFFECTIVE_VERSIONS_UPDATE])
                {
                    controlledDocChanged = released.ControlledDoc.UpdateEffectiveVersionProperty() || controlledDocChanged;
                }

                // The controlled document's properties are saved only when the effective version
                // update reported a change.
                if (controlledDocChanged)
                {
                    released.ControlledDoc.ObjVerEx.SaveProperties(null);
                }
            }
            // Modified-by on the released version changes only when one of the alignment calls
            // changed it.
            if (changed)
            {
                released.ObjVerEx.SetModifiedBy(env.CurrentUserID);
            }
        }

        /**<summary>
         * Handler for a AfterCheckIn event in M-Files. Releases the version when the
         * working copy has been released and synchronizes the branches when the
         * working copy has been approved.
         * </summary>
         * 
         * <param name="env">
         * Parameter passed by M-Files indicating the context of the event.
         * </param>
         */
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCheckInChanges, ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument, FilterOptions = (MFEventFilterOptions)1)]
        public void AfterCheckInWorkingCopy(EventHandlerEnvironment env)
        {
            // Runs after check-in, for working copies loaded together with the utilities module. A
            // load failure is logged to the event log.
            if (!Config.HasWorkingCopyClass(env.ObjVerEx))
            {
                return;
            }
            var branch = WorkingCopy.Load(Config, env.ObjVerEx, UtilitiesModule);
            if (branch == null)
            {
                ReportInvalidObjectToWindowsEventLog(env.ObjVerEx);
                return;
            }
            // A Released branch first creates its released version, and only then synchronizes the
            // other branches.
            if (branch.Status == VersionControlStatus.Released)
            {
                branch.ReleaseVersion(env.CurrentUserID);
                branch.SynchronizeBranches();
            }
            else if ((branch.Status == VersionControlStatus.Approved)
                && new ObjVerChanges(branch.ObjVerEx).HasChanged(VersionControl.Property.ControlledStatus))
            {
                branch.SynchronizeBranches();

                Config.OnWorkingCopyApproved(env.Vault, branch);
            }
        }

        /**<summary>
         * Handler for a AfterCheckIn event in M-Files. Updates the status of the
         * controlled document and the version collections of the released version.
         * </summary>
         * 
         * <param name="env">
         * Parameter passed by M-Files indicating the context of the event.
         * </param>
         */
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCheckInChanges, ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument, FilterOptions = (MFEventFilterOptions)1)]
        public void AfterCheckInReleaseVersion(EventHandlerEnvironment env)
        {
            // Propagates a released version's check-in to its controlled document status and to
            // the version collections that contain it.
            if (!Config.HasReleasedVersionClass(env.ObjVerEx))
            {
                return;
            }
            ReleasedVersion releasedVersion = ReleasedVersion.Load(Config, env.ObjVerEx);
            if (releasedVersion == null)
            {
                ReportInvalidObjectToWindowsEventLog(env.ObjVerEx);
                return;
            }
            var doc = releasedVersion.ControlledDoc;
            // The current released version makes the document Released. Otherwise the document
            // becomes Retired when every released version is Retired. All also returns true when
            // there are no released versions, so an empty list makes the document Retired.
            if (releasedVersion.Current)
            {
                doc.Status = VersionControlStatus.Released;
            }
            else if(doc.ReleasedVersions.All(rv => rv.Status == VersionControlStatus.Retired))
            {
                doc.Status = VersionControlStatus.Retired;
            }

            // Update auto-calculated properties of version collection objects
            
            foreach (var collection in doc.GetVersionCollectionsForReleasedVersion(releasedVersion).ToList())
            {
                // no need to reliably load the collection, since we're not interested in the statuses of the children
                bool wasCheckedOut = collection.ObjVerEx.StartRequireCheckedOut();

                // Each collection is recalculated inside a check-out pair. The flag returned by
                // StartRequireCheckedOut goes back to EndRequireCheckedOut together with the
                // acting user.
                collection.UpdateAutoCalculatedProperties();

                collection.ObjVerEx.EndRequireCheckedOut(wasCheckedOut, env.CurrentUserID);
            }
        }
      
        /**<summary>
         * Handler for BeforeDeleteObject and BeforeDestroyObject events in M-Files. Deletes the
         * corresponding Version Collections and Working Copies if present.
         * </summary>
         * 
         * <param name="env">
         * Parameter passed by M-Files indicating the context of the event.
         * </param>
         */
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeDeleteObject, ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocumentCollection, FilterOptions = (MFEventFilterOptions)1)]
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeDestroyObject, ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocumentCollection, FilterOptions = (MFEventFilterOptions)1)]
        public void BeforeDeleteControlledDocumentCollection(EventHandlerEnvironment env)
        {
            // Before a controlled document collection is deleted or destroyed, this handler
            // deletes its version collections and working copies. Destroy is allowed only for an
            // object that is already deleted.
            if (!Config.HasVersionControlledClass(env.ObjVerEx))
            {
                return;
            }
            if (env.Type == MFEventHandlerType.MFEventHandlerBeforeDestroyObject && !env.ObjVerEx.Info.Deleted)
            {
                throw new Exception(Resources.TextResources.CannotStraightDestroyVersionControlObject);
            }
            // Delete the corresponding version collections and working copies
            var controlledDoc = new ControlledDocument(Config, env.ObjVerEx);
            
            // The configuration is notified before any dependent object is touched.
            Config.OnBeforeControlledDocumentDeleted(env.Vault, controlledDoc);

            // Version collections are deleted first, then working copies. A checked-out object
            // throws before its own Delete, so the objects after it in these loops are not
            // reached.
            foreach (var collection in controlledDoc.Collections)
            {
                AssertObjectCanBeDeleted(collection.ObjVerEx);
                collection.ObjVerEx.Delete();
            }
            foreach (var branch in controlledDoc.WorkingCopies)
            {
                AssertObjectCanBeDeleted(branch.ObjVerEx);
                branch.ObjVerEx.Delete();
            }
        }

        /**<summary>
         * Handler for BeforeDeleteObject and BeforeDestroyObject events in M-Files. Deletes the
         * corresponding Released Versions of the Working Copy if present.
         * </summary>
         * 
         * <param name="env">
         * Parameter passed by M-Files indicating the context of the event.
         * </param>
         */
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeDeleteObject, ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument, FilterOptions = (MFEventFilterOptions)1)]
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeDestroyObject, ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument, FilterOptions = (MFEventFilterOptions)1)]
        public void BeforeDeleteWorkingCopy(EventHandlerEnvironment env)
        {
            // Deleting a working copy also deletes its released versions. A branch that cannot be
            // loaded is logged only for a delete; a destroy returns silently.
            if (!Config.HasWorkingCopyClass(env.ObjVerEx))
            {
                return;
            }
            var branch = WorkingCopy.Load(Config, env.ObjVerEx);
            if (branch == null)
            {
                if (env.Type == MFEventHandlerType.MFEventHandlerBeforeDeleteObject)
                {
                    ReportInvalidObjectToWindowsEventLog(env.ObjVerEx);
                }
                return;
            }
            if (env.Type == MFEventHandlerType.MFEventHandlerBeforeDestroyObject && !env.ObjVerEx.Info.Deleted)
            {
                throw new Exception(Resources.TextResources.CannotStraightDestroyVersionControlObject);
            }
            

            // The configuration callback runs before the released versions are deleted, while they
            // still exist.
            Config.OnBeforeWorkingCopyDeleted(env.Vault, branch);
            foreach (var released in branch.ReleasedVersions)
            {
                AssertObjectCanBeDeleted(released.ObjVerEx);
                released.ObjVerEx.Delete();
            }
        }

        /**<summary>
         * Handler for a BeforeDestroyObjectVersion event in M-Files. Prevents
         * released working copy versions from being destroyed.
         * </summary>
         * 
         * <param name="env">
         * Parameter passed by M-Files indicating the context of the event.
         * </param>
         */
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeDestroyObjectVersion, ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument, FilterOptions = (MFEventFilterOptions)1)]
        public void BeforeDestroyWorkingCopyVersion(EventHandlerEnvironment env)
        {
            // Blocks destroying any single working copy version that branch.IsReleasedVersion
            // identifies as released. Other versions can be destroyed normally.
            if (!(Config.HasWorkingCopyClass(env.ObjVerEx)))
            {
                return;
            }
            WorkingCopy branch = WorkingCopy.Load(Config, env.ObjVerEx);
            if (branch == null)
            {
                ReportInvalidObjectToWindowsEventLog(env.ObjVerEx);
                return;
            }
            if (branch.IsReleasedVersion(env.ObjVer.Version))
            {
                throw new VersionControlException(Resources.TextResources.CannotDeleteVersion);
            }
        }

        /**<summary>
         * Handler for BeforeDeleteObject and BeforeDestroyObject
         * events in M-Files. Deletes the signatures referring to
         * the Released Version.
         * </summary>
         * 
         * <param name="env">
         * Parameter passed by M-Files indicating the context of the event.
         * </param>
         */
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeDeleteObject, ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument, FilterOptions = (MFEventFilterOptions)1)]
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeDestroyObject, ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument, FilterOptions = (MFEventFilterOptions)1)]
        public void BeforeDeleteOrDestroyReleasedVersion(EventHandlerEnvironment env)
        {
            // Before a released version is deleted or destroyed, the signature objects that
            // reference it are deleted. The same rules apply here: destroy requires a prior
            // delete, and a failed load is logged only on delete.
            if (!(Config.HasReleasedVersionClass(env.ObjVerEx)))
            {
                return;
            }
            var objver = env.ObjVerEx;
            ReleasedVersion releasedVersion = ReleasedVersion.Load(Config, objver);
            if (releasedVersion == null)
            {
                if (env.Type == MFEventHandlerType.MFEventHandlerBeforeDeleteObject)
                {
                    ReportInvalidObjectToWindowsEventLog(env.ObjVerEx);
                }
                return;
            }
            if (env.Type == MFEventHandlerType.MFEventHandlerBeforeDestroyObject && !objver.Info.Deleted)
            {
                throw new Exception(Resources.TextResources.CannotStraightDestroyVersionControlObject);
            }

            Config.OnBeforeReleasedVersionDeleted(env.Vault, releasedVersion);

            // Signatures are found through direct references by alias. A checked-out signature
            // throws before it is deleted.
            foreach (var signature in objver.GetDirectReferences((MFIdentifier)"M-Files.QMS.Signatures", false, true))
            {
                AssertObjectCanBeDeleted(signature);
                signature.Delete();
            }
        }

        /**<summary>
         * Handler for an AfterDeleteObject 
         * event in M-Files. Updates the Version Collections that contained
         * the Released Version, or deletes them if they have no released versions left.
         * </summary>
         * 
         * <param name="env">
         * Parameter passed by M-Files indicating the context of the event.
         * </param>
         */
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterDeleteObject, ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument, FilterOptions = (MFEventFilterOptions)1)]
        public void AfterDeleteReleasedVersion(EventHandlerEnvironment env)
        {
            // Runs after a released version has been deleted. It finds the version collections of
            // its controlled document that list it as a member, then recalculates or deletes each
            // of them.
            if (!(Config.HasReleasedVersionClass(env.ObjVerEx)))
            {
                return;
            }
            ObjVerEx releasedVersion = env.ObjVerEx;
            // The controlled document is reached through the ControlledDocument property. Without
            // it, no collections are collected and the handler does nothing further.
            ObjVerEx controlledDocument = releasedVersion.GetDirectReference(VersionControl.Property.ControlledDocument);
            var collections = new List<VersionCollection>();
            if (controlledDocument != null)
            {
                try
                {
                    var version = new ControlledDocument(Config, controlledDocument);
                    foreach (var collection in version.Collections)
                    {
                        // A collection is kept only if one of its member documents equals the
                        // deleted released version.
                        if (collection.ObjVerEx.GetAllDirectReferences((MFIdentifier)MFBuiltInPropertyDef.MFBuiltInPropertyDefCollectionMemberDocuments)
                            .FirstOrDefault(obj => obj.Equals(releasedVersion, true)) != null)
                        {
                            collections.Add(collection);
                        }
                    }
                }
                catch (Exception) { /* controlled document was destroyed */}
            }
            foreach (var collection in collections)
            {
                // no need to reliably load the collection, since we're not interested in the statuses of the children
                if (collection.ReleasedVersions.Any())
                {
                    bool wasCheckedOut = collection.ObjVerEx.StartRequireCheckedOut();

                    collection.UpdateAutoCalculatedProperties();

                    collection.ObjVerEx.EndRequireCheckedOut(wasCheckedOut, env.CurrentUserID);
                }
                else
                {
                    AssertObjectCanBeDeleted(collection.ObjVerEx);
                    collection.ObjVerEx.Delete();
                }
            }
        }

        /********************************************************
        * 
        * Extension methods
        * 
        *********************************************************/

        /**<summary>
         * Gets the list of M-Files classes that are used as repesentations of branches
         * in the version control system.
         * </summary>
         * <param name="env">
         * Event handler environment.
         * </param>
         * <returns>
         * List of M-Files class IDs as serialized JSON.
         * </returns>
         */
        [VaultExtensionMethod("VersionControl.GetBranchClasses", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string GetBranchClasses(EventHandlerEnvironment env)
        {
            // Return a list of classes defined by Branch classes.
            List<int> branchClasses = new List<int>();

            // The default Branch class is always included, even if it is not used in the configuration.
            branchClasses.Add(env.Vault.ResolveID(typeof(ObjectClass), VersionControl.Class.Branch));

            // Adds each configured working copy class that is set, after the default Branch class.
            // The list keeps duplicates, so for example the output can be [101,205,101].
            Config.Classes.ForEach(controlledClass =>
            {
                if (controlledClass.WorkingCopyClass != null && !controlledClass.WorkingCopyClass.IsEmpty)
                {
                    branchClasses.Add(controlledClass.WorkingCopyClass.Resolve(env.Vault, typeof(ObjectClass), false).ID);
                }
            });

            return JsonConvert.SerializeObject(branchClasses);
        }

        /// <summary>
        /// Clients receive the same element description that GetSerializedVersionControlElements
        /// returns, under the key "versionControlElements".
        /// </summary>
        public override void AppendConfigurationForClient(EventHandlerEnvironment env, Dictionary<string, dynamic> conf)
        {
            conf["versionControlElements"] = GetVersionControlElements(env.Vault);
        }

        [VaultExtensionMethod("VersionControl.GetVersionControlElements", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string GetSerializedVersionControlElements(EventHandlerEnvironment env)
        {
            // Resolves IDs through PermanentVault rather than the event's vault.
            return JsonConvert.SerializeObject(GetVersionControlElements(PermanentVault));
        }

        public object GetVersionControlElements(Vault vault)
        {
            // The sets remove duplicate IDs. Released-version classes are collected into
            // WorkingCopyClasses together with working-copy classes, and the default Branch class
            // is seeded into WorkingCopyClasses.
            var out_ = new
            {
                VersionCollectionClasses = new HashSet<int>(),
                ControlledDocumentClasses = new HashSet<int>(),
                WorkingCopyClasses = new HashSet<int>() { vault.ResolveID(typeof(ObjectClass), VersionControl.Class.Branch), vault.ResolveID(typeof(ObjectClass), (MFIdentifier)"M-Files.VersionControl.ReleasedVersion") },
                EffectiveVersionsPropertyDefs = new HashSet<int>(),
                WorkingCopiesPropertyDef = vault.ResolveID(typeof(PropertyDef), VersionControl.Property.WorkingCopies),
                ReleasedVersionsPropertyDef = vault.ResolveID(typeof(PropertyDef), VersionControl.Property.ReleasedVersions),
                ControlledStatusPropertyDef = vault.ResolveID(typeof(PropertyDef), VersionControl.Property.ControlledStatus),
                ControlledStatusItems = new Dictionary<string, int>(),
                VersionControlPropertyDef = vault.ResolveID(typeof(PropertyDef), VersionControl.Property.IsVersionControlled),
                UiExtCommandDefs = new HashSet<int>(),
                DisablePreviewer = Config.DisablePreviewer,
                AllCommands = GetAllCommandDefs(),
            };

            // Each controlled class is resolved and added; optional working copy, released version
            // and effective versions settings are added only when set and not empty.
            Config.Classes.ForEach(cls =>
            {
                out_.ControlledDocumentClasses.Add(cls.Class.Resolve(vault, typeof(ObjectClass), false).ID);
                if (cls.WorkingCopyClass != null && !cls.WorkingCopyClass.IsEmpty)
                {
                    out_.WorkingCopyClasses.Add(cls.WorkingCopyClass.Resolve(vault, typeof(ObjectClass), false).ID);
                }

                if (cls.ReleasedVersionClass != null && !cls.ReleasedVersionClass.IsEmpty)
                {
                    out_.WorkingCopyClasses.Add(cls.ReleasedVersionClass.Resolve(vault, typeof(ObjectClass), false).ID);
                }

                if (cls.EffectiveVersionsProperty != null && !cls.EffectiveVersionsProperty.IsEmpty)
                {
                    out_.EffectiveVersionsPropertyDefs.Add(cls.EffectiveVersionsProperty.Resolve(vault, typeof(PropertyDef), false).ID);
                }
            });

            // Collects the version collection class of every scheme level that defines one, for
            // all schemes.
            Config.Schemes.ForEach(scheme =>
            {
                scheme.Levels.ForEach(level =>
                {
                    if (level.VersionCollectionClass != null && !level.VersionCollectionClass.IsEmpty)
                    {
                        out_.VersionCollectionClasses.Add(level.VersionCollectionClass.Resolve(vault, typeof(ObjectClass), false).ID);
                    }
                });
            });

            // Every status except Undefined is mapped from its enum name to the vault's
            // value-list item ID, for example "Released" to its item ID.
            foreach (VersionControlStatus statusItem in Enum.GetValues(typeof(VersionControlStatus)))
            {
                if (statusItem != VersionControlStatus.Undefined)
                {
                    // Resolves each status to its item ID in the vault's value list.
                    int itemID = VersionControl.IDFromStatus(vault, statusItem);
                    string itemStr = Enum.GetName(typeof(VersionControlStatus), statusItem);
                    out_.ControlledStatusItems.Add(itemStr, itemID);
                }
            }

            return out_;
        }

        /// <summary>
        /// Builds the client command list: one command per scheme level, one per branch property,
        /// then four fixed commands.
        /// </summary>
        private List<UiExtCmdDef> GetAllCommandDefs()
        {
            var commands = new List<UiExtCmdDef>();

            foreach (var scheme in Config.Schemes)
            {
                for (var i = 0; i < scheme.Levels.Count; i++)
                {
                    var level = scheme.Levels[i];
                    // The icon depends on the level's position. With four levels the icons are
                    // Major, Minor, Micro and Micro.
                    var iconTxt = i == 0 ? "Major" : i == 1 ? "Minor" : "Micro";
                    var command = new UiExtCmdDef
                    {
                        Id = VersionControl.GetVersionActionId(scheme, level),
                        Name = level.Action.GetTranslatedText(),
                        Icon = "Version" + iconTxt
                    };
                    commands.Add(command);
                }
                // Each branch property gets a command with its action text and the Branch icon.
                foreach (var branch in scheme.BranchProperties)
                {
                    var command = new UiExtCmdDef
                    {
                        Id = VersionControl.GetBranchActionId(scheme, branch),
                        Name = branch.Action.GetTranslatedText(),
                        Icon = "Branch"
                    };
                    commands.Add(command);
                }
            }
            // The four fixed commands are appended once, after all schemes, whatever the
            // configuration holds.
            commands.Add(new UiExtCmdDef { Id = "Abandon", Name = Resources.TextResources.VersionControlBranchActionAbandon, Icon = "Abandon" });
            commands.Add(new UiExtCmdDef { Id = "Cancel", Name = Resources.TextResources.VersionControlBranchActionCancel, Icon = "Cancel" });
            commands.Add(new UiExtCmdDef { Id = "Resume", Name = Resources.TextResources.VersionControlBranchActionResume, Icon = "Resume" });
            commands.Add(new UiExtCmdDef { Id = "Retire", Name = Resources.TextResources.VersionControlBranchActionRetire, Icon = "Retire" });

            return commands;
        }

        /**<summary>
         * Returns a list of available actions for the given branch.
         * </summary>
         * <param name="env">
         * Event handler environment.
         * </param>
         * <returns>
         *  A list of serialized JSON.
         * </returns>
         */ 
        [VaultExtensionMethod("VersionControl.GetBranchActions", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string GetAvailableBranchActions(EventHandlerEnvironment env)
        {
            // Uses Parse, not TryParse, so malformed input throws here instead of returning "[]".
            ObjVerEx objVer = ObjVerEx.Parse(env.Vault, env.InputParams[1]);

            // Returns an empty JSON array for an old version, a non-working-copy object, a branch
            // that cannot be loaded, or a class with UI disabled.
            if (!objVer.IsLatestVersion)
            {
                return "[]";
            }
            if (!Config.HasWorkingCopyClass(objVer))
            {
                return "[]";
            }
            var branch = WorkingCopy.Load(Config, objVer);
            if (branch == null || branch.Class.DisableUI)
            {
                return "[]";
            }
            // Only the actions visible to this session are serialized.
            return JsonConvert.SerializeObject(branch.GetVisibleUIExtensibilityActions(env.CurrentUserSessionInfo));
        }

        [VaultExtensionMethod("Version", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string StartNewVersion(EventHandlerEnvironment env)
        {
            // Expects InputParams[1] to be the object version and InputParams[2] the scheme level
            // index. Each argument exception carries the position of the bad parameter.
            if(!ObjVerEx.TryParse(env.Vault, env.InputParams[1], out ObjVerEx objVer))
            {
                throw new VaultExtensionMethodArgumentException(1);
            }
            // An older version is rejected, so the action always works on the latest state in the
            // server.
            if (!objVer.IsLatestVersion)
            {
                throw new Exception(Resources.TextResources.NewerVersionExistsInServer);
            }
            if (!Config.HasWorkingCopyClass(objVer))
            {
                throw new VaultExtensionMethodArgumentException(1);
            }

            if (!int.TryParse(env.InputParams[2], out int schemeLevelIndex))
            {
                throw new VaultExtensionMethodArgumentException(2);
            }

            var branch = WorkingCopy.Load(Config, objVer);
            if (branch == null)
            {
                throw new Exception(string.Format(Resources.TextResources.VersionControlObjectIsInvalid, objVer.ToString(true)));
            }
            // The user's permission for the Version action is checked only after the branch has
            // loaded.
            if (!branch.IsActionAvailableForUser("Version", env.CurrentUserSessionInfo))
            {
                throw new UnauthorizedAccessException();
            }
            // The new version is created inside a check-out pair. The user ID -1 goes to
            // EndRequireCheckedOut here, unlike the other actions, which pass the current user.
            // The configuration callback runs after check-in.
            bool wasCheckedOut = branch.ObjVerEx.StartRequireCheckedOut();
            branch.NewVersion(schemeLevelIndex);
            branch.ObjVerEx.EndRequireCheckedOut(wasCheckedOut, -1);
            Config.OnWorkingCopyVaultExtensionMethod(env.Vault, branch, "Version");

            // Returns only the action array, not the branchID and branchActions object that
            // getBranchExtMethodOutput builds.
            return JsonConvert.SerializeObject(branch.GetVisibleUIExtensibilityActions(env.CurrentUserSessionInfo));
        }

        public string PromptNewBranch(WorkingCopy branch, int branchPropIndex)
        {
            // The index comes from the client. A value outside the BranchProperties list makes the
            // List indexer throw ArgumentOutOfRangeException.
            var branchProp = branch.Scheme.BranchProperties[branchPropIndex];
            int propertyDefID = branchProp.PropertyDef.Resolve(branch.Vault, typeof(PropertyDef), false).ID;
            PropertyDef mFPropDef = branch.Vault.PropertyDefOperations.GetPropertyDef(propertyDefID);
            // Throws when the controlled document has no branch values left for this property. The
            // message uses the property's display name.
            var availableValues = branch.ControlledDoc.GetAvailableBranchValues(branchPropIndex, branch);
            if (!availableValues.Any())
            {
                throw new VersionControlException(
                    string.Format(
                        Resources.TextResources.NoMoreBranchOptionsFormat,
                        // Throw the property def name instead of alias.
                        mFPropDef.Name));
            }

            // extMethodArgs mirrors CreateNewBranch's parameters: the object version and branch
            // index. CreateNewBranch reads the chosen value as the fourth input parameter.
            return JsonConvert.SerializeObject(new
            {
                promptDialogParams = new
                {
                    dialogTitle = Resources.TextResources.VersionControlUITextDialogTitle,
                    dialogText = branchProp.Action.GetTranslatedText(),
                    varName = mFPropDef.Name,
                    options = availableValues,
                    extMethodArgs = new[] { "Branch", branch.ObjVerEx.ToString(), branchPropIndex.ToString() }
                }
            });
        }

        /// <summary>
        /// Builds a prompt for the retire date. Its extMethodArgs put the object version where
        /// RetireBranch reads it, and RetireBranch expects the date next.
        /// </summary>
        public string PromptRetireDate(WorkingCopy branch)
        {
            int propertyDefID = branch.Vault.ResolveID(typeof(PropertyDef), VersionControl.Property.RetireDate);
            PropertyDef mFPropDef = branch.Vault.PropertyDefOperations.GetPropertyDef(propertyDefID);
            return JsonConvert.SerializeObject(new
            {
                promptDialogParams = new
                {
                    dialogTitle = Resources.TextResources.VersionControlUITextDialogTitle,
                    dialogText = Resources.TextResources.VersionControlBranchActionRetire,
                    varName = mFPropDef.Name,
                    extMethodArgs = new[] { "Retire", branch.ObjVerEx.ToString() }
                }
            });
        }
        /// <summary>
        /// Creates a branch from a working copy. With exactly three input parameters it returns the
        /// value prompt instead of acting.
        /// </summary>
        [VaultExtensionMethod("Branch", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string CreateNewBranch(EventHandlerEnvironment env)
        {
            if(!ObjVerEx.TryParse(env.Vault, env.InputParams[1], out ObjVerEx objVer))
            {
                throw new VaultExtensionMethodArgumentException(1);
            }
            if (!objVer.IsLatestVersion)
            {
                throw new Exception(Resources.TextResources.NewerVersionExistsInServer);
            }
            if (!Config.HasWorkingCopyClass(objVer))
            {
                throw new VaultExtensionMethodArgumentException(1);
            }

            if (!int.TryParse(env.InputParams[2], out int branchIndex))
            {
                throw new VaultExtensionMethodArgumentException(2);
            }

            var branch = WorkingCopy.Load(Config, objVer);
            if (branch == null)
            {
                throw new Exception(string.Format(Resources.TextResources.VersionControlObjectIsInvalid, objVer.ToString(true)));
            }
            if (!branch.IsActionAvailableForUser("Branch", env.CurrentUserSessionInfo))
            {
                throw new UnauthorizedAccessException();
            }
            if (env.InputParams.Count == 3)
            {
                // We need to prompt for new value
                return PromptNewBranch(branch, branchIndex);
            }

            // The chosen branch value is passed on as a string.
            string newBranchValue = env.InputParams[3];

            // The callback receives the source branch, while the JSON output describes the new
            // branch.
            var newBranch = branch.CreateNewBranch(branchIndex, newBranchValue, env.CurrentUserID);
            Config.OnWorkingCopyVaultExtensionMethod(env.Vault, branch, "Branch");

            return getBranchExtMethodOutput(newBranch, env.CurrentUserSessionInfo);
        }

        /// <summary>
        /// Cancels a branch, or asks the client to confirm a retire instead.
        /// </summary>
        [VaultExtensionMethod("Cancel", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string CancelBranch(EventHandlerEnvironment env)
        {
            if(!ObjVerEx.TryParse(env.Vault, env.InputParams[1], out ObjVerEx objVer))
            {
                throw new VaultExtensionMethodArgumentException(1);
            }
            if (!objVer.IsLatestVersion)
            {
                throw new Exception(Resources.TextResources.NewerVersionExistsInServer);
            }
            if (!Config.HasWorkingCopyClass(objVer))
            {
                throw new VaultExtensionMethodArgumentException(1);
            }

            var branch = WorkingCopy.Load(Config, objVer);
            if (branch == null)
            {
                throw new Exception(string.Format(Resources.TextResources.VersionControlObjectIsInvalid, objVer.ToString(true)));
            }
            if (!branch.IsActionAvailableForUser("Cancel", env.CurrentUserSessionInfo))
            {
                throw new UnauthorizedAccessException();
            }

            // A first-version branch, or one that is not synchronizing, is cancelled directly.
            // Otherwise the user is asked to confirm retiring, with extMethodArgs of "Retire" and
            // null.
            if (branch.IsFirstVersion(false) || !branch.IsSynchronizing())
            {
                branch.Cancel();
                Config.OnWorkingCopyVaultExtensionMethod(env.Vault, branch, "Cancel");
            }
            else
            {
                // Return info of actions which require user input.
                return JsonConvert.SerializeObject(new
                {
                    BranchID = branch.ObjVerEx.ToString(),
                    confirmationDialogParams = new
                    {
                        dialogTitle = Resources.TextResources.VersionControlUITextDialogTitle,
                        dialogText = Resources.TextResources.VersionControlUITextPromptRetire,
                        dialogType = "question",
                        okBtnText = Resources.TextResources.VersionControlUITextButtonOK,
                        cancelBtnText = Resources.TextResources.VersionControlUITextButtonCancel
                    },
                    extMethodArgs = new[] { "Retire", null }
                });
            }
            return getBranchExtMethodOutput(branch, env.CurrentUserSessionInfo);
        }

        /// <summary>
        /// Works like Cancel's validation sequence, but abandons the branch inside a check-out
        /// pair.
        /// </summary>
        [VaultExtensionMethod("Abandon", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        [Obsolete("Cancel method should be used instead.")]
        public string AbandonBranch(EventHandlerEnvironment env)
        {
            if (!ObjVerEx.TryParse(env.Vault, env.InputParams[1], out ObjVerEx objVer))
            {
                throw new VaultExtensionMethodArgumentException(1);
            }
            if (!objVer.IsLatestVersion)
            {
                throw new Exception(Resources.TextResources.NewerVersionExistsInServer);
            }
            if (!Config.HasWorkingCopyClass(objVer))
            {
                throw new VaultExtensionMethodArgumentException(1);
            }

            var branch = WorkingCopy.Load(Config, objVer);
            if (branch == null)
            {
                throw new Exception(string.Format(Resources.TextResources.VersionControlObjectIsInvalid, objVer.ToString(true)));
            }
            if (!branch.IsActionAvailableForUser("Abandon", env.CurrentUserSessionInfo))
            {
                throw new UnauthorizedAccessException();
            }
            var wasCheckedOut = branch.ObjVerEx.StartRequireCheckedOut();
            branch.Abandon();
            branch.ObjVerEx.EndRequireCheckedOut(wasCheckedOut, env.CurrentUserID);
            Config.OnWorkingCopyVaultExtensionMethod(env.Vault, branch, "Abandon");

            return getBranchExtMethodOutput(branch, env.CurrentUserSessionInfo);
        }

        /// <summary>
        /// Retires a branch on a given date. With fewer than three input parameters it returns the
        /// retire date prompt.
        /// </summary>
        [VaultExtensionMethod("Retire", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string RetireBranch(EventHandlerEnvironment env)
        {
            if (!ObjVerEx.TryParse(env.Vault, env.InputParams[1], out ObjVerEx objVer))
            {
                throw new VaultExtensionMethodArgumentException(1);
            }
            if (!objVer.IsLatestVersion)
            {
                throw new Exception(Resources.TextResources.NewerVersionExistsInServer);
            }
            if (!Config.HasWorkingCopyClass(objVer))
            {
                throw new VaultExtensionMethodArgumentException(1);
            }

            var branch = WorkingCopy.Load(Config, objVer);
            if (branch == null)
            {
                throw new Exception(string.Format(Resources.TextResources.VersionControlObjectIsInvalid, objVer.ToString(true)));
            }
            if (!branch.IsActionAvailableForUser("Retire", env.CurrentUserSessionInfo))
            {
                throw new UnauthorizedAccessException();
            }

            if (env.InputParams.Count < 3)
            {
                return PromptRetireDate(branch);
            }

            // DateTime.Parse uses the current culture and throws FormatException on text it cannot
            // read.
            var retireDate = DateTime.Parse(env.InputParams[2]);

            // The retire runs inside a check-out pair attributed to the current user, and the
            // configuration is notified afterwards.
            var wasCheckedOut = branch.ObjVerEx.StartRequireCheckedOut();
            branch.Retire(retireDate);
            branch.ObjVerEx.EndRequireCheckedOut(wasCheckedOut, env.CurrentUserID);
            Config.OnWorkingCopyVaultExtensionMethod(env.Vault, branch, "Retire");

            return getBranchExtMethodOutput(branch, env.CurrentUserSessionInfo);
        }

        /// <summary>
        /// Resumes a branch with the same validation and check-out sequence as Abandon and Retire.
        /// </summary>
        [VaultExtensionMethod("Resume", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string ResumeBranch(EventHandlerEnvironment env)
        {
            if (!ObjVerEx.TryParse(env.Vault, env.InputParams[1], out ObjVerEx objVer))
            {
                throw new VaultExtensionMethodArgumentException(1);
            }
            if (!objVer.IsLatestVersion)
            {
                throw new Exception(Resources.TextResources.NewerVersionExistsInServer);
            }
            if (!Config.HasWorkingCopyClass(objVer))
            {
                throw new VaultExtensionMethodArgumentException(1);
            }

            var branch = WorkingCopy.Load(Config, objVer);

            if (branch == null)
            {
                throw new Exception(string.Format(Resources.TextResources.VersionControlObjectIsInvalid, objVer.ToString(true)));
            }
            if (!branch.IsActionAvailableForUser("Resume", env.CurrentUserSessionInfo))
            {
                throw new UnauthorizedAccessException();
            }

            var wasCheckedOut = branch.ObjVerEx.StartRequireCheckedOut();
            branch.Resume();
            branch.ObjVerEx.EndRequireCheckedOut(wasCheckedOut, env.CurrentUserID);
            Config.OnWorkingCopyVaultExtensionMethod(env.Vault, branch, "Resume");

            return getBranchExtMethodOutput(branch, env.CurrentUserSessionInfo);
        }

        /// <summary>
        /// The shared return shape for branch actions: the branch's object version string plus the
        /// actions visible to the session.
        /// </summary>
        private string getBranchExtMethodOutput(WorkingCopy branch, SessionInfo userSession)
        {
            return JsonConvert.SerializeObject(new
            {
                branchID = branch.ObjVerEx.ToString(),
                branchActions = branch.GetVisibleUIExtensibilityActions(userSession)
            });
        }

        // Reports an invalid version control object to the Windows event log.
        private void ReportInvalidObjectToWindowsEventLog(ObjVerEx objVerEx)
        {
            // Writes an error entry with the full object version string of the invalid object.
            CyviRel.VAF.Common.SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, String.Format(Resources.TextResources.VersionControlObjectIsInvalid, objVerEx.ToString(true)));
        }

        /// <summary>
        /// Throws if the object is checked out. The delete cascades call this right before each
        /// Delete.
        /// </summary>
        private void AssertObjectCanBeDeleted(ObjVerEx objVerEx)
        {
            if (objVerEx.Info.ObjectCheckedOut)
            {
                throw new Exception(String.Format(Resources.TextResources.CannotDeleteCheckedOut, objVerEx.ToString(true)));
            }
        }
    }
}
