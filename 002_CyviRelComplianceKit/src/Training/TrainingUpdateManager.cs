/*
 * Queues training object updates as application tasks and processes them one at a time, with a
 * second queue for cancelling updates that are already running. UpdateTrainingItem expands groups
 * into rules and memberships into learners. Enqueue then writes one task per object, creates a
 * cancellation task for any in-progress task on the same object, and supersedes that object's
 * waiting tasks. The update handler registers a TrainingWorkShift per object in
 * shiftsByUpdatingObjID, runs the update on a Task tracked in tasksByID and blocks until it ends,
 * while the cancellation handler finds that shift and cancels it. Outcomes reach the queue through
 * UpdateInTaskQueue, which also records the shift that GetStatusInfo reports, and Dispose cancels
 * the shifts and waits for both maps to drain.
 */
using CyviRel.ComplianceKit.Common;
using CyviRel.VAF;
using CyviRel.VAF.Common;
using CyviRel.VAF.Common.ApplicationTaskQueue;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.MultiserverMode;
using CyviRelAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static CyviRel.VAF.Common.ApplicationTaskQueue.TaskQueueAdministrator;

namespace CyviRel.ComplianceKit.Training
{
    /// <summary>
    /// High level service that queues and processes the updates of training objects.
    /// </summary>
    public class TrainingUpdateManager : IDisposable
    {
        #region Fields

        /// <summary>
        /// Set once by Dispose; after that both task handlers return without doing work and
        /// UpdateTrainingItem throws.
        /// </summary>
        bool disposed;
        CyviRel.VAF.Module.IModuleManager moduleManager;
        CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Used for queue reads and requeues made outside a job's own vault, such as Pending,
        /// IsQueued and the retry after a failure.
        /// </summary>
        Vault PermanentVault => moduleManager.PermanentVault;
        /// <summary>
        /// Processes the update queue; Enqueue also creates its cancellation tasks through this
        /// processor, so tasks for both queues are created here.
        /// </summary>
        internal SequentialTaskProcessor TaskProcessor { get; set; }
        /// <summary>
        /// Runs on its own queue so that a cancellation can be handled while the update processor's
        /// single job slot is held by ProcessTrainingAppTask waiting on its task.
        /// </summary>
        internal SequentialTaskProcessor CancellationTaskProcessor { get; set; }
        /// <summary>
        /// Running update tasks keyed by Task.Id. ProcessTrainingAppTask starts work only while
        /// this is empty, so this instance runs at most one update at a time; Dispose waits on a
        /// snapshot of it.
        /// </summary>
        Dictionary<int, Task> tasksByID = new Dictionary<int, Task>();
        /// <summary>
        /// One shift per object currently being updated. Lookups use ObjIDs freshly parsed from
        /// task data, so matching depends on the supplied comparer. Where both locks are taken,
        /// tasksByID is locked first, then this map.
        /// </summary>
        Dictionary<CyviRelAPI.ObjID, TrainingWorkShift> shiftsByUpdatingObjID = new Dictionary<ObjID, TrainingWorkShift>(new CyviRel.VAF.Common.ObjIDEqualityComparer());

        /// <summary>
        /// The shift last written for each app task id, read by GetStatusInfo; UpdateInTaskQueue
        /// sets the entry before each queue write.
        /// </summary>
        Dictionary<string, TrainingWorkShift> statusInfoByAppTaskId = new Dictionary<string, TrainingWorkShift>();
        #endregion

        #region Construction

