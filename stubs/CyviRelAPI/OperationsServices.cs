// Stand-in for the document server's API (CyviRelAPI): named value storage, application task queues,
// custom applications, extension methods, notifications and the event log.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;

namespace CyviRelAPI
{
	public class VaultNamedValueStorageOperations : VaultOperationsBase
	{
		public VaultNamedValueStorageOperations(Vault vault) : base(vault)
		{
		}

		private static string StoreKey(MFNamedValueType type, string ns) => (int)type + "|" + ns;

		/// <summary>The values kept under the type and namespace (empty when none).</summary>
		public NamedValues GetNamedValues(MFNamedValueType namedValueType, string ns) => this.Read(() =>
		{
			var result = new NamedValuesClass();
			if (this.Server.NamedValueStore.TryGetValue(StoreKey(namedValueType, ns), out var values))
				foreach (var kv in values)
					result[kv.Key] = kv.Value;
			return result;
		});

		/// <summary>Adds the values to the namespace, replacing values of the same names.</summary>
		public void SetNamedValues(MFNamedValueType namedValueType, string ns, NamedValues namedValues) => this.Server.Run(() =>
		{
			string key = StoreKey(namedValueType, ns);
			this.Server.TouchNamedValues(key);
			if (!this.Server.NamedValueStore.TryGetValue(key, out var values))
				this.Server.NamedValueStore[key] = values = new Dictionary<string, object>(StringComparer.Ordinal);
			foreach (string name in namedValues.Names)
				values[name] = namedValues[name];
		});

		public void RemoveNamedValues(MFNamedValueType namedValueType, string ns, Strings valueNames) => this.Server.Run(() =>
		{
			string key = StoreKey(namedValueType, ns);
			if (!this.Server.NamedValueStore.TryGetValue(key, out var values))
				return;
			this.Server.TouchNamedValues(key);
			foreach (string name in valueNames)
				values.Remove(name);
		});

		/// <summary>Sets the values only when the stored values still equal <paramref name="oldValues"/>;
		/// otherwise an error.</summary>
		public void SetNamedValuesIfUnmodified(MFNamedValueType namedValueType, string ns, NamedValues newValues, NamedValues oldValues) => this.Server.Run(() =>
		{
			var current = this.GetNamedValues(namedValueType, ns);
			foreach (string name in oldValues.Names)
				if (!Equals(current[name]?.ToString(), oldValues[name]?.ToString()))
					throw Server.Invalid($"The named value '{name}' in '{ns}' was modified by someone else.");
			this.SetNamedValues(namedValueType, ns, newValues);
		});
	}

	/// <summary>A task of an application task queue.</summary>
	public class ApplicationTaskInfo
	{
		public string TaskID { get; set; }
		public string QueueID { get; set; }
		public string TaskType { get; set; }
		public byte[] TaskData { get; set; }
		public MFTaskState State { get; set; }
		public string Remarks { get; set; } = "";
		public string Progress { get; set; } = "";
		public int Priority { get; set; }
		/// <summary>When the task becomes due (UTC).</summary>
		public DateTime ActivationUtc { get; set; }
		public DateTime LatestActivityUtc { get; set; }
		public DateTime CreatedUtc { get; set; }
		public Timestamp ActivationTimestamp => new Timestamp(this.ActivationUtc);
		public Timestamp LatestActivityTimestamp => new Timestamp(this.LatestActivityUtc);
	}

	public class ApplicationTaskInfos : ApiCollection<ApplicationTaskInfo>
	{
		public ApplicationTaskInfos()
		{
		}

		public ApplicationTaskInfos(IEnumerable<ApplicationTaskInfo> items) : base(items)
		{
		}
	}

	/// <summary>Task queues: tasks with a type, data, state and activation time, kept per queue.</summary>
	public class VaultApplicationTaskOperations : VaultOperationsBase
	{
		public VaultApplicationTaskOperations(Vault vault) : base(vault)
		{
		}

		private static ApplicationTaskInfo Info(STask t) => new ApplicationTaskInfo
		{
			TaskID = t.TaskID,
			QueueID = t.QueueID,
			TaskType = t.TaskType,
			TaskData = t.Data == null ? null : (byte[])t.Data.Clone(),
			State = t.State,
			Remarks = t.Remarks,
			Progress = t.Progress,
			Priority = t.Priority,
			ActivationUtc = t.ActivationUtc,
			LatestActivityUtc = t.LatestActivityUtc,
			CreatedUtc = t.CreatedUtc
		};

