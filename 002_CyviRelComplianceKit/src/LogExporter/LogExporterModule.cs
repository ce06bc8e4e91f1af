using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.LogExporter.Plugins.Common;
using CyviRel.ComplianceKit.LogExporter.UpgradeActions;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.Domain.Dashboards;
using CyviRel.VAF.Configuration.Interfaces.Domain;
using CyviRelAPI;
using Newtonsoft.Json;

namespace CyviRel.ComplianceKit.LogExporter
{
	/// <summary>
	/// Exports the vault's event log to the configured export providers and clears exported
	/// events from the vault's log.
	/// </summary>
	public class LogExporterModule : CKBasicModule
	{
		/// <summary>
		/// The config key for the module.
		/// </summary>
		public const string ConfigKey = Common.Texts.ExportModuleKey;

		/// <summary>
		/// Sequential, so two exports never read the same events at once.
		/// </summary>
		[TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFProcessingBehaviorSequential)]
		public const string QueueId = ConfigKey;
		public const string ExportTaskType = "ExportEvents";

		/// <summary>
		/// Named value storage namespace of the export position, the status and the status rows.
		/// </summary>
		public const string StatusNvsNs = ConfigKey + ".Status";
		public const string PositionNvsKey = "position";
		public const string StatusNvsKey = "status";
		public const string StatusLogNvsKey = "log";

		private LogExporterConfiguration Config => (LogExporterConfiguration)Configuration;

		/// <summary>
		/// The plug-ins of the enabled providers, created on start; null while stopped.
		/// </summary>
		private List<ILogExportPlugin> plugins;

		/// <summary>
		/// One export run at a time per module instance.
		/// </summary>
		private readonly object exportLock = new object();

		#region ModuleBase overrides

		public override Type GetConfigType()
		{
			return typeof(LogExporterConfiguration);
		}

		public override string GetConfigKey()
		{
			return ConfigKey;
		}

		public override string GetModuleName()
		{
			return "Log Exporter";
		}

		public override string GetModuleDescription()
		{
			return TextResources.LogExportModuleDescription;
		}

		public override void LoadConfiguration(Vault vault)
		{
			// Register config update actions
			this.RegisterUpgradeActions(new List<QMS_Core.ConfigurationUpgrader.ConfigurationUpgradeAction>
			{
				new LogExporterRegistrySettingsToNamedValueStorageUpgradeAction(GetConfigKey())
			});

			Configuration = ModuleManager.ConfigurationStorage.Load<LogExporterConfiguration>(vault, GetConfigKey(), StorageKey);
		}

		public override void ValidateConfigurationSyntax(string configurationData)
		{
			ModuleManager.ConfigurationStorage.Deserialize<LogExporterConfiguration>(configurationData);
		}

		public override void ValidateConfiguration(Vault vault, ValidationResultBase validationResult)
		{
			bool valid = ModuleManager.MetadataStructureValidator.ValidateItem(vault, Configuration, Config, validationResult);

			var providers = (Config.ExportProviders ?? new List<LogExportProvider>()).Where(p => p != null && p.Enabled).ToList();
			if (Config.Enabled && providers.Count == 0)
			{
				valid = false;
				validationResult.ReportCustomFailure(Config, TextResources.CustomFailureTypeConfiguration,
					nameof(Config.ExportProviders), TextResources.LogExporter_Validation_NoProvidersDefined, true);
			}
			if (providers.GroupBy(p => p.ProviderType).Any(g => g.Count() > 1))
			{
				valid = false;
				validationResult.ReportCustomFailure(Config, TextResources.CustomFailureTypeConfiguration,
					nameof(Config.ExportProviders), TextResources.LogExporter_Validation_DupeProvidersDefined, true);
			}
			if (Config.MaxToClearAtOnce > 0 && Config.MinToClearAtOnce > Config.MaxToClearAtOnce)
			{
				valid = false;
				validationResult.ReportCustomFailure(Config, TextResources.CustomFailureTypeConfiguration,
					nameof(Config.MinToClearAtOnce), TextResources.LEConfigErrorMaxValueRelationship, true);
			}

			// Each provider validates the block of its type through its plug-in.
			foreach (var provider in providers)
			{
				if (!provider.ValidateConfiguration(vault, validationResult, Config))
					valid = false;
			}

			Configuration.SetValidity(valid);
		}

