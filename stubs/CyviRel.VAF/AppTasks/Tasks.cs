// Stand-in for the application framework (CyviRel.VAF): background tasks. Tasks live in the vault's application task
// queues (vault.ApplicationTaskOperations); the TaskManager runs each waiting task with the [TaskProcessor] method
// that declares its queue and type, and delivers broadcasts to the [BroadcastProcessor] methods.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using CyviRel.VAF.Common;
using CyviRelAPI;
using Newtonsoft.Json.Linq;

namespace CyviRel.VAF.AppTasks
{
	/// <summary>
	/// The outcome a task processor can ask for by throwing <see cref="AppTaskException"/>.
	/// </summary>
	public enum TaskProcessingJobResult
	{
		None = 0,
		Success = 1,
		Complete = Success,
		Fail = 2,
		Fatal = 3,
		Retry = 4,
		Requeue = 5,
		Cancel = 6,
		TaskCanceled = 7,
		Abort = 8,
		TimeoutOccurred = 9,
	}

	/// <summary>
	/// What <see cref="ITaskProcessingJob{TDirective}.Update"/> throws on.
	/// </summary>
	[Flags]
	public enum JobThrowOnUpdateFlags
	{
		None = 0,
		/// <summary>Throw when the job is to be aborted (shutdown).</summary>
		Abort = 1,
		/// <summary>Throw when the task is to be cancelled.</summary>
		Cancel = 2,
		All = Abort | Cancel,
	}

	/// <summary>
	/// Thrown by a task processor to end its task in a given way.
	/// </summary>
	public class AppTaskException : Exception
	{
		public AppTaskException(TaskProcessingJobResult result, string message)
			: base(message)
		{
			Result = result;
		}

		public AppTaskException(TaskProcessingJobResult result, Exception innerException)
			: base(innerException?.Message, innerException)
		{
			Result = result;
		}

		public AppTaskException(TaskProcessingJobResult result, string message, Exception innerException)
			: base(message, innerException)
		{
			Result = result;
		}

		public TaskProcessingJobResult Result { get; }

		/// <summary>
		/// Same as <see cref="Result"/>.
		/// </summary>
		public TaskProcessingJobResult Behavior => Result;
	}

	/// <summary>
	/// Status details recorded on a task.
	/// </summary>
	public class TaskProcessingJobStatus
	{
		public string Details { get; set; }
		public int? PercentComplete { get; set; }
		public string ServerGuid { get; set; }
		public string ServerName { get; set; }
		public JObject Data { get; set; }
		/// <summary>
		/// When a processor took the task (UTC).
		/// </summary>
		public DateTime? ReservedAt { get; set; }

		public override string ToString()
		{
			return Details ?? "";
		}
	}

	/// <summary>
	/// A task's record as the vault keeps it.
	/// </summary>
	public interface IApplicationTaskInfo
	{
		string TaskID { get; }
		string QueueID { get; }
		string TaskType { get; }
		MFTaskState State { get; }
		byte[] TaskData { get; }
		string Progress { get; }
		string Remarks { get; }
		Timestamp ActivationTimestamp { get; }
		Timestamp LatestActivityTimestamp { get; }
	}

	/// <summary>
	/// A task.
	/// </summary>
	public class TaskInfo : IApplicationTaskInfo
	{
		public TaskInfo(ApplicationTaskInfo info)
		{
			Info = info ?? throw new ArgumentNullException(nameof(info));
		}

		/// <summary>
		/// The vault's record.
		/// </summary>
		public ApplicationTaskInfo Info { get; }

		public string TaskID => Info.TaskID;
		public string TaskId => Info.TaskID;
		public string QueueID => Info.QueueID;
		public string TaskType => Info.TaskType;
		public MFTaskState State => Info.State;
		public byte[] TaskData => Info.TaskData;
		public string Progress => Info.Progress;
		public string Remarks => Info.Remarks;
		public Timestamp ActivationTimestamp => Info.ActivationTimestamp;
		public Timestamp LatestActivityTimestamp => Info.LatestActivityTimestamp;
		/// <summary>
		/// When the task is (was) due (UTC).
		/// </summary>
		public DateTime ActivationTime => Info.ActivationUtc;
		public DateTime LatestActivity => Info.LatestActivityUtc;

		/// <summary>
		/// The status recorded in the task's progress (JSON), or null.
		/// </summary>
		public TaskProcessingJobStatus Status
		{
			get
			{
				if (string.IsNullOrWhiteSpace(Progress) || !Progress.TrimStart().StartsWith("{"))
					return string.IsNullOrWhiteSpace(Progress) ? null : new TaskProcessingJobStatus { Details = Progress };
				try
				{
					return JObject.Parse(Progress).ToObject<TaskProcessingJobStatus>();
				}
				catch (Exception)
				{
					return new TaskProcessingJobStatus { Details = Progress };
				}
			}
		}
	}

