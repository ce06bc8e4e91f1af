using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.HierarchyManager.UpgradeActions;
using CyviRel.ComplianceKit.QMS_Core;
using CyviRel.ComplianceKit.QMS_Core.ConfigurationUpgrader;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.Domain.Dashboards;
using CyviRel.VAF.Configuration.Interfaces.Domain;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRel.VAF.Core;
using CyviRel.VAF.Module;
using CyviRelAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ComplianceKit.HierarchyManager
{

    public class HierarchyManagerModule : CKBasicModule
    {
        /// <summary>
        /// Key under which the configuration is loaded, and the same key passed to the upgrade
        /// action registered in LoadConfiguration.
        /// </summary>
        public const string ConfigKey = "M-Files.ComplianceKit.HierarchyManager";
        /// <summary>
        /// Extension method name for the client-side retry; RetryFailedTransitions also requires
        /// its first input parameter to equal this value.
        /// </summary>
        public const string RetryFailedTransitionsId = "HierarchyManager.RetryFailedTransitions";
        /// <summary>
        /// Used both as the admin extension method name and as the ID and call target of the
        /// dashboard command added in GetCustomCommands, so the two must stay equal.
        /// </summary>
        public const string RetryFailedTransitionsAdminId = "HierarchyManager.RetryFailedTransitionsAdmin";
        // transaction cache constants
        private const string TransactionCacheKeyTriggeringTransition = "TriggeringTransitionId{0}";
        /// <summary>
        /// The two formatted keys get the object's ID string filled in, so every object checked in
        /// within one transaction keeps its own rule targets and triggering transition; the
        /// loop-prevention key has no placeholder and is shared by all objects of the transaction.
        /// </summary>
        private const string TransactionCacheKeyTransitionRules = "TransitionRuleMap{0}";
        private const string TransactionCacheKeyPreventLoop = "RuleLoopPrevention";
        // task processing constants
        [TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFTaskQueueProcessingBehaviorConcurrent)]
        public const string TaskQueueId = "HierarchyManager.StateTransitionRuleTasks";
        /// <summary>
        /// Task type for normal rule processing, matched by the ProcessTransitionRuleTask
        /// processor; the queue above processes its tasks concurrently.
        /// </summary>
        public const string TransitionTaskType = "HierarchyManager.StateTransitionRuleTask";
        /// <summary>
        /// Task type for the tasks created by CreateAbandoningTaskInTaskQueue and handled by
        /// ProcessCancellationTask.
        /// </summary>
        public const string CancellationTaskType = "CancellationTask";

        /// <summary>
        /// Direct cast of the inherited Configuration, so it throws if a configuration of another
        /// type was loaded.
        /// </summary>
        public HierarchyManagerConfiguration Config => (HierarchyManagerConfiguration)Configuration;

        public override Type GetConfigType()
        {
            return typeof(HierarchyManagerConfiguration);
        }

        /// <summary>
        /// Set only by Start when the configuration is enabled; members that call it need Start to
        /// have run with an enabled configuration.
        /// </summary>
        public RuleExecutionManager RuleExecutor { get; set; }

        public HierarchyManagerModule() : base() { }

        public override string GetConfigKey()
        {
            return ConfigKey;
        }

        public override string GetModuleDescription()
        {
            return TextResources.HierarchyManager_ModuleDescription;
        }

        public override string GetModuleName()
        {
            return "Hierarchy Manager";
        }

        /// <summary>
        /// Keeps the commands supplied by the base class and adds one whose read action calls the
        /// RetryFailedTransitionsAdmin extension method.
        /// </summary>
        public override List<IConfigurationDomainCommand> GetCustomCommands(ModuleConfigurationStatus status)
        {
            var commands = base.GetCustomCommands(status);
            commands.Add(new ConfigurationDomainCommand()
            {
                ID = RetryFailedTransitionsAdminId,
                ExtensionMethod = new MethodSourceDefinition(new VaultExtensionMethodSource()
                {
                    Read = ComplianceKitDomainHelper.GetExtMethodCall(RetryFailedTransitionsAdminId)
                })
            });
            return commands;
        }

        public override void CustomizeDashboardContent(StatusDashboard dashboard, ModuleConfigurationStatus status, int currentUserId)
        {
            base.CustomizeDashboardContent(dashboard, status, currentUserId);
            // The dashboard part is added only when the module is enabled, the status shows no
            // application error, and at least one transition rule of any hierarchy rule is
            // processed asynchronously; the == true comparisons turn null rule lists into false.
            if (Config.Enabled && !status.ApplicationError && (Config.HierarchyRules?.Any(hr => hr.TransitionRules?.Any(tr => tr.ProcessAsync) == true) == true))
            {
                HierarchyManagerDashboard.CustomizeDashboard(this, dashboard);
            }
        }

        public override void LoadConfiguration(Vault vault)
        {
            // The upgrade action is registered ahead of the load on every call and receives the
            // same configuration key that the load uses.
            this.RegisterUpgradeActions(new List<ConfigurationUpgradeAction>()
            {
                new HierarchyManagerFailedTransitionRecordsToNamedValueStorageUpgradeAction(GetConfigKey())
            });

            // The loaded result is stored as the base configuration, and Config reads it back
            // through its cast.
            Configuration = (IModuleConfiguration)ModuleManager.ConfigurationStorage.Load<HierarchyManagerConfiguration>(vault, GetConfigKey(), StorageKey);
        }

        public override void ValidateConfigurationSyntax(string configurationData)
        {
            // The deserialized object is discarded; only whether deserialization succeeds matters,
            // and any exception it throws reaches the caller.
            ModuleManager.ConfigurationStorage.Deserialize<HierarchyManagerConfiguration>(configurationData);
        }

        public override void ValidateConfiguration(Vault vault, ValidationResultBase validationResult)
        {
            var containsInvalidValues = false;
            // Counter for transition rule IDs shared across all hierarchy rules, so IDs are unique
            // in the whole configuration: rule A with transition rules X and Y, then rule B with
            // Z, gives X=0, Y=1, Z=2.
            var ruleId = 0;

            // The metadata structure check runs first; its result is OR-ed into the flag, so later
            // checks can only add errors, never clear them.
            containsInvalidValues = !ModuleManager.MetadataStructureValidator.ValidateItem(vault, Configuration, Config, validationResult) || containsInvalidValues;

            if (!Config.HierarchyRules.IsNullOrEmpty())
            {
                // usedTriggersDict maps a prefixed trigger ID to the name of the last rule that
                // used it; ruleNames spans all hierarchy rules, so hierarchy rule names must be
                // unique across the configuration.
                var usedTriggersDict = new Dictionary<string, string>();
                var ruleNames = new List<string>();
                foreach (var hr in Config.HierarchyRules)
                {
                    // Null entries are skipped without any report.
                    if (hr == default)
                    {
                        continue;
                    }

                    // rule name required
                    if (string.IsNullOrWhiteSpace(hr.RuleName))
                    {
                        validationResult.ReportCustomFailure(Configuration, TextResources.CustomFailureTypeConfiguration, "RuleName", 
                            string.Format(TextResources.HierarchyManager_Error_RuleNameMissing, "RuleName"), true);
                        containsInvalidValues = true;
                    }
                    // rule name should be unique
                    else if (ruleNames.Contains(hr.RuleName))
                    {
                        // A duplicate name is reported and not added again, so three rules sharing
                        // one name produce two reports.
                        validationResult.ReportCustomFailure(Configuration, TextResources.CustomFailureTypeConfiguration, "RuleName", 
                            string.Format(TextResources.HierarchyManager_Error_RuleNameNotUnique, "RuleName"), true);
                        containsInvalidValues = true;
                    }
                    else
                    {
                        ruleNames.Add(hr.RuleName);
                    }

                    // At least one trigger should be present
                    if (hr.TriggeringStateTransitions.IsNullOrEmpty() && hr.TriggeringStates.IsNullOrEmpty())
                    {
                        // A rule needs at least one triggering transition or state; when both
                        // lists are null or empty, the configuration is marked invalid.
                        validationResult.ReportCustomFailure(Configuration, TextResources.CustomFailureTypeConfiguration, "TriggeringStateTransitions", 
                            string.Format(TextResources.HierarchyManager_Error_MissingTriggerConditions, hr.RuleName), true);
                        containsInvalidValues = true;
                    }

                    // State or transition can be used just one time in hierarchy manager rules
                    if (!hr.TriggeringStateTransitions.IsNullOrEmpty())
                    {
                        foreach (var tr in hr.TriggeringStateTransitions)
                        {
                            if (tr.IsNullOrUnresolved() == false)
                            {
                                // Prefixes keep transition and state IDs with the same number
                                // apart: transition 5 becomes "t5" and state 5 becomes "s5", so
                                // they never collide.
                                var trKey = 't' + tr.ID.ToString();
                                if (usedTriggersDict.Keys.Contains(trKey))
                                {
                                    // A reused trigger is reported with the name of the earlier
                                    // rule, but containsInvalidValues is left unchanged, so the
                                    // configuration can still be valid.
                                    var errorMessage = string.Format(TextResources.HierarchyManager_Warning_SameHierarchyRuleTrigger, hr.RuleName, usedTriggersDict[trKey]);
                                    validationResult.ReportCustomFailure(Configuration, TextResources.CustomFailureTypeConfiguration, "TriggeringStateTransitions", errorMessage, true);
                                }
                                // Overwrites the entry with the current rule, so a third use of
                                // the same trigger reports the second rule's name rather than the
                                // first.
                                usedTriggersDict[trKey] = hr.RuleName;
                            }
                        }
                    }
                    if (!hr.TriggeringStates.IsNullOrEmpty())
                    {
                        foreach (var tr in hr.TriggeringStates)
                        {
                            if (tr.IsNullOrUnresolved() == false)
                            {
                                var trKey = 's' + tr.ID.ToString();
                                if (usedTriggersDict.Keys.Contains(trKey))
                                {
                                    var errorMessage = string.Format(TextResources.HierarchyManager_Warning_SameHierarchyRuleTrigger, hr.RuleName, usedTriggersDict[trKey]);
                                    validationResult.ReportCustomFailure(Configuration, TextResources.CustomFailureTypeConfiguration, "TriggeringStates", errorMessage, true);
                                }
                                usedTriggersDict[trKey] = hr.RuleName;
                            }
                        }
                    }

                    // Recreated for each hierarchy rule, so transition rule names only need to be
                    // unique within their own hierarchy rule.
                    var ruleNamesTransitions = new List<string>();
                    if (!hr.TransitionRules.IsNullOrEmpty())
                    {
                        foreach (var tr in hr.TransitionRules)
                        {
                            if (tr == default)
                            {
                                continue;
                            }

                            // rule name required
                            if (string.IsNullOrWhiteSpace(tr.TransitionRuleName))
                            {
                                validationResult.ReportCustomFailure(Configuration, TextResources.CustomFailureTypeConfiguration, "TransitionRuleName", 
                                    string.Format(TextResources.HierarchyManager_Error_RuleNameMissing, "TransitionRuleName"), true);
                                containsInvalidValues = true;
                            }
                            // rule name should be unique
                            else if (ruleNamesTransitions.Contains(tr.TransitionRuleName))
                            {
                                validationResult.ReportCustomFailure(Configuration, TextResources.CustomFailureTypeConfiguration, "TransitionRuleName", 
                                    string.Format(TextResources.HierarchyManager_Error_RuleNameNotUnique, "TransitionRuleName"), true);
                                containsInvalidValues = true;
                            }
                            else
                            {
                                ruleNamesTransitions.Add(tr.TransitionRuleName);
                                // Only named, unique transition rules receive a number; skipped or
                                // duplicate ones keep the ID they already had. GetTransitionRule
                                // and GetHierarchyRule are later called with this number, which is
                                // also stored in the transaction cache and in queued tasks.
                                tr.TransitionRuleId = ruleId++;
                            }

                            // An unresolved relationship property marks the configuration invalid
                            // without a report of its own here.
                            if (tr.RelationshipProperty.IsNullOrUnresolved())
                            {
                                containsInvalidValues = true;
                            }
                        }
                    }

                    // Prevention rule names are checked per hierarchy rule in the same way, but
                    // prevention rules receive no ID.
                    var ruleNamesPrevention = new List<string>();
                    if (!hr.PreventionRules.IsNullOrEmpty())
                    {
                        foreach (var pr in hr.PreventionRules)
                        {
                            if (pr == default)
                            {
                                continue;
                            }

                            // rule name required
                            if (string.IsNullOrWhiteSpace(pr.PreventionRuleName))
                            {
                                validationResult.ReportCustomFailure(Configuration, TextResources.CustomFailureTypeConfiguration, "PreventionRuleName", 
                                    string.Format(TextResources.HierarchyManager_Error_RuleNameMissing, "PreventionRuleName"), true);
                                containsInvalidValues = true;
                            }
                            // rule name should be unique
                            else if (ruleNamesPrevention.Contains(pr.PreventionRuleName))
                            {
                                validationResult.ReportCustomFailure(Configuration, TextResources.CustomFailureTypeConfiguration, "PreventionRuleName", 
                                    string.Format(TextResources.HierarchyManager_Error_RuleNameNotUnique, "PreventionRuleName"), true);
                                containsInvalidValues = true;
                            }
                            else
                            {
                                ruleNamesPrevention.Add(pr.PreventionRuleName);
                            }

                            if (pr.RelationshipProperty.IsNullOrUnresolved())
                            {
                                containsInvalidValues = true;
                            }
                        }
                    }
                }
            }

            // Validity reflects only the errors that set the flag; trigger-reuse reports do not
            // affect it.
            Configuration.SetValidity(!containsInvalidValues);
        }

        public override void Start()
        {
            base.Start();
            // A disabled or missing configuration sets nothing up and leaves RuleExecutor null.
            if (Config?.Enabled == true)
            {
                var queue = TaskManager.GetQueue(TaskQueueId);
                var settings = queue.GetSettings();
                // The configured number of seconds becomes the queue's poll interval, so 30 gives
                // 30 seconds between polls.
                settings.TaskPollInterval = TimeSpan.FromSeconds(Config.MaximumPollingIntervalInSeconds);
                queue.UpdateSettings(settings);
                RuleExecutor = new RuleExecutionManager();
                // RuleExecutor works against the permanent vault rather than a per-event vault and
                // receives the configuration it evaluates.
                RuleExecutor.Initialize(this.ModuleManager.PermanentVault, Config);
            }
        }

        public override void Stop()
        {
            base.Stop();
        }

        /// <summary>
        /// Receives the before check in event
        /// </summary>
        /// <param name="env"></param>
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize, Priority = -100)] // the integer is just the order that we want
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChanges, Priority = -100)] // the integer is just the order that we want
        public void BeforeCheckInHandler(EventHandlerEnvironment env)
        {
            // Without hierarchy rules the check-in passes through untouched.
            if (Config.HierarchyRules.IsNullOrEmpty())
            {
                return;
            }

            var triggeringObjVer = env.ObjVerEx;
            // A missing, null or empty state transition value returns here, so edits that do not
            // perform a transition never trigger rules.
            var workflowStateProperty = triggeringObjVer.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStateTransition);
            // State transition should be used for triggering rule, if it's set
            if (workflowStateProperty == null || workflowStateProperty.Value == null || workflowStateProperty.Value.IsNULL())
            {
                return;
            }

            // Workflow state is changed, find the transition ID
            var transitionId = workflowStateProperty.Value.GetLookupID();
            // relatedObjVers is shared by all synchronous transition rules of this check-in;
            // transitionRuleTargets collects the rule IDs that still need work after check-in.
            var relatedObjVers = new Dictionary<string, TransitionRule>();
            var transitionRuleTargets = new Dictionary<int, List<string>>();
            // The loop-prevention map is reused from the transaction cache when an earlier
            // check-in in the same transaction created it, so every check-in of one transaction
            // passes the same map to CheckTransitionRule.
            var preventLoopingList = env.TransactionCache.Contains(TransactionCacheKeyPreventLoop)
                ? (Dictionary<int, Tuple<int, StateTransition, string>>)env.TransactionCache[TransactionCacheKeyPreventLoop]
                : new Dictionary<int, Tuple<int, StateTransition, string>>();
            // Find the current state of the source object among all Hierarchy Rules
            foreach (var hr in Config.HierarchyRules)
            {
                if (hr.IsTriggering(triggeringObjVer))
                {
                    // First we process all the prevention rules belonging to that hierarchy rule
                    if (!hr.PreventionRules.IsNullOrEmpty())
                    {
                        foreach (var pr in hr.PreventionRules)
                        {
                            // Prevention rules are evaluated before the transition rules of each
                            // triggering hierarchy rule; the return value is not used here.
                            pr.IsPreventionActive(env, triggeringObjVer, hr, true);
                        }
                    }
                    // Hierarchy rule is the state and workflow is the same, find the transition rules which should be triggered
                    if (!hr.TransitionRules.IsNullOrEmpty())
                    {
                        foreach (var tr in hr.TransitionRules)
                        {
                            if (tr.ProcessAsync)
                            {
                                // Asynchronous rules are only recorded here, with a null target
                                // list; ProcessTransitionRules queues a task for them after
                                // check-in.
                                transitionRuleTargets.Add(tr.TransitionRuleId, null);
                                continue;
                            }
                            // Synchronous rules are evaluated inside the check-in; related objects
                            // that could not be modified come back as GUID strings and are kept so
                            // the rule can be processed for them after check-in.
                            tr.CheckTransitionRule(env.Vault, triggeringObjVer, env.CurrentUserID, transitionId, hr, relatedObjVers, RuleExecutor, out var unModifiableObjectGuids, true, preventLoopingList);
                            if (!unModifiableObjectGuids.IsNullOrEmpty())
                            {
                                transitionRuleTargets.Add(tr.TransitionRuleId, unModifiableObjectGuids);
                            }
                        }
                    }
                }
            }

            // Cache entries are written only when some rule needs work after check-in; otherwise
            // the after handler finds no key and returns.
            if (!transitionRuleTargets.IsNullOrEmpty())
            {
                // Stored back so that a newly created loop-prevention map lasts for the rest of
                // the transaction.
                env.TransactionCache[TransactionCacheKeyPreventLoop] = preventLoopingList;
                var key = string.Format(TransactionCacheKeyTransitionRules, MFUtils.ObjIDString(triggeringObjVer.ObjID));
                env.TransactionCache[key] = transitionRuleTargets;
                key = string.Format(TransactionCacheKeyTriggeringTransition, MFUtils.ObjIDString(triggeringObjVer.ObjID));
                // The transition ID is kept next to the targets because the after handler reads
                // both keys together.
                env.TransactionCache[key] = transitionId;
            }
        }

        /// <summary>
        /// Runs after the check-in is finalized, whether or not the before handler cached anything,
        /// because failed transitions of this object are retried first.
        /// </summary>
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCheckInChangesFinalize, Priority = -100)] // the integer is just the order that we want
        public void AfterCheckInHandler(EventHandlerEnvironment env)
        {
            // Processing failed operations related to the triggeringObjVer
            var currentObj = MFUtils.ObjIDString(env.ObjVerEx.ObjID);
            var userId = env.CurrentUserID;
            // Reads every failed-transition record to find out whether the current object
            // triggered any of them.
            var failedTransitions = RuleExecutor.GetAllFailedTransitionsFromNvs();
            var failedTransitionsTriggeringObjs = RuleExecutor.GetFailedTriggeringObjects(failedTransitions);
            if (failedTransitionsTriggeringObjs.Contains(currentObj))
            {
                // Retries the object's own earlier failures under the current user's ID before
                // this check-in's rules are handled.
                RetryFailedOperations(env.Vault, currentObj, userId);
            }
            // Looking for TransitionRules to trigger
            var key = string.Format(TransactionCacheKeyTransitionRules, currentObj);
            // Both keys use the same object-ID format as BeforeCheckInHandler, so they only match
            // entries written for this object.
            var triggeringTransitionKey = string.Format(TransactionCacheKeyTriggeringTransition, currentObj);
            // A null value counts as absent, which is how an entry already processed in this
            // transaction is skipped.
            if (Config.HierarchyRules.IsNullOrEmpty() || !env.TransactionCache.Contains(key) || env.TransactionCache[key] == null)
            {
                return; // no error
            }

            var triggeringObjVer = env.ObjVerEx.ObjVer;
            var transitionRuleTargets = (Dictionary<int, List<string>>)env.TransactionCache[key];
            // Present whenever the rule targets are, since the before handler writes both keys
            // together.
            var triggeringTransitionId = (int)env.TransactionCache[triggeringTransitionKey];
            ProcessTransitionRules(env.Vault, triggeringObjVer, triggeringTransitionId, transitionRuleTargets, userId);
            // Clears the entry so another after-check-in of the same object in this transaction
            // does not process the same rules again.
            env.TransactionCache[key] = null;
        }

        public override void AppendConfigurationForClient(EventHandlerEnvironment env, Dictionary<string, object> configuration)
        {
            // Client configuration is exposed under the hierarchyManager key.
            configuration["hierarchyManager"] = GetUIConfiguration(env);
        }

        public object GetUIConfiguration(EventHandlerEnvironment env)
        {
            // A null source requests failures without limiting them to one object; the JSON string
            // is parsed back into an object so that it is nested as structure, not as an escaped
            // string, when the anonymous object is serialized.
            var failures = RuleExecutor.GetFailuresAsJson(null);
            return new
            {
                failedTransitionsCaption = Config.FailedTransitionsCaption.GetTranslatedText(),
                contextMenuCaption = Config.ContextMenuCaption.GetTranslatedText(),
                failures = JsonConvert.DeserializeObject(failures)
            };
        }

        [VaultExtensionMethod("HierarchyManager.GetTaskPaneConfig", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string GetTaskPaneConfig(EventHandlerEnvironment env)
        {
            // GetUIConfiguration does not read env, which is why other methods pass null here.
            return JsonConvert.SerializeObject(GetUIConfiguration(env));
        }

        [VaultExtensionMethod("HierarchyManager.GetFailedTransitions", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string GetFailedTransitions(EventHandlerEnvironment env)
        {
            // Each extension method expects its own name as the first input parameter and an
            // optional object ID string as the second.
            if (env.InputParams == null || env.InputParams.Count < 1)
            {
                throw new ArgumentException(nameof(env.InputParams));
            }

            if (env.InputParams[0] != "HierarchyManager.GetFailedTransitions")
            {
                throw new ArgumentException();
            }

            ObjVerEx sourceObj = null;
            string sourceObjIdStr = null;
            if (env.InputParams.Count > 1)
            {
                sourceObjIdStr = env.InputParams[1];
                // With no second parameter sourceObj stays null and failures for all objects are
                // returned.
                sourceObj = ObjVerEx.Parse(env.Vault, sourceObjIdStr);
            }

            return RuleExecutor.GetFailuresAsJson(sourceObj);
        }

        [VaultExtensionMethod("HierarchyManager.RetryFailedTransitions", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string RetryFailedTransitions(EventHandlerEnvironment env)
        {
            if (env.InputParams == null || env.InputParams.Count < 1)
            {
                throw new ArgumentException(nameof(env.InputParams));
            }

            if (env.InputParams[0] != RetryFailedTransitionsId)
            {
                throw new ArgumentException();
            }

            // Without hierarchy rules nothing is retried, and only the current client
            // configuration is returned.
            if (Config.HierarchyRules.IsNullOrEmpty())
            {
                return GetTaskPaneConfig(null);
            }

            string sourceObjIdStr = null;
            if (env.InputParams.Count > 1)
            {
                sourceObjIdStr = env.InputParams[1];
            }

            // checkAlsoTriggered lets an object that only received a failed transition resolve
            // back to the objects that triggered it.
            RetryFailedOperations(env.Vault, sourceObjIdStr, env.CurrentUserID, true);
            return GetTaskPaneConfig(null);
        }

        [VaultExtensionMethod(RetryFailedTransitionsAdminId, RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string RetryFailedTransitionsAdmin(EventHandlerEnvironment env)
        {
            if (env.InputParams == null || env.InputParams.Count < 1)
            {
                throw new ArgumentException(nameof(env.InputParams));
            }

            if (env.InputParams[0] != RetryFailedTransitionsAdminId)
            {
                throw new ArgumentException();
            }

            ConfigurationDomainCommandResponse cmdResponse = new ConfigurationDomainCommandResponse();
            // The dashboard refresh directive is added in every case and the message only when
            // rules exist; for example, 3 retried objects give "3 objects queued for processing
            // again.".
            cmdResponse.Directives.Add(new ClientDirective.RefreshDashboard());
            if (!Config.HierarchyRules.IsNullOrEmpty())
            {
                // A null object retries every failed triggering object that still exists.
                var retryCount = RetryFailedOperations(env.Vault, null, env.CurrentUserID);
                cmdResponse.Directives.Add(new ClientDirective.ShowMessage()
                {
                    Message = $"{retryCount} objects queued for processing again."
                });
            }
            return JsonConvert.SerializeObject(cmdResponse);
        }

        [VaultExtensionMethod("HierarchyManager.ClearFailedTransitions", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string ClearFailedTransitions(EventHandlerEnvironment env)
        {
            if (env.InputParams == null || env.InputParams.Count < 1)
            {
                throw new ArgumentException(nameof(env.InputParams));
            }

            if (env.InputParams[0] != "HierarchyManager.ClearFailedTransitions")
            {
                throw new ArgumentException();
            }

            string sourceObjIdStr = null;
            if (env.InputParams.Count > 1)
            {
                sourceObjIdStr = env.InputParams[1];
            }

            if (sourceObjIdStr == null)
            {
                // Clearing every record requires a session with full-control-role vault access;
                // clearing for a single object has no such check here.
                if (env.CurrentUserSessionInfo == null || !env.CurrentUserSessionInfo.CheckVaultAccess(MFVaultAccess.MFVaultAccessChangeFullControlRole))
                {
                    throw new UnauthorizedAccessException();
                }
                RuleExecutor.ClearAllFailedTransitionsFromNvs();
            }
            else
            {
                var sourceObj = ObjVerEx.Parse(env.Vault, sourceObjIdStr);
                var allFailedTransitions = RuleExecutor.GetAllFailedTransitionsFromNvs();
                // The given object may be a target rather than the trigger, so its records are
                // resolved to their sources, and only the triggering object of the first source is
                // cleared.
                var sources = RuleExecutor.ResolveSource(sourceObj, allFailedTransitions);
                if (sources != null && sources.Any())
                {
                    var triggeringObj = ObjVerEx.Parse(env.Vault, sources.First().Source.TriggeringObject);
                    // Keys of the returned map are transition rule IDs, looked up the same way as
                    // in ProcessTransitionRules.
                    var failedTransitions = RuleExecutor.GetFailedTransitions(triggeringObj, allFailedTransitions);
                    foreach (var transitionObjects in failedTransitions.Keys)
                    {
                        var transitionRule = Config.GetTransitionRule(transitionObjects);
                        var hierarchyRule = Config.GetHierarchyRule(transitionObjects);
                        // Records whose rule ID matches no configured transition or hierarchy rule
                        // are left in place.
                        if (transitionRule != default && hierarchyRule != default)
                        {
                            RuleExecutor.ClearFailureFromNvs(triggeringObj, hierarchyRule, transitionRule, null);
                        }
                    }
                }
            }
            return GetTaskPaneConfig(null);
        }

        [VaultExtensionMethod("HierarchyManager.AbandonFailedTransition", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string AbandonFailedTransition(EventHandlerEnvironment env)
        {
            if (env.InputParams == null || env.InputParams.Count < 1)
            {
                throw new ArgumentException(nameof(env.InputParams));
            }

            if (env.InputParams[0] != "HierarchyManager.AbandonFailedTransition")
            {
                throw new ArgumentException();
            }

            if (env.InputParams.Count > 1)
            {
                var triggeringObjIdStr = env.InputParams[1];
                var triggeringObj = ObjVerEx.Parse(env.Vault, triggeringObjIdStr);
                // Without an object ID nothing is abandoned, and only the configuration is
                // returned.
                AbandonTasksOfTriggeringObject(triggeringObj);
            }
            return GetTaskPaneConfig(null);
        }

        private void AbandonTasksOfTriggeringObject(ObjVerEx triggeringObj)
        {
            // The cancellation task is queued before the waiting tasks are cancelled;
            // ProcessCancellationTask later removes the failure records triggered by the object.
            CreateAbandoningTaskInTaskQueue(triggeringObj);
            // Only waiting tasks are found, so tasks already in progress are not cancelled.
            List<TaskInfo<HierarchyManagerTaskDirective>> tasks = new TaskQuery()
                .Queue(TaskQueueId)
                .TaskState(MFTaskState.MFTaskStateWaiting)
                .FindTasks<HierarchyManagerTaskDirective>(TaskManager);

            // The same object-ID string format that ProcessTransitionRules passes into
            // TriggeringObjId, so the equality filter matches.
            var objIdStr = MFUtils.ObjIDString(triggeringObj.ObjID);

            //filter the ones related to this objid
            var tasksToProc = tasks.Where(
                t => String.Equals(t.Directive.TriggeringObjId, objIdStr)
            );

            var ids = from t in tasksToProc
                      select t.TaskId;

            TaskManager.CancelWaitingTasks(PermanentVault, ids, null);
        }

        [VaultExtensionMethod("HierarchyManager.GetQueuedOperations", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string GetQueuedOperations(EventHandlerEnvironment env)
        {
            if (env.InputParams == null || env.InputParams.Count < 1)
            {
                throw new ArgumentException(nameof(env.InputParams));
            }

            if (env.InputParams[0] != "HierarchyManager.GetQueuedOperations")
            {
                throw new ArgumentException();
            }

            // Both waiting and in-progress tasks are included, unlike the query in
            // AbandonTasksOfTriggeringObject.
            List<TaskInfo<HierarchyManagerTaskDirective>> tasks = new TaskQuery()
                .Queue(TaskQueueId)
                .TaskState(MFTaskState.MFTaskStateWaiting, MFTaskState.MFTaskStateInProgress)
                .FindTasks<HierarchyManagerTaskDirective>(TaskManager);

            return RuleExecutor.GetRuleExecutionStatusAsJson(tasks);
        }

        private void ProcessTransitionRules(Vault vault, ObjVer triggeringObjVer, int triggeringTransitionId,
            Dictionary<int, List<string>> transitionRuleTargets, int userId)
        {
            // A new ObjVerEx is built and refreshed so that the checks below work on current
            // object data rather than only the ObjVer passed in.
            var triggeringObjEx = new ObjVerEx(vault, triggeringObjVer);
            triggeringObjEx.Refresh();
            foreach (var transitionRuleId in transitionRuleTargets.Keys)
            {
                // determined earlier when triggered
                var transitionRule = Config.GetTransitionRule(transitionRuleId);
                // Both lookups use the number assigned in ValidateConfiguration; an ID that
                // matches no configured rule is skipped.
                var hierarchyRule = Config.GetHierarchyRule(transitionRuleId);
                if (transitionRule != default && hierarchyRule != default)
                {
                    if (transitionRule.ProcessAsync)
                    {
                        // Counts the objects related through the rule's relationship property,
                        // read on the triggering object when RelationshipPropertyLocation says so;
                        // only the count is used.
                        Util.GetRelatedObjectList(vault, triggeringObjEx, transitionRule.RelationshipProperty,
                            transitionRule.RelationshipPropertyLocation == TransitionRule.RelationshipPropertyPlacement.TriggeringObject,
                            hierarchyRule.RuleName, transitionRule.TransitionRuleName, out var relatedObjCount,
                            transitionRule.ProcessSpecificVersionLinks, true, false);
                        if (relatedObjCount > 0)
                        {
                            // A task is queued only when related objects exist, so a count of 0
                            // queues nothing, while the failure record below is cleared either
                            // way.
                            CreateNormalProcessingTaskInTaskQueue(PermanentVault, MFUtils.ObjIDString(triggeringObjEx.ObjID), triggeringTransitionId, transitionRuleId, userId, relatedObjCount);
                        }
                        RuleExecutor.ClearFailureFromNvs(triggeringObjEx, hierarchyRule, transitionRule, null);
                        // await job being picked up by provider with ProcessTransitionRuleTask method below
                    }
                    else
                    {
                        // Synchronous path: loads the workflow definition to see whether the
                        // triggering transition can still be taken.
                        var workflowAdmin = vault.WorkflowOperations.GetWorkflowAdmin(triggeringObjEx.Workflow);
                        // When the object is not entering a state and the stored transition is
                        // still available from its current state, the transition is set again on
                        // the object itself through a check-out and check-in, so the check-in
                        // handlers run once more; otherwise the rule is processed directly.
                        if (!triggeringObjEx.IsEnteringState && Util.IsTransitionAvailable(workflowAdmin.StateTransitions, triggeringTransitionId, triggeringObjEx.State, out var stateTransition))
                        {
                            triggeringObjEx.StartRequireCheckedOut();
                            vault.ObjectPropertyOperations.SetWorkflowStateTransition(triggeringObjEx.ObjVer, triggeringObjEx.Workflow, triggeringTransitionId, "");
                            triggeringObjEx.CheckIn();
                        }
                        else
                        {
                            // Entries hold null only for asynchronous rules; here the entry is the
                            // GUID list that BeforeCheckInHandler or a failure record provided.
                            RuleExecutor.ProcessTransitionRule(triggeringObjEx, triggeringTransitionId, hierarchyRule, transitionRule, transitionRuleTargets[transitionRuleId], userId);
                        }
                    }
                }
            }
        }

        private string CreateNormalProcessingTaskInTaskQueue(Vault vault, string sourceObjId, int triggeringTransitionId, int transitionRuleId,
            int userId, int triggeredObjectCount)
        {
            try
            {
                // The directive records the triggering object ID, its transition, the rule ID, the
                // acting user and the related-object count for the task processor.
                var ret = TaskManager.AddTask(vault, TaskQueueId, TransitionTaskType, new HierarchyManagerTaskDirective()
                {
                    TriggeringObjId = sourceObjId,
                    TriggeringTransitionId = triggeringTransitionId,
                    TransitionRuleId = transitionRuleId,
                    CurrentUserId = userId,
                    TriggeredObjectCount = triggeredObjectCount,
                    Abandoned = false
                });
                return ret;
            }
            catch (Exception)
            {
                throw;
            }
        }

        private string CreateAbandoningTaskInTaskQueue(ObjVerEx triggeringObj)
        {
            // The triggering object is stored in its ToString form, which ProcessCancellationTask
            // parses back with ParseObjVerString.
            var ret = TaskManager.AddTask(PermanentVault, TaskQueueId, CancellationTaskType, new HierarchyManagerAbandoningTaskDirective()
            {
                TriggeringObj = triggeringObj.ToString()
            });

            return ret;
        }

        private int RetryFailedOperations(Vault vault, string triggeringObjStr, int userId, bool checkAlsoTriggered = false)
        {
            var triggeringList = new List<ObjVerEx>();
            // Records are sorted oldest first by creation time, so earlier failures are retried
            // first; with no records 0 is returned at once.
            var failedTransitions = RuleExecutor.GetAllFailedTransitionsFromNvs().OrderBy(t => t.CreatedTimeStamp).ToList();
            if (failedTransitions.IsNullOrEmpty())
            {
                return 0; // no failed transitions to be processed
            }

            // retry all tiggered objects if none is specified
            if (triggeringObjStr.IsNullOrEmpty())
            {
                // With no object given, every failed triggering object is retried, skipping those
                // for which GetExistingObject returns null.
                var failedTriggeringObjs = RuleExecutor.GetFailedTriggeringObjects(failedTransitions);
                foreach (var failedTrigger in failedTriggeringObjs)
                {
                    var objVerEx = Util.GetExistingObject(vault, failedTrigger);
                    if (objVerEx != null)
                    {
                        triggeringList.Add(objVerEx);
                    }
                }
            }
            // retry the specified object's children if it's triggering object
            else
            {
                // A given object that triggered failures is retried itself.
                var triggeringObjEx = ObjVerEx.Parse(vault, triggeringObjStr);
                var failedTransitionTriggeringObjEx = RuleExecutor.GetFailedTriggeringObjects(failedTransitions);
                if (failedTransitionTriggeringObjEx.Contains(MFUtils.ObjIDString(triggeringObjEx.ObjID)))
                {
                    triggeringList.Add(triggeringObjEx);
                }
                else
                {
                    // retry the specified objects failed transitions
                    if (checkAlsoTriggered)
                    {
                        // Otherwise, only when checkAlsoTriggered is set, the object's records are
                        // resolved to their sources, and each triggering object that still exists
                        // is retried.
                        var sources = RuleExecutor.ResolveSource(triggeringObjEx, failedTransitions);
                        foreach (var source in sources)
                        {
                            var triggeredObjEx = Util.GetExistingObject(vault, source.Source.TriggeringObject);
                            if (triggeredObjEx != null)
                            {
                                triggeringList.Add(triggeredObjEx);
                            }
                        }
                    }
                }
            }

            foreach (var triggeringObjVerEx in triggeringList)
            {
                // Refreshed before its targets and triggering transition are taken from the sorted
                // records and passed to ProcessTransitionRules.
                triggeringObjVerEx.Refresh();
                var failedTransitionsTargets = RuleExecutor.GetFailedTransitions(triggeringObjVerEx, failedTransitions);
                var failedTriggeringTransition = RuleExecutor.GetFailedTriggeringTransition(triggeringObjVerEx.ObjID, failedTransitions);
                ProcessTransitionRules(vault, triggeringObjVerEx.ObjVer, failedTriggeringTransition, failedTransitionsTargets, userId);
            }
            // Returns the number of objects retried, which the admin command reports in its
            // message.
            return triggeringList.Count;
        }

        /// <summary>
        /// Processes the cancellation tasks from the Hierarchy Manager task queue.
        /// </summary>
        /// <param name="job">The task job.</param>
        [TaskProcessor(TaskQueueId, CancellationTaskType, TransactionMode = TransactionMode.Hybrid)]
        public void ProcessCancellationTask(ITaskProcessingJob<HierarchyManagerAbandoningTaskDirective> job)
        {
            // The directive holds the object string written by CreateAbandoningTaskInTaskQueue.
            var triggerringObj = job.Directive.TriggeringObj;
            var triggeringObjVer = MFUtils.ParseObjVerString(triggerringObj);

            RuleExecutor.RemoveFailedTransitionsTriggeredBy(triggeringObjVer);
        }

        /// <summary>
        /// Processes record transition tasks from the Hierarchy Manager task queue.
        /// </summary>
        /// <param name="job">The task job.</param>
        [TaskProcessor(TaskQueueId, TransitionTaskType, TransactionMode = TransactionMode.Unsafe)]
        public void ProcessTransitionRuleTask(ITaskProcessingJob<HierarchyManagerTaskDirective> job)
        {
            // Both checks run before any work, so a cancelled task or an aborted job reaches
            // RuleExecutor with nothing done.
            job.ThrowIfTaskCancellationRequested(); // If someone requested this task to be cancelled...
            job.ThrowIfJobAbortRequested(); // If the processing job was aborted (for some reason)...

            RuleExecutor.ProcessTransitionJob(job);
        }
    }
}
