/*
 * Helpers for task processors: a short label for the server that holds a task, and an assignment
 * of a job to a processor that tolerates one COM error.
 */
using System;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common;
using CyviRel.VAF.MultiserverMode;

namespace CyviRel.ComplianceKit.Common
{
	public static class TaskProcessorExtensions
	{
		public static string ShortServerId(this TaskInfo taskInfo)
		{
			if (taskInfo == null)
			{
				return "?";
			}
			if (Guid.TryParse(taskInfo.Status?.ServerGuid, out var result))
			{
				// Takes the first 8 hex digits of the hyphenated GUID and uppercases them. A value
				// that is not a GUID falls back to the server name, which may be null.
				return result.ToString("D").Substring(0, 8).ToUpper();
			}
			return taskInfo.Status?.ServerName;
		}

		public static bool TryAssignToProcessor<TSettings>(this TaskProcessorBase<TSettings> processor, TaskProcessorJob job, bool appendRemarks = true) where TSettings : AppTaskProcessorSettings
		{
			try
			{
				processor.UpdateTaskAsAssignedToProcessor(job, appendRemarks);
			}
			catch (Exception exception)
			{
				// Only the separated-RCW COM error is swallowed; it is written to the event log
				// and reported as false. Any other exception propagates.
				if (FailableHelper.IsComObjectSeparatedFromRcwError(exception))
				{
					SysUtils.ReportErrorMessageToEventLog(QMSCore.EventSourceId, exception);
					return false;
				}
				throw;
			}
			return true;
		}
	}
}
