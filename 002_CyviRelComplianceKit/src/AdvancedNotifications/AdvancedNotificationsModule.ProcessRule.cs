/*
 * Keeps two in-memory caches current: recipient data (login accounts, user accounts, user groups
 * and person objects) and the filter conditions of notification rules. Vault events on accounts,
 * groups, person objects and rule objects become small patch objects, which are sent as
 * broadcasts. Each broadcast processor applies the patches it receives to its cache loader, so
 * every process that gets the broadcast amends its own copy. The two Initialize methods start the
 * full background loads that these patches later amend, and they hand the loading task to the
 * loader before anything waits on it. Load failures are written to the event log, and so are load
 * statistics when debug mode is on.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json;

using CyviRel.VAF;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common;

using CyviRelAPI;
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.AdvancedNotifications.Models;
using CyviRel.ComplianceKit.AdvancedNotifications.Directives;
using CyviRel.ComplianceKit.VersionControl;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
    partial class AdvancedNotificationsModule
    {
        #region Event Handlers


        /// <summary>
        /// Runs on every account and group event and on person object check-ins and property
        /// changes. The handler reads whatever the environment offers, so any item the event does
        /// not supply is built from null, and a missing user account gives the login account item a
        /// user ID of -1.
        /// </summary>
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCreateLoginAccount, Priority = -9999)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCreateUserAccount, Priority = -9999)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCreateUserGroup, Priority = -9999)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterModifyLoginAccount, Priority = -9999)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterModifyUserAccount, Priority = -9999)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterModifyUserGroup, Priority = -9999)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterRemoveLoginAccount, Priority = -9999)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterRemoveUserAccount, Priority = -9999)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterDeleteUserGroup, Priority = -9999)]
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize,
            Priority = -9999, ObjectType = "M-Files.AdvancedNotifications.Person", FilterOptions = MFEventFilterOptions.All)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCheckInChanges,
            Priority = -9999, ObjectType = "M-Files.AdvancedNotifications.Person", FilterOptions = MFEventFilterOptions.All)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCheckInChangesFinalize,
            Priority = -9999, ObjectType = "M-Files.AdvancedNotifications.Person", FilterOptions = MFEventFilterOptions.All)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterSetProperties,
            Priority = -9999, ObjectType = "M-Files.AdvancedNotifications.Person", FilterOptions = MFEventFilterOptions.All)]
        public void RefreshRecipientCache(EventHandlerEnvironment env)
        {
            // The object version travels as a string so the directive can be serialized, and it is
            // empty when the event has no object. The event type is carried along so the receiver
            // can tell which kind of change produced the items.
            var patch = new RecipientCachePatch()
            {
                ObjVerEx = env.ObjVerEx != null ? env.ObjVerEx.ToString() : "",
                LoginAccount = new RecipientCache.LoginAccountItem(env.UserAccount?.ID ?? -1, env.LoginAccount),
                UserAccount = new RecipientCache.UserAccountItem(env.UserAccount),
                UserGroup = new RecipientCache.UserGroupItem(env.UserGroupAdmin?.UserGroup),
                EventType = env.EventType
            };

            // Uses a broadcast rather than a queued task, so the patch is delivered to the
            // broadcast processor below instead of to a single queue worker.
            TaskManager.SendBroadcast(env.Vault, TaskTypePatchRecipientCacheTask, new SyncRecipientCacheDirective()
            {
                UserId = env.CurrentUserID,
                Patch = patch
            });
        }


        [BroadcastProcessor(TaskTypePatchRecipientCacheTask)]
        void ProcessPatchRecipientCacheBroadcast(IBroadcastProcessingJob<SyncRecipientCacheDirective> job)
        {
            // A job may bundle several messages, and their patches are applied one by one in the
            // order they come.
            foreach (var message in job.Messages)
            {
                recipientCacheLoader.Patch(message.Directive.Patch);
            }
        }
        #endregion

        #region Recipient Cache

        public void InitializeRecipientCache()
        {
            // The load starts at once and is registered with the loader, so callers of
            // WaitForCache block on this task rather than reading an empty cache. Stop cancels the
            // load through stopTokenSource.
            var cacheTask = Helper.InitializeRecipientCacheAsync(PermanentVault, stopTokenSource.Token, Config.DebugMode);
            recipientCacheLoader.SetInitializing(cacheTask);

            // The continuation only logs and is not awaited, so Start returns while the load is
            // still running.
            recipientCacheLoader.GetCacheAsync().ContinueWith(t =>
            {
                if (t.Status == TaskStatus.Faulted)
                    SysUtils.ReportErrorMessageToEventLog("Advanced Notifications: Recipient cache initialization failed.", t.Exception);
                else if (t.Status == TaskStatus.RanToCompletion && Config.DebugMode)
                    SysUtils.ReportInfoToEventLog("Advanced Notifications: Recipient cache loaded.\n\n" +
                                                    JsonConvert.SerializeObject(t.Result.GetStatistics(), Formatting.Indented));
            });
        }
        #endregion

        #region Rule filter cache

        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize,
            Priority = -9999, ObjectType = "M-Files.AdvancedNotifications.NotificationRule", FilterOptions = MFEventFilterOptions.All)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCheckInChanges,
            Priority = -9999, ObjectType = "M-Files.AdvancedNotifications.NotificationRule", FilterOptions = MFEventFilterOptions.All)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCheckInChangesFinalize,
            Priority = -9999, ObjectType = "M-Files.AdvancedNotifications.NotificationRule", FilterOptions = MFEventFilterOptions.All)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterSetProperties,
            Priority = -9999, ObjectType = "M-Files.AdvancedNotifications.NotificationRule", FilterOptions = MFEventFilterOptions.All)]
        public void HandleRuleEvent(EventHandlerEnvironment env)
        {
            // Every event on a rule object produces a patch keyed by the rule's object version
            // string.
            var rule = Helper.AsRule(env.ObjVerEx);
            var patch = new RuleFilterCachePatch()
            {
                Rule = rule.ObjVerString()
            };

            // Filters are validated and attached only in the two finalize events. In the other
            // events the patch carries only the rule version, and its Filters stay unset.
            if (env.EventType == MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize ||
                env.EventType == MFEventHandlerType.MFEventHandlerAfterCheckInChangesFinalize)
            {
                // A rule that is not valid gets no filters attached either, so the receiving cache
                // is given the rule without conditions.
                if (rule.IsValid())
                {
                    var filters = rule.GetFilters();
                    // Throwing in BeforeCheckInChangesFinalize rejects the check-in, so a valid
                    // rule with zero filter conditions cannot be saved, and no broadcast is sent
                    // for it.
                    if (filters == null || filters.Count == 0)
                        throw new Exception("Enabled rules must define filter conditions.");

                    // The converted search conditions are discarded. The call exists only to make
                    // a filter that cannot be turned into search conditions throw here; the JSON
                    // form is what travels in the patch.
                    filters.ToApiObject(PermanentVault);        // Validation

                    patch.Filters = rule.GetFilterConditionsJson();
                }
            }

            // Sent for all four events, including the ones that attached no filters.
            TaskManager.SendBroadcast(env.Vault, BroadcastTypeRefreshFilters, new RefreshFiltersDirective()
            {
                UserId = env.CurrentUserID,
                Patch = patch
            });
        }

        [BroadcastProcessor(BroadcastTypeRefreshFilters)]
        void ProcessRefreshFiltersTask(IBroadcastProcessingJob<RefreshFiltersDirective> job)
        {
            foreach (var message in job.Messages)
            {
                var patch = message.Directive.Patch;
                // Messages with no patch, or with a rule string that is not an object version
                // string, are skipped without an error.
                if (patch != null && MFUtils.IsObjVerString(patch.Rule))
                {
                    filterCacheLoader.Patch(message.Directive.Patch);
                }
            }
        }

        public void InitializeFilterCache()
        {
            // Unlike the recipient cache, the filter cache load receives the whole configuration.
            var cacheTask = Helper.InitializeFilterCacheAsync(PermanentVault, Config, stopTokenSource.Token);
            filterCacheLoader.SetInitializing(cacheTask);

            filterCacheLoader.GetCacheAsync().ContinueWith(t =>
            {
                // Statistics are logged only when the loaded cache reports caching as enabled and
                // debug mode is on as well.
                if (t.Status == TaskStatus.Faulted)
                    SysUtils.ReportErrorMessageToEventLog($"Advanced Notifications: Rule filter cache initialization failed.", t.Exception);
                else if (t.Status == TaskStatus.RanToCompletion && t.Result.CachingEnabled && Config.DebugMode)
                    SysUtils.ReportInfoToEventLog($"Advanced Notifications: Rule filter cache loaded.\n\n" +
                                                    JsonConvert.SerializeObject(t.Result.GetStatistics(), Formatting.Indented));
            });
        }
        #endregion
    }
}
