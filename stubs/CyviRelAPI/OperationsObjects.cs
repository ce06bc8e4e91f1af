// Stand-in for the document server's API (CyviRelAPI): the operation groups on objects: objects and
// versions, properties, files and searches, each handing on to the in-memory server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;

namespace CyviRelAPI
{
	/// <summary>Base of the operation groups: the vault view they act for.</summary>
	public abstract class VaultOperationsBase
	{
		protected readonly Vault Vault;
		internal Server Server => this.Vault.Server;
		protected int UserID => this.Vault.CurrentLoggedInUserID;

		protected VaultOperationsBase(Vault vault)
		{
			this.Vault = vault;
		}

		internal T Read<T>(Func<T> read)
		{
			lock (this.Server.Sync)
				return read();
		}
	}

	public class ObjectVersionPermissions
	{
		public ObjVer ObjVer { get; set; }
		public AccessControlList AccessControlList { get; set; } = new AccessControlList();
		public int NamedACL { get; set; } = -1;
	}

	public class VaultObjectOperations : VaultOperationsBase
	{
		public VaultObjectOperations(Vault vault) : base(vault)
		{
		}

		public ObjectVersionAndProperties CreateNewObjectEx(int objectType, PropertyValues propertyValues, SourceObjectFiles sourceFiles = null, bool sfd = false, bool checkIn = true, AccessControlList accessControlList = null) =>
			this.Server.CreateObject(this.Vault, objectType, propertyValues, sourceFiles, sfd, checkIn, accessControlList);

		/// <summary>Creates the object checked out.</summary>
		public ObjectVersionAndProperties CreateNewObject(int objectType, PropertyValues propertyValues, SourceObjectFiles sourceFiles = null, AccessControlList accessControlList = null) =>
			this.Server.CreateObject(this.Vault, objectType, propertyValues, sourceFiles, false, false, accessControlList);

		public ObjectVersionAndProperties CreateNewSFDObject(int objectType, PropertyValues propertyValues, SourceObjectFile sourceFile, bool checkIn, AccessControlList accessControlList = null)
		{
			var files = new SourceObjectFiles();
			files.Add(-1, sourceFile);
			return this.Server.CreateObject(this.Vault, objectType, propertyValues, files, true, checkIn, accessControlList);
		}

		public ObjectVersion CheckOut(ObjID objID) => this.Server.CheckOut(this.Vault, objID);

		public ObjectVersion CheckIn(ObjVer objVer) => this.Server.CheckIn(this.Vault, objVer);

		public ObjectVersion CheckInEx(ObjVer objVer, string versionComment) => this.Server.CheckIn(this.Vault, objVer, versionComment);

		public ObjectVersion UndoCheckout(ObjVer objVer) => this.Server.UndoCheckout(this.Vault, objVer, false);

		public ObjectVersion ForceUndoCheckout(ObjVer objVer) => this.Server.UndoCheckout(this.Vault, objVer, true);

		public bool IsObjectCheckedOut(ObjID objID, bool updateFromServer = false) => this.Read(() => this.Server.Object(objID.Type, objID.ID).CheckedOut);

		public bool IsObjectCheckedOutToThisUserOnThisComputer(ObjID objID, bool updateFromServer = false) => this.Read(() =>
		{
			var o = this.Server.Object(objID.Type, objID.ID);
			return o.CheckedOut && o.Latest.CheckedOutTo == this.UserID;
		});

		/// <summary>The object version (the latest version when <paramref name="latestVersion"/> is true).</summary>
		public ObjectVersion GetObjectInfo(ObjVer objVer, bool latestVersion, bool updateFromServer = false) => this.Read(() =>
		{
			var v = latestVersion ? this.Server.Object(objVer.Type, objVer.ID).Latest : this.Server.Version(objVer, out _);
			var o = this.Server.Object(objVer.Type, objVer.ID);
			return this.Server.BuildObjectVersion(o, v, this.UserID);
		});

