// Stand-in for the application framework (CyviRel.VAF): the task queue manager and the sequential task processors
// that handle application tasks by handler dictionaries (the older processing model some modules use). Tasks live
// in the vault's application task queues.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common.ApplicationTaskQueue;
using CyviRel.VAF.MultiserverMode;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyviRel.VAF.Common.ApplicationTaskQueue
{
	/// <summary>
	/// An application task as the processors see it.
	/// </summary>
	public class ApplicationTask
	{
		public ApplicationTask(ApplicationTaskInfo info)
		{
			Info = info ?? throw new ArgumentNullException(nameof(info));
		}

		public ApplicationTaskInfo Info { get; }

		public string Id => Info.TaskID;

		public string QueueId => Info.QueueID;

		public string TaskType => Info.TaskType;

		public MFTaskState State => Info.State;

		public byte[] Data => Info.TaskData;

		public override string ToString()
		{
			return $"{QueueId}/{TaskType}/{Id}";
		}
	}

	/// <summary>
	/// Conversions of task records.
	/// </summary>
	public static class ApplicationTaskExtensions
	{
		public static ApplicationTask ToApplicationTask(this ApplicationTaskInfo info)
		{
			return new ApplicationTask(info);
		}
	}

	/// <summary>
	/// Runs the queues of the sequential task processors.
	/// </summary>
	public class TaskQueueManager
	{
		private readonly List<SequentialTaskProcessor> processors = new List<SequentialTaskProcessor>();

		/// <summary>
		/// What a queue holds.
		/// </summary>
		public enum TaskType
		{
			ApplicationTasks = 0,
			Broadcasts = 1,
		}

		public TaskQueueManager(Vault permanentVault)
		{
			PermanentVault = permanentVault;
		}

		public Vault PermanentVault { get; }

		/// <summary>
		/// False while task processing is paused.
		/// </summary>
		public bool TaskPollingEnabled { get; private set; } = true;

		/// <summary>
		/// Pauses or resumes task processing.
		/// </summary>
		/// <param name="immediate">Kept for the callers (processing happens only when queues are run).</param>
		public void EnableTaskPolling(bool enable, bool immediate)
		{
			TaskPollingEnabled = enable;
		}

		internal void Register(SequentialTaskProcessor processor)
		{
			lock (processors)
			{
				if (!processors.Contains(processor))
					processors.Add(processor);
			}
		}

		internal void Unregister(SequentialTaskProcessor processor)
		{
			lock (processors)
				processors.Remove(processor);
		}

		/// <summary>
		/// Runs the due waiting tasks of the registered processors' queues (of one queue when given), in rounds
		/// until a round runs nothing. Used by TaskManager.RunTaskQueues.
		/// </summary>
		/// <returns>The number of tasks run.</returns>
		public int ProcessQueues(string queueId = null, bool ignoreActivationTime = false, bool force = false, int maxRounds = 20)
		{
			if (!TaskPollingEnabled && !force)
				return 0;
			int total = 0;
			for (int round = 0; round < maxRounds; round++)
			{
				List<SequentialTaskProcessor> current;
				lock (processors)
					current = processors.ToList();
				int ran = 0;
				foreach (var processor in current)
				{
					if (queueId != null && !string.Equals(processor.Settings.QueueDef?.Id, queueId, StringComparison.Ordinal))
						continue;
					ran += processor.ProcessDueTasks(ignoreActivationTime);
				}
				total += ran;
				if (ran == 0)
					break;
			}
			return total;
		}
	}

	/// <summary>
	/// Task look-ups by queue.
	/// </summary>
	public static class TaskQueueAdministrator
	{
		public static ApplicationTaskInfos GetTasksFromQueue(Vault vault, string queueId, MFTaskState[] states = null)
		{
			return vault.ApplicationTaskOperations.GetTasksInQueue(queueId, states ?? new MFTaskState[0]);
		}

		/// <summary>
		/// The tasks of the queue in the states (waiting ones when none given) for which the predicate holds.
		/// </summary>
		public static ApplicationTaskInfos FindTasks(Vault vault, string queueId, Func<ApplicationTask, bool> predicate, MFTaskState[] states = null)
		{
			var wanted = states == null || states.Length == 0 ? new[] { MFTaskState.MFTaskStateWaiting } : states;
			var ids = new Strings();
			foreach (ApplicationTaskInfo info in GetTasksFromQueue(vault, queueId, wanted))
			{
				if (predicate == null || predicate(info.ToApplicationTask()))
					ids.Add(-1, info.TaskID);
			}
			return vault.ApplicationTaskOperations.GetTasks(ids);
		}
	}
}