		private STask Add(string queueID, int priority, string taskType, byte[] data, DateTime activationUtc, MFTaskState state)
		{
			return this.Server.Run(() =>
			{
				this.Server.TouchTasks(queueID);
				if (!this.Server.TaskQueues.TryGetValue(queueID, out var tasks))
					this.Server.TaskQueues[queueID] = tasks = new List<STask>();
				var task = new STask { TaskID = Guid.NewGuid().ToString(), QueueID = queueID, TaskType = taskType, Data = data == null ? null : (byte[])data.Clone(), Priority = priority, ActivationUtc = activationUtc, State = state };
				tasks.Add(task);
				return task;
			});
		}

		/// <summary>Adds a task, due now; returns its ID.</summary>
		public string AddTask(string queueID, int priority, string taskType, byte[] data) => this.Add(queueID, priority, taskType, data, DateTime.UtcNow, MFTaskState.MFTaskStateWaiting).TaskID;

		public string AddTask(string queueID, string taskType, byte[] data) => this.AddTask(queueID, 0, taskType, data);

		/// <summary>Adds a task that becomes due at the activation time (UTC).</summary>
		public string AddScheduledTask(string queueID, MFApplicationTaskState initialState, string taskType, byte[] data, ITimestamp activationTimestamp) =>
			this.Add(queueID, 0, taskType, data, activationTimestamp?.ToDateTime(DateTimeKind.Utc) ?? DateTime.UtcNow, (MFTaskState)(int)initialState).TaskID;

		public string AddScheduledTask(string queueID, MFApplicationTaskState initialState, string taskType, byte[] data, DateTime activationUtc) =>
			this.Add(queueID, 0, taskType, data, activationUtc.Kind == DateTimeKind.Local ? activationUtc.ToUniversalTime() : activationUtc, (MFTaskState)(int)initialState).TaskID;

		public ApplicationTaskInfos GetTasks(Strings taskIDs) => this.Read(() =>
		{
			var ids = new HashSet<string>(taskIDs);
			return new ApplicationTaskInfos(this.Server.TaskQueues.Values.SelectMany(q => q).Where(t => ids.Contains(t.TaskID)).Select(Info));
		});

		public ApplicationTaskInfo GetTask(string taskID) => this.Read(() =>
			this.Server.TaskQueues.Values.SelectMany(q => q).Where(t => t.TaskID == taskID).Select(Info).FirstOrDefault() ?? throw Server.NotFound($"task {taskID}"));

		/// <summary>The tasks of the queue (all states when none are given), oldest first.</summary>
		public ApplicationTaskInfos GetTasksInQueue(string queueID, params MFTaskState[] states) => this.Read(() =>
			new ApplicationTaskInfos(this.Server.TaskQueues.TryGetValue(queueID, out var tasks)
				? tasks.Where(t => states == null || states.Length == 0 || states.Contains(t.State)).Select(Info)
				: Enumerable.Empty<ApplicationTaskInfo>()));

		/// <summary>The IDs of the tasks of the queue in the states (all states when none are given).</summary>
		public Strings GetTaskIDs(string queueID, params MFTaskState[] states) => new Strings(this.GetTasksInQueue(queueID, states).Select(t => t.TaskID));

		public Strings GetTaskQueues() => this.Read(() => new Strings(this.Server.TaskQueues.Keys.OrderBy(k => k)));

		/// <summary>Sets the state of the task (and its remarks).</summary>
		public void UpdateTask(string taskID, MFTaskState state, string remarks) => this.UpdateTaskEx(taskID, state, remarks, null, null);

		/// <summary>Sets the state, remarks and progress; a null activation time keeps it.</summary>
		public void UpdateTask(string taskID, MFTaskState state, string remarks, string progress, DateTime? activationUtc)
		{
			this.Server.Run(() =>
			{
				this.UpdateTaskEx(taskID, state, remarks, progress, null);
				if (activationUtc.HasValue)
				{
					var task = this.Server.TaskQueues.Values.SelectMany(q => q).First(t => t.TaskID == taskID);
					task.ActivationUtc = activationUtc.Value.Kind == DateTimeKind.Local ? activationUtc.Value.ToUniversalTime() : activationUtc.Value;
				}
			});
		}

		/// <summary>Sets the state, remarks, progress and data (null keeps them).</summary>
		public void UpdateTaskEx(string taskID, MFTaskState state, string remarks, string progress, byte[] data) => this.Server.Run(() =>
		{
			var task = this.Server.TaskQueues.Values.SelectMany(q => q).FirstOrDefault(t => t.TaskID == taskID) ?? throw Server.NotFound($"task {taskID}");
			this.Server.TouchTasks(task.QueueID);
			task.State = state;
			if (remarks != null)
				task.Remarks = remarks;
			if (progress != null)
				task.Progress = progress;
			if (data != null)
				task.Data = (byte[])data.Clone();
			task.LatestActivityUtc = DateTime.UtcNow;
		});

