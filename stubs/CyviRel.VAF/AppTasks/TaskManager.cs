// Stand-in for the application framework (CyviRel.VAF): the TaskManager. It knows the application's task queues and
// processors (from [TaskQueue], [TaskProcessor] and [BroadcastProcessor] on the application and its modules), keeps
// the tasks in the vault's application task queues, and runs them when asked (RunTaskQueues).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CyviRel.VAF.Common;
using CyviRel.VAF.Common.ApplicationTaskQueue;
using CyviRelAPI;
using Newtonsoft.Json;

namespace CyviRel.VAF.AppTasks
{
	/// <summary>
	/// Runs background tasks and broadcasts.
	/// </summary>
	public class TaskManager
	{
		private readonly Dictionary<string, TaskQueueProcessor> queues = new Dictionary<string, TaskQueueProcessor>(StringComparer.Ordinal);
		private readonly List<BroadcastSubscription> subscriptions = new List<BroadcastSubscription>();
		private readonly List<SentBroadcast> broadcasts = new List<SentBroadcast>();
		private readonly HashSet<string> cancellationRequests = new HashSet<string>(StringComparer.Ordinal);
		private readonly Dictionary<string, int> retries = new Dictionary<string, int>(StringComparer.Ordinal);
		private readonly Dictionary<string, int> requeues = new Dictionary<string, int>(StringComparer.Ordinal);
		private long broadcastCounter;

		/// <param name="vault">The vault the tasks run in (the application's permanent vault).</param>
		/// <param name="serverGuid">The ID of this server instance (for broadcasts).</param>
		/// <param name="taskQueueManager">The queue manager of the sequential processors, run together with these queues.</param>
		public TaskManager(Vault vault, string serverGuid, TaskQueueManager taskQueueManager = null)
		{
			Vault = vault ?? throw new ArgumentNullException(nameof(vault));
			ServerGuid = serverGuid ?? Guid.NewGuid().ToString("B");
			TaskQueueManager = taskQueueManager;
		}

		/// <summary>
		/// The vault the tasks run in.
		/// </summary>
		public Vault Vault { get; }

		public string ServerGuid { get; }

		public TaskQueueManager TaskQueueManager { get; }

		/// <summary>
		/// At most this many tasks run at the same time; 0 pauses task processing.
		/// </summary>
		public int MaxConcurrency { get; set; } = 10;

		public TimeSpan ProcessingInterval { get; set; } = TimeSpan.FromSeconds(10);

		public bool IsShuttingDown { get; private set; }

		private readonly System.Threading.CancellationTokenSource abort = new System.Threading.CancellationTokenSource();

		internal System.Threading.CancellationToken AbortToken => abort.Token;

		#region registration

		/// <summary>
		/// Declares a queue.
		/// </summary>
		public ITaskQueueProcessor RegisterQueue(string queueId, MFTaskQueueProcessingBehavior behavior)
		{
			var queue = (TaskQueueProcessor)GetQueue(queueId);
			var settings = queue.GetSettings();
			settings.Behavior = behavior;
			if (behavior == MFTaskQueueProcessingBehavior.MFProcessingBehaviorSequential)
				settings.MaxConcurrency = 1;
			queue.UpdateSettings(settings);
			return queue;
		}

