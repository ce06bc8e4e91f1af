/*
 * Keeps an in-memory picture of a vault's user groups, user accounts, login accounts and person
 * objects, plus four cross-reference maps that link login names, user account IDs and person
 * object IDs. Initialize fills the tables from full vault queries. Update then applies one patch
 * per server event, choosing an add, update or remove helper by event type. The public getters
 * chain through the cross-reference maps and return null as soon as a link is missing. Each helper
 * catches and logs its own exceptions, so a failing patch or item does not stop the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using CyviRel.ComplianceKit.AdvancedNotifications.Util;
using CyviRel.ComplianceKit.Common;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.AdvancedNotifications.Models
{
	/// <summary>
	/// Every getter returns null on a miss instead of throwing, so callers must check the result.
	/// </summary>
	public class RecipientCache : IPatchableCache<RecipientCachePatch>
	{
		public CyviRelAPI.Vault Vault { get; }

		/// <summary>
		/// The primary tables are keyed by ID, except the login table, which is keyed by a string.
		/// </summary>
		private readonly ConcurrentDictionary<int, UserGroupItem> userGroupCache = new ConcurrentDictionary<int, UserGroupItem>();
		private readonly ConcurrentDictionary<int, UserAccountItem> userAccountCache = new ConcurrentDictionary<int, UserAccountItem>();
		/// <summary>
		/// Entries added through AddUserAccount are keyed by FullLogin(), while AddLoginAccount,
		/// UpdateLoginAccount and RemoveLoginAccount key by AccountName, so the same account can
		/// sit under different strings depending on which event created it.
		/// </summary>
		private readonly ConcurrentDictionary<string, LoginAccountItem> loginAccountCache = new ConcurrentDictionary<string, LoginAccountItem>();
		private readonly ConcurrentDictionary<int, PersonExItem> personCache = new ConcurrentDictionary<int, PersonExItem>();

		/// <summary>
		/// These maps are kept in mirrored pairs (login↔user, user↔person) by AddUserAccount,
		/// AddPersonObject and UpdatePersonObject; nothing else writes them, and no remove path
		/// clears them.
		/// </summary>
		private readonly ConcurrentDictionary<string, int> loginAccountToUserAccountCache = new ConcurrentDictionary<string, int>();
		private readonly ConcurrentDictionary<int, string> userAccountToLoginAccountCache = new ConcurrentDictionary<int, string>();
		private readonly ConcurrentDictionary<int, int> userAccountToPersonObjectCache = new ConcurrentDictionary<int, int>();
		private readonly ConcurrentDictionary<int, int> personObjectToUserAccountCache = new ConcurrentDictionary<int, int>();

		/// <summary>
		/// Read from each person object to find its linked user account and email address;
		/// personObject is the object type that Initialize searches for.
		/// </summary>
		private MFIdentifier userAccountProperty;
		private MFIdentifier emailAddressProperty;
		private MFIdentifier personObject;

		/// <summary>
		/// Both feed GetStatistics only; initializationTimeMs stays 0 until Initialize finishes
		/// without cancellation.
		/// </summary>
		private long initializationTimeMs;
		private int patchesApplied;

		private bool emitWarnings;

		/// <summary>
		/// The only HResult AddUserAccount tolerates when asking the server for a user's login
		/// account; any other HResult is rethrown to its outer catch.
		/// </summary>
		public const long ErrorCodeNotFound = -2147221503L;

		public RecipientCache(CyviRelAPI.Vault vault, MFIdentifier userAccountProperty, MFIdentifier emailAddressProperty, MFIdentifier personObject, bool emitWarnings = false)
		{
			this.Vault = vault;
			this.userAccountProperty = userAccountProperty;
			this.emailAddressProperty = emailAddressProperty;
			this.personObject = personObject;
			this.emitWarnings = emitWarnings;
		}

		/// <summary>
		/// Used only by Initialize. TryAdd never overwrites, so if an ID is seen twice the first
		/// item wins. For person 12 whose user-account lookup is 5, it stores 5→12 and 12→5 in the
		/// two user/person maps; a person with no lookup value gets no mapping.
		/// </summary>
		private void AddPersonObject(ObjVerEx personEx)
		{
			try
			{
				if (personEx == null)
					return;

				var item = new PersonExItem(personEx, this.userAccountProperty, this.emailAddressProperty);

				this.personCache.TryAdd(personEx.ID, item);
				if (personEx.HasValue(this.userAccountProperty))
				{
					var userId = personEx.GetLookupID(this.userAccountProperty);

					this.userAccountToPersonObjectCache.TryAdd(userId, personEx.ID);
					this.personObjectToUserAccountCache.TryAdd(personEx.ID, userId);
				}
			}
			catch (Exception ex)
			{
				SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
			}
		}

		/// <summary>
		/// There is no null check, so a null group throws when Id is read; the catch then logs it
		/// like any other error.
		/// </summary>
		private void AddUserGroup(UserGroupItem userGroup)
		{
			try
			{
				this.userGroupCache.TryAdd(userGroup.Id, userGroup);
			}
			catch (Exception ex)
			{
				SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
			}
		}

		/// <summary>
		/// Caches the account, then makes one server call to find its login account. A not-found
		/// result leaves the account cached with no login mappings. Any other failure is logged and
		/// also leaves the user entry in place.
		/// </summary>
		private void AddUserAccount(UserAccountItem userAccount)
		{
			try
			{
				if (userAccount == null)
					return;

				this.userAccountCache.TryAdd(userAccount.Id, userAccount);

				LoginAccount loginAccount = null;
				// The nested try lets a missing login account end the method quietly instead of
				// reaching the error log.
				try
				{
					loginAccount = this.Vault.UserOperations.GetLoginAccountOfUser(userAccount.Id);
				}
				catch (Exception ex)
				{
					if (ex.HResult != ErrorCodeNotFound)
						throw;

					// A warning is written only when the cache was built with emitWarnings set;
					// otherwise the not-found case is silent.
					if (this.emitWarnings)
						SysUtils.ReportWarningToEventLog(QMSCore.EventSourceId, $"Login account for user '{userAccount.LoginAccountName}' with id '{userAccount.Id}' was not found on server, {Environment.MachineName}.", ex);
				}

				if (loginAccount != null)
				{
					var item = new LoginAccountItem(userAccount.Id, loginAccount);

					// The login item replaces any existing entry, but the two mapping TryAdd calls
					// below keep whatever mapping already exists for that login or user.
					this.UpdateDictionary(this.loginAccountCache, loginAccount.FullLogin(), item);
					this.loginAccountToUserAccountCache.TryAdd(loginAccount.FullLogin(), userAccount.Id);
					this.userAccountToLoginAccountCache.TryAdd(userAccount.Id, loginAccount.FullLogin());
				}
			}
			catch (Exception ex)
			{
				SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
			}
		}

		/// <summary>
		/// Only the login table changes here, keyed by AccountName with TryAdd, so an existing
		/// entry is kept. The login/user maps are filled only by AddUserAccount.
		/// </summary>
		private void AddLoginAccount(LoginAccountItem loginAccount, int userId)
		{
			try
			{
				if (loginAccount == null)
					return;

				this.loginAccountCache.TryAdd(loginAccount.AccountName, loginAccount);
			}
			catch (Exception ex)
			{
				SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
			}
		}

		/// <summary>
		/// Key and value arrive as object and are cast to K and T, so a boxed int such as
		/// personEx.ID unboxes to int, and a value of the wrong type throws InvalidCastException.
		/// AddOrUpdate always stores newItem and replaces any existing value.
		/// </summary>
		private void UpdateDictionary<K, T>(ConcurrentDictionary<K, T> dictionary, object key, object newValue)
		{
			T newItem = (T)newValue;

			dictionary.AddOrUpdate((K)key, newItem, (k, arg2) => newItem);
		}

		/// <summary>
		/// Acts as an upsert and is also used for object-created events. If a person's lookup
		/// changes from user 5 to user 7, the old 5→person pair is dropped and 7↔person is written.
		/// If the lookup is now empty, the person ends with no mapping at all.
		/// </summary>
		private void UpdatePersonObject(ObjVerEx personEx)
		{
			try
			{
				if (personEx == null)
					return;

				var item = new PersonExItem(personEx, this.userAccountProperty, this.emailAddressProperty);

				this.UpdateDictionary(this.personCache, personEx.ID, item);
				if (this.personObjectToUserAccountCache.TryRemove(personEx.ID, out var oldUserId))
					((ICollection<KeyValuePair<int, int>>)this.userAccountToPersonObjectCache).Remove(new KeyValuePair<int, int>(oldUserId, personEx.ID));
				if (personEx.HasValue(this.userAccountProperty))
				{
					var userId = personEx.GetLookupID(this.userAccountProperty);

					this.UpdateDictionary(this.userAccountToPersonObjectCache, userId, personEx.ID);
					this.UpdateDictionary(this.personObjectToUserAccountCache, personEx.ID, userId);
				}
			}
			catch (Exception ex)
			{
				SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
			}
		}

		/// <summary>
		/// A null group throws on Id and is logged by the catch.
		/// </summary>
		private void UpdateUserGroup(UserGroupItem userGroup)
		{
			try
			{
				this.UpdateDictionary(this.userGroupCache, userGroup.Id, userGroup);
			}
			catch (Exception ex)
			{
				SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
			}
		}

		/// <summary>
		/// Unlike AddUserAccount, the server call is not guarded, so a not-found error reaches the
		/// outer catch and is logged after the user entry has already been replaced. The login/user
		/// maps are not touched here.
		/// </summary>
		private void UpdateUserAccount(UserAccountItem userAccount)
		{
			try
			{
				if (userAccount == null)
					return;

				this.UpdateDictionary(this.userAccountCache, userAccount.Id, userAccount);

				LoginAccount loginAccount = this.Vault.UserOperations.GetLoginAccountOfUser(userAccount.Id);

				if (loginAccount != null)
					this.UpdateLoginAccount(new LoginAccountItem(userAccount.Id, loginAccount));
			}
			catch (Exception ex)
			{
				SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
			}
		}

		/// <summary>
		/// Mutates the item it is given. A UserAccountId of -1 is resolved through
		/// GetUserAccount(Fullname), which only finds a user if the login/user map holds that exact
		/// string. The item is then stored under AccountName, replacing any existing entry.
		/// </summary>
		private void UpdateLoginAccount(LoginAccountItem loginAccount)
		{
			try
			{
				if (loginAccount == null)
					return;

				if (loginAccount.UserAccountId == -1)
				{
					UserAccountItem userAccount = this.GetUserAccount(loginAccount.Fullname);

					if (userAccount != null)
						loginAccount.UserAccountId = userAccount.Id;
				}

				this.UpdateDictionary(this.loginAccountCache, loginAccount.AccountName, loginAccount);
			}
			catch (Exception ex)
			{
				SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
			}
		}

		/// <summary>
		/// Only the person table loses the entry. Getters that reach this person through the
		/// cross-reference maps then miss at the last step and return null.
		/// </summary>
		private void RemovePersonObject(ObjVerEx personEx)
		{
			try
			{
				if (personEx == null)
					return;

				this.personCache.TryRemove(personEx.ID, out _);
			}
			catch (Exception ex)
			{
				SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
			}
		}

		private void RemoveUserGroup(UserGroupItem userGroup)
		{
			try
			{
				if (userGroup == null)
					return;

				this.userGroupCache.TryRemove(userGroup.Id, out _);
			}
			catch (Exception ex)
			{
				SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
			}
		}

		/// <summary>
		/// Removes the user entry first, then fetches its login account from the server.
		/// TryFuncSafe is given an error code to tolerate, so that error yields null and the login
		/// entry is left alone.
		/// </summary>
		private void RemoveUserAccount(UserAccountItem userAccount)
		{
			try
			{
				if (userAccount == null)
					return;

				this.userAccountCache.TryRemove(userAccount.Id, out _);

				LoginAccount loginAccount = FailableHelper.TryFuncSafe(() => this.Vault.UserOperations.GetLoginAccountOfUser(userAccount.Id), new string[] { "0x8004000B" });

				if (loginAccount != null)
					this.RemoveLoginAccount(new LoginAccountItem(userAccount.Id, loginAccount));
			}
			catch (Exception ex)
			{
				SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
			}
		}

		/// <summary>
		/// Removal is keyed by AccountName. If TryRemove throws, for example on a null AccountName
		/// key, an item with a positive user ID falls back to the scan by user ID; otherwise the
		/// error is logged.
		/// </summary>
		private void RemoveLoginAccount(LoginAccountItem loginAccount)
		{
			if (loginAccount == null)
				return;

			try
			{
				this.loginAccountCache.TryRemove(loginAccount.AccountName, out _);
			}
			catch (Exception ex)
			{
				if (loginAccount.UserAccountId > 0)
					this.RemoveLoginAccount(loginAccount.UserAccountId);
				else
					SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
			}
		}

		/// <summary>
		/// Scans the whole login table linearly and removes only the first entry whose
		/// UserAccountId matches. IDs of zero or less are ignored.
		/// </summary>
		private void RemoveLoginAccount(int userAccountId)
		{
			if (userAccountId <= 0)
				return;

			try
			{
				var loginAccount = this.loginAccountCache.FirstOrDefault(la => la.Value.UserAccountId == userAccountId);

				// FirstOrDefault on a dictionary yields a pair with null key and value when
				// nothing matches, so equality with default detects the miss.
				if (loginAccount.Equals(default(KeyValuePair<string, LoginAccountItem>)))
					return;

				this.loginAccountCache.TryRemove(loginAccount.Value.AccountName, out _);
			}
			catch (Exception ex)
			{
				SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
			}
		}

		/// <summary>
		/// Each branch runs its helper inside TryActionSafe with a message naming the affected
		/// entity. The message arguments are evaluated before TryActionSafe is called, so they read
		/// the patch's members directly. Event types not listed fall through without changing the
		/// cache.
		/// </summary>
		public void Update(RecipientCachePatch patch)
		{
			string
				errMsg = $"Recipient cache update failed. {patch.EventType}";

			switch (patch.EventType)
			{
				// Login account created
				case MFEventHandlerType.MFEventHandlerAfterCreateNewLoginAccountFinal:
					FailableHelper.TryActionSafe(() => this.AddLoginAccount(patch.LoginAccount, -1), $"{errMsg}, LoginAccount: {patch.LoginAccount.AccountName}");
					break;

				// User account created
				case MFEventHandlerType.MFEventHandlerAfterCreateNewUserAccountFinal:
					FailableHelper.TryActionSafe(() => this.AddUserAccount(patch.UserAccount), $"{errMsg}, UserAccount: {patch.UserAccount.Id} {patch.UserAccount.LoginAccountName}");
					break;

				// User group created
				case MFEventHandlerType.MFEventHandlerAfterCreateNewUserGroupFinal:
					FailableHelper.TryActionSafe(() => this.AddUserGroup(patch.UserGroup), $"{errMsg}, UserGroup: {patch.UserGroup.Id} {patch.UserGroup.Name}");
					break;

				// Login account updated
				case MFEventHandlerType.MFEventHandlerAfterSetLoginAccountPropertiesFinal:
					FailableHelper.TryActionSafe(() => this.UpdateLoginAccount(patch.LoginAccount), $"{errMsg}, LoginAccount: {patch.LoginAccount.AccountName}");
					break;

				// User account updated
				case MFEventHandlerType.MFEventHandlerAfterSetUserAccountPropertiesFinal:
					FailableHelper.TryActionSafe(() => this.UpdateUserAccount(patch.UserAccount), $"{errMsg}, UserAccount: {patch.UserAccount.Id} {patch.UserAccount.LoginAccountName}");
					break;

				// User group updated
				case MFEventHandlerType.MFEventHandlerAfterSetUserGroupPropertiesFinal:
					FailableHelper.TryActionSafe(() => this.UpdateUserGroup(patch.UserGroup), $"{errMsg}, UserGroup: {patch.UserGroup.Id} {patch.UserGroup.Name}");
					break;

				// Login account removed
				case MFEventHandlerType.MFEventHandlerAfterRemoveLoginAccountFinal:
					FailableHelper.TryActionSafe(() => this.RemoveLoginAccount(patch.LoginAccount), $"{errMsg}, LoginAccount: {patch.LoginAccount.AccountName}");
					break;

				// User account removed
				case MFEventHandlerType.MFEventHandlerAfterRemoveUserAccountFinal:
					FailableHelper.TryActionSafe(() => this.RemoveUserAccount(patch.UserAccount), $"{errMsg}, UserAccount: {patch.UserAccount.Id} {patch.UserAccount.LoginAccountName}");
					break;

				// User group removed
				case MFEventHandlerType.MFEventHandlerAfterRemoveUserGroupFinal:
					FailableHelper.TryActionSafe(() => this.RemoveUserGroup(patch.UserGroup), $"{errMsg}, UserGroup: {patch.UserGroup.Id} {patch.UserGroup.Name}");
					break;

				// OBJ created
				case MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinal:
					// Creation goes through the upsert path rather than AddPersonObject, so a
					// patch for a person already in the cache replaces it. ObjVerEx.Parse rebuilds
					// the object from the patch's string against this vault.
					FailableHelper.TryActionSafe(() => this.UpdatePersonObject(ObjVerEx.Parse(this.Vault, patch.ObjVerEx)), $"{errMsg}, Person Object: {patch.ObjVerEx}");
					break;

				// OBJ title
				// OBJ property
				case MFEventHandlerType.MFEventHandlerAfterChangePropertiesOfObjectWithNoReturnValue:
				case MFEventHandlerType.MFEventHandlerAfterUpdateObjectPropertiesFinal:
					FailableHelper.TryActionSafe(() => this.UpdatePersonObject(ObjVerEx.Parse(this.Vault, patch.ObjVerEx)), $"{errMsg}, Person Object: {patch.ObjVerEx}");
					break;

				// OBJ destroyed
				case MFEventHandlerType.MFEventHandlerAfterDestroyObjectVersion:
					FailableHelper.TryActionSafe(() => this.RemovePersonObject(ObjVerEx.Parse(this.Vault, patch.ObjVerEx)), $"{errMsg}, Person Object: {patch.ObjVerEx}");
					break;
			}

			// Counts every call, including unmatched event types and patches whose helper failed.
			this.patchesApplied++;
		}

		/// <summary>
		/// Loads user accounts, then user groups, then person objects. A failed query yields null
		/// and its section is skipped. Each item is added under its own TryActionSafe, so one bad
		/// item does not end the loop. Cancellation is checked before every item; it throws
		/// OperationCanceledException, leaving the tables partly filled and the timing unset.
		/// </summary>
		public void Initialize(CancellationToken token)
		{
			token.ThrowIfCancellationRequested();

			var stopWatch = new Stopwatch();
			stopWatch.Start();

			UserAccounts userAccounts = FailableHelper.TryFuncSafe(() => this.Vault.UserOperations.GetUserAccounts(), null);

			if (userAccounts != null)
			{
				foreach (UserAccount userAccount in userAccounts)
				{
					token.ThrowIfCancellationRequested();
					// Each account costs one extra server call inside AddUserAccount to fetch its
					// login account.
					FailableHelper.TryActionSafe(() => this.AddUserAccount(new UserAccountItem(userAccount)), null);
				}
			}

			UserGroups userGroups = FailableHelper.TryFuncSafe(() => this.Vault.UserGroupOperations.GetUserGroups(), null);

			if (userGroups != null)
			{
				foreach (UserGroup userGroup in userGroups)
				{
					token.ThrowIfCancellationRequested();
					FailableHelper.TryActionSafe(() => this.AddUserGroup(new UserGroupItem(userGroup)), null);
				}
			}

			// The search is restricted to the configured person object type and has no other
			// condition set here.
			MFSearchBuilder sb = new MFSearchBuilder(this.Vault).ObjType(this.personObject);
			List<ObjVerEx> personObjects = FailableHelper.TryFuncSafe(() => sb.FindEx(), null);

			if (personObjects != null)
			{
				foreach (var personEx in personObjects)
				{
					if (personEx == null)
						continue;

					token.ThrowIfCancellationRequested();
					FailableHelper.TryActionSafe(() => this.AddPersonObject(personEx), null);
				}
			}

			// Reached only when no cancellation was thrown, so the recorded time covers a complete
			// load.
			this.initializationTimeMs = stopWatch.ElapsedMilliseconds;
		}

		/// <summary>
		/// Each count is read separately from its concurrent dictionary, so during concurrent
		/// patching the numbers are not one consistent snapshot.
		/// </summary>
		public Statistics GetStatistics()
		{
			return new Statistics
			{
				InitializationTimeMs = this.initializationTimeMs,
				Patches = this.patchesApplied,
				UserGroups = this.userGroupCache.Count,
				UserAccounts = this.userAccountCache.Count,
				LoginAccounts = this.loginAccountCache.Count,
				PersonObjects = this.personCache.Count
			};
		}

		/// <summary>
		/// Follows FullLogin() → user ID → person ID → person item, and returns null at the first
		/// missing link.
		/// </summary>
		public PersonExItem GetPersonObject(LoginAccount loginAccount)
		{
			PersonExItem personItem = null;

			if (this.loginAccountToUserAccountCache.TryGetValue(loginAccount.FullLogin(), out var userId))
			{
				if (this.userAccountToPersonObjectCache.TryGetValue(userId, out var personId))
				{
					this.personCache.TryGetValue(personId, out personItem);
				}
			}

			return personItem;
		}

		/// <summary>
		/// Skips the login step and goes user ID → person ID → person item.
		/// </summary>
		public PersonExItem GetPersonObject(UserAccount userAccount)
		{
			PersonExItem personItem = null;

			if (this.userAccountToPersonObjectCache.TryGetValue(userAccount.ID, out var personId))
			{
				this.personCache.TryGetValue(personId, out personItem);
			}

			return personItem;
		}

		public PersonExItem GetPersonObject(int personId)
		{
			PersonExItem personItem;
			this.personCache.TryGetValue(personId, out personItem);

			return personItem;
		}

		/// <summary>
		/// Follows person ID → user ID → login name → login item. The login name stored by
		/// AddUserAccount is FullLogin(), the same key it used for the login table.
		/// </summary>
		public LoginAccountItem GetLoginAccount(ObjVerEx personObjVerEx)
		{
			LoginAccountItem loginAccount = null;

			if (this.personObjectToUserAccountCache.TryGetValue(personObjVerEx.ID, out var userId))
			{
				if (this.userAccountToLoginAccountCache.TryGetValue(userId, out var accountName))
				{
					this.loginAccountCache.TryGetValue(accountName, out loginAccount);
				}
			}

			return loginAccount;
		}

		public LoginAccountItem GetLoginAccount(int userAccountId)
		{
			LoginAccountItem loginAccount = null;

			if (this.userAccountToLoginAccountCache.TryGetValue(userAccountId, out var accountName))
			{
				this.loginAccountCache.TryGetValue(accountName, out loginAccount);
			}

			return loginAccount;
		}

		public LoginAccountItem GetLoginAccount(string loginAccountName)
		{
			LoginAccountItem loginAccount;
			this.loginAccountCache.TryGetValue(loginAccountName, out loginAccount);

			return loginAccount;
		}

		public UserAccountItem GetUserAccount(ObjVerEx personObjVerEx)
		{
			UserAccountItem userAccount = null;

			if (this.personObjectToUserAccountCache.TryGetValue(personObjVerEx.ID, out var userId))
			{
				this.userAccountCache.TryGetValue(userId, out userAccount);
			}

			return userAccount;
		}

		/// <summary>
		/// The name must match the FullLogin() string stored by AddUserAccount; other forms of the
		/// name return null.
		/// </summary>
		public UserAccountItem GetUserAccount(string loginAccountName)
		{
			UserAccountItem userAccount = null;

			if (this.loginAccountToUserAccountCache.TryGetValue(loginAccountName, out var userId))
			{
				this.userAccountCache.TryGetValue(userId, out userAccount);
			}

			return userAccount;
		}

		public UserAccountItem GetUserAccount(int userId)
		{
			UserAccountItem userAccount;
			this.userAccountCache.TryGetValue(userId, out userAccount);

			return userAccount;
		}

		public UserGroupItem GetUserGroup(int userGroupId)
		{
			UserGroupItem userGroup;
			userGroupCache.TryGetValue(userGroupId, out userGroup);

			return userGroup;
		}

		/// <summary>
		/// The parameterless constructor, and the other one when given null, leave Members null and
		/// Id 0.
		/// </summary>
		public class UserGroupItem
		{
			public int Id { get; set; }
			public string Name { get; set; }

			public List<UserGroupMemberItem> Members { get; set; }

			public UserGroupItem() { }

			public UserGroupItem(UserGroup userGroup)
			{
				if (userGroup == null)
					return;

				this.Id = userGroup.ID;
				this.Name = userGroup.Name;
				this.Members = new List<UserGroupMemberItem>();

				foreach (int mbr in userGroup.Members)
					this.Members.Add(new UserGroupMemberItem(mbr));
			}

			public override string ToString()
			{
				return $"{this.Name} :: {this.Id}";
			}

			public class UserGroupMemberItem
			{
				public int Id { get; set; }
				public bool IsGroup { get; set; }

				public UserGroupMemberItem() { }

				public UserGroupMemberItem(int id)
				{
					this.Id = id;
					// A negative member ID marks a nested group, so -3 gives IsGroup true and 3
					// gives false.
					this.IsGroup = id < 0;
				}

				public override string ToString()
				{
					return $"{this.Id} :: IsGroup => {this.IsGroup}";
				}
			}
		}

		public class UserAccountItem
		{
			public int Id { get; set; }
			public string LoginAccountName { get; set; }

			public UserAccountItem() { }

			public UserAccountItem(UserAccount userAccount)
			{
				if (userAccount == null)
					return;

				this.Id = userAccount.ID;
				this.LoginAccountName = userAccount.LoginName;
			}

			public override string ToString()
			{
				return $"{this.Id} :: {this.LoginAccountName}";
			}
		}

		public class LoginAccountItem
		{
			public string AccountName { get; set; }
			public bool Enabled { get; set; }
			public string Username { get; set; }
			public string Domain { get; private set; }
			public string Fullname { get; set; }
			public int UserAccountId { get; set; }
			public string Email { get; set; }

			public LoginAccountItem() { }

			/// <summary>
			/// UserAccountId is stored even when loginAccount is null, leaving every other field at
			/// its default. UpdateLoginAccount treats -1 as "user not yet known".
			/// </summary>
			public LoginAccountItem(int userAccountId, LoginAccount loginAccount)
			{
				if (loginAccount != null)
				{
					this.AccountName = loginAccount.AccountName;
					this.Username = loginAccount.UserName;
					this.Domain = loginAccount.DomainName;
					this.Fullname = string.IsNullOrWhiteSpace(loginAccount.DomainName) ? loginAccount.UserName : $"{loginAccount.DomainName}\\{loginAccount.UserName}";
					this.Email = loginAccount.EmailAddress;
					this.Enabled = loginAccount.Enabled;
				}

				this.UserAccountId = userAccountId;

			}

			public override string ToString()
			{
				return $"{Fullname}( {Email} ) => UserID( {UserAccountId} )";
			}
		}

		public class PersonExItem
		{
			public int Id { get; set; }
			public string Name { get; set; }
			public int UserAccountId { get; set; }
			public string Email { get; set; }
			public bool Deleted { get; set; }

			public PersonExItem() { }

			/// <summary>
			/// A missing user-account lookup gives UserAccountId -1, and a missing email value
			/// gives an empty string, so neither field is null for a parsed person.
			/// </summary>
			public PersonExItem(ObjVerEx personEx, MFIdentifier userAccountProperty, MFIdentifier emailProperty)
			{
				this.Id = personEx.ID;
				this.UserAccountId = personEx.HasValue(userAccountProperty) ? personEx.GetLookupID(userAccountProperty) : -1;
				this.Email = personEx.HasValue(emailProperty) ? personEx.GetPropertyText(emailProperty) : string.Empty;
				this.Deleted = personEx.Info.Deleted;
				this.Name = personEx.Title;
			}

			public override string ToString()
			{
				return $"{Id} :: {Name} => {Email}";
			}
		}

		/// <summary>
		/// Returned by GetStatistics; the counts are the sizes of the four primary tables at the
		/// moment each was read.
		/// </summary>
		public class Statistics
		{
			public long InitializationTimeMs { get; set; }
			public int Patches { get; set; }
			public int UserGroups { get; set; }
			public int UserAccounts { get; set; }
			public int LoginAccounts { get; set; }
			public int PersonObjects { get; set; }
		}
	}
}
