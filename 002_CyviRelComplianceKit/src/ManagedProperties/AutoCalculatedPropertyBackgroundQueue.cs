/*
 * Recalculates auto-calculated properties as background jobs, running one job at a time. Enqueue
 * resolves the property, finds its definition and queues a job. TryStartNextJob moves the head of
 * the queue into activeJob and runs Recalculate on a task; that task's continuation pushes the job
 * onto the completed stack and starts the next one. Recalculate goes through each rule, and
 * RecalculateRule searches the vault in segments, computes values and saves them with a check-out
 * and a minor-version check-in. The active job and task and the queued and completed collections
 * are all guarded by lockObj, and GetStatus serializes a snapshot of them as JSON.
 */
using CyviRel.ComplianceKit.Common;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.MultiserverMode;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyviRel.ComplianceKit.ManagedProperties
{
    public class AutoCalculatedPropertyBackgroundQueue
    {
        private Vault vault;
        /// <summary>
        /// Definitions this queue can recalculate. Enqueue looks one up here by property ID.
        /// </summary>
        private AutoCalculatedProperty[] acps;
        private SequentialTaskProcessor sequentialTaskProcessor;
        /// <summary>
        /// Null means no job is running, which is the only state in which TryStartNextJob starts
        /// another job.
        /// </summary>
        private RecalculatePropertyJob activeJob;
        private Task activeTask;
        private Queue<RecalculatePropertyJob> queuedJobs = new Queue<RecalculatePropertyJob>();
        /// <summary>
        /// Finished, failed and canceled jobs, with the most recent on top.
        /// </summary>
        private Stack<RecalculatePropertyJob> completedJobs = new Stack<RecalculatePropertyJob>();
        private object lockObj = new object();

        /// <summary>
        /// A null vault or property list throws. The task processor is stored as given.
        /// </summary>
        public AutoCalculatedPropertyBackgroundQueue(
            Vault permanentVault, 
            AutoCalculatedProperty[] autoCalculatedProperties,
            SequentialTaskProcessor sequentialTaskProcessor)
        {
            if (permanentVault == null)
                throw new ArgumentNullException(nameof(permanentVault));
            if (autoCalculatedProperties == null)
                throw new ArgumentNullException(nameof(autoCalculatedProperties));
            this.vault = permanentVault;
            this.acps = autoCalculatedProperties;
            this.sequentialTaskProcessor = sequentialTaskProcessor;
        }

        /// <summary>
        /// Enqueue job.
        /// </summary>
        public void Enqueue(TaskProcessorJob taskProcessorJob, MFIdentifier propDef, string taskId, int currentUserId, string[] ruleNames = null)
        {
            // Resolves propDef against the vault without throwing, so an unknown reference
            // surfaces as the exception on the next line.
            propDef.Resolve(vault, typeof(PropertyDef),throwIfNotFound:false);
            if (propDef.IsResolved == false)
                throw new Exception("PropertyDef reference was not resolved.");
            var acp = acps.FirstOrDefault(p => p.Property.ID == propDef.ID);
            if (acp == null)
                throw new Exception("No auto-calculated property definition defined for property.");
            lock (lockObj)
            {
                // Only the queue is checked, so one job per definition can wait here even while
                // another job for the same definition is running.
                if (queuedJobs.Any(j => j.Definition == acp))
                {
                    throw new Exception("Already queued.");
                }
                var job = new RecalculatePropertyJob(taskProcessorJob,acp, propDef, currentUserId,taskId, ruleNames);
                queuedJobs.Enqueue(job);
            }
            // Called after the lock is released. TryStartNextJob takes lockObj itself and does
            // nothing while a job is active.
            TryStartNextJob();
            
        }

        /// <summary>
        /// Signals the running job to cancel, blocks until its task ends and then clears both
        /// fields. Queued jobs are left in the queue.
        /// </summary>
        public void CancelActiveJob()
        {
            lock (lockObj)
            {
                if (activeTask != null)
                {
                    activeJob?.Cancel();
                    activeTask.Wait();
                    activeTask.Dispose();
                    activeTask = null;
                    activeJob = null;
                }
            }
        }

        public void CancelAllJobs()
        {
            lock (lockObj)
            {
                // Jobs that never started are marked canceled and moved to the completed stack, so
                // they still appear in the status.
                while (queuedJobs.Count > 0)
                {
                    var job = queuedJobs.Dequeue();
                    job.Cancel();
                    completedJobs.Push(job);
                }
            }
            // Runs after the queue has been emptied, so when the canceled job's continuation calls
            // TryStartNextJob, there is nothing left to start.
            CancelActiveJob();
        }

        public string GetStatus()
        {
            lock (lockObj)
            {
                // Serializing inside the lock keeps the active, queued and completed lists
                // consistent with each other. Null values are omitted and enums are written as
                // names.
                return
                JsonConvert.SerializeObject(
                    new ProcessingQueueStatus(activeJob, queuedJobs, completedJobs),
                    new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        Converters = new List<JsonConverter> { new StringEnumConverter() }
                    });
            }
        }

        private void TryStartNextJob()
        {
            lock (lockObj)
            {
                if (activeJob != null || queuedJobs.Count == 0)
                {
                    // A job is already running or no jobs to run.
                    return;
                }
                
                activeJob= queuedJobs.Dequeue();
                // ContinueWith without options runs whatever the outcome, so every started job
                // reaches the completed stack and the queue keeps draining.
                activeTask = Task.Run(() => Recalculate(activeJob));
                activeTask.ContinueWith((t) => 
                {
                    // Executed when the recalculation task has completed.
                    lock (lockObj)
                    {
                        completedJobs.Push(activeJob);
                        activeJob= null;
                    }
                    // Chains to the next queued job, or returns at the check above if the queue is
                    // empty.
                    TryStartNextJob();

                });
            }
        }


        /// <summary>
        /// Runs on the background task. It marks the job begun, recalculates its rules in order and
        /// marks it done. A canceled operation marks the job canceled; any other exception marks it
        /// failed and is written to the event log.
        /// </summary>
        private void Recalculate(RecalculatePropertyJob job)
        {
            try
            {
                job.Begin();
                foreach (var ruleJob in job.RuleJobs)
                {
                    RecalculateRule(job, ruleJob);
                }
                job.Done();
            }
            catch(Exception ex)
            {
                if (ex is OperationCanceledException)
                {
                    job.Canceled();
                }
                else
                {
                    job.Failed(ex);
                    SysUtils.ReportErrorMessageToEventLog(QMSCore.EventSourceId, 
                        $"{nameof(ComplianceKit)}.{nameof(ManagedProperties)}\n",   
                        ex);
                }
            }
        }

        /// <summary>
        /// Updates each object the rule applies to, counting Applicable, Processed and Updated on
        /// the rule job. OperationCanceledException marks the rule canceled and is rethrown. Any
        /// other failure marks the rule failed and is rethrown wrapped with the property alias and
        /// rule name, which fails the whole job in Recalculate.
        /// </summary>
        private void RecalculateRule(RecalculatePropertyJob job, RecalculateRuleJob ruleJob)
        {
            try
            {
                var acp = job.Definition;
                var rule = ruleJob.Rule;
                ruleJob.Begin();
                // job.Created limits the search to objects last modified before the job was
                // created, so objects changed after that, including ones this job checks in, are
                // left out.
                var srchConds = this.GetSearchConditionsForRule(rule, acp.Property, job.Created);

                // Use search segmentation to search for all objects regardless of how has to be updated.
                foreach (var targetEx in srchConds.SearchForObjectsByConditionsSegmented(vault))
                {
                    // Cancellation is checked once per object, so the current object is finished
                    // before the loop stops.
                    if (job.TaskProcessorJob.Token.IsCancellationRequested)
                    {
                        break; // Exit foreach.
                    }
                    // The object is handled only when this rule is the one the definition picks
                    // for it. Otherwise it is just counted as processed.
                    if (rule == acp.FindApplicableRule(targetEx, -102))
                    {
                        ruleJob.Applicable++;
                        if (acp.Calculate(rule, targetEx))
                        {
                            // Process target only if the rule found its value.

                            // Note: Just changing the property doesn't work as it's not possible to edit 
                            //       Last Modified property manually, so we need to trigger the property by
                            //       either editing the Title and Description or editing the file.
                            //       The minor update creates extra version history, but that is needed to make
                            //       sure the updated properties will be logged in Lifecycle History.

                            var propValToSet = targetEx.GetProperty(acp.Property);
                            try
                            {
                                // A failed check-out counts the object as processed and moves on
                                // without failing the rule.
                                targetEx.CheckOut();
                            }
                            catch(Exception)
                            {
                                // Checkout failed - skip.
                                ruleJob.Processed++;
                                continue;
                            }
                            try
                            {
                                targetEx.SaveProperty(propValToSet);
                                targetEx.CheckIn("", -1); //use minor version
                                ruleJob.Updated++;
                            }
                            catch (Exception)
                            {
                                // This is our last resort status Undo Checkout.
                                // Remove this code if the VAF config has ForceUndoCheckout enabled for this target type.
                                try
                                {
                                    FailableHeler.RetryActionSafe(() => targetEx.ForceUndoCheckout());
                                }
                                catch
                                {
                                    // When undo-checkout still fails after the retries, a waiting
                                    // ForceUndoCheckoutTask for the object's type and ID is
                                    // queued, due now.
                                    vault.ApplicationTaskOperations.AddScheduledTask(
                                        Constants.ComplianceKitTaskQueueID, 
                                        MFApplicationTaskState.MFTaskStateWaiting, 
                                        "ForceUndoCheckoutTask",
                                        new ForceUndoCheckoutTaskDirective() { Type = targetEx.Type, ID = targetEx.ID }.ToBytes(), 
                                        DateTime.Now.ToTimestamp());
                                }
                                // The save error is always rethrown, so one failed save stops this
                                // rule and fails the job.
                                throw;
                            }
                        }
                    }
                    // Counts every object visited, whether or not the rule applied or a value was
                    // found.
                    ruleJob.Processed++;

                }
                // When a cancel was requested, the loop broke without throwing, and the rule is
                // not marked done.
                if (job.TaskProcessorJob.Token.IsCancellationRequested == false)
                {
                    ruleJob.Done();
                }
            }
            catch(Exception ex)
            {
                if (ex is OperationCanceledException)
                {
                    ruleJob.Canceled();
                    throw;
                }
                ruleJob.Failed();
                throw new Exception($"Updating auto-caclucated property failed. Property: {job.PropertyDef.Alias}, Rule:{ruleJob.RuleName}", ex);
            }
        }

        /// <summary>
        /// Returns the search conditions that can be used to find object using the Rule's filters.
        /// </summary>
        private SearchConditions GetSearchConditionsForRule(CalculationRule rule, MFIdentifier property, DateTime queuedAt)
        {
            var search = new MFSearchBuilder(this.vault);
            search.Deleted(false);

            // Only objects last modified before queuedAt are matched.
            search.Conditions.AddPropertyCondition((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified, MFConditionType.MFConditionTypeLessThan, MFDataType.MFDatatypeTimestamp, queuedAt);

            // Return only objects that already have the property if rule says so.
            if (rule.CanAddProperty == false)
            {
                search.PropertyNotMissing(property);
            }

            // Append additional conditions from the rule.
            if (rule.Filters != null)
            {
                // The rule's filters become API search conditions and are appended through an
                // exported search string to the conditions already built.
                var searchConditionsFromRule = rule.Filters.ToApiObject(this.vault);
                var exportedString = (searchConditionsFromRule).GetAsExportedSearchString( MFSearchFlags.MFSearchFlagNone);
                search.Conditions.AppendFromExportedSearchString(exportedString);
            }
            return search.Conditions;
        }

        /// <summary>
        /// For testing
        /// </summary>
        internal RecalculatePropertyJob GetActiveJob()
        {
            return this.activeJob;
        }
    }
}
