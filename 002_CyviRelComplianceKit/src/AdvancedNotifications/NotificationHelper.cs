/*
 * Runs the vault searches and task-queue queries that the notification engine relies on, and
 * builds the caches, builder, sender and logger it uses. Each finder searches for non-deleted
 * objects of the rule type and class, reads every result through a pager and wraps each object
 * through AsRule. The active-rule finders then filter those wrappers in code.
 * FindBestExistingRunTask reduces the waiting daily tasks to one task to keep and a list to
 * delete. All public members except AsTarget are virtual, so a subclass can replace any lookup or
 * factory.
 */
using CyviRel.ComplianceKit.AdvancedNotifications.Models;
using CyviRel.VAF;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Placeholders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
    public class NotificationHelper
    {
        public virtual IEnumerable<NotificationRule> FindAllActiveDailyRules(CyviRelAPI.Vault vault)
        {
            // Only enabled rules with the daily-check flag set are searched. IsValidDailyRule then
            // decides whether each one is actually usable as a daily rule.
            var searchBuilder = new MFSearchBuilder(vault)
                .ObjType(AdvancedNotificationsStructure.Objects.NotificationRule)
                .Class(AdvancedNotificationsStructure.Classes.NotificationRule)
                .Deleted(false)
                .Property(AdvancedNotificationsStructure.Properties.Enabled, CyviRelAPI.MFDataType.MFDatatypeBoolean, true)
                .Property(AdvancedNotificationsStructure.Properties.DailyCheck, CyviRelAPI.MFDataType.MFDatatypeBoolean, true);

            var results = searchBuilder.Find(CyviRelAPI.MFSearchFlags.MFSearchFlagDisableRelevanceRanking,false,0, 60);

            var resultPager = new SearchResultsPager(vault, results, 100);
            // Select is deferred, so AsRule runs as the caller enumerates, and again on every
            // further enumeration.
            var notifications = resultPager.GetAllObjects().Select(o => AsRule(o));

            return notifications.Where(r => r.IsValidDailyRule());
        }

        public virtual IEnumerable<NotificationRule> FindAllActiveTriggerRules(CyviRelAPI.Vault vault)
        {
            // Unlike the daily search there is no daily-check condition, so every enabled rule
            // reaches IsValidTriggerRule, which alone decides whether it counts as a trigger rule.
            var searchBuilder = new MFSearchBuilder(vault)
                .ObjType(AdvancedNotificationsStructure.Objects.NotificationRule)
                .Class(AdvancedNotificationsStructure.Classes.NotificationRule)
                .Property(AdvancedNotificationsStructure.Properties.Enabled, CyviRelAPI.MFDataType.MFDatatypeBoolean, true)
                .Deleted(false);

            var results = searchBuilder.Find(CyviRelAPI.MFSearchFlags.MFSearchFlagDisableRelevanceRanking, false, 0, 60);

            var resultPager = new SearchResultsPager(vault, results, 100);
            var notifications = resultPager.GetAllObjects().Select(o => AsRule(o));

            return notifications.Where(r => r.IsValidTriggerRule());
        }

        public virtual IEnumerable<NotificationRule> FindAllRules(CyviRelAPI.Vault vault)
        {
            // Disabled rules are included. Only deleted objects are excluded, and no validity
            // filter is applied.
            var searchBuilder = new MFSearchBuilder(vault)
                .ObjType(AdvancedNotificationsStructure.Objects.NotificationRule)
                .Class(AdvancedNotificationsStructure.Classes.NotificationRule)
                .Deleted(false);

            var results = searchBuilder.Find(CyviRelAPI.MFSearchFlags.MFSearchFlagDisableRelevanceRanking, false, 0, 60);

            var objVerPager = new SearchResultsPager(vault, results, 100);

            return objVerPager.GetAllObjects().Select(o => AsRule(o));
        }

        public virtual List<TaskInfo<TaskDirective>> FindAllWaitingDailyTasks(CyviRel.VAF.AppTasks.TaskManager taskManager)
        {
            // Only tasks still waiting in the daily queue are returned.
            var taskQuery = new TaskQuery()
                .Queue("M-Files.ComplianceKit.AdvancedNotifications.Daily")
                .TaskState(CyviRelAPI.MFTaskState.MFTaskStateWaiting);

            return taskQuery.FindTasks(taskManager);
        }

        public virtual IEnumerable<NotificationTarget> FindRuleTargets(CyviRelAPI.Vault vault, CyviRelAPI.SearchConditions conditions, out int targetsFound)
        {
            var targetSearchBuilder = new MFSearchBuilder(vault, conditions);
            var targetSearchResults = targetSearchBuilder.Find(
                CyviRelAPI.MFSearchFlags.MFSearchFlagDisableRelevanceRanking,
                false,
                0, 60);

            // The count comes from the search results before any target is wrapped, so it is set
            // even if the caller never enumerates the returned sequence.
            targetsFound = targetSearchResults.Count;

            var itpager = new SearchResultsPager(vault, targetSearchResults, 100);
            var targets = itpager.GetAllObjects().Select(o => AsTarget(o));

            return targets;
        }

        /// <summary>
        /// Keeps the waiting task with the earliest activation time and lists every other candidate
        /// for removal. Waiting ScheduleDailySend tasks are always listed, as are DailySend tasks
        /// whose time fails IsValidRuntime or lies more than 24 hours after now. With valid tasks B
        /// then A, where A activates earlier, B becomes best first, then A replaces it and B is
        /// listed. In the order A then B, B is listed at once. With equal times the later-listed
        /// task wins. Tasks not in the waiting state are neither kept nor listed, and null is
        /// returned when nothing qualifies.
        /// </summary>
        public virtual VAF.AppTasks.TaskInfo FindBestExistingRunTask(DailyNotificationScheduler scheduler, List<TaskInfo<TaskDirective>> waitingTasks, out List<String> superfluousTasks, DateTime? nowUtc = default)
        {
            VAF.AppTasks.TaskInfo bestExistingTask = null;
            superfluousTasks = new List<string>();
            foreach (var waitingTask in waitingTasks)
            {
                if (waitingTask.State == CyviRelAPI.MFTaskState.MFTaskStateWaiting)
                {
                    var isScheduleTask = waitingTask.TaskType == "ScheduleDailySend";
                    var isDailyTaskWithInvalidTime = waitingTask.TaskType == "DailySend" && (!scheduler.IsValidRuntime(waitingTask.ActivationTime) || waitingTask.ActivationTime > (nowUtc ?? DateTime.UtcNow).AddHours(24));
                    var existingDailyTaskIsBetter = bestExistingTask != null && bestExistingTask.ActivationTime < waitingTask.ActivationTime;

                    if (isScheduleTask || isDailyTaskWithInvalidTime || existingDailyTaskIsBetter)
                    {
                        // This task has to be removed (it's either a schedule task which is part of the old way of doing things, a DailySend task for some other time,
                        // or another better task was found).
                        superfluousTasks.Add(waitingTask.TaskId);
                    }
                    else
                    {
                        // New existing best task found. Remove previous.
                        if (bestExistingTask != null) superfluousTasks.Add(bestExistingTask.TaskId);
                        bestExistingTask = waitingTask;
                    }
                }
            }
            return bestExistingTask;
        }

        public virtual Task<RecipientCache> InitializeRecipientCacheAsync(CyviRelAPI.Vault permanentVault, CancellationToken cancellationToken = default, bool emitWarnings = false)
        {
            // LongRunning asks the default scheduler for a dedicated thread. The token cancels the
            // task if it has not started yet and is also passed to Initialize.
            return Task.Factory.StartNew(() =>
            {
                var cache = new RecipientCache(
                    permanentVault,
                    AdvancedNotificationsStructure.Properties.UserAccount,
                    AdvancedNotificationsStructure.Properties.EmailAddress,
                    "M-Files.AdvancedNotifications.Person",
                    emitWarnings);
                cache.Initialize(cancellationToken);
                return cache;
            }, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public virtual Task<RuleFilterCache> InitializeFilterCacheAsync(CyviRelAPI.Vault permanentVault, AdvancedNotificationsConfiguration config, CancellationToken cancellationToken = default)
        {
            return Task.Factory.StartNew(() =>
            {
                // The cache receives this helper instance. Here the token only keeps the task from
                // starting, because Initialize is called without it.
                var cache = new RuleFilterCache(permanentVault, this, config.CachingEnabled);
                cache.Initialize();
                return cache;
            }, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Each factory creates a new instance on every call, and overriding one lets a subclass
        /// return its own builder, sender or logger.
        /// </summary>
        public virtual NotificationBuilder GetNotificationBuilder(CyviRelAPI.Vault vault, RecipientCache recipientCache, AdvancedNotificationsConfiguration config)
        {
            return new NotificationBuilder(vault, recipientCache, config);
        }

        public virtual NotificationSender GetSender(CyviRelAPI.Vault vault, AdvancedNotificationsConfiguration config)
        {
            return new NotificationSender(vault, config);
        }

        public virtual NotificationLogger GetLogger(CyviRelAPI.Vault vault, AdvancedNotificationsConfiguration config)
        {
            return new NotificationLogger(vault, config);
        }

        /// <summary>
        /// Get the latest version of the rule object.
        /// </summary>
        /// <param name="nullIfNotFound">If set, instead of throwing exception if object is not found, just returning null. Used when background job executes deleted object.</param>
        public virtual NotificationRule GetLastestVersionOfRule(CyviRelAPI.Vault vault, CyviRelAPI.ObjID ruleObjId, bool nullIfNotFound = false)
        {
            // A failure becomes null only when nullIfNotFound is set and the error is a not-found
            // error. Every other failure is rethrown with throw, which keeps its original stack
            // trace.
            try
            {
                var versionAndProps = vault.ObjectOperations.GetLatestObjectVersionAndProperties(ruleObjId, false, true);
                var ruleObjVerEx = new ObjVerEx(vault, versionAndProps);
                // Wrapping goes through AsRule, so an override of AsRule also shapes the rule
                // returned here.
                return AsRule(ruleObjVerEx);
            }
            catch (Exception ex)
            {
                // If the object is not found return null, otherwise rethrow original exception
                if (nullIfNotFound && MFUtils.IsCyviRelNotFoundError(ex))
                {
                    return null;
                }

                throw;
            }
        }

        /// <summary>
        /// Every finder and GetLastestVersionOfRule wrap rules through this method, so overriding
        /// it changes the rule type they all return. AsTarget is not virtual and cannot be
        /// replaced.
        /// </summary>
        public virtual NotificationRule AsRule(ObjVerEx rule)
        {
            return new NotificationRule(rule);
        }

        public NotificationTarget AsTarget(ObjVerEx target)
        {
            return new NotificationTarget(target);
        }
    }
}