namespace CyviRel.VAF.MultiserverMode
{
	/// <summary>
	/// The data of a task handled by a sequential task processor.
	/// </summary>
	public class TaskQueueDirective : TaskDirective
	{
		public static T Parse<T>(string json) where T : TaskQueueDirective
		{
			if (string.IsNullOrWhiteSpace(json))
				return Activator.CreateInstance<T>();
			return JsonConvert.DeserializeObject<T>(json);
		}

		public static new T Parse<T>(byte[] data) where T : TaskQueueDirective
		{
			return Parse<T>(data == null ? null : Encoding.UTF8.GetString(data));
		}
	}

	/// <summary>
	/// An exception's details in a form that can be stored with a task.
	/// </summary>
	public class FailureInfo
	{
		public string Type { get; set; }
		public string Message { get; set; }
		public string StackTrace { get; set; }
		public string Context { get; set; }
		public FailureInfo Inner { get; set; }

		public static FailureInfo From(Exception exception, string context)
		{
			if (exception == null)
				return null;
			return new FailureInfo
			{
				Type = exception.GetType().FullName,
				Message = exception.Message,
				StackTrace = exception.StackTrace,
				Context = context,
				Inner = From(exception.InnerException, null),
			};
		}

		public override string ToString()
		{
			return Type + ": " + Message + (Inner == null ? "" : " ---> " + Inner);
		}
	}

	/// <summary>
	/// A queue that a sequential processor handles.
	/// </summary>
	public class TaskQueueDef
	{
		public TaskQueueManager.TaskType TaskType { get; set; }
		public string Id { get; set; }
		public MFTaskQueueProcessingBehavior ProcessingBehavior { get; set; }
		public int MaximumPollingIntervalInSeconds { get; set; } = 10;
		public string LastBroadcastId { get; set; }
	}

	/// <summary>
	/// Handles one task.
	/// </summary>
	public delegate void TaskProcessorJobHandler(TaskProcessorJob job);

	/// <summary>
	/// The settings of a sequential processor.
	/// </summary>
	public class AppTaskProcessorSettings
	{
		public bool PollTasksOnJobCompletion { get; set; }
		public int MaxConcurrentJobs { get; set; } = 1;
		public Func<ApplicationTask, object> GetTraceInfo { get; set; }
		public Func<ApplicationTask, object> GetStatusInfo { get; set; }
		public Func<bool> IsTraceLogEnabled { get; set; }
		public Vault PermanentVault { get; set; }
		public bool EnableAutomaticTaskUpdates { get; set; }
		public TaskQueueDef QueueDef { get; set; }
		public Dictionary<string, TaskProcessorJobHandler> TaskHandlers { get; set; } = new Dictionary<string, TaskProcessorJobHandler>();
		public TaskQueueManager TaskQueueManager { get; set; }
	}

	/// <summary>
	/// The value an operation is about.
	/// </summary>
	public class AsyncProcessingOperationArgs<T> : EventArgs
	{
		public AsyncProcessingOperationArgs(T value)
		{
			Value = value;
		}

		public T Value { get; }
	}

	/// <summary>
	/// An operation failed.
	/// </summary>
	public class FailedArgs<T> : EventArgs
	{
		public FailedArgs(T args, Exception exception)
		{
			Args = args;
			Exception = exception;
		}

		public T Args { get; }

		public Exception Exception { get; }
	}

	/// <summary>
	/// An operation is asked to stop.
	/// </summary>
	public class CancellableOperationArgs<T> : EventArgs
	{
		public CancellableOperationArgs(T value)
		{
			Value = value;
		}

		public T Value { get; }
	}

	/// <summary>
	/// The job of handling one task.
	/// </summary>
	public class TaskProcessorJob
	{
		private readonly CancellationTokenSource cancellation;

		internal TaskProcessorJob(Vault vault, ApplicationTask task, CancellationToken processorToken)
		{
			Vault = vault;
			Data = new AsyncProcessingOperationArgs<ApplicationTask>(task);
			cancellation = CancellationTokenSource.CreateLinkedTokenSource(processorToken);
		}

