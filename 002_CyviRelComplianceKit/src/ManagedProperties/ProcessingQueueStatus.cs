using System.Collections.Generic;

namespace CyviRel.ComplianceKit.ManagedProperties
{
	/// <summary>
	/// Snapshot of the recalculation queue: the active job, the pending jobs in order, and recent
	/// jobs with the newest on top.
	/// </summary>
	public class ProcessingQueueStatus
	{
		/// <summary>
		/// The operation currently being processed, if any.
		/// </summary>
		public RecalculatePropertyJob Active { get; private set; }

		/// <summary>
		/// Pending operations
		/// </summary>
		public Queue<RecalculatePropertyJob> Queued { get; private set; }

		/// <summary>
		/// History of recent operations, whether the run succeeded or not.
		/// </summary>
		public Stack<RecalculatePropertyJob> Completed { get; private set; }

		/// <summary>
		/// Values are stored as passed; any of them may be null.
		/// </summary>
		public ProcessingQueueStatus(RecalculatePropertyJob active, Queue<RecalculatePropertyJob> queued, Stack<RecalculatePropertyJob> completed)
		{
			this.Active = active;
			this.Queued = queued;
			this.Completed = completed;
		}
	}
}