		/// <summary>
		/// Registers the [TaskQueue] fields, [TaskProcessor] and [BroadcastProcessor] methods of an object (the
		/// application or a module).
		/// </summary>
		/// <param name="methods">The methods to consider (default: every instance method of the object's type).</param>
		public void Register(object target, IEnumerable<MethodInfo> taskProcessorMethods = null, IEnumerable<MethodInfo> broadcastProcessorMethods = null)
		{
			const BindingFlags all = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
			var type = target.GetType();
			foreach (var field in type.GetFields(all))
			{
				var attribute = field.GetCustomAttribute<TaskQueueAttribute>(true);
				if (attribute == null || field.FieldType != typeof(string))
					continue;
				var queueId = (string)field.GetValue(field.IsStatic ? null : target);
				if (!string.IsNullOrEmpty(queueId))
					RegisterQueue(queueId, attribute.Behavior);
			}

			var instanceMethods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			foreach (var method in taskProcessorMethods ?? instanceMethods.Where(m => m.IsDefined(typeof(TaskProcessorAttribute), true)))
			{
				foreach (var attribute in method.GetCustomAttributes<TaskProcessorAttribute>(true))
				{
					var queue = (TaskQueueProcessor)GetQueue(attribute.QueueId);
					queue.Add(new TaskProcessor(attribute.QueueId, attribute.TaskType, target, method, attribute));
				}
			}

			foreach (var method in broadcastProcessorMethods ?? instanceMethods.Where(m => m.IsDefined(typeof(BroadcastProcessorAttribute), true)))
			{
				foreach (var attribute in method.GetCustomAttributes<BroadcastProcessorAttribute>(true))
				{
					lock (subscriptions)
					{
						subscriptions.Add(new BroadcastSubscription
						{
							Type = attribute.BroadcastType,
							Target = target,
							Method = method,
							FilterMode = attribute.FilterMode,
							Cursor = broadcastCounter,
						});
					}
				}
			}
		}

		/// <summary>
		/// Forgets the processors of an object (a stopped module).
		/// </summary>
		public void Unregister(object target)
		{
			lock (queues)
			{
				foreach (var queue in queues.Values)
					foreach (var processor in queue.GetTaskProcessors().Where(p => ReferenceEquals(p.Target, target)).ToList())
						queue.Remove(processor.Type);
			}
			lock (subscriptions)
				subscriptions.RemoveAll(s => ReferenceEquals(s.Target, target));
		}

		public ITaskQueueProcessor GetQueue(string queueId)
		{
			lock (queues)
			{
				if (!queues.TryGetValue(queueId, out var queue))
				{
					queue = new TaskQueueProcessor(queueId);
					queues.Add(queueId, queue);
				}
				return queue;
			}
		}

		public IEnumerable<ITaskQueueProcessor> GetQueues()
		{
			lock (queues)
				return queues.Values.Where(q => !q.Detached).Cast<ITaskQueueProcessor>().ToList();
		}

		#endregion

		#region tasks

		/// <summary>
		/// Adds a task.
		/// </summary>
		/// <returns>The task's ID.</returns>
		public string AddTask(Vault vault, string queueId, string taskType, TaskDirective task = null, DateTime? initialExecutionTimeUtc = null)
		{
			GetQueue(queueId);
			var data = (task ?? new TaskDirective()).ToBytes();
			var activation = initialExecutionTimeUtc ?? DateTime.UtcNow;
			if (activation.Kind == DateTimeKind.Local)
				activation = activation.ToUniversalTime();
			return vault.ApplicationTaskOperations.AddScheduledTask(queueId, MFApplicationTaskState.MFTaskStateWaiting, taskType, data, activation);
		}

		/// <summary>
		/// Cancels waiting tasks.
		/// </summary>
		/// <returns>The IDs of the tasks that were cancelled.</returns>
		public List<string> CancelWaitingTasks(Vault vault, IEnumerable<string> taskIds, TaskProcessingJobStatus status = null)
		{
			var cancelled = new List<string>();
			var ids = (taskIds ?? Enumerable.Empty<string>()).Where(id => !string.IsNullOrEmpty(id)).ToList();
			if (ids.Count == 0)
				return cancelled;
			foreach (var info in TaskHelper.GetTasks(vault, ids))
			{
				if (info.State != MFTaskState.MFTaskStateWaiting)
					continue;
				vault.ApplicationTaskOperations.UpdateTask(info.TaskID, MFTaskState.MFTaskStateCanceled, status?.Details ?? "Cancelled.");
				cancelled.Add(info.TaskID);
			}
			return cancelled;
		}

