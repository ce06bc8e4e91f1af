/*
 * Reacts to vault events on training objects. Records are validated and updated inline, and
 * heavier recalculation is deferred to a concurrent task queue. Event handlers build a training
 * object from the configuration through TrainingObjectFactory. ScheduleProcessingForTrainingItem
 * fans groups and memberships out into per-rule or per-learner tasks, and QueueTrainingItem adds
 * each task. ProcessTrainingItemTask runs one task inside a TrainingWorkShift, requeues faulted
 * items and cancels waiting duplicates for the same object; the job's completion then saves shift
 * details to history. Extension methods report queue and history status, toggle trace logging,
 * return trace logs and open a dashboard, sharing the cached traceLogEnabled flag.
 */
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.Interfaces.Domain;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRel.VAF.Core;
using CyviRel.VAF.MultiserverMode;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace CyviRel.ComplianceKit.Training
{
    /// <summary>
    /// Module class whose event handlers, extension methods and task processor are bound through
    /// attributes; configuration is loaded into the base Configuration property.
    /// </summary>
    public class TrainingModule : CKBasicModule
    {
        /// <summary>
        /// Key returned by GetConfigKey and used by LoadConfiguration to find this module's stored
        /// configuration.
        /// </summary>
        public const string ConfigKey = "M-Files.ComplianceKit.Training";
        /// <summary>
        /// Cached trace-log setting. ProcessTrainingItemTask, TraceLoggingStatus and full
        /// GetTrainingStatus calls refresh it; incremental status polls only read it.
        /// </summary>
        private bool traceLogEnabled = false;

        /// <summary>
        /// The concurrent processing behavior lets several tasks from this queue run at the same
        /// time, so two tasks for one object can overlap.
        /// </summary>
        [CyviRel.VAF.AppTasks.TaskQueue(Behavior = CyviRelAPI.MFTaskQueueProcessingBehavior.MFProcessingBehaviorConcurrent)]
        public const string QueueId = "TrainingModule.Tasks";
        /// <summary>
        /// The same task type is used when adding, querying and cancelling tasks; all of those
        /// calls must keep matching it.
        /// </summary>
        public const string ProcessTrainingItemTaskType = "Training.Task";
        private const string ExtMethodShowTrainingStatusDashboard = "ShowTrainingStatusDashboard";
        private const string StatusDashboardResource = "CyviRel.ComplianceKit.Training.StatusDashboard.html";

        /// <summary>
        /// Casts the base Configuration; yields null before any configuration is loaded, which
        /// Start checks for.
        /// </summary>
        private TrainingConfiguration Config
        {
            get { return (TrainingConfiguration)Configuration; }
        }

        /// <summary>
        /// Persists shift history and trace logs in PermanentVault; read by GetTrainingStatus and
        /// GetTraceLog, written from task events.
        /// </summary>
        public TrainingHistoryHelper HistoryHelper { get; } = new TrainingHistoryHelper();

        public TrainingModule() : base()
        { }

        /// <summary>
        /// Tunes the queue and its processor only when the configuration exists and is enabled;
        /// otherwise the queue keeps its default settings.
        /// </summary>
        public override void Start()
        {
            base.Start();

            if (Config != null && Config.Enabled)
            {
                var queue = TaskManager.GetQueue(QueueId);
                var queueSettings = queue.GetSettings();
                // For example, MaximumPollingIntervalInSeconds = 30 makes the queue look for new
                // tasks every 30 seconds.
                queueSettings.TaskPollInterval = TimeSpan.FromSeconds(Config.MaximumPollingIntervalInSeconds);
                queue.UpdateSettings(queueSettings);

                var processor = queue.GetTaskProcessor(ProcessTrainingItemTaskType);
                var processorSettings = processor.GetSettings();
                // Sets how often a running task flushes progress status; GetTrainingStatus reports
                // the same value as FlushInterval.
                processorSettings.ProgressUpdateInterval = TimeSpan.FromSeconds(Config.StatusFlushIntervalSeconds);
                processor.UpdateSettings(processorSettings);
            }
        }

        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCheckInChangesFinalize, FilterOptions = MFEventFilterOptions.Default)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterUpdateObjectVersionAndProperties, FilterOptions = MFEventFilterOptions.Default)]
        public void UpdateTrainingItem(EventHandlerEnvironment env)
        {
            // Checked-out objects are skipped, so scheduling happens only once the changes are
            // final.
            if (env.ObjVerEx.Info.ObjectCheckedOut)
                return;

            var trainingObject = TrainingObjectFactory.Create(Config, env.ObjVerEx);
            if (trainingObject != null)
            {
                // Records are never queued themselves, because QueueTrainingItem rejects them. A
                // record that changes its learner schedules that learner instead.
                if (trainingObject is TrainingRecord)
                {
                    if (((TrainingRecord)trainingObject).LearnerUpdateNeeded())
                        ScheduleProcessingForTrainingItem(((TrainingRecord)trainingObject).Learner, env.CurrentUserID);
                }
                else if (trainingObject.UpdateNeeded())
                {
                    ScheduleProcessingForTrainingItem(trainingObject, env.CurrentUserID);
                }
            }
        }

        /// <summary>
        /// Kept as a callable endpoint but only returns a fixed message.
        /// </summary>
        [VaultExtensionMethod("ContinueRecordUpdating", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        [Obsolete("This method is not supported in Multi-server mode.")]
        public string ContinueRecordUpdating(EventHandlerEnvironment env)
        {
            return "This method is not supported in Multi-server mode.";
        }

        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize, FilterOptions = MFEventFilterOptions.Default)]
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize, FilterOptions = MFEventFilterOptions.Default)]
        public void UpdateRecord(EventHandlerEnvironment env)
        {
            // Validation runs for every recognized training object before any record update in
            // this handler.
            var trainingObject = TrainingObjectFactory.Create(Config, env.ObjVerEx);
            if (trainingObject != null)
                trainingObject.Validate();

            // Records are recalculated synchronously inside the create or check-in transaction
            // instead of being queued.
            if (trainingObject != null && trainingObject is TrainingRecord && trainingObject.UpdateNeeded())
            {
                var shift = new TrainingWorkShift(false, -1, 2); // No activity log needed here & 2 record updates can run in parallel

                trainingObject.Update(shift);
                // Done closes the shift after Update; UpdatedRecords is read only afterwards.
                shift.Done();

                // The modifier is overwritten only when at least one record actually changed,
                // crediting the triggering user.
                if (shift.UpdatedRecords > 0)
                    trainingObject.ObjVerEx.SetModifiedBy(env.CurrentUserID);
            }
        }

        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeDeleteObject, FilterOptions = MFEventFilterOptions.Default)]
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeDestroyObjectFinalize, FilterOptions = MFEventFilterOptions.Default)]
        public void DeleteTrainingItem(EventHandlerEnvironment env)
        {
            // Objects the factory does not recognize can be deleted or destroyed freely.
            var trainingObject = TrainingObjectFactory.Create(Config, env.ObjVerEx);
            if (trainingObject == null)
                return;

            try
            {
                trainingObject.AssertDeletable();
            }
            catch (Exception)
            {
                // A failed deletability check is tolerated only for a delete of an object of an
                // external object type; then the item is queued for processing and the delete
                // proceeds. Every other case rethrows and blocks the operation.
                ObjType objType = env.Vault.ObjectTypeOperations.GetObjectType(trainingObject.ObjVerEx.Type);
                if (env.Type == MFEventHandlerType.MFEventHandlerBeforeDeleteObject && objType.External)
                {
                    //We are being notified of deletion
                    ScheduleProcessingForTrainingItem(trainingObject, env.CurrentUserID);
                }
                else
                    throw;
            }

            // Destroy is refused while any waiting or in-progress task targets this object. Tasks
            // are matched by comparing their directive ObjId with the object's ObjIDString.
            if (env.Type == MFEventHandlerType.MFEventHandlerBeforeDestroyObjectFinalize)
            {
                string targetObjIdStr = trainingObject.ObjVerEx.ObjID.ObjIDString();
                if (new TaskQuery()
                    .Queue(QueueId)
                    .TaskType(ProcessTrainingItemTaskType)
                    .TaskState(MFTaskState.MFTaskStateWaiting, MFTaskState.MFTaskStateInProgress)
                    .FindTasks<ProcessTrainingItemTaskDirective>(TaskManager)
                    .Any(predicate: t => t.Directive.ObjId == targetObjIdStr))
                {
                    throw new Exception(TextResources.CannotDestroyStillQueued);
                }
            }
        }

        /// <summary>
        /// InputParams[0] is the method name. An optional second value gives seconds of history to
        /// return; for example "60" keeps only history newer than now minus 60 seconds.
        /// </summary>
        [VaultExtensionMethod("GetTrainingStatus", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string GetTrainingStatus(EventHandlerEnvironment env)
        {
            DateTime? since = null;
            if (env.InputParams.Count > 1 && int.TryParse(env.InputParams[1], out int sinceSeconds))
            {
                since = DateTime.UtcNow.AddSeconds(-sinceSeconds);
            }

            TrainingRecordUpdateActivity result = new TrainingRecordUpdateActivity();
            result.FlushInterval = Config.StatusFlushIntervalSeconds;

            // Only a full request, one without a since window, re-reads the trace setting from the
            // vault.
            if (since == null)
                traceLogEnabled = TrainingWorkShift.TraceLogEnabled(PermanentVault); //Refresh cache

            result.TraceLogEnabled = traceLogEnabled;

            // Waiting tasks and in-progress tasks without status data go to Pending. In-progress
            // tasks with data go to Processing. Finished tasks with data go to History if newer
            // than since.
            foreach (var directive in new TaskQuery()
                .Queue(QueueId)
                .TaskType(ProcessTrainingItemTaskType)
                .FindTasks<ProcessTrainingItemTaskDirective>(TaskManager))
            {
                // ActivationTime is copied into Queued so Pending can be sorted by it below.
                directive.Directive.Queued = directive.ActivationTime;
                if (directive.State == MFTaskState.MFTaskStateWaiting)
                {
                    result.Pending.Add(directive.Directive);
                }
                else if (directive.State == MFTaskState.MFTaskStateInProgress)
                {
                    if (directive.Status.Data == null)
                        result.Pending.Add(directive.Directive);
                    else
                        result.Processing.Add(((JToken)directive.Status.Data).ToObject<TrainingWorkShiftDetails>());
                }
                else if (directive.Status.Data != null)
                {
                    if (since == null || directive.LatestActivity > since.Value)
                        result.History.Add(((JToken)directive.Status.Data).ToObject<TrainingWorkShiftDetails>());
                }
            }

            // Stored shift history is merged in only when retention is enabled.
            if (Config.MinRecordUpdateMetricRetentionMinutes > 0)
            {
                var history = HistoryHelper.GetAllShiftHistory(PermanentVault);
                var dt = DateTime.UtcNow.AddMinutes(-Config.MinRecordUpdateMetricRetentionMinutes);
                // The cutoff is the later of the two bounds; with 60 minutes of retention and
                // since = now minus 5 minutes, only entries from the last 5 minutes pass.
                if (since != null)
                    dt = new DateTime(Math.Max(since.Value.Ticks, dt.Ticks));

                foreach (var name in history.Names)
                {
                    // Entry names are parsed as timestamps outside the try block, so a name that
                    // does not parse ends the whole call with an exception.
                    if (DateTime.Parse(name).ToUniversalTime() < dt)
                        continue;

                    try
                    {
                        // Non-string or empty entries are skipped, and deserialization errors are
                        // swallowed, so one bad entry does not fail the report.
                        string jsonDetails = history[name] as string;
                        if (string.IsNullOrEmpty(jsonDetails))
                            continue;
                        var details = JsonConvert.DeserializeObject<TrainingWorkShiftDetails>(jsonDetails);
                        result.History.Add(details);
                    }
                    catch (Exception) { }
                }
            }

            // Pending is ordered newest queued first; History is ordered by end time, oldest
            // first.
            result.Pending.Sort((dir1, dir2) => dir2.Queued.CompareTo(dir1.Queued));
            result.History.Sort((shift1, shift2) => shift1.Ended.Value.CompareTo(shift2.Ended.Value));

            return JsonConvert.SerializeObject(result);
        }

        [VaultExtensionMethod("TraceLoggingStatus", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string TraceLoggingStatus(EventHandlerEnvironment env)
        {
            dynamic result;
            if (env.InputParams.Count == 2)
            {
                // bool.Parse throws on anything other than true or false text.
                bool enabled = bool.Parse(env.InputParams[1]);
                result = new { Enabled = TrainingWorkShift.TraceLogEnabled(env.Vault, enabled) };
                traceLogEnabled = enabled;
            }
            else
            {
                bool enabled = TrainingWorkShift.TraceLogEnabled(env.Vault);
                result = new { Enabled = enabled };
                traceLogEnabled = enabled;
            }

            return JsonConvert.SerializeObject(result);
        }

        [VaultExtensionMethod("GetTrainingTraceLog", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string GetTraceLog(EventHandlerEnvironment env)
        {
            if (env.InputParams.Count != 2)
                throw new ArgumentException("Two arguments expected. 1. MethodName, 2. WorkShiftId");
            var workShiftId = Guid.Parse(env.InputParams[1]);
            return HistoryHelper.GetTraceLog(PermanentVault, workShiftId);
        }

        [VaultExtensionMethod("EnqueueTrainingItemForUpdates", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string EnqueueTrainingItemForUpdates(EventHandlerEnvironment env)
        {
            if (env.InputParams == null || env.InputParams.Count < 2)
                throw new ArgumentException("Two arguments expected: 1. MethodName, 2. ObjIDString");

            var objId = env.InputParams[1].ParseObjIDString();
            var objVer = ObjVerEx.Latest(env.Vault, objId);
            var trainingObject = TrainingObjectFactory.Create(Config, objVer);

            // Objects the factory does not recognize are rejected with a localized message naming
            // the object.
            if (trainingObject == null)
                throw new ArgumentException(string.Format(TextResources.ObjectNotTrainingObject, objVer.ToString(true)));

            return JsonConvert.SerializeObject(ScheduleProcessingForTrainingItem(trainingObject, env.CurrentUserID));
        }

        public override Type GetConfigType()
        {
            return typeof(TrainingConfiguration);
        }

        public override string GetConfigKey()
        {
            return ConfigKey;
        }

        /// <summary>
        /// Display name of the module.
        /// </summary>
        public override string GetModuleName()
        {
            return "Training";
        }

        public override string GetModuleDescription()
        {
            return TextResources.TrainingManagementModuleDescription;
        }

        /// <summary>
        /// Reads the configuration stored under ConfigKey and StorageKey into the base
        /// Configuration.
        /// </summary>
        public override void LoadConfiguration(Vault vault)
        {
            Configuration = ModuleManager.ConfigurationStorage.Load<TrainingConfiguration>(vault, GetConfigKey(), StorageKey);
        }

        /// <summary>
        /// Only deserializes the text; any syntax error surfaces as the exception thrown by
        /// Deserialize.
        /// </summary>
        public override void ValidateConfigurationSyntax(string configurationData)
        {
            ModuleManager.ConfigurationStorage.Deserialize<TrainingConfiguration>(configurationData);
        }

        /// <summary>
        /// Every check runs even after an earlier one fails, so all problems are collected in
        /// validationResult. The failed flag accumulates and sets validity at the end. Null list
        /// entries are skipped.
        /// </summary>
        public override void ValidateConfiguration(Vault vault, ValidationResultBase validationResult)
        {
            bool failed = false;

            failed = !ModuleManager.MetadataStructureValidator.ValidateItem(vault, Configuration, Config, validationResult);

            if (!ModuleManager.MetadataStructureValidator.ValidateItem(vault, Configuration, typeof(TimeUnits), validationResult))
                failed = true;

            if (!Config.Items.IsNullOrEmpty())
            {
                foreach (TrainingItemDefinition item in Config.Items.Where(x => x != null))
                    if (!item.IsValid(vault, Config, validationResult))
                        failed = true;
            }

            if (!Config.Learners.IsNullOrEmpty())
            {
                foreach (LearnerDefinition item in Config.Learners.Where(x => x != null))
                    if (!item.IsValid(vault, Config, validationResult))
                        failed = true;
            }

            if (!Config.Rules.IsNullOrEmpty())
            {
                foreach (TrainingRuleDefinition item in Config.Rules.Where(x => x != null))
                    if (!item.IsValid(vault, Config, validationResult))
                        failed = true;
            }

            if (!Config.Groups.IsNullOrEmpty())
            {
                foreach (TrainingGroupDefinition item in Config.Groups.Where(x => x != null))
                    if (!item.IsValid(vault, Config, validationResult))
                        failed = true;
            }

            if (!Config.Memberships.IsNullOrEmpty())
            {
                // Memberships are validated without the property-definition array check.
                foreach (TrainingMembershipDefinition item in Config.Memberships.Where(x => x != null))
                    if (!item.IsValid(vault, Config, validationResult, validatePropertyDefArray: false))
                        failed = true;
            }

            if (!Config.Records.IsNullOrEmpty())
            {
                // Records are validated without the property-definition type check.
                foreach (TrainingRecordDefinition item in Config.Records.Where(x => x != null))
                    if (!item.IsValid(vault, Config, validationResult, validatePropertyDefType: false))
                        failed = true;
            }

            if (!Config.Events.IsNullOrEmpty())
            {
                foreach (TrainingEventDefinition item in Config.Events.Where(x => x != null))
                    if (!item.IsValid(vault, Config, validationResult))
                        failed = true;
            }

            Configuration.SetValidity(!failed);
        }

        /// <summary>
        /// Fans out by object kind. A group yields one task per rule to process and a membership
        /// one task per learner, each with that object as related object. Any other object yields a
        /// single task. A group with 3 rules returns 3 task IDs.
        /// </summary>
        private List<string> ScheduleProcessingForTrainingItem(ITrainingObject trainingObject, int lastModifiedBy)
        {
            if (trainingObject == null)
                throw new ArgumentNullException("trainingObject");

            List<string> taskIds = new List<string>();

            if (trainingObject is TrainingGroup)
            {
                foreach (var rule in ((TrainingGroup)trainingObject).GetRulesToProcess())
                    taskIds.Add(QueueTrainingItem(trainingObject.Vault, rule, lastModifiedBy, relatedObj: trainingObject));
            }
            else if (trainingObject is TrainingMembership)
            {
                foreach (var learner in ((TrainingMembership)trainingObject).GetLearnersToProcess())
                    taskIds.Add(QueueTrainingItem(trainingObject.Vault, learner, lastModifiedBy, relatedObj: trainingObject));
            }
            else
            {
                taskIds.Add(QueueTrainingItem(trainingObject.Vault, trainingObject, lastModifiedBy));
            }

            return taskIds;
        }

        /// <summary>
        /// Groups, memberships and records cannot be queued directly; callers must pass their rules
        /// or learners. activationTime delays the task, and requeuedFrom is recorded on the
        /// directive.
        /// </summary>
        private string QueueTrainingItem(Vault vault, ITrainingObject trainingObj, int lastModifiedBy, ITrainingObject relatedObj = null, DateTime? activationTime = null, string requeuedFrom = null)
        {
            if (trainingObj == null)
                throw new ArgumentNullException("trainingObj");
            if (trainingObj is TrainingGroup || trainingObj is TrainingMembership || trainingObj is TrainingRecord)
                throw new ArgumentException($"Cannot queue training items of type \"{trainingObj.GetType()}\".");

            var directive = new ProcessTrainingItemTaskDirective(trainingObj, lastModifiedBy, relatedObj, activationTime);
            directive.RequeuedFrom = requeuedFrom;
            return TaskManager.AddTask(vault, QueueId, ProcessTrainingItemTaskType, directive, activationTime);
        }

        /// <summary>
        /// Runs with full transaction mode. Each task gets its own work shift, sized by
        /// MaxParallelRecordUpdateOperations.
        /// </summary>
        [TaskProcessor(QueueId, ProcessTrainingItemTaskType, TransactionMode = TransactionMode.Full)]
        private void ProcessTrainingItemTask(ITaskProcessingJob<ProcessTrainingItemTaskDirective> job)
        {
            // The trace setting is re-read from the vault at the start of every task.
            traceLogEnabled = TrainingWorkShift.TraceLogEnabled(job.Vault);
            var shift = new TrainingWorkShift(traceLogEnabled, -1, Config.MaxParallelRecordUpdateOperations);
            shift.TaskJob = job;
            shift.TaskId = job.TaskInfo.TaskID;
            // Trace logs are saved whenever the job triggers a save, and final shift details when
            // the job completes.
            job.SaveTriggered += (s, e) => HistoryHelper.SaveTraceLog(PermanentVault, shift);
            job.Completed += (s, e) => SaveFinalShiftDetails(shift);


            try
            {
                // Any failure to parse or load the target object is wrapped as a Fatal job result.
                try
                {
                    var objVer = ObjVerEx.Parse(job.Vault, job.Directive.ObjId);
                    shift.TrainingObject = TrainingObjectCache.Create(Config, objVer);
                    if (shift.TrainingObject == null)
                        throw new Exception(string.Format(TextResources.InvalidObjectInTrainingQueue, objVer.ToString(true)));
                }
                catch (Exception e)
                {
                    throw new AppTaskException(TaskProcessingJobResult.Fatal, e);
                }

                // Captures other waiting tasks for the same object before updating. Tasks queued
                // after this point are not in the list and will still run.
                shift.RedundantTasks = new TaskQuery()
                    .Queue(QueueId)
                    .TaskType(ProcessTrainingItemTaskType)
                    .TaskState(MFTaskState.MFTaskStateWaiting)
                    .FindTasks<ProcessTrainingItemTaskDirective>(TaskManager)
                    .Where(t => t.Directive.ObjId == job.Directive.ObjId)
                    .Select(t => t.TaskId)
                    .ToList();

                shift.TrainingObject.Update(shift);
                // WaitAll blocks until the parallel record operations started by Update have
                // finished.
                shift.WaitAll();

                // A cancelled shift is turned into an abort exception if the job was asked to
                // abort.
                if (shift.Status == TrainingWorkShiftStatus.Cancelled)
                    job.ThrowIfJobAbortRequested();

                // Requeue items that has faulted, as to try again some time in the future
                if (Config.RequeueFaultedTrainingObjectMinutes > 0)
                {
                    // Faulted items are queued again with a delay; with 15 configured minutes each
                    // runs no earlier than now plus 15 minutes. The original directive's user is
                    // kept.
                    foreach (var obj in shift.GetItemsToRequeue())
                        QueueTrainingItem(
                              job.Vault,
                              obj,
                              job.Directive.UserId,
                              relatedObj: shift.TrainingObject,
                              activationTime: DateTime.UtcNow.AddMinutes(Config.RequeueFaultedTrainingObjectMinutes));
                }

                if (shift.RedundantTasks.Count > 0)
                {
                    var status = new TaskProcessingJobStatus
                    {
                        Details = $"Made redundant by task {job.TaskInfo.TaskID}."
                    };
                    // The redundant waiting tasks are cancelled with a status naming this task as
                    // the reason.
                    TaskManager.CancelWaitingTasks(PermanentVault, shift.RedundantTasks, status);
                }

            }
            catch (Exception e)
            {
                // The failure is recorded on the shift before rethrowing, so Done below runs only
                // on success.
                shift.Failed(e);
                throw;
            }

            shift.Done();
        }

        /// <summary>
        /// Saves the shift only when retention is enabled. History cleanup is skipped for cancelled
        /// shifts. Errors are written to the event log with the shift as JSON and are not rethrown.
        /// </summary>
        private void SaveFinalShiftDetails(TrainingWorkShift shift)
        {
            try
            {
                if (Config.MinRecordUpdateMetricRetentionMinutes > 0)
                {
                    HistoryHelper.SaveShift(PermanentVault, shift);
                    if (shift.Status != TrainingWorkShiftStatus.Cancelled)
                        HistoryHelper.CleanHistory(PermanentVault, Config.MinRecordUpdateMetricRetentionMinutes);
                }
            }
            catch (Exception e)
            {
                string msg = "Failed to save final training work shift data to NVS.\n" + JsonConvert.SerializeObject(shift, Formatting.Indented);
                SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, msg, e);
            }
        }

        [VaultExtensionMethod("ShowTrainingStatusDashboard", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string ShowTrainingStatusDashboard(EventHandlerEnvironment env)
        {
            string content;
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(StatusDashboardResource))
            using (var reader = new StreamReader(stream))
            {
                content = reader.ReadToEnd();
            }
            return JsonConvert.SerializeObject(new ConfigurationDomainCommandResponse()
            {
                Directives = new List<IClientDirective>()
                {
                    new ClientDirective.ShowModalDashboard()
                    {
                        Content = content
                    }
                }
            });
        }

        /// <summary>
        /// Adds the dashboard command only while the module is running without an application
        /// error. Its ID equals the extension method name it calls.
        /// </summary>
        public override List<IConfigurationDomainCommand> GetCustomCommands(ModuleConfigurationStatus status)
        {
            var result = base.GetCustomCommands(status);

            if (status.Running && !status.ApplicationError)
            {
                result.Add(new ConfigurationDomainCommand()
                {
                    ID = ExtMethodShowTrainingStatusDashboard,
                    ExtensionMethod = new MethodSourceDefinition(new CyviRel.VAF.Configuration.Domain.VaultExtensionMethodSource() { Read = ComplianceKitDomainHelper.GetExtMethodCall(ExtMethodShowTrainingStatusDashboard) }),
                    DisplayName = TextResources.Training_LaunchActivityDashboard_Label,
                    Locations = new List<ICommandLocation>()
                    {
                        new DomainMenuCommandLocation(100, "newwin", false, false)
                    }
                });
            }

            return result;
        }
    }
}