		public override void Start()
		{
			base.Start();

			if (Config != null && Config.Enabled)
			{
				var queue = TaskManager.GetQueue(QueueId);
				var queueSettings = queue.GetSettings();
				queueSettings.TaskPollInterval = TimeSpan.FromSeconds(Math.Max(1, Config.IntervalSeconds));
				queue.UpdateSettings(queueSettings);

				plugins = CreatePlugins(PermanentVault);
				ScheduleNextExport(PermanentVault, DateTime.UtcNow);
			}
		}

		public override void Stop()
		{
			plugins = null;
			base.Stop();
		}

		#endregion

		/// <summary>
		/// Creates the plug-in of each enabled provider whose block for its type is set.
		/// </summary>
		private List<ILogExportPlugin> CreatePlugins(Vault vault)
		{
			var result = new List<ILogExportPlugin>();
			foreach (var provider in (Config.ExportProviders ?? new List<LogExportProvider>()).Where(p => p != null && p.Enabled))
			{
				ILogExportPluginConfiguration pluginConfig;
				switch (provider.ProviderType)
				{
					case Common.ExportPluginType.LocalFileExport:
						pluginConfig = provider.LocalFileExport;
						break;
					case Common.ExportPluginType.AzureFileService:
						pluginConfig = provider.AzureFileExport;
						break;
					case Common.ExportPluginType.AzureBlobStorage:
						pluginConfig = provider.AzureBlobExport;
						break;
					case Common.ExportPluginType.Webhook:
						pluginConfig = provider.WebhookExport;
						break;
					default:
						pluginConfig = null;
						break;
				}
				if (pluginConfig != null)
					result.Add(pluginConfig.CreatePlugin(vault));
			}
			return result;
		}

		#region Export task

		/// <summary>
		/// Replaces any waiting export task with one that runs at the given time.
		/// </summary>
		private string ScheduleNextExport(Vault vault, DateTime activationTimeUtc)
		{
			var waiting = new TaskQuery()
				.Queue(QueueId)
				.TaskType(ExportTaskType)
				.TaskState(MFTaskState.MFTaskStateWaiting)
				.FindTasks<ExportTaskDirective>(TaskManager)
				.Select(t => t.TaskId)
				.ToList();
			if (waiting.Count > 0)
				TaskManager.CancelWaitingTasks(vault, waiting, new TaskProcessingJobStatus { Details = "Replaced by the next export task." });

			return TaskManager.AddTask(vault, QueueId, ExportTaskType, new ExportTaskDirective(), activationTimeUtc);
		}

		/// <summary>
		/// Runs one export and queues the next one after IntervalSeconds, also when this one fails.
		/// </summary>
		[TaskProcessor(QueueId, ExportTaskType, TransactionMode = TransactionMode.Unsafe, MaxRetries = 0, MaxRequeues = 0)]
		private void ProcessExportTask(ITaskProcessingJob<ExportTaskDirective> job)
		{
			if (Config == null || !Config.Enabled || plugins == null)
				return;

			try
			{
				var status = RunExport(PermanentVault);
				job.Update(null, $"Exported up to event {GetPosition(PermanentVault)}; {status.Unexported} event(s) left.");
			}
			finally
			{
				ScheduleNextExport(PermanentVault, DateTime.UtcNow.AddSeconds(Config.IntervalSeconds));
			}
		}