		/// <summary>
		/// Asks a running task to stop (a waiting one is cancelled at once).
		/// </summary>
		public void CancelActiveTask(Vault vault, string taskId, string reason = null)
		{
			var info = TaskHelper.GetTask(vault, taskId);
			if (info == null)
				return;
			if (info.State == MFTaskState.MFTaskStateWaiting)
			{
				vault.ApplicationTaskOperations.UpdateTask(taskId, MFTaskState.MFTaskStateCanceled, reason ?? "Cancelled.");
				return;
			}
			lock (cancellationRequests)
				cancellationRequests.Add(taskId);
		}

		internal bool IsCancellationRequested(string taskId)
		{
			lock (cancellationRequests)
				return cancellationRequests.Contains(taskId);
		}

		internal void RecordProgress(Vault vault, string taskId, TaskProcessingJobStatus status)
		{
			vault.ApplicationTaskOperations.UpdateTask(taskId, MFTaskState.MFTaskStateInProgress, status.Details ?? "", JsonConvert.SerializeObject(status), null);
		}

		#endregion

		#region broadcasts

		/// <summary>
		/// Sends a broadcast to every broadcast processor of the type (delivered when the queues run).
		/// </summary>
		public void SendBroadcast(Vault vault, string broadcastType, BroadcastDirective directive = null)
		{
			directive = directive ?? new BroadcastDirective();
			if (directive.SentAt == default(DateTime))
				directive.SentAt = DateTime.UtcNow;
			if (string.IsNullOrEmpty(directive.GeneratedFromGuid))
				directive.GeneratedFromGuid = ServerGuid;
			lock (broadcasts)
			{
				broadcastCounter++;
				broadcasts.Add(new SentBroadcast
				{
					Number = broadcastCounter,
					Id = broadcastCounter.ToString(System.Globalization.CultureInfo.InvariantCulture),
					Type = broadcastType,
					Json = JsonConvert.SerializeObject(directive, directive.GetType(), new JsonSerializerSettings()),
				});
			}
		}

		/// <summary>
		/// Delivers the broadcasts sent since each processor's last run.
		/// </summary>
		/// <returns>The number of processor calls.</returns>
		public int ProcessBroadcasts()
		{
			List<BroadcastSubscription> current;
			lock (subscriptions)
				current = subscriptions.ToList();
			int calls = 0;
			foreach (var subscription in current)
			{
				List<SentBroadcast> pending;
				lock (broadcasts)
					pending = broadcasts.Where(b => b.Number > subscription.Cursor && b.Type == subscription.Type).ToList();
				if (pending.Count == 0)
					continue;
				subscription.Cursor = pending.Max(b => b.Number);
				var parameter = subscription.Method.GetParameters().FirstOrDefault();
				var directiveType = parameter != null && parameter.ParameterType.IsGenericType ? parameter.ParameterType.GetGenericArguments()[0] : typeof(BroadcastDirective);
				var messageType = typeof(BroadcastMessage<>).MakeGenericType(directiveType);
				var messages = Array.CreateInstance(messageType, pending.Count);
				for (int i = 0; i < pending.Count; i++)
				{
					var directive = JsonConvert.DeserializeObject(pending[i].Json, directiveType);
					messages.SetValue(Activator.CreateInstance(messageType, pending[i].Id, pending[i].Type, directive), i);
				}
				var jobType = typeof(BroadcastProcessingJob<>).MakeGenericType(directiveType);
				var job = Activator.CreateInstance(jobType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { Vault, messages }, null);
				try
				{
					subscription.Method.Invoke(subscription.Target, new[] { job });
				}
				catch (TargetInvocationException ex)
				{
					SysUtils.ReportErrorToEventLog("Broadcast processor " + subscription.Method.Name + " failed.", ex.InnerException ?? ex);
				}
				calls++;
			}
			return calls;
		}

		#endregion

		#region running

