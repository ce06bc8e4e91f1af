// Stand-in for the application framework (CyviRel.VAF): ObjVerEx, an object version of a vault together with its
// version data and properties, with helpers to read and change properties, follow lookups, check out and in, move
// through workflow states and expand placeholders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Placeholders;
using CyviRelAPI;

namespace CyviRel.VAF.Common
{
	/// <summary>
	/// An object version with its version data (<see cref="Info"/>) and properties (<see cref="Properties"/>), read
	/// from the vault when first needed. Property changes are kept in <see cref="Properties"/> until
	/// <see cref="SaveProperties"/>.
	/// </summary>
	public class ObjVerEx : IEquatable<ObjVerEx>
	{
		private ObjectVersion info;
		private PropertyValues properties;
		private ObjVer objVer;

		public ObjVerEx(Vault vault, ObjVer objVer)
		{
			Vault = vault;
			this.objVer = objVer ?? throw new ArgumentNullException(nameof(objVer));
		}

		public ObjVerEx(Vault vault, int objType, int id, int version)
		{
			Vault = vault;
			objVer = new ObjVer();
			objVer.SetIDs(objType, id, version);
		}

		public ObjVerEx(Vault vault, ObjID objID, int version = -1)
			: this(vault, objID.Type, objID.ID, version)
		{
		}

		public ObjVerEx(Vault vault, ObjectVersion objectVersion)
		{
			Vault = vault;
			info = objectVersion ?? throw new ArgumentNullException(nameof(objectVersion));
			objVer = objectVersion.ObjVer;
		}

		public ObjVerEx(Vault vault, ObjectVersion objectVersion, PropertyValues properties)
			: this(vault, objectVersion)
		{
			this.properties = properties;
		}

		public ObjVerEx(Vault vault, ObjectVersionAndProperties versionAndProperties)
			: this(vault, versionAndProperties.VersionData, versionAndProperties.Properties)
		{
		}

		public ObjVerEx(Vault vault, Lookup lookup)
			: this(vault, lookup.ObjectType, lookup.Item, lookup.Version)
		{
		}

		#region identity

		/// <summary>
		/// The vault the object is read from and saved to.
		/// </summary>
		public Vault Vault { get; set; }

		/// <summary>
		/// The object version (the actual version once loaded, also when created with version -1).
		/// </summary>
		public ObjVer ObjVer
		{
			get
			{
				if (objVer.Version < 0)
					EnsureLoaded();
				return objVer;
			}
		}

		public ObjID ObjID => objVer.ObjID;

		public int Type => objVer.Type;

		public int ID => objVer.ID;

		public int Version => ObjVer.Version;

		/// <summary>
		/// The version data.
		/// </summary>
		public ObjectVersion Info
		{
			get
			{
				EnsureLoaded();
				return info;
			}
		}

		/// <summary>
		/// The properties (a working set: changes are kept here until saved).
		/// </summary>
		public PropertyValues Properties
		{
			get
			{
				if (properties == null)
				{
					EnsureLoaded();
					if (properties == null)
						properties = Vault.ObjectPropertyOperations.GetProperties(ObjVer, true);
				}
				return properties;
			}
			set
			{
				properties = value;
			}
		}

		/// <summary>
		/// Loads the version data (and properties) unless they are already there.
		/// </summary>
		public void EnsureLoaded()
		{
			if (info != null && objVer.Version >= 0)
				return;
			Load();
		}

		/// <summary>
		/// Loads version data and properties of every given object that has not been loaded yet.
		/// </summary>
		/// <param name="throwIfNotFound">Throw when an object cannot be read (otherwise it stays unloaded).</param>
		public static void EnsureAllLoaded(IEnumerable<ObjVerEx> objects, bool throwIfNotFound = true)
		{
			foreach (var o in objects ?? Enumerable.Empty<ObjVerEx>())
			{
				try
				{
					o?.EnsureLoaded();
				}
				catch (Exception)
				{
					if (throwIfNotFound)
						throw;
				}
			}
		}

		private void Load()
		{
			ObjectVersionAndProperties ovap;
			if (objVer.Version < 0)
				ovap = Vault.ObjectOperations.GetLatestObjectVersionAndProperties(objVer.ObjID, true, false);
			else
				ovap = Vault.ObjectOperations.GetObjectVersionAndProperties(objVer, false);
			info = ovap.VersionData;
			properties = ovap.Properties;
			objVer = ovap.ObjVer;
		}

		/// <summary>
		/// Reads the version data and properties again from the vault (the latest version when the object is checked
		/// out or this is its latest version), dropping unsaved property changes.
		/// </summary>
		public void Refresh()
		{
			info = null;
			properties = null;
			Load();
		}

		#endregion

		#region version data shortcuts