	/// <summary>
	/// A task with its directive.
	/// </summary>
	public class TaskInfo<TDirective> : TaskInfo where TDirective : TaskDirective
	{
		public TaskInfo(ApplicationTaskInfo info)
			: base(info)
		{
			try
			{
				Directive = (TDirective)TaskDirective.Parse(info.TaskData, typeof(TDirective));
			}
			catch (Exception)
			{
				Directive = null;
			}
		}

		public TDirective Directive { get; }
	}

	/// <summary>
	/// The job of running one task.
	/// </summary>
	public interface ITaskProcessingJob<out TDirective> where TDirective : TaskDirective
	{
		/// <summary>
		/// The vault to work in (inside the task's transaction with TransactionMode.Full).
		/// </summary>
		Vault Vault { get; }

		TDirective Directive { get; }

		TaskInfo TaskInfo { get; }

		JobThrowOnUpdateFlags ThrowOnUpdateBehavior { get; set; }

		bool IsTaskCancellationRequested { get; }

		bool IsJobAbortRequested { get; }

		/// <summary>
		/// Records progress on the task.
		/// </summary>
		void Update(int? progress = null, string message = null, JObject data = null);

		/// <summary>
		/// Records data on the task.
		/// </summary>
		void Update(JObject userData);

		/// <summary>
		/// Runs work in a vault transaction of its own (for TransactionMode.Hybrid processors).
		/// </summary>
		void Commit(Action<Vault> work);

		/// <summary>
		/// Raised when progress is recorded.
		/// </summary>
		event EventHandler SaveTriggered;

		/// <summary>
		/// Raised when the processor has finished with the task.
		/// </summary>
		event EventHandler Completed;

		/// <summary>
		/// Raised when the processor failed (the exception is in the arguments).
		/// </summary>
		event EventHandler<TaskProcessingJobEventArgs> Failed;

		/// <summary>
		/// Cancelled when the task processing shuts down.
		/// </summary>
		System.Threading.CancellationToken AbortJobToken { get; }

		void ThrowIfTaskCancellationRequested();

		void ThrowIfJobAbortRequested();

		/// <summary>
		/// The status last recorded by <see cref="Update"/> (null if none).
		/// </summary>
		TaskProcessingJobStatus GetStatus();
	}

	/// <summary>
	/// The outcome of a task, handed to listeners.
	/// </summary>
	public class TaskProcessingJobEventArgs : EventArgs
	{
		public TaskProcessingJobResult Result { get; set; }

		public TaskProcessingJobStatus Status { get; set; }

		public TaskInfo TaskInfo { get; set; }

		public Exception Exception { get; set; }
	}

	/// <summary>
	/// A broadcast message.
	/// </summary>
	public class BroadcastMessage<TDirective> where TDirective : BroadcastDirective
	{
		public BroadcastMessage(string id, string broadcastType, TDirective directive)
		{
			Id = id;
			BroadcastType = broadcastType;
			Directive = directive;
		}

		public string Id { get; }

		public string BroadcastType { get; }

		public TDirective Directive { get; }
	}

	/// <summary>
	/// The job of processing the broadcasts of a type that arrived since the last run.
	/// </summary>
	public interface IBroadcastProcessingJob<TDirective> where TDirective : BroadcastDirective
	{
		Vault Vault { get; }

		IEnumerable<BroadcastMessage<TDirective>> Messages { get; }
	}

	internal class BroadcastProcessingJob<TDirective> : IBroadcastProcessingJob<TDirective> where TDirective : BroadcastDirective
	{
		public BroadcastProcessingJob(Vault vault, IEnumerable<BroadcastMessage<TDirective>> messages)
		{
			Vault = vault;
			Messages = messages.ToList();
		}

		public Vault Vault { get; }

		public IEnumerable<BroadcastMessage<TDirective>> Messages { get; }
	}

	/// <summary>
	/// Runs one task.
	/// </summary>
	internal class TaskProcessingJob<TDirective> : ITaskProcessingJob<TDirective> where TDirective : TaskDirective
	{
		private readonly TaskManager manager;

		public TaskProcessingJob(TaskManager manager, Vault vault, TaskInfo taskInfo, TDirective directive)
		{
			this.manager = manager;
			Vault = vault;
			TaskInfo = taskInfo;
			Directive = directive;
		}

		public Vault Vault { get; }

		public TDirective Directive { get; }

		public TaskInfo TaskInfo { get; }

		public JobThrowOnUpdateFlags ThrowOnUpdateBehavior { get; set; } = JobThrowOnUpdateFlags.None;

		public bool IsTaskCancellationRequested => manager.IsCancellationRequested(TaskInfo.TaskID);