        /// <summary>
        /// Each argument is checked and stored before the processors are built, because their
        /// settings read moduleManager, conf and the token.
        /// </summary>
        public TrainingUpdateManager(CyviRel.VAF.Module.IModuleManager moduleManager, TrainingConfiguration conf, CancellationTokenSource tokenSource)
        {
            if (tokenSource is null)
                throw new ArgumentNullException(nameof(tokenSource));

            this.cancellationTokenSource = tokenSource;
            if (moduleManager is null)
                throw new ArgumentNullException(nameof(moduleManager));
            this.moduleManager = moduleManager;
            if (conf is null)
                throw new ArgumentNullException(nameof(conf));
            this.Conf = conf;
            // This is a static setting, so the value from the most recently constructed manager
            // applies to every shift in the process.
            TrainingWorkShift.MinRetentionTimeMinutes = conf.MinRecordUpdateMetricRetentionMinutes;

            // Update processor: one job at a time on TrainingModule.Tasks, with Training.Task
            // handled by ProcessTrainingAppTask and the queue's status info taken from
            // statusInfoByAppTaskId.
            this.TaskProcessor = new CyviRel.VAF.MultiserverMode.SequentialTaskProcessor(new AppTaskProcessorSettings
            {
                PollTasksOnJobCompletion = true, // Upon completion of each work, look for the next.
                MaxConcurrentJobs = 1,
                GetTraceInfo = ResolveTraceInfo,
                GetStatusInfo = (appTask) =>
                {
                    TrainingWorkShift result = null;
                    // Locked because UpdateInTaskQueue writes this map from the update task's
                    // thread.
                    lock (statusInfoByAppTaskId)
                    {
                        statusInfoByAppTaskId.TryGetValue(appTask.Id, out result);
                    }
                    return result;
                },
                IsTraceLogEnabled = () => TrainingWorkShift.TraceLogEnabled(moduleManager.PermanentVault, default),
                PermanentVault = PermanentVault,
                EnableAutomaticTaskUpdates = true,
                QueueDef = new TaskQueueDef
                {
                    TaskType = CyviRel.VAF.Common.ApplicationTaskQueue.TaskQueueManager.TaskType.ApplicationTasks,
                    Id = "TrainingModule.Tasks",
                    ProcessingBehavior = MFTaskQueueProcessingBehavior.MFTaskQueueProcessingBehaviorConcurrent,
                    MaximumPollingIntervalInSeconds = conf.MaximumPollingIntervalInSeconds,
                    LastBroadcastId = ""
                },
                TaskHandlers = new Dictionary<string, TaskProcessorJobHandler>()
                {
                    { "Training.Task", ProcessTrainingAppTask }
                },
                TaskQueueManager = moduleManager.TaskQueueManager
            }, cancellationTokenSource.Token);

            // Same shape on TrainingModule.CancellationTasks, mapping Training.CancellationTask to
            // ProcessCancellationAppTask; it has no status info callback.
            this.CancellationTaskProcessor = new CyviRel.VAF.MultiserverMode.SequentialTaskProcessor(new AppTaskProcessorSettings
            {
                PollTasksOnJobCompletion = true, // Upon completion of each cancellation, look for the next.
                MaxConcurrentJobs = 1,
                GetTraceInfo = ResolveCancellationTraceInfo,
                PermanentVault = PermanentVault,
                EnableAutomaticTaskUpdates = true,
                QueueDef = new TaskQueueDef
                {
                    TaskType = CyviRel.VAF.Common.ApplicationTaskQueue.TaskQueueManager.TaskType.ApplicationTasks,
                    Id = "TrainingModule.CancellationTasks",
                    ProcessingBehavior = MFTaskQueueProcessingBehavior.MFTaskQueueProcessingBehaviorConcurrent,
                    MaximumPollingIntervalInSeconds = conf.MaximumPollingIntervalInSeconds,
                    LastBroadcastId = ""
                },
                TaskHandlers = new Dictionary<string, TaskProcessorJobHandler>()
                {
                    { "Training.CancellationTask", ProcessCancellationAppTask }
                },
                TaskQueueManager = moduleManager.TaskQueueManager
            }, cancellationTokenSource.Token);

        }