		public Vault Vault { get; }

		/// <summary>
		/// The task.
		/// </summary>
		public AsyncProcessingOperationArgs<ApplicationTask> Data { get; }

		public string AppTaskId => Data.Value.Id;

		public byte[] AppTaskData => Data.Value.Data;

		public CancellationToken Token => cancellation.Token;

		public Exception FailureException { get; set; }

		public JobThrowOnUpdateFlags ThrowOnUpdateBehavior { get; set; } = JobThrowOnUpdateFlags.None;

		public event EventHandler<FailedArgs<AsyncProcessingOperationArgs<ApplicationTask>>> ProcessingFailed;

		public event EventHandler<AsyncProcessingOperationArgs<ApplicationTask>> ProcessingCompleted;

		public event EventHandler<CancellableOperationArgs<ApplicationTask>> CancellationRequested;

		/// <summary>
		/// Asks the job to stop.
		/// </summary>
		public void Cancel()
		{
			cancellation.Cancel();
			CancellationRequested?.Invoke(this, new CancellableOperationArgs<ApplicationTask>(Data.Value));
		}

		public void ThrowIfCancellationRequested()
		{
			Token.ThrowIfCancellationRequested();
		}

		/// <summary>
		/// Records progress (JSON user data) on the task.
		/// </summary>
		public void Update(string details = null, JObject userData = null)
		{
			if ((ThrowOnUpdateBehavior & JobThrowOnUpdateFlags.Cancel) != 0)
				ThrowIfCancellationRequested();
			var status = new TaskProcessingJobStatus { Details = details, Data = userData };
			Vault.ApplicationTaskOperations.UpdateTask(AppTaskId, MFTaskState.MFTaskStateInProgress, details ?? "", JsonConvert.SerializeObject(status), null);
		}

		internal void RaiseFailed(Exception exception)
		{
			ProcessingFailed?.Invoke(this, new FailedArgs<AsyncProcessingOperationArgs<ApplicationTask>>(Data, exception));
		}

		internal void RaiseCompleted()
		{
			ProcessingCompleted?.Invoke(this, Data);
		}
	}

	/// <summary>
	/// The base of processors that handle a queue by a dictionary of task handlers.
	/// </summary>
	public abstract class TaskProcessorBase<TSettings> where TSettings : AppTaskProcessorSettings
	{
		private readonly CancellationToken token;

		protected TaskProcessorBase(TSettings settings, CancellationToken token)
		{
			Settings = settings ?? throw new ArgumentNullException(nameof(settings));
			this.token = token;
		}

		public TSettings Settings { get; }

		protected Vault Vault => Settings.PermanentVault;

		/// <summary>
		/// Creates a task in the processor's (or the given) queue.
		/// </summary>
		/// <param name="throwOnError">Throw when the task cannot be created (otherwise report it and return null).</param>
		public string CreateApplicationTaskSafe(bool throwOnError, string queueId, string taskType, byte[] data, DateTime? activationTime = null, int priority = 1, Vault vault = null)
		{
			try
			{
				var target = vault ?? Vault;
				if (activationTime.HasValue && activationTime.Value != default(DateTime))
				{
					var utc = activationTime.Value.Kind == DateTimeKind.Local ? activationTime.Value.ToUniversalTime() : activationTime.Value;
					return target.ApplicationTaskOperations.AddScheduledTask(queueId, MFApplicationTaskState.MFTaskStateWaiting, taskType, data, utc);
				}
				return target.ApplicationTaskOperations.AddTask(queueId, priority, taskType, data);
			}
			catch (Exception ex)
			{
				if (throwOnError)
					throw;
				Common.SysUtils.ReportErrorToEventLog("Creating a task in " + queueId + " failed.", ex);
				return null;
			}
		}

		/// <summary>
		/// Records that this processor took the task.
		/// </summary>
		public void UpdateTaskAsAssignedToProcessor(TaskProcessorJob job, bool appendRemarks = true)
		{
			SetState(job.Vault, job.AppTaskId, MFTaskState.MFTaskStateInProgress, appendRemarks ? "Assigned to processor." : "");
		}

