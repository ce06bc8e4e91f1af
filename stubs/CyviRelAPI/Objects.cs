// Stand-in for the document server's API (CyviRelAPI): object versions, their properties and files,
// source files for new objects, access control lists and named value sets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyviRelAPI
{
	/// <summary>The header of one object version as the server reports it.</summary>
	public class ObjectVersion
	{
		public ObjVer ObjVer { get; set; } = new ObjVer();
		public string Title { get; set; } = "";
		public int Class { get; set; } = -1;
		public bool SingleFile { get; set; }
		public bool Deleted { get; set; }
		public bool ObjectCheckedOut { get; set; }
		public bool ThisVersionCheckedOut { get; set; }
		public bool ObjectCheckedOutToThisUserOnAnyComputer { get; set; }
		public bool ObjectCheckedOutToThisUserOnThisComputer { get; set; }
		public int CheckedOutTo { get; set; }
		public string CheckedOutToUserName { get; set; } = "";
		/// <summary>The number of the latest checked-in version (0 when there is none).</summary>
		public int LatestCheckedInVersion { get; set; }
		public bool ThisVersionLatestToThisUser { get; set; }
		public int VisibleAfterOperation { get; set; }
		public bool IsObjectShortcut { get; set; }
		public bool IsObjectConflict { get; set; }
		public bool IsAccessedByMeValid { get; set; }
		public string ObjectGUID { get; set; } = "";
		public string VersionGUID { get; set; } = "";
		public ObjectFiles Files { get; set; } = new ObjectFiles();
		public int FilesCount => this.Files.Count;
		public DateTime CreatedUtc { get; set; }
		public DateTime LastModifiedUtc { get; set; }
		public DateTime CheckedOutAtUtc { get; set; }
		public int Workflow { get; set; } = -1;
		public int State { get; set; } = -1;
		public string LoginName { get; set; } = "";
		public string DisplayID { get; set; } = "";
		public ObjID OriginalObjID => this.ObjVer.ObjID;
		public int ObjectType => this.ObjVer.Type;

		public ObjectVersion Clone()
		{
			var copy = (ObjectVersion)this.MemberwiseClone();
			copy.ObjVer = this.ObjVer.Clone();
			copy.Files = this.Files.Clone();
			return copy;
		}

		public override string ToString() => $"{this.Title} {this.ObjVer}";
	}

	public class ObjectVersionClass : ObjectVersion
	{
	}

	public class ObjectVersions : ApiCollection<ObjectVersion>
	{
		public ObjectVersions()
		{
		}

		internal ObjectVersions(IEnumerable<ObjectVersion> items) : base(items)
		{
		}

		public ObjVers GetAsObjVers() => new ObjVers(this.Select(o => o.ObjVer.Clone()));

		public ObjectVersions GetAsObjectVersions() => new ObjectVersions(this.Select(o => o.Clone()));
	}

	public class ObjectVersionAndProperties
	{
		public ObjectVersion VersionData { get; set; } = new ObjectVersion();
		public PropertyValues Properties { get; set; } = new PropertyValues();
		public ObjVer ObjVer => this.VersionData.ObjVer;
		public Vault Vault { get; set; }
	}

	public class ObjectVersionAndPropertiesClass : ObjectVersionAndProperties
	{
	}

	public class ObjectVersionAndPropertiesOfMultipleObjects : ApiCollection<ObjectVersionAndProperties>
	{
	}

	public class PropertyValuesOfMultipleObjects : ApiCollection<PropertyValues>
	{
	}

	public class ObjectFile
	{
		public int ID { get; set; }
		public int Version { get; set; }
		public string Title { get; set; } = "";
		public string Extension { get; set; } = "";
		public long LogicalSize { get; set; }
		public string FileGUID { get; set; } = "";
		public DateTime LastModifiedUtc { get; set; }
		public DateTime ChangeTimeUtc => this.LastModifiedUtc;
		public FileVer FileVer => new FileVer(this.ID, this.Version);

		/// <summary>The file name: title plus extension.</summary>
		public string GetNameForFileSystem(bool inflate = false) => File.FileNames.Of(this.Title, this.Extension);

		public ObjectFile Clone() => (ObjectFile)this.MemberwiseClone();

		public override string ToString() => this.GetNameForFileSystem();
	}

	public class ObjectFileClass : ObjectFile
	{
	}

	public class ObjectFiles : ApiCollection<ObjectFile>
	{
		public ObjectFiles()
		{
		}

		internal ObjectFiles(IEnumerable<ObjectFile> items) : base(items)
		{
		}

		public ObjectFile GetObjectFileByNameForFileSystem(string name) => this.FirstOrDefault(f => string.Equals(f.GetNameForFileSystem(), name, StringComparison.OrdinalIgnoreCase));

		/// <summary>Sorts the files by title and extension.</summary>
		public void Sort()
		{
			this.Items.Sort((a, b) => string.Compare(a.GetNameForFileSystem(), b.GetNameForFileSystem(), StringComparison.OrdinalIgnoreCase));
		}

		public ObjectFiles Clone() => new ObjectFiles(this.Select(f => f.Clone()));
	}

	/// <summary>A file on disk that becomes a file of a new object.</summary>
	public class SourceObjectFile
	{
		public string SourceFilePath { get; set; } = "";
		public string Title { get; set; } = "";
		public string Extension { get; set; } = "";
	}

	public class SourceObjectFileClass : SourceObjectFile
	{
	}

	public class SourceObjectFiles : ApiCollection<SourceObjectFile>
	{
		/// <summary>Adds the file at the path with the title and extension (extension without the dot).</summary>
		public void AddFile(string title, string extension, string sourcePath)
		{
			this.Add(-1, new SourceObjectFile { Title = title, Extension = extension, SourceFilePath = sourcePath });
		}
	}

	public class SourceObjectFilesClass : SourceObjectFiles
	{
	}

	/// <summary>Names mapped to values (strings, numbers or other objects) as kept in named value storage.</summary>
	public class NamedValues
	{
		private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.Ordinal);
		private readonly List<string> order = new List<string>();

		public object this[string name]
		{
			get => this.get_Value(name);
			set => this.set_Value(name, value);
		}

		public object get_Value(string name) => this.values.TryGetValue(name, out object v) ? v : null;

		public void set_Value(string name, object value)
		{
			if (!this.values.ContainsKey(name))
				this.order.Add(name);
			this.values[name] = value;
		}

		/// <summary>The values by name (the same as the indexer).</summary>
		public NamedValueAccessor Value => new NamedValueAccessor(this);

		public bool Contains(string name) => this.values.ContainsKey(name);

		public Strings Names => new Strings(this.order);

		public int Count => this.order.Count;

		public void Remove(string name)
		{
			if (this.values.Remove(name))
				this.order.Remove(name);
		}

		public NamedValues Clone()
		{
			var copy = new NamedValues();
			foreach (var n in this.order)
				copy.set_Value(n, this.values[n]);
			return copy;
		}
	}

	public class NamedValuesClass : NamedValues
	{
	}

	public class NamedValueAccessor
	{
		private readonly NamedValues owner;

		internal NamedValueAccessor(NamedValues owner)
		{
			this.owner = owner;
		}

		public object this[string name]
		{
			get => this.owner.get_Value(name);
			set => this.owner.set_Value(name, value);
		}
	}

	public class AccessControlEntryKey
	{
		public int UserOrGroupID { get; set; }
		public bool IsGroup { get; set; }
		public bool IsPseudoUser { get; set; }

		public void SetUserOrGroupID(int userOrGroupID, bool isGroup)
		{
			this.UserOrGroupID = userOrGroupID;
			this.IsGroup = isGroup;
		}

		public AccessControlEntryKey Clone() => (AccessControlEntryKey)this.MemberwiseClone();
	}

	public class AccessControlEntryKeyClass : AccessControlEntryKey
	{
	}

	public class AccessControlEntryData
	{
		public MFPermission ReadPermission { get; set; }
		public MFPermission EditPermission { get; set; }
		public MFPermission DeletePermission { get; set; }
		public MFPermission ChangePermissionsPermission { get; set; }
		public MFPermission AttachObjectsPermission { get; set; }

		public void SetAllPermissions(MFPermission permission)
		{
			this.ReadPermission = this.EditPermission = this.DeletePermission = this.ChangePermissionsPermission = this.AttachObjectsPermission = permission;
		}

		public AccessControlEntryData Clone() => (AccessControlEntryData)this.MemberwiseClone();
	}

	public class AccessControlEntryDataClass : AccessControlEntryData
	{
	}

	/// <summary>The entries of one access control list component, by user or group.</summary>
	public class AccessControlEntryContainer
	{
		internal readonly List<KeyValuePair<AccessControlEntryKey, AccessControlEntryData>> Entries = new List<KeyValuePair<AccessControlEntryKey, AccessControlEntryData>>();

		public int Count => this.Entries.Count;

		public void Add(AccessControlEntryKey key, AccessControlEntryData data)
		{
			this.Remove(key);
			this.Entries.Add(new KeyValuePair<AccessControlEntryKey, AccessControlEntryData>(key.Clone(), data.Clone()));
		}

		public void Remove(AccessControlEntryKey key)
		{
			this.Entries.RemoveAll(e => e.Key.UserOrGroupID == key.UserOrGroupID && e.Key.IsGroup == key.IsGroup);
		}

		public AccessControlEntryData At(AccessControlEntryKey key) => this.Entries.FirstOrDefault(e => e.Key.UserOrGroupID == key.UserOrGroupID && e.Key.IsGroup == key.IsGroup).Value;

		public IEnumerable<AccessControlEntryKey> GetKeys() => this.Entries.Select(e => e.Key.Clone());

		internal AccessControlEntryContainer Clone()
		{
			var copy = new AccessControlEntryContainer();
			foreach (var e in this.Entries)
				copy.Entries.Add(new KeyValuePair<AccessControlEntryKey, AccessControlEntryData>(e.Key.Clone(), e.Value.Clone()));
			return copy;
		}
	}

	public class AccessControlListComponent
	{
		public AccessControlEntryContainer AccessControlEntries { get; set; } = new AccessControlEntryContainer();
		public int NamedACLLink { get; set; } = -1;
		public bool HasNamedACLLink => this.NamedACLLink >= 0;
		public int CurrentStateID { get; set; } = -1;

		internal AccessControlListComponent Clone() => new AccessControlListComponent { AccessControlEntries = this.AccessControlEntries.Clone(), NamedACLLink = this.NamedACLLink, CurrentStateID = this.CurrentStateID };
	}

	/// <summary>Who may read, edit, delete an object; its custom component holds the entries, and it may
	/// follow a named access control list.</summary>
	public class AccessControlList
	{
		public AccessControlListComponent CustomComponent { get; set; } = new AccessControlListComponent();
		public bool IsFullyAuthoritative { get; set; } = true;
		public bool AutomaticComponentsAllowed { get; set; } = true;

		public AccessControlList Clone() => new AccessControlList { CustomComponent = this.CustomComponent.Clone(), IsFullyAuthoritative = this.IsFullyAuthoritative, AutomaticComponentsAllowed = this.AutomaticComponentsAllowed };

		public void CloneFrom(AccessControlList source)
		{
			this.CustomComponent = source.CustomComponent.Clone();
			this.IsFullyAuthoritative = source.IsFullyAuthoritative;
			this.AutomaticComponentsAllowed = source.AutomaticComponentsAllowed;
		}
	}

	public class AccessControlListClass : AccessControlList
	{
	}
}
