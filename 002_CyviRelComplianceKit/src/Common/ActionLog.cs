/*
 * Keeps only the newest entries: once the count reaches MaxCapacity, each Add drops the oldest
 * item before enqueueing, and the exception overload stores data paired with failure details.
 */
using System;
using System.Collections.Generic;
using CyviRel.VAF.MultiserverMode;

namespace CyviRel.ComplianceKit.Common
{
	public class ActionLog : Queue<object>
	{
		private int MaxCapacity { get; set; }

		public ActionLog(int capacity)
		{
			this.MaxCapacity = capacity;
		}

		public void Add(object data)
		{
			if (this.Count == this.MaxCapacity)
				this.Dequeue();

			this.Enqueue(data);
		}

		public void Add(object data, Exception ex)
		{
			if (this.Count == this.MaxCapacity)
				this.Dequeue();

			this.Enqueue(new { data, ex = FailureInfo.From(ex, "") });
		}
	}
}