		/// <summary>
		/// Exports the events after the stored position, at most MaxToExportAtOnce (0: no limit), read
		/// in blocks of BlockSize, then clears exported events from the vault's log. Stops at the
		/// first event that a plug-in fails to store, so that event is tried again next time.
		/// </summary>
		public Common.JobStatusData RunExport(Vault vault)
		{
			lock (exportLock)
			{
				var activePlugins = plugins ?? new List<ILogExportPlugin>();
				var status = LoadStatus(vault);

				// Without a plug-in nothing is exported, so nothing may be passed or cleared either.
				if (activePlugins.Count == 0)
					return status;
				var row = new StatusRow { Time = DateTime.UtcNow };

				IDRange range = vault.EventLogOperations.GetIDRange();
				status.Server(range);

				// Events below the log's lowest ID are gone (cleared), so the export goes on from there.
				long position = Math.Max(GetPosition(vault), range.MinID - 1);
				long last = range.MaxID;
				if (Config.MaxToExportAtOnce > 0)
					last = Math.Min(last, position + Config.MaxToExportAtOnce);
				long blockSize = Config.BlockSize > 0 ? Config.BlockSize : Math.Max(1, last - position);

				row.FirstID = position + 1;
				bool failed = false;
				var started = new List<ILogExportPlugin>();
				try
				{
					foreach (var plugin in activePlugins)
					{
						if (!TryPluginCall(vault, status, plugin, position + 1, () => plugin.LoggingStart()))
						{
							failed = true;
							break;
						}
						started.Add(plugin);
					}

					for (long from = position + 1; !failed && from <= last; from += blockSize)
					{
						long to = Math.Min(from + blockSize - 1, last);
						long expected = from;
						foreach (var node in ReadEvents(vault, from, to))
						{
							long id = GetEventId(node);
							if (id > expected && Config.LogSkippedIds)
								SysUtils.ReportToEventLog(QMSCore.EventSourceId, string.Format(TextResources.LEEventsSkippedSysLogEntry, expected, id - 1), System.Diagnostics.EventLogEntryType.Information);

							DateTime time = GetEventTime(node);
							int userId = (int?)node.Element(Common.XmlTexts.Node.CausedByUser)?.Attribute(Common.XmlTexts.Attribute.ID) ?? -1;
							foreach (var plugin in activePlugins)
							{
								if (TryPluginCall(vault, status, plugin, id, () => plugin.StoreEvent(node, id, time, userId)))
									status.SetSuccess(plugin, id);
								else
									failed = true;
							}
							if (failed)
								break;

							position = id;
							expected = id + 1;
							row.Exported++;
						}

						// IDs of the block without an event are passed once the whole block is done.
						if (!failed)
							position = to;
						SetPosition(vault, position);
					}
				}
				finally
				{
					foreach (var plugin in started)
						TryPluginCall(vault, status, plugin, position + 1, () => plugin.LoggingStop());
				}

				row.LastID = position;
				status.ActiveRange.MinID = row.FirstID;
				status.ActiveRange.MaxID = position;
				status.Unexported = Math.Max(0, range.MaxID - position);
				row.Failed = failed;

				if (!failed)
					row.ClearedTo = ClearExportedEvents(vault, position);

				SaveStatus(vault, status, row);
				return status;
			}
		}

