/*
 * Tracks one run of training-record processing: its timing, status, counters and an optional trace
 * tree. After each change it publishes itself as JSON to the attached task job. Record jobs become
 * tasks that share one cancellation token and run through a throttle. A failed job raises the
 * error count, adds its Requeue target to a locked set and writes to the record trace. The end
 * state is set once under statusLock, and whichever comes first wins: Done, Cancel, Failed, or a
 * timeout noticed by the Ended getter.
 */
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Extensions = CyviRel.ComplianceKit.Common.Extensions;

namespace CyviRel.ComplianceKit.Training
{
	[DataContract(Namespace = "")]
    public class TrainingWorkShift
    {
        #region Static members

        #region Logging

        public static int MinRetentionTimeMinutes { get; set; }

        /// <summary>
        /// With no value, reads the flag from system-wide named values and returns false when the
        /// key is absent; with a value, stores value.ToString(), which bool.Parse reads back, and
        /// returns that value.
        /// </summary>
        public static bool TraceLogEnabled(Vault vault, bool? value = null)
        {
            if (value == null)
            {
                var nvs = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFSystemWide, QMSCore.KeyParams);
                return nvs.Contains(nameof(TraceLogEnabled)) && bool.Parse((string)nvs[nameof(TraceLogEnabled)]);
            }
            else
            {
                var nvs = new NamedValues();
                nvs[nameof(TraceLogEnabled)] = value.ToString();
                vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFSystemWide, QMSCore.KeyParams, nvs);
                return value.Value;
            }
        }
        #endregion

        #endregion

        private int tasksQueued = 0;
        /// <summary>
        /// Incremented once for each record job that throws, including cancelled ones, and
        /// published as Errors.
        /// </summary>
        private int failedTasks = 0;

        private DateTime? ended = null; // <= Use public ended to avoid race condition

        #region Cancellation

        /// <summary>
        /// Each queued task is bound to this token, and the throttle receives it too, so Cancel
        /// keeps tasks that have not started from running.
        /// </summary>
        private System.Threading.CancellationTokenSource cancelSource = new System.Threading.CancellationTokenSource();

        #endregion

        #region Concurrency Control

        private readonly object statusLock = new object();
        private readonly Common.TaskThrottle taskThrottle;
        /// <summary>
        /// Filled from record-job threads, so every access locks on the set itself.
        /// </summary>
        private readonly HashSet<ITrainingObject> requeue = new HashSet<ITrainingObject>();

        #endregion

        public TrainingWorkShift(bool traceLogEnabled = false, int maxDuration = -1, int maxConcurrentRecordTasks = 2)
		{
			
			Started = DateTime.Now;
			MaxDuration = maxDuration;
			Id = Guid.NewGuid();
			Status = TrainingWorkShiftStatus.InProgress;
            taskThrottle = new Common.TaskThrottle(maxConcurrentRecordTasks);

            // For example, maxDuration 300 ends the shift 5 minutes after Started, 0 ends it at
            // once, and -1 leaves Ends null, so it never times out.
            if (maxDuration >= 0)
                Ends = Started.AddSeconds(maxDuration);
            else
                Ends = null;

            // Configure logging
            if (traceLogEnabled)
            {
                // Without tracing, all three contexts stay null and every trace method does
                // nothing. Record traces get their own root because record jobs run concurrently
                // rather than nested in the current context.
                parentTraceContext = new TrainingTraceContext(null, null, "Root");
                currentTraceContext = parentTraceContext;
                recordTraceContext = new TrainingTraceContext(null, null, "Asynchronous Record Creation/Updating/Cleaning");
            }
		}

        public ITaskProcessingJob<ProcessTrainingItemTaskDirective> TaskJob
        {
            get;
            set;
        }

		[DataMember(Name = "TaskID")]
		public string TaskId { get; set; }

        #region Json serialized

        #region Identification

        [DataMember]
		public ProcessTrainingItemTaskDirective Directive { get { return TaskJob?.Directive; } }
		[DataMember]
		public Guid Id { get; private set; }

		#endregion

		#region Duration

		[DataMember]
		public int MaxDuration { get; private set; }
        [DataMember]
		public DateTime Started { get; private set; }
        [DataMember]
		public DateTime? Ends { get; private set; }

		#endregion

		#region Status

		[DataMember]
		[JsonConverter(typeof(StringEnumConverter))]
		public TrainingWorkShiftStatus Status { get; private set; }

		[DataMember]
		public System.Exception Exception { get; private set; }

		[DataMember]
		public bool Over { get { if (Ended != null) return true; return false; } }

        [DataMember]
        public DateTime? Ended
        {
            get
            {
                // The timeout is detected lazily: the first read after Ends passes records Ends
                // itself, not the read time, as the end and sets TimedOut. The nested lock taken
                // through Over inside Cancel, Done and Failed works because Monitor locks are
                // re-entrant.
                lock (statusLock)
                {
                    if (ended != null)
                        return ended; // <= Use field to access value
                    else if (Ends != null && Ends < DateTime.Now)
                    {
                        ended = Ends;
                        Status = TrainingWorkShiftStatus.TimedOut;
                        return ended; // <= Use field to access value
                    }
                    else
                        return null;
                }
            }
        }

        #endregion

        #region Target

        private ITrainingObject trainObj = null;
        public ITrainingObject TrainingObject { get { return trainObj; } set { trainObj = value; } }

        [DataMember]
        public string Type { get { if (TrainingObject != null) return TrainingObject.GetType().Name; else return ""; } }
		[DataMember]
		public string Title { get { if (TrainingObject != null) return TrainingObject.ObjVerEx.Title; else return ""; } }
        [DataMember]
		public string ObjVer { get { if (TrainingObject != null) return TrainingObject.ObjVerEx.ToString(); else return ""; } }

		#endregion
		#region Work Done/Processed

		[DataMember]
		public int Learners { get; set; }
		[DataMember]
		public int Items { get; set; }
		[DataMember]
		public int Rules { get; set; }
		[DataMember]
		public int ExistingRecords { get; set; }
		[DataMember]
		public int UpdatedRecords { get; set; }
		[DataMember]
		public int CreatedRecords { get; set; }
		[DataMember]
		public int SkippedRecords { get; set; }
		[DataMember]
		public int CleanedRecords { get; set; }
		[DataMember]
		public int Errors { get { return failedTasks; } }
		[DataMember]
		public int RulesProcessed { get; set; }
		[DataMember]
        public bool HasTraceLog
        {
            get
            {
                return parentTraceContext != null;
            }
        }
        [DataMember]
        public List<string> RedundantTasks { get; set; }

        #endregion

        [DataMember]
		public DateTime StatusTime { get { return DateTime.Now; } }

        #endregion

        #region Control

        public void Cancel()
        {
            lock(statusLock)
            {
                // Once the shift has ended, including by timeout, the call changes nothing and
                // does not signal the token.
                if (Over == true)
                    return;
                cancelSource.Cancel();
                ended = DateTime.Now;
                Status = TrainingWorkShiftStatus.Cancelled;
            }
            UpdateJobStatus();
        }

        public void Done()
        {
            lock (statusLock)
            {
                if (Over == true)
                    return;
                ended = DateTime.Now;
                Status = TrainingWorkShiftStatus.Completed;
            }
            UpdateJobStatus();
        }

        public void Failed(Exception exception)
        {
            lock(statusLock)
            {
                // The exception is kept even when the shift is already over; only the status stays
                // as it was.
                this.Exception = exception;
                if (Over == true)
                    return;
                ended = DateTime.Now;
                Status = TrainingWorkShiftStatus.Failed;
            }
            UpdateJobStatus();
        }

        #endregion

        #region Processing

        public void QueueRecordWork(AbstractTrainingRecordJob job)
        {
            // Tasks are only queued here; the throttle built from maxConcurrentRecordTasks decides
            // when they start, and WaitAll blocks until they finish.
            Task task = new Task(() => ExecuteRecordJob(job), cancelSource.Token);

            taskThrottle.Queue(task, cancelSource.Token);

            tasksQueued++;

            UpdateJobStatus();
        }  

        /// <summary>
        /// Waits for all queued tasks to complete.
        /// </summary>
        public void WaitAll()
        {
            taskThrottle.WaitAll();
        }

        public ITrainingObject[] GetItemsToRequeue()
        {
            // Returns a copy taken under the lock that failing jobs use, so callers can iterate it
            // while jobs still run.
            lock (requeue)
                return requeue.ToArray();
        }

        #endregion

        #region Tracing

        private TrainingTraceContext parentTraceContext;
        private TrainingTraceContext currentTraceContext;
        private TrainingTraceContext recordTraceContext;

        public void SetTraceContext(ITrainingObject target, string msg)
        {
            if (currentTraceContext != null)
            {
                // Pushes a child node and makes it current; each call needs exactly one matching
                // CloseTraceContext.
                var ctc = new TrainingTraceContext(currentTraceContext, target, msg);
                currentTraceContext.Children.Add(ctc);
                currentTraceContext = ctc;
            }
            UpdateJobStatus();
        }
        public void CloseTraceContext()
        {
            if (currentTraceContext != null)
            {
                // Closing at the root throws, so an unbalanced extra close fails only when tracing
                // is on.
                if (currentTraceContext.Parent == null)
                    throw new InvalidOperationException("No trace context has been set.");
                currentTraceContext = currentTraceContext.Parent;
            }
            UpdateJobStatus();
        }
        public void Trace(ITrainingObject target, string msg)
        {
            if (currentTraceContext == null)
                return;
            var ctc = new TrainingTraceContext(currentTraceContext, target, msg);
            currentTraceContext.Children.Add(ctc);
        }
        public void TraceRecord(TrainingRecord record, string msg)
        {
            if (recordTraceContext == null)
                return;
            var rtc = new TrainingTraceContext(recordTraceContext, record, msg);
            recordTraceContext.Children.Add(rtc);
        }
        /// <summary>
        /// Returns the trace log as a tree ordered from newest to oldest log events.
        /// </summary>
        /// <returns>The root log entry</returns>
        public TrainingTraceContext GetTraceLog()
        {
            // The record root is attached under the main root only on the first call, which the
            // null Parent detects; it takes the shift's target then. With tracing off, this
            // returns null.
            if (recordTraceContext != null && recordTraceContext.Parent == null)
            {
                recordTraceContext.Target = TrainingObject;
                recordTraceContext.Parent = parentTraceContext;
                parentTraceContext.Children.Add(recordTraceContext);
            }
            return parentTraceContext;
        }

        #endregion

        #region Helpers

        private void ExecuteRecordJob(AbstractTrainingRecordJob job)
        {
            try
            {
                job.Execute(this);
            }
            catch (Exception e)
            {
                var msg = "Failed.";
                // Cancellation is traced as "Cancelled." and kept out of the event log; any other
                // exception is reported there.
                if (e is OperationCanceledException)
                    msg = "Cancelled.";
                else
                    CyviRel.VAF.Common.SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, e);

                failedTasks++;
                if (job.Requeue != null)
                {
                    lock (requeue)
                    {
                        requeue.Add(job.Requeue);
                        msg += "\n - requeuing " + job.Requeue.ToString();
                    }
                }
                // Without a record, the learner and item are the only way to tell which pair
                // failed.
                if (job.Record == null && job is RequireRecordJob)
                {
                    var rjob = (RequireRecordJob)job;
                    if (rjob.Learner != null)
                        msg += "\n - " + rjob.Learner.ToString();
                    if (rjob.Item != null)
                        msg += "\n - " + rjob.Item.ToString();
                }
                // Jobs run concurrently, and they all append to the same children list of the
                // record root.
                lock (this)
                    TraceRecord(job.Record, msg);
            }
            UpdateJobStatus();
        }

        private void UpdateJobStatus()
        {
            if (TaskJob == null)
                return;
            // An abort or cancel request on the job cancels the shift. The inner status update
            // from Cancel then finds the shift over, so the recursion stops after one level.
            if (TaskJob.IsJobAbortRequested || TaskJob.IsTaskCancellationRequested)
                this.Cancel();
            lock (statusLock)
            {
                // Serialization reads Ended and Over, so doing it under statusLock keeps the
                // status from changing halfway through the snapshot.
                TaskJob.Update(data: JObject.FromObject(this));
            }
        }

        #endregion
    }
}