		/// <summary>
		/// Runs the due waiting tasks (of one queue when given, of all queues otherwise) and the broadcasts, in rounds
		/// until a round runs nothing: tasks added or requeued by a task run in a later round. Also runs the queues of
		/// the sequential processors (TaskQueueManager). Used by tests and tries to let the queues run; paused
		/// processing (MaxConcurrency 0 or polling disabled) runs nothing unless forced.
		/// </summary>
		/// <param name="ignoreActivationTime">Also run tasks whose activation time is still ahead.</param>
		/// <param name="maxRounds">Stops after this many rounds (a task that requeues itself for ever would not end).</param>
		/// <returns>The number of tasks run.</returns>
		public int RunTaskQueues(string queueId = null, bool ignoreActivationTime = false, bool force = false, int maxRounds = 20)
		{
			if (!force && (MaxConcurrency == 0 || IsShuttingDown || (TaskQueueManager != null && !TaskQueueManager.TaskPollingEnabled)))
				return 0;
			int total = 0;
			for (int round = 0; round < maxRounds; round++)
			{
				int ran = ProcessBroadcasts() > 0 ? 0 : 0;
				List<TaskQueueProcessor> current;
				lock (queues)
					current = queues.Values.Where(q => !q.Detached && (queueId == null || q.Id == queueId)).ToList();
				foreach (var queue in current)
					ran += RunQueueOnce(queue, ignoreActivationTime);
				if (TaskQueueManager != null)
					ran += TaskQueueManager.ProcessQueues(queueId, ignoreActivationTime, force, 1);
				total += ran;
				if (ran == 0 && !HasPendingBroadcasts())
					break;
			}
			return total;
		}

		private bool HasPendingBroadcasts()
		{
			lock (subscriptions)
				lock (broadcasts)
					return subscriptions.Any(s => broadcasts.Any(b => b.Number > s.Cursor && b.Type == s.Type));
		}

		private int RunQueueOnce(TaskQueueProcessor queue, bool ignoreActivationTime)
		{
			var now = DateTime.UtcNow;
			var due = Vault.ApplicationTaskOperations.GetTasksInQueue(queue.Id).Cast<ApplicationTaskInfo>()
				.Where(t => t.State == MFTaskState.MFTaskStateWaiting && (ignoreActivationTime || t.ActivationUtc <= now))
				.ToList();
			int ran = 0;
			foreach (var info in due)
			{
				var processor = queue.GetTaskProcessor(info.TaskType);
				if (processor == null)
					continue;
				RunTask(processor, info);
				ran++;
			}
			return ran;
		}

