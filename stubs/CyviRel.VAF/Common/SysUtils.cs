// Stand-in for the application framework (CyviRel.VAF): SysUtils, reporting to the event log (here: the process's
// trace output and an in-memory list that tests can read) and small file helpers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace CyviRel.VAF.Common
{
	/// <summary>
	/// An entry written through <see cref="SysUtils"/>.
	/// </summary>
	public class ReportedEvent
	{
		public DateTime Time { get; set; }
		public string Source { get; set; }
		public string Message { get; set; }
		public EventLogEntryType Type { get; set; }

		public override string ToString()
		{
			return $"{Time:O} {Type} [{Source}] {Message}";
		}
	}

	/// <summary>
	/// Event log reporting and helpers.
	/// </summary>
	public static class SysUtils
	{
		/// <summary>
		/// The event source used when the caller names none.
		/// </summary>
		public const string DefaultEventSourceIdentifier = "CyviRel Vault Application";

		private static readonly List<ReportedEvent> reported = new List<ReportedEvent>();

		/// <summary>
		/// Everything reported since the process started (or <see cref="ClearReportedEvents"/>).
		/// </summary>
		public static IReadOnlyList<ReportedEvent> ReportedEvents
		{
			get
			{
				lock (reported)
					return reported.ToArray();
			}
		}

		public static void ClearReportedEvents()
		{
			lock (reported)
				reported.Clear();
		}

		public static void ReportToEventLog(string eventLogSource, string message, EventLogEntryType type)
		{
			var entry = new ReportedEvent { Time = DateTime.UtcNow, Source = eventLogSource ?? DefaultEventSourceIdentifier, Message = message ?? "", Type = type };
			lock (reported)
				reported.Add(entry);
			Trace.WriteLine(entry.ToString());
		}

		public static void ReportToEventLog(string message, EventLogEntryType type)
		{
			ReportToEventLog(DefaultEventSourceIdentifier, message, type);
		}

		public static void ReportErrorToEventLog(Exception exception)
		{
			ReportToEventLog(DefaultEventSourceIdentifier, Describe(exception), EventLogEntryType.Error);
		}

		/// <param name="sourceOrMessage">The event source, or a message (both are written).</param>
		public static void ReportErrorToEventLog(string sourceOrMessage, Exception exception)
		{
			ReportToEventLog(DefaultEventSourceIdentifier, sourceOrMessage + "\n" + Describe(exception), EventLogEntryType.Error);
		}

		public static void ReportErrorToEventLog(string source, string message)
		{
			ReportToEventLog(source, message, EventLogEntryType.Error);
		}

		public static void ReportErrorToEventLog(string source, string message, Exception exception)
		{
			ReportToEventLog(source, message + "\n" + Describe(exception), EventLogEntryType.Error);
		}

		public static void ReportErrorMessageToEventLog(string message)
		{
			ReportToEventLog(DefaultEventSourceIdentifier, message, EventLogEntryType.Error);
		}

		public static void ReportErrorMessageToEventLog(string message, Exception exception)
		{
			ReportToEventLog(DefaultEventSourceIdentifier, message + "\n" + Describe(exception), EventLogEntryType.Error);
		}

		public static void ReportErrorMessageToEventLog(string source, string message)
		{
			ReportToEventLog(source, message, EventLogEntryType.Error);
		}

		public static void ReportErrorMessageToEventLog(string source, string message, Exception exception, EventLogEntryType type = EventLogEntryType.Error)
		{
			ReportToEventLog(source, message + "\n" + Describe(exception), type);
		}

		public static void ReportWarningToEventLog(string source, string message)
		{
			ReportToEventLog(source, message, EventLogEntryType.Warning);
		}

		public static void ReportWarningToEventLog(string source, string message, Exception exception)
		{
			ReportToEventLog(source, message + "\n" + Describe(exception), EventLogEntryType.Warning);
		}

		public static void ReportInfoToEventLog(string message)
		{
			ReportToEventLog(DefaultEventSourceIdentifier, message, EventLogEntryType.Information);
		}

		public static void ReportInfoToEventLog(string source, string message)
		{
			ReportToEventLog(source, message, EventLogEntryType.Information);
		}

		/// <summary>
		/// Deletes a file or a folder (with its contents) if it exists.
		/// </summary>
		public static void DeleteFromDisk(string path)
		{
			if (string.IsNullOrEmpty(path))
				return;
			if (File.Exists(path))
			{
				File.SetAttributes(path, FileAttributes.Normal);
				File.Delete(path);
			}
			else if (Directory.Exists(path))
			{
				Directory.Delete(path, true);
			}
		}

		private static string Describe(Exception exception)
		{
			return exception == null ? "" : exception.ToString();
		}
	}
}