        /// <summary>
        /// Finds the trace log of the shift running on the object named in an update task's data,
        /// or null when no shift runs there or it has no trace log.
        /// </summary>
        TrainingTraceContext ResolveTraceInfo(CyviRel.VAF.Common.ApplicationTaskQueue.ApplicationTask appTask)
        {
            TrainingWorkShift result;
            lock (shiftsByUpdatingObjID)
            {
                shiftsByUpdatingObjID.TryGetValue(ParseQto(appTask).ObjID, out result);
            }
            if (result != null && result.HasTraceLog)
                return result.GetTraceLog();
            return null;
        }

        /// <summary>
        /// Finds the trace log of the shift running on the object named by a cancellation
        /// directive, or null when no shift is running or it has no trace log.
        /// </summary>
        TrainingTraceContext ResolveCancellationTraceInfo(CyviRel.VAF.Common.ApplicationTaskQueue.ApplicationTask appTask)
        {
            var directive = JsonConvert.DeserializeObject<TrainingCancellationTaskDirective>(appTask.Data.AsString(Encoding.UTF8));
            TrainingWorkShift result;
            lock (shiftsByUpdatingObjID)
            {
                // Only the object is matched here, not the directive's TaskID, so the log of
                // whichever shift runs on that object is returned.
                shiftsByUpdatingObjID.TryGetValue(MFUtils.ParseObjIDString(directive.ObjID), out result);
            }
            if (result != null && result.HasTraceLog)
                return result.GetTraceLog();
            return null;
        }

        #endregion

        #region Public Interface

        /// <summary>
        /// The configuration
        /// </summary>
        public TrainingConfiguration Conf { get; private set; }

        /// <summary>
        /// The pending tasks.
        /// </summary>
        /// <returns></returns>
        public ApplicationTask[] Pending()
        {
            // Only waiting tasks are read; tasks in progress or finished are left out.
            var ts = CyviRel.VAF.Common.ApplicationTaskQueue.TaskQueueAdministrator.GetTasksFromQueue(PermanentVault, "TrainingModule.Tasks", new[] { MFTaskState.MFTaskStateWaiting });
            if (ts.Count == 0)
            {
                // An empty queue yields an empty array rather than null.
                return new ApplicationTask[0];
            }
            return ts.Cast<ApplicationTaskInfo>().Select(ti => ti.ToApplicationTask()).ToArray();
        }

        /// <summary>
        /// Updates the training item.
        /// </summary>
        /// <param name="trainingObject">The training object.</param>
        /// <param name="lastModifiedBy">The last modified by.</param>
        /// <exception cref="System.ArgumentNullException">
        /// </exception>
        /// <exception cref="System.ObjectDisposedException"></exception>
        public void UpdateTrainingItem(ITrainingObject trainingObject, int lastModifiedBy)
        {
            if (trainingObject is null)
                throw new ArgumentNullException(nameof(trainingObject));
            if (this.disposed)
                throw new ObjectDisposedException(this.GetType().Name);

            // Groups and memberships are not queued themselves: each rule or learner they return
            // gets its own task, so an empty list queues nothing. Any other object is queued
            // directly.
            if (trainingObject is TrainingGroup trainingGroup)
                foreach (var rule in trainingGroup.GetRulesToProcess())
                    Enqueue(trainingObject.Vault, rule, lastModifiedBy);
            else if (trainingObject is TrainingMembership trainingMembership)
                foreach (var learner in trainingMembership.GetLearnersToProcess())
                    Enqueue(trainingObject.Vault, learner, lastModifiedBy);
            else
                Enqueue(trainingObject.Vault, trainingObject, lastModifiedBy);
        }

        #endregion

        #region Internals

