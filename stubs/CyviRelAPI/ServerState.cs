// Stand-in for the document server's API (CyviRelAPI): the in-memory server behind every Vault view:
// structure, users, objects with versions and files, named values, task queues, applications, sent
// notifications and the event log, with nested undo scopes so that a rejected operation leaves the
// vault as it was.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CyviRelAPI
{
	internal class SItem
	{
		public int ID;
		public string Name = "";
		public string Guid = "{" + System.Guid.NewGuid().ToString().ToUpperInvariant() + "}";
		public List<string> Aliases = new List<string>();

		public bool HasAlias(string alias) => this.Aliases.Any(a => string.Equals(a.Trim(), alias?.Trim(), StringComparison.OrdinalIgnoreCase));
	}

	internal class SObjType : SItem
	{
		public string NamePlural = "";
		public bool Real;
		public bool CanHaveFiles;
		public bool External;
		public int OwnerType = -1;
		public int DefaultPropertyDef;
		public bool BuiltIn;
	}

	internal class SClass : SItem
	{
		public int ObjectType;
		public int NamePropertyDef;
		public int Workflow = -1;
		public bool ForceWorkflow;
		public List<AssociatedPropertyDef> Properties = new List<AssociatedPropertyDef>();
	}

	internal class SPropDef : SItem
	{
		public MFDataType DataType;
		public int ValueList = -1;
		public int ObjectType;
		public bool Searchable = true;
		public bool Predefined;
		public MFAutomaticValueType Automatic;
	}

	internal class SVLItem : SItem
	{
		public int ValueList;
		public bool Deleted;
		public int Owner = -1;
		public int Parent = -1;
	}

	internal class SState : SItem
	{
		public int Workflow;
		public string Description = "";
		public List<PropertyValue> SetProperties = new List<PropertyValue>();
		public SearchConditions Preconditions = new SearchConditions();
		public SearchConditions Postconditions = new SearchConditions();
	}

	internal class STransition : SItem
	{
		public int Workflow;
		public string Description = "";
		public int From;
		public int To;
		public bool SignatureRequired;
		public string Meaning = "";
		public string Reason = "";
	}

	internal class SWorkflow : SItem
	{
		public int ObjectClass = -3;
		public List<SState> States = new List<SState>();
		public List<STransition> Transitions = new List<STransition>();
	}

	internal class SUser : SItem
	{
		public string LoginName = "";
		public bool Internal = true;
		public bool Enabled = true;
		public MFUserAccountVaultRole Roles = MFUserAccountVaultRole.MFUserAccountVaultRoleDefaultRoles;
		public List<int> SubstituteFor = new List<int>();
	}

	internal class SGroup : SItem
	{
		public List<int> Members = new List<int>();
		public bool Predefined;
	}

	internal class SNamedACL : SItem
	{
		public AccessControlList Acl = new AccessControlList();
	}

	internal class SView : SItem
	{
		public int Parent = -1;
		public bool Common = true;
		public bool Visible = true;
	}

	internal class SClassGroup : SItem
	{
		public int ObjectType;
		public List<int> Members = new List<int>();
	}

	internal class SFile
	{
		public int ID;
		public int Version = 1;
		public string Title = "";
		public string Extension = "";
		public string Guid = "{" + System.Guid.NewGuid().ToString().ToUpperInvariant() + "}";
		public DateTime ModifiedUtc = DateTime.UtcNow;

		public SFile Clone() => (SFile)this.MemberwiseClone();
	}

	internal class SVersion
	{
		public int Version;
		public List<PropertyValue> Properties = new List<PropertyValue>();
		public List<SFile> Files = new List<SFile>();
		public AccessControlList Acl = new AccessControlList();
		public int NamedAcl = -1;
		public bool CheckedOut;
		public int CheckedOutTo;
		public DateTime CreatedUtc = DateTime.UtcNow;
		public DateTime ModifiedUtc = DateTime.UtcNow;
		public DateTime CheckedOutAtUtc;
		public string Guid = "{" + System.Guid.NewGuid().ToString().ToUpperInvariant() + "}";

		public SVersion Clone()
		{
			var copy = (SVersion)this.MemberwiseClone();
			copy.Properties = this.Properties.Select(p => p.Clone()).ToList();
			copy.Files = this.Files.Select(f => f.Clone()).ToList();
			copy.Acl = this.Acl.Clone();
			return copy;
		}

		public PropertyValue Get(int propertyDef) => this.Properties.FirstOrDefault(p => p.PropertyDef == propertyDef);

		public void Set(PropertyValue value)
		{
			this.Properties.RemoveAll(p => p.PropertyDef == value.PropertyDef);
			this.Properties.Add(value.Clone());
		}

		public void Set(int propertyDef, MFDataType dataType, object value) => this.Set(new PropertyValue { PropertyDef = propertyDef, TypedValue = new TypedValue(dataType, value) });

		public int GetLookup(int propertyDef)
		{
			var pv = this.Get(propertyDef);
			return pv == null || pv.TypedValue.IsNULL() ? -1 : pv.TypedValue.GetLookupID();
		}
	}

	internal class SObject
	{
		public int Type;
		public int ID;
		public string Guid = "{" + System.Guid.NewGuid().ToString().ToUpperInvariant() + "}";
		public List<SVersion> Versions = new List<SVersion>();
		public bool Deleted;

		public SVersion Latest => this.Versions[this.Versions.Count - 1];

		public SVersion LatestCheckedIn => this.Versions.LastOrDefault(v => !v.CheckedOut);

		public bool CheckedOut => this.Latest.CheckedOut;

		public SObject Clone()
		{
			var copy = (SObject)this.MemberwiseClone();
			copy.Versions = this.Versions.Select(v => v.Clone()).ToList();
			return copy;
		}

		public ObjID ObjID => new ObjID(this.Type, this.ID);
	}

	internal class STask
	{
		public string TaskID;
		public string QueueID;
		public string TaskType;
		public byte[] Data;
		public MFTaskState State = MFTaskState.MFTaskStateWaiting;
		public string Remarks = "";
		public string Progress = "";
		public int Priority;
		public DateTime ActivationUtc = DateTime.UtcNow;
		public DateTime LatestActivityUtc = DateTime.UtcNow;
		public DateTime CreatedUtc = DateTime.UtcNow;

		public STask Clone() => (STask)this.MemberwiseClone();
	}

	internal class SApplication
	{
		public string ID;
		public string Name = "";
		public string Version = "";
		public string Publisher = "";
		public string Description = "";
		public string MasterApplication = "";
		public string PackagePath = "";
		public bool Enabled = true;
		public MFCustomApplicationType Type = MFCustomApplicationType.MFCustomApplicationTypeVaultApplication;
	}

	/// <summary>A notification sent through NotificationOperations.SendCustomNotification.</summary>
	public class SentNotification
	{
		public int SenderUserID { get; set; }
		public List<int> FromUsers { get; set; } = new List<int>();
		public bool FromInvokingUser { get; set; }
		public List<string> ToUsers { get; set; } = new List<string>();
		public bool AddUsersByName { get; set; }
		public string Subject { get; set; }
		public string Body { get; set; }
		public DateTime SentUtc { get; set; }
	}

	/// <summary>One entry of the vault's event log.</summary>
	public class VaultEventLogEntry
	{
		public long ID { get; set; }
		public DateTime TimestampUtc { get; set; }
		public int UserID { get; set; }
		public string LoginAccount { get; set; } = "";
		public int TypeID { get; set; }
		public string Type { get; set; } = "";
		public int CategoryID { get; set; }
		public string Category { get; set; } = "";
		public string Xml { get; set; } = "";
	}

	internal partial class Server
	{
		public readonly object Sync = new object();
		public IVaultEventSink EventSink;
		public string VaultGuid = "{" + System.Guid.NewGuid().ToString().ToUpperInvariant() + "}";
		public string VaultName = "Vault";
		public string ServerVersion = "24.6.1000.0";
		public string ServerID = "{" + System.Guid.NewGuid().ToString().ToUpperInvariant() + "}";
		public int MetadataStructureVersion = 1;

		public readonly Dictionary<int, SObjType> ObjTypes = new Dictionary<int, SObjType>();
		public readonly Dictionary<int, SClass> Classes = new Dictionary<int, SClass>();
		public readonly Dictionary<int, SPropDef> PropertyDefs = new Dictionary<int, SPropDef>();
		public readonly Dictionary<int, List<SVLItem>> ValueListItems = new Dictionary<int, List<SVLItem>>();
		public readonly Dictionary<int, SWorkflow> Workflows = new Dictionary<int, SWorkflow>();
		public readonly Dictionary<int, SUser> Users = new Dictionary<int, SUser>();
		public readonly Dictionary<string, LoginAccount> LoginAccounts = new Dictionary<string, LoginAccount>(StringComparer.OrdinalIgnoreCase);
		public readonly Dictionary<int, SGroup> Groups = new Dictionary<int, SGroup>();
		public readonly Dictionary<int, SNamedACL> NamedACLs = new Dictionary<int, SNamedACL>();
		public readonly Dictionary<int, SView> Views = new Dictionary<int, SView>();
		public readonly Dictionary<int, SClassGroup> ClassGroups = new Dictionary<int, SClassGroup>();

		public readonly Dictionary<long, SObject> Objects = new Dictionary<long, SObject>();
		public readonly Dictionary<string, byte[]> FileContents = new Dictionary<string, byte[]>();
		public int NextFileID = 1;

		public readonly Dictionary<string, Dictionary<string, object>> NamedValueStore = new Dictionary<string, Dictionary<string, object>>();
		public readonly Dictionary<string, List<STask>> TaskQueues = new Dictionary<string, List<STask>>(StringComparer.Ordinal);
		public readonly Dictionary<string, SApplication> Applications = new Dictionary<string, SApplication>(StringComparer.OrdinalIgnoreCase);
		public readonly List<SentNotification> Notifications = new List<SentNotification>();
		public readonly List<VaultEventLogEntry> EventLog = new List<VaultEventLogEntry>();
		public long NextEventID = 1;

		public static long Key(int type, int id) => ((long)type << 32) | (uint)id;

		public static string FileKey(int id, int version) => id + "-" + version;

		#region Undo scopes

		/// <summary>One transaction: its undo scopes, its cache and the objects being created. It belongs to the thread
		/// that opened it and flows to the tasks that the thread starts, whose operations then join it.</summary>
		private sealed class Transaction
		{
			public readonly Stack<List<Action>> Scopes = new Stack<List<Action>>();
			public readonly HashSet<long> Uncommitted = new HashSet<long>();
			/// <summary>The objects this transaction changed, and those that a transaction of its own, run inside it, committed:
			/// an undo of this one leaves the latter as committed.</summary>
			public readonly HashSet<long> Touched = new HashSet<long>(), KeptApart = new HashSet<long>();
			public NamedValues Cache;
		}

		private static readonly AsyncLocal<Transaction> transaction = new AsyncLocal<Transaction>();

		/// <summary>The open transaction, or a new one.</summary>
		private static Transaction Current => transaction.Value != null && transaction.Value.Scopes.Count > 0 ? transaction.Value : (transaction.Value = new Transaction());

		private static Stack<List<Action>> Scopes => Current.Scopes;

		/// <summary>The values the application keeps for one transaction (the outermost scope); null outside one.</summary>
		public static NamedValues TransactionCache => transaction.Value?.Scopes.Count > 0 ? transaction.Value.Cache : null;

		/// <summary>Runs an operation in its own undo scope: on an exception every change made inside it is
		/// undone; on success its undo steps join the enclosing scope.</summary>
		public T Run<T>(Func<T> operation)
		{
			Monitor.Enter(this.Sync);
			var tx = Current;
			var scope = new List<Action>();
			if (tx.Scopes.Count == 0)
				tx.Cache = new NamedValues();
			tx.Scopes.Push(scope);
			try
			{
				T result = operation();
				tx.Scopes.Pop();
				if (tx.Scopes.Count > 0)
					tx.Scopes.Peek().AddRange(scope);
				return result;
			}
			catch
			{
				tx.Scopes.Pop();
				for (int i = scope.Count - 1; i >= 0; i--)
					scope[i]();
				throw;
			}
			finally
			{
				if (tx.Scopes.Count == 0)
					tx.Cache = null;
				Monitor.Exit(this.Sync);
			}
		}

		/// <summary>Runs the caller's work as one transaction (Vault.RunInTransaction): like <see cref="Run{T}"/>, but the
		/// server is locked only for each operation, so the tasks that the work starts can run theirs in the transaction.</summary>
		public void RunTransaction(Action work)
		{
			Transaction tx;
			var scope = new List<Action>();
			lock (this.Sync)
			{
				tx = Current;
				if (tx.Scopes.Count == 0)
					tx.Cache = new NamedValues();
				tx.Scopes.Push(scope);
			}
			try
			{
				work();
				lock (this.Sync)
				{
					tx.Scopes.Pop();
					if (tx.Scopes.Count > 0)
						tx.Scopes.Peek().AddRange(scope);
				}
			}
			catch
			{
				lock (this.Sync)
				{
					tx.Scopes.Pop();
					for (int i = scope.Count - 1; i >= 0; i--)
						scope[i]();
				}
				throw;
			}
			finally
			{
				lock (this.Sync)
				{
					if (tx.Scopes.Count == 0)
						tx.Cache = null;
				}
			}
		}

		public void Run(Action operation) => this.Run<object>(() => { operation(); return null; });

		/// <summary>Runs the caller's work as a transaction of its own (Vault.RunInNewTransaction), apart from the open one:
		/// it does not join it, and an undo of the open one leaves the objects that this one committed as they were committed.</summary>
		public void RunNewTransaction(Action work)
		{
			var outer = transaction.Value;
			transaction.Value = null;
			try
			{
				this.RunTransaction(work);
				outer?.KeptApart.UnionWith(transaction.Value.Touched);
			}
			finally
			{
				transaction.Value = outer;
			}
		}

		/// <summary>The objects whose creation is in progress: until it is done (committed), only the operation's own
		/// transaction (the event handlers' view) finds them; searches through other sessions, such as the application's
		/// permanent vault or the caller's own view, do not.</summary>
		public static bool SeenBy(Vault view, SObject obj) =>
			view.InTransaction || transaction.Value == null || !transaction.Value.Uncommitted.Contains(Key(obj.Type, obj.ID));

		/// <summary>Registers an undo step in the current scope.</summary>
		public void OnUndo(Action undo)
		{
			if (Scopes.Count > 0)
				Scopes.Peek().Add(undo);
		}

		/// <summary>Remembers the object's state (or its absence) before a change.</summary>
		public void Touch(int type, int id)
		{
			long key = Key(type, id);
			var tx = Current;
			tx.Touched.Add(key);
			if (this.Objects.TryGetValue(key, out SObject obj))
			{
				var copy = obj.Clone();
				this.OnUndo(() => { if (!tx.KeptApart.Contains(key)) this.Objects[key] = copy; });
			}
			else
				this.OnUndo(() => { if (!tx.KeptApart.Contains(key)) this.Objects.Remove(key); });
		}

		public void TouchNamedValues(string storeKey)
		{
			if (this.NamedValueStore.TryGetValue(storeKey, out var values))
			{
				var copy = new Dictionary<string, object>(values);
				this.OnUndo(() => this.NamedValueStore[storeKey] = copy);
			}
			else
				this.OnUndo(() => this.NamedValueStore.Remove(storeKey));
		}

		public void TouchTasks(string queueID)
		{
			if (this.TaskQueues.TryGetValue(queueID, out var tasks))
			{
				var copy = tasks.Select(t => t.Clone()).ToList();
				this.OnUndo(() => this.TaskQueues[queueID] = copy);
			}
			else
				this.OnUndo(() => this.TaskQueues.Remove(queueID));
		}

		#endregion

		#region Errors

		public const int NotFoundCode = unchecked((int)0x8004000B);
		public const int AlreadyExistsCode = unchecked((int)0x80040031);
		public const int InvalidOperationCode = unchecked((int)0x80040010);
		public const int CheckedOutCode = unchecked((int)0x80040011);

		public static Exception NotFound(string what) => new VaultException($"Not found: {what}.", NotFoundCode);

		public static Exception AlreadyExists(string what) => new VaultException($"Already exists: {what}.", AlreadyExistsCode);

		public static Exception Invalid(string what) => new VaultException(what, InvalidOperationCode);

		#endregion

		#region Lookups of structure

		public SObjType ObjType(int id) => this.ObjTypes.TryGetValue(id, out var t) ? t : throw NotFound($"object type or value list {id}");

		public SClass Class(int id) => this.Classes.TryGetValue(id, out var c) ? c : throw NotFound($"class {id}");

		public SPropDef PropertyDef(int id) => this.PropertyDefs.TryGetValue(id, out var p) ? p : throw NotFound($"property definition {id}");

		public SWorkflow Workflow(int id) => this.Workflows.TryGetValue(id, out var w) ? w : throw NotFound($"workflow {id}");

		public SState State(int id) => this.Workflows.Values.SelectMany(w => w.States).FirstOrDefault(s => s.ID == id) ?? throw NotFound($"workflow state {id}");

		public STransition Transition(int id) => this.Workflows.Values.SelectMany(w => w.Transitions).FirstOrDefault(s => s.ID == id) ?? throw NotFound($"state transition {id}");

		public SUser User(int id) => this.Users.TryGetValue(id, out var u) ? u : throw NotFound($"user account {id}");

		public SGroup Group(int id) => this.Groups.TryGetValue(id, out var g) ? g : throw NotFound($"user group {id}");

		public SObject Object(int type, int id) => this.Objects.TryGetValue(Key(type, id), out var o) ? o : throw NotFound($"object {type}-{id}");

		public SObject FindObject(int type, int id) => this.Objects.TryGetValue(Key(type, id), out var o) ? o : null;

		public SVersion Version(ObjVer objVer, out SObject obj)
		{
			obj = this.Object(objVer.Type, objVer.ID);
			if (objVer.Version < 0)
				return obj.Latest;
			var v = obj.Versions.FirstOrDefault(x => x.Version == objVer.Version);
			return v ?? throw NotFound($"object version {objVer}");
		}

		/// <summary>The groups that contain the user or group, directly or through other groups.</summary>
		public HashSet<int> GroupsOf(int userOrGroupID, bool isGroup)
		{
			var result = new HashSet<int>();
			var queue = new Queue<int>();
			queue.Enqueue(isGroup ? -userOrGroupID : userOrGroupID);
			while (queue.Count > 0)
			{
				int member = queue.Dequeue();
				foreach (var g in this.Groups.Values)
				{
					bool contains = g.Members.Contains(member) || (g.ID == 1 && member > 0 && this.Users.ContainsKey(member));
					if (contains && result.Add(g.ID))
						queue.Enqueue(-g.ID);
				}
			}
			return result;
		}

		public int NextID<T>(Dictionary<int, T> items, int minimum = 1) => Math.Max(minimum, items.Count == 0 ? minimum : items.Keys.Max() + 1);

		#endregion

		#region Event log

		public void Log(int userID, int typeID, string type, int categoryID, string category, string dataXml = null)
		{
			var user = this.Users.TryGetValue(userID, out var u) ? u : null;
			var entry = new VaultEventLogEntry
			{
				ID = this.NextEventID++,
				TimestampUtc = DateTime.UtcNow,
				UserID = userID,
				LoginAccount = user?.LoginName ?? (userID == -102 ? "(server)" : ""),
				TypeID = typeID,
				Type = type,
				CategoryID = categoryID,
				Category = category
			};
			string login = System.Security.SecurityElement.Escape(entry.LoginAccount);
			entry.Xml = $"<event><id>{entry.ID}</id><type id=\"{typeID}\">{type}</type><category id=\"{categoryID}\">{category}</category>" +
				$"<timestamp>{entry.TimestampUtc:yyyy-MM-ddTHH:mm:ss.fffZ}</timestamp><causedbyuser id=\"{userID}\" loginaccount=\"{login}\">{login}</causedbyuser>" +
				(dataXml == null ? "" : $"<data>{dataXml}</data>") + "</event>";
			this.EventLog.Add(entry);
			this.OnUndo(() => this.EventLog.Remove(entry));
		}

		public void LogObject(int userID, int typeID, string type, int categoryID, string category, SObject obj, SVersion version)
		{
			string typeName = System.Security.SecurityElement.Escape(this.ObjTypes.TryGetValue(obj.Type, out var t) ? t.Name : obj.Type.ToString());
			string title = System.Security.SecurityElement.Escape(this.TitleOf(obj, version));
			this.Log(userID, typeID, type, categoryID, category,
				$"<objectversion><objver><objtype id=\"{obj.Type}\">{typeName}</objtype><objid>{obj.ID}</objid><version>{version.Version}</version></objver><title>{title}</title></objectversion>");
		}

		#endregion
	}

	/// <summary>An error reported by the server; the message ends with the error code in parentheses.</summary>
	public class VaultException : System.Runtime.InteropServices.COMException
	{
		public VaultException(string message, int errorCode) : base($"{message} (0x{errorCode:X8})", errorCode)
		{
		}
	}
}