		public ObjectVersionAndProperties GetObjectVersionAndProperties(ObjVer objVer, bool updateFromServer = false) => this.Read(() =>
		{
			var v = this.Server.Version(objVer, out var o);
			return this.Server.BuildOVAP(this.Vault, o, v);
		});

		public ObjectVersionAndProperties GetLatestObjectVersionAndProperties(ObjID objID, bool allowCheckedOut, bool updateFromServer = false) => this.Read(() =>
		{
			var o = this.Server.Object(objID.Type, objID.ID);
			var v = allowCheckedOut ? o.Latest : (o.LatestCheckedIn ?? o.Latest);
			return this.Server.BuildOVAP(this.Vault, o, v);
		});

		public ObjVer GetLatestObjVer(ObjID objID, bool allowCheckedOut, bool updateFromServer = false) => this.Read(() =>
		{
			var o = this.Server.Object(objID.Type, objID.ID);
			var v = allowCheckedOut ? o.Latest : (o.LatestCheckedIn ?? o.Latest);
			return new ObjVer(o.Type, o.ID, v.Version);
		});

		public ObjVer GetLatestObjVerEx(ObjID objID, bool allowCheckedOut, bool updateFromServer = false, bool notifyViewAboutNewVersion = false) =>
			this.GetLatestObjVer(objID, allowCheckedOut, updateFromServer);

		/// <summary>All versions of the object, newest first.</summary>
		public ObjectVersions GetHistory(ObjID objID) => this.Read(() =>
		{
			var o = this.Server.Object(objID.Type, objID.ID);
			return new ObjectVersions(o.Versions.AsEnumerable().Reverse().Select(v => this.Server.BuildObjectVersion(o, v, this.UserID)));
		});

		public ObjID GetObjIDByGUID(string objectGUID) => this.Read(() =>
		{
			var o = this.Server.Objects.Values.FirstOrDefault(x => VaultPropertyDefOperations.SameGuid(x.Guid, objectGUID));
			if (o != null)
				return o.ObjID;
			foreach (var list in this.Server.ValueListItems)
			{
				var item = list.Value.FirstOrDefault(i => VaultPropertyDefOperations.SameGuid(i.Guid, objectGUID));
				if (item != null)
					return new ObjID(list.Key, item.ID);
			}
			throw Server.NotFound($"object with GUID {objectGUID}");
		});

		public string GetObjectGUID(ObjID objID) => this.Read(() => this.Server.Object(objID.Type, objID.ID).Guid);

		public ObjectVersion DeleteObject(ObjID objID) => this.Server.Delete(this.Vault, objID);

		public ObjectVersion UndeleteObject(ObjID objID) => this.Server.Undelete(this.Vault, objID);

		public void DestroyObject(ObjID objID, bool destroyAllVersions, int objectVersion) => this.Server.Destroy(this.Vault, objID, destroyAllVersions, objectVersion);

		/// <summary>Objects that refer to this object (ToThisObject) or that it refers to (FromThisObject).</summary>
		public ObjectVersions GetRelationships(ObjVer objVer, MFRelationshipsMode mode) => this.Read(() =>
		{
			var server = this.Server;
			var self = server.Object(objVer.Type, objVer.ID);
			var selfVersion = server.Version(objVer, out _);
			var result = new List<ObjectVersion>();
			if (mode == MFRelationshipsMode.MFRelationshipsModeFromThisObject || mode == MFRelationshipsMode.MFRelationshipsModeAll)
			{
				foreach (var pv in selfVersion.Properties)
				{
					if (!server.PropertyDefs.TryGetValue(pv.PropertyDef, out var pd) || pd.ValueList < 0 || !server.ObjTypes.TryGetValue(pd.ValueList, out var t) || !t.Real || pv.TypedValue.IsNULL())
						continue;
					foreach (Lookup l in pv.TypedValue.GetValueAsLookups())
					{
						var target = server.FindObject(pd.ValueList, l.Item);
						if (target != null)
							result.Add(server.BuildObjectVersion(target, server.VisibleVersion(target, this.UserID), this.UserID));
					}
				}
			}
			if (mode == MFRelationshipsMode.MFRelationshipsModeToThisObject || mode == MFRelationshipsMode.MFRelationshipsModeAll)
			{
				foreach (var o in server.Objects.Values.Where(x => !x.Deleted))
				{
					var v = server.VisibleVersion(o, this.UserID);
					bool refers = v.Properties.Any(pv => server.PropertyDefs.TryGetValue(pv.PropertyDef, out var pd) && pd.ValueList == self.Type && !pv.TypedValue.IsNULL()
						&& (pv.TypedValue.DataType == MFDataType.MFDatatypeLookup || pv.TypedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup)
						&& pv.TypedValue.GetValueAsLookups().Any(l => l.Item == self.ID));
					if (refers)
						result.Add(server.BuildObjectVersion(o, v, this.UserID));
				}
			}
			return new ObjectVersions(result);
		});