		public void UpdateCompletedJobInTaskQueue(TaskProcessorJob job, object subject, string remarks, bool appendRemarks)
		{
			SetState(job.Vault, job.AppTaskId, MFTaskState.MFTaskStateCompleted, Remarks(subject, remarks));
		}

		public void UpdateCompletedJobInTaskQueue(ApplicationTask task, object subject, string remarks, bool appendRemarks)
		{
			SetState(Vault, task.Id, MFTaskState.MFTaskStateCompleted, Remarks(subject, remarks));
		}

		public void UpdateCancelledJobInTaskQueue(TaskProcessorJob job, object subject, string remarks, bool appendRemarks)
		{
			SetState(job.Vault, job.AppTaskId, MFTaskState.MFTaskStateCanceled, Remarks(subject, remarks));
		}

		public void UpdateCancelledJobInTaskQueue(ApplicationTask task, object subject, string remarks, bool appendRemarks)
		{
			SetState(Vault, task.Id, MFTaskState.MFTaskStateCanceled, Remarks(subject, remarks));
		}

		public void UpdateFailedJobInTaskQueue(TaskProcessorJob job, object subject, Exception exception, string remarks, bool appendRemarks)
		{
			SetState(job.Vault, job.AppTaskId, MFTaskState.MFTaskStateFailed, Remarks(subject, remarks ?? exception?.Message));
		}

		public void UpdateFailedJobInTaskQueue(ApplicationTask task, object subject, Exception exception, string remarks, bool appendRemarks)
		{
			SetState(Vault, task.Id, MFTaskState.MFTaskStateFailed, Remarks(subject, remarks ?? exception?.Message));
		}

		private static string Remarks(object subject, string remarks)
		{
			string s = subject?.ToString();
			if (string.IsNullOrEmpty(s))
				return remarks ?? "";
			return string.IsNullOrEmpty(remarks) ? s : s + ": " + remarks;
		}

		private static void SetState(Vault vault, string taskId, MFTaskState state, string remarks)
		{
			vault.ApplicationTaskOperations.UpdateTask(taskId, state, remarks ?? "");
		}

		/// <summary>
		/// Runs the queue's due waiting tasks once each.
		/// </summary>
		/// <returns>The number of tasks run.</returns>
		internal int ProcessDueTasks(bool ignoreActivationTime)
		{
			var queueId = Settings.QueueDef?.Id;
			if (string.IsNullOrEmpty(queueId) || token.IsCancellationRequested)
				return 0;
			var now = DateTime.UtcNow;
			var due = Vault.ApplicationTaskOperations.GetTasksInQueue(queueId).Cast<ApplicationTaskInfo>()
				.Where(t => t.State == MFTaskState.MFTaskStateWaiting && (ignoreActivationTime || t.ActivationUtc <= now))
				.ToList();
			int ran = 0;
			foreach (var info in due)
			{
				if (!Settings.TaskHandlers.TryGetValue(info.TaskType, out var handler))
					continue;
				var job = new TaskProcessorJob(Vault, info.ToApplicationTask(), token);
				UpdateTaskAsAssignedToProcessor(job, false);
				ran++;
				try
				{
					handler(job);
					job.RaiseCompleted();
				}
				catch (OperationCanceledException)
				{
					job.Cancel();
				}
				catch (Exception ex)
				{
					job.FailureException = ex;
					job.RaiseFailed(ex);
				}
				finally
				{
					// A handler that left its task in progress has finished with it.
					var after = TaskHelper.GetTask(Vault, job.AppTaskId);
					if (after != null && after.State == MFTaskState.MFTaskStateInProgress)
						SetState(Vault, job.AppTaskId, job.FailureException == null ? MFTaskState.MFTaskStateCompleted : MFTaskState.MFTaskStateFailed, job.FailureException?.Message ?? "");
				}
			}
			return ran;
		}
	}

	/// <summary>
	/// Handles the tasks of one queue one at a time.
	/// </summary>
	public class SequentialTaskProcessor : TaskProcessorBase<AppTaskProcessorSettings>
	{
		public SequentialTaskProcessor(AppTaskProcessorSettings settings, CancellationToken token)
			: base(settings, token)
		{
			settings.TaskQueueManager?.Register(this);
		}

		/// <summary>
		/// Stops handling the queue.
		/// </summary>
		public void Unregister()
		{
			Settings.TaskQueueManager?.Unregister(this);
		}
	}
}
