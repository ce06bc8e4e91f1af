/*
 * Recalculates configured auto-calculated property values on objects in three ways: inline during
 * check-in and set-properties events, on demand for one object through a vault extension method,
 * and in bulk through a concurrent task queue. The event and extension paths each loop over
 * Config.AutoCalculatedProperties, call Calculate per entry, and collect the changed values so
 * they are saved once. A MultiChangePreventor keyed by
 * TRANSKEY_DISABLE_PROPERTIES_AUTO_CALCULATION links the two. UpdateAutomaticProperties marks the
 * object while it checks in, and the event handler skips objects that are marked. The queue
 * methods add, inspect and cancel RecalculateProperty tasks, and share lastCanceledTask so the
 * status report can flag a cancellation pending on the running task.
 */
using CyviRel.ComplianceKit.Common;
using CyviRel.VAF;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Domain.Updates;
using CyviRel.VAF.Configuration.Logging;
using CyviRelAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ComplianceKit.ManagedProperties
{
	partial class ManagedPropertiesModule
	{
		/// <summary>
		/// Writes results straight onto the version being saved, without a check-out of its own;
		/// the set-properties trigger is filtered out by the checks below.
		/// </summary>
		[EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize, Priority = -9999, FilterOptions = MFEventFilterOptions.DirectAndIndirectEvents)]
		[EventHandler(MFEventHandlerType.MFEventHandlerBeforeSetProperties, Priority = -9999, FilterOptions = MFEventFilterOptions.DirectAndIndirectEvents)]
		public void AutoCalculatePropertyValues(EventHandlerEnvironment env)
		{
			// Only a null list returns here; an empty list falls through to a loop that saves
			// nothing.
			if (Config.AutoCalculatedProperties == null)
				return;

			// Check if we should ignore this event
			if (env.EventType == MFEventHandlerType.MFEventHandlerBeforeSetProperties)
			{
				// The handler saves properties itself, so set-properties events are ignored when
				// only check-in should trigger calculation or when the session's license or the
				// object's ACL forbids editing.
				if (Config.OnlyCalculateOnCheckIn || 
					!env.CurrentUserSessionInfo.LicenseAllowsModifications ||
					!env.CurrentUserSessionInfo.CheckObjectAccess(env.ObjVerEx.ACL, MFObjectAccess.MFObjectAccessEdit))
					return;
			}

			// The tracer exists only in debug mode; every later use goes through ?. and is a no-op
			// otherwise.
			var tracer = Config.Debug ? new SimpleTracer(ModuleManager.ExecutionTracer, env) : null;

			// An object marked under this key, e.g. by UpdateAutomaticProperties around its own
			// check-in, is skipped so the calculation does not run again inside that save.
			if (MultiChangePreventor.CanBeUsed(env) && new MultiChangePreventor(env, TRANSKEY_DISABLE_PROPERTIES_AUTO_CALCULATION ).AlreadyChanged(env.ObjVerEx.ObjID))
			{
				logger.Debug($"Skipping property auto-calculation due to recurssion.");
				tracer?.Event("Skipping property auto-calculation due to recurssion.");
				return;
			}

			logger.Trace($"Auto-Calculating all properties.");

			// Calculate returns whether it changed the object; the new value is then read back
			// from the object, and Add(-1, ...) appends it.
			var propertiesToBeSaved = new PropertyValues();
			foreach (var autoCalcProp in Config.AutoCalculatedProperties)
			{
				using (tracer?.StartDisposable($"Processing ACP: {autoCalcProp.Property.ID}"))
				{
					var modified = autoCalcProp.Calculate(env.ObjVerEx, env.CurrentUserID, tracer);
					if (modified)
					{
						propertiesToBeSaved.Add(-1, env.ObjVerEx.GetProperty(autoCalcProp.Property));
					}
				}
			}

			if (propertiesToBeSaved.Count != 0)
			{
				logger.Trace($"Saving modified auto-calculated properties.");
				// When the Class property is among the changed values, each value is set on the
				// object one by one and the object is saved with SaveProperties(null); otherwise
				// only the collected values are passed.
				if (propertiesToBeSaved.IndexOf((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass) != -1)
				{
					foreach (PropertyValue item in propertiesToBeSaved)
					{
						env.ObjVerEx.SetProperty(item);
					}
					env.ObjVerEx.SaveProperties(null);
				}
				else
				{
					env.ObjVerEx.SaveProperties(propertiesToBeSaved);
				}
				env.ObjVerEx.SetModifiedBy(env.CurrentUserID);
				logger.Trace($"Auto-calculated properties saved.");
			}
			else logger.Trace($"No auto-calculated properties modified.");
		}

		/// <summary>
		/// Recalculates the latest version of the object whose ID string is InputParams[1]. It
		/// checks the object out and in itself, and returns "true" only when a value changed and
		/// was saved.
		/// </summary>
		[VaultExtensionMethod("UpdateAutomaticProperties")]
		public string UpdateAutomaticProperties(EventHandlerEnvironment env)
		{
			// Index 0 holds the method name, per the message, so at least two entries are
			// required.
			if (env.InputParams == null || env.InputParams.Count < 2)
				throw new ArgumentException("Two arguments expected. 1. MethodName, 2. ObjID");
			// With no configured auto-calculated properties the method returns "false" without
			// reading the object.
			if (!Config.AutoCalculatedProperties.IsNullOrEmpty())
			{
				var targetObjID = MFUtils.ParseObjIDString(env.InputParams[1]);
				var targetEx = ObjVerEx.Latest(env.Vault, targetObjID);
				using (LogManager.Current.ThreadContext.Set("mf-objver", targetEx.ObjVer))
				{
					logger.Debug($"Auto-calculating all properties.");

					var tracer = Config.Debug ? new SimpleTracer(ModuleManager.ExecutionTracer, env) : null;

					var propertiesToBeSaved = new PropertyValues();
					foreach (var autoCalcProp in Config.AutoCalculatedProperties)
					{
						using (tracer?.StartDisposable($"Processing ACP: {autoCalcProp.Property.ID}"))
						{
							var modified = autoCalcProp.Calculate(targetEx, env.CurrentUserID, tracer);
							if (modified)
							{
								propertiesToBeSaved.Add(-1, targetEx.GetProperty(autoCalcProp.Property));
							}
						}
					}

					if (propertiesToBeSaved.Count > 0)
					{
						logger.Debug($"Saving auto-calculated properties.");

						// The mark makes AutoCalculatePropertyValues, raised by the CheckIn below,
						// skip this object instead of recalculating it a second time.
						MultiChangePreventor preventer = null;
						if (MultiChangePreventor.CanBeUsed(env))
						{
							preventer = new MultiChangePreventor(env, TRANSKEY_DISABLE_PROPERTIES_AUTO_CALCULATION);
							preventer.Add(targetObjID);
						}

						// If anything after the check-out throws, the check-out is force-undone
						// with retries and the original exception is rethrown.
						targetEx.CheckOut();
						try
						{
							targetEx.SaveProperties(propertiesToBeSaved);
							targetEx.SetModifiedBy(env.CurrentUserID);
							targetEx.CheckIn();

							logger.Trace($"Auto-calculated properties saved.");

							if (preventer != null)
							{
								// The mark is cleared only after a successful check-in.
								preventer.Remove(targetObjID);
							}
							return "true";
						}
						catch (Exception)
						{
							FailableHelper.RetryActionSafe(() => { targetEx.ForceUndoCheckout(); });
							throw;
						}
					}
					else
					{
						logger.Trace($"No auto-calculated properties modified.");
						return "false";
					}
				}
			}
			return "false";
		}

		/// <summary>
		/// Tasks on this queue may run concurrently.
		/// </summary>
		[TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFProcessingBehaviorConcurrent)]
		public const string QueueId = "M-Files.ComplianceKit.ManagedProperties";
		public const string RecalculatePropertyTaskId = "RecalculateProperty";

		/// <summary>
		/// InputParams[1] is the property definition reference and any further entries are rule
		/// names. Example: with defined rules A and B, passing no names queues both, and passing
		/// "C" returns "Unknown rule(s): C" without queuing.
		/// </summary>
		[VaultExtensionMethod("QueueRecalculatePropertyJob")]
		public string QueueRecalculatePropertyJob(EventHandlerEnvironment env)
		{
			if (env.InputParams == null || env.InputParams.Count < 2)
				throw new ArgumentException("Two arguments expected. 1. MethodName, 2. PropertyDef reference, [... Rule Names]");
			if (Config?.Enabled != true || this.TaskManager == null)
				throw new Exception("No configured Auto Calculated Properties.");

			var autoCalculatedProperty = this.GetAutoCalculatedProperty(env.InputParams[1]);
			var rules = env.InputParams.Skip(2).ToArray();
			var definedRules = autoCalculatedProperty.CalculationRules
				.Select(r => r.Name)
				.ToArray();
			var illegals = rules.Where(r => !definedRules.Contains(r)).ToArray();
			if (illegals.Length > 0)
				return "Unknown rule(s): " + string.Join(", ", illegals);
			if (rules.Length == 0)
				rules = definedRules;

			// A waiting or in-progress job whose rules already cover the requested ones makes this
			// call return "Already Queued".
			if (this.IsAlreadyInQueue(autoCalculatedProperty, rules))
				return "Already Queued";

			// The property reference is stored as the raw input string and resolved again when the
			// task is processed.
			RecalculatePropertyTaskDirective taskDirective = new RecalculatePropertyTaskDirective
			{
				UserId = env.CurrentUserID,
				PropertyDef = env.InputParams[1],
				Rules = rules
			};
			return this.TaskManager.AddTask(env.Vault, ManagedPropertiesModule.QueueId, RecalculatePropertyTaskId, taskDirective);
		}

		/// <summary>
		/// Empty or null rule lists, on either side, stand for all of the property's rules.
		/// Example: with {A,B} queued, a request for {A} returns true and a request for {A,C}
		/// returns false.
		/// </summary>
		private bool IsAlreadyInQueue(AutoCalculatedProperty acp, string[] rules)
		{
			var jobs = new TaskQuery().Queue(QueueId).TaskType(RecalculatePropertyTaskId).TaskState(MFTaskState.MFTaskStateWaiting, MFTaskState.MFTaskStateInProgress).FindTasks<RecalculatePropertyTaskDirective>(this.TaskManager);
			if (jobs.Count == 0)
				return false;

			var allRules = acp.CalculationRules.Select(r => r.Name).ToArray();
			var definedRules = rules == null || rules.Length == 0 ? new HashSet<string>(allRules) : new HashSet<string>(rules);

			foreach (var job in jobs)
			{
				// Each job's stored reference is resolved against the vault so it can be compared
				// by ID with the property.
				var propDef = new MFIdentifier(job.Directive.PropertyDef).Resolve(this.PermanentVault, typeof(PropertyDef));
				if (propDef.ID == (int)acp.Property)
				{
					var queuedRules = job.Directive.Rules == null || job.Directive.Rules.Length == 0 ? new HashSet<string>(allRules) : new HashSet<string>(job.Directive.Rules);
					if (definedRules.IsSubsetOf(queuedRules))
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// With no retries or requeues, each queued task runs at most once.
		/// </summary>
		[TaskProcessor(QueueId, RecalculatePropertyTaskId, MaxRetries = 0, MaxRequeues = 0, TransactionMode = TransactionMode.Unsafe)]
		private void ProcessRecalculatePropertyTask(ITaskProcessingJob<RecalculatePropertyTaskDirective> job)
		{
			var acp = this.GetAutoCalculatedProperty(job.Directive.PropertyDef);
			var pJob = new RecalculatePropertyJob(job, acp);
			var runner = new AutoCalculatedPropertyBackgroundRunner(this.PermanentVault);
			runner.Recalculate(pJob);

			// Canceled and aborted outcomes are raised through the job's own throw helpers. A
			// failure throws with the first failed rule's name, or "?" if no rule job is marked
			// failed, and carries the runner's error as the inner exception.
			if (pJob.Status == PropertyRecalculationStatus.Canceled)
				job.ThrowIfTaskCancellationRequested();
			if (pJob.Status == PropertyRecalculationStatus.Aborted)
				job.ThrowIfJobAbortRequested();
			if (pJob.Status == PropertyRecalculationStatus.Failed)
			{
				var failedRule = pJob.RuleJobs.FirstOrDefault(rj => rj.Status == PropertyRecalculationStatus.Failed)?.RuleName ?? "?";
				throw new Exception($"Updating auto-caclucated property failed. Property: {pJob.PropertyDef.Alias}, Rule:{failedRule}", pJob.Error);
			}
		}

		/// <summary>
		/// Shared by the event handler and UpdateAutomaticProperties so that both use the same
		/// recursion marker.
		/// </summary>
		private const string TRANSKEY_DISABLE_PROPERTIES_AUTO_CALCULATION = "DisablePropertyAutoCalculations";

		/// <summary>
		/// Returns every task on the queue as JSON, grouped by state. Tasks in any other state are
		/// left out. CancelationRequested is set when an in-progress task's ID equals the last ID
		/// cancelled by this instance.
		/// </summary>
		[VaultExtensionMethod("GetPropertyRecalculationJobStatus")]
		public string GetPropertyRecalculationJobStatus(EventHandlerEnvironment env)
		{
			var tasks = new TaskQuery().Queue(QueueId).TaskType(RecalculatePropertyTaskId).FindTasks<RecalculatePropertyTaskDirective>(this.TaskManager);
			var statusInfo = new AppTaskQueueReport();
			foreach (var task in tasks)
			{
				if (task.State == MFTaskState.MFTaskStateWaiting)
				{
					statusInfo.Waiting.Add(task);
				}
				else if (task.State == MFTaskState.MFTaskStateCanceled)
				{
					statusInfo.Canceled.Add(task);
				}
				else if (task.State == MFTaskState.MFTaskStateFailed)
				{
					statusInfo.Failed.Add(task);
				}
				else if (task.State == MFTaskState.MFTaskStateCompleted)
				{
					statusInfo.Completed.Add(task);
				}
				else if (task.State == MFTaskState.MFTaskStateInProgress)
				{
					statusInfo.InProgress.Add(task);
					if (lastCanceledTask == task.TaskId)
						statusInfo.CancelationRequested = true;
				}
			}
			return JsonConvert.SerializeObject(statusInfo);
		}


		/// <summary>
		/// Cancels only the first in-progress task found, records its ID and returns it, or returns
		/// "" when none is running.
		/// </summary>
		[VaultExtensionMethod("CancelActivePropertyRecalculationJob")]
		public string CancelActivePropertyRecalculationJob(EventHandlerEnvironment env)
		{
			string taskId;
			foreach (string t in TaskHelper.GetTaskIDs(this.PermanentVault, ManagedPropertiesModule.QueueId, MFTaskState.MFTaskStateInProgress))
			{
				taskId = t;

				this.TaskManager.CancelActiveTask(this.PermanentVault, taskId);
				this.lastCanceledTask = taskId;
				return taskId;
			}
			return "";
		}

		/// <summary>
		/// Cancels waiting tasks first and then the active one; the result is a JSON array of all
		/// cancelled IDs.
		/// </summary>
		[VaultExtensionMethod("CancelAllPropertyRecalculationJobs")]
		public string CancelAllPropertyRecalculationJobs(EventHandlerEnvironment env)
		{
			var canceledTasks = new List<string>();
			var waitingTasks = TaskHelper.GetTaskIDs(this.PermanentVault, ManagedPropertiesModule.QueueId, MFTaskState.MFTaskStateWaiting);
			canceledTasks.AddRange(this.TaskManager.CancelWaitingTasks(this.PermanentVault, waitingTasks.Cast<string>()));

			var canceledTask = this.CancelActivePropertyRecalculationJob(env);
			if (!string.IsNullOrEmpty(canceledTask))
				canceledTasks.Add(canceledTask);
			return JsonConvert.SerializeObject(canceledTasks);
		}

		/// <summary>
		/// Kept only in this instance's memory, so it does not survive the instance being
		/// recreated.
		/// </summary>
		private string lastCanceledTask = null;

		public override void Start()
		{
			base.Start();
			// Without auto-calculated properties the queue is detached, which the inline comment
			// says clears old tasks.
			if (Config.AutoCalculatedProperties.IsNullOrEmpty())
				this.TaskManager.DetachQueueAsync(ManagedPropertiesModule.QueueId);  // Clean up old tasks
			// Bindings and calculated properties are initialized only when the module is enabled
			// and the configuration is valid. The flag passed is true unless OptimizeFilters is
			// explicitly false.
			if (Config.Enabled && Config.Valid())
			{
				if (Config.Properties != null)
				{
					foreach (var binding in Config.Properties)
					{
						binding.Initialize(PermanentVault, !(Config.OptimizeFilters == false));
					}
				}
				if (Config.AutoCalculatedProperties != null)
				{
					foreach (var autoCalculated in Config.AutoCalculatedProperties)
					{
						autoCalculated.Initialize(PermanentVault, !(Config.OptimizeFilters == false));
					}
				}
			}
		}

		/// <summary>
		/// Resolves the identifier in place against the vault and returns the first configured
		/// entry with a matching property ID. It throws if the property is unknown or has no
		/// auto-calculated definition.
		/// </summary>
		public AutoCalculatedProperty GetAutoCalculatedProperty(MFIdentifier prop)
		{
			prop.Resolve(PermanentVault, typeof(PropertyDef));
			if (!prop.IsResolved)
				throw new Exception($"Property definition \"{prop}\" not found.");
			var findResult = Config.AutoCalculatedProperties.FirstOrDefault(p => p.Property.ID == prop.ID);
			if (findResult == null)
				throw new Exception($"No auto-calculated property definition defined for property \"{prop}\".");
			return findResult;
		}
	}
}