		/// <summary>Whether the object, with the given properties, meets the conditions.</summary>
		public bool MatchesSearchConditionsEx(ObjectVersion objectVersion, SearchConditions searchConditions, PropertyValues propertyValues = null, object reserved = null) => this.Read(() =>
		{
			var o = this.Server.Object(objectVersion.ObjVer.Type, objectVersion.ObjVer.ID);
			var v = o.Versions.FirstOrDefault(x => x.Version == objectVersion.ObjVer.Version) ?? o.Latest;
			return this.Server.MatchesAll(searchConditions, o, v, propertyValues, this.UserID);
		});

		public ObjectVersionAndProperties ChangePermissionsToACL(ObjVer objVer, AccessControlList accessControlList, bool allowModifyingCheckedInObject) =>
			this.Server.ChangePermissions(this.Vault, objVer, accessControlList ?? new AccessControlList(), -1);

		public ObjectVersionAndProperties ChangePermissionsToNamedACL(ObjVer objVer, int namedACL, bool allowModifyingCheckedInObject) =>
			this.Server.ChangePermissions(this.Vault, objVer, null, namedACL);

		public ObjectVersionPermissions GetObjectPermissions(ObjVer objVer) => this.Read(() =>
		{
			var v = this.Server.Version(objVer, out _);
			return new ObjectVersionPermissions { ObjVer = objVer.Clone(), AccessControlList = v.Acl.Clone(), NamedACL = v.NamedAcl };
		});
	}

	public class VaultObjectPropertyOperations : VaultOperationsBase
	{
		public VaultObjectPropertyOperations(Vault vault) : base(vault)
		{
		}

		public PropertyValues GetProperties(ObjVer objVer, bool updateFromServer = true) => this.Read(() => this.Server.BuildProperties(this.Server.Version(objVer, out _)));

		/// <summary>The value of one property; an error when the object has no value for it.</summary>
		public PropertyValue GetProperty(ObjVer objVer, int property) => this.Read(() =>
		{
			var props = this.Server.BuildProperties(this.Server.Version(objVer, out _));
			return props.SearchForProperty(property) ?? throw Server.NotFound($"property {property} of object {objVer}");
		});

		public PropertyValuesOfMultipleObjects GetPropertiesOfMultipleObjects(ObjVers objVers) => this.Read(() =>
		{
			var result = new PropertyValuesOfMultipleObjects();
			foreach (ObjVer ov in objVers)
				result.Add(-1, this.Server.BuildProperties(this.Server.Version(ov, out _)));
			return result;
		});