		public bool IsJobAbortRequested => manager.IsShuttingDown;

		public event EventHandler SaveTriggered;

		public event EventHandler Completed;

		public event EventHandler<TaskProcessingJobEventArgs> Failed;

		public System.Threading.CancellationToken AbortJobToken => manager.AbortToken;

		internal void RaiseFailed(Exception exception)
		{
			Failed?.Invoke(this, new TaskProcessingJobEventArgs
			{
				Result = exception is AppTaskException a ? a.Result : TaskProcessingJobResult.Fail,
				Status = lastStatus,
				TaskInfo = TaskInfo,
				Exception = exception,
			});
		}

		public void Update(int? progress = null, string message = null, JObject data = null)
		{
			if ((ThrowOnUpdateBehavior & JobThrowOnUpdateFlags.Abort) != 0)
				ThrowIfJobAbortRequested();
			if ((ThrowOnUpdateBehavior & JobThrowOnUpdateFlags.Cancel) != 0)
				ThrowIfTaskCancellationRequested();
			var status = new TaskProcessingJobStatus { PercentComplete = progress, Details = message, Data = data, ServerGuid = manager.ServerGuid, ReservedAt = reservedAt };
			lastStatus = status;
			manager.RecordProgress(Vault, TaskInfo.TaskID, status);
			SaveTriggered?.Invoke(this, EventArgs.Empty);
		}

		private readonly DateTime reservedAt = DateTime.UtcNow;

		public void Update(JObject userData)
		{
			Update(null, null, userData);
		}

		public void Commit(Action<Vault> work)
		{
			Vault.RunInTransaction(() => work(Vault));
		}

		internal void RaiseCompleted()
		{
			Completed?.Invoke(this, EventArgs.Empty);
		}

		private TaskProcessingJobStatus lastStatus;

		public TaskProcessingJobStatus GetStatus()
		{
			return lastStatus;
		}

		public void ThrowIfTaskCancellationRequested()
		{
			if (IsTaskCancellationRequested)
				throw new AppTaskException(TaskProcessingJobResult.TaskCanceled, "The task was cancelled.");
		}

		public void ThrowIfJobAbortRequested()
		{
			if (IsJobAbortRequested)
				throw new AppTaskException(TaskProcessingJobResult.Abort, "The task processing is shutting down.");
		}
	}

	/// <summary>
	/// Settings of a queue.
	/// </summary>
	public class TaskQueueSettings
	{
		public int MaxConcurrency { get; set; } = 5;
		public TimeSpan TaskPollInterval { get; set; } = TimeSpan.FromSeconds(10);
		public TimeSpan BroadcastPollInterval { get; set; } = TimeSpan.FromSeconds(10);
		public MFTaskQueueProcessingBehavior Behavior { get; set; } = MFTaskQueueProcessingBehavior.MFProcessingBehaviorConcurrent;

		public TaskQueueSettings Clone()
		{
			return (TaskQueueSettings)MemberwiseClone();
		}
	}

	/// <summary>
	/// Settings of a task processor.
	/// </summary>
	public class TaskProcessorSettings
	{
		public int MaxRetries { get; set; }
		public int MaxRequeues { get; set; }
		public TimeSpan ProgressUpdateInterval { get; set; } = TimeSpan.FromSeconds(10);
		public TimeSpan RequeueDelay { get; set; } = TimeSpan.Zero;
		public int RestoreToWaitingTimeoutInMinutes { get; set; } = 2;
		public TransactionMode TransactionMode { get; set; }

		public TaskProcessorSettings Clone()
		{
			return (TaskProcessorSettings)MemberwiseClone();
		}
	}

	/// <summary>
	/// The processor of one task type: a method of the application or a module.
	/// </summary>
	public class TaskProcessor
	{
		private TaskProcessorSettings settings;

		internal TaskProcessor(string queueId, string type, object target, MethodInfo method, TaskProcessorAttribute attribute)
		{
			QueueId = queueId;
			Type = type;
			Target = target;
			Method = method;
			settings = new TaskProcessorSettings
			{
				MaxRetries = attribute?.MaxRetries ?? 2,
				MaxRequeues = attribute?.MaxRequeues ?? 10,
				TransactionMode = attribute?.TransactionMode ?? TransactionMode.Unsafe,
			};
			var parameters = method?.GetParameters();
			if (parameters != null && parameters.Length == 1 && parameters[0].ParameterType.IsGenericType)
				DirectiveType = parameters[0].ParameterType.GetGenericArguments()[0];
			else
				DirectiveType = typeof(TaskDirective);
		}

		public string QueueId { get; }

		/// <summary>
		/// The task type.
		/// </summary>
		public string Type { get; }

		internal object Target { get; }

		internal MethodInfo Method { get; }

