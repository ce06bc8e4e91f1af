// Stand-in for the application framework (CyviRel.VAF): logging. ILogger and LogManager hand on to NLog; the logging
// configuration (targets, levels, categories) is the application's, applied to NLog by the log manager.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration.Logging.NLog;
using CyviRel.VAF.Configuration.Logging.NLog.Configuration;
using CyviRelAPI;

namespace CyviRel.VAF.Configuration.Logging
{
	/// <summary>
	/// A logger.
	/// </summary>
	public interface ILogger
	{
		string Name { get; }

		void Trace(string message, Exception exception = null);
		void Debug(string message, Exception exception = null);
		void Info(string message, Exception exception = null);
		void Warn(string message, Exception exception = null);
		void Error(string message, Exception exception = null);
		void Fatal(string message, Exception exception = null);

		void Warn(Exception exception, string message);
		void Error(Exception exception, string message);

		/// <summary>
		/// Writes the message parts (joined) at debug level.
		/// </summary>
		void Debug(string message, params object[] parts);
		void Trace(string message, params object[] parts);

		void TraceFormat(string format, params object[] args);
		void DebugFormat(string format, params object[] args);
		void InfoFormat(string format, params object[] args);
		void WarnFormat(string format, params object[] args);
		void ErrorFormat(string format, params object[] args);
	}

	/// <summary>
	/// What kind of sensitive data a value is.
	/// </summary>
	[Flags]
	public enum SensitivityFlag
	{
		None = 0,
		AccountName = 1,
		PropertyValueText = 2,
		ObjectTitle = 4,
		All = AccountName | PropertyValueText | ObjectTitle,
	}

	/// <summary>
	/// A value that is written to logs only when its kind is allowed (otherwise masked).
	/// </summary>
	public class SensitiveData : IFormattable
	{
		public SensitiveData(object value, SensitivityFlag flag)
		{
			Value = value;
			Flag = flag;
		}

		public object Value { get; }

		public SensitivityFlag Flag { get; }

		public string ToString(string format, IFormatProvider formatProvider)
		{
			var allowed = LogManager.Current?.AllowedSensitivity ?? SensitivityFlag.None;
			return (allowed & Flag) == Flag ? Convert.ToString(Value, formatProvider) : "***";
		}