		/// <summary>The properties as an XML document: an XML declaration line, then &lt;properties&gt;&lt;prop id="" name=""
		/// datatype=""&gt;value&lt;/prop&gt;..., a lookup's items as &lt;lookup id="" deleted="0|-1"&gt;name&lt;/lookup&gt; children.</summary>
		public string GetPropertiesAsXML(ObjVer objVer, bool updateFromServer = true) => this.Read(() =>
		{
			var props = this.Server.BuildProperties(this.Server.Version(objVer, out _));
			var sb = new StringBuilder("<?xml version=\"1.0\"?>\r\n<properties>");
			foreach (PropertyValue pv in props)
			{
				string name = this.Server.PropertyDefs.TryGetValue(pv.PropertyDef, out var pd) ? pd.Name : "";
				sb.Append($"<prop id=\"{pv.PropertyDef}\" name=\"{SecurityElement.Escape(name)}\" datatype=\"{(int)pv.TypedValue.DataType}\">");
				bool lookup = pv.TypedValue.DataType == MFDataType.MFDatatypeLookup || pv.TypedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup;
				if (lookup && !pv.TypedValue.IsNULL())
					foreach (Lookup l in pv.TypedValue.GetValueAsLookups())
						sb.Append($"<lookup id=\"{l.Item}\" deleted=\"{(l.Deleted ? -1 : 0)}\">{SecurityElement.Escape(l.DisplayValue)}</lookup>");
				else if (!lookup)
					sb.Append(SecurityElement.Escape(pv.TypedValue.DisplayValue));
				sb.Append("</prop>");
			}
			return sb.Append("</properties>").ToString();
		});

		public ObjectVersionAndProperties SetProperty(ObjVer objVer, PropertyValue propertyValue)
		{
			var values = new PropertyValues();
			values.Add(-1, propertyValue);
			return this.Server.SetProperties(this.Vault, objVer, values);
		}

		public ObjectVersionAndProperties SetProperties(ObjVer objVer, PropertyValues propertyValues) => this.Server.SetProperties(this.Vault, objVer, propertyValues);

		/// <summary>Replaces every property of the version with the given ones (the server keeps its own
		/// creation and modification stamps where the values leave them out).</summary>
		public ObjectVersionAndProperties SetAllProperties(ObjVer objVer, bool allowModifyingCheckedInObject, PropertyValues propertyValues) => this.Server.SetAllProperties(this.Vault, objVer, propertyValues);

		public ObjectVersionAndProperties RemoveProperty(ObjVer objVer, int property) => this.Server.RemoveProperty(this.Vault, objVer, property);

		public ObjectVersionAndProperties SetWorkflowStateTransition(ObjVer objVer, int workflow, int stateTransition, string versionComment = "") =>
			this.Server.SetStateTransition(this.Vault, objVer, workflow, stateTransition, versionComment);

		public ObjectVersionAndProperties SetWorkflowState(ObjVer objVer, int workflow, int state, string versionComment = "") =>
			this.Server.SetState(this.Vault, objVer, workflow, state, versionComment);
	}

	public class VaultObjectFileOperations : VaultOperationsBase
	{
		public VaultObjectFileOperations(Vault vault) : base(vault)
		{
		}

		public ObjectFiles GetFiles(ObjVer objVer) => this.Read(() => new ObjectFiles(this.Server.Version(objVer, out _).Files.Select(f => this.Server.BuildFile(f))));

		/// <summary>The files of the checked-out version, which may be changed.</summary>
		public ObjectFiles GetFilesForModificationInEventHandler(ObjVer objVer) => this.Read(() =>
		{
			var o = this.Server.Object(objVer.Type, objVer.ID);
			return new ObjectFiles(o.Latest.Files.Select(f => this.Server.BuildFile(f)));
		});

		public void DownloadFile(int fileID, int fileVersion, string filePath)
		{
			byte[] content = this.Read(() => this.Server.FileContent(fileID, fileVersion));
			System.IO.File.WriteAllBytes(filePath, content);
		}

		public byte[] DownloadFileInBlocks(int fileID, int fileVersion) => this.Read(() => (byte[])this.Server.FileContent(fileID, fileVersion).Clone());

		public long GetFileSize(FileVer fileVer) => this.Read(() => this.Server.FileContent(fileVer.ID, fileVer.Version).LongLength);