		internal Type DirectiveType { get; }

		public TaskProcessorSettings GetSettings()
		{
			return settings.Clone();
		}

		public void UpdateSettings(TaskProcessorSettings newSettings)
		{
			settings = newSettings.Clone();
		}
	}

	/// <summary>
	/// A queue and its processors.
	/// </summary>
	public interface ITaskQueueProcessor
	{
		string Id { get; }

		TaskQueueSettings GetSettings();

		void UpdateSettings(TaskQueueSettings settings);

		IEnumerable<TaskProcessor> GetTaskProcessors();

		TaskProcessor GetTaskProcessor(string taskType);
	}

	internal class TaskQueueProcessor : ITaskQueueProcessor
	{
		private readonly Dictionary<string, TaskProcessor> processors = new Dictionary<string, TaskProcessor>(StringComparer.OrdinalIgnoreCase);
		private TaskQueueSettings settings = new TaskQueueSettings();

		public TaskQueueProcessor(string id)
		{
			Id = id;
		}

		public string Id { get; }

		public bool Detached { get; set; }

		/// <summary>
		/// The queue's own settings object: a change to it takes effect without UpdateSettings.
		/// </summary>
		public TaskQueueSettings GetSettings()
		{
			return settings;
		}

		public void UpdateSettings(TaskQueueSettings newSettings)
		{
			settings = newSettings.Clone();
		}

		public IEnumerable<TaskProcessor> GetTaskProcessors()
		{
			lock (processors)
				return processors.Values.ToList();
		}

		public TaskProcessor GetTaskProcessor(string taskType)
		{
			lock (processors)
				return processors.TryGetValue(taskType, out var p) ? p : null;
		}

		public void Add(TaskProcessor processor)
		{
			lock (processors)
				processors[processor.Type] = processor;
		}

		public void Remove(string taskType)
		{
			lock (processors)
				processors.Remove(taskType);
		}
	}

	/// <summary>
	/// Finds tasks.
	/// </summary>
	public class TaskQuery
	{
		private readonly List<string> queues = new List<string>();
		private readonly List<string> types = new List<string>();
		private readonly List<MFTaskState> states = new List<MFTaskState>();

		public TaskQuery Queue(string queueId)
		{
			queues.Add(queueId);
			return this;
		}

		public TaskQuery TaskType(params string[] taskTypes)
		{
			types.AddRange(taskTypes);
			return this;
		}

		public TaskQuery TaskState(params MFTaskState[] taskStates)
		{
			states.AddRange(taskStates);
			return this;
		}

		public List<TaskInfo<TDirective>> FindTasks<TDirective>(TaskManager taskManager) where TDirective : TaskDirective
		{
			return Find(taskManager.Vault).Select(i => new TaskInfo<TDirective>(i)).ToList();
		}

		public List<TaskInfo<TaskDirective>> FindTasks(TaskManager taskManager)
		{
			return FindTasks<TaskDirective>(taskManager);
		}

		internal IEnumerable<ApplicationTaskInfo> Find(Vault vault)
		{
			IEnumerable<string> queueIds = queues.Count > 0 ? queues : vault.ApplicationTaskOperations.GetTaskQueues().Cast<string>().ToList();
			foreach (var queueId in queueIds)
			{
				foreach (ApplicationTaskInfo info in vault.ApplicationTaskOperations.GetTasksInQueue(queueId))
				{
					if (types.Count > 0 && !types.Contains(info.TaskType, StringComparer.OrdinalIgnoreCase))
						continue;
					if (states.Count > 0 && !states.Contains(info.State))
						continue;
					yield return info;
				}
			}
		}
	}

	/// <summary>
	/// Task look-ups by ID.
	/// </summary>
	public static class TaskHelper
	{
		/// <summary>
		/// The IDs of the queue's tasks in the state.
		/// </summary>
		public static List<string> GetTaskIDs(Vault vault, string queueId, params MFTaskState[] states)
		{
			return vault.ApplicationTaskOperations.GetTasksInQueue(queueId).Cast<ApplicationTaskInfo>()
				.Where(t => states == null || states.Length == 0 || states.Contains(t.State)).Select(t => t.TaskID).ToList();
		}

		public static List<ApplicationTaskInfo> GetTasks(Vault vault, IEnumerable<string> taskIds)
		{
			var ids = new Strings();
			foreach (var id in taskIds)
				ids.Add(-1, id);
			return vault.ApplicationTaskOperations.GetTasks(ids).Cast<ApplicationTaskInfo>().ToList();
		}

		/// <summary>
		/// The task, or null.
		/// </summary>
		public static ApplicationTaskInfo GetTask(Vault vault, string taskId)
		{
			return GetTasks(vault, new[] { taskId }).FirstOrDefault();
		}
	}
}
