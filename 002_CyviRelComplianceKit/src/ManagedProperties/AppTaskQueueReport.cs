/*
 * Groups recalculation task entries into five buckets by queue state (waiting, in progress,
 * canceled, failed and completed) alongside a flag for a requested cancelation.
 */
using CyviRel.VAF.AppTasks;
using System.Collections.Generic;

namespace CyviRel.ComplianceKit.ManagedProperties
{
	public class AppTaskQueueReport
	{
		/// <summary>
		/// Every list starts empty rather than null, so callers can add to or count any bucket
		/// straight after construction.
		/// </summary>
		public AppTaskQueueReport()
		{
			this.Waiting = new List<TaskInfo<RecalculatePropertyTaskDirective>>();
			this.InProgress = new List<TaskInfo<RecalculatePropertyTaskDirective>>();
			this.Canceled = new List<TaskInfo<RecalculatePropertyTaskDirective>>();
			this.Failed = new List<TaskInfo<RecalculatePropertyTaskDirective>>();
			this.Completed = new List<TaskInfo<RecalculatePropertyTaskDirective>>();
		}

		public List<TaskInfo<RecalculatePropertyTaskDirective>> Waiting { get; set; }

		public List<TaskInfo<RecalculatePropertyTaskDirective>> InProgress { get; set; }

		public List<TaskInfo<RecalculatePropertyTaskDirective>> Canceled { get; set; }

		public List<TaskInfo<RecalculatePropertyTaskDirective>> Failed { get; set; }

		public List<TaskInfo<RecalculatePropertyTaskDirective>> Completed { get; set; }

		public bool CancelationRequested { get; set; }
	}
}
