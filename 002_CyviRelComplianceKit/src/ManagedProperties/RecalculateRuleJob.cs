using System;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.ManagedProperties
{
	[DataContract]
	public class RecalculateRuleJob
	{
		public CalculationRule Rule { get; private set; }

		/// <summary>
		/// Name of the rule this job relates to.
		/// </summary>
		[DataMember]
		public string RuleName => Rule?.Name ?? String.Empty;

		/// <summary>
		/// Current status of the rule job
		/// </summary>
		[DataMember]
		public PropertyRecalculationStatus Status { get; private set; }

		/// <summary>
		/// Timestamp for when the job was started
		/// </summary>
		[DataMember]
		public DateTime? Started { get; private set; }

		/// <summary>
		/// Timestamp for when the job was ended
		/// </summary>
		[DataMember]
		public DateTime? Ended { get; private set; }

		/// <summary>
		/// Total number of objects we are processing
		/// </summary>
		[DataMember]
		public int Processed { get; set; }

		/// <summary>
		/// Total number of objects where the calculation rule was applied (ie. matched the filter)
		/// </summary>
		[DataMember]
		public int Applicable { get; set; }

		/// <summary>
		/// Total number of objects where the property was added or changed
		/// </summary>
		[DataMember]
		public int Updated { get; set; }

		/// <summary>
		/// Only needed for deserialization
		/// </summary>
		public RecalculateRuleJob()
		{
		}

		/// <summary>
		/// Status starts as Queued; Rule is not a data member, so a deserialized instance has a
		/// null Rule and an empty RuleName.
		/// </summary>
		public RecalculateRuleJob(CalculationRule rule)
		{
			if (rule == null)
				throw new ArgumentNullException(nameof(rule));
			this.Status = PropertyRecalculationStatus.Queued;
			this.Rule = rule;
		}

		/// <summary>
		/// Update status for a run, changing it to 'running'
		/// </summary>
		public void Begin()
		{
			if (this.Status != PropertyRecalculationStatus.Queued)
				throw new System.InvalidOperationException();
			this.Status = PropertyRecalculationStatus.Running;
			this.Started = DateTime.Now;
		}

		/// <summary>
		/// Finalize as done
		/// </summary>
		public void SetCompleted()
		{
			// Completing a rule job that is not Running does nothing.
			if (this.Status != PropertyRecalculationStatus.Running)
				return;
			this.Status = PropertyRecalculationStatus.Completed;
			this.Ended = DateTime.Now;
		}

		/// <summary>
		/// Finalize as cancelled
		/// </summary>
		public void SetCanceled()
		{
			// The Queued test is already covered by the Running test; queued or finished rule jobs
			// are left unchanged.
			if (this.Status == PropertyRecalculationStatus.Queued || this.Status != PropertyRecalculationStatus.Running)
				return;
			this.Status = PropertyRecalculationStatus.Canceled;
			this.Ended = DateTime.Now;
		}

		/// <summary>
		/// Finalize as aborted
		/// </summary>
		public void SetAborted()
		{
			if (this.Status == PropertyRecalculationStatus.Queued || this.Status != PropertyRecalculationStatus.Running)
				return;
			this.Status = PropertyRecalculationStatus.Aborted;
			this.Ended = DateTime.Now;
		}

		/// <summary>
		/// Finalize as failed
		/// </summary>
		public void SetFailed()
		{
			// Only a running rule job can fail; any other state throws.
			if (this.Status != PropertyRecalculationStatus.Running)
				throw new System.InvalidOperationException();
			this.Status = PropertyRecalculationStatus.Failed;
			this.Ended = DateTime.Now;
		}

	}
}
