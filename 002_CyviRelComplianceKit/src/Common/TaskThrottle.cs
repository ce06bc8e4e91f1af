/*
 * Limits how many tasks run at once. It starts each queued, not-yet-started task itself, and only
 * when fewer than capacity tracked tasks are still running. WaitAll closes the throttle to new
 * tasks and blocks until everything queued has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.ComplianceKit.Common
{
	public class TaskThrottle
	{
		private int capacity;

		private List<Task> tasks;

		private bool canAdd = true;

		public TaskThrottle(int capacity = 2)
		{
			this.capacity = capacity;
			tasks = new List<Task>(capacity + 1);
		}

		public void Queue(Task task, CancellationToken cancelationToken = default(CancellationToken))
		{
			if (task.Status != TaskStatus.Created)
			{
				throw new InvalidOperationException("Task has been started.");
			}
			if (!canAdd)
			{
				throw new InvalidOperationException("Tasks can no longer be queued.");
			}
			cancelationToken.ThrowIfCancellationRequested();
			lock (tasks)
			{
				if (!canAdd)
				{
					throw new InvalidOperationException("Tasks can no longer be queued.");
				}
				if (tasks.Count >= capacity)
				{
					tasks.RemoveAll((Task t) => t.IsCompleted);
				}
				if (tasks.Count >= capacity)
				{
					// Blocks while holding the lock, so other Queue callers wait as well. After
					// any one task finishes, the new task is added; finished entries stay in the
					// list until the next prune.
					Task.WaitAny(tasks.ToArray(), cancelationToken);
				}
				cancelationToken.ThrowIfCancellationRequested();
				tasks.Add(task);
				task.Start();
			}
		}

		public void WaitAll()
		{
			lock (tasks)
			{
				canAdd = false;
				Task.WaitAll(tasks.ToArray());
			}
		}
	}
}
