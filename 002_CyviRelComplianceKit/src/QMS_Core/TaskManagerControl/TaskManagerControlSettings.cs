/*
 * Mirrors task manager, queue and task processor settings as data-contract objects whose members
 * are nullable, so they can be captured, stored as JSON and applied back. At each level, Load
 * snapshots the live settings, and Apply writes only the non-null values and passes work down to
 * child entries. Children are matched by id or type, ignoring case. Entries with no match are
 * skipped without error. TaskManagerControlSettings also saves and loads itself as JSON in the
 * vault's named value storage. Because EmitDefaultValue is false, null members are left out, so a
 * stored document can hold a partial override.
 */
using CyviRel.VAF.AppTasks;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using MRE = CyviRelAPI;

namespace CyviRel.ComplianceKit.QMS_Core.TaskManagerControl
{
	[DataContract]
	public class QueueProcessorControlSettings
	{
		[DataMember(EmitDefaultValue = false)]
		public string Queue { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public int? MaxConcurrency { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public int? BroadcastPollIntervalSeconds { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public int? TaskPollIntervalSeconds { get; set; }

		/// <summary>
		/// Starts as an empty list. Deserialized JSON can still set it to null, which Apply checks
		/// for.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public List<TaskProcessorControlSettings> Tasks { get; set; } = new List<TaskProcessorControlSettings>();

		/// <summary>
		/// The int casts truncate the intervals to whole seconds, so 2.9 seconds is stored as 2.
		/// </summary>
		public static QueueProcessorControlSettings Load(ITaskQueueProcessor queue)
		{   // Load the queue settings...
            var settings = queue.GetSettings();

			// Populate data contract object structure...
			return new QueueProcessorControlSettings()
			{
				Queue = queue.Id,
				MaxConcurrency = settings.MaxConcurrency,
				BroadcastPollIntervalSeconds = (int)settings.BroadcastPollInterval.TotalSeconds,
				TaskPollIntervalSeconds = (int)settings.TaskPollInterval.TotalSeconds,
				Tasks = queue.GetTaskProcessors().Select(p => TaskProcessorControlSettings.Load(p)).ToList()
			};
		}

		public void Apply(ITaskQueueProcessor queue)
		{   // Get wrapper for configuration data values...
			var settings = queue.GetSettings();

			// Update configuration...
			settings.MaxConcurrency = MaxConcurrency ?? settings.MaxConcurrency;
			if (BroadcastPollIntervalSeconds != null)
				settings.BroadcastPollInterval = TimeSpan.FromSeconds((int)BroadcastPollIntervalSeconds);
			if (TaskPollIntervalSeconds != null)
				settings.TaskPollInterval = TimeSpan.FromSeconds((int)TaskPollIntervalSeconds);

			if (Tasks != null)
			{
				var taskProcessors = queue.GetTaskProcessors();
				foreach (var tcs in Tasks)
				{
					// Takes the first processor whose Type matches TaskType, ignoring case. An
					// entry with a null or unknown TaskType matches nothing and is skipped.
					// Duplicate entries apply in list order, so the later one wins.
					var tp = taskProcessors.FirstOrDefault(p => p.Type.Equals(tcs.TaskType, StringComparison.InvariantCultureIgnoreCase));
					if (tp != null)
						tcs.Apply(tp);
				}
			}
		}
	}

	[DataContract]
	public class TaskProcessorControlSettings
	{
		[DataMember(EmitDefaultValue = false)]
		public string TaskType { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public int? MaxRetries { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public int? MaxRequeues { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public int? ProgressUpdateIntervalSeconds { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public int? RequeueDelaySeconds { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public int? RestoreToWaitingTimeoutInMinutes { get; set; }

		public static TaskProcessorControlSettings Load(TaskProcessor taskProcessor)
		{   // Load current settings...
			// Same whole-second truncation as the queue Load applies to both interval members.
			var settings = taskProcessor.GetSettings();

			// Populate data contract object structure...
			return new TaskProcessorControlSettings()
			{
				TaskType = taskProcessor.Type,
				MaxRetries = settings.MaxRetries,
				MaxRequeues = settings.MaxRequeues,
				ProgressUpdateIntervalSeconds = (int)settings.ProgressUpdateInterval.TotalSeconds,
				RequeueDelaySeconds = (int)settings.RequeueDelay.TotalSeconds,
				RestoreToWaitingTimeoutInMinutes = settings.RestoreToWaitingTimeoutInMinutes
			};
		}

		public void Apply(TaskProcessor taskProcessor)
		{   // Use data contract object structure to apply settings to the task processor...
			var settings = taskProcessor.GetSettings();
			// Only null falls back to the current value, so an explicit zero disables retries.
			settings.MaxRetries = MaxRetries ?? settings.MaxRetries;
			settings.MaxRequeues = MaxRequeues ?? settings.MaxRequeues;
			settings.RestoreToWaitingTimeoutInMinutes = RestoreToWaitingTimeoutInMinutes ?? settings.RestoreToWaitingTimeoutInMinutes;
			if (ProgressUpdateIntervalSeconds != null)
				settings.ProgressUpdateInterval = TimeSpan.FromSeconds((int)ProgressUpdateIntervalSeconds);
			if (RequeueDelaySeconds != null)
				settings.RequeueDelay = TimeSpan.FromSeconds((int)RequeueDelaySeconds);

			// And apply all the settings back to vault...
			taskProcessor.UpdateSettings(settings);
		}
	}

	[DataContract]
	public class TaskManagerControlSettings
	{	// Where this information is stored in the vault's named value storage...
		/// <summary>
		/// The type, namespace and key together locate the saved JSON for LoadCustom and Save.
		/// </summary>
		public const MRE.MFNamedValueType NvsType = MRE.MFNamedValueType.MFConfigurationValue;
		public const string NvsNs = "M-Files.ComplianceKit.TaskManager";
		public const string NvsKey = "settings";

		[DataMember(EmitDefaultValue = false)]
		public int? ProcessingIntervalSeconds { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public int? MaxConcurrency { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public List<QueueProcessorControlSettings> Queues { get; set; } = new List<QueueProcessorControlSettings>();

		/// <summary>
		/// Captures the full live state, including every queue and task processor, for later use by
		/// Save or Apply.
		/// </summary>
		public static TaskManagerControlSettings Load(TaskManager taskManager)
		{
			// Populate data contract object structure...
			return new TaskManagerControlSettings()
			{
				MaxConcurrency = taskManager.MaxConcurrency,
				ProcessingIntervalSeconds = (int)taskManager.ProcessingInterval.TotalSeconds,
				Queues = taskManager.GetQueues().Select(q => QueueProcessorControlSettings.Load(q)).ToList()
			};
		}

		/// <summary>
		/// Loads the custom json settings object from the specified key.
		/// </summary>
		/// <param name="vault"></param>
		/// <param name="key"></param>
		/// <returns></returns>
		public static TaskManagerControlSettings LoadCustom(MRE.Vault vault, string key = null)
		{
			// A null, empty or whitespace key falls back to the default "settings".
			if (string.IsNullOrWhiteSpace(key))
				key = NvsKey;

			var nvs = vault.NamedValueStorageOperations.GetNamedValues(NvsType, NvsNs);
			// A missing key, a non-string value, a blank string and invalid JSON all end in a new
			// empty settings object. Callers cannot tell these cases apart.
			if (nvs.Contains(key))
			{
				var str_settings = nvs[key] as string;
				if (!string.IsNullOrWhiteSpace(str_settings))
				{
					try
					{
						// Members absent from the JSON stay null. Queues keeps its empty
						// initializer unless the JSON sets it explicitly.
						return JsonConvert.DeserializeObject<TaskManagerControlSettings>(str_settings);
					}
					catch (Exception)
					{
					}
				}
			}

			return new TaskManagerControlSettings();
		}


		/// <summary>
		/// Saves the custom json settings object to the specified key.
		/// </summary>
		/// <param name="vault"></param>
		/// <param name="key"></param>
		public void Save(MRE.Vault vault, string key = null)
		{
			if (string.IsNullOrWhiteSpace(key))
				key = NvsKey;

			// Only the chosen key is placed in the collection written to the namespace.
			var nvs = new MRE.NamedValues();
			nvs[key] = JsonConvert.SerializeObject(this);
			vault.NamedValueStorageOperations.SetNamedValues(NvsType, NvsNs, nvs);
		}

		public void Apply(TaskManager taskManager)
		{   // Apply the value to the processor...
			taskManager.MaxConcurrency = MaxConcurrency ?? taskManager.MaxConcurrency;

			// A null Queues list leaves all queues untouched.
			if (Queues != null)
			{
				var queues = taskManager.GetQueues();
				foreach (var qcs in Queues)
				{
					// Queues are matched by Id, ignoring case. Entries naming an unknown queue are
					// ignored.
					var queue = queues.FirstOrDefault(q => q.Id.Equals(qcs.Queue, StringComparison.InvariantCultureIgnoreCase));
					if (queue != null)
						qcs.Apply(queue);
				}
			}
		}
	} 
}
