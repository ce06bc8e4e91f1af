/*
 * Copies the fields of an application task record into a plain object with settable properties,
 * rebuilding its two timestamps as UTC values.
 */
using CyviRelAPI;
using System;

namespace CyviRel.ComplianceKit.ManagedProperties
{
	public class AppTaskReport
	{
		public AppTaskReport(ApplicationTaskInfo appTaskInfo)
		{
			// A null record leaves every property at its default: null strings and data, and
			// DateTime.MinValue for both timestamps.
			if (appTaskInfo != null)
			{
				this.QueueId = appTaskInfo.QueueID;
				this.Data = appTaskInfo.TaskData;
				this.TaskId = appTaskInfo.TaskID;
				this.TaskType = appTaskInfo.TaskType;
				this.Progress = appTaskInfo.Progress;

				// Rebuilding the value from its parts drops the milliseconds and marks it as UTC
				// without shifting the clock value, so 10:15:30.750 becomes 10:15:30 UTC.
				this.LatestActivityTimestamp = new DateTime(
					appTaskInfo.LatestActivityTimestamp.Year,
					appTaskInfo.LatestActivityTimestamp.Month,
					appTaskInfo.LatestActivityTimestamp.Day,
					appTaskInfo.LatestActivityTimestamp.Hour,
					appTaskInfo.LatestActivityTimestamp.Minute,
					appTaskInfo.LatestActivityTimestamp.Second,
					DateTimeKind.Utc);
				this.ActivationTimestamp = new DateTime(
					appTaskInfo.ActivationTimestamp.Year,
					appTaskInfo.ActivationTimestamp.Month,
					appTaskInfo.ActivationTimestamp.Day,
					appTaskInfo.ActivationTimestamp.Hour,
					appTaskInfo.ActivationTimestamp.Minute,
					appTaskInfo.ActivationTimestamp.Second,
					DateTimeKind.Utc);
			}
		}
		
		public string QueueId { get; set; }

		public string TaskId { get; set; }

		public byte[] Data { get; set; }

		public string Progress { get; set; }

		public string TaskType { get; set; }

		public DateTime ActivationTimestamp { get; set; }

		public DateTime LatestActivityTimestamp { get; set; }
	}
}