		public long GetFileSizeEx(ObjVer objVer, FileVer fileVer) => this.GetFileSize(fileVer);

		public int GetFileSize_32bit(FileVer fileVer) => checked((int)this.GetFileSize(fileVer));

		public void UploadFile(int fileID, int fileVersion, string filePath) => this.Server.UploadFile(this.Vault, fileID, fileVersion, System.IO.File.ReadAllBytes(filePath));

		public ObjectFile AddFile(ObjVer objVer, string title, string extension, string sourcePath)
		{
			byte[] content = System.IO.File.ReadAllBytes(sourcePath);
			SFile added = null;
			this.Server.ChangeFiles(this.Vault, objVer, v =>
			{
				added = this.Server.StoreNewFile(title, extension, content);
				v.Files.Add(added);
				return null;
			}, true);
			return this.Read(() => this.Server.BuildFile(added));
		}

		public ObjectVersion RemoveFile(ObjVer objVer, FileVer fileVer) => this.Server.ChangeFiles(this.Vault, objVer, v =>
		{
			if (v.Files.RemoveAll(f => f.ID == fileVer.ID) == 0)
				throw Server.NotFound($"file {fileVer} of object {objVer}");
			return null;
		});

		public ObjectVersion RenameFile(ObjVer objVer, FileVer fileVer, string title, string extension, bool updateFromServer = false) => this.Server.ChangeFiles(this.Vault, objVer, v =>
		{
			var f = v.Files.FirstOrDefault(x => x.ID == fileVer.ID) ?? throw Server.NotFound($"file {fileVer} of object {objVer}");
			f.Title = title ?? "";
			f.Extension = (extension ?? "").TrimStart('.');
			return null;
		});

		/// <summary>Writes the metadata into the files (the stand-in keeps the file contents as they are).</summary>
		public ObjectVersion UpdateMetadataInFile(ObjVer objVer, int file = -1, bool updateFromServer = false) => this.Server.ChangeFiles(this.Vault, objVer, v => null);

		public ObjectVersion SetSingleFileObject(ObjVer objVer, bool singleFile) => this.Server.ChangeProperties(this.Vault, objVer,
			v => v.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFileObject, MFDataType.MFDatatypeBoolean, singleFile)).VersionData;

		public bool IsSingleFileObject(ObjVer objVer) => this.Vault.ObjectOperations.GetObjectInfo(objVer, false).SingleFile;
	}

	public class VaultObjectSearchOperations : VaultOperationsBase
	{
		public VaultObjectSearchOperations(Vault vault) : base(vault)
		{
		}

		public ObjectSearchResults SearchForObjectsByConditions(SearchConditions searchConditions, MFSearchFlags searchFlags, bool sortResults) =>
			this.SearchForObjectsByConditionsEx(searchConditions, searchFlags, sortResults, 0, 0);

		/// <summary>The objects that meet every condition; at most <paramref name="maxResultCount"/> (0 = no limit).</summary>
		public ObjectSearchResults SearchForObjectsByConditionsEx(SearchConditions searchConditions, MFSearchFlags searchFlags, bool sortResults, int maxResultCount = 0, int searchTimeoutInSeconds = 0) => this.Read(() =>
		{
			var hits = this.Server.Search(searchConditions, this.UserID, searchFlags).Where(h => Server.SeenBy(this.Vault, h.obj)).ToList();
			bool more = maxResultCount > 0 && hits.Count > maxResultCount;
			if (more)
				hits = hits.Take(maxResultCount).ToList();
			return new ObjectSearchResults(hits.Select(h => this.Server.BuildObjectVersion(h.obj, h.version, this.UserID))) { MoreResults = more };
		});

		public int GetObjectCountInSearch(SearchConditions searchConditions, MFSearchFlags searchFlags = MFSearchFlags.MFSearchFlagNone) =>
			this.Read(() => this.Server.Search(searchConditions, this.UserID, searchFlags).Count);
	}
}