		/// <summary>
		/// Runs one task with its processor and records the outcome on the task.
		/// </summary>
		private void RunTask(TaskProcessor processor, ApplicationTaskInfo info)
		{
			var settings = processor.GetSettings();
			Vault.ApplicationTaskOperations.UpdateTask(info.TaskID, MFTaskState.MFTaskStateInProgress, "");
			var taskInfo = new TaskInfo(info);
			TaskDirective directive;
			try
			{
				directive = TaskDirective.Parse(info.TaskData, processor.DirectiveType);
			}
			catch (Exception ex)
			{
				Vault.ApplicationTaskOperations.UpdateTask(info.TaskID, MFTaskState.MFTaskStateFailed, "The task's data could not be read: " + ex.Message);
				return;
			}

			Exception failure = null;
			Exception processorFailure = null;
			var jobType = typeof(TaskProcessingJob<>).MakeGenericType(processor.DirectiveType);
			object job = null;
			try
			{
				Action run = () =>
				{
					job = Activator.CreateInstance(jobType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { this, Vault, taskInfo, directive }, null);
					try
					{
						processor.Method.Invoke(processor.Target, new[] { job });
					}
					catch (TargetInvocationException ex) when (ex.InnerException != null)
					{
						processorFailure = ex.InnerException;
						System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
					}
					finally
					{
						jobType.GetMethod("RaiseCompleted", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(job, null);
					}
				};
				if (settings.TransactionMode == TransactionMode.Full)
					Vault.RunInTransaction(run);
				else
					run();
			}
			catch (Exception ex)
			{
				failure = ex;
			}

			if (processorFailure != null)
			{
				// The failure handlers run once the task's own work has been undone, in a transaction of their own, so what
				// they record about the failure is kept.
				try
				{
					Vault.RunInNewTransaction(() => jobType.GetMethod("RaiseFailed", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(job, new object[] { processorFailure }));
				}
				catch (TargetInvocationException ex) when (ex.InnerException != null)
				{
					failure = ex.InnerException;
				}
			}

			lock (cancellationRequests)
				cancellationRequests.Remove(info.TaskID);
			var current = TaskHelper.GetTask(Vault, info.TaskID);
			if (current != null && current.State != MFTaskState.MFTaskStateInProgress)
				return;   // The processor decided the task's state itself.

			if (failure == null)
			{
				Vault.ApplicationTaskOperations.UpdateTask(info.TaskID, MFTaskState.MFTaskStateCompleted, "");
				return;
			}

			var result = failure is AppTaskException appTaskException ? appTaskException.Result : TaskProcessingJobResult.Retry;
			string remarks = failure.Message;
			switch (result)
			{
				case TaskProcessingJobResult.Success:
					Vault.ApplicationTaskOperations.UpdateTask(info.TaskID, MFTaskState.MFTaskStateCompleted, remarks);
					break;
				case TaskProcessingJobResult.Cancel:
				case TaskProcessingJobResult.TaskCanceled:
					Vault.ApplicationTaskOperations.UpdateTask(info.TaskID, MFTaskState.MFTaskStateCanceled, remarks);
					break;
				case TaskProcessingJobResult.Requeue:
					if (Count(requeues, info.TaskID) <= settings.MaxRequeues || settings.MaxRequeues < 0)
						Vault.ApplicationTaskOperations.UpdateTask(info.TaskID, MFTaskState.MFTaskStateWaiting, remarks, null, DateTime.UtcNow + settings.RequeueDelay);
					else
						Vault.ApplicationTaskOperations.UpdateTask(info.TaskID, MFTaskState.MFTaskStateFailed, "Requeued too often: " + remarks);
					break;
				case TaskProcessingJobResult.Retry:
				case TaskProcessingJobResult.Fail:
					if (Count(retries, info.TaskID) <= settings.MaxRetries || settings.MaxRetries < 0)
						Vault.ApplicationTaskOperations.UpdateTask(info.TaskID, MFTaskState.MFTaskStateWaiting, remarks, null, DateTime.UtcNow);
					else
						Vault.ApplicationTaskOperations.UpdateTask(info.TaskID, MFTaskState.MFTaskStateFailed, remarks);
					break;
				default:
					Vault.ApplicationTaskOperations.UpdateTask(info.TaskID, MFTaskState.MFTaskStateFailed, remarks);
					break;
			}
			if (!(failure is AppTaskException))
				SysUtils.ReportErrorToEventLog("Task " + info.TaskID + " (" + info.QueueID + "/" + info.TaskType + ") failed.", failure);
		}

		private static int Count(Dictionary<string, int> counters, string taskId)
		{
			lock (counters)
			{
				counters.TryGetValue(taskId, out int n);
				counters[taskId] = ++n;
				return n;
			}
		}

		#endregion

		#region shutdown

		/// <summary>
		/// Stops processing (running tasks see IsJobAbortRequested).
		/// </summary>
		public Task ShutdownAsync()
		{
			IsShuttingDown = true;
			abort.Cancel();
			return Task.FromResult(true);
		}

		/// <summary>
		/// Stops processing a queue (its tasks stay in the vault).
		/// </summary>
		public Task DetachQueueAsync(string queueId)
		{
			lock (queues)
			{
				if (queues.TryGetValue(queueId, out var queue))
					queue.Detached = true;
			}
			return Task.FromResult(true);
		}

		#endregion

		private class BroadcastSubscription
		{
			public string Type;
			public object Target;
			public MethodInfo Method;
			public BroadcastFilterMode FilterMode;
			public long Cursor;
		}

		private class SentBroadcast
		{
			public long Number;
			public string Id;
			public string Type;
			public string Json;
		}
	}
}
