/*
 * Connects change requests to the version control module. It loads and validates its own
 * configuration. Initialize subscribes to the version-control events for release, approval, branch
 * synchronizing, controlled document creation, deletion and working-copy actions. Each handler
 * first checks whether the controlled document's class is governed by change requests, then finds
 * the authorizing change request through a direct reference, and either delegates to it or throws
 * to block the operation. Check-ins of released versions and of controlled documents start
 * background tasks. These poll until the new version is readable, then retry auto-completion of an
 * approved request with growing delays. A locked map keeps only the newest check-in's task per
 * controlled document, and a second locked map stores one user ID per change request ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.VAF;
using CyviRelAPI;
using CyviRel.VAF.Common;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.ComplianceKit.VersionControl;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.ComplianceKit.ChangeRequest
{
    public class ChangeRequestModule
        : CKBasicModule
    {
        #region Helper properties

        /// <summary>
        /// The module's current configuration.
        /// </summary>
        public ChangeRequestConfiguration Config
        {
            get
            {
                // The cast fails if Configuration holds any other type. LoadConfiguration always
                // assigns a ChangeRequestConfiguration, so that call must come before any access.
                return (ChangeRequestConfiguration)this.Configuration;
            }
        }

        #endregion

        #region Module setup

        public override void LoadConfiguration(Vault vault)
        {
            // Replaces the whole configuration object. The event subscriptions made in Initialize
            // sit on the version control configuration, so they are not affected by reloading this
            // one.
            this.Configuration =
                 (VAF.Module.IModuleConfiguration)this.ModuleManager.ConfigurationStorage.Load<ChangeRequestConfiguration>(vault, this.GetConfigKey(), this.StorageKey);
        }

        public override Type GetConfigType()
        {
            return typeof(ChangeRequestConfiguration);
        }

        public override string GetConfigKey()
        {
            // Stored configuration is looked up with this key in LoadConfiguration. Changing it
            // points the load at a different entry.
            return "M-Files.ComplianceKit.ChangeRequest";
        }

        public override string GetModuleDescription()
        {
            return Resources.TextResources.ChangeRequestModuleDescription;
        }

        public override string GetModuleName()
        {
            return "Change Request";
        }

        public override void ValidateConfigurationSyntax(string configurationData)
        {
            // Deserializes only to surface syntax problems; the resulting object is discarded.
            this.ModuleManager.ConfigurationStorage.Deserialize<ChangeRequestConfiguration>(configurationData);
        }

        public override void ValidateConfiguration(Vault vault, ValidationResultBase validationResult)
        {
            // The flag is set to true whenever a check fails, and validity is stored as its
            // negation at the end. Every check therefore runs and reports into validationResult
            // before the outcome is decided.
            bool valid = false;

            // Validate version control module first
            var versionControlModule = this.VersionControlModuleNoCheck;
            // When version control is configured but invalid, its own validation runs first, so
            // its detailed errors land in the same result before the dependency failure below.
            if (versionControlModule != null && versionControlModule.Configuration != null && !versionControlModule.Configuration.Valid())
            {
                versionControlModule.ValidateConfiguration(vault, validationResult);
            }

            // A version control module that is missing, unconfigured, disabled or invalid counts
            // as a dependency failure, because every handler in this class is driven by its
            // events.
            if (versionControlModule == null || versionControlModule.Configuration == null || !versionControlModule.Configuration.Enabled || !versionControlModule.Configuration.Valid())
            {
                validationResult.ReportCustomFailure(this.Configuration, Resources.TextResources.CustomFailureTypeDependency, "Version Control", Resources.TextResources.VersionControlModuleIsNotValid, true);
                valid = true;
            }

            // Checks the vault metadata referenced by the configuration instance. The next check
            // covers the aliases declared on ChangeRequestConstants.
            if (!ModuleManager.MetadataStructureValidator.ValidateItem(vault, this.Configuration, Config, validationResult, null))
            {
                valid = true;
            }

            if (!ModuleManager.MetadataStructureValidator.ValidateItem(vault, this.Configuration, typeof(ChangeRequestConstants), validationResult, null))
            {
                valid = true;
            }

            if (!Config.IsValid(validationResult))
            {
                valid = true;
            }

            // Example: version control is enabled and valid, and both metadata checks pass, but
            // Config.IsValid returns false. The flag is then true, so SetValidity(false) is
            // stored.
            this.Configuration.SetValidity(!valid);
        }

        public override void Initialize(Vault vault)
        {
            // Without the version control module or its configuration, nothing is subscribed, and
            // none of the version-control handlers below ever run for this instance.
            var vcModule = this.VersionControlModuleNoCheck;
            if (vcModule == null || vcModule.Configuration == null)
                return;

            // Each call adds another handler to these events; nothing here removes earlier
            // subscriptions.
            var vcConfig = (VersionControlConfiguration)this.VersionControlModuleNoCheck.Configuration;
            vcConfig.WorkingCopyReleased += this.OnWorkingCopyReleased;
            vcConfig.BeforeWorkingCopyReleased += this.BeforeWorkingCopyReleased;
            vcConfig.WorkingCopyApproved += this.OnWorkingCopyApproved;
            vcConfig.BranchesSynchronizing += this.OnBranchesSynchronizing;
            vcConfig.ControlledDocumentCreated += this.OnNewControlledDocumentCollection;
            vcConfig.BeforeWorkingCopyDeleted += this.BeforeWorkingCopyDeleted;
            vcConfig.BeforeControlledDocumentDeleted += this.BeforeControlledDocumentCollectionDeleted;
            vcConfig.WorkingCopyAction += this.OnWorkingCopyWorkingCopyAction;
            foreach (var vcClass in vcConfig.Classes)
            {
                // Classes are matched by resolved ObjectClass ID on both sides. Both are resolved
                // for every comparison, so the cost grows with version-controlled classes times
                // configured classes.
                if (this.Config.VersionControlledClasses.Any(comparedClass => comparedClass.Class.Resolve(vault, typeof(ObjectClass)).ID == vcClass.Class.Resolve(vault, typeof(ObjectClass)).ID))
                {
                    // Disable ui toolbar buttons.
                    vcClass.DisableUI = true;
                }
            }

            // Check NULL cases if coming from earlier versions ... before we had full confugration 
            if (Config.ValueLists == null)
            {
                // Later code reading Config.ValueLists then sees an empty list instead of null.
                Config.ValueLists = new List<ValueListMapping>();
            }

        }


        #endregion
        #region Module dependencies

        /// <summary>Direct access to the Version Control module.</summary>
        public VersionControlModule VersionControlModule
        {
            get
            {
                // Throws instead of returning an unusable module. Code reached through it,
                // including the background auto-complete tasks, fails with this message if version
                // control is disabled or invalid.
                var vcModule = (VersionControlModule)this.ModuleManager.GetModule("M-Files.ComplianceKit.VersionControl");
                if (vcModule == null || vcModule.Configuration == null || !vcModule.Configuration.Enabled || !vcModule.Configuration.Valid())
                {
                    throw new Exception(Resources.TextResources.VersionControlModuleIsNotValid);
                }

                return vcModule;
            }
        }

        protected VersionControlModule VersionControlModuleNoCheck
        {
            get
            {
                // Returns the raw lookup, which may be null or lack configuration. Used in
                // validation and initialization, where those cases are handled explicitly.
                return (VersionControlModule)this.ModuleManager.GetModule("M-Files.ComplianceKit.VersionControl");
            }
        }

        #endregion

        #region Event handlers

        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCheckInChanges, ObjectType = "M-Files.ChangeRequest.ChangeRequest", FilterOptions = MFEventFilterOptions.NonCreationEventsOnly)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinalize, ObjectType = "M-Files.ChangeRequest.ChangeRequest", FilterOptions = MFEventFilterOptions.NonCreationEventsOnly)]
        public void ChangeRequestChanged(EventHandlerEnvironment env)
        {
            // CreateChangeRequest can yield null for objects it cannot map to a request type; such
            // objects are ignored.
            var changeRequest = ChangeRequestHelpers.CreateChangeRequest(this, env.ObjVerEx);

            if (changeRequest != null)
            {
                changeRequest.ActOnCheckIn(env);
            }
        }

        [EventHandler(MFEventHandlerType.MFEventHandlerAfterDeleteObject, ObjectType = "M-Files.ChangeRequest.ChangeRequest", FilterOptions = MFEventFilterOptions.NonCreationEventsOnly)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterDestroyObject, ObjectType = "M-Files.ChangeRequest.ChangeRequest", FilterOptions = MFEventFilterOptions.NonCreationEventsOnly)]
        public void ChangeRequestDeleted(EventHandlerEnvironment env)
        {
            // If the current user is the vault owner allow the change request deletion.
            if (IsAdmin(env))
            {
                return;
            }

            // Reached only by non-admin users. Deletion is refused by throwing while the request
            // is not terminal. A null result lets the deletion proceed.
            var changeRequest = ChangeRequestHelpers.CreateChangeRequest(this, env.ObjVerEx);

            if (changeRequest != null && !changeRequest.IsTerminal)
            {
                throw new Exception(Resources.TextResources.CannotDeleteChangeRequest);
            }
        }

        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize, ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument, Priority = 99, FilterOptions = MFEventFilterOptions.NonCreationEventsOnly)]
        public void AfterReleasedVersionCheckIn(EventHandlerEnvironment env)
        {
            // Uses the checking VersionControlModule property, so this throws if version control
            // is unusable. Only documents of a released-version class continue, and the
            // auto-complete work then runs on a background task that captures just the ObjVer and
            // user ID.
            if (!((VersionControlConfiguration)(VersionControlModule.Configuration)).HasReleasedVersionClass(env.ObjVerEx))
            {
                return;
            }

            //release versions are created sometimes just by renaming the controlled document. For the chance request to be closed automaticaly, the CR on the controlled 
            //document need to give an answer before changes are reflected on the background.
            Task.Factory.StartNew(() => CheckForAutoCompleteFromReleaseVersion(env.ObjVer, env.CurrentUserID));
        }

        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize, ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocumentCollection, Priority = 99, FilterOptions = MFEventFilterOptions.NonCreationEventsOnly)]
        public void AfterControlledDocumentCheckIn(EventHandlerEnvironment env)
        {
            // Fire-and-forget: the handler returns at once, and the task waits in WaitForReady for
            // the version being checked in to become readable.
            Task.Factory.StartNew(() => CheckForAutoCompleteFromControlledDocument(env.ObjVer, env.CurrentUserID));
        }

        /// <summary>
        /// Controlled document ID mapped to the newest version seen. Every access locks on the
        /// dictionary itself, because background tasks read and write it concurrently.
        /// </summary>
        private Dictionary<int, int> checkingForControlledDocs = new Dictionary<int, int>();

        //Waits till object is ready in temporary storage (so it can be read)
        private ObjVerEx WaitForReady(ObjVer objVer)
        {
            // Attempt n sleeps n × 500 ms first, so waits grow 0.5 s, 1 s, 1.5 s and so on. After
            // the 21st attempt fails (loopCounter > 20) it gives up, having slept 500 × (1 + … +
            // 21) = 115.5 s in total.
            int loopCounter = 0;
            while (true)
            {
                try
                {
                    loopCounter++;
                    Thread.Sleep(loopCounter * 500);

                    // Reads through the permanent vault. The loop succeeds once the stored version
                    // reaches the requested one; a newer version also satisfies the >= test.
                    var ver = new ObjVerEx(ModuleManager.PermanentVault, objVer);
                    ver.Refresh();

                    if (ver.Version >= objVer.Version)
                    {
                        return ver;
                    }
                    else if (loopCounter > 20)
                    {
                        //give up after 20 attempts
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions before the last attempt are swallowed and retried. Only the final
                    // failure is logged, while a plain timeout without an exception returns null
                    // without logging.
                    if (loopCounter > 20)
                    {
                        //give up after 20 attempts
                        SysUtils.ReportErrorMessageToEventLog(QMSCore.EventSourceId, string.Format(Resources.TextResources.AutoCompleteObjectNotReady, objVer.Type, objVer.ID, objVer.Version), ex);
                        return null;
                    }
                }
            }
        }

        private void CheckForAutoCompleteFromReleaseVersion(ObjVer objVer, int currentUserID)
        {
            var releaseVersion = WaitForReady(objVer);

            if (releaseVersion == null)
                return;

            var rv = ReleasedVersion.Load(this.VersionControlModule.Configuration as VersionControlConfiguration, releaseVersion);

            // Stops unless the controlled document's class is under change request control, and
            // unless the working copy's authorizing request is approved and its class enables
            // auto-complete.
            var isControlled = ChangeRequestHelpers.IsControlledDocChangeRequestControlled(this.Config, rv.ControlledDoc.ObjVerEx);

            if (!isControlled)
                return;

            var cr = GetAuthorizingChangeRequest(rv.WorkingCopy.ObjVerEx);

            if (cr == null || !cr.IsApproved || !cr.ClassConf.AutoComplete)
                return;

            var crType = cr.GetType();
            // New-document and version-type requests complete only from version 1 of the released
            // version. Retire-working-copy requests complete at any version, and every other type
            // is ignored. Example: a VersionWorkingCopyChangeRequest whose released version
            // arrives as version 3 returns without completing.
            if (crType == typeof(NewControlledDocumentChangeRequest) || crType == typeof(VersionWorkingCopyChangeRequest) || crType == typeof(NewWorkingCopyChangeRequest))
            {
                //complete only for version 1 - other objects are completed on controlled document add workflow
                if (objVer.Version != 1)
                    return;
            }
            else if (crType == typeof(RetireWorkingCopyChangeRequest))
            {
                //ok
            }
            else
                return;

            // Passes the working copy's ObjID so the request can exclude that copy when checking
            // whether the other affected copies are released.
            AutoComplete(cr, rv.WorkingCopyVersion.ObjID, currentUserID);
        }

        private void CheckForAutoCompleteFromControlledDocument(ObjVer objVer, int currentUserID)
        {
            //for each controlled document version we will run only one autocomplete thread
            //normally this sub will be run multple times because on state change will be multiple checkins with multiple version changes
            lock (checkingForControlledDocs)
            {
                // Example: check-ins of document 42 produce versions 5, 6 and 7 in order. Each
                // task overwrites the entry, so it ends at 7. After waiting, the tasks for 5 and 6
                // find 7 recorded and stop, and only the task for 7 proceeds.
                if (!checkingForControlledDocs.ContainsKey(objVer.ID))
                {
                    checkingForControlledDocs.Add(objVer.ID, objVer.Version);
                }
                else if (checkingForControlledDocs[objVer.ID] > objVer.Version)
                {
                    return; //this is older version - ignore
                }
                else
                {
                    checkingForControlledDocs[objVer.ID] = objVer.Version;
                }
            }

            var controlledDocument = WaitForReady(objVer);

            if (controlledDocument == null)
            {
                //failed - stop the thread
                lock (checkingForControlledDocs)
                {
                    // Removes the entry only if it still holds this version, so a newer task's
                    // claim survives this task's timeout.
                    int lastVer = 0;
                    checkingForControlledDocs.TryGetValue(objVer.ID, out lastVer);

                    //remove only if it is still this version -> so this thread is the working one
                    if (lastVer == objVer.Version)
                    {
                        checkingForControlledDocs.Remove(objVer.ID);
                    }
                }
                return;
            }

            //throw away intermediate versions, so that only the latest one is processed
            lock (checkingForControlledDocs)
            {
                // The surviving task removes the entry, so a later check-in of the same document
                // starts with a fresh claim.
                int lastVer = 0;
                checkingForControlledDocs.TryGetValue(objVer.ID, out lastVer);

                if (lastVer != objVer.Version)
                {
                    return; //stop the thread
                }
                else
                {
                    checkingForControlledDocs.Remove(objVer.ID);
                }
            }

            var isControlled = ChangeRequestHelpers.IsControlledDocChangeRequestControlled(this.Config, controlledDocument);

            if (!isControlled)
                return;

            var doc = new ControlledDocument((VersionControlConfiguration)VersionControlModule.Configuration, controlledDocument);

            // Only retired documents continue. The other request types need the document to be
            // present and are completed from the released-version path instead.
            if (doc.Status != VersionControlStatus.Retired)
                return;

            //we can only complete retire document request here - any other request require document to be present
            //newly created working copy from modified template creates request and then version
            //but document is completed sometimes before version is created
            ChangeRequest cr = null;
            // Takes the first working copy whose authorizing request is approved, has
            // auto-complete enabled and is exactly RetireControlledDocumentChangeRequest; the
            // GetType equality excludes subclasses.
            foreach (var wc in doc.WorkingCopies)
            {
                var req = GetAuthorizingChangeRequest(wc.ObjVerEx);
                if (req != null && req.IsApproved && req.ClassConf.AutoComplete && req.GetType() == typeof(RetireControlledDocumentChangeRequest))
                {
                    cr = req;
                    break;
                }
            }

            if (cr == null)
                return;

            // No working copy ID is passed, because the retire request concerns the whole
            // controlled document.
            AutoComplete(cr, null, currentUserID);
        }

        private void AutoComplete(ChangeRequest changeRequest, ObjID wcObjID, int currentUserID, int counter = 0)
        {
            //wait before each attempt - the delay grows with the configured delay index
            var delayIndex = Math.Max(Config.AutoCompleteDelayIndex, 1);
            // Counter runs 0 to 4, giving five attempts, each preceded by 1000 ×
            // delayIndex^counter ms. With index 2 the waits are 1, 2, 4, 8 and 16 s, 31 s in
            // total. With index 1 or less every wait is 1 s.
            Thread.Sleep(1000 * (int)Math.Pow(delayIndex, counter));

            try
            {
                // A request that is no longer Approved when an attempt starts ends the retries
                // silently.
                if (changeRequest.Status != ChangeRequestStatus.Approved)
                    return;

                // A false result counts as a failed attempt just like an exception, and leads to a
                // retry, but it is not logged.
                if (changeRequest.AutoComplete(wcObjID, currentUserID))
                {
                    //completed
                    if (counter != 0)
                    {
                        SysUtils.ReportInfoToEventLog(QMSCore.EventSourceId, string.Format(Resources.TextResources.AutoCompleteRetrySuccess, changeRequest.ObjVerEx.ID));
                    }

                    return;
                }
            }
            catch (Exception ex)
            {
                //failed
                SysUtils.ReportInfoToEventLog(QMSCore.EventSourceId, string.Format(Resources.TextResources.AutoCompleteFailed, changeRequest.ObjVerEx.ID, ex.Message));
            }

            // Recursion depth is bounded at five calls. After the last failure a single error
            // entry is written.
            if (counter < 4)
            {
                AutoComplete(changeRequest, wcObjID, currentUserID, counter + 1);
            }
            else
            {
                SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, string.Format(Resources.TextResources.AutoCompleteRetryFailed, changeRequest.ObjVerEx.ID));
            }
        }

        /// <summary>Called before a working copy is released.</summary>
        /// <param name="vault">Vault.</param>
        /// <param name="workingCopy">Version control working copy.</param>
        public void BeforeWorkingCopyReleased(Vault vault, WorkingCopy workingCopy)
        {
            // Checks the controlled document's class configuration. Without a change request this
            // handler returns immediately and does not block the release.
            if (!ChangeRequestHelpers.IsControlledDocChangeRequestControlled(this.Config, workingCopy.ControlledDoc.ObjVerEx))
            {
                // The controlled document is not under a change request. Nothing to do.
                return;
            }

            var cr = GetAuthorizingChangeRequest(workingCopy.ObjVerEx);

            // A DocumentChangeRequest authorizes the release; its follow-up work happens in
            // OnWorkingCopyReleased after the release.
            if (cr != null && cr is DocumentChangeRequest)
            {
                return;
            }

            // Without such a request, only the first version of a working copy is blocked, and
            // only in classes whose PreventNewDocumentCreationWithoutCR is false.
            // OnWorkingCopyApproved applies the same test.
            if (!ChangeRequestHelpers.GetControlledDocumentClassConfiguration(this.Config, workingCopy.ControlledDoc.ObjVerEx).PreventNewDocumentCreationWithoutCR
                && workingCopy.IsFirstVersion(true))
            {
                throw new Exception(Resources.TextResources.UseNewControlledDocumentChangeRequestUponApprovalOrRelease);
            }
        }

        /// <summary>Called when a working copy is released.</summary>
        /// <param name="vault">Vault.</param>
        /// <param name="workingCopy">Version control working copy.</param>
        public void OnWorkingCopyReleased(Vault vault, WorkingCopy workingCopy)
        {
            if (!ChangeRequestHelpers.IsControlledDocChangeRequestControlled(this.Config, workingCopy.ControlledDoc.ObjVerEx))
            {
                // The controlled document is not under a change request. Nothing to do.
                return;
            }

            var cr = GetAuthorizingChangeRequest(workingCopy.ObjVerEx);

            // Requests that are not DocumentChangeRequest, or a missing one, leave the release
            // unaffected.
            if (cr != null && cr is DocumentChangeRequest)
            {
                ((DocumentChangeRequest)cr).ActOnRelease(workingCopy);
            }
        }

        /// <summary>Called when a working copy is approved.</summary>
        /// <param name="vault">Vault.</param>
        /// <param name="workingCopy">Version control working copy.</param>
        public void OnWorkingCopyApproved(Vault vault, WorkingCopy workingCopy)
        {
            if (!ChangeRequestHelpers.IsControlledDocChangeRequestControlled(this.Config, workingCopy.ControlledDoc.ObjVerEx))
            {
                // The controlled document is not under a change request. Nothing to do.
                return;
            }

            var cr = GetAuthorizingChangeRequest(workingCopy.ObjVerEx);

            // A document change request takes over approval handling, and the first-version check
            // below is skipped.
            if (cr != null && cr is DocumentChangeRequest)
            {
                ((DocumentChangeRequest)cr).ActOnApproved(workingCopy);
                return;
            }

            if (!ChangeRequestHelpers.GetControlledDocumentClassConfiguration(this.Config, workingCopy.ControlledDoc.ObjVerEx).PreventNewDocumentCreationWithoutCR
                && workingCopy.IsFirstVersion(true))
            {
                throw new Exception(Resources.TextResources.UseNewControlledDocumentChangeRequestUponApprovalOrRelease);
            }
        }

        public void OnBranchesSynchronizing(Vault vault,
            CyviRel.ComplianceKit.VersionControl.WorkingCopy workingCopy,
            IEnumerable<CyviRel.ComplianceKit.VersionControl.WorkingCopy> synchronizedWorkingCopies)
        {
            if (!ChangeRequestHelpers.IsControlledDocChangeRequestControlled(this.Config, workingCopy.ControlledDoc.ObjVerEx))
            {
                // The controlled document is not under a change request. Nothing to do.
                return;
            }

            var cr = GetAuthorizingChangeRequest(workingCopy.ObjVerEx);

            // Passes along the working copies being synchronized so the request can act on the
            // other branches.
            if (cr != null && cr is DocumentChangeRequest)
            {
                ((DocumentChangeRequest)cr).ActOnSynchronizing(synchronizedWorkingCopies);
            }
        }

        /// <summary>Called when a controlled document collection is created.</summary>
        /// <param name="vault">Vault.</param>
        /// <param name="controlledDoc">Controlled document.</param>
        public void OnNewControlledDocumentCollection(Vault vault, ControlledDocument controlledDoc)
        {
            if (!ChangeRequestHelpers.IsControlledDocChangeRequestControlled(this.Config, controlledDoc.ObjVerEx))
            {
                // The controlled document is not under a change request. Nothing to do.
                return;
            }

            // First() throws if the new controlled document has no working copy. The first one is
            // treated as the newly created copy.
            var newWorkingCopy = controlledDoc.WorkingCopies.First();

            var cr = GetAuthorizingChangeRequest(newWorkingCopy.ObjVerEx);

            // Get the controlled document class being controlled
            var controlledDocClassConfig = ChangeRequestHelpers.GetControlledDocumentClassConfiguration(this.Config, controlledDoc.ObjVerEx);

            // When creation requires a request and the working copy has none, the controlled
            // document's own authorizing reference is tried before refusing.
            if (controlledDocClassConfig.PreventNewDocumentCreationWithoutCR && cr == null)
            {
                cr = GetAuthorizingChangeRequest(controlledDoc.ObjVerEx);
                if (cr == null)
                {
                    throw new Exception(Resources.TextResources.UseNewControlledDocumentChangeRequest);
                }
            }

            // A request that is not a DocumentChangeRequest reaches the final check. With
            // prevention on, creation is refused; with it off, creation proceeds without any
            // request action.
            var docCR = cr as DocumentChangeRequest;

            if (docCR != null)
            {
                docCR.ActOnNewControlledDocumentCollection(controlledDoc);
                return;
            }

            if (controlledDocClassConfig.PreventNewDocumentCreationWithoutCR)
            {
                throw new Exception(Resources.TextResources.NewControlledDocumentCRRequired);
            }
        }

        /// <summary>Called before a working copy is deleted.</summary>
        /// <param name="vault">Vault.</param>
        /// <param name="workingCopy">Working copy.</param>
        public void BeforeWorkingCopyDeleted(Vault vault, WorkingCopy workingCopy)
        {
            if (!ChangeRequestHelpers.IsControlledDocChangeRequestControlled(this.Config, workingCopy.ControlledDoc.ObjVerEx))
            {
                // The controlled document is not under a change request. Nothing to do.
                return;
            }

            var cr = GetAuthorizingChangeRequest(workingCopy.ObjVerEx);

            // Deleting a working copy is blocked while its authorizing request is not in a
            // terminal state. Without a request the deletion proceeds.
            if (cr != null && !cr.IsTerminal)
            {
                throw new Exception(Resources.TextResources.AffectingChangeRequestWrongStatus);
            }
        }

        /// <summary>Called before a controlled document is deleted.</summary>
        /// <param name="vault">Vault.</param>
        /// <param name="controlledDoc">Controlled document.</param>
        public void BeforeControlledDocumentCollectionDeleted(Vault vault, ControlledDocument controlledDoc)
        {
            if (!ChangeRequestHelpers.IsControlledDocChangeRequestControlled(this.Config, controlledDoc.ObjVerEx))
            {
                // The controlled document is not under a change request. Nothing to do.
                return;
            }

            var cr = GetAuthorizingChangeRequest(controlledDoc.ObjVerEx);

            // Same rule as for working copies, applied to the controlled document's own
            // authorizing reference.
            if (cr != null && !cr.IsTerminal)
            {
                throw new Exception(Resources.TextResources.AffectingChangeRequestWrongStatus);
            }
        }

        /// <summary>Called when trying to end checkout from a working copy.</summary>
        /// <param name="vault">Vault.</param>
        /// <param name="workingcopy">Working copy.</param>
        /// <param name="action">Action (end checkout).</param>
        public void OnWorkingCopyWorkingCopyAction(Vault vault, WorkingCopy workingcopy, string action)
        {
            // Check if the controlled document is under a change request
            if (ChangeRequestHelpers.IsControlledDocChangeRequestControlled(this.Config, workingcopy.ControlledDoc.ObjVerEx))
            {
                // Don't allow ending the checkout
                throw new UnauthorizedAccessException();
            }
        }
        #endregion

        #region Helpers

        private ChangeRequest GetAuthorizingChangeRequest(ObjVerEx objVer)
        {
            // Follows the authorizing change request reference on the object. Callers treat a null
            // result as having no authorizing request.
            var cr = objVer.GetDirectReference("M-Files.ChangeRequest.AuthorizingChangeRequest");
            if (cr != null)
            {
                return ChangeRequestHelpers.CreateChangeRequest(this, cr);
            }
            return null;
        }
        #endregion

        #region Workflow CR User war
        /// <summary>
        /// Change request ID mapped to a user ID. Every access locks on the dictionary itself.
        /// </summary>
        private Dictionary<int, int> crUserIDList = new Dictionary<int, int>();

        public void AddUserIDForCR(int crID, int userID)
        {
            lock (crUserIDList)
            {
                // Removing first makes the latest call win; Add alone would throw on a duplicate
                // key.
                if (crUserIDList.ContainsKey(crID))
                {
                    crUserIDList.Remove(crID);
                }

                crUserIDList.Add(crID, userID);
            }
        }

        public int GetUserIDForCR(int crID, bool remove = true)
        {
            lock (crUserIDList)
            {
                // Returns 0 when no entry exists. By default the entry is consumed, so a second
                // read also returns 0.
                int userID = 0;
                if (crUserIDList.TryGetValue(crID, out userID))
                {
                    if (remove)
                    {
                        crUserIDList.Remove(crID);
                    }
                }

                return userID;
            }
        }

        private bool IsAdmin(EventHandlerEnvironment env)
        {
            // Include task queue processor user for cases where the processor does not automatically elevate the permissions
            // to vault owner when processing batches.
            if (env.CurrentUserID == Constants.MFServerUserID)
            {
                return true;
            }

            // Other users are judged by the full-control vault role in their account.
            var account = env.Vault.UserOperations.GetUserAccount(env.CurrentUserID);

            bool vaultOwner = ((int)account.VaultRoles & (int)MFUserAccountVaultRole.MFUserAccountVaultRoleFullControl) == 1;

            return vaultOwner;
        }
        #endregion

    }
}