        /// <summary>
        /// Handles a cancellation directive by cancelling the matching running shift; this
        /// cancellation task's own queue entry is updated from the job's events.
        /// </summary>
        void ProcessCancellationAppTask(VAF.MultiserverMode.TaskProcessorJob job)
        {
            // Parse the directive.
            var directive = TaskQueueDirective.Parse<TrainingCancellationTaskDirective>(job.AppTaskData);
            // The three handlers report this cancellation task's outcome to its queue, using the
            // directive's object string.
            job.ProcessingFailed += (object sender, FailedArgs<AsyncProcessingOperationArgs<ApplicationTask>> args) =>
            {
                CancellationTaskProcessor.UpdateFailedJobInTaskQueue(job, directive.ObjID, args.Exception, null, true);
            };
            job.ProcessingCompleted += (object sender, CyviRel.VAF.MultiserverMode.AsyncProcessingOperationArgs<ApplicationTask> args) =>
            {
                CancellationTaskProcessor.UpdateCompletedJobInTaskQueue(job, directive.ObjID, null, true);
            };
            job.CancellationRequested += (object sender, VAF.MultiserverMode.CancellableOperationArgs<CyviRel.VAF.Common.ApplicationTaskQueue.ApplicationTask> args) =>
            {
                CancellationTaskProcessor.UpdateCancelledJobInTaskQueue(job, directive.ObjID, null, true);
            };
            if (this.disposed)
                return;
            job.ThrowIfCancellationRequested();

            lock (shiftsByUpdatingObjID)
            {
                // The TaskID check stops a directive aimed at an older task from cancelling a
                // newer shift that has since started on the same object. With no running shift,
                // nothing is cancelled.
                if (shiftsByUpdatingObjID.TryGetValue(MFUtils.ParseObjIDString(directive.ObjID), out var foundShift) && foundShift.TaskId == directive.TaskID)
                    foundShift.Cancel();
            }
        }

        /// <summary>
        /// Runs one queued update: it claims the object with a new shift, starts the update on a
        /// Task and blocks until it ends, which keeps the processor's single job slot taken for the
        /// whole update.
        /// </summary>
        void ProcessTrainingAppTask(VAF.MultiserverMode.TaskProcessorJob job)
        {
            if (this.disposed)
                return;

            job.ThrowIfCancellationRequested();
            Task task = null;
            lock (tasksByID)
            {
                // A new update starts only while no update task is running; otherwise the job
                // returns without starting one.
                if (tasksByID.Count == 0)
                {
                    lock (shiftsByUpdatingObjID)
                    {
                        var qto = ParseQto(job.Data.Value);
                        // The shift carries the app task id so that a later cancellation directive
                        // can be matched against it.
                        var shift = new TrainingWorkShift(TrainingWorkShift.TraceLogEnabled(job.Vault), -1) { TaskId = job.AppTaskId };
                        // Returns false when another shift already runs on this object; then no
                        // task is started and the job returns.
                        if (SignalWorkStarting(job, qto.ObjID, shift))
                        {
                            // The task is added while the lock is still held, so its finally
                            // block, which removes its own id under the same lock, cannot run
                            // before the entry exists.
                            task = Task.Factory.StartNew(() => UpdateTrainingItemAsync(job, qto, shift), TaskCreationOptions.DenyChildAttach);
                            tasksByID.Add(task.Id, task);
                        }
                    }
                }
            }

            // Wait for the task to complete.
            if (task != null)
                task.Wait();
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            if (this.disposed)
                return;

            this.disposed = true;

            // Cancelling first lets running updates end early instead of being waited out.
            lock (shiftsByUpdatingObjID)
            {
                foreach (var shift in shiftsByUpdatingObjID.Values)
                    shift.Cancel();
            }

            Task[] tasks;
            lock (tasksByID)
            {
                tasks = tasksByID.Values.ToArray();
            }
            // The snapshot is taken under the lock and waited on outside it, because each task
            // removes itself from tasksByID under that lock in its finally block.
            Task.WaitAll(tasks);
            // Each update's finally block releases its object through SignalWorkFinished; this
            // polls every 100 ms until all objects are released.
            while (shiftsByUpdatingObjID.Count > 0)
            {
                Thread.Sleep(100);
            }
        }

        #endregion

        #region

