using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Configuration;
using Newtonsoft.Json.Linq;

namespace CyviRel.ComplianceKit.ManagedProperties
{
	[DataContract]
	public class RecalculatePropertyJob
	{
		/// <summary>
		/// Conveyer for the process owning this run
		/// </summary>
		public ITaskProcessingJob<RecalculatePropertyTaskDirective> TaskProcessorJob { get; set; }

		/// <summary>
		/// Reference back to the configuration this run is executing
		/// </summary>
		public AutoCalculatedProperty Definition { get; private set; }

		/// <summary>
		/// Target property definition
		/// </summary>
		[DataMember]
		public MFIdentifier PropertyDef { get; private set; }

		/// <summary>
		/// The current state of the run
		/// </summary>
		[DataMember]
		public PropertyRecalculationStatus Status { get; private set; }

		/// <summary>
		/// The user which requested the operation
		/// </summary>
		[DataMember]
		public int CreatedBy { get; private set; }

		/// <summary>
		/// Timestamp for when the job was created (ie. requested)
		/// </summary>
		[DataMember]
		public DateTime Created { get; private set; }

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
		/// All the rules comprising the property
		/// </summary>
		[DataMember]
		public IEnumerable<RecalculateRuleJob> RuleJobs { get; private set; }

		/// <summary>
		/// Total number of candidates we have considered
		/// </summary>
		[DataMember]
		public int Processed => RuleJobs.Select(r => r.Processed).Sum();

		/// <summary>
		/// Total number of objects where the calculation rule was applied (ie. matched the filter)
		/// </summary>
		[DataMember]
		public int Applicable => RuleJobs.Select(r => r.Applicable).Sum();

		/// <summary>
		/// Total number of objects where the property was added or changed
		/// </summary>
		[DataMember]
		public int Updated => RuleJobs.Select(r => r.Updated).Sum();

		/// <summary>
		/// Error which caused a failure.
		/// </summary>
		[DataMember]
		public System.Exception Error { get; private set; }

		/// <summary>
		/// Task ID of the task we are running
		/// </summary>
		public string TaskId { get; set; }

		/// <summary>
		/// Status starts as Queued; Begin must be called before any of the Set methods, which throw
		/// while still queued.
		/// </summary>
		public RecalculatePropertyJob(ITaskProcessingJob<RecalculatePropertyTaskDirective> taskProcessorJob, AutoCalculatedProperty acp)
		{
			if (taskProcessorJob == null)
				throw new ArgumentNullException(nameof(taskProcessorJob));
			if (acp == null)
				throw new ArgumentNullException(nameof(acp));

			this.TaskProcessorJob = taskProcessorJob;
			this.Status = PropertyRecalculationStatus.Queued;
			// Created comes from the task's activation timestamp in UTC, while Started and Ended
			// use local time, so compare them with care.
			this.Created = taskProcessorJob.TaskInfo.ActivationTimestamp.ToDateTime(DateTimeKind.Utc);
			this.Definition = acp;
			this.PropertyDef = taskProcessorJob.Directive.PropertyDef;
			this.CreatedBy = taskProcessorJob.Directive.UserId;
			this.TaskId = taskProcessorJob.TaskInfo.TaskID;
			var ruleRefs = taskProcessorJob.Directive.Rules;
			// An empty or missing rule list in the directive selects every rule; otherwise only
			// rules whose names appear in it, kept in configuration order rather than priority
			// order.
			this.RuleJobs = acp.CalculationRules.Where(r => ruleRefs == null || ruleRefs.Length == 0 || ruleRefs.Contains(r.Name))
				.Select(r => new RecalculateRuleJob(r)).ToArray();
		}

		/// <summary>
		/// Update status for a run, changing it to 'running'
		/// </summary>
		public void Begin()
		{
			// Begin is allowed only once, from Queued; a second call throws.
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
			if (this.Status == PropertyRecalculationStatus.Queued)
				throw new System.InvalidOperationException();
			// Finishing is idempotent: once the job has left Running, further Set calls are
			// ignored instead of overwriting the first outcome.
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
			if (this.Status == PropertyRecalculationStatus.Queued)
				throw new System.InvalidOperationException();
			if (this.Status != PropertyRecalculationStatus.Running)
				return;
			// Only rule jobs still Running change to Canceled; finished or still queued rule jobs
			// keep their status.
			foreach (var r in RuleJobs)
				r.SetCanceled();
			this.Status = PropertyRecalculationStatus.Canceled;
			this.Ended = DateTime.Now;
		}

		/// <summary>
		/// Finalize as aborted
		/// </summary>
		public void SetAborted()
		{
			if (this.Status == PropertyRecalculationStatus.Queued)
				throw new System.InvalidOperationException();
			if (this.Status != PropertyRecalculationStatus.Running)
				return;
			foreach (var r in RuleJobs)
				r.SetAborted();
			this.Status = PropertyRecalculationStatus.Aborted;
			this.Ended = DateTime.Now;
		}

		/// <summary>
		/// Finalize as failed
		/// </summary>
		/// <param name="ruleJob"></param>
		/// <param name="err"></param>
		public void SetFailed(RecalculateRuleJob ruleJob, System.Exception err)
		{
			// Unlike the other finalizers this throws when not Running, so a failure can be
			// recorded only once and only during a run.
			if (this.Status != PropertyRecalculationStatus.Running)
				throw new System.InvalidOperationException();
			// The failing rule is marked Failed first, so the cancel loop that follows leaves it
			// alone and cancels only the other running rules.
			ruleJob.SetFailed();
			foreach (var r in RuleJobs)
				r.SetCanceled();
			this.Status = PropertyRecalculationStatus.Failed;
			this.Ended = DateTime.Now;
			this.Error = err;
		}

		/// <summary>
		/// Report on new job status
		/// </summary>
		public void UpdateStatus()
		{
			// Turning off throw-on-update makes progress reporting not raise on a cancel or abort
			// signal; CanContinue is where those signals are checked.
			this.TaskProcessorJob.ThrowOnUpdateBehavior = CyviRel.VAF.AppTasks.JobThrowOnUpdateFlags.None;
			// The whole job is serialized as the task's user data, including the summed counts and
			// any Error.
			this.TaskProcessorJob.Update(userData: JObject.FromObject(this));
		}

		/// <summary>
		/// Check for cancel events, get out of running state
		/// </summary>
		/// <returns></returns>
		public bool CanContinue()
		{
			// Cancellation is checked before abort, so when both are requested the run ends as
			// Canceled.
			if (this.TaskProcessorJob.IsTaskCancellationRequested)
				this.SetCanceled();
			else if (this.TaskProcessorJob.IsJobAbortRequested)
				this.SetAborted();

			// Returns false for any non-running state, including one already finalized before this
			// call.
			return this.Status == PropertyRecalculationStatus.Running;
		}
	}
}
