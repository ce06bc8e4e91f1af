// Stand-in for the document server's API (CyviRelAPI): the Vault, one user's view onto the in-memory
// server, with its operation groups, the session, the server version and the server attachments.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRelAPI
{
	public class Vault
	{
		internal readonly Server Server;
		private readonly int userID;

		/// <summary>True for the view that the server hands event handlers: the operation's own transaction.</summary>
		internal bool InTransaction;

		internal Vault(Server server, int userID)
		{
			this.Server = server;
			this.userID = userID;
		}

		/// <summary>A view onto the same server as another vault (for wrappers).</summary>
		protected Vault(Vault other) : this(other.Server, other.userID)
		{
		}

		/// <summary>Builds a vault from a vault file (JSON, see the README).</summary>
		public static Vault LoadFromJson(string path) => FromJson(System.IO.File.ReadAllText(path));

		/// <summary>Builds a vault from JSON text (see the README).</summary>
		public static Vault FromJson(string json)
		{
			var server = new Server();
			int user = server.LoadJson(json);
			return new Vault(server, user);
		}

		/// <summary>A view of the same vault for another user.</summary>
		public Vault AsUser(int userId)
		{
			if (userId != -102 && !this.Server.Users.ContainsKey(userId))
				throw Server.NotFound($"user account {userId}");
			return new Vault(this.Server, userId);
		}

		/// <summary>The application attached to the vault; shared by every view onto the same server.</summary>
		public IVaultEventSink EventSink
		{
			get => this.Server.EventSink;
			set => this.Server.EventSink = value;
		}

		/// <summary>The server version that the vault reports (for example "24.6.1000.0").</summary>
		public string ServerVersion
		{
			get => this.Server.ServerVersion;
			set => this.Server.ServerVersion = value;
		}

		/// <summary>Every notification sent through NotificationOperations, oldest first.</summary>
		public IReadOnlyList<SentNotification> SentNotifications
		{
			get
			{
				lock (this.Server.Sync)
					return this.Server.Notifications.ToList();
			}
		}

		/// <summary>The event log entries, oldest first.</summary>
		public IReadOnlyList<VaultEventLogEntry> EventLogEntries
		{
			get
			{
				lock (this.Server.Sync)
					return this.Server.EventLog.ToList();
			}
		}

		/// <summary>Runs the work as one vault transaction: when it throws, every change made inside it is
		/// undone and the exception passes on.</summary>
		public void RunInTransaction(Action work) => this.Server.RunTransaction(work);

		/// <summary>Runs the work as a transaction of its own, apart from any open transaction: when it throws, its changes
		/// are undone; when it ends, they are committed, and a later undo of the open transaction leaves the objects that it
		/// committed as they are (named values or a task queue that both changed are set back).</summary>
		public void RunInNewTransaction(Action work) => this.Server.RunNewTransaction(work);

		public virtual int CurrentLoggedInUserID => this.userID;

		public virtual string Name => this.Server.VaultName;

		public virtual bool LoggedIn => true;

		public virtual SessionInfo SessionInfo => new SessionInfo(this);

		public virtual string GetGUID() => this.Server.VaultGuid;

		public virtual ServerVersion GetServerVersionOfVault() => new ServerVersion(this.Server.ServerVersion);

		public virtual int GetMetadataStructureVersionID() => this.Server.MetadataStructureVersion;

		public virtual VaultServerAttachments GetVaultServerAttachments() => new VaultServerAttachments(new[] { new VaultServerAttachment { ServerID = this.Server.ServerID, IsCurrent = true } });

		public virtual VaultObjectOperations ObjectOperations => new VaultObjectOperations(this);
		public virtual VaultObjectPropertyOperations ObjectPropertyOperations => new VaultObjectPropertyOperations(this);
		public virtual VaultObjectFileOperations ObjectFileOperations => new VaultObjectFileOperations(this);
		public virtual VaultObjectSearchOperations ObjectSearchOperations => new VaultObjectSearchOperations(this);
		public virtual VaultPropertyDefOperations PropertyDefOperations => new VaultPropertyDefOperations(this);
		public virtual VaultClassOperations ClassOperations => new VaultClassOperations(this);
		public virtual VaultClassGroupOperations ClassGroupOperations => new VaultClassGroupOperations(this);
		public virtual VaultObjectTypeOperations ObjectTypeOperations => new VaultObjectTypeOperations(this);
		public virtual VaultValueListOperations ValueListOperations => new VaultValueListOperations(this);
		public virtual VaultValueListItemOperations ValueListItemOperations => new VaultValueListItemOperations(this);
		public virtual VaultWorkflowOperations WorkflowOperations => new VaultWorkflowOperations(this);
		public virtual VaultUserOperations UserOperations => new VaultUserOperations(this);
		public virtual VaultLoginAccountOperations LoginAccountOperations => new VaultLoginAccountOperations(this);
		public virtual VaultUserGroupOperations UserGroupOperations => new VaultUserGroupOperations(this);
		public virtual VaultUserSettingOperations UserSettingOperations => new VaultUserSettingOperations(this);
		public virtual VaultNamedACLOperations NamedACLOperations => new VaultNamedACLOperations(this);
		public virtual VaultViewOperations ViewOperations => new VaultViewOperations(this);
		public virtual VaultNamedValueStorageOperations NamedValueStorageOperations => new VaultNamedValueStorageOperations(this);
		public virtual VaultApplicationTaskOperations ApplicationTaskOperations => new VaultApplicationTaskOperations(this);
		public virtual VaultCustomApplicationManagementOperations CustomApplicationManagementOperations => new VaultCustomApplicationManagementOperations(this);
		public virtual VaultExtensionMethodOperations ExtensionMethodOperations => new VaultExtensionMethodOperations(this);
		public virtual VaultNotificationOperations NotificationOperations => new VaultNotificationOperations(this);
		public virtual VaultManagementOperations ManagementOperations => new VaultManagementOperations(this);
		public virtual VaultEventLogOperations EventLogOperations => new VaultEventLogOperations(this);

		public override string ToString() => $"{this.Name} (user {this.CurrentLoggedInUserID})";
	}

	/// <summary>The acting user's session.</summary>
	public class SessionInfo
	{
		private readonly Vault vault;

		internal SessionInfo(Vault vault)
		{
			this.vault = vault;
		}

		public int UserID => this.vault.CurrentLoggedInUserID;

		public string AccountName
		{
			get
			{
				lock (this.vault.Server.Sync)
					return this.vault.Server.Users.TryGetValue(this.UserID, out var u) ? u.LoginName : "";
			}
		}

		public string VaultGUID => this.vault.GetGUID();

		public bool LicenseAllowsModifications => true;

		public bool InternalUser
		{
			get
			{
				lock (this.vault.Server.Sync)
					return this.UserID == -102 || (this.vault.Server.Users.TryGetValue(this.UserID, out var u) && u.Internal);
			}
		}

		/// <summary>What the user may do in the vault, from the user's vault roles.</summary>
		public MFVaultAccess VaultAccess
		{
			get
			{
				lock (this.vault.Server.Sync)
				{
					if (this.UserID == -102)
						return MFVaultAccess.MFVaultAccessFull;
					if (!this.vault.Server.Users.TryGetValue(this.UserID, out var u))
						return MFVaultAccess.MFVaultAccessNone;
					if (u.Roles.HasFlag(MFUserAccountVaultRole.MFUserAccountVaultRoleFullControl))
						return MFVaultAccess.MFVaultAccessFull;
					var access = MFVaultAccess.MFVaultAccessNone;
					if (u.Internal)
						access |= MFVaultAccess.MFVaultAccessInternalUser;
					if (u.Roles.HasFlag(MFUserAccountVaultRole.MFUserAccountVaultRoleCreateObjects))
						access |= MFVaultAccess.MFVaultAccessCreateDocuments;
					if (u.Roles.HasFlag(MFUserAccountVaultRole.MFUserAccountVaultRoleManageUserAccounts))
						access |= MFVaultAccess.MFVaultAccessManageUserAccounts;
					return access;
				}
			}
		}

		public bool CheckVaultAccess(MFVaultAccess access) => (this.VaultAccess & access) == access;

		/// <summary>Whether the access control list lets the user do the thing: an empty list allows
		/// everyone; otherwise a deny for the user or one of the user's groups wins, and an allow is needed.</summary>
		public bool CheckObjectAccess(AccessControlList acl, MFObjectAccess access)
		{
			if (acl == null || this.UserID == -102)
				return true;
			lock (this.vault.Server.Sync)
			{
				var server = this.vault.Server;
				if (acl.CustomComponent.HasNamedACLLink && server.NamedACLs.TryGetValue(acl.CustomComponent.NamedACLLink, out var n) && acl.CustomComponent.AccessControlEntries.Count == 0)
					acl = n.Acl;
				var entries = acl.CustomComponent.AccessControlEntries.Entries;
				if (entries.Count == 0)
					return true;
				var groups = server.GroupsOf(this.UserID, false);
				var relevant = entries.Where(e => e.Key.IsGroup ? groups.Contains(e.Key.UserOrGroupID) : e.Key.UserOrGroupID == this.UserID).Select(e => e.Value).ToList();
				Func<AccessControlEntryData, MFPermission> pick;
				switch (access)
				{
					case MFObjectAccess.MFObjectAccessEdit:
						pick = d => d.EditPermission;
						break;
					case MFObjectAccess.MFObjectAccessDelete:
						pick = d => d.DeletePermission;
						break;
					case MFObjectAccess.MFObjectAccessChangePermissions:
						pick = d => d.ChangePermissionsPermission;
						break;
					default:
						pick = d => d.ReadPermission;
						break;
				}
				if (relevant.Any(d => pick(d) == MFPermission.MFPermissionDeny))
					return false;
				return relevant.Any(d => pick(d) == MFPermission.MFPermissionAllow);
			}
		}

		public bool CheckObjectTypeAccess(AccessControlList acl, MFObjectTypeAccess access) =>
			this.CheckObjectAccess(acl, access == MFObjectTypeAccess.MFObjectTypeAccessRead ? MFObjectAccess.MFObjectAccessRead : MFObjectAccess.MFObjectAccessEdit);
	}

	/// <summary>The version of the server software.</summary>
	public interface IMFilesVersion
	{
		string Display { get; }
		int Major { get; }
		int Minor { get; }
		int Build { get; }
		int Patch { get; }
	}

	public class ServerVersion : IMFilesVersion
	{
		internal ServerVersion(string display)
		{
			this.Display = display ?? "";
			var parts = this.Display.Split('.').Select(p => int.TryParse(p, out int n) ? n : 0).ToArray();
			this.Major = parts.Length > 0 ? parts[0] : 0;
			this.Minor = parts.Length > 1 ? parts[1] : 0;
			this.Build = parts.Length > 2 ? parts[2] : 0;
			this.Patch = parts.Length > 3 ? parts[3] : 0;
		}

		public string Display { get; }
		public int Major { get; }
		public int Minor { get; }
		public int Build { get; }
		public int Patch { get; }

		/// <summary>Whether the version is at least the one given; -1 leaves a part out of the comparison.</summary>
		public bool IsAtleast(int major, int minor, int build, int patch)
		{
			int[] mine = { this.Major, this.Minor, this.Build, this.Patch };
			int[] other = { major, minor, build, patch };
			for (int i = 0; i < 4; i++)
			{
				if (other[i] < 0)
					return true;
				if (mine[i] != other[i])
					return mine[i] > other[i];
			}
			return true;
		}

		public override string ToString() => this.Display;
	}

	public interface IVaultServerAttachment
	{
		string ServerID { get; }
		bool IsCurrent { get; }
	}

	public class VaultServerAttachment : IVaultServerAttachment
	{
		public string ServerID { get; set; } = "";
		public bool IsCurrent { get; set; }
	}

	public class VaultServerAttachments : ApiCollection<VaultServerAttachment>
	{
		internal VaultServerAttachments(IEnumerable<VaultServerAttachment> items) : base(items)
		{
		}

		public VaultServerAttachment GetCurrent() => this.First(a => a.IsCurrent);
	}
}
