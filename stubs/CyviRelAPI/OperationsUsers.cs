// Stand-in for the document server's API (CyviRelAPI): user accounts, login accounts, user groups and
// user settings (substitutes); the changes raise the account events.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRelAPI
{
	public class VaultUserOperations : VaultOperationsBase
	{
		public VaultUserOperations(Vault vault) : base(vault)
		{
		}

		public UserAccount GetUserAccount(int userID) => this.Read(() => this.Server.User(this.Server.User(userID)));

		public UserAccounts GetUserAccounts() => this.Read(() => new UserAccounts(this.Server.Users.Values.OrderBy(u => u.ID).Select(u => this.Server.User(u))));

		public LoginAccount GetLoginAccountOfUser(int userID) => this.Read(() =>
		{
			var u = this.Server.User(userID);
			return this.Server.LoginAccounts.TryGetValue(u.LoginName, out var la) ? la.Clone() : throw Server.NotFound($"login account of user {userID}");
		});

		/// <summary>The user ID of the login account, or -1.</summary>
		public int GetUserIDByLoginName(string loginName) => this.Read(() => this.Server.Users.Values.FirstOrDefault(u => string.Equals(u.LoginName, loginName, StringComparison.OrdinalIgnoreCase))?.ID ?? -1);

		public UserAccount AddOrUndeleteUserAccount(UserAccount userAccount) => this.Server.Run(() =>
		{
			var existing = this.Server.Users.Values.FirstOrDefault(u => string.Equals(u.LoginName, userAccount.LoginName, StringComparison.OrdinalIgnoreCase));
			var user = existing ?? new SUser { ID = userAccount.ID > 0 && !this.Server.Users.ContainsKey(userAccount.ID) ? userAccount.ID : this.Server.NextID(this.Server.Users), LoginName = userAccount.LoginName };
			user.Internal = userAccount.InternalUser;
			user.Enabled = userAccount.Enabled;
			user.Roles = userAccount.VaultRoles;
			if (existing == null)
			{
				this.Server.Users[user.ID] = user;
				this.Server.OnUndo(() => this.Server.Users.Remove(user.ID));
			}
			var result = this.Server.User(user);
			this.Server.Log(this.UserID, 23, "UserAccountAdded", 5, "System");
			this.RaiseAccount(MFEventHandlerType.MFEventHandlerAfterCreateUserAccount, result);
			return result;
		});

		public void ModifyUserAccount(UserAccount userAccount) => this.Server.Run(() =>
		{
			var user = this.Server.User(userAccount.ID);
			var before = (user.LoginName, user.Internal, user.Enabled, user.Roles);
			this.Server.OnUndo(() => (user.LoginName, user.Internal, user.Enabled, user.Roles) = before);
			user.LoginName = userAccount.LoginName;
			user.Internal = userAccount.InternalUser;
			user.Enabled = userAccount.Enabled;
			user.Roles = userAccount.VaultRoles;
			var result = this.Server.User(user);
			this.Server.Log(this.UserID, 24, "UserAccountChanged", 5, "System");
			this.RaiseAccount(MFEventHandlerType.MFEventHandlerAfterModifyUserAccount, result);
		});

		public void RemoveOrDisableUserAccount(int userID) => this.Server.Run(() =>
		{
			var user = this.Server.User(userID);
			var result = this.Server.User(user);
			this.Server.Users.Remove(userID);
			this.Server.OnUndo(() => this.Server.Users[userID] = user);
			this.Server.Log(this.UserID, 25, "UserAccountDeleted", 5, "System");
			this.RaiseAccount(MFEventHandlerType.MFEventHandlerAfterRemoveUserAccount, result);
		});

		private void RaiseAccount(MFEventHandlerType type, UserAccount account)
		{
			LoginAccount login = this.Server.LoginAccounts.TryGetValue(account.LoginName, out var la) ? la.Clone() : null;
			this.Server.Raise(type, this.Vault, null, null, e =>
			{
				e.UserAccount = account;
				e.LoginAccount = login;
			});
		}
	}

	/// <summary>The login accounts (kept with the vault in the stand-in).</summary>
	public class VaultLoginAccountOperations : VaultOperationsBase
	{
		public VaultLoginAccountOperations(Vault vault) : base(vault)
		{
		}

		public LoginAccount GetLoginAccount(string accountName) => this.Read(() => this.Server.LoginAccounts.TryGetValue(accountName, out var la) ? la.Clone() : throw Server.NotFound($"login account {accountName}"));

		public LoginAccounts GetLoginAccounts() => this.Read(() => new LoginAccounts(this.Server.LoginAccounts.Values.Select(l => l.Clone())));

		public void AddLoginAccount(LoginAccount loginAccount) => this.Server.Run(() =>
		{
			var la = loginAccount.Clone();
			if (string.IsNullOrEmpty(la.AccountName))
				la.AccountName = string.IsNullOrEmpty(la.DomainName) ? la.UserName : la.DomainName + "\\" + la.UserName;
			if (this.Server.LoginAccounts.ContainsKey(la.AccountName))
				throw Server.AlreadyExists($"login account {la.AccountName}");
			this.Server.LoginAccounts[la.AccountName] = la;
			this.Server.OnUndo(() => this.Server.LoginAccounts.Remove(la.AccountName));
			this.RaiseLogin(MFEventHandlerType.MFEventHandlerAfterCreateLoginAccount, la);
		});

		public void ModifyLoginAccount(LoginAccount loginAccount) => this.Server.Run(() =>
		{
			if (!this.Server.LoginAccounts.TryGetValue(loginAccount.AccountName, out var old))
				throw Server.NotFound($"login account {loginAccount.AccountName}");
			var la = loginAccount.Clone();
			this.Server.LoginAccounts[la.AccountName] = la;
			this.Server.OnUndo(() => this.Server.LoginAccounts[la.AccountName] = old);
			this.RaiseLogin(MFEventHandlerType.MFEventHandlerAfterModifyLoginAccount, la);
		});

		public void RemoveLoginAccount(string accountName) => this.Server.Run(() =>
		{
			if (!this.Server.LoginAccounts.TryGetValue(accountName, out var old))
				throw Server.NotFound($"login account {accountName}");
			this.Server.LoginAccounts.Remove(accountName);
			this.Server.OnUndo(() => this.Server.LoginAccounts[accountName] = old);
			this.RaiseLogin(MFEventHandlerType.MFEventHandlerAfterRemoveLoginAccount, old);
		});

		private void RaiseLogin(MFEventHandlerType type, LoginAccount login)
		{
			var user = this.Server.Users.Values.FirstOrDefault(u => string.Equals(u.LoginName, login.AccountName, StringComparison.OrdinalIgnoreCase));
			this.Server.Raise(type, this.Vault, null, null, e =>
			{
				e.LoginAccount = login.Clone();
				e.UserAccount = user == null ? null : this.Server.User(user);
			});
		}
	}

	public class VaultUserGroupOperations : VaultOperationsBase
	{
		public VaultUserGroupOperations(Vault vault) : base(vault)
		{
		}

		public UserGroup GetUserGroup(int userGroupID) => this.Read(() => this.Server.Group(this.Server.Group(userGroupID)));

		public UserGroups GetUserGroups() => this.Read(() => new UserGroups(this.Server.Groups.Values.OrderBy(g => g.ID).Select(g => this.Server.Group(g))));

		public UserGroupAdmin GetUserGroupAdmin(int userGroupID) => this.Read(() => this.Server.GroupAdmin(this.Server.Group(userGroupID)));

		public UserGroupsAdmin GetUserGroupsAdmin() => this.Read(() => new UserGroupsAdmin(this.Server.Groups.Values.OrderBy(g => g.ID).Select(g => this.Server.GroupAdmin(g))));

		/// <summary>The groups that contain the user (or, with <paramref name="isGroup"/>, the group), directly or indirectly.</summary>
		public UserGroups GetGroupsOfUserOrGroup(int userOrGroupID, bool isGroup) =>
			this.Read(() => new UserGroups(this.Server.GroupsOf(userOrGroupID, isGroup).OrderBy(id => id).Select(id => this.Server.Group(this.Server.Group(id)))));

		public int GetUserGroupIDByAlias(string alias) => this.Read(() => StructureBuilders.ByAlias(this.Server.Groups.Values, alias));

		public int GetUserGroupIDByGUID(string guid) => this.Read(() => StructureBuilders.ByGuid(this.Server.Groups.Values, guid));

		public UserGroupAdmin AddUserGroupAdmin(UserGroupAdmin userGroupAdmin) => this.Server.Run(() =>
		{
			var g = new SGroup { ID = this.Server.NextID(this.Server.Groups, 100), Name = userGroupAdmin.UserGroup.Name, Members = userGroupAdmin.UserGroup.Members.ToList() };
			g.Aliases.AddRange(SplitAliases(userGroupAdmin.SemanticAliases?.Value));
			this.Server.Groups[g.ID] = g;
			this.Server.OnUndo(() => this.Server.Groups.Remove(g.ID));
			var result = this.Server.GroupAdmin(g);
			this.Server.Log(this.UserID, 26, "UserGroupAdded", 5, "System");
			this.Server.Raise(MFEventHandlerType.MFEventHandlerAfterCreateUserGroup, this.Vault, null, null, e => e.UserGroupAdmin = result);
			return result;
		});

		public void UpdateUserGroupAdmin(UserGroupAdmin userGroupAdmin) => this.Server.Run(() =>
		{
			var g = this.Server.Group(userGroupAdmin.UserGroup.ID);
			var before = (g.Name, g.Members.ToList(), g.Aliases.ToList());
			this.Server.OnUndo(() => { g.Name = before.Item1; g.Members = before.Item2; g.Aliases = before.Item3; });
			g.Name = userGroupAdmin.UserGroup.Name;
			g.Members = userGroupAdmin.UserGroup.Members.ToList();
			if (userGroupAdmin.SemanticAliases != null)
				g.Aliases = SplitAliases(userGroupAdmin.SemanticAliases.Value).ToList();
			var result = this.Server.GroupAdmin(g);
			this.Server.Log(this.UserID, 27, "UserGroupChanged", 5, "System");
			this.Server.Raise(MFEventHandlerType.MFEventHandlerAfterModifyUserGroup, this.Vault, null, null, e => e.UserGroupAdmin = result);
		});

		public void RemoveUserGroupAdmin(int userGroupID) => this.Server.Run(() =>
		{
			var g = this.Server.Group(userGroupID);
			var result = this.Server.GroupAdmin(g);
			this.Server.Groups.Remove(userGroupID);
			this.Server.OnUndo(() => this.Server.Groups[userGroupID] = g);
			this.Server.Log(this.UserID, 28, "UserGroupDeleted", 5, "System");
			this.Server.Raise(MFEventHandlerType.MFEventHandlerAfterDeleteUserGroup, this.Vault, null, null, e => e.UserGroupAdmin = result);
		});

		internal static IEnumerable<string> SplitAliases(string value) => (value ?? "").Split(';').Select(a => a.Trim()).Where(a => a.Length > 0);
	}

	public class VaultUserSettingOperations : VaultOperationsBase
	{
		public VaultUserSettingOperations(Vault vault) : base(vault)
		{
		}

		/// <summary>The users for whom the given user is a substitute.</summary>
		public UserOrUserGroupIDs GetUsersBySubstituteUser(int substituteUserID) => this.Read(() =>
		{
			var result = new UserOrUserGroupIDsClass();
			var ids = this.Server.Users.TryGetValue(substituteUserID, out var s) ? s.SubstituteFor : new List<int>();
			foreach (int id in ids.Where(i => i != substituteUserID).Distinct().OrderBy(i => i))
				result.Add(-1, new UserOrUserGroupIDClass { UserOrGroupID = id, UserOrGroupType = MFUserOrUserGroupType.MFUserOrUserGroupTypeUserAccount });
			return result;
		});
	}
}
