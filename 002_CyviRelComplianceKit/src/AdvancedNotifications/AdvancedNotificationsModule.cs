/*
 * Defines the notification module: its configuration and validation, its two task queues, its
 * startup, and the path from an object event to a notification. On Start the queue settings are
 * applied, the recipient and rule filter caches begin loading, and the daily cycle is seeded. Stop
 * cancels the shared token that those loads and the cache waits use. An object event is screened
 * by CanProcessObject and matched against the rule filter cache; each matching rule is then either
 * queued for later processing or built at once and queued for sending. The daily cycle queues one
 * ProcessDailyRule task per active daily rule and then schedules its next DailySend task, while
 * the schedule task and early runs only tidy up the waiting daily tasks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using CyviRel.VAF;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.Interfaces.Domain;
using CyviRel.VAF.Placeholders;

using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.AdvancedNotifications.Directives;
using CyviRel.ComplianceKit.AdvancedNotifications.Models;
using CyviRel.ComplianceKit.VersionControl;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
    public partial class AdvancedNotificationsModule
        : CKBasicModule
    {
        #region Config keys and names

        /// <summary>
        /// The config key for the module.
        /// </summary>
        public const string ConfigKey = "M-Files.ComplianceKit.AdvancedNotifications";

        /// <summary>
        /// Extension method that sends the daily notifications.
        /// </summary>
        public const string ExtMethodSendDailyNotificationsNow = "SendDailyNotificationsNow";
        #endregion


        #region Advanced Notifications Task Queue
        /// <summary>
        /// The main queue's ID is the module's config key. ApplyTaskQueueConfiguration later sets
        /// its concurrency and poll interval from the configuration.
        /// </summary>
        [TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFProcessingBehaviorSequential)]
        public const string QueueId = ConfigKey;
        public const string TaskTypeProcessRule = "ProcessRule";
        /// <summary>
        /// Stored tasks carry these type strings, so changing a value would leave tasks that are
        /// already waiting with no processor.
        /// </summary>
        public const string TaskTypeSendNotifications = "SendNofication";
        public const string TaskTypePatchRecipientCacheTask = "SyncRecipientCache";
        public const string BroadcastTypeRefreshFilters = "RefreshFilters";
        #endregion


        #region Daily Notification Sending Task Queue

        /// <summary>
        /// The daily queue is processed concurrently, and its ID is the config key with a ".Daily"
        /// suffix.
        /// </summary>
        [TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFProcessingBehaviorConcurrent)]
        public const string DailyCheckQueueId = ConfigKey + ".Daily";

        public const string TaskTypeScheduleDailySend = "ScheduleDailySend";
        public const string TaskTypeDailySend = "DailySend";
        public const string TaskTypeDailySendImmediate = "DailySendImmediate";
        /// <summary>
        /// Tasks of this type go to the main queue, not the daily one:
        /// CreateSendNotificationTasksForAllDailyRules adds them under QueueId.
        /// </summary>
        public const string TaskTypeProcessDailyRule = "ProcessDailyRule";
        /// <summary>
        /// Both are created in IntializeDailyChecks during Start, and the daily task processors
        /// rely on them being set by then.
        /// </summary>
        protected DailyNotificationScheduler dailyScheduler = null;
        protected DailyNotificationTimeStore dailyStorage = null;


        #endregion

        #region Properties and Constructors

        /// <summary>
        /// All rule and target wrapping, searches, builders, senders and loggers are obtained
        /// through this helper.
        /// </summary>
        public NotificationHelper Helper { get; }

        public AdvancedNotificationsModule() : this(new NotificationHelper())
        {
        }

        /// <summary>
        /// Lets a caller supply another helper. A null helper is refused because every processing
        /// path uses it.
        /// </summary>
        public AdvancedNotificationsModule(NotificationHelper helper)
        {
            if (helper == null)
                throw new ArgumentNullException(nameof(helper));

            Helper = helper;

            // The named value storage namespace in which CanProcessObject records objects that
            // were created checked out.
            CreatedAsCheckedOutNamespace = GetConfigKey() + ".CreatedAsCheckedOut";
            rulesConfigurationNode = new RulesConfigurationNode(Helper);
        }

        /// <summary>
        /// A typed view of the base Configuration, obtained by casting it on each access.
        /// </summary>
        private AdvancedNotificationsConfiguration Config => (AdvancedNotificationsConfiguration)Configuration;

        
        /// <summary>
        /// A single token source serves the module's whole lifetime. Stop cancels it, which ends
        /// the cache loads and any WaitForCache call that received its token.
        /// </summary>
        readonly CancellationTokenSource stopTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Each loader holds one cache and accepts patches from the broadcast processors. Readers
        /// call WaitForCache to block until the initial load has finished.
        /// </summary>
        readonly CacheLoader<RecipientCache, RecipientCachePatch> recipientCacheLoader = new CacheLoader<RecipientCache, RecipientCachePatch>();
        readonly CacheLoader<RuleFilterCache, RuleFilterCachePatch> filterCacheLoader = new CacheLoader<RuleFilterCache, RuleFilterCachePatch>();
        public RulesConfigurationNode rulesConfigurationNode;
        #endregion

        #region ModuleBase overrides

        public override Type GetConfigType()
        {
            return typeof(AdvancedNotificationsConfiguration);
        }

        public override string GetConfigKey()
        {
            return ConfigKey;
        }

        public override string GetModuleName()
        {
            return Resources.TextResources.AdvancedNotifications_ModuleName;
        }

        public override string GetModuleDescription()
        {
            return Resources.TextResources.AdvancedNotifications_ModuleDescription;
        }

        public override void LoadConfiguration(Vault vault)
        {
            Configuration = ModuleManager.ConfigurationStorage.Load<AdvancedNotificationsConfiguration>(vault, this.GetConfigKey(), this.StorageKey);
        }

        public override void ValidateConfigurationSyntax(string configurationData)
        {
            // The deserialized result is discarded; a parse error thrown here is what reports a
            // syntax failure.
            ModuleManager.ConfigurationStorage.Deserialize<AdvancedNotificationsConfiguration>(configurationData);
        }

        public override void ValidateConfiguration(Vault vault, CyviRel.VAF.Configuration.ValidationResultBase validationResult)
        {
            // The &= runs both structure checks even when the first one fails, so every failure is
            // reported, and valid stays false once any check fails.
            var valid = ModuleManager.MetadataStructureValidator.ValidateItem(vault, Configuration, typeof(AdvancedNotificationsStructure), validationResult);
            valid &= ModuleManager.MetadataStructureValidator.ValidateItem(vault, Configuration, Config, validationResult);

            // Accepts H:MM:SS or HH:MM:SS with hours 0 to 23. For example "7:05:00" and "23:59:59"
            // match, while "24:00:00" and "07:5:00" do not, because minutes and seconds need two
            // digits.
            var timeRegex = new Regex("^([01][0-9]|[0-9]|2[0-3]):[0-5][0-9]:[0-5][0-9]$");
            if (string.IsNullOrWhiteSpace(Config.DailyCheckTime) || !timeRegex.IsMatch(Config.DailyCheckTime))
            {
                valid = false;
                validationResult.ReportCustomFailure(
                    itemSource: Config,
                    structureItemType: MFMetadataStructureItem.MFMetadataStructureItemNone,
                    itemIdentifier: nameof(Config.DailyCheckTime),
                    failureDetails: Resources.TextResources.AdvancedNotifications_cAdvancedNotificationsModule_DailyCheckTimeValidationMessage,
                    affectsStructure: true);
            }

            // The caption is checked only when it has text in the current language, so an empty or
            // missing caption passes.
            if (Config.TaskpaneCommandButtonCaption != null && !string.IsNullOrWhiteSpace(Config.TaskpaneCommandButtonCaption.GetTranslatedText()) && 
               !TranslatableContentExtender.Validate(Config.TaskpaneCommandButtonCaption, validationResult, Config, "TranslatableContent", nameof(Config.TaskpaneCommandButtonCaption), false))
                valid = false;

            var placeholderSettings = NotificationPlaceholders.GetSettings();
            var placeholderResolver = new PlaceholderValidator(vault, Config, validationResult, placeholderSettings);
            // The validator is called before the && so that it still runs, and reports its issues,
            // when valid is already false.
            valid = placeholderResolver.ValidatePlaceholderTemplate(Config.FooterText, nameof(Config.FooterText), true, true) && valid;

            // A single validity flag covers all of the checks above.
            Configuration.SetValidity(valid);
        }
        #endregion

        #region ModuleBase methods

        /// <summary>
        /// Queue settings are applied before anything is queued. The two cache loads are only
        /// started and are not awaited, and the daily cycle is seeded before the base start runs.
        /// </summary>
        public override void Start()
        {
            ApplyTaskQueueConfiguration();
            InitializeRecipientCache();
            InitializeFilterCache();
            IntializeDailyChecks();
            base.Start();
        }

        public override void Stop()
        {
            // Cancelling first stops the background cache loads and releases any event handler
            // still waiting on a cache.
            stopTokenSource.Cancel();
            base.Stop();
        }

        #endregion


        #region AppTasks Queue Config

        void ApplyTaskQueueConfiguration()
        {
            // Without a configuration, or with the module disabled, both queues keep their current
            // settings.
            if (Config != null && Config.Enabled)
            {
                var taskQueueProcessor = TaskManager.GetQueue(QueueId);

                var queueSettings = taskQueueProcessor.GetSettings();
                // For example, a MaxPollingIntervalInSeconds of 10 makes both queues poll every 10
                // seconds. Only the main queue gets its concurrency from the configuration.
                queueSettings.TaskPollInterval = TimeSpan.FromSeconds(Config.MaxPollingIntervalInSeconds);
                queueSettings.MaxConcurrency = Config.MaxConcurrentJobs;
                taskQueueProcessor.UpdateSettings(queueSettings);


                var dailyCheckQueueProcessor = TaskManager.GetQueue(DailyCheckQueueId);

                var dailyCheckQueueSettings = dailyCheckQueueProcessor.GetSettings();
                dailyCheckQueueSettings.TaskPollInterval = TimeSpan.FromSeconds(Config.MaxPollingIntervalInSeconds);
                dailyCheckQueueProcessor.UpdateSettings(dailyCheckQueueSettings);
            }
        }
        #endregion

        #region Custom commands

        public override List<IConfigurationDomainCommand> GetCustomCommands(ModuleConfigurationStatus status)
        {
            var commands = base.GetCustomCommands(status);

            // The command is offered only while the module is running without an application
            // error, because it calls an extension method that the running module serves.
            if (status.Running && !status.ApplicationError)
            {
                var sendNowSource = new VaultExtensionMethodSource()
                {
                    Read = ComplianceKitDomainHelper.GetExtMethodCall(ExtMethodSendDailyNotificationsNow)
                };

                commands.Add(new ConfigurationDomainCommand()
                {
                    ID = ExtMethodSendDailyNotificationsNow,
                    ExtensionMethod = new MethodSourceDefinition(sendNowSource),
                    DisplayName = Resources.TextResources.AdvancedNotifications_Cmd_SendDailyNotifications_Label,
                    HelpText = "",
                    ConfirmMessage = Resources.TextResources.AdvancedNotifications_Cmd_SendDailyNotifications_Confirm,
                    Locations = new List<ICommandLocation>()
                    {
                        new DomainMenuCommandLocation(100, "mail-closed", false, false)
                    },
                    ExposeErrors = true
                });
            }

            return commands;
        }
        #endregion

        #region Daily Checks & Notifications
        protected virtual void IntializeDailyChecks()
        {
            dailyStorage = new DailyNotificationTimeStore(PermanentVault);
            // The scheduler is built from the configured daily check time and time zone.
            dailyScheduler = new DailyNotificationScheduler(Config.GetDailyCheckTimeSpan(), Config.GetTimeZoneInfo(), 8, 12);

            // Each start seeds the daily queue with a schedule task that runs ten seconds later
            // and has no directive. That task then reconciles the waiting daily tasks through
            // CleanDailyTaskQueue.
            TaskManager.AddTask(PermanentVault, DailyCheckQueueId, TaskTypeScheduleDailySend, task: null, initialExecutionTimeUtc: DateTime.UtcNow.AddSeconds(10));
        }


        /// <summary>
        /// Reads happen outside the transaction and writes happen in the commit. Migration errors
        /// are only logged, so the schedule is still reconciled when the migration fails.
        /// </summary>
        [TaskProcessor(DailyCheckQueueId, TaskTypeScheduleDailySend, TransactionMode = TransactionMode.Hybrid)]
        public virtual void ProcessScheduleDailyCheckTask(ITaskProcessingJob<TaskDirective> hybridJob)
        {

            try
            {
                MigrateNotificationTasks();
            }
            catch (Exception ex)
            {
                SysUtils.ReportWarningToEventLog(QMSCore.EventSourceId, $"Migrating notification tasks failed.", ex);
            }

            // The stored last run time is used to calculate the next run if a new DailySend task
            // has to be created.
            CleanDailyTaskQueue(hybridJob, dailyStorage.GetLastRunTimeUtc());
        }


        [TaskProcessor(DailyCheckQueueId, TaskTypeDailySend, TransactionMode = TransactionMode.Hybrid)]
        public virtual void ProcessRunDailyCheckTask(ITaskProcessingJob<TaskDirective> hybridJob)
        {
            var lastDailyRunUtc = dailyStorage.GetLastRunTimeUtc();
            // The activation timestamp is the time the task was scheduled for, and it is passed to
            // the scheduler as the scheduled time.
            var taskActivationUtc = ((IApplicationTaskInfo)hybridJob.TaskInfo).ActivationTimestamp.ToDateTime(DateTimeKind.Utc);

            // When the scheduler refuses the run, no notifications are created; the waiting tasks
            // are only reconciled and the next run is ensured.
            if (dailyScheduler.CanRunScheduledDailySendNow(lastDailyRunUtc, scheduledTimeUtc: taskActivationUtc))
            {
                CreateSendNotificationTasksForAllDailyRules(hybridJob);
            }
            else
            {
                CleanDailyTaskQueue(hybridJob, lastDailyRunUtc);
            }
        }



        /// <summary>
        /// Backs the send-now command. It takes the same creation path as a scheduled run but never
        /// asks the scheduler whether a run is allowed.
        /// </summary>
        [TaskProcessor(DailyCheckQueueId, TaskTypeDailySendImmediate, TransactionMode = TransactionMode.Hybrid)]
        public virtual void ProcessImmediateDailyCheckTask(ITaskProcessingJob<TaskDirective> hybridJob)
        {
            // We just ignore any last daily run UTC time and do not update it.
            CreateSendNotificationTasksForAllDailyRules(hybridJob);
        }



        /// <summary>
        /// Keeps the best waiting DailySend task and cancels the other waiting daily tasks. When no
        /// task qualifies, it creates one from the last run time. The lookups happen before the
        /// commit, and all writes happen inside it.
        /// </summary>
        protected virtual void CleanDailyTaskQueue(ITaskProcessingJob<TaskDirective> hybridJob, DateTime lastDailyRunUtc)
        {
            var existingTasks = Helper.FindAllWaitingDailyTasks(TaskManager);
            var validTask = Helper.FindBestExistingRunTask(dailyScheduler, existingTasks, out var tasksToCancel);

            // Cancellation and task creation commit together, so the queue is never left with the
            // old tasks cancelled and no new one added.
            hybridJob.Commit(transVault =>
            {
                var sb = new System.Text.StringBuilder();

                if (tasksToCancel.Count > 0)
                {
                    var status = new TaskProcessingJobStatus()
                    {
                        Details = $"Canceled by {hybridJob.TaskInfo.TaskType} task {hybridJob.TaskInfo.TaskID}."
                    };
                    TaskManager.CancelWaitingTasks(transVault, tasksToCancel, status);

                    sb.AppendLine($"Canceled waiting tasks: {string.Join(", ", tasksToCancel)}");
                }

                // A new task is added only when no existing one was kept, so each call adds at
                // most one DailySend task.
                if (validTask == null)
                {
                    var nextScheduledRunUtc = dailyScheduler.CalculateNextScheduledRunTimeUtc(lastDailyRunUtc);
                    var taskId = CreateNextScheduledDailyNotifcationSendingTask(transVault, nextScheduledRunUtc);

                    sb.AppendLine($"Daily notifications will be sent next at {nextScheduledRunUtc} with task {taskId}.");
                }
                else
                    sb.AppendLine($"Daily notifications will be sent next at {validTask.ActivationTime} " +
                        $"with existing task {validTask.TaskId}.");

                // The summary text becomes the status shown for this job.
                hybridJob.Update(null, sb.ToString(), null);
            });
        }




        /// <summary>
        /// Cancels every waiting task in the daily queue, queues one ProcessDailyRule task per
        /// active daily rule into the main queue, stores the current time as the last run, and adds
        /// the next DailySend task. All of this happens in one commit, so the rule tasks and the
        /// next schedule appear together.
        /// </summary>
        void CreateSendNotificationTasksForAllDailyRules(ITaskProcessingJob<TaskDirective> hybridJob)
        {
            var dailyRules = Helper.FindAllActiveDailyRules(PermanentVault);

            // The waiting task IDs are read from the permanent vault before the commit, and they
            // are cancelled inside it.
            var tasksToCancel = TaskHelper.GetTaskIDs(PermanentVault, DailyCheckQueueId, MFTaskState.MFTaskStateWaiting).Cast<string>().ToArray();

            hybridJob.Commit(transVault =>
            {
                var sb = new System.Text.StringBuilder();

                if (tasksToCancel.Length > 0)
                {
                    var status = new TaskProcessingJobStatus()
                    {
                        Details = $"Canceled by {hybridJob.TaskInfo.TaskType} task {hybridJob.TaskInfo.TaskID}."
                    };
                    // The log lists the IDs that the cancel call returned, not the list that was
                    // requested.
                    var cancelledTaskIds = TaskManager.CancelWaitingTasks(transVault, tasksToCancel, status);

                    sb.AppendLine($"Canceled waiting tasks: {string.Join(", ", cancelledTaskIds)}");
                }


                var dailyTasks = 0;

                foreach (var rule in dailyRules)
                {
                    // Each directive carries only the rule's object version string; the rule's
                    // targets are searched when that task runs.
                    TaskManager.AddTask(transVault, QueueId, TaskTypeProcessDailyRule,
                        new ProcessDailyRuleDirective() { Rule = rule.ObjVerString() });

                    dailyTasks++;
                }

                sb.AppendLine($"{dailyTasks} daily rule task(s) were created.");

                // The stored time is the commit time, not the task's activation time. For example,
                // a task due at 06:00 that runs at 06:02 stores 06:02, and the next run is
                // calculated from that value.
                var lastDailyRunUtc = DateTime.UtcNow;
                dailyStorage.SetLastRunTimeUtc(transVault, lastDailyRunUtc);

                var nextScheduledRunUtc = dailyScheduler.CalculateNextScheduledRunTimeUtc(lastDailyRunUtc);
                var taskId = CreateNextScheduledDailyNotifcationSendingTask(transVault, nextScheduledRunUtc);

                sb.AppendLine($"Daily notifications will be sent next at {nextScheduledRunUtc} with task {taskId}.");

                hybridJob.Update(null, sb.ToString(), null);
            });
        }

        private string CreateNextScheduledDailyNotifcationSendingTask(Vault vault, DateTime nextScheduledRunUtc)
        {
            // The task has no directive, and the new task ID is returned for the log line.
            return TaskManager.AddTask(vault, DailyCheckQueueId, TaskTypeDailySend,
                initialExecutionTimeUtc: nextScheduledRunUtc);
        }


        /// <summary>
        /// Queues the immediate task with the caller's user ID and returns a response that
        /// refreshes the dashboard and shows a message. The message appears before any notification
        /// is sent, since sending happens later in the queue.
        /// </summary>
        [VaultExtensionMethod(ExtMethodSendDailyNotificationsNow, RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string ScheduleImmediateNotificationSending(EventHandlerEnvironment env)
        {
            TaskManager.AddTask(env.Vault, DailyCheckQueueId, TaskTypeDailySendImmediate,
                new TaskDirective()
                {
                    UserId = env.CurrentUserID,
                });

            return JsonConvert.SerializeObject(new ConfigurationDomainCommandResponse()
            {
                Directives =
                {
                    new ClientDirective.RefreshDashboard(),
                    new ClientDirective.ShowMessage()
                    {
                        Message = Resources.TextResources.AdvancedNotifications_Cmd_SendDailyNotifications_Success
                    }
                }
            });
        }






        #endregion

        #region Event Handlers

        private string CreatedAsCheckedOutNamespace { get; set; }

        /// <summary>
        /// An object created checked out is recorded in named value storage under its ObjVer string
        /// and skipped at that point. The AfterCheckIn event of a version 1 object then passes only
        /// if such an entry exists, and the entry is removed at that moment. Notification logs,
        /// groups and rules never trigger notifications.
        /// </summary>
        private bool CanProcessObject(EventHandlerEnvironment env)
        {
            if (env.ObjVerEx.Version == 1 &&
                env.EventType == MFEventHandlerType.MFEventHandlerAfterCheckIn)
            {
                if (!env.Vault.NamedValueStorageOperations
                        .GetNamedValues(MFNamedValueType.MFSystemUserNamedValue, CreatedAsCheckedOutNamespace)
                        .Names.Contains($"{env.ObjVerEx}"))
                    return false;

                env.Vault.NamedValueStorageOperations.RemoveNamedValues(
                    MFNamedValueType.MFSystemUserNamedValue,
                    CreatedAsCheckedOutNamespace,
                    new Strings() { { -1, $"{env.ObjVerEx}" } }
                 );
            }

            // ignore newly created checked out objects until they are checked in
            if (env.EventType == MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinalize && env.ObjVerEx.Info.ObjectCheckedOut)
            {
                // The key is the same ObjVer string that the version 1 AfterCheckIn event later
                // looks up. The value stores the creation time in ticks.
                env.Vault.NamedValueStorageOperations.SetNamedValues(
                    MFNamedValueType.MFSystemUserNamedValue,
                    CreatedAsCheckedOutNamespace,
                    new NamedValues()
                    {
                        [$"{env.ObjVerEx}"] = DateTime.UtcNow.Ticks
                    });

                return false;
            }

            var objTypes = new[]
            {
                (int)AdvancedNotificationsStructure.Objects.NotificationLog,
                (int)AdvancedNotificationsStructure.Objects.NotificationGroup,
                (int)AdvancedNotificationsStructure.Objects.NotificationRule,
            };

            // Excludes the module's own objects, so writing a notification log or saving a rule
            // cannot start another notification.
            if (objTypes.Contains(env.ObjVerEx.Type))
                return false;

            return true;
        }


        /// <summary>
        /// None of these handlers names an object type, so they run for objects of every type;
        /// CanProcessObject does the filtering.
        /// </summary>
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCheckInChanges,
            Priority = -9999, FilterOptions = MFEventFilterOptions.All)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCheckInChangesFinalize,
            Priority = -9999, FilterOptions = MFEventFilterOptions.All)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinalize,
            Priority = -9999, FilterOptions = MFEventFilterOptions.All)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCheckIn,
            Priority = -9999, FilterOptions = MFEventFilterOptions.All)]
        public void TriggerNotificationSending(EventHandlerEnvironment env)
        {
            if (!CanProcessObject(env))
                return;

            var target = Helper.AsTarget(env.ObjVerEx);

            // Waits at most 5000 ms (5 seconds) for the filter cache, then asks it which rules
            // match this target for the current user.
            var matchingRules = filterCacheLoader.WaitForCache(5000, stopTokenSource.Token)
                                    .GetMatchingRules(target, env.CurrentUserID);
            if (matchingRules.IsNullOrEmpty()) return;

            NotificationBuilder builder = null;
            // Banner mode is true for the two check-in-changes events and false for
            // create-finalize and AfterCheckIn.
            var bannerMode = env.EventType == MFEventHandlerType.MFEventHandlerAfterCheckInChangesFinalize ||
                             env.EventType == MFEventHandlerType.MFEventHandlerAfterCheckInChanges;


            foreach (var rule in matchingRules)
            {
                if (rule.TargetCanBeProcessedForRule(target, bannerMode))
                {

                    // In async mode only a directive is queued, and building happens later in
                    // ProcessNotificationTask. Otherwise the notification is built right here
                    // inside the event.
                    if (Config.ProcessAsync || rule.ProcessAsync())
                    {
                        var directive = new ProcessNotificationDirective(target, rule, env.CurrentUserID);
                        TaskManager.AddTask(env.Vault, QueueId, TaskTypeProcessRule, directive);
                    }
                    else
                    {
                        // The recipient cache and the builder are obtained lazily, once per event,
                        // and only if at least one matching rule is processed synchronously.
                        if (builder == null)
                        {
                            var cache = recipientCacheLoader.WaitForCache(5000, stopTokenSource.Token);
                            builder = Helper.GetNotificationBuilder(env.Vault, cache, Config);
                        }
                        var notification = builder.Build(target, rule);
                        var directive = new SendNotificationDirective(notification, env.CurrentUserID);
                        // The built notification is queued, and ProcessSendNotificationTask later
                        // sends and logs it.
                        TaskManager.AddTask(env.Vault, QueueId, TaskTypeSendNotifications, directive);
                    }
                }
            }
        }


        /// <summary>
        /// The same anonymous object feeds both the client configuration dictionary and the
        /// extension method's JSON.
        /// </summary>
        private object GetConfigurationForClient()
        {
            return new
            {
                saveButtonCaption = Config.TaskpaneCommandButtonCaption.GetTranslatedText()
            };
        }

        public override void AppendConfigurationForClient(EventHandlerEnvironment env, Dictionary<string, object> configuration)
        {
            configuration["advancedNotificationsTaskPaneConfig"] = GetConfigurationForClient();
        }

        [VaultExtensionMethod("GetAdvancedNotificationsTaskPaneConfig", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string GetAdvancedNotificationsTaskPaneConfig(EventHandlerEnvironment env)
        {
            return JsonConvert.SerializeObject(GetConfigurationForClient());
        }

        [VaultExtensionMethod("ValidatePlaceholder", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string ValidatePlaceholder(EventHandlerEnvironment env)
        {
            // Exactly two input parameters are required, and the template text is read from the
            // second one.
            if (env.InputParams.Count != 2)
                throw new VaultExtensionMethodArgumentException(-1);

            var issues = new PlaceholderTemplate(env.Vault, env.InputParams[1], NotificationPlaceholders.GetSettings()).Validate();

            var issueList = issues as IList<PlaceholderTemplateIssue> ?? issues.ToList();
            // All issue messages are joined with newlines into one exception, so the client
            // receives them as an error. When there are no issues, the method returns "true".
            if (issues != null && issueList.Any())
                throw new Exception(
                    string.Join("\n", issueList.Select(i => i.Message).ToArray()));

            return "true";
        }
        #endregion

        #region AppTask handlers

        /// <summary>
        /// Builds, sends and logs a notification synchronously inside the call, without using the
        /// queues. The target and the rule object versions are read from the second and third
        /// parameters.
        /// </summary>
        [VaultExtensionMethod("AdvancedNotifications.ProcessRule",
            RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone, HasSeparateEventHandlerProxy = false)]
        public string ProcessRuleExtensionMethod(EventHandlerEnvironment env)
        {
            NotificationTarget target;
            NotificationRule rule;
            try
            {
                target = Helper.AsTarget(ObjVerEx.Parse(env.Vault, env.InputParams[1]));
                rule = Helper.AsRule(ObjVerEx.Parse(env.Vault, env.InputParams[2]));
            }
            catch (Exception ex)
            {
                // Any parse failure is wrapped with the expected parameter shape, and the original
                // exception is kept as the inner one.
                throw new Exception(
@"Invalid parameters. Expected [ ""targetObjVer"", ""ruleObjVer"" ]", ex);
            }

            var cache = recipientCacheLoader.WaitForCache(5000, stopTokenSource.Token);
            var builder = Helper.GetNotificationBuilder(PermanentVault, cache, Config);
            var sender = Helper.GetSender(PermanentVault, Config);
            var logger = Helper.GetLogger(PermanentVault, Config);

            var notification = builder.Build(target, rule);
            sender.Send(notification, true);
            logger.Log(notification);

            return "true";
        }

        /// <summary>
        /// Looks up a single cache entry by item type and ID and returns it as JSON. Exactly three
        /// input parameters are required.
        /// </summary>
        [VaultExtensionMethod("AdvancedNotifications.RecipientCache.Resolve",
            RequiredVaultAccess = MFVaultAccess.MFVaultAccessChangeFullControlRole | MFVaultAccess.MFVaultAccessManageUserAccounts | MFVaultAccess.MFVaultAccessSeeAllObjects)]
        public string RecipientCacheResolve(EventHandlerEnvironment env)
        {
            if (env.InputParams.Count != 3)
                throw new VaultExtensionMethodArgumentException(-1);

            var cache = recipientCacheLoader.WaitForCache(5000, stopTokenSource.Token);
            var itemType = env.InputParams[1];
            var itemId = env.InputParams[2];

            switch (itemType)
            {
                case "UserGroup":
                    // int.Parse throws for a non-numeric ID in the UserGroup, UserAccount and
                    // Person cases.
                    return JsonConvert.SerializeObject(cache.GetUserGroup(int.Parse(itemId)));
                case "UserAccount":
                    return JsonConvert.SerializeObject(cache.GetUserAccount(int.Parse(itemId)));
                case "LoginAccount":
                    // For login accounts, a numeric value such as "42" is looked up as user ID 42,
                    // and any other value is looked up by account name.
                    if (int.TryParse(itemId, out var userId))
                        return JsonConvert.SerializeObject(cache.GetLoginAccount(userId));
                    return JsonConvert.SerializeObject(cache.GetLoginAccount(itemId));
                case "Person":
                    return JsonConvert.SerializeObject(cache.GetPersonObject(int.Parse(itemId)));
                default:
                    // An unknown item type returns a formatted message string instead of JSON.
                    return string.Format(Resources.TextResources.AdvancedNotifications_ResolveRecipientCache_NotFound, itemType, itemId);
            }
        }
        #endregion
    }
}
