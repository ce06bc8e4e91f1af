/*
 * Keeps vault objects of a configured object type in step with user accounts and group
 * memberships, both from vault event handlers and from a queued background task. The handlers
 * react to user, login and group changes, compute each user's direct and nested group memberships
 * with CollectAllGroupsAndMembers, and save a UserObject built from those memberships.
 * ProcessBackgroundSyncTask walks every user account, creates or updates its object, and then
 * marks any other user object as deleted; after each run it cancels waiting tasks in its queue and
 * schedules the next one. Run outcomes are stored as JSON in named value storage, and GetStatus
 * feeds both the scheduling rules in CanSync and GetNextSyncTime and the dashboard status block.
 * Vault extension methods let the configuration dashboard start, poll and cancel a run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.QMS_Core;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.Domain.Dashboards;
using CyviRel.VAF.Configuration.Interfaces;
using CyviRel.VAF.Configuration.Interfaces.Domain;
using CyviRel.VAF.Configuration.Logging;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static CyviRel.ComplianceKit.Common.FuzzyTime;

namespace CyviRel.ComplianceKit
{
	namespace UserSynchronization
	{
		/// <summary>
		/// Module with three entry points: event handlers keep single user objects current, the
		/// queued task does full runs, and extension methods serve the dashboard. Scheduling state
		/// is not held in fields; each decision rereads the persisted SynchronizationStatus.
		/// </summary>
		public class UserSynchronizationModule : CKBasicModule
		{
			// Environment commands
			public const string ExtMethodSynchronizeAllUserAccounts = "SynchronizeAllUserAccounts";
			/// <summary>
			/// Dashboard poll command; CustomizeDashboardContent sets it as the UpdateCommand so
			/// the status block refreshes itself.
			/// </summary>
			public const string ExtMethodGetBackgroundSyncStatus = "UserSynchronization_GetBackgroundSyncStatus";
			/// <summary>
			/// Cancels only tasks in the in-progress state; waiting tasks are left for
			/// ProcessBackgroundSyncTask to clean up.
			/// </summary>
			public const string ExtMethodCancelSync = "UserSynchronization_Cancel";
			/// <summary>
			/// HTML id of the wrapper div built by GetBackgroundSyncStatusContent; the extension
			/// method responses target "#" plus this id to replace it in place.
			/// </summary>
			public const string HtmlElemIdSyncStatus = "userSyncStatus";

			/// <summary>
			/// Also used as the task queue ID through UserSyncQueue, so the configuration key and
			/// the queue name are the same string.
			/// </summary>
			public const string ConfigKey = "M-Files.ComplianceKit.UserSynchronization";

			/// <summary>
			/// Format for per-user transaction cache keys; {0} is the user account ID, so user 12
			/// gives "GroupsOfUser.12".
			/// </summary>
			public const string TransactionCacheKeyForObjectsGroups = "GroupsOfUser.{0}";

			/// <summary>
			/// Attribute registers the constant below as the task queue name; the queue poll
			/// interval is overridden in Start.
			/// </summary>
			[TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFTaskQueueProcessingBehaviorInvalid)]
			public const string UserSyncQueue = ConfigKey; // "M-Files.ComplianceKit.UserSynchronization";

			/// <summary>
			/// Task type for both background and user-triggered runs;
			/// UserSyncDirective.UserTriggered tells them apart.
			/// </summary>
			public const string UserSyncTask = "UserSyncTask";

			/// <summary>
			/// Named value storage namespace holding the serialized status of the most recent run
			/// under LatestStatusNvsKey.
			/// </summary>
			private const string StatusNvsNs = "M-Files.ComplianceKit.UserSynchronization.Status";
			/// <summary>
			/// Only one status entry is kept; SaveStatus overwrites it on every save.
			/// </summary>
			private const string LatestStatusNvsKey = "latest";

			private ILogger logger = LogManager.GetLogger(typeof(UserSynchronizationModule));

			/// <summary>
			/// Typed view of the base Configuration; it is null until LoadConfiguration has run,
			/// which GetMethodsByAttribute checks for.
			/// </summary>
			public UserSynchronizationConfiguration Config => (UserSynchronizationConfiguration)Configuration;


			public override Type GetConfigType()
			{
				return typeof(UserSynchronizationConfiguration);
			}

			public override string GetConfigKey()
			{
				return ConfigKey;
			}

			public override string GetModuleName()
			{
				return "User Synchronization";
			}

			public override string GetModuleDescription()
			{
				return TextResources.UserSynchronizationModuleDescription;
			}


			/// <summary>
			/// Upgrade actions are registered before the stored configuration is loaded.
			/// </summary>
			public override void LoadConfiguration(Vault vault)
			{
				// Register config update actions
				this.RegisterUpgradeActions(new List<QMS_Core.ConfigurationUpgrader.ConfigurationUpgradeAction>
				{
					new UpgradeActions.EnsureActiveSynchronizationIsNotChanged(GetConfigKey())
				});

				// Now load the config
				Configuration = ModuleManager.ConfigurationStorage.Load<UserSynchronizationConfiguration>(vault, GetConfigKey(), StorageKey);
			}

			/// <summary>
			/// Deserializes and discards the result; only whether deserialization succeeds matters
			/// here.
			/// </summary>
			public override void ValidateConfigurationSyntax(string configurationData)
			{
				ModuleManager.ConfigurationStorage.Deserialize<UserSynchronizationConfiguration>(configurationData);
			}

			/// <summary>
			/// Both validators run even when the first fails, so every error lands in
			/// validationResult; validity is stored on the configuration afterwards.
			/// </summary>
			public override void ValidateConfiguration(Vault vault, ValidationResultBase validationResult)
			{
				bool hasErrors = false;

				if (!ModuleManager.MetadataStructureValidator.ValidateItem(vault, this.Configuration, this.Config, validationResult))
					hasErrors = true;

				if (!Config.Validate(vault, validationResult))
					hasErrors = true;

				Configuration.SetValidity(!hasErrors);
			}


			/// <summary>
			/// When active synchronization is off, returns no methods for any attribute type except
			/// VaultExtensionMethodAttribute, so dashboard commands stay available while other
			/// attributed methods are hidden. Passing unused as true bypasses the filter.
			/// </summary>
			public override IEnumerable<MethodInfo> GetMethodsByAttribute<T>(bool unused = false)
			{
				// If active synchronization is off, hide any event handlers.
				if (Configuration != null && !Config.ActiveSynchronization && typeof(T) != typeof(VaultExtensionMethodAttribute) && !unused)
					return new List<MethodInfo>();

				return base.GetMethodsByAttribute<T>();
			}


			/// <summary>
			/// When the module is enabled, sets the queue poll interval from configuration and
			/// queues the next background run from the persisted status.
			/// </summary>
			public override void Start()
			{
				base.Start();

				if (Config != null && Config.Enabled)
				{
					var queue = TaskManager.GetQueue(UserSyncQueue);
					var userSyncQueueSettings = queue.GetSettings();
					// Example: MaxPollingIntervalInSeconds = 30 makes the queue poll for due tasks
					// every 30 seconds.
					userSyncQueueSettings.TaskPollInterval = TimeSpan.FromSeconds(Config.MaxPollingIntervalInSeconds);

					queue.UpdateSettings(userSyncQueueSettings);

					ScheduleNextSyncTask(GetStatus());
				}

			}


			#region Application event handlers

			/// <summary>
			/// Handles both account creation and modification; the event type picks the path below.
			/// </summary>
			[EventHandler(MFEventHandlerType.MFEventHandlerAfterCreateUserAccount, FilterOptions = MFEventFilterOptions.None)]
			[EventHandler(MFEventHandlerType.MFEventHandlerAfterModifyUserAccount, FilterOptions = MFEventFilterOptions.None)]
			public void CreateUserObject(EventHandlerEnvironment env)
			{
				logger?.Trace($"{env.EventType}: User {env.UserAccount.ID}");

				UserGroups groups;
				Dictionary<int, HashSet<int>> membersOfGroups = null;
				Dictionary<int, HashSet<int>> groupsOfUsers = null;
				// Passing the account ID limits parent-group expansion to this one user.
				CollectAllGroupsAndMembers(env.Vault, out groups, out membersOfGroups, out groupsOfUsers,
					env.UserAccount.ID);


				// The indexer requires the user to have an entry in groupsOfUsers, meaning the
				// account is a member of at least one group.
				var userObject = new UserObject(env.Vault, Config, null, env.UserAccount, groupsOfUsers[env.UserAccount.ID]);

				ObjVer errObject = null;

				// On creation, with object creation enabled, the object is created or undeleted
				// directly without attempting a save first.
				if (env.EventType == MFEventHandlerType.MFEventHandlerAfterCreateUserAccount && Config.ObjectCreationEnabled)
				{
					errObject = userObject.CreateOrUndelete(env.Vault, Config);
				}
				else
				{
					// A null result from Save leads to CreateOrUndelete when creation is enabled;
					// if creation is disabled, nothing further happens.
					if (userObject.Save(env.Vault, Config, null, env.TransactionCache) == null && Config.ObjectCreationEnabled)
						errObject = userObject.CreateOrUndelete(env.Vault, Config);
				}

				if (errObject != null)
					logger?.Debug($"{env.EventType}: User {env.UserAccount.ID} object (re)created {errObject}.");
			}


			/// <summary>
			/// A login account change only matters when it resolves to a vault user; otherwise
			/// nothing is done.
			/// </summary>
			[EventHandler(MFEventHandlerType.MFEventHandlerAfterModifyLoginAccount, FilterOptions = MFEventFilterOptions.None)]
			public void ModifyUserObjectAfterLoginAccountChange(EventHandlerEnvironment env)
			{
				// IsVaultUser also supplies the matching user account that the object is rebuilt
				// from.
				if (UserObject.IsVaultUser(env.Vault, env.LoginAccount, out UserAccount account))
				{
					logger?.TraceFormat("{0}: Account {1}: is user {2}", env.EventType, new SensitiveData(env.LoginAccount.AccountName, SensitivityFlag.AccountName), account.ID);

					UserGroups groups;
					Dictionary<int, HashSet<int>> membersOfGroups = null;
					Dictionary<int, HashSet<int>> groupsOfUsers = null;
					CollectAllGroupsAndMembers(env.Vault, out groups, out membersOfGroups, out groupsOfUsers,
						account.ID);

					var userObject = new UserObject(env.Vault, Config, env.LoginAccount, account, groupsOfUsers[account.ID]);

					// Only Save is called here, so this path never creates a new user object.
					userObject.Save(env.Vault, Config, null, env.TransactionCache);
				}
			}


			/// <summary>
			/// Runs in the same transaction as the object being created or checked in, and
			/// refreshes its synchronized properties from the referenced user account.
			/// </summary>
			[EventHandler(MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize, FilterOptions = MFEventFilterOptions.None)]
			[EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize, FilterOptions = MFEventFilterOptions.None)]
			public void ModifyUserObjectBeforeCheckInChanges(EventHandlerEnvironment env)
			{
				// Objects of other types are ignored; ObjVer may be null for some events.
				if (env.ObjVer != null && env.ObjVer.Type == Config.ObjectType)
				{
					logger?.Trace($"{env.EventType}: User object {env.ObjVer}.");

					var inputPropertyValues = env.ObjVerEx.Properties;

					PropertyValue userNameValue = null;
					// An object without the user name property at all is left untouched, while one
					// with an empty value may still be marked deleted below.
					int userNameIndex = inputPropertyValues.IndexOf((int)Config.UserNameProperty);
					if (userNameIndex != -1)
					{
						userNameValue = inputPropertyValues[userNameIndex];
						// Property value needs to be set
						if (userNameValue.TypedValue.IsNULL() || userNameValue.TypedValue.IsUninitialized())
							userNameValue = null;
					}
					else
					{
						// Invalid user object, do not touch
						return;
					}

					UserAccount user = null;

					try
					{
						if (userNameValue != null)
						{
							// A lookup ID that no longer names a user account raises a
							// COMException, handled in the catch below.
							user = env.Vault.UserOperations.GetUserAccount(userNameValue.TypedValue.GetLookupID());

							if (env.EventType == MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize)
							{
								// Apply possible duplicate user object prevention. This is not applied when user
								// objects are moved to another state, but that should never happen anyway.
								EnsureNoDuplicatePersonsBeforeCreation(PermanentVault, user);
							}
						}
					}
					catch (COMException e)
					{
						// Only not-found errors are handled; any other COMException is swallowed,
						// and user stays null, so the object is not updated.
						if (e.IsCyviRelNotFoundError())
						{
							// Adjusts the flags through UserObject.MarkDeleted only when they
							// still describe a live user.
							MarkUserAsDeleted(env.Vault, env.ObjVer, inputPropertyValues, Config);
						}
					}



					// user is null when the property was empty or the account lookup failed; in
					// both cases no save happens.
					if (user != null)
					{
						logger?.Trace($"{env.EventType}: User object {env.ObjVer}: updating object.");

						HashSet<int> groupsOfUser = null;

						var cacheKey = string.Format(TransactionCacheKeyForObjectsGroups, user.ID);
						// Reuses a group set already stored in this transaction's cache under the
						// per-user key, avoiding a full group scan.
						if (env.TransactionCache.Contains(cacheKey))
							groupsOfUser = (HashSet<int>)env.TransactionCache[cacheKey];
						else
						{
							UserGroups groups;
							Dictionary<int, HashSet<int>> membersOfGroups = null;
							Dictionary<int, HashSet<int>> groupsOfUsers = null;
							CollectAllGroupsAndMembers(env.Vault, out groups, out membersOfGroups, out groupsOfUsers,
								user.ID);
							// Same single-user expansion as CreateUserObject; the indexer assumes
							// the user belongs to at least one group.
							groupsOfUser = groupsOfUsers[user.ID];
						}

						var userObject = new UserObject(env.Vault, Config, null, user, groupsOfUser);
						// Saving onto env.ObjVer writes into the version being checked in rather
						// than a separate object.
						userObject.Save(env.Vault, Config, env.ObjVer, env.TransactionCache);
					}
				}
			}

			/// <summary>
			/// Calls MarkDeleted only if the object does not already show the deleted state:
			/// Deleted is false, or the enabled-account flag is still true.
			/// </summary>
			private void MarkUserAsDeleted(Vault vault, ObjVer userObject, PropertyValues propertyValues,
				UserSynchronizationConfiguration config)
			{
				// Does nothing when neither the Deleted property nor the enabled-account property
				// is configured.
				if (config.DeletedProperty.IsResolved || config.EnabledAccountExists.ID != -1)
				{
					// With no Deleted property configured, the default is true so that only the
					// enabled-account flag can trigger marking.
					bool deletedValue = !config.DeletedProperty.IsResolved;
					int index = propertyValues.IndexOf((int)config.DeletedProperty);
					if (index != -1)
					{
						var pv = propertyValues[index];
						if (!pv.Value.IsNULL() && !pv.Value.IsUninitialized())
							deletedValue = (bool)pv.Value.Value;
					}

					// Defaults to true when the property is configured, so a missing or empty
					// value counts as still enabled.
					bool enabledAccountValue = config.EnabledAccountExists.ID != -1;
					index = propertyValues.IndexOf(config.EnabledAccountExists.ID);
					if (index != -1)
					{
						var pv = propertyValues[index];
						if (!pv.Value.IsNULL() && !pv.Value.IsUninitialized())
							enabledAccountValue = (bool)pv.Value.Value;
					}

					// Example: Deleted resolved and the object holds Deleted = false, so
					// !deletedValue is true and the object is marked; with Deleted = true and
					// enabled = false, nothing changes.
					if (!deletedValue || enabledAccountValue)
						UserObject.MarkDeleted(vault, config, userObject);
				}
			}

			/// <summary>
			/// Searches for objects of the user object type whose user name property already points
			/// to this account; any hit either throws, which aborts creation, or logs a warning
			/// when duplicates are allowed.
			/// </summary>
			private void EnsureNoDuplicatePersonsBeforeCreation(Vault vault, UserAccount user)
			{
				var c = new SearchConditions();

				var sc = new SearchCondition();
				sc.ConditionType = MFConditionType.MFConditionTypeEqual;
				sc.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectTypeID, null);
				sc.TypedValue.SetValue(MFDataType.MFDatatypeLookup, Config.ObjectType);
				// Index -1 appends the condition to the end of the collection.
				c.Add(-1, sc);

				sc = new SearchCondition();
				sc.ConditionType = MFConditionType.MFConditionTypeEqual;
				sc.Expression.SetPropertyValueExpression((int)Config.UserNameProperty, MFParentChildBehavior.MFParentChildBehaviorNone, null);
				sc.TypedValue.SetValue(MFDataType.MFDatatypeLookup, user.ID);
				c.Add(-1, sc);

				// Called with PermanentVault from the handler rather than the transaction vault.
				var r = vault.ObjectSearchOperations.SearchForObjectsByConditions(c, MFSearchFlags.MFSearchFlagNone, false);

				if (r.Count > 0)
				{
					if (!Config.AllowDuplicateUsers)
					{
						// Search results are 1-based, so r[1] is the first existing duplicate,
						// named in the message.
						throw new InvalidOperationException($"Unable to create a new Person object. There exists at least one another Person object referring to user \"{user.LoginName}\":{Environment.NewLine}{r[1].Title} (ID {r[1].ObjVer.ID}).{Environment.NewLine}If this is intentional, please set \"Allow Duplicate Users\" to \"Yes\" in the User Synchronization settings.");
					}
					else
					{
						var reportMsg = $"{GetModuleName()}:{Environment.NewLine}Newly created Person object referring to user \"{user.LoginName}\" will be a duplicate of the following Person object:{Environment.NewLine}{r[1].Title} (ID {r[1].ObjVer.ID})";
						// With duplicates allowed, creation proceeds and only a warning event log
						// entry is written.
						SysUtils.ReportToEventLog(QMSCore.EventSourceId, reportMsg, EventLogEntryType.Warning);
					}
				}
			}


			/// <summary>
			/// Removing an account does not delete the object; MarkDeleted sets its deleted state
			/// instead.
			/// </summary>
			[EventHandler(MFEventHandlerType.MFEventHandlerAfterRemoveUserAccount, FilterOptions = MFEventFilterOptions.None)]
			public void MarkUserObjectAsDeletedAfterRemoveUserAccount(EventHandlerEnvironment env)
			{
				logger?.Trace($"{env.EventType}: User {env.UserAccount.ID}");

				UserObject.MarkDeleted(env.Vault, Config, env.UserAccount);
			}


			[EventHandler(MFEventHandlerType.MFEventHandlerAfterCreateUserGroup, FilterOptions = MFEventFilterOptions.None)]
			[EventHandler(MFEventHandlerType.MFEventHandlerAfterModifyUserGroup, FilterOptions = MFEventFilterOptions.None)]
			[EventHandler(MFEventHandlerType.MFEventHandlerAfterRemoveUserGroup, FilterOptions = MFEventFilterOptions.None)]
			public void ModifyUserObjectsAfterUserGroupChange(EventHandlerEnvironment env)
			{
				// Create, modify and remove of a group all trigger a recount for every user object
				// linked to that group.
				logger?.Trace($"{env.EventType}: Group {env.UserGroupAdmin.UserGroup.ID}");

				Vault vault = env.Vault;
				UserGroupAdmin userGroup = env.UserGroupAdmin;


				// Recalculate group memberhip directly for this group. Note that some UserObjects may become a member of
				// this group if one of their subgroups becomes a member.
				UserGroups groups;
				Dictionary<int, HashSet<int>> membersOfGroups = null;
				Dictionary<int, HashSet<int>> groupsOfUsers = null;
				// No user ID is given, so all users are expanded to their nested parent groups; a
				// group change can affect members several levels down.
				CollectAllGroupsAndMembers(env.Vault, out groups, out membersOfGroups, out groupsOfUsers);

				HashSet<int> notFoundInGroup;

				// Group keys are negated IDs, so group 5 is looked up as -5; subgroup entries
				// (negative) are filtered out, leaving user IDs only.
				if (membersOfGroups.TryGetValue(-userGroup.UserGroup.ID, out HashSet<int> membersOfGroup))
					notFoundInGroup = new HashSet<int>(membersOfGroup.Where(id => id >= 0));
				else
					notFoundInGroup = new HashSet<int>();

				logger?.Trace($"Group {userGroup.UserGroup.ID} has {notFoundInGroup.Count} members.");


				// Update currently existing user objects.
				ObjVers objVers = GetAllUserObjects(vault, Config, skipDeleted: false, userGroupCondition: userGroup.UserGroup.ID);


				// Maps account ID to account so each batch can resolve lookups without extra vault
				// calls.
				var mapUserAccount = new Dictionary<int, UserAccount>();

				// Preload user accounts.
				var userAccounts = vault.UserOperations.GetUserAccounts();

				logger?.Trace($"Found {userAccounts.Count} user accounts.");

				foreach (UserAccount u in userAccounts)
				{
					mapUserAccount.Add(u.ID, u);
				}

				// First pass updates objects already listing this group and removes their users
				// from notFoundInGroup.
				ProcessAccountsInBatches(vault, mapUserAccount, objVers, groupsOfUsers,
					env.TransactionCache, ref notFoundInGroup);

				// Create remaining user objects as deleted if they do not exist.
				if (notFoundInGroup.Count > 0)
				{
					// Second pass finds existing objects for members whose object does not yet
					// list the group.
					var objVers2 = UserObject.SearchForExistingUserObjects(vault, Config, null, notFoundInGroup).GetAsObjVers();

					// Users with no object at all are still left in notFoundInGroup after this
					// pass and are not handled further here.
					ProcessAccountsInBatches(vault, mapUserAccount, objVers2, groupsOfUsers,
						env.TransactionCache, ref notFoundInGroup);
				}

				logger?.Trace($"{env.EventType}: Group {env.UserGroupAdmin.UserGroup.ID} handled.");
			}

			/// <summary>
			/// Splits objvers into roughly equal batches near maxBatchSize so each batch needs one
			/// multi-object property read. Example: 1200 objects give Round(2.4) = 2 batches of
			/// 600; 1250 gives Round(2.5) = 2 by banker's rounding, so 625 each.
			/// </summary>
			private void ProcessAccountsInBatches(Vault vault, Dictionary<int, UserAccount> mapUserAccount, ObjVers objvers,
				Dictionary<int, HashSet<int>> groupsOfUsers, NamedValues transactionCache, ref HashSet<int> groupMembers)
			{
				const int maxBatchSize = 500;

				int totalCount = objvers.Count;
				// Max guards against zero batches, which would divide by zero below; an empty list
				// gives batchCount 1 and batchSize 0.
				int batchCount = (int)Math.Max(Math.Round((double)totalCount / (double)maxBatchSize), 1);
				int batchSize = (int)Math.Ceiling((double)totalCount / (double)batchCount);

				ObjVers batch;
				// Up to 750 objects are processed as one batch, so small lists avoid being split
				// into tiny batches.
				if (objvers.Count <= maxBatchSize * 1.5)
					batch = objvers;
				else
				{
					batch = new ObjVers();
					foreach (ObjVer o in objvers)
					{
						batch.Add(-1, o);
						// Flushes each full batch and starts a new one; the final partial batch is
						// handled after the loop.
						if (batch.Count > 0 && (batch.Count % batchSize) == 0)
						{
							UpdateBatchOfUserObjects(vault, mapUserAccount, batch, groupsOfUsers, transactionCache, ref groupMembers);
							batch = new ObjVers();
						}
					}
				}

				// Flushes the leftover batch, or the whole list when it was not split.
				if (batch.Count > 0)
				{
					UpdateBatchOfUserObjects(vault, mapUserAccount, batch, groupsOfUsers, transactionCache, ref groupMembers);
				}
			}

			/// <summary>
			/// Loads properties for the whole batch in one call and saves each object whose user
			/// name points to a known account, passing the loaded properties so Save can use them.
			/// </summary>
			private void UpdateBatchOfUserObjects(Vault vault, Dictionary<int, UserAccount> mapUserAccount,
				ObjVers batch,
				Dictionary<int, HashSet<int>> groupsOfUsers, NamedValues transactionCache, ref HashSet<int> groupMembers)
			{
				var alldata = vault.ObjectPropertyOperations.GetPropertiesOfMultipleObjects(batch);

				// Vault collections are 1-based, so indices run from 1 to Count and alldata[i]
				// pairs with batch[i].
				for (int i = 1; i <= batch.Count; i++)
				{
					PropertyValue userNameValue = alldata[i].SearchForProperty((int)Config.UserNameProperty);
					int userId = userNameValue.TypedValue.GetLookupID();

					// Objects pointing to an account missing from the map are skipped and their
					// user stays in groupMembers.
					if (mapUserAccount.ContainsKey(userId))
					{
						UserAccount user = mapUserAccount[userId];

						var userObject = new UserObject(vault, Config, null, user, groupsOfUsers[userId]);
						userObject.Save(vault, Config, batch[i], transactionCache, alldata[i]);
						// Removing the ID records that this member's object was updated; the
						// caller uses the remainder for a second search.
						groupMembers.Remove(userId);
					}

				}
			}


			/// <summary>
			/// Builds two maps over one key space: user IDs are non-negative, and group IDs are
			/// stored negated. membersOfGroups maps each negated group ID to its direct members,
			/// and groupsOfUsers maps each member to the groups containing it; expansion then adds
			/// nested parent groups.
			/// </summary>
			private void CollectAllGroupsAndMembers(Vault vault, out UserGroups userGroups,
				out Dictionary<int, HashSet<int>> membersOfGroups, out Dictionary<int, HashSet<int>> groupsOfUsers,
				int onlyForUserId = -1)
			{
				// Collect user groups for each user.
				membersOfGroups = new Dictionary<int, HashSet<int>>();
				groupsOfUsers = new Dictionary<int, HashSet<int>>();

				userGroups = vault.UserGroupOperations.GetUserGroups();
				foreach (UserGroup g in userGroups)
				{
					int groupID = -g.ID;

					var members = new HashSet<int>();
					// A group member ID can be a user ID or a negative subgroup ID, and both are
					// recorded the same way.
					membersOfGroups.Add(groupID, members);

					foreach (int id in g.Members)
					{
						members.Add(id);
						if (!groupsOfUsers.ContainsKey(id))
							groupsOfUsers[id] = new HashSet<int> { groupID };
						else
							groupsOfUsers[id].Add(groupID);
					}
				}


				// With onlyForUserId set, only that user gets nested groups; other entries keep
				// direct membership only.
				var userIds = (onlyForUserId >= 0) ? new List<int> { onlyForUserId } : groupsOfUsers.Keys.Where(id => id >= 0).ToList();
				foreach (int uid in userIds)
				{
					ExpandMemberToParentGroups(ref membersOfGroups, ref groupsOfUsers, uid);
				}
			}

			/// <summary>
			/// Recursively adds userId to every ancestor of the group it is visiting. Example: user
			/// 7 in group 3, group 3 inside group 5: groupsOfUsers[7] = {-3} and groupsOfUsers[-3]
			/// = {-5} become groupsOfUsers[7] = {-3, -5}, and 7 is added to membersOfGroups[-5].
			/// </summary>
			private void ExpandMemberToParentGroups(ref Dictionary<int, HashSet<int>> membersOfGroups,
				ref Dictionary<int, HashSet<int>> groupsOfUsers,
				int userId, int groupIdNeg = 0,
				HashSet<int> loopProtect = null)
			{
				if (groupIdNeg != 0)
				{
					// Adding is idempotent because both are sets, so reaching a group by two paths
					// is harmless.
					membersOfGroups[groupIdNeg].Add(userId);
					groupsOfUsers[userId].Add(groupIdNeg);

					if (loopProtect == null)
						loopProtect = new HashSet<int>();
					// loopProtect is shared across all branches for this user, so each group is
					// expanded once; a cycle such as 3 in 5 and 5 in 3 stops here.
					if (!loopProtect.Add(groupIdNeg))
						return; // Circular reference
				}

				// The top-level call starts from the user's own entry; recursive calls continue
				// from the current group's entry.
				var validGroupId = (groupIdNeg != 0) ? groupIdNeg : userId;

				if (groupsOfUsers.ContainsKey(validGroupId))
				{
					// ToList takes a snapshot because groupsOfUsers[userId] gets new entries
					// during recursion, which would break enumeration at the top level.
					foreach (int parentGroupId in groupsOfUsers[validGroupId].ToList())
					{
						ExpandMemberToParentGroups(ref membersOfGroups, ref groupsOfUsers, userId, parentGroupId, loopProtect);
					}
				}
			}

			#endregion


			#region Extension methods

			/// <summary>
			/// Synchronizes all users.
			/// </summary>
			/// <param name="env"></param>
			/// <returns></returns>
			[VaultExtensionMethod(ExtMethodSynchronizeAllUserAccounts, RequiredVaultAccess = MFVaultAccess.MFVaultAccessChangeObjectSecurity)]
			public string SynchronizeAllUserAccounts(EventHandlerEnvironment env)
			{
				// Only queues a task scheduled for now; the sync runs later in
				// ProcessBackgroundSyncTask.
				if (!Configuration.Enabled)
					throw new Exception(TextResources.UserSynchronizationModuleIsDisabled);

				// The status argument is null because user-triggered scheduling never reads it.
				ScheduleNextSyncTask(null, userTriggered: true);

				return JsonConvert.SerializeObject(new ConfigurationDomainCommandResponse
				{
					Directives = new List<IClientDirective>
					{
						new ClientDirective.UpdateDashboardContent
						{
							// Returns the refreshed status block so the dashboard shows the
							// pending run at once.
							Content = DashboardHelper.ToXmlString(GetBackgroundSyncStatusContent()),
							Target = "#" + HtmlElemIdSyncStatus,
							Mode = ClientDirective.DashboardUpdateMode.UpdateHtml
						}
					}
				});
			}


			[VaultExtensionMethod(ExtMethodGetBackgroundSyncStatus, RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
			public string GetBackgroundSyncStatus(EventHandlerEnvironment env)
			{
				// Read-only and needs no vault access; called repeatedly by the dashboard's
				// refresh timer.
				return JsonConvert.SerializeObject(new ConfigurationDomainCommandResponse
				{
					Directives = new List<IClientDirective>
					{
						new ClientDirective.UpdateDashboardContent
						{
							Content = DashboardHelper.ToXmlString(GetBackgroundSyncStatusContent()),
							Target = "#" + HtmlElemIdSyncStatus,
							Mode = ClientDirective.DashboardUpdateMode.UpdateHtml
						}
					}
				});
			}


			[VaultExtensionMethod(ExtMethodCancelSync, RequiredVaultAccess = MFVaultAccess.MFVaultAccessChangeObjectSecurity)]
			public string CancelActiveUserSync(EventHandlerEnvironment env)
			{
				// Cancels tasks already being processed; the task's own Failed handler records the
				// cancellation in the status.
				var userSyncTasks = TaskHelper.GetTaskIDs(PermanentVault, UserSyncQueue, MFTaskState.MFTaskStateInProgress);

				foreach (string taskId in userSyncTasks)
				{
					TaskManager.CancelActiveTask(PermanentVault, taskId, "User requested.");
				}

				return JsonConvert.SerializeObject(new ConfigurationDomainCommandResponse
				{
					Directives = new List<IClientDirective>
					{
						new ClientDirective.ShowMessage
						{
							// The message reflects only whether an in-progress task was found when
							// the request was made.
							Message = (userSyncTasks.Count == 0) ? "User synchronization is not running." : "User synchronization cancellation has been requested."
						},
						new ClientDirective.UpdateDashboardContent
						{
							Content = DashboardHelper.ToXmlString(GetBackgroundSyncStatusContent()),
							Target = "#" + HtmlElemIdSyncStatus,
							Mode = ClientDirective.DashboardUpdateMode.UpdateHtml
						}
					}
				});
			}

			#endregion



			/// <summary>
			/// Searches the latest visible versions of objects of the configured type that have a
			/// user name value, capped at 900 results. skipDeleted also excludes objects whose
			/// Deleted property is true, and userGroupCondition, unless it is -1000, keeps only
			/// objects listing that group.
			/// </summary>
			public ObjVers GetAllUserObjects(Vault vault, UserSynchronizationConfiguration config, bool skipDeleted, int userGroupCondition = -1000)
			{
				var conditions = new SearchConditions();

				var c = new SearchCondition();

				// Direct query criteria

				// Skip deleted user objects
				c.ConditionType = MFConditionType.MFConditionTypeEqual;
				// Filters on the vault's own deleted status, unlike skipDeleted, which filters on
				// the configured Deleted property.
				c.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeDeleted, null);
				c.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, false);
				conditions.Add(-1, c);


				// User Object type
				c.ConditionType = MFConditionType.MFConditionTypeEqual;
				c.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectTypeID, null);
				Lookup objType = new Lookup();
				objType.Item = config.ObjectType;
				c.TypedValue.SetValueToLookup(objType);
				conditions.Add(-1, c);

				// Only user objects that have the Username property set
				c.ConditionType = MFConditionType.MFConditionTypeNotEqual;
				c.Expression.SetPropertyValueExpression((int)config.UserNameProperty, MFParentChildBehavior.MFParentChildBehaviorNone, null);
				c.TypedValue.SetValueToNULL(MFDataType.MFDatatypeLookup);
				conditions.Add(-1, c);


				// The filter is skipped when the Deleted property is not configured, even if
				// skipDeleted is true.
				if (skipDeleted && config.DeletedProperty.IsResolved)
				{
					c.ConditionType = MFConditionType.MFConditionTypeNotEqual;
					c.Expression.SetPropertyValueExpression((int)config.DeletedProperty, MFParentChildBehavior.MFParentChildBehaviorNone, null);
					c.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, true);
					conditions.Add(-1, c);
				}


				// Any memberships of specific group
				if (userGroupCondition != -1000 && config.UserGroupsProperty.IsResolved)
				{
					c.ConditionType = MFConditionType.MFConditionTypeEqual;
					c.Expression.SetPropertyValueExpression((int)config.UserGroupsProperty, MFParentChildBehavior.MFParentChildBehaviorNone, null);
					Lookups userGroupLookups = new Lookups();
					Lookup userGroupLookup = new Lookup();
					userGroupLookup.Item = userGroupCondition;
					userGroupLookups.Add(-1, userGroupLookup);
					c.TypedValue.SetValueToMultiSelectLookup(userGroupLookups);
					conditions.Add(-1, c);
				}


				// Results beyond 900 objects are not returned by this search.
				int MAX_USER_SEARCH_RESULT_COUNT = 900;

				return vault.ObjectSearchOperations
					.SearchForObjectsByConditionsEx(conditions, MFSearchFlags.MFSearchFlagReturnLatestVisibleVersion, false, 0, MAX_USER_SEARCH_RESULT_COUNT)
					.GetAsObjectVersions()
					.GetAsObjVers();
			}


			public override void CustomizeDashboardContent(StatusDashboard dashboard, ModuleConfigurationStatus status, int currentUserId)
			{
				base.CustomizeDashboardContent(dashboard, status, currentUserId);

				// The sync panel is added only when the module is valid, running and enabled.
				if (status != null && status.Valid && status.Running && status.Enabled)
				{

					// Change background content
					var panel = new DashboardPanel
					{
						Title = TextResources.UserSynchronizationDomainCommandLabel,
						InnerContent = new DashboardContentCollection
						{
							new DashboardText(TextResources.UserSynchronizationDomainCommandHelpText),
							GetBackgroundSyncStatusContent()
						}
					};

					dashboard.Contents.Add(panel);

					// Makes the dashboard call ExtMethodGetBackgroundSyncStatus on its refresh
					// timer, which replaces the status div.
					dashboard.RefreshInterval = 10;
					dashboard.UpdateCommand = ExtMethodGetBackgroundSyncStatus;
				}
			}

			/// <summary>
			/// Builds the status block in three steps: what is running or last happened, what comes
			/// next, and which buttons to show. prepared means an in-progress task will actually
			/// sync, and force means a run is imminent, which hides the start button.
			/// </summary>
			private IDashboardContent GetBackgroundSyncStatusContent()
			{
				string display = "";

				var status = GetStatus();

				var allTasks = new TaskQuery().Queue(UserSyncQueue).TaskType(UserSyncTask).TaskState(MFTaskState.MFTaskStateWaiting, MFTaskState.MFTaskStateInProgress).FindTasks<UserSyncDirective>(TaskManager).ToArray();

				var userSyncTask = allTasks.FirstOrDefault(t => t.State == MFTaskState.MFTaskStateInProgress);


				bool prepared = false;

				// CanSync is evaluated at the task's reservation time, so a task that will only
				// clean up and reschedule is not shown as running.
				if (userSyncTask != null && userSyncTask.Status?.ReservedAt != null && CanSync(status, userSyncTask.ActivationTime, userSyncTask.Directive, currentTime: userSyncTask.Status.ReservedAt.Value))
				{
					prepared = true;

					display += HtmlDiv(TextResources.UserObjectSynchronizationStartedAt, userSyncTask.Status.ReservedAt);
				}

				if (!prepared)
				{
					// Outcome precedence matches GetNextSyncTime: success first, then termination,
					// otherwise never done.
					if (status != null && status.EndedSuccessfullyTimestamp != null)
					{
						display += HtmlDiv(TextResources.UserObjectSynchronizationCompletedAt, status.EndedSuccessfullyTimestamp);
					}
					else if (status != null && status.TerminatedTimestamp != null)
					{
						// Cancellation and timeout are shown as canceled; any other termination
						// reason is shown as failed together with the stored exception message.
						if (status.TerminationReason == CyviRel.VAF.AppTasks.TaskProcessingJobResult.TaskCanceled || status.TerminationReason == CyviRel.VAF.AppTasks.TaskProcessingJobResult.TimeoutOccurred)
							display += HtmlDiv(TextResources.UserObjectSynchronizationCanceledAt, status.TerminatedTimestamp);
						else
							display += HtmlDiv(TextResources.UserObjectSynchronizationFailedAt, status.TerminatedTimestamp) + HtmlDiv(status.ExceptionMessage);
					}
					else
					{
						display += HtmlDiv(TextResources.UserObjectSynchronizationNotDone);
					}
				}

				bool force = false;
				
				if (!prepared)
				{
					// Give a hint when an user triggered task is about to be processed.
					if (allTasks.Any(t => t.Directive.UserTriggered == true && t.State == MFTaskState.MFTaskStateWaiting && t.Directive.RequeueCount == 0))
					{
						force = true;
						display += HtmlDiv(TextResources.UserTriggeredObjectSynchronizationImminent);
					}
					// Show background sync status only if no user-triggered task is pending.
					else if (CanScheduleBackgroundSync())
					{
						// A background run due within 10 seconds is shown as imminent instead of
						// showing a scheduled time.
						if (GetNextSyncTime(status) < DateTime.UtcNow.AddSeconds(10))
						{
							force = true;
							display += HtmlDiv(TextResources.UserObjectSynchronizationImminent);
						}
						else
							display += HtmlDiv(TextResources.UserObjectSynchronizationScheduledFor, GetNextSyncTime(status));
					}
					else
						display += HtmlDiv(TextResources.UserObjectSynchronizationNotScheduled);
				}

				var dc = new DashboardCustomContent($@"<div style=""margin:12px 0px;"">{display}</div>");

				var contentCollection = new DashboardContentCollection
				{
					dc
				};
				
				// The start button is offered only when nothing is running or about to run.
				if (!prepared && !force)
				{
					var cmd = new DashboardDomainCommand
					{
						DomainCommandID = ExtMethodSynchronizeAllUserAccounts,
						Title = TextResources.UserSynchronizationDomainCommandLabel,
						Style = DashboardCommandStyle.Button
					};

					contentCollection.Add(cmd);
				}

				
				if (prepared)
				{
					// Cancel is shown only in test mode, and only while a run is in progress.
					if (Config.TestMode?.Enabled ?? false)
					{
						var cmd = new DashboardDomainCommand
						{
							DomainCommandID = ExtMethodCancelSync,
							Title = "Cancel",
							Style = DashboardCommandStyle.Button
						};

						contentCollection.Add(cmd);
					}
				}
				
				// Wrapped in the div with HtmlElemIdSyncStatus so extension method responses can
				// replace this block.
				return new DashboardCustomContent($"<div id='{HtmlElemIdSyncStatus}'>{DashboardHelper.ToXmlString(contentCollection)}</div>");
			}

			/// <summary>
			/// Escapes the message first, then inserts the time into placeholder {0}; the
			/// fuzzy-time HTML stays unescaped because the format runs after escaping.
			/// </summary>
			private string HtmlDiv(string msg, DateTime? time = null)
			{
				string text = SecurityElement.Escape(msg);

				if (time != null)
				{
					// Stored times are UTC and are converted to local time for display.
					var timeStr = time.Value.ToLocalTime().ToFuzzyTimeHtml();
					text = string.Format(text, timeStr);
				}

				return "<div>" + text + "</div>";
			}


			public override List<IConfigurationDomainCommand> GetCustomCommands(ModuleConfigurationStatus status)
			{
				var commands = base.GetCustomCommands(status);

				// Commands are registered only while the module runs without an application error.
				if (status.Running && !status.ApplicationError)
				{
					commands.Add(new ConfigurationDomainCommand
					{
						ID = ExtMethodSynchronizeAllUserAccounts,
						ExtensionMethod = new MethodSourceDefinition(new VaultExtensionMethodSource { Read = ComplianceKitDomainHelper.GetExtMethodCall(ExtMethodSynchronizeAllUserAccounts) }),

						DisplayName = TextResources.UserSynchronizationDomainCommandLabel,
						HelpText = TextResources.UserSynchronizationDomainCommandHelpText,

						Locations = new List<ICommandLocation>
						{
							new DomainMenuCommandLocation()
						},

						// Actually makes a difference for CanRunCommand-related errors
						ExposeErrors = true
					});

					commands.Add(new ConfigurationDomainCommand
					{
						ID = ExtMethodGetBackgroundSyncStatus,
						ExtensionMethod = new MethodSourceDefinition(new VaultExtensionMethodSource { Read = ComplianceKitDomainHelper.GetExtMethodCall(ExtMethodGetBackgroundSyncStatus) }),
						// Actually makes a difference for CanRunCommand-related errors
						ExposeErrors = true
					});

					commands.Add(new ConfigurationDomainCommand
					{
						ID = ExtMethodCancelSync,
						ExtensionMethod = new MethodSourceDefinition(new VaultExtensionMethodSource { Read = ComplianceKitDomainHelper.GetExtMethodCall(ExtMethodCancelSync) })
					});
				}

				return commands;
			}


			/// <summary>
			/// MaxRequeues = -1 is passed so failed tasks can be requeued; user-triggered tasks
			/// still stop syncing after one requeue through CanSync.
			/// </summary>
			[TaskProcessor(UserSyncQueue, UserSyncTask, TransactionMode = TransactionMode.Full, MaxRequeues = -1)]
			private void ProcessBackgroundSyncTask(ITaskProcessingJob<UserSyncDirective> job)
			{
				// Throwing TaskCanceled ends the task without scheduling the next one, because the
				// throw skips the rest of this method.
				if (!Config.Enabled)
					throw new AppTaskException(TaskProcessingJobResult.TaskCanceled, "Module is disabled.");

				var curStatus = GetStatus();

				var activationTime = job.TaskInfo.ActivationTimestamp.ToDateTime(DateTimeKind.Utc);

				// When CanSync is false, the sync is skipped, but the cleanup and rescheduling
				// after this block still run.
				if (CanSync(curStatus, activationTime, job.Directive))
				{
					SysUtils.ReportToEventLog(GetModuleName() + $": user synchronization task (ID {job.TaskInfo.TaskID}) started.", EventLogEntryType.Information);

					curStatus = new SynchronizationStatus { TaskID = job.TaskInfo.TaskID, StartedTimestamp = DateTime.UtcNow, UserTriggered = job.Directive.UserTriggered };

					bool finalStatusSaved = false;
					// Saves a termination status if the job fails later; finalStatusSaved prevents
					// overwriting a success status already written.
					job.Failed += (s, e) =>
					{
						// Failures can also be reported after status is saved after success.
						if (!finalStatusSaved)
						{
							curStatus.TerminatedTimestamp = DateTime.UtcNow;
							curStatus.ExceptionMessage = e.Exception?.Message;
							curStatus.TerminationReason = e.Result;
							SaveStatus(curStatus);
						}
					};

					logger?.Debug($"BGSync: User synchronization starting.");

					job.Update(null, $"Searching for user accounts.");

					// Synchronize users
					HashSet<int> userIdsKept = new HashSet<int>();
					var userAccounts = PermanentVault.UserOperations.GetUserAccounts();

					job.Update(null, $"{userAccounts.Count} user account(s) found.");
					logger?.Debug($"BGSync: {userAccounts.Count} user account(s) found.");

					int i = 0;
					UserGroups userGroups;
					Dictionary<int, HashSet<int>> membersOfGroups = null;
					Dictionary<int, HashSet<int>> groupsOfUsers = null;
					// Builds full memberships with nested groups for every user in one pass before
					// the account loop.
					CollectAllGroupsAndMembers(ModuleManager.PermanentVault, out userGroups, out membersOfGroups, out groupsOfUsers);


					logger?.Debug($"BGSync: {userGroups.Count} internal user group(s) found.");

					foreach (UserAccount a in userAccounts)
					{
						logger?.Trace($"BGSync: Existing UserAccount {a.ID}.");

						DelayForTestMode();

						// The indexer assumes every account appears in at least one group.
						var userObject = new UserObject(ModuleManager.PermanentVault, Config, null, a, groupsOfUsers[a.ID]);

						// Save returns the object version it wrote, or null; the object ID is kept
						// so the second loop does not mark that object deleted.
						var reportedTimestamp = userObject.Save(ModuleManager.PermanentVault, Config);
						if (reportedTimestamp == null && Config.ObjectCreationEnabled)
						{
							logger?.Debug($"BGSync: User {a.ID}: Creating new object.");
							reportedTimestamp = userObject.CreateOrUndelete(ModuleManager.PermanentVault, Config);
							logger?.Debug($"BGSync: User {a.ID}: Created new object {reportedTimestamp}.");
						}

						if (reportedTimestamp != null)
							userIdsKept.Add(reportedTimestamp.ID);

						job.Update(null, $"{i++} of {userAccounts.Count} user account(s) processed.");
					}


					job.Update(null, $"Searching for user objects.");

					// skipDeleted avoids re-marking objects that are already flagged deleted.
					var objVers = GetAllUserObjects(ModuleManager.PermanentVault, Config, skipDeleted: true);

					job.Update(null, $"{objVers.Count} user objects(s) found.");
					logger?.Debug($"BGSync: {objVers.Count} user object(s) found.");

					int j = 0;
					foreach (ObjVer objVer in objVers)
					{
						DelayForTestMode();

						// The object versions may still contain non-user objects, but because a
						// user object is always deleted when their login is changed, such deleted
						// objects will also be set as deleted here.
						if (!userIdsKept.Contains(objVer.ID))
						{
							UserObject.MarkDeleted(ModuleManager.PermanentVault, Config, objVer);
						}

						job.Update(null, $"{j++} of {objVers.Count} user objects(s) processed.");
					}

					logger?.Debug($"BGSync: User synchronization completed.");

					// In test mode this may throw the configured result before the success status
					// is saved, so the Failed handler records it instead.
					ForceOutcomeForTestMode();

					curStatus.EndedSuccessfullyTimestamp = DateTime.UtcNow;
					SaveStatus(curStatus);
					finalStatusSaved = true;

					SysUtils.ReportToEventLog(GetModuleName() + $": user synchronization task (ID {job.TaskInfo.TaskID}) finished.", EventLogEntryType.Information);
				}

				// Clean up any extra tasks
				var otherTasksInQueue = TaskHelper.GetTaskIDs(job.Vault, job.TaskInfo.QueueID, MFTaskState.MFTaskStateWaiting);
				foreach (ApplicationTaskInfo task in TaskHelper.GetTasks(job.Vault, otherTasksInQueue))
				{
					job.Vault.ApplicationTaskOperations.UpdateTask(task.TaskID, MFTaskState.MFTaskStateCanceled, "");
				}

				// Runs after skipped and completed syncs alike; curStatus still holds the old
				// status when the sync was skipped.
				ScheduleNextSyncTask(curStatus);
			}


			/// <summary>
			/// Decides whether a task should really sync. A user-triggered task runs on its first
			/// attempt only, and only if it was activated after the last successful run. A
			/// background task runs when the interval is set and the next sync time lies before
			/// currentTime, which defaults to now.
			/// </summary>
			private bool CanSync(SynchronizationStatus curStatus, DateTime activationTime, UserSyncDirective directive, DateTime? currentTime = null)
			{
				if (directive.UserTriggered)
				{
					// With no status or no earlier success, DateTime.MinValue makes any activation
					// time qualify.
					return directive.RequeueCount < 1 && activationTime > (curStatus?.EndedSuccessfullyTimestamp ?? DateTime.MinValue);
				}
				else
				{
					return CanScheduleBackgroundSync() && GetNextSyncTime(curStatus) < (currentTime ?? DateTime.UtcNow);
				}
			}

			private void DelayForTestMode()
			{
				var testMode = Config.TestMode;
				if (testMode?.Enabled == true)
				{
					// Delays outside 1 to 60 seconds are ignored; each processed account or object
					// sleeps this long.
					if (testMode.Delay > 0 && testMode.Delay <= 60)
						Thread.Sleep(Config.TestMode.Delay * 1000);
				}
			}

			private void ForceOutcomeForTestMode()
			{
				var testMode = Config.TestMode;
				if (testMode?.Enabled == true)
				{
					// Success and None mean no forced outcome; any other result is thrown to end
					// the run that way.
					if (testMode.ForceOutcome != TaskProcessingJobResult.Success
					 && testMode.ForceOutcome != TaskProcessingJobResult.None)
					{
						throw new AppTaskException(testMode.ForceOutcome, "Test mode forced outcome.");
					}
				}
			}


			/// <summary>
			/// User-triggered tasks are scheduled for now and ignore the interval; background tasks
			/// are scheduled for GetNextSyncTime and are skipped, returning null, when the interval
			/// is zero or less.
			/// </summary>
			public string ScheduleNextSyncTask(SynchronizationStatus status, bool userTriggered = false)
			{
				DateTime nextSyncTime;

				if (userTriggered)
					nextSyncTime = DateTime.UtcNow;
				else
				{
					if (!CanScheduleBackgroundSync())
						return null;

					// GetStatus is read only when the caller passed no status.
					if (status == null)
						status = GetStatus();

					nextSyncTime = GetNextSyncTime(status);
				}


				return TaskManager.AddTask(PermanentVault, UserSyncQueue, UserSyncTask,
					new UserSyncDirective { UserTriggered = userTriggered }, nextSyncTime);
			}

			private bool CanScheduleBackgroundSync()
			{
				return Config.BackgroundSyncIntervalInMinutes > 0;
			}

			/// <summary>
			/// Counts the interval from the latest recorded time, trying success, then termination,
			/// then start. Example: a 60-minute interval after a run that ended at 10:00 UTC gives
			/// 11:00 UTC.
			/// </summary>
			private DateTime GetNextSyncTime(SynchronizationStatus status)
			{
				if (!CanScheduleBackgroundSync())
					throw new InvalidOperationException("Background synchronization not enabled.");

				var lastTime = status?.EndedSuccessfullyTimestamp ??
								status?.TerminatedTimestamp ??
								status?.StartedTimestamp;
				// With no status at all, returns a time one minute in the past, so the first
				// background run is due at once.
				if (lastTime == null)
					return DateTime.UtcNow.AddMinutes(-1);

				return lastTime.Value.AddMinutes(Config.BackgroundSyncIntervalInMinutes);
			}

			private void SaveStatus(SynchronizationStatus status, Vault vault = null)
			{
				// Defaults to the permanent vault so the status outlives any transaction.
				if(vault == null)
					vault = PermanentVault;
				
				var v = new NamedValues();
				v[LatestStatusNvsKey] = JsonConvert.SerializeObject(status);

				vault.NamedValueStorageOperations.SetNamedValues(
					MFNamedValueType.MFApplicationDefinedObject,
					StatusNvsNs, v);
			}

			private SynchronizationStatus GetStatus(Vault vault = null)
			{
				if(vault == null)
					vault = PermanentVault;
				
				var v = vault.NamedValueStorageOperations.GetNamedValues(
					MFNamedValueType.MFApplicationDefinedObject,
					StatusNvsNs);

				// A missing key or unreadable JSON both give null, which the scheduling code
				// treats as never synchronized.
				if (v.Contains(LatestStatusNvsKey))
				{
					try
					{
						return JsonConvert.DeserializeObject<SynchronizationStatus>((String)v[LatestStatusNvsKey]);
					}
					catch (Exception)
					{
						return null;
					}
				}

				return null;
			}

		}
	}
}