        /// <summary>
        /// Returns the waiting tasks on the update queue whose data names an object with the same
        /// type and id.
        /// </summary>
        ApplicationTaskInfos SearchPendingByObjID(Vault vault, ObjID objID)
        {
            return CyviRel.VAF.Common.ApplicationTaskQueue.TaskQueueAdministrator.FindTasks(
                vault,
                "TrainingModule.Tasks",
                task =>
                {
                    var qto = ParseQto(task);
                    return qto.ObjID.Type == objID.Type && qto.ObjID.ID == objID.ID;
                },
                new[] { MFTaskState.MFTaskStateWaiting });
        }
        /// <summary>
        /// True when at least one waiting update task names this object; tasks already in progress
        /// are not counted.
        /// </summary>
        public bool IsQueued(ObjID objID)
        {
            var tasks = SearchPendingByObjID(PermanentVault, objID);
            return tasks.Count != 0;
        }

        /// <summary>
        /// Task data is the UTF-8 JSON of a QueuedTrainingObject, the same form CreateQtoTask
        /// writes.
        /// </summary>
        QueuedTrainingObject ParseQto(ApplicationTask appTask)
        {
            return JsonConvert.DeserializeObject<QueuedTrainingObject>(appTask.Data.AsString(Encoding.UTF8));
        }

        /// <summary>
        /// Writes the object as UTF-8 JSON to the update queue, passing qto.Queued along, and
        /// returns the new task's id, which Enqueue uses to supersede older tasks.
        /// </summary>
        string CreateQtoTask(Vault vault, QueuedTrainingObject qto)
        {
            return TaskProcessor.CreateApplicationTaskSafe(true, "TrainingModule.Tasks", "Training.Task",
                JsonConvert.SerializeObject(qto).ToBytes(Encoding.UTF8), qto.Queued, 1, vault);
        }
        /// <summary>
        /// Writes the directive to the cancellation queue with no queued time, for
        /// ProcessCancellationAppTask to read back.
        /// </summary>
        string CreateCancellationTask(Vault vault, TrainingCancellationTaskDirective directive)
        {
            return TaskProcessor.CreateApplicationTaskSafe(true, "TrainingModule.CancellationTasks", "Training.CancellationTask",
                JsonConvert.SerializeObject(directive).ToBytes(Encoding.UTF8), default, 1, vault);
        }


        /// <summary>
        /// Queues one object. It first asks for cancellation of in-progress updates of it, then
        /// creates the new task and marks the object's older waiting tasks as superseded by that
        /// task. The queued value travels with the object; the failure path uses it to delay a
        /// retry.
        /// </summary>
        void Enqueue(Vault vault, ITrainingObject trainingObj, int lastModifiedBy, DateTime? queued = default)
        {
            var trainingObject = new QueuedTrainingObject(trainingObj, lastModifiedBy, queued);
           
            // FindTasks is used only for its side effect: the predicate always returns false, so
            // nothing is collected, and each in-progress task for the same object gets one
            // cancellation task.
            FindTasks(
                vault,
                "TrainingModule.Tasks", task =>
                {
                    var ato = ParseQto(task);
                    if ((ato.ObjID.Type == trainingObject.ObjID.Type && ato.ObjID.ID == trainingObject.ObjID.ID))
                        CreateCancellationTask(vault, new TrainingCancellationTaskDirective { ObjID = ato.ObjIDStr, TaskID = task.Id });
                    return false;
                },
                new[] { MFTaskState.MFTaskStateInProgress });
            // Waiting tasks are read before the new task is created, so the new task is not in the
            // list it supersedes. Example: two waiting tasks for an object plus this call leave
            // one waiting task, and the two older ones are marked as superseded by its id.
            var tasks = SearchPendingByObjID(vault, trainingObject.ObjID);
            var taskId = CreateQtoTask(vault, trainingObject);
            SupersedeTasks(vault, tasks, taskId);
        }