		/// <summary>
		/// Runs a plug-in call; a failure is added to the status and, when it is new, mailed.
		/// </summary>
		private bool TryPluginCall(Vault vault, Common.JobStatusData status, ILogExportPlugin plugin, long eventId, Action call)
		{
			try
			{
				call();
				return true;
			}
			catch (Exception ex)
			{
				var pluginException = new PluginException(plugin, eventId, ex);
				bool repeated = status.Errors?.Any(e => e.plugin == (plugin?.Name ?? "none") && e.id == eventId) == true;
				// Only the message is kept: the status is stored as JSON, which a plug-in's exception may not survive.
				status.AddError(plugin, eventId, new Exception(ex.Message));
				SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, pluginException.Message, ex);
				if (!repeated)
					SendFailureMail(vault, TextResources.LogExportError, pluginException.Message + Environment.NewLine + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Clears exported events from the vault's log once it holds MinCountToClear events. Keeps
		/// the newest EventCountToKeep events and the events younger than EventAgeToKeep minutes,
		/// clears at most MaxToClearAtOnce (0: no limit) and nothing when fewer than MinToClearAtOnce
		/// could go.
		/// </summary>
		/// <returns>The highest cleared ID, or null when nothing was cleared.</returns>
		private long? ClearExportedEvents(Vault vault, long position)
		{
			IDRange range = vault.EventLogOperations.GetIDRange();
			if (range.MaxID <= 0 || range.MaxID - range.MinID + 1 < Config.MinCountToClear)
				return null;

			long clearTo = Math.Min(position, range.MaxID - Config.EventCountToKeep);
			if (Config.MaxToClearAtOnce > 0)
				clearTo = Math.Min(clearTo, range.MinID + Config.MaxToClearAtOnce - 1);
			if (clearTo < range.MinID)
				return null;

			DateTime keepFrom = DateTime.UtcNow.AddMinutes(-Config.EventAgeToKeep);
			long oldEnough = range.MinID - 1;
			foreach (var node in ReadEvents(vault, range.MinID, clearTo))
			{
				if (GetEventTime(node) > keepFrom)
					break;
				oldEnough = GetEventId(node);
			}
			clearTo = oldEnough;

			if (clearTo < range.MinID || clearTo - range.MinID + 1 < Config.MinToClearAtOnce)
				return null;

			vault.EventLogOperations.ClearEvents(clearTo);
			return clearTo;
		}

		private static IEnumerable<XElement> ReadEvents(Vault vault, long minId, long maxId)
		{
			return XElement.Parse(vault.EventLogOperations.ExportEvents(minId, maxId)).Elements(Common.XmlTexts.Node.Event);
		}

		private static long GetEventId(XElement node)
		{
			return (long)node.Element(Common.XmlTexts.Node.ID);
		}

		private static DateTime GetEventTime(XElement node)
		{
			return DateTime.Parse(node.Element(Common.XmlTexts.Node.Timestamp).Value, CultureInfo.InvariantCulture,
				DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
		}

		/// <summary>
		/// Mails the members of FailureMailUserGroup (and of its nested groups) that have an e-mail address.
		/// </summary>
		private void SendFailureMail(Vault vault, string subject, string body)
		{
			if (Config.FailureMailUserGroup.IsNullOrUnresolved())
				return;

			try
			{
				var userIds = new HashSet<int>();
				CollectGroupMembers(vault, Config.FailureMailUserGroup.ID, new HashSet<int>(), userIds);

				var addresses = new StringsClass();
				foreach (int userId in userIds)
				{
					string email = vault.UserOperations.GetLoginAccountOfUser(userId).EmailAddress;
					if (!string.IsNullOrWhiteSpace(email))
						addresses.Add(-1, email.Trim());
				}

				if (addresses.Count > 0)
				{
#pragma warning disable CS0618
					vault.NotificationOperations.SendCustomNotification(
						fromUser: new UserOrUserGroupIDsClass(),
						fromInvokingUser: false,
						toUsers: addresses,
						addUsersByName: true,
						subject: subject,
						notes: body);
#pragma warning restore CS0618
				}
			}
			catch (Exception ex)
			{
				SysUtils.ReportWarningToEventLog(QMSCore.EventSourceId, TextResources.LogExporter_ErrorCustomNotificationFailed, ex);
			}
		}

		/// <summary>
		/// Member IDs below zero are nested groups.
		/// </summary>
		private static void CollectGroupMembers(Vault vault, int groupId, HashSet<int> visitedGroups, HashSet<int> userIds)
		{
			if (!visitedGroups.Add(groupId))
				return;

			foreach (int member in vault.UserGroupOperations.GetUserGroup(groupId).Members)
			{
				if (member < 0)
					CollectGroupMembers(vault, -member, visitedGroups, userIds);
				else
					userIds.Add(member);
			}
		}

		#endregion

		#region Position and status

		/// <summary>
		/// One row of the status log, kept when EnableStatusLog is set.
		/// </summary>
		public class StatusRow
		{
			public DateTime Time { get; set; }
			public long FirstID { get; set; }
			public long LastID { get; set; }
			public long Exported { get; set; }
			public bool Failed { get; set; }
			public long? ClearedTo { get; set; }
		}

		/// <summary>
		/// The ID of the last exported event; 0 before the first export.
		/// </summary>
		public long GetPosition(Vault vault)
		{
			var values = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFApplicationDefinedObject, StatusNvsNs);
			if (values.Contains(PositionNvsKey) && long.TryParse(values[PositionNvsKey] as string, out long position))
				return position;
			return 0;
		}

		private void SetPosition(Vault vault, long position)
		{
			var values = new NamedValues();
			values[PositionNvsKey] = position.ToString(CultureInfo.InvariantCulture);
			vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFApplicationDefinedObject, StatusNvsNs, values);
		}

		/// <summary>
		/// The stored status of the export; a new one when none or an unreadable one is stored.
		/// </summary>
		public Common.JobStatusData LoadStatus(Vault vault)
		{
			var values = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFApplicationDefinedObject, StatusNvsNs);
			if (values.Contains(StatusNvsKey))
			{
				try
				{
					return JsonConvert.DeserializeObject<Common.JobStatusData>((string)values[StatusNvsKey]) ?? new Common.JobStatusData();
				}
				catch (Exception)
				{
				}
			}
			return new Common.JobStatusData();
		}

