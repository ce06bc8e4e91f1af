// Stand-in for the application framework (CyviRel.VAF): the attributes that declare task queues, task processors and
// broadcast processors on the application and its modules, and the directives that tasks and broadcasts carry.
using System;
using System.Runtime.Serialization;
using System.Text;
using CyviRelAPI;
using Newtonsoft.Json;

namespace CyviRel.VAF.AppTasks
{
	/// <summary>
	/// How a task processor runs against the vault.
	/// </summary>
	public enum TransactionMode
	{
		/// <summary>
		/// No transaction: changes are kept as they are made.
		/// </summary>
		Unsafe = 0,

		/// <summary>
		/// The whole processor runs in one vault transaction (undone if it fails).
		/// </summary>
		Full = 1,

		/// <summary>
		/// The processor manages its own transactions (like Unsafe here).
		/// </summary>
		Hybrid = 2,
	}

	/// <summary>
	/// Who gets a broadcast.
	/// </summary>
	public enum BroadcastFilterMode
	{
		/// <summary>
		/// Every processor of the broadcast type.
		/// </summary>
		AllSubscribers = 0,

		/// <summary>
		/// One delivery per processor even if the processor is declared on several instances.
		/// </summary>
		SingleSubscriber = 1,
	}

	/// <summary>
	/// Marks a field holding a queue ID as the declaration of a task queue.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
	public class TaskQueueAttribute : Attribute
	{
		public MFTaskQueueProcessingBehavior Behavior { get; set; } = MFTaskQueueProcessingBehavior.MFProcessingBehaviorConcurrent;
	}

	/// <summary>
	/// Marks a method (void M(ITaskProcessingJob&lt;TDirective&gt; job)) as the processor of a task type in a queue.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class TaskProcessorAttribute : Attribute
	{
		public TaskProcessorAttribute(string queueId, string taskType)
		{
			QueueId = queueId;
			TaskType = taskType;
		}

		public string QueueId { get; }

		public string TaskType { get; }

		public TransactionMode TransactionMode { get; set; } = TransactionMode.Unsafe;

		/// <summary>
		/// How often a failed task is retried (-1: no limit).
		/// </summary>
		public int MaxRetries { get; set; } = 2;

		/// <summary>
		/// How often a task may be requeued (-1: no limit).
		/// </summary>
		public int MaxRequeues { get; set; } = 10;
	}

	/// <summary>
	/// Marks a method (void M(IBroadcastProcessingJob&lt;TDirective&gt; job)) as the processor of a broadcast type.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class BroadcastProcessorAttribute : Attribute
	{
		public BroadcastProcessorAttribute(string broadcastType)
		{
			BroadcastType = broadcastType;
		}

		public string BroadcastType { get; }

		public BroadcastFilterMode FilterMode { get; set; } = BroadcastFilterMode.AllSubscribers;
	}

	/// <summary>
	/// The data of a task.
	/// </summary>
	[DataContract]
	public class TaskDirective
	{
		/// <summary>
		/// The user on whose behalf the task (or broadcast) was made.
		/// </summary>
		[DataMember]
		public int UserId { get; set; } = -1;

		/// <summary>
		/// The directive as JSON bytes (UTF-8).
		/// </summary>
		public byte[] ToBytes()
		{
			return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, GetType(), new JsonSerializerSettings()));
		}

		public static T Parse<T>(byte[] data) where T : TaskDirective
		{
			return (T)Parse(data, typeof(T));
		}

		public static TaskDirective Parse(byte[] data, Type directiveType)
		{
			if (data == null || data.Length == 0)
				return (TaskDirective)Activator.CreateInstance(directiveType);
			string json = Encoding.UTF8.GetString(data);
			if (string.IsNullOrWhiteSpace(json))
				return (TaskDirective)Activator.CreateInstance(directiveType);
			return (TaskDirective)JsonConvert.DeserializeObject(json, directiveType);
		}
	}

	/// <summary>
	/// The data of a broadcast.
	/// </summary>
	[DataContract]
	public class BroadcastDirective : TaskDirective
	{
		/// <summary>
		/// When the broadcast was sent (UTC).
		/// </summary>
		[DataMember]
		public DateTime SentAt { get; set; }

		/// <summary>
		/// The server (instance) that sent it.
		/// </summary>
		[DataMember]
		public string GeneratedFromGuid { get; set; }

	}
}