		public void UpdateTaskProgress(string taskID, string progress) => this.Server.Run(() =>
		{
			var task = this.Server.TaskQueues.Values.SelectMany(q => q).FirstOrDefault(t => t.TaskID == taskID) ?? throw Server.NotFound($"task {taskID}");
			this.Server.TouchTasks(task.QueueID);
			task.Progress = progress ?? "";
			task.LatestActivityUtc = DateTime.UtcNow;
		});

		/// <summary>Removes the queue and all its tasks.</summary>
		public void ClearAndDestroyTaskQueue(string queueID) => this.Server.Run(() =>
		{
			if (!this.Server.TaskQueues.ContainsKey(queueID))
				return;
			this.Server.TouchTasks(queueID);
			this.Server.TaskQueues.Remove(queueID);
		});
	}

	public class CustomApplication
	{
		public string ID { get; set; }
		public string Name { get; set; }
		public string Version { get; set; }
		public string Publisher { get; set; }
		public string Description { get; set; }
		public string MasterApplication { get; set; }
		public bool Enabled { get; set; }
		public MFCustomApplicationType ApplicationType { get; set; }
	}

	public class CustomApplications : ApiCollection<CustomApplication>
	{
		internal CustomApplications(IEnumerable<CustomApplication> items) : base(items)
		{
		}
	}

	/// <summary>Application packages (zip files with an AppDef.xml) installed in the vault.</summary>
	public class VaultCustomApplicationManagementOperations : VaultOperationsBase
	{
		public VaultCustomApplicationManagementOperations(Vault vault) : base(vault)
		{
		}

		private static CustomApplication Info(SApplication a) => new CustomApplication
		{
			ID = a.ID,
			Name = a.Name,
			Version = a.Version,
			Publisher = a.Publisher,
			Description = a.Description,
			MasterApplication = a.MasterApplication,
			Enabled = a.Enabled,
			ApplicationType = a.Type
		};

		private static string Normalize(string id) => "{" + (id ?? "").Trim().Trim('{', '}').ToUpperInvariant() + "}";

		/// <summary>The enabled applications.</summary>
		public CustomApplications GetCustomApplications() => this.Read(() => new CustomApplications(this.Server.Applications.Values.Where(a => a.Enabled).Select(Info)));

		/// <summary>The installed applications of the type (every installed application for the management type).</summary>
		public CustomApplications GetCustomApplicationsEx2(MFCustomApplicationType applicationType, MFExtApplicationPlatform platform) => this.Read(() =>
			new CustomApplications(this.Server.Applications.Values.Where(a => applicationType == MFCustomApplicationType.MFCustomApplicationManagement || a.Type == applicationType).Select(Info)));

		public CustomApplication GetCustomApplication(string applicationID) => this.Read(() =>
			this.Server.Applications.TryGetValue(Normalize(applicationID), out var a) ? Info(a) : throw Server.NotFound($"application {applicationID}"));

		/// <summary>Installs the package; an error when an application with its GUID is installed already.</summary>
		public void InstallCustomApplication(string applicationPackagePath)
		{
			var app = new SApplication { PackagePath = applicationPackagePath };
			using (var zip = ZipFile.OpenRead(applicationPackagePath))
			{
				var entry = zip.Entries.FirstOrDefault(e => string.Equals(e.Name, "AppDef.xml", StringComparison.OrdinalIgnoreCase)) ?? throw Server.Invalid("The application package has no AppDef.xml.");
				var doc = new XmlDocument { XmlResolver = null };
				using (var s = entry.Open())
					doc.Load(s);
				string Read(string path) => doc.SelectSingleNode(path)?.InnerText ?? "";
				app.ID = Normalize(Read("/application/guid"));
				app.Name = Read("/application/name");
				app.Version = Read("/application/version");
				app.Publisher = Read("/application/publisher");
				app.Description = Read("/application/description");
				string master = Read("/application/master-application-guid");
				app.MasterApplication = master.Length > 0 ? Normalize(master) : "";
				app.Type = doc.SelectSingleNode("/application")?.Attributes?["type"]?.Value == "client-application" ? MFCustomApplicationType.MFCustomApplicationTypeClientApplication : MFCustomApplicationType.MFCustomApplicationTypeVaultApplication;
			}
			this.Server.Run(() =>
			{
				if (this.Server.Applications.ContainsKey(app.ID))
					throw Server.AlreadyExists($"application {app.ID}");
				this.Server.Applications[app.ID] = app;
				this.Server.OnUndo(() => this.Server.Applications.Remove(app.ID));
				this.Server.Log(this.UserID, 75, "ApplicationInstalled", 5, "System");
			});
		}