		/// <summary>
		/// The stored status rows, oldest first.
		/// </summary>
		public List<StatusRow> LoadStatusRows(Vault vault)
		{
			var values = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFApplicationDefinedObject, StatusNvsNs);
			if (values.Contains(StatusLogNvsKey))
			{
				try
				{
					return JsonConvert.DeserializeObject<List<StatusRow>>((string)values[StatusLogNvsKey]) ?? new List<StatusRow>();
				}
				catch (Exception)
				{
				}
			}
			return new List<StatusRow>();
		}

		private void SaveStatus(Vault vault, Common.JobStatusData status, StatusRow row)
		{
			var values = new NamedValues();
			values[StatusNvsKey] = JsonConvert.SerializeObject(status);

			if (Config.EnableStatusLog)
			{
				var rows = LoadStatusRows(vault);
				rows.Add(row);
				if (rows.Count > Math.Max(0, Config.MaxStatusLogRows))
					rows.RemoveRange(0, rows.Count - Math.Max(0, Config.MaxStatusLogRows));
				values[StatusLogNvsKey] = JsonConvert.SerializeObject(rows);
			}

			vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFApplicationDefinedObject, StatusNvsNs, values);
		}

		#endregion

		#region Extension methods and dashboard

		[VaultExtensionMethod(Common.Texts.ExtensionGetStatus, RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string GetExportStatus(EventHandlerEnvironment env)
		{
			return JsonConvert.SerializeObject(new
			{
				Position = GetPosition(PermanentVault),
				Status = LoadStatus(PermanentVault)
			});
		}

		[VaultExtensionMethod(Common.Texts.ExtensionRestart, RequiredVaultAccess = MFVaultAccess.MFVaultAccessFull)]
		public string RestartExport(EventHandlerEnvironment env)
		{
			bool running = Config != null && Config.Enabled && plugins != null;
			if (running)
				ScheduleNextExport(env.Vault, DateTime.UtcNow);

			return JsonConvert.SerializeObject(new ConfigurationDomainCommandResponse()
			{
				Directives =
				{
					new ClientDirective.RefreshDashboard(),
					new ClientDirective.ShowMessage()
					{
						Message = running ? TextResources.LERestarted : TextResources.LERestartNotNeeded
					}
				}
			});
		}

		[VaultExtensionMethod(Common.Texts.ExtensionPositionReset, RequiredVaultAccess = MFVaultAccess.MFVaultAccessFull)]
		public string ResetExportPosition(EventHandlerEnvironment env)
		{
			if (env.InputParams == null || env.InputParams.Count < 2)
				throw new ArgumentException("Two arguments expected. 1. MethodName, 2. ID of the last exported event");

			long position = long.Parse(env.InputParams[1], CultureInfo.InvariantCulture);
			lock (exportLock)
				SetPosition(env.Vault, position);
			return JsonConvert.SerializeObject(GetPosition(env.Vault));
		}

		[VaultExtensionMethod(Common.Texts.ExtensionLogAccessible, RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string IsLogAccessible(EventHandlerEnvironment env)
		{
			return JsonConvert.SerializeObject(GetLogAccessSupport() != null);
		}

		[VaultExtensionMethod(Common.Texts.ExtensionGetIDRange, RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string GetExportedIDRange(EventHandlerEnvironment env)
		{
			return JsonConvert.SerializeObject(CreateLogAccess().GetIdRange());
		}

		[VaultExtensionMethod(Common.Texts.ExtensionGetDateRange, RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string GetExportedDateRange(EventHandlerEnvironment env)
		{
			return JsonConvert.SerializeObject(CreateLogAccess().GetDateRange());
		}

		/// <summary>
		/// The headers of the exported events that the EventFilters (JSON) select, as &lt;events&gt;&lt;event&gt;...&lt;/event&gt;&lt;/events&gt;.
		/// </summary>
		[VaultExtensionMethod(Common.Texts.ExtensionGetList, RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string GetExportedList(EventHandlerEnvironment env)
		{
			if (env.InputParams == null || env.InputParams.Count < 2)
				throw new ArgumentException("Two arguments expected. 1. MethodName, 2. EventFilters");

			var filters = JsonConvert.DeserializeObject<Common.EventFilters>(env.InputParams[1]);
			return new XElement("events", CreateLogAccess().Events(filters, true)).ToString(SaveOptions.DisableFormatting);
		}

		/// <summary>
		/// The exported event with the given ID, with its data; empty when there is none.
		/// </summary>
		[VaultExtensionMethod(Common.Texts.ExtensionGetEventLogEntry, RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string GetExportedEventLogEntry(EventHandlerEnvironment env)
		{
			if (env.InputParams == null || env.InputParams.Count < 2)
				throw new ArgumentException("Two arguments expected. 1. MethodName, 2. Event ID");

			long id = long.Parse(env.InputParams[1], CultureInfo.InvariantCulture);
			var filters = new Common.EventFilters { IDFrom = id, EventCount = 1, DateStart = DateTime.MinValue, DateEnd = DateTime.MaxValue };
			var entry = CreateLogAccess().Events(filters, false).FirstOrDefault(e => GetEventId(e) == id);
			return entry?.ToString(SaveOptions.DisableFormatting) ?? string.Empty;
		}

		/// <summary>
		/// The first plug-in of the enabled providers that can read back what it exported; null when none can.
		/// </summary>
		private IExportedLogAccessSupport GetLogAccessSupport()
		{
			return plugins?.OfType<IExportedLogAccessSupport>().FirstOrDefault();
		}

		/// <summary>
		/// Read access to the exported events; throws when no enabled plug-in offers it.
		/// </summary>
		private ExportedLogAccess CreateLogAccess()
		{
			var support = GetLogAccessSupport();
			if (support == null)
				throw new InvalidOperationException(TextResources.ExportedAccessNotEnabled);
			return new ExportedLogAccess(support.CreateLogAccess());
		}

		public override List<IConfigurationDomainCommand> GetCustomCommands(ModuleConfigurationStatus status)
		{
			var commands = base.GetCustomCommands(status);

			if (status.Running && !status.ApplicationError)
			{
				commands.Add(new ConfigurationDomainCommand()
				{
					ID = Common.Texts.ExtensionRestart,
					ExtensionMethod = new MethodSourceDefinition(new VaultExtensionMethodSource() { Read = ComplianceKitDomainHelper.GetExtMethodCall(Common.Texts.ExtensionRestart) }),
					DisplayName = TextResources.LE_RestartExportJobButton,
					HelpText = TextResources.LE_RestartExportJobTitle,
					Locations = new List<ICommandLocation>()
					{
						new DomainMenuCommandLocation(100)
					},
					ExposeErrors = true
				});
			}

			return commands;
		}

		public override void CustomizeDashboardContent(StatusDashboard dashboard, ModuleConfigurationStatus status, int currentUserId)
		{
			base.CustomizeDashboardContent(dashboard, status, currentUserId);

			if (status != null && status.Running && status.Enabled)
			{
				var exportStatus = LoadStatus(PermanentVault);
				var latestError = exportStatus.LatestErrors()?.FirstOrDefault();
				var content = new DashboardContentCollection
				{
					new DashboardText($"{TextResources.LEStatusDataExportPos} {GetPosition(PermanentVault)}"),
					new DashboardText($"{TextResources.LEStatusDataEventsServer} {exportStatus.ServerRange.MinID} - {exportStatus.ServerRange.MaxID}"),
					new DashboardText($"{TextResources.LEStatusDataTodo} {exportStatus.Unexported}"),
					new DashboardText($"{TextResources.LEStatusLatestActivity} {exportStatus.TimeOfLastSuccess}")
				};
				if (latestError != null)
					content.Add(new DashboardText($"{latestError.time:u} {latestError.plugin} {latestError.id}: {latestError.ex?.Message}"));

				dashboard.Contents.Add(new DashboardPanel
				{
					Title = TextResources.LEStatusDataHead,
					InnerContent = content
				});
			}
		}

		#endregion
	}
}