		public override string ToString()
		{
			return ToString(null, CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// Filters what is logged of a kind of object.
	/// </summary>
	public interface ILogSensitivityFilter
	{
		/// <summary>
		/// True if the filter handles the value.
		/// </summary>
		bool Handles(object value);

		/// <summary>
		/// The text logged for the value.
		/// </summary>
		string Filter(object value, SensitivityFlag allowed);
	}

	/// <summary>
	/// A named group of loggers (by logger name patterns) that a logging configuration can target.
	/// </summary>
	public class LogCategory
	{
		private static readonly Dictionary<string, LogCategory> categories = new Dictionary<string, LogCategory>(StringComparer.OrdinalIgnoreCase);

		private LogCategory(string id, string parentId, IEnumerable<string> loggers, string label, string helpText)
		{
			ID = id;
			ParentID = parentId;
			Loggers = (loggers ?? Enumerable.Empty<string>()).ToList();
			Label = label;
			HelpText = helpText;
		}

		public string ID { get; }
		public string ParentID { get; }
		public List<string> Loggers { get; }
		public string Label { get; }
		public string HelpText { get; }

		public static IEnumerable<LogCategory> All
		{
			get
			{
				lock (categories)
					return categories.Values.ToList();
			}
		}

		public static bool IsDefined(string id)
		{
			lock (categories)
				return categories.ContainsKey(id);
		}

		public static LogCategory Find(string id)
		{
			lock (categories)
				return categories.TryGetValue(id, out var category) ? category : null;
		}

		public static LogCategory Define(string id, string parentId, IEnumerable<string> loggers, string label, string helpText)
		{
			lock (categories)
			{
				var category = new LogCategory(id, parentId, loggers, label, helpText);
				categories[id] = category;
				return category;
			}
		}
	}

	/// <summary>
	/// The application's log manager.
	/// </summary>
	public abstract class LogManagerBase
	{
		/// <summary>
		/// The configuration in force.
		/// </summary>
		public object Configuration { get; protected set; }

		/// <summary>
		/// The kinds of sensitive data that may be logged.
		/// </summary>
		public SensitivityFlag AllowedSensitivity { get; protected set; }

		/// <summary>
		/// Values attached to the log events of the current thread.
		/// </summary>
		public LogThreadContext ThreadContext { get; } = new LogThreadContext();

		public abstract ILogger GetLogger(string name);

		public abstract void Initialize(Vault vault, object configuration);

		public abstract void UpdateConfiguration(object configuration);

		public abstract void Shutdown();
	}

	/// <summary>
	/// Values attached to the log events of the current thread (NLog's mapped diagnostics context).
	/// </summary>
	public class LogThreadContext
	{
		/// <summary>
		/// Sets a value until the returned object is disposed.
		/// </summary>
		public IDisposable Set(string key, object value)
		{
			return global::NLog.MappedDiagnosticsLogicalContext.SetScoped(key, value);
		}
	}

	/// <summary>
	/// Gives loggers; hands on to the current log manager (NLog by default).
	/// </summary>
	public static class LogManager
	{
		private static LogManagerBase current = new NLogLogManager();

		public static LogManagerBase Current
		{
			get { return current; }
			set { current = value ?? new NLogLogManager(); }
		}

		public static ILogger GetLogger(Type type)
		{
			return new DeferredLogger(type.FullName);
		}

		public static ILogger GetLogger(string name)
		{
			return new DeferredLogger(name);
		}

		public static void Initialize(Vault vault, object configuration)
		{
			Current.Initialize(vault, configuration);
		}

		public static void UpdateConfiguration(object configuration)
		{
			Current.UpdateConfiguration(configuration);
		}

		public static void Shutdown()
		{
			Current.Shutdown();
		}

		/// <summary>
		/// A logger that asks the log manager current at each call (the manager can change after loggers are made).
		/// </summary>
		private class DeferredLogger : ILogger
		{
			public DeferredLogger(string name)
			{
				Name = name;
			}

			public string Name { get; }

			private ILogger Inner => Current.GetLogger(Name);

			public void Trace(string message, Exception exception = null) => Inner.Trace(message, exception);
			public void Debug(string message, Exception exception = null) => Inner.Debug(message, exception);
			public void Info(string message, Exception exception = null) => Inner.Info(message, exception);
			public void Warn(string message, Exception exception = null) => Inner.Warn(message, exception);
			public void Error(string message, Exception exception = null) => Inner.Error(message, exception);
			public void Fatal(string message, Exception exception = null) => Inner.Fatal(message, exception);
			public void Warn(Exception exception, string message) => Inner.Warn(message, exception);
			public void Error(Exception exception, string message) => Inner.Error(message, exception);
			public void Debug(string message, params object[] parts) => Inner.Debug(message, parts);
			public void Trace(string message, params object[] parts) => Inner.Trace(message, parts);
			public void TraceFormat(string format, params object[] args) => Inner.TraceFormat(format, args);
			public void DebugFormat(string format, params object[] args) => Inner.DebugFormat(format, args);
			public void InfoFormat(string format, params object[] args) => Inner.InfoFormat(format, args);
			public void WarnFormat(string format, params object[] args) => Inner.WarnFormat(format, args);
			public void ErrorFormat(string format, params object[] args) => Inner.ErrorFormat(format, args);
		}
	}
}

namespace CyviRel.VAF.Configuration.Logging.NLog.Configuration
{
	/// <summary>
	/// One log target.
	/// </summary>
	[DataContract]
	public class LogTargetConfiguration
	{
		[DataMember] public string Name { get; set; }

		/// <summary>
		/// "File" or "Console".
		/// </summary>
		[DataMember] public string TypeName { get; set; } = "File";

		[DataMember] public bool Enabled { get; set; } = true;

		/// <summary>
		/// The log folder (file targets; default: MFAPPLOGDIR or the temporary folder).
		/// </summary>
		[DataMember] public string Path { get; set; }

		/// <summary>
		/// Trace, Debug, Info, Warn, Error, Fatal.
		/// </summary>
		[DataMember] public string MinLevel { get; set; } = "Info";

		/// <summary>
		/// The log categories written (none: all loggers).
		/// </summary>
		[DataMember] public List<string> Categories { get; set; } = new List<string>();
	}

	/// <summary>
	/// The logging configuration.
	/// </summary>
	[DataContract]
	public class NLogLoggingConfiguration
	{
		[DataMember]
		[JsonConfEditor(Label = "Enabled", DefaultValue = false)]
		public bool Enabled { get; set; }

		[DataMember]
		public List<LogTargetConfiguration> LogTargets { get; set; } = new List<LogTargetConfiguration>();

		/// <summary>
		/// The kinds of sensitive data that may be logged.
		/// </summary>
		[DataMember]
		public SensitivityFlag AllowedSensitivity { get; set; }

		public IEnumerable<LogTargetConfiguration> GetAllLogTargetConfigurations()
		{
			return (LogTargets ?? new List<LogTargetConfiguration>()).Where(t => t != null);
		}
	}
}

namespace CyviRel.VAF.Configuration.Logging.NLog
{
	using CyviRel.VAF.Configuration.Logging;
	using CyviRel.VAF.Configuration.Logging.NLog.Configuration;

	/// <summary>
	/// Masks the values of event handler environments in logs.
	/// </summary>
	public class EventHandlerEnvironmentLogSensitivityFilter : ILogSensitivityFilter
	{
		public bool Handles(object value) => value is CyviRel.VAF.Common.EventHandlerEnvironment;

		public string Filter(object value, SensitivityFlag allowed)
		{
			var env = (CyviRel.VAF.Common.EventHandlerEnvironment)value;
			return $"{env.EventType} {env.ObjVer?.Type}-{env.ObjVer?.ID}-{env.ObjVer?.Version} user {env.CurrentUserID}";
		}
	}

	/// <summary>
	/// Masks task data in logs.
	/// </summary>
	public class TaskManagerEventArgsSensitivityFilter : ILogSensitivityFilter
	{
		public bool Handles(object value) => value is CyviRel.VAF.AppTasks.TaskInfo;

		public string Filter(object value, SensitivityFlag allowed)
		{
			var task = (CyviRel.VAF.AppTasks.TaskInfo)value;
			return $"{task.QueueID}/{task.TaskType}/{task.TaskID}";
		}
	}

	/// <summary>
	/// The log manager that hands on to NLog.
	/// </summary>
	public class NLogLogManager : LogManagerBase
	{
		private List<ILogSensitivityFilter> filters;

		public NLogLogManager()
		{
			filters = GetDefaultSensitivityFilters();
		}

		/// <summary>
		/// The filters applied to logged values.
		/// </summary>
		public virtual List<ILogSensitivityFilter> GetDefaultSensitivityFilters()
		{
			return new List<ILogSensitivityFilter>();
		}

		/// <summary>
		/// The scope properties available to layouts.
		/// </summary>
		public virtual List<string> GetDefaultCyviRelScopePropertiesForLayout()
		{
			return new List<string> { "mf-vault", "mf-user", "mf-activity" };
		}

		public override ILogger GetLogger(string name)
		{
			return new NLogLogger(global::NLog.LogManager.GetLogger(name), this);
		}

		public override void Initialize(Vault vault, object configuration)
		{
			filters = GetDefaultSensitivityFilters();
			UpdateConfiguration(configuration);
		}

		/// <summary>
		/// Applies a configuration to NLog: each enabled target (file or console) gets a rule per category (or one
		/// for all loggers) from its minimum level.
		/// </summary>
		public override void UpdateConfiguration(object configuration)
		{
			Configuration = configuration;
			var config = configuration as NLogLoggingConfiguration;
			AllowedSensitivity = config?.AllowedSensitivity ?? SensitivityFlag.None;
			var nlog = new global::NLog.Config.LoggingConfiguration();
			if (config != null && config.Enabled)
			{
				foreach (var target in config.GetAllLogTargetConfigurations().Where(t => t.Enabled))
				{
					global::NLog.Targets.Target nlogTarget;
					string name = string.IsNullOrEmpty(target.Name) ? "target" + nlog.AllTargets.Count : target.Name;
					if (string.Equals(target.TypeName, "Console", StringComparison.OrdinalIgnoreCase))
					{
						nlogTarget = new global::NLog.Targets.ConsoleTarget(name);
					}
					else
					{
						string folder = target.Path ?? Environment.GetEnvironmentVariable("MFAPPLOGDIR") ?? System.IO.Path.GetTempPath();
						nlogTarget = new global::NLog.Targets.FileTarget(name) { FileName = System.IO.Path.Combine(folder, name + ".log") };
					}
					nlog.AddTarget(nlogTarget);
					var level = global::NLog.LogLevel.FromString(string.IsNullOrEmpty(target.MinLevel) ? "Info" : target.MinLevel);
					var patterns = (target.Categories ?? new List<string>())
						.Select(LogCategory.Find).Where(c => c != null).SelectMany(c => c.Loggers).ToList();
					if (patterns.Count == 0)
						patterns.Add("*");
					foreach (var pattern in patterns)
						nlog.LoggingRules.Add(new global::NLog.Config.LoggingRule(pattern, level, nlogTarget));
				}
			}
			global::NLog.LogManager.Configuration = nlog;
		}

		public override void Shutdown()
		{
			global::NLog.LogManager.Flush();
		}

		internal object FilterValue(object value)
		{
			if (value is SensitiveData)
				return value;
			var filter = filters?.FirstOrDefault(f => f.Handles(value));
			return filter == null ? value : filter.Filter(value, AllowedSensitivity);
		}
	}

	/// <summary>
	/// An ILogger over an NLog logger.
	/// </summary>
	internal class NLogLogger : ILogger
	{
		private readonly global::NLog.Logger logger;
		private readonly NLogLogManager manager;

		public NLogLogger(global::NLog.Logger logger, NLogLogManager manager)
		{
			this.logger = logger;
			this.manager = manager;
		}

		public string Name => logger.Name;

		public void Trace(string message, Exception exception = null) => logger.Trace(exception, message);
		public void Debug(string message, Exception exception = null) => logger.Debug(exception, message);
		public void Info(string message, Exception exception = null) => logger.Info(exception, message);
		public void Warn(string message, Exception exception = null) => logger.Warn(exception, message);
		public void Error(string message, Exception exception = null) => logger.Error(exception, message);
		public void Fatal(string message, Exception exception = null) => logger.Fatal(exception, message);
		public void Warn(Exception exception, string message) => logger.Warn(exception, message);
		public void Error(Exception exception, string message) => logger.Error(exception, message);
		public void Debug(string message, params object[] parts) { if (logger.IsDebugEnabled) logger.Debug(message + string.Concat((parts ?? new object[0]).Select(manager.FilterValue))); }
		public void Trace(string message, params object[] parts) { if (logger.IsTraceEnabled) logger.Trace(message + string.Concat((parts ?? new object[0]).Select(manager.FilterValue))); }

		private string Format(string format, object[] args)
		{
			var filtered = (args ?? new object[0]).Select(manager.FilterValue).ToArray();
			return string.Format(CultureInfo.InvariantCulture, format, filtered);
		}

		public void TraceFormat(string format, params object[] args) { if (logger.IsTraceEnabled) logger.Trace(Format(format, args)); }
		public void DebugFormat(string format, params object[] args) { if (logger.IsDebugEnabled) logger.Debug(Format(format, args)); }
		public void InfoFormat(string format, params object[] args) { if (logger.IsInfoEnabled) logger.Info(Format(format, args)); }
		public void WarnFormat(string format, params object[] args) { if (logger.IsWarnEnabled) logger.Warn(Format(format, args)); }
		public void ErrorFormat(string format, params object[] args) { if (logger.IsErrorEnabled) logger.Error(Format(format, args)); }
	}
}