        /// <summary>
        /// Closes each superseded task with a remark naming the new task. If a shift is running on
        /// the object, the write follows that shift's status and records the shift as the task's
        /// status info; otherwise the task is marked cancelled.
        /// </summary>
        void SupersedeTasks(Vault vault, ApplicationTaskInfos appTasks, string taskId)
        {
            foreach (ApplicationTaskInfo ti in appTasks)
            {
                var appTask = ti.ToApplicationTask();
                var qto = ParseQto(appTask);

                TrainingWorkShift shift;
                lock (shiftsByUpdatingObjID)
                {
                    shiftsByUpdatingObjID.TryGetValue(qto.ObjID, out shift);
                }
                if (shift != null)
                {
                    UpdateInTaskQueue(appTask, qto, shift, default, $"Processing for this Training Object has been superseded by task, {taskId}.");
                }
                else
                {
                    TaskProcessor.UpdateCancelledJobInTaskQueue(appTask, qto.ObjIDStr, $"Processing for this Training Object has been superseded by task, {taskId}.", true);
                }
            }
        }

        /// <summary>
        /// Records the shift as the task's status info, then writes the final state matching
        /// shift.Status; any other status writes nothing beyond the status info. Queue write errors
        /// go to the event log and are not thrown.
        /// </summary>
        void UpdateInTaskQueue(TaskProcessorJob job, QueuedTrainingObject qto, TrainingWorkShift shift, Exception failureException, string remarks = null)
        {
            if (job is null)
                throw new ArgumentNullException(nameof(job));
            if (qto is null)
                throw new ArgumentNullException(nameof(qto));
            if (shift is null)
                throw new ArgumentNullException(nameof(shift));
            lock (statusInfoByAppTaskId)
            {
                statusInfoByAppTaskId[job.AppTaskId] = shift;
            }
            try
            {
                switch (shift.Status)
                {
                    case TrainingWorkShiftStatus.Cancelled:
                        TaskProcessor.UpdateCancelledJobInTaskQueue(job, qto.ObjIDStr, remarks, true);
                        break;
                    case TrainingWorkShiftStatus.Failed:
                        TaskProcessor.UpdateFailedJobInTaskQueue(job, qto.ObjIDStr, failureException, remarks, true);
                        break;
                    case TrainingWorkShiftStatus.Completed:
                        TaskProcessor.UpdateCompletedJobInTaskQueue(job, qto.ObjIDStr, remarks, true);
                        break;
                }
            }
            catch (Exception ex)
            {
                SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex); // Log the error 
            }
        }
        /// <summary>
        /// Same steps as the job overload, for a task that has no running job, as in
        /// SupersedeTasks.
        /// </summary>
        void UpdateInTaskQueue(ApplicationTask appTask, QueuedTrainingObject qto, TrainingWorkShift shift, Exception failureException, string remarks = null)
        {
            if (appTask is null)
                throw new ArgumentNullException(nameof(appTask));
            if (qto is null)
                throw new ArgumentNullException(nameof(qto));
            if (shift is null)
                throw new ArgumentNullException(nameof(shift));
            lock (statusInfoByAppTaskId)
            {
                statusInfoByAppTaskId[appTask.Id] = shift;
            }
            try
            {
                switch (shift.Status)
                {
                    case TrainingWorkShiftStatus.Cancelled:
                        TaskProcessor.UpdateCancelledJobInTaskQueue(appTask, qto.ObjIDStr, remarks, true);
                        break;
                    case TrainingWorkShiftStatus.Failed:
                        TaskProcessor.UpdateFailedJobInTaskQueue(appTask, qto.ObjIDStr, failureException, remarks, true);
                        break;
                    case TrainingWorkShiftStatus.Completed:
                        TaskProcessor.UpdateCompletedJobInTaskQueue(appTask, qto.ObjIDStr, remarks, true);
                        break;
                }
            }
            catch (Exception ex)
            {
                SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex); // Log the error 
            }
        }

        /// <summary>
        /// Claims an object for a shift. Returns false when the object already has one, unless
        /// cancelExistingWork is set; in that case the older task is marked cancelled in the queue,
        /// and its shift is cancelled and replaced. ProcessTrainingAppTask, the only caller, leaves
        /// the flag false.
        /// </summary>
        bool SignalWorkStarting(VAF.MultiserverMode.TaskProcessorJob job,
            CyviRelAPI.ObjID objID, TrainingWorkShift workShift, bool cancelExistingWork = false)
        {
            lock (shiftsByUpdatingObjID)
            {
                if (shiftsByUpdatingObjID.ContainsKey(objID))
                {
                    if (cancelExistingWork)
                    {
                        // Reads the older task from the vault by the id its shift holds; First
                        // throws if the vault returns no task.
                        var otherTask = new ApplicationTask(PermanentVault.ApplicationTaskOperations.GetTasks(new StringsClass { { -1, shiftsByUpdatingObjID[objID].TaskId } }).Cast<ApplicationTaskInfo>().First());
                        TaskProcessor.UpdateCancelledJobInTaskQueue(otherTask, shiftsByUpdatingObjID[objID].ObjVer, $"Cancel the existing work for task {otherTask.Id}, and allow the new one to begin using task, {job.AppTaskId}.", true);
                        shiftsByUpdatingObjID[objID].Cancel();
                        shiftsByUpdatingObjID[objID] = workShift;
                        return true;
                    }
                    return false;
                }
                shiftsByUpdatingObjID[objID] = workShift;
                return true;
            }
        }

        /// <summary>
        /// Releases the object so that a later job can start on it and Dispose's wait loop can
        /// finish; an object with no entry is ignored.
        /// </summary>
        void SignalWorkFinished(ObjID objID)
        {
            lock (shiftsByUpdatingObjID)
            {
                if (shiftsByUpdatingObjID.ContainsKey(objID))
                {
                    shiftsByUpdatingObjID.Remove(objID);
                }
            }
        }
        /// <summary>
        /// Tries the read up to 15 times, sleeping one second longer after each failure. The waits
        /// are 1, 2 ... 14 seconds, 105 in total, and the 15th failure is rethrown.
        /// </summary>
        ObjVerEx TryGetLatestObjVerEx(VAF.MultiserverMode.TaskProcessorJob job, ObjID objId, int attempts = 0)
        {
            try
            {
                return ObjVerEx.Latest(job.Vault, objId);
            }
            catch
            {
                if (++attempts == 15)
                    throw;
                Thread.Sleep(attempts * 1000);
                return TryGetLatestObjVerEx(job, objId, attempts);
            }
        }
        /// <summary>
        /// Body of the update task. It loads the latest object, runs its update through the shift
        /// and turns the outcome into a queue state. Cancellation is routed through an exception so
        /// that it shares the catch path with failures.
        /// </summary>
        void UpdateTrainingItemAsync(VAF.MultiserverMode.TaskProcessorJob job, QueuedTrainingObject qto, TrainingWorkShift shift)
        {
            string completeBannerMessage = string.Empty;
            try
            {
                var objVerEx = TryGetLatestObjVerEx(job, qto.ObjID);
                // The shift gets the object too, so that failure messages and GetItemsToRequeue
                // can use it later.
                qto.TrainingObject = TrainingObjectCache.Create(this.Conf, objVerEx);
                shift.TrainingObject = qto.TrainingObject;
                if (qto.TrainingObject != null)
                {
                    // Records the shift as status info before the update starts; a status that is
                    // not final writes nothing else.
                    UpdateInTaskQueue(job, qto, shift, default);

                    qto.TrainingObject.Update(shift);
                    // Waits for all work started on the shift before its status is read.
                    shift.WaitAll();
                    if (shift.Status == TrainingWorkShiftStatus.Cancelled)
                        throw new OperationCanceledException();
                    shift.Done(); // Allow this shift to be returned to the buffer.
                }
                else
                {
                    // No training object could be made from the latest version, so the failure is
                    // logged and written with its message and no update runs.
                    var message = string.Format(CyviRel.ComplianceKit.Resources.TextResources.InvalidObjectInTrainingQueue, objVerEx.ToString(true));
                    SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, message);
                    completeBannerMessage = message;
                    UpdateInTaskQueue(job, qto, shift, new Exception(message));
                }
            }
            catch (Exception failure)
            {
                // Failed is called for every exception, including the one thrown for a cancelled
                // shift; the status checked next decides which message is written.
                job.FailureException = failure;
                shift.Failed(failure);
                if (shift.Status == TrainingWorkShiftStatus.Cancelled)
                {
                    var message = string.Format(CyviRel.ComplianceKit.Resources.TextResources.TrainingObjectProcessingCancelled, shift.Type, shift.ObjVer, shift.Title);
                    SysUtils.ReportInfoToEventLog(QMSCore.EventSourceId, message);
                    completeBannerMessage = message;
                    UpdateInTaskQueue(job, qto, shift, job.FailureException, message);
                }
                else if (shift.Status == TrainingWorkShiftStatus.Failed)
                {
                    // With no items to requeue, the object itself is the one retried; otherwise
                    // only the returned items are queued again.
                    var itemsToRequeue = shift.GetItemsToRequeue();
                    if (itemsToRequeue.Length == 0)
                    {
                        var message = string.Format(CyviRel.ComplianceKit.Resources.TextResources.ProcessingTrainingItemFailed, shift.TrainingObject?.GetType().Name, shift.TrainingObject?.ObjVerEx.ToString(true) ?? qto.ObjIDStr);
                        SysUtils.ReportErrorMessageToEventLog(QMSCore.EventSourceId, message, failure, EventLogEntryType.Error);
                        completeBannerMessage = message;
                        UpdateInTaskQueue(job, qto, shift, job.FailureException, message);
                        // A setting of zero or less turns the retry off. Example: with 30 minutes
                        // and a failure at 10:00, the new task carries a queued time of 10:30.
                        if (Conf.RequeueFaultedTrainingObjectMinutes > 0 && shift.TrainingObject != null)
                        {
                            Enqueue(PermanentVault, shift.TrainingObject, qto.LastModifiedByUserID, DateTime.Now.AddMinutes(Conf.RequeueFaultedTrainingObjectMinutes));
                            var message2 = string.Format(CyviRel.ComplianceKit.Resources.TextResources.RequeuingTrainingObject, shift.TrainingObject.ObjVerEx.ToString(true));
                            SysUtils.ReportInfoToEventLog(QMSCore.EventSourceId, message2);
                            completeBannerMessage = message2;
                            UpdateInTaskQueue(job, qto, shift, job.FailureException, message2);
                        }
                    }
                    else if (Conf.RequeueFaultedTrainingObjectMinutes > 0)
                    {
                        // Each item becomes its own task through Enqueue, and the banner ends up
                        // holding the message for the last item.
                        foreach (var item in itemsToRequeue)
                        {
                            Enqueue(PermanentVault, item, qto.LastModifiedByUserID, DateTime.Now.AddMinutes(Conf.RequeueFaultedTrainingObjectMinutes));
                            var message = string.Format(CyviRel.ComplianceKit.Resources.TextResources.RequeuingTrainingObject, item.ObjVerEx.ToString(true));
                            SysUtils.ReportInfoToEventLog(QMSCore.EventSourceId, message);
                            completeBannerMessage = message;
                            UpdateInTaskQueue(job, qto, shift, job.FailureException, message);
                        }
                    }
                }
            }
            finally
            {
                // A cancelled shift already got its final write in the catch block, so it is
                // skipped here; every other outcome is written with the last banner message.
                if (shift.Status != TrainingWorkShiftStatus.Cancelled)
                    UpdateInTaskQueue(job, qto, shift, job.FailureException, completeBannerMessage);
                lock (tasksByID)
                {
                    // Task.CurrentId is this update task's id, the key that ProcessTrainingAppTask
                    // stored.
                    tasksByID.Remove(Task.CurrentId.Value);
                }
                // This runs last, so the object stays claimed until the queue has been updated.
                SignalWorkFinished(qto.ObjID);
            }
        }
        #endregion

    }
}