		public string Title
		{
			get
			{
				var pv = GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle);
				return pv != null && !pv.TypedValue.IsNULL() ? pv.TypedValue.DisplayValue : (Info?.Title ?? string.Empty);
			}
		}

		public int Class => GetLookupID((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass);

		public int State => GetLookupID((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState);

		public int Workflow => GetLookupID((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow);

		public string VersionComment
		{
			get { return GetPropertyText((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefVersionComment); }
			set { SetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefVersionComment, MFDataType.MFDatatypeMultiLineText, value); }
		}

		public AccessControlList ACL => Vault.ObjectOperations.GetObjectPermissions(ObjVer).AccessControlList;

		public bool Deleted => Info.Deleted;

		/// <summary>
		/// True if the object is deleted (false if it no longer exists).
		/// </summary>
		public bool IsDeleted => !IsDestroyed && Info.Deleted;

		/// <summary>
		/// True if the object (or this version) no longer exists in the vault.
		/// </summary>
		public bool IsDestroyed
		{
			get
			{
				try
				{
					Vault.ObjectOperations.GetLatestObjVer(ObjID, true, false);
					return false;
				}
				catch (Exception ex) when (MFUtils.IsCyviRelNotFoundError(ex))
				{
					return true;
				}
			}
		}

		/// <summary>
		/// True if the object exists and is not deleted.
		/// </summary>
		public bool Exists => !IsDestroyed && !Info.Deleted;

		/// <summary>
		/// True if the object can be changed now: it exists, is not deleted and is not checked out to another user.
		/// </summary>
		/// <summary>
		/// True for an object of an external object type that has been taken into the vault.
		/// </summary>
		public bool IsPromoted
		{
			get
			{
				try
				{
					return Vault.ObjectTypeOperations.GetObjectType(Type).External;
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		/// <summary>
		/// True if the object is a document template ("Is template" set).
		/// </summary>
		public bool IsTemplate => HasPropertyFlag((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefIsTemplate);

		public bool CanModify => Exists && (!Info.ObjectCheckedOut || Info.CheckedOutTo == Vault.CurrentLoggedInUserID);

		public bool IsLatestVersion => Version == Vault.ObjectOperations.GetLatestObjVer(ObjID, true, false).Version;

		#endregion

		#region versions

		/// <summary>
		/// The version before this one, or null for the first version.
		/// </summary>
		public ObjVerEx PreviousVersion
		{
			get
			{
				int version = Version;
				while (--version >= 1)
				{
					try
					{
						var prev = new ObjVerEx(Vault, Type, ID, version);
						prev.EnsureLoaded();
						return prev;
					}
					catch (Exception)
					{
						// Versions can be missing (destroyed); look further back.
					}
				}
				return null;
			}
		}

		/// <summary>
		/// The versions of the object, newest first (this version first).
		/// </summary>
		public IEnumerable<ObjVerEx> History
		{
			get
			{
				for (var v = this; v != null; v = v.PreviousVersion)
					yield return v;
			}
		}

		/// <summary>
		/// The latest version of an object.
		/// </summary>
		public static ObjVerEx Latest(Vault vault, ObjID objID)
		{
			var ovap = vault.ObjectOperations.GetLatestObjectVersionAndProperties(objID, true, false);
			return new ObjVerEx(vault, ovap);
		}

		/// <summary>
		/// This object's latest version.
		/// </summary>
		public ObjVerEx Latest()
		{
			return Latest(Vault, ObjID);
		}

		#endregion

		#region parsing

		/// <summary>
		/// Parses an object version string ("type-id-version", "type-id" for the latest version, optionally in
		/// parentheses; "," or ":" also separate) and loads it.
		/// </summary>
		public static ObjVerEx Parse(Vault vault, string objVerString)
		{
			if (!TryParse(vault, objVerString, out ObjVerEx result))
				throw new FormatException("Invalid object version string \"" + objVerString + "\".");
			return result;
		}

		public static bool TryParse(Vault vault, string objVerString, out ObjVerEx result)
		{
			result = null;
			if (!MFUtils.TryParseObjVerString(objVerString, out ObjVer parsed))
				return false;
			try
			{
				result = new ObjVerEx(vault, parsed);
				result.EnsureLoaded();
				return true;
			}
			catch (Exception)
			{
				result = null;
				return false;
			}
		}

		public override string ToString()
		{
			return MFUtils.ObjVerString(objVer);
		}

		/// <summary>
		/// The object version string, with the title when asked ("type-id-version (title)").
		/// </summary>
		public string ToString(bool includeTitle)
		{
			if (!includeTitle)
				return ToString();
			string title;
			try
			{
				title = Title;
			}
			catch (Exception)
			{
				title = null;
			}
			return string.IsNullOrEmpty(title) ? ToString() : ToString() + " (" + title + ")";
		}

		#endregion

		#region property access

		/// <summary>
		/// The ID of a property definition given by alias, GUID or ID.
		/// </summary>
		public int ResolvePropertyDef(MFIdentifier propertyDef)
		{
			if (propertyDef == null)
				return -1;
			if (propertyDef.IsResolved || propertyDef.IsID)
				return propertyDef.ID;
			propertyDef.Resolve(Vault, typeof(PropertyDef), false);
			return propertyDef.IsResolved ? propertyDef.ID : -1;
		}

		/// <summary>
		/// The property value, or null if the object does not have the property.
		/// </summary>
		public PropertyValue GetProperty(object propertyDef)
		{
			return GetProperty(MFIdentifier.From(propertyDef));
		}

		public PropertyValue GetProperty(MFIdentifier propertyDef)
		{
			int id = ResolvePropertyDef(propertyDef);
			if (id < 0)
				return null;
			int index = Properties.IndexOf(id);
			return index < 1 ? null : Properties[index];
		}

		public bool TryGetProperty(MFIdentifier propertyDef, out PropertyValue propertyValue)
		{
			propertyValue = GetProperty(propertyDef);
			return propertyValue != null;
		}

		public bool HasProperty(MFIdentifier propertyDef)
		{
			return GetProperty(propertyDef) != null;
		}

		/// <summary>
		/// True if the object has the property and its value is not empty.
		/// </summary>
		public bool HasValue(MFIdentifier propertyDef)
		{
			var pv = GetProperty(propertyDef);
			if (pv == null || pv.TypedValue.IsNULL() || pv.TypedValue.IsUninitialized())
				return false;
			if (pv.TypedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup)
				return pv.TypedValue.GetValueAsLookups().Count > 0;
			return !string.IsNullOrEmpty(pv.TypedValue.DisplayValue);
		}

		/// <summary>
		/// The property's value as display text ("" if not set).
		/// </summary>
		public string GetPropertyText(MFIdentifier propertyDef)
		{
			var pv = GetProperty(propertyDef);
			if (pv == null || pv.TypedValue.IsNULL())
				return string.Empty;
			return pv.TypedValue.DisplayValue ?? string.Empty;
		}

		/// <summary>
		/// The value of a boolean property, or the default when it is not set.
		/// </summary>
		public bool HasPropertyFlag(MFIdentifier propertyDef, bool defaultValue = false)
		{
			var pv = GetProperty(propertyDef);
			if (pv == null || pv.TypedValue.IsNULL() || pv.TypedValue.Value == null)
				return defaultValue;
			try
			{
				return Convert.ToBoolean(pv.TypedValue.Value);
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// The (first) item ID of a lookup property, or -1.
		/// </summary>
		public int GetLookupID(MFIdentifier propertyDef)
		{
			var pv = GetProperty(propertyDef);
			if (pv == null || pv.TypedValue.IsNULL())
				return -1;
			if (pv.TypedValue.DataType == MFDataType.MFDatatypeLookup)
				return pv.TypedValue.GetLookupID();
			if (pv.TypedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup)
			{
				var lookups = pv.TypedValue.GetValueAsLookups();
				return lookups.Count > 0 ? lookups[1].Item : -1;
			}
			return -1;
		}

		/// <summary>
		/// The lookups of a (multi-select) lookup property (empty if not set).
		/// </summary>
		public Lookups GetLookups(MFIdentifier propertyDef)
		{
			var pv = GetProperty(propertyDef);
			if (pv == null || pv.TypedValue.IsNULL())
				return new Lookups();
			if (pv.TypedValue.DataType == MFDataType.MFDatatypeLookup)
			{
				var single = new Lookups();
				single.Add(-1, pv.TypedValue.GetValueAsLookup());
				return single;
			}
			if (pv.TypedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup)
				return pv.TypedValue.GetValueAsLookups();
			return new Lookups();
		}

		/// <summary>
		/// The item IDs of a lookup property as identifiers.
		/// </summary>
		public List<Lookup> GetLookupsFromProperty(MFIdentifier propertyDef)
		{
			return GetLookups(propertyDef).Cast<Lookup>().ToList();
		}

		/// <summary>
		/// True if the lookup property refers to the item (given by ID or, for value list items, GUID).
		/// </summary>
		public bool HasLookup(MFIdentifier propertyDef, MFIdentifier item)
		{
			if (item == null)
				return false;
			foreach (Lookup lookup in GetLookups(propertyDef))
			{
				if (item.IsGuid)
				{
					if (string.Equals(lookup.ItemGUID, item.Guid, StringComparison.OrdinalIgnoreCase))
						return true;
					if (!item.IsResolved)
						item.Resolve(Vault, typeof(ValueListItem), false);
				}
				if ((item.IsResolved || item.IsID) && lookup.Item == item.ID)
					return true;
			}
			return false;
		}

		public bool HasLookup(MFIdentifier propertyDef, ObjVerEx item)
		{
			return item != null && HasLookup(propertyDef, item.ID);
		}

		public bool HasLookup(MFIdentifier propertyDef, int item)
		{
			return GetLookups(propertyDef).Cast<Lookup>().Any(l => l.Item == item);
		}

		public bool HasClass(MFIdentifier objectClass)
		{
			if (objectClass == null)
				return false;
			if (!objectClass.IsResolved && !objectClass.IsID)
				objectClass.Resolve(Vault, typeof(ObjectClass), false);
			return objectClass.ID >= 0 && Class == objectClass.ID;
		}

		public bool IsType(MFIdentifier objType)
		{
			if (objType == null)
				return false;
			if (!objType.IsResolved && !objType.IsID)
				objType.Resolve(Vault, typeof(ObjType), false);
			return objType.ID >= 0 && Type == objType.ID;
		}

		/// <summary>
		/// True if this version is in another state than the previous one (or the first version has a state).
		/// </summary>
		public bool IsEnteringState
		{
			get
			{
				var prev = PreviousVersion;
				return State > 0 && (prev == null || prev.State != State);
			}
		}

		/// <summary>
		/// True if the given properties have the same values here and in the other property values.
		/// </summary>
		public bool HasMatchingValues(PropertyValues other, params object[] propertyDefs)
		{
			return HasMatchingValues(other, (propertyDefs ?? new object[0]).Select(MFIdentifier.From).ToArray());
		}

		public bool HasMatchingValues(PropertyValues other, params MFIdentifier[] propertyDefs)
		{
			foreach (var propertyDef in propertyDefs)
			{
				int id = ResolvePropertyDef(propertyDef);
				var mine = GetProperty(id);
				int index = other == null ? -1 : other.IndexOf(id);
				var theirs = index < 1 ? null : other[index];
				string a = mine == null || mine.TypedValue.IsNULL() ? "" : ValueKey(mine.TypedValue);
				string b = theirs == null || theirs.TypedValue.IsNULL() ? "" : ValueKey(theirs.TypedValue);
				if (a != b)
					return false;
			}
			return true;
		}

		internal static string ValueKey(TypedValue value)
		{
			if (value.DataType == MFDataType.MFDatatypeMultiSelectLookup || value.DataType == MFDataType.MFDatatypeLookup)
			{
				var lookups = value.DataType == MFDataType.MFDatatypeLookup
					? new[] { value.GetValueAsLookup() }
					: value.GetValueAsLookups().Cast<Lookup>().ToArray();
				return string.Join(";", lookups.Select(l => l.Item).OrderBy(i => i));
			}
			return value.DisplayValue ?? "";
		}

		#endregion

		#region property changes (in memory)

		/// <summary>
		/// Sets a property value in <see cref="Properties"/> (added when missing).
		/// </summary>
		/// <returns>The property value set.</returns>
		public PropertyValue SetProperty(MFIdentifier propertyDef, MFDataType dataType, object value)
		{
			int id = ResolvePropertyDef(propertyDef);
			if (id < 0)
				throw new InvalidOperationException("Property definition \"" + propertyDef + "\" not found.");
			var pv = new PropertyValue();
			pv.PropertyDef = id;
			SetTypedValue(pv.TypedValue, dataType, value);
			SetProperty(pv);
			return Properties.SearchForProperty(id);
		}

		/// <summary>
		/// Sets a property value in <see cref="Properties"/> (added when missing).
		/// </summary>
		public void SetProperty(PropertyValue propertyValue)
		{
			int index = Properties.IndexOf(propertyValue.PropertyDef);
			if (index >= 1)
				Properties.Remove(index);
			Properties.Add(-1, propertyValue);
		}

		internal static void SetTypedValue(TypedValue typedValue, MFDataType dataType, object value)
		{
			if (value == null)
			{
				typedValue.SetValueToNULL(dataType);
				return;
			}
			switch (value)
			{
				case ObjVerEx ove when dataType == MFDataType.MFDatatypeLookup:
					typedValue.SetValue(dataType, ove.ID);
					return;
				case ObjVer ov when dataType == MFDataType.MFDatatypeLookup:
					typedValue.SetValue(dataType, ov.ID);
					return;
				case Lookup l when dataType == MFDataType.MFDatatypeLookup:
					typedValue.SetValueToLookup(l);
					return;
				case Lookups ls:
					typedValue.SetValueToMultiSelectLookup(ls);
					return;
				case MFIdentifier ident:
					typedValue.SetValue(dataType, ident.ID);
					return;
				case IEnumerable<int> ids when dataType == MFDataType.MFDatatypeMultiSelectLookup:
					typedValue.SetValue(dataType, ids.ToArray());
					return;
				case IEnumerable<ObjVerEx> objs when dataType == MFDataType.MFDatatypeMultiSelectLookup:
					typedValue.SetValue(dataType, objs.Select(o => o.ID).ToArray());
					return;
			}
			typedValue.SetValue(dataType, value);
		}

		/// <summary>
		/// Removes a property from <see cref="Properties"/>.
		/// </summary>
		public bool RemoveProperty(MFIdentifier propertyDef)
		{
			int id = ResolvePropertyDef(propertyDef);
			int index = id < 0 ? -1 : Properties.IndexOf(id);
			if (index < 1)
				return false;
			Properties.Remove(index);
			return true;
		}

		/// <summary>
		/// Sets a (multi-select) lookup property to the one item.
		/// </summary>
		public void SetLookup(MFIdentifier propertyDef, int item, int version = -1)
		{
			var existing = GetProperty(propertyDef);
			var dataType = existing?.TypedValue.DataType ?? Vault.PropertyDefOperations.GetPropertyDef(ResolvePropertyDef(propertyDef)).DataType;
			var lookup = new Lookup { Item = item, Version = version };
			if (dataType == MFDataType.MFDatatypeMultiSelectLookup)
			{
				var lookups = new Lookups();
				lookups.Add(-1, lookup);
				SetProperty(propertyDef, dataType, lookups);
			}
			else
			{
				SetProperty(propertyDef, MFDataType.MFDatatypeLookup, lookup);
			}
		}

		/// <summary>
		/// Adds the item to a multi-select lookup property unless it is there already.
		/// </summary>
		/// <returns>True if the value changed.</returns>
		public bool AddLookup(MFIdentifier propertyDef, int item, int version = -1)
		{
			var lookups = GetLookups(propertyDef);
			if (lookups.Cast<Lookup>().Any(l => l.Item == item))
				return false;
			lookups.Add(-1, new Lookup { Item = item, Version = version });
			SetProperty(propertyDef, MFDataType.MFDatatypeMultiSelectLookup, lookups);
			return true;
		}

		public bool AddLookup(MFIdentifier propertyDef, ObjVer objVer, bool exactVersion = false)
		{
			return AddLookup(propertyDef, objVer.ID, exactVersion ? objVer.Version : -1);
		}

		public bool AddLookup(MFIdentifier propertyDef, ObjVerEx objVerEx)
		{
			return AddLookup(propertyDef, objVerEx.ID);
		}

		public bool RemoveLookup(MFIdentifier propertyDef, ObjVerEx objVerEx)
		{
			return RemoveLookup(propertyDef, objVerEx.ID);
		}

		/// <summary>
		/// Sets a lookup property to a value list item given by alias, GUID or ID.
		/// </summary>
		public void SetLookup(MFIdentifier propertyDef, MFIdentifier item)
		{
			int id = item.IsID || item.IsResolved ? item.ID : Vault.ResolveItem(item).ID;
			SetLookup(propertyDef, id, -1);
		}

		/// <summary>
		/// This object as a lookup (latest version).
		/// </summary>
		public Lookup ToLookup()
		{
			return new Lookup { ObjectType = Type, Item = ID, Version = -1, DisplayValue = Title };
		}

		/// <summary>
		/// Replaces the object's files with the source files (the object must be checked out).
		/// </summary>
		public void ReplaceFiles(SourceObjectFiles sourceFiles)
		{
			foreach (ObjectFile file in Vault.ObjectFileOperations.GetFiles(ObjVer))
				Vault.ObjectFileOperations.RemoveFile(ObjVer, file.FileVer);
			foreach (SourceObjectFile file in sourceFiles)
				Vault.ObjectFileOperations.AddFile(ObjVer, file.Title, file.Extension, file.SourceFilePath);
			// The files change; unsaved property changes stay in the working set.
			var unsaved = properties;
			Refresh();
			properties = unsaved ?? properties;
		}

		/// <summary>
		/// Removes the item from a multi-select lookup property.
		/// </summary>
		/// <returns>True if the value changed.</returns>
		public bool RemoveLookup(MFIdentifier propertyDef, int item)
		{
			var lookups = GetLookups(propertyDef);
			var kept = new Lookups();
			bool removed = false;
			foreach (Lookup l in lookups)
			{
				if (l.Item == item)
					removed = true;
				else
					kept.Add(-1, l);
			}
			if (removed)
				SetProperty(propertyDef, MFDataType.MFDatatypeMultiSelectLookup, kept);
			return removed;
		}

		/// <summary>
		/// Sets the "created by" property to the user, in the vault at once (the checked-out version).
		/// </summary>
		public void SetCreatedBy(int userId)
		{
			if (userId <= 0)
				return;
			SaveProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreatedBy, MFDataType.MFDatatypeLookup, userId);
		}

		/// <summary>
		/// Sets the "last modified by" property to the user, in the vault at once (the checked-out version).
		/// </summary>
		public void SetModifiedBy(int userId)
		{
			if (userId <= 0)
				return;
			if (!Info.ObjectCheckedOut)
			{
				// A checked-in version is not changed (saving would make a new version).
				SetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy, MFDataType.MFDatatypeLookup, userId);
				return;
			}
			SaveProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy, MFDataType.MFDatatypeLookup, userId);
		}

		/// <summary>
		/// Sets the workflow and state (kept in memory until saved).
		/// </summary>
		public void SetWorkflowState(MFIdentifier workflow, MFIdentifier state)
		{
			if (workflow != null)
			{
				if (!workflow.IsResolved && !workflow.IsID)
					workflow.Resolve(Vault, typeof(CyviRelAPI.Workflow), true);
				SetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow, MFDataType.MFDatatypeLookup, workflow.ID);
			}
			if (state != null)
			{
				if (!state.IsResolved && !state.IsID)
					state.Resolve(Vault, typeof(CyviRelAPI.State), true);
				SetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState, MFDataType.MFDatatypeLookup, state.ID);
			}
		}

		#endregion

		#region saving

		/// <summary>
		/// Writes <see cref="Properties"/>, with the given properties set over them, to the vault as the object's
		/// properties and reads the new version back.
		/// </summary>
		public void SaveProperties(PropertyValues propertyValues = null)
		{
			if (propertyValues != null && !ReferenceEquals(propertyValues, Properties))
				foreach (PropertyValue propertyValue in propertyValues)
					SetProperty(propertyValue);
			var ovap = Vault.ObjectPropertyOperations.SetAllProperties(ObjVer, true, Properties);
			Reset(ovap);
		}

		/// <summary>
		/// Sets one property in memory and writes it to the vault.
		/// </summary>
		public void SaveProperty(MFIdentifier propertyDef, MFDataType dataType, object value)
		{
			SetProperty(propertyDef, dataType, value);
			SaveProperty(GetProperty(propertyDef));
		}

		public void SaveProperty(PropertyValue propertyValue)
		{
			SetProperty(propertyValue);
			var ovap = Vault.ObjectPropertyOperations.SetProperty(ObjVer, propertyValue);
			Reset(ovap);
		}

		private void Reset(ObjectVersionAndProperties ovap)
		{
			if (ovap == null)
			{
				Refresh();
				return;
			}
			info = ovap.VersionData;
			properties = ovap.Properties;
			objVer = ovap.ObjVer;
		}

		/// <summary>
		/// Checks the object out (this instance then stands for the checked-out version).
		/// </summary>
		public void CheckOut()
		{
			var checkedOut = Vault.ObjectOperations.CheckOut(ObjID);
			info = checkedOut;
			objVer = checkedOut.ObjVer;
			properties = null;
		}

		/// <summary>
		/// Checks the object in (with a comment and as the given user when given).
		/// </summary>
		public void CheckIn(string comment = null, int userId = -1)
		{
			if (!string.IsNullOrEmpty(comment))
				VersionComment = comment;
			if (userId > 0)
				SetModifiedBy(userId);
			if (!string.IsNullOrEmpty(comment) || userId > 0)
				SaveProperties();
			var checkedIn = Vault.ObjectOperations.CheckIn(ObjVer);
			info = checkedIn;
			objVer = checkedIn.ObjVer;
			properties = null;
		}

		/// <summary>
		/// Throws unless the object is checked out.
		/// </summary>
		public void AssertCheckedOut()
		{
			if (!Info.ObjectCheckedOut)
				throw new InvalidOperationException("The object " + this + " is not checked out.");
		}

		/// <summary>
		/// Checks the object out unless it is checked out already.
		/// </summary>
		/// <returns>True if this call checked it out (pass to <see cref="EndRequireCheckedOut"/>).</returns>
		public bool StartRequireCheckedOut()
		{
			Refresh();
			if (Info.ObjectCheckedOut)
				return false;
			CheckOut();
			return true;
		}

		/// <summary>
		/// Checks the object in when <see cref="StartRequireCheckedOut"/> checked it out.
		/// </summary>
		public void EndRequireCheckedOut(bool checkedOutByStart, int userId = -1)
		{
			if (checkedOutByStart)
				CheckIn(null, userId);
		}

		/// <summary>
		/// Undoes a check-out, also one by another user.
		/// </summary>
		public void ForceUndoCheckout()
		{
			var undone = Vault.ObjectOperations.ForceUndoCheckout(ObjVer);
			info = undone;
			objVer = undone.ObjVer;
			properties = null;
		}

		/// <summary>
		/// Makes a new version with the properties and files of an earlier version (and the comment):
		/// checks the object out, copies the earlier version's properties and files onto it and checks it in.
		/// </summary>
		public void Rollback(int version, string comment)
		{
			var objID = ObjID;
			var oldObjVer = new ObjVer();
			oldObjVer.SetIDs(objID.Type, objID.ID, version);
			var oldProperties = Vault.ObjectPropertyOperations.GetProperties(oldObjVer, true);
			var oldFiles = Vault.ObjectFileOperations.GetFiles(oldObjVer);
			var wasCheckedOut = Vault.ObjectOperations.IsObjectCheckedOut(objID);
			var checkedOut = wasCheckedOut
				? Vault.ObjectOperations.GetObjectInfo(Vault.ObjectOperations.GetLatestObjVer(objID, true), true)
				: Vault.ObjectOperations.CheckOut(objID);
			var workVer = checkedOut.ObjVer;
			var toSet = new PropertyValues();
			foreach (PropertyValue pv in oldProperties)
			{
				if (pv.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefVersionComment)
					continue;
				toSet.Add(-1, pv);
			}
			if (!string.IsNullOrEmpty(comment))
			{
				var commentValue = new PropertyValue { PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefVersionComment };
				commentValue.TypedValue.SetValue(MFDataType.MFDatatypeMultiLineText, comment);
				toSet.Add(-1, commentValue);
			}
			Vault.ObjectPropertyOperations.SetAllProperties(workVer, true, toSet);
			foreach (ObjectFile current in Vault.ObjectFileOperations.GetFiles(workVer))
				Vault.ObjectFileOperations.RemoveFile(workVer, current.FileVer);
			foreach (ObjectFile oldFile in oldFiles)
			{
				var temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "." + oldFile.Extension);
				try
				{
					File.WriteAllBytes(temp, Vault.ObjectFileOperations.DownloadFileInBlocks(oldFile.ID, oldFile.Version));
					Vault.ObjectFileOperations.AddFile(workVer, oldFile.Title, oldFile.Extension, temp);
				}
				finally
				{
					if (File.Exists(temp))
						File.Delete(temp);
				}
			}
			var rolledBack = wasCheckedOut ? Vault.ObjectOperations.GetObjectInfo(workVer, true) : Vault.ObjectOperations.CheckIn(workVer);
			info = rolledBack;
			objVer = rolledBack.ObjVer;
			properties = null;
		}

		/// <summary>
		/// Undoes the check-out (drops the changes of the checked-out version).
		/// </summary>
		public void Rollback()
		{
			var undone = Vault.ObjectOperations.UndoCheckout(ObjVer);
			info = undone;
			objVer = undone.ObjVer;
			properties = null;
		}

		/// <summary>
		/// Deletes the object.
		/// </summary>
		public void Delete()
		{
			Vault.ObjectOperations.DeleteObject(ObjID);
		}

		/// <summary>
		/// Destroys the object (all versions).
		/// </summary>
		public void Destroy()
		{
			Vault.ObjectOperations.DestroyObject(ObjID, true, -1);
		}

		#endregion

		#region references

		/// <summary>
		/// The objects the lookup property refers to (latest versions unless the lookup names a version).
		/// </summary>
		/// <param name="throwIfNotFound">Throw if a referenced object does not exist (otherwise it is left out).</param>
		/// <param name="ignoreDeleted">Leave out deleted objects.</param>
		public List<ObjVerEx> GetDirectReferences(MFIdentifier propertyDef, bool throwIfNotFound = false, bool ignoreDeleted = true)
		{
			var result = new List<ObjVerEx>();
			int id = ResolvePropertyDef(propertyDef);
			if (id < 0)
				return result;
			var pv = GetProperty(id);
			if (pv == null || pv.TypedValue.IsNULL())
				return result;
			int valueList = Vault.PropertyDefOperations.GetPropertyDef(id).ValueList;
			foreach (Lookup lookup in GetLookups(id))
			{
				try
				{
					var obj = new ObjVerEx(Vault, valueList, lookup.Item, lookup.Version);
					obj.EnsureLoaded();
					if (ignoreDeleted && obj.Info.Deleted)
						continue;
					result.Add(obj);
				}
				catch (Exception)
				{
					if (throwIfNotFound)
						throw;
				}
			}
			return result;
		}

		public List<ObjVerEx> GetDirectReferences()
		{
			var result = new List<ObjVerEx>();
			foreach (PropertyValue pv in Properties)
			{
				if (pv.TypedValue.DataType == MFDataType.MFDatatypeLookup || pv.TypedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup)
				{
					var def = Vault.PropertyDefOperations.GetPropertyDef(pv.PropertyDef);
					if (def.BasedOnValueList && Vault.ObjectTypeOperations.GetObjectType(def.ValueList).RealObjectType)
						result.AddRange(GetDirectReferences(pv.PropertyDef));
				}
			}
			return result;
		}

		/// <summary>
		/// Like <see cref="GetDirectReferences(MFIdentifier, bool, bool)"/>, also deleted objects.
		/// </summary>
		public List<ObjVerEx> GetAllDirectReferences(MFIdentifier propertyDef)
		{
			return GetDirectReferences(propertyDef, false, false);
		}

		/// <summary>
		/// The existing objects the lookup property refers to (missing and deleted ones are left out).
		/// </summary>
		public List<ObjVerEx> GetExistingDirectReferences(MFIdentifier propertyDef, bool throwIfNotFound)
		{
			return GetDirectReferences(propertyDef, throwIfNotFound, true);
		}

		/// <summary>
		/// The first object the lookup property refers to, or null.
		/// </summary>
		public ObjVerEx GetDirectReference(object propertyDef)
		{
			return GetDirectReference(MFIdentifier.From(propertyDef));
		}

		public List<ObjVerEx> GetDirectReferences(object propertyDef, bool throwIfNotFound = false, bool ignoreDeleted = true)
		{
			return GetDirectReferences(MFIdentifier.From(propertyDef), throwIfNotFound, ignoreDeleted);
		}

		public bool HasProperty(object propertyDef)
		{
			return HasProperty(MFIdentifier.From(propertyDef));
		}

		public List<ObjVerEx> GetAllDirectReferences(object propertyDef)
		{
			return GetAllDirectReferences(MFIdentifier.From(propertyDef));
		}

		public ObjVerEx GetDirectReference(MFIdentifier propertyDef)
		{
			return GetDirectReferences(propertyDef).FirstOrDefault();
		}

		/// <summary>
		/// The objects that refer to this object: through the given property (any property when null), of the given
		/// object type and class when given.
		/// </summary>
		public List<ObjVerEx> GetIndirectReferences(MFIdentifier propertyDef, MFIdentifier objType = null, MFIdentifier objectClass = null)
		{
			var search = new MFSearchBuilder(Vault).Deleted(false);
			if (!MFIdentifier.IsNullOrEmpty(objType))
				search.ObjType(objType);
			if (!MFIdentifier.IsNullOrEmpty(objectClass))
				search.Class(objectClass);
			if (!MFIdentifier.IsNullOrEmpty(propertyDef))
				search.References(propertyDef, this);
			else
				search.ReferencesWithAnyProperty(this);
			return search.FindEx();
		}

		public List<ObjVerEx> GetIndirectReferences()
		{
			return GetIndirectReferences(null, null, null);
		}

		#endregion

		#region access

		/// <summary>
		/// True if the session's user may read the object.
		/// </summary>
		public bool CanCurrentUserRead(SessionInfo session)
		{
			return session == null || session.CheckObjectAccess(ACL, MFObjectAccess.MFObjectAccessRead);
		}

		/// <summary>
		/// True if the session's user may edit the object.
		/// </summary>
		public bool CanCurrentUserEdit(SessionInfo session)
		{
			return session == null || session.CheckObjectAccess(ACL, MFObjectAccess.MFObjectAccessEdit);
		}

		#endregion

		#region placeholders

		/// <summary>
		/// Expands the placeholders (%PROPERTY_...% ...) of the text from this object's properties.
		/// </summary>
		public string ExpandPlaceholderText(string text, PlaceholderTemplateSettings settings = null)
		{
			return ExpandPlaceholders(text, settings).Text;
		}

		/// <summary>
		/// Expands the placeholders of the text (numbers with digit grouping when asked).
		/// </summary>
		/// <param name="removeUnresolved">Placeholders without value become empty text (always the case here).</param>
		public string ExpandPlaceholderText(string text, bool removeUnresolved, bool groupNumbers)
		{
			var settings = new PlaceholderTemplateSettings();
			settings.Formatter.GroupNumbers = groupNumbers;
			return ExpandPlaceholders(text, settings).Text;
		}

		public ExpandedPlaceholderTemplate ExpandPlaceholders(string text, PlaceholderTemplateSettings settings = null)
		{
			var template = new PlaceholderTemplate(Vault, text, settings);
			return template.Expand(this);
		}

		#endregion

		#region equality

		/// <summary>
		/// True for the same object (and version unless ignoreVersion).
		/// </summary>
		public bool Equals(ObjVerEx other, bool ignoreVersion)
		{
			if (ReferenceEquals(other, null))
				return false;
			return Type == other.Type && ID == other.ID && (ignoreVersion || objVer.Version == other.objVer.Version);
		}

		public bool Equals(ObjVerEx other)
		{
			if (ReferenceEquals(other, null))
				return false;
			return Type == other.Type && ID == other.ID && objVer.Version == other.objVer.Version;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as ObjVerEx);
		}

		public override int GetHashCode()
		{
			return (Type * 397) ^ (ID * 31) ^ objVer.Version;
		}

		#endregion
	}
}