		public void UninstallCustomApplication(string applicationID) => this.Server.Run(() =>
		{
			string id = Normalize(applicationID);
			if (!this.Server.Applications.TryGetValue(id, out var app))
				throw Server.NotFound($"application {applicationID}");
			this.Server.Applications.Remove(id);
			this.Server.OnUndo(() => this.Server.Applications[id] = app);
			this.Server.Log(this.UserID, 76, "ApplicationUninstalled", 5, "System");
		});

		public void EnableCustomApplication(string applicationID, bool enabled) => this.Server.Run(() =>
		{
			string id = Normalize(applicationID);
			if (!this.Server.Applications.TryGetValue(id, out var app))
				throw Server.NotFound($"application {applicationID}");
			bool before = app.Enabled;
			app.Enabled = enabled;
			this.Server.OnUndo(() => app.Enabled = before);
		});
	}

	public class VaultExtensionMethodOperations : VaultOperationsBase
	{
		public VaultExtensionMethodOperations(Vault vault) : base(vault)
		{
		}

		/// <summary>Raises MFEventHandlerVaultExtensionMethod with the method name and input and returns the
		/// handler's output.</summary>
		public string ExecuteVaultExtensionMethod(string methodIdentifier, string input) => this.Server.Run(() =>
		{
			if (this.Server.EventSink == null)
				throw Server.NotFound($"vault extension method {methodIdentifier}");
			var args = this.Server.Raise(MFEventHandlerType.MFEventHandlerVaultExtensionMethod, this.Vault, null, null, e =>
			{
				e.ExtensionMethodName = methodIdentifier;
				e.Input = input;
			});
			return args?.Output;
		});
	}

	/// <summary>Notifications; every sent one is kept (Vault.SentNotifications).</summary>
	public class VaultNotificationOperations : VaultOperationsBase
	{
		public VaultNotificationOperations(Vault vault) : base(vault)
		{
		}

		public void SendCustomNotification(UserOrUserGroupIDs fromUser, bool fromInvokingUser, Strings toUsers, bool addUsersByName, string subject, string notes)
		{
			if (toUsers == null || toUsers.Count == 0)
				throw Server.Invalid("A notification needs at least one recipient.");
			var n = new SentNotification
			{
				SenderUserID = this.UserID,
				FromUsers = fromUser?.Select(u => u.UserOrGroupID).ToList() ?? new List<int>(),
				FromInvokingUser = fromInvokingUser,
				ToUsers = toUsers.ToList(),
				AddUsersByName = addUsersByName,
				Subject = subject,
				Body = notes,
				SentUtc = DateTime.UtcNow
			};
			this.Server.Run(() =>
			{
				this.Server.Notifications.Add(n);
				this.Server.OnUndo(() => this.Server.Notifications.Remove(n));
			});
		}
	}

	/// <summary>The vault's event log.</summary>
	public class VaultEventLogOperations : VaultOperationsBase
	{
		public VaultEventLogOperations(Vault vault) : base(vault)
		{
		}

		/// <summary>The lowest and highest event ID in the log (both 0 when it is empty).</summary>
		public IDRange GetIDRange() => this.Read(() => new IDRangeClass
		{
			MinID = this.Server.EventLog.Count == 0 ? 0 : this.Server.EventLog.Min(e => e.ID),
			MaxID = this.Server.EventLog.Count == 0 ? 0 : this.Server.EventLog.Max(e => e.ID)
		});

		/// <summary>The events with IDs in [minID, maxID] as &lt;events&gt;&lt;event&gt;...&lt;/event&gt;&lt;/events&gt;.</summary>
		public string ExportEvents(long minID, long maxID) => this.Read(() =>
		{
			var events = this.Server.EventLog.Where(e => e.ID >= minID && e.ID <= maxID).OrderBy(e => e.ID).ToList();
			if (events.Count == 0)
				return "<events/>";
			var sb = new StringBuilder("<events>");
			foreach (var e in events)
				sb.Append(e.Xml);
			return sb.Append("</events>").ToString();
		});

		public string ExportAll() => this.ExportEvents(long.MinValue, long.MaxValue);

		/// <summary>Removes every event with an ID up to maxID.</summary>
		public void ClearEvents(long maxID) => this.Server.Run(() =>
		{
			var removed = this.Server.EventLog.Where(e => e.ID <= maxID).ToList();
			this.Server.EventLog.RemoveAll(e => e.ID <= maxID);
			this.Server.OnUndo(() => { this.Server.EventLog.InsertRange(0, removed); });
		});

		/// <summary>Writes a custom event (type CustomEvent) with the given text.</summary>
		public void LogCustomEvent(string text) => this.Server.Run(() =>
			this.Server.Log(this.UserID, 88, "CustomEvent", 9, "CustomEvent", $"<message>{SecurityElement.Escape(text)}</message>"));
	}
}
