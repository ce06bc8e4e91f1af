/*
 * Holds the main queue's task processors, which do the building, sending and logging, together
 * with helpers and a one-time move of tasks out of a legacy queue. Daily rule tasks search all
 * targets of one rule and notify each, posting running statistics to the job. Send tasks carry a
 * notification that was built earlier, while process tasks build notifications for one target and
 * its matching rules before sending them. Object version strings from directives are parsed
 * through ParseObjVerFatal, so a malformed string ends its task with a Fatal result. The migration
 * is called from the daily schedule task, and a static flag makes it run once per process after it
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyviRel.VAF;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common;
using CyviRelAPI;
using CyviRel.ComplianceKit.AdvancedNotifications.Directives;
using CyviRel.ComplianceKit.AdvancedNotifications.Models;
using CyviRel.ComplianceKit.Common;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
	partial class AdvancedNotificationsModule
    {

        #region AppTask Handlers

        /// <summary>
        /// With no retries and no requeues, a failure ends the task at once.
        /// </summary>
        [TaskProcessor(QueueId, TaskTypeProcessDailyRule, TransactionMode = TransactionMode.Full, MaxRetries = 0, MaxRequeues = 0)]
        public void ProcessDailyRuleTask(ITaskProcessingJob<ProcessDailyRuleDirective> job)
        {
            var rule = this.Helper.AsRule(ParseObjVerFatal(job.Vault, job.Directive.Rule, "daily notification rule"));
            SearchConditions conditions = null;

            // Errors in the filters or their conversion fail the task here. The converted
            // conditions are captured through the closure for the search below.
            job.FailTaskIfThrows(() =>
            {
                var filters = rule.GetFilters();
                if (filters == null || filters.Count == 0)
                    throw new Exception("No filter conditions defined.");

                conditions = filters.ToApiObject(job.Vault);
            });

            var stats = new DailyRuleProcessingInfo(rule);
            var count = 0;

            var sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            // The search time and the number of targets found are posted to the job before any
            // notification is built.
            var targets = this.Helper.FindRuleTargets(job.Vault, conditions, out count);
            stats.TargetSearchTimeMs = sw.ElapsedMilliseconds;
            stats.TargetsFound = count;

            job.Update(null, null, JObject.FromObject(stats));

            // A rule that matches no targets ends the task after posting its statistics.
            if (count == 0) return;

            // Allows up to 300000 ms (5 minutes) for the recipient cache, which is far longer than
            // the event handlers wait.
            var cache = recipientCacheLoader.WaitForCache(300000, stopTokenSource.Token);
            var builder = this.Helper.GetNotificationBuilder(this.PermanentVault, cache, this.Config);       // We use a permanent vault for quick caching during this thread
            var sender = this.Helper.GetSender(this.PermanentVault, this.Config);                           // We use a permanent vault since this process writes some logs
            var logger = this.Helper.GetLogger(job.Vault, this.Config);

            // The task's activation time is passed to the builder as the last run time.
            var lastRun = job.TaskInfo.ActivationTimestamp.ToDateTime(DateTimeKind.Utc);
            foreach (var target in targets)
            {
                // A failure on one target is counted and logged, and the loop moves on, so one bad
                // target does not stop the rest.
                try
                {
                    var notification = builder.Build(target, rule, lastRun, true);
                    sender.Send(notification, false);
                    logger.Log(notification);
                    stats.SetProcessed(notification);
                }
                catch (Exception ex)
                {
                    stats.BuildFailures++;
                    stats.TargetsProcessed++;
                    SysUtils.ReportWarningToEventLog(QMSCore.EventSourceId, $"Processing daily notification rule {rule} for target {target} failed.", ex);
                }
                job.Update(null, null, JObject.FromObject(stats));

                // The builder's cache is cleared each time TargetsProcessed reaches a multiple of
                // 100, for example after 100 and again after 200 targets.
                if (stats.TargetsProcessed % 100 == 0)
                    builder.ClearCache();
            }
        }


        [TaskProcessor(QueueId, TaskTypeSendNotifications, TransactionMode = TransactionMode.Full)]
        void ProcessSendNotificationTask(ITaskProcessingJob<SendNotificationDirective> job)
        {
            var directive = job.Directive;
            // The notification is rebuilt from the directive's fields, so this task needs neither
            // the recipient cache nor a builder.
            var targetObjVer = ParseObjVerFatal(job.Vault, directive.Target, "notification target");
            var ruleObjVer = ParseObjVerFatal(job.Vault, directive.Rule, "notification rule");
            var target = Helper.AsTarget(targetObjVer);
            var rule = Helper.AsRule(ruleObjVer);
            var lastRun = job.TaskInfo.ActivationTimestamp.ToDateTime(DateTimeKind.Utc);

            var notification = new Notification(target, rule, lastRun, false);
            notification.Recipients = directive.Recipients;
            notification.Subject = directive.Subject;
            notification.Body = directive.Body;
            notification.BuildInfo = directive.BuildInfo;

            var sender = Helper.GetSender(job.Vault, Config);
            var logger = Helper.GetLogger(job.Vault, Config);

            sender.Send(notification);
            logger.Log(notification);

            // The sent notification is posted as the job's transfer data.
            UpdateNotificationJob(job, new[] { notification });
        }


        [TaskProcessor(QueueId, TaskTypeProcessRule, TransactionMode = TransactionMode.Full)]
        void ProcessNotificationTask(ITaskProcessingJob<ProcessNotificationDirective> job)
        {
            var targetObjVer = ParseObjVerFatal(job.Vault, job.Directive.ObjVerEx, "notification target");
            var target = Helper.AsTarget(targetObjVer);

            // A directive with no rules ends the task as cancelled rather than as failed.
            if (job.Directive.MatchingRules.IsNullOrEmpty())
                throw new AppTaskException(TaskProcessingJobResult.Cancel, "No matching rules for the object.");

            // There is no timeout here; only the job's abort token ends the wait.
            var cache = recipientCacheLoader.WaitForCache(cancellationToken: job.AbortJobToken);
            var builder = Helper.GetNotificationBuilder(job.Vault, cache, Config);
            var notifications = new List<Notification>();
            var lastRun = job.TaskInfo.ActivationTimestamp.ToDateTime(DateTimeKind.Utc);


            // Every notification is built before any is sent, and progress is posted after each
            // build.
            foreach (var rr in job.Directive.MatchingRules)
            {
                var ruleObjVer = ParseObjVerFatal(job.Vault, rr, "notification rule");
                var rule = Helper.AsRule(ruleObjVer);
                var notification = builder.Build(target, rule, lastRun);

                notifications.Add(notification);
                UpdateNotificationJob(job, notifications);
            }

            // Abort is checked once, before sending. After that, job updates are set not to throw,
            // so the send loop runs through every notification.
            job.ThrowIfJobAbortRequested();
            job.ThrowOnUpdateBehavior = JobThrowOnUpdateFlags.None;

            var sender = Helper.GetSender(PermanentVault, Config);           // We use a permanent vault since this process writes some logs
            var logger = Helper.GetLogger(job.Vault, Config);

            foreach (var notification in notifications)
            {
                sender.Send(notification);
                logger.Log(notification);

                UpdateNotificationJob(job, notifications);
            }
        }

        #endregion



        #region Helper methods

        /// <summary>
        /// A blank string and a string that is not an object version string both end the task with
        /// a Fatal result. Only a well-formed string is parsed.
        /// </summary>
        private ObjVerEx ParseObjVerFatal(Vault vault, string objVerStr, string objDesc)
        {
            if (string.IsNullOrWhiteSpace(objVerStr))
                throw new AppTaskException(TaskProcessingJobResult.Fatal, $"The {objDesc} object version string is not specified.");

            if (!MFUtils.IsObjVerString(objVerStr))
                throw new AppTaskException(TaskProcessingJobResult.Fatal, $"The {objDesc} object version string \"{objVerStr}\" is invalid.");

            return ObjVerEx.Parse(vault, objVerStr);
        }

        /// <summary>
        /// When notifications is null, the update posts null transfer data.
        /// </summary>
        void UpdateNotificationJob<TDirective>(ITaskProcessingJob<TDirective> job, 
            IEnumerable<Notification> notifications) where TDirective : TaskDirective
        {

            JObject transferData = null;
            if (notifications != null)
            {
                transferData = JObject.FromObject(new
                {
                    Notifications = notifications.Select(n => new NotificationInfo(n))
                });
            }
            job.Update(null, null, transferData);
        }
        #endregion


        #region Queue Migration

        /// <summary>
        /// Task queue for processing notifications.
        /// </summary>
        private const string LegacyQueueId = "AdvancedNotifications.Tasks";
        private const string LegacyProcessingTaskType = "NotificationProcessing";
        /// <summary>
        /// The flag is static, so it is shared by every module instance in the process. It is set
        /// only after a successful migration or when the legacy queue is absent, so a failed run is
        /// tried again at the next schedule task.
        /// </summary>
        private static bool legacyTasksMigrated = false;



        public void MigrateNotificationTasks()
        {
            if (legacyTasksMigrated)
                return;

            // When the legacy queue is absent, there is nothing to migrate and the flag is set at
            // once.
            if (!PermanentVault.ApplicationTaskOperations.GetTaskQueues().Contains(LegacyQueueId))
            {
                legacyTasksMigrated = true;
                return;
            }

            GetTransactionRunner().Run(vault =>
            {
                // The task list is read through the permanent vault, while the changes go through
                // the transactional vault.
                var legacyTaskIds = CyviRel.VAF.AppTasks.TaskHelper.GetTaskIDs(PermanentVault, LegacyQueueId, 
                                        MFTaskState.MFTaskStateWaiting, MFTaskState.MFTaskStateInProgress);
                var tasks = CyviRel.VAF.AppTasks.TaskHelper.GetTasks(PermanentVault, legacyTaskIds);

                foreach (var task in tasks)
                {
                    // Tasks that are already in progress are left untouched.
                    if (task.State == MFTaskState.MFTaskStateWaiting)
                    {
                        // A waiting processing task is re-added to the main queue as a ProcessRule
                        // task with the same data and then cancelled with a note naming its
                        // replacement. Waiting tasks of any other type are simply cancelled.
                        if (task.TaskType == LegacyProcessingTaskType)
                        {
                            var taskId = vault.ApplicationTaskOperations.AddTask(QueueId, 1,
                                TaskTypeProcessRule, task.TaskData);
                            vault.ApplicationTaskOperations.UpdateTask(task.TaskID, MFTaskState.MFTaskStateCanceled,
                                $"Migrated to task {taskId} in queue \"{QueueId}\".");
                        }
                        else
                        {
                            vault.ApplicationTaskOperations.UpdateTask(task.TaskID, MFTaskState.MFTaskStateCanceled,
                                $"Task is obsolete after CK upgrade.");
                        }
                    }
                }

                // The legacy queue is destroyed only when the query found no waiting or
                // in-progress tasks. If it held any, the queue stays in place after its waiting
                // tasks have been moved or cancelled.
                if (legacyTaskIds.Count == 0)
                {
                    vault.ApplicationTaskOperations.ClearAndDestroyTaskQueue(LegacyQueueId);
                }
            });

            legacyTasksMigrated = true;
        }
        #endregion
	}
}
