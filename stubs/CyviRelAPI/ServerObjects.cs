// Stand-in for the document server's API (CyviRelAPI): the in-memory server's object work: versions,
// check-out and check-in, properties, workflow states, files, delete/undelete/destroy and
// permissions, each raising the events that the server raises for it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyviRelAPI
{
	internal partial class Server
	{
		#region Reading

		public string TitleOf(SObject obj, SVersion version)
		{
			var pv = version.Get((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle);
			if (pv == null)
			{
				int cls = version.GetLookup((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass);
				if (cls >= 0 && this.Classes.TryGetValue(cls, out var c))
					pv = version.Get(c.NamePropertyDef);
			}
			return pv == null ? "" : pv.TypedValue.DisplayValue;
		}

		/// <summary>The display name of an item of a value list or of an object.</summary>
		public string DisplayName(int valueList, int item)
		{
			switch (valueList)
			{
				case (int)MFBuiltInValueList.MFBuiltInValueListClasses:
					return this.Classes.TryGetValue(item, out var c) ? c.Name : "";
				case 2:
					return this.ClassGroups.TryGetValue(item, out var cg) ? cg.Name : "";
				case (int)MFBuiltInValueList.MFBuiltInValueListUsers:
					return this.Users.TryGetValue(item, out var u) ? (this.LoginAccounts.TryGetValue(u.LoginName, out var la) && !string.IsNullOrEmpty(la.FullName) ? la.FullName : u.LoginName) : "";
				case (int)MFBuiltInValueList.MFBuiltInValueListWorkflows:
					return this.Workflows.TryGetValue(item, out var w) ? w.Name : "";
				case (int)MFBuiltInValueList.MFBuiltInValueListStates:
					return this.Workflows.Values.SelectMany(x => x.States).FirstOrDefault(s => s.ID == item)?.Name ?? "";
				case (int)MFBuiltInValueList.MFBuiltInValueListStateTransitions:
					return this.Workflows.Values.SelectMany(x => x.Transitions).FirstOrDefault(s => s.ID == item)?.Name ?? "";
				case (int)MFBuiltInValueList.MFBuiltInValueListUserGroups:
					return this.Groups.TryGetValue(item, out var g) ? g.Name : "";
			}
			if (this.ValueListItems.TryGetValue(valueList, out var items))
				return items.FirstOrDefault(i => i.ID == item)?.Name ?? "";
			var obj = this.FindObject(valueList, item);
			return obj == null ? "" : this.TitleOf(obj, obj.Latest);
		}

		/// <summary>The properties of a version as the API hands them out (copies, lookups with display values).</summary>
		public PropertyValues BuildProperties(SVersion version) => this.BuildProperties(version.Properties);

		/// <summary>Copies of the property values as the API hands them out (lookups with display values).</summary>
		public PropertyValues BuildProperties(IEnumerable<PropertyValue> properties)
		{
			var result = new PropertyValues();
			foreach (var pv in properties)
			{
				var copy = pv.Clone();
				int valueList = this.PropertyDefs.TryGetValue(pv.PropertyDef, out var pd) ? pd.ValueList : -1;
				if (copy.TypedValue.RawValue is Lookup l)
					this.FillLookup(l, valueList);
				else if (copy.TypedValue.RawValue is Lookups ls)
					foreach (var x in ls)
						this.FillLookup(x, valueList);
				result.Add(-1, copy);
			}
			return result;
		}

		private void FillLookup(Lookup l, int valueList)
		{
			if (valueList >= 0)
				l.ObjectType = valueList;
			if (string.IsNullOrEmpty(l.DisplayValue))
				l.DisplayValue = this.DisplayName(l.ObjectType, l.Item);
			if (string.IsNullOrEmpty(l.ItemGUID) && this.ValueListItems.TryGetValue(l.ObjectType, out var items))
				l.ItemGUID = items.FirstOrDefault(i => i.ID == l.Item)?.Guid ?? "";
			if (this.ObjTypes.TryGetValue(l.ObjectType, out var t) && t.Real)
			{
				var o = this.FindObject(l.ObjectType, l.Item);
				l.Deleted = o == null || o.Deleted;
			}
		}

		public ObjectVersion BuildObjectVersion(SObject obj, SVersion version, int userID)
		{
			var latestIn = obj.LatestCheckedIn;
			// In this stub the "on this computer" check-out flag is set from the user alone, the
			// same as the "on any computer" flag; the real API sets it only when the object was
			// checked out to the user on the computer making the call.
			var ov = new ObjectVersionClass
			{
				ObjVer = new ObjVer(obj.Type, obj.ID, version.Version),
				Title = this.TitleOf(obj, version),
				Class = version.GetLookup((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass),
				Deleted = obj.Deleted,
				ObjectCheckedOut = obj.CheckedOut,
				ThisVersionCheckedOut = version.CheckedOut,
				CheckedOutTo = obj.CheckedOut ? obj.Latest.CheckedOutTo : 0,
				CheckedOutToUserName = obj.CheckedOut && this.Users.TryGetValue(obj.Latest.CheckedOutTo, out var cu) ? cu.LoginName : "",
				ObjectCheckedOutToThisUserOnAnyComputer = obj.CheckedOut && obj.Latest.CheckedOutTo == userID,
				ObjectCheckedOutToThisUserOnThisComputer = obj.CheckedOut && obj.Latest.CheckedOutTo == userID,
				LatestCheckedInVersion = latestIn?.Version ?? 0,
				ThisVersionLatestToThisUser = version == obj.Latest,
				ObjectGUID = obj.Guid,
				VersionGUID = version.Guid,
				Files = new ObjectFiles(version.Files.Select(f => this.BuildFile(f))),
				CreatedUtc = obj.Versions[0].CreatedUtc,
				LastModifiedUtc = version.ModifiedUtc,
				CheckedOutAtUtc = version.CheckedOutAtUtc,
				Workflow = version.GetLookup((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow),
				State = version.GetLookup((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState),
				DisplayID = obj.ID.ToString()
			};
			var sfd = version.Get((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFileObject);
			ov.SingleFile = sfd != null && !sfd.TypedValue.IsNULL() && Convert.ToBoolean(sfd.TypedValue.Value);
			int creator = version.GetLookup((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreatedBy);
			ov.LoginName = this.Users.TryGetValue(creator, out var cr) ? cr.LoginName : "";
			return ov;
		}

		public ObjectFile BuildFile(SFile f) => new ObjectFileClass
		{
			ID = f.ID,
			Version = f.Version,
			Title = f.Title,
			Extension = f.Extension,
			FileGUID = f.Guid,
			LastModifiedUtc = f.ModifiedUtc,
			LogicalSize = this.FileContents.TryGetValue(FileKey(f.ID, f.Version), out var bytes) ? bytes.LongLength : 0
		};

		public ObjectVersionAndProperties BuildOVAP(Vault view, SObject obj, SVersion version) => new ObjectVersionAndPropertiesClass
		{
			VersionData = this.BuildObjectVersion(obj, version, view.CurrentLoggedInUserID),
			Properties = this.BuildProperties(version),
			Vault = view
		};

		#endregion

		#region Events

		public VaultEventArgs Raise(MFEventHandlerType type, Vault view, SObject obj = null, SVersion version = null, Action<VaultEventArgs> fill = null)
		{
			var sink = this.EventSink;
			if (sink == null)
				return null;
			var e = new VaultEventArgs
			{
				EventType = type,
				Vault = view.InTransaction ? view : new Vault(this, view.CurrentLoggedInUserID) { InTransaction = true },
				CurrentUserID = view.CurrentLoggedInUserID,
				ActivityID = Guid.NewGuid().ToString(),
				TransactionCache = Server.TransactionCache
			};
			if (obj != null)
			{
				version = version ?? obj.Latest;
				e.ObjVer = new ObjVer(obj.Type, obj.ID, version.Version);
				e.ObjectVersion = this.BuildObjectVersion(obj, version, view.CurrentLoggedInUserID);
				e.PropertyValues = this.BuildProperties(version);
			}
			fill?.Invoke(e);
			sink.HandleVaultEvent(e);
			return e;
		}

		#endregion

		#region Changes to objects

		private void Stamp(SVersion version, int userID, bool created)
		{
			var now = DateTime.UtcNow;
			version.ModifiedUtc = now;
			if (created)
			{
				version.CreatedUtc = now;
				version.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreated, MFDataType.MFDatatypeTimestamp, now);
				version.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreatedBy, MFDataType.MFDatatypeLookup, userID);
			}
			version.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified, MFDataType.MFDatatypeTimestamp, now);
			version.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefDateModified, MFDataType.MFDatatypeTimestamp, now);
			version.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy, MFDataType.MFDatatypeLookup, userID);
		}

		/// <summary>Applies a state transition (unless takeTransition is false: already taken) and fills in the
		/// workflow and its first state where the class asks for them.</summary>
		public void ApplyWorkflowRules(SObject obj, SVersion version, int? previousState, bool takeTransition = true)
		{
			int cls = version.GetLookup((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass);
			int workflow = version.GetLookup((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow);
			if (workflow < 0 && cls >= 0 && this.Classes.TryGetValue(cls, out var c) && c.ForceWorkflow && c.Workflow >= 0)
			{
				workflow = c.Workflow;
				version.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow, MFDataType.MFDatatypeLookup, workflow);
			}
			int transition = version.GetLookup((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStateTransition);
			if (transition >= 0 && takeTransition && (previousState == null || version.GetLookup((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState) == previousState))
			{
				var t = this.Transition(transition);
				if (t.From > 0 && previousState.HasValue && previousState.Value != t.From)
					throw Invalid($"The state transition {t.ID} ({t.Name}) does not start from the current state {previousState}.");
				if (workflow != t.Workflow)
				{
					workflow = t.Workflow;
					version.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow, MFDataType.MFDatatypeLookup, workflow);
				}
				version.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState, MFDataType.MFDatatypeLookup, t.To);
			}
			if (workflow >= 0 && this.Workflows.TryGetValue(workflow, out var w))
			{
				int state = version.GetLookup((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState);
				if ((state < 0 || !w.States.Any(s => s.ID == state)) && w.States.Count > 0)
					version.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState, MFDataType.MFDatatypeLookup, w.States[0].ID);
			}
			else if (workflow < 0)
				version.Properties.RemoveAll(p => p.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState && p.TypedValue.IsNULL());
			int newState = version.GetLookup((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState);
			if (newState != (previousState ?? -1))
			{
				var left = this.Workflows.Values.SelectMany(x => x.States).FirstOrDefault(s => s.ID == (previousState ?? -1));
				if (left != null && !this.MatchesAll(left.Postconditions, obj, version, null, -102))
					throw Invalid($"The object does not meet the postconditions of the state {left.Name}.");
			}
			if (newState >= 0 && newState != (previousState ?? -1))
			{
				var entered = this.Workflows.Values.SelectMany(x => x.States).FirstOrDefault(s => s.ID == newState);
				if (entered != null && !this.MatchesAll(entered.Preconditions, obj, version, null, -102))
					throw Invalid($"The object does not meet the preconditions of the state {entered.Name}.");
				if (entered != null)
					foreach (var pv in entered.SetProperties)
						version.Set(this.Normalized(pv));
			}
		}

		private void CopyPropertiesIn(SVersion version, PropertyValues values)
		{
			if (values == null)
				return;
			foreach (PropertyValue pv in values)
				version.Set(this.Normalized(pv));
		}

		/// <summary>A copy of the value with the property's data type where the caller left it open.</summary>
		private PropertyValue Normalized(PropertyValue pv)
		{
			var copy = pv.Clone();
			if (this.PropertyDefs.TryGetValue(pv.PropertyDef, out var pd))
			{
				var tv = copy.TypedValue;
				if (tv.DataType != pd.DataType && !(tv.IsNULL() && tv.DataType == MFDataType.MFDatatypeUninitialized))
				{
					if (pd.DataType == MFDataType.MFDatatypeMultiSelectLookup && tv.DataType == MFDataType.MFDatatypeLookup)
						copy.TypedValue = new TypedValue(pd.DataType, tv.IsNULL() ? new Lookups() : tv.GetValueAsLookups());
					else if (pd.DataType == MFDataType.MFDatatypeLookup && tv.DataType == MFDataType.MFDatatypeMultiSelectLookup)
						copy.TypedValue = new TypedValue(pd.DataType, tv.IsNULL() ? null : tv.GetValueAsLookup());
					else if (tv.DataType == MFDataType.MFDatatypeUninitialized)
						copy.TypedValue = new TypedValue(pd.DataType, tv.RawValue);
				}
				else if (tv.DataType == MFDataType.MFDatatypeUninitialized)
					copy.TypedValue.SetValueToNULL(pd.DataType);
				if (copy.TypedValue.RawValue is Lookup l && pd.ValueList >= 0)
					l.ObjectType = pd.ValueList;
				if (copy.TypedValue.RawValue is Lookups ls && pd.ValueList >= 0)
					foreach (var x in ls)
						x.ObjectType = pd.ValueList;
			}
			return copy;
		}

		/// <summary>Gives each automatically numbered property that a new object's version holds empty or 0 the next
		/// number: one above the highest that any object holds.</summary>
		private void NumberAutomatically(SVersion version)
		{
			foreach (var pv in version.Properties.ToList())
			{
				if (!this.PropertyDefs.TryGetValue(pv.PropertyDef, out var pd) || pd.Automatic != MFAutomaticValueType.MFAutomaticValueTypeAutoNumberSimple)
					continue;
				string text = pv.TypedValue.IsNULL() ? "" : pv.TypedValue.GetValueAsUnlocalizedText();
				if (text != "" && text != "0")
					continue;
				int last = this.Objects.Values.SelectMany(o => o.Versions).Select(v => v.Get(pd.ID))
					.Select(x => x != null && !x.TypedValue.IsNULL() && int.TryParse(x.TypedValue.GetValueAsUnlocalizedText(), out int n) ? n : 0)
					.DefaultIfEmpty(0).Max();
				bool isText = pd.DataType == MFDataType.MFDatatypeText || pd.DataType == MFDataType.MFDatatypeMultiLineText;
				version.Set(pd.ID, pd.DataType, isText ? (object)(last + 1).ToString() : last + 1);
			}
		}

		public ObjectVersionAndProperties CreateObject(Vault view, int objType, PropertyValues properties, SourceObjectFiles sourceFiles, bool singleFile, bool checkIn, AccessControlList acl)
		{
			int user = view.CurrentLoggedInUserID;
			return this.Run(() =>
			{
				var type = this.ObjType(objType);
				int id = this.Objects.Values.Where(o => o.Type == objType).Select(o => o.ID).DefaultIfEmpty(0).Max() + 1;
				var obj = new SObject { Type = objType, ID = id };
				var version = new SVersion { Version = 1, CheckedOut = true, CheckedOutTo = user, CheckedOutAtUtc = DateTime.UtcNow, Acl = acl?.Clone() ?? new AccessControlList() };
				obj.Versions.Add(version);
				this.CopyPropertiesIn(version, properties);
				if (version.Get((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass) == null)
				{
					int cls = this.Classes.Values.Where(c => c.ObjectType == objType || (objType == 9 && c.ObjectType == 0)).Select(c => c.ID).DefaultIfEmpty(-1).First();
					if (cls >= 0)
						version.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFDataType.MFDatatypeLookup, cls);
				}
				this.NumberAutomatically(version);
				if (type.CanHaveFiles)
					version.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFileObject, MFDataType.MFDatatypeBoolean, singleFile);
				if (sourceFiles != null)
					foreach (SourceObjectFile sf in sourceFiles)
						version.Files.Add(this.StoreNewFile(sf.Title, sf.Extension, System.IO.File.ReadAllBytes(sf.SourceFilePath)));
				if (singleFile && version.Files.Count != 1)
					throw Invalid($"A single-file object needs exactly one file; {version.Files.Count} given.");
				this.Stamp(version, user, true);
				this.ApplyWorkflowRules(obj, version, null);
				this.Touch(objType, id);
				this.Objects[Key(objType, id)] = obj;
				var uncommitted = Current.Uncommitted;
				uncommitted.Add(Key(objType, id));
				this.OnUndo(() => uncommitted.Remove(Key(objType, id)));
				// A creation checked in is a check-in with changes: its check-in-changes events come around the creation's
				// finalize events, on either side of the first version being kept.
				Action<VaultEventArgs> byCreation = e => e.ByCreation = true;
				if (checkIn)
					this.Raise(MFEventHandlerType.MFEventHandlerBeforeCheckInChanges, view, obj, null, byCreation);
				this.Raise(MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize, view, this.Object(objType, id));
				if (checkIn)
					this.Raise(MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize, view, this.Object(objType, id), null, byCreation);
				obj = this.Object(objType, id);
				if (checkIn)
				{
					version = obj.Latest;
					version.CheckedOut = false;
					version.CheckedOutTo = 0;
				}
				this.LogObject(user, 3, "NewObject", 3, "NewObject", obj, obj.Latest);
				if (checkIn)
					this.Raise(MFEventHandlerType.MFEventHandlerAfterCheckInChanges, view, obj, null, byCreation);
				this.Raise(MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinalize, view, this.Object(objType, id));
				if (checkIn)
					this.Raise(MFEventHandlerType.MFEventHandlerAfterCheckInChangesFinalize, view, this.Object(objType, id), null, byCreation);
				obj = this.Object(objType, id);
				uncommitted.Remove(Key(objType, id));
				return this.BuildOVAP(view, obj, obj.Latest);
			});
		}

		public SFile StoreNewFile(string title, string extension, byte[] content)
		{
			var f = new SFile { ID = this.NextFileID++, Version = 1, Title = title ?? "", Extension = (extension ?? "").TrimStart('.') };
			this.FileContents[FileKey(f.ID, f.Version)] = content;
			return f;
		}

		public ObjectVersion CheckOut(Vault view, ObjID objID)
		{
			int user = view.CurrentLoggedInUserID;
			return this.Run(() =>
			{
				var obj = this.Object(objID.Type, objID.ID);
				if (obj.CheckedOut)
				{
					if (obj.Latest.CheckedOutTo == user)
						return this.BuildObjectVersion(obj, obj.Latest, user);
					throw new VaultException($"The object {objID} is checked out to another user.", CheckedOutCode);
				}
				if (obj.Deleted)
					throw Invalid($"The object {objID} is deleted.");
				this.Raise(MFEventHandlerType.MFEventHandlerBeforeCheckOut, view, obj);
				this.Touch(objID.Type, objID.ID);
				obj = this.Object(objID.Type, objID.ID);
				var version = obj.Latest.Clone();
				version.Version = obj.Latest.Version + 1;
				version.CheckedOut = true;
				version.CheckedOutTo = user;
				version.CheckedOutAtUtc = DateTime.UtcNow;
				version.Guid = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
				// The state transition and the version comment belong to the version that has them.
				version.Properties.RemoveAll(p => p.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStateTransition || p.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefVersionComment);
				this.Stamp(version, user, false);
				obj.Versions.Add(version);
				this.LogObject(user, 5, "Checkout", 4, "ObjectOperation", obj, version);
				this.Raise(MFEventHandlerType.MFEventHandlerAfterCheckOut, view, obj);
				return this.BuildObjectVersion(obj, obj.Latest, user);
			});
		}

		private SObject CheckedOutObject(ObjVer objVer, int user, bool mustBeCheckedOut = true)
		{
			var obj = this.Object(objVer.Type, objVer.ID);
			if (mustBeCheckedOut && !obj.CheckedOut)
				throw Invalid($"The object {objVer} is not checked out.");
			if (objVer.Version >= 0 && objVer.Version != obj.Latest.Version)
				throw Invalid($"The version {objVer} is not the latest version of the object.");
			if (mustBeCheckedOut && obj.Latest.CheckedOutTo != user && user != -102)
				throw new VaultException($"The object {objVer} is checked out to another user.", CheckedOutCode);
			return obj;
		}

		public ObjectVersion CheckIn(Vault view, ObjVer objVer, string comment = null)
		{
			int user = view.CurrentLoggedInUserID;
			return this.Run(() =>
			{
				var obj = this.CheckedOutObject(objVer, user);
				if (!string.IsNullOrEmpty(comment))
				{
					this.Touch(obj.Type, obj.ID);
					obj.Latest.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefVersionComment, MFDataType.MFDatatypeMultiLineText, comment);
				}
				this.CheckInChanges(view, obj.Type, obj.ID);
				obj = this.Object(objVer.Type, objVer.ID);
				return this.BuildObjectVersion(obj, obj.Latest, user);
			});
		}

		/// <summary>Checks in the checked-out version, raising the check-in events around the change.</summary>
		private void CheckInChanges(Vault view, int type, int id)
		{
			int user = view.CurrentLoggedInUserID;
			var obj = this.Object(type, id);
			this.Raise(MFEventHandlerType.MFEventHandlerBeforeCheckIn, view, obj);
			this.Raise(MFEventHandlerType.MFEventHandlerBeforeCheckInChanges, view, this.Object(type, id));
			this.Raise(MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize, view, this.Object(type, id));
			obj = this.Object(type, id);
			if (!obj.CheckedOut)
				return;
			this.Touch(type, id);
			obj = this.Object(type, id);
			var previous = obj.LatestCheckedIn;
			var version = obj.Latest;
			version.CheckedOut = false;
			version.CheckedOutTo = 0;
			if (previous == null)
				this.NumberAutomatically(version);
			this.LogObject(user, 6, "Checkin", 4, "ObjectOperation", obj, version);
			int oldState = previous?.GetLookup((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState) ?? -1;
			int newState = version.GetLookup((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState);
			if (oldState != newState)
				this.LogObject(user, 20, "StateChanged", 2, "ObjectChange", obj, version);
			this.Raise(MFEventHandlerType.MFEventHandlerAfterCheckIn, view, obj);
			this.Raise(MFEventHandlerType.MFEventHandlerAfterCheckInChanges, view, this.Object(type, id));
			this.Raise(MFEventHandlerType.MFEventHandlerAfterCheckInChangesFinalize, view, this.Object(type, id));
		}

		public ObjectVersion UndoCheckout(Vault view, ObjVer objVer, bool force)
		{
			int user = view.CurrentLoggedInUserID;
			return this.Run(() =>
			{
				var obj = this.CheckedOutObject(objVer, force ? -102 : user);
				// Undoing the check-out of an object never checked in cancels its creation.
				if (obj.LatestCheckedIn == null)
				{
					this.Raise(MFEventHandlerType.MFEventHandlerBeforeCancelCreateNewObject, view, obj);
					obj = this.Object(objVer.Type, objVer.ID);
				}
				this.Raise(MFEventHandlerType.MFEventHandlerBeforeUndoCheckout, view, obj);
				this.Raise(MFEventHandlerType.MFEventHandlerBeforeUndoCheckoutFinalize, view, this.Object(objVer.Type, objVer.ID));
				this.Touch(objVer.Type, objVer.ID);
				obj = this.Object(objVer.Type, objVer.ID);
				this.LogObject(user, 7, "UndoCheckout", 4, "ObjectOperation", obj, obj.Latest);
				obj.Versions.RemoveAt(obj.Versions.Count - 1);
				if (obj.Versions.Count == 0)
				{
					this.Objects.Remove(Key(objVer.Type, objVer.ID));
					return null;
				}
				this.Raise(MFEventHandlerType.MFEventHandlerAfterUndoCheckout, view, obj);
				this.Raise(MFEventHandlerType.MFEventHandlerAfterUndoCheckoutFinalize, view, this.Object(objVer.Type, objVer.ID));
				obj = this.Object(objVer.Type, objVer.ID);
				return this.BuildObjectVersion(obj, obj.Latest, user);
			});
		}

		/// <summary>Changes properties: on a checked-out object in place; on a checked-in object as a new
		/// version (checked out, changed and checked in again).</summary>
		public ObjectVersionAndProperties ChangeProperties(Vault view, ObjVer objVer, Action<SVersion> change)
		{
			int user = view.CurrentLoggedInUserID;
			return this.Run(() =>
			{
				var obj = this.Object(objVer.Type, objVer.ID);
				bool implicitCheckOut = !obj.CheckedOut;
				if (implicitCheckOut)
				{
					this.CheckOut(view, obj.ObjID);
					obj = this.Object(objVer.Type, objVer.ID);
				}
				else
					this.CheckedOutObject(objVer, user);
				int previousState = obj.Latest.GetLookup((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState);
				this.Touch(objVer.Type, objVer.ID);
				obj = this.Object(objVer.Type, objVer.ID);
				var version = obj.Latest;
				string stampBefore = version.Get((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy)?.TypedValue.GetValueAsUnlocalizedText();
				int transitionBefore = version.GetLookup((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStateTransition);
				change(version);
				// The previous version's transition, saved back with its properties, is not taken again.
				int transitionAfter = version.GetLookup((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStateTransition);
				if (transitionBefore < 0 && transitionAfter >= 0 && obj.Versions.Count > 1 && obj.Versions[obj.Versions.Count - 2].GetLookup((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStateTransition) == transitionAfter)
					version.Properties.RemoveAll(p => p.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStateTransition);
				if (version.Get((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy)?.TypedValue.GetValueAsUnlocalizedText() == stampBefore)
					this.Stamp(version, user, false);
				// A transition is taken by the save that sets it; a later save of the same version keeps it without taking it again.
				this.ApplyWorkflowRules(obj, version, previousState, transitionAfter != transitionBefore);
				// The handlers see the new values in the checked-out version; an exception undoes them.
				this.Raise(MFEventHandlerType.MFEventHandlerBeforeSetProperties, view, obj);
				obj = this.Object(objVer.Type, objVer.ID);
				this.Raise(MFEventHandlerType.MFEventHandlerAfterSetProperties, view, obj);
				if (implicitCheckOut)
					this.CheckInChanges(view, objVer.Type, objVer.ID);
				obj = this.Object(objVer.Type, objVer.ID);
				return this.BuildOVAP(view, obj, obj.Latest);
			});
		}

		public ObjectVersionAndProperties SetProperties(Vault view, ObjVer objVer, PropertyValues values) =>
			this.ChangeProperties(view, objVer, v => this.CopyPropertiesIn(v, values));

		public ObjectVersionAndProperties SetAllProperties(Vault view, ObjVer objVer, PropertyValues values) =>
			this.ChangeProperties(view, objVer, v =>
			{
				var keep = new[] { 20, 21, 23, 25, 81 };
				v.Properties.RemoveAll(p => !keep.Contains(p.PropertyDef));
				this.CopyPropertiesIn(v, values);
			});

		public ObjectVersionAndProperties RemoveProperty(Vault view, ObjVer objVer, int propertyDef) =>
			this.ChangeProperties(view, objVer, v => v.Properties.RemoveAll(p => p.PropertyDef == propertyDef));

		public ObjectVersionAndProperties SetStateTransition(Vault view, ObjVer objVer, int workflow, int transition, string comment)
		{
			return this.ChangeProperties(view, objVer, v =>
			{
				v.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow, MFDataType.MFDatatypeLookup, workflow);
				v.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStateTransition, MFDataType.MFDatatypeLookup, transition);
				if (!string.IsNullOrEmpty(comment))
					v.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefVersionComment, MFDataType.MFDatatypeMultiLineText, comment);
			});
		}

		public ObjectVersionAndProperties SetState(Vault view, ObjVer objVer, int workflow, int state, string comment)
		{
			return this.ChangeProperties(view, objVer, v =>
			{
				v.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow, MFDataType.MFDatatypeLookup, workflow);
				v.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState, MFDataType.MFDatatypeLookup, state);
				v.Properties.RemoveAll(p => p.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStateTransition);
				if (!string.IsNullOrEmpty(comment))
					v.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefVersionComment, MFDataType.MFDatatypeMultiLineText, comment);
			});
		}

		public ObjectVersion Delete(Vault view, ObjID objID)
		{
			int user = view.CurrentLoggedInUserID;
			return this.Run(() =>
			{
				var obj = this.Object(objID.Type, objID.ID);
				if (obj.CheckedOut)
					throw new VaultException($"The object {objID} is checked out.", CheckedOutCode);
				if (obj.Deleted)
					return this.BuildObjectVersion(obj, obj.Latest, user);
				this.Raise(MFEventHandlerType.MFEventHandlerBeforeDeleteObject, view, obj);
				this.Touch(objID.Type, objID.ID);
				obj = this.Object(objID.Type, objID.ID);
				// The After event describes the object that was deleted: its version as it read before the deletion.
				var deleted = this.BuildObjectVersion(obj, obj.Latest, user);
				var deletedProperties = this.BuildProperties(obj.Latest);
				obj.Deleted = true;
				obj.Latest.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefDeleted, MFDataType.MFDatatypeTimestamp, DateTime.UtcNow);
				this.LogObject(user, 8, "ObjectDeleted", 4, "ObjectOperation", obj, obj.Latest);
				this.Raise(MFEventHandlerType.MFEventHandlerAfterDeleteObject, view, obj, null, e => { e.ObjectVersion = deleted; e.PropertyValues = deletedProperties; });
				obj = this.Object(objID.Type, objID.ID);
				return this.BuildObjectVersion(obj, obj.Latest, user);
			});
		}

		public ObjectVersion Undelete(Vault view, ObjID objID)
		{
			int user = view.CurrentLoggedInUserID;
			return this.Run(() =>
			{
				var obj = this.Object(objID.Type, objID.ID);
				if (!obj.Deleted)
					return this.BuildObjectVersion(obj, obj.Latest, user);
				this.Raise(MFEventHandlerType.MFEventHandlerBeforeUndeleteObject, view, obj);
				this.Raise(MFEventHandlerType.MFEventHandlerBeforeUndeleteObjectFinalize, view, this.Object(objID.Type, objID.ID));
				this.Touch(objID.Type, objID.ID);
				obj = this.Object(objID.Type, objID.ID);
				obj.Deleted = false;
				obj.Latest.Properties.RemoveAll(p => p.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefDeleted);
				this.LogObject(user, 22, "ObjectUndeleted", 4, "ObjectOperation", obj, obj.Latest);
				this.Raise(MFEventHandlerType.MFEventHandlerAfterUndeleteObject, view, obj);
				this.Raise(MFEventHandlerType.MFEventHandlerAfterUndeleteObjectFinalize, view, this.Object(objID.Type, objID.ID));
				obj = this.Object(objID.Type, objID.ID);
				return this.BuildObjectVersion(obj, obj.Latest, user);
			});
		}

		public void Destroy(Vault view, ObjID objID, bool destroyAllVersions, int objectVersion)
		{
			int user = view.CurrentLoggedInUserID;
			this.Run(() =>
			{
				var obj = this.Object(objID.Type, objID.ID);
				if (destroyAllVersions)
				{
					this.Raise(MFEventHandlerType.MFEventHandlerBeforeDestroyObject, view, obj);
					this.Raise(MFEventHandlerType.MFEventHandlerBeforeDestroyObjectFinalize, view, this.Object(objID.Type, objID.ID));
					obj = this.Object(objID.Type, objID.ID);
					var args = new VaultEventArgs();
					var last = obj.Latest;
					this.Touch(objID.Type, objID.ID);
					this.Objects.Remove(Key(objID.Type, objID.ID));
					this.LogObject(user, 10, "ObjectDestroyed", 4, "ObjectOperation", obj, last);
					this.Raise(MFEventHandlerType.MFEventHandlerAfterDestroyObject, view, obj, last);
					this.Raise(MFEventHandlerType.MFEventHandlerAfterDestroyObjectFinalize, view, obj, last);
				}
				else
				{
					var version = obj.Versions.FirstOrDefault(v => v.Version == objectVersion) ?? throw NotFound($"object version {objID}-{objectVersion}");
					if (version == obj.Latest)
						throw Invalid("The latest version of an object cannot be destroyed on its own.");
					this.Raise(MFEventHandlerType.MFEventHandlerBeforeDestroyObjectVersion, view, obj, version);
					this.Touch(objID.Type, objID.ID);
					obj = this.Object(objID.Type, objID.ID);
					obj.Versions.RemoveAll(v => v.Version == objectVersion);
					this.LogObject(user, 9, "ObjectVersionDestroyed", 4, "ObjectOperation", obj, version);
					this.Raise(MFEventHandlerType.MFEventHandlerAfterDestroyObjectVersion, view, obj, version);
				}
			});
		}

		public ObjectVersionAndProperties ChangePermissions(Vault view, ObjVer objVer, AccessControlList acl, int namedAcl)
		{
			int user = view.CurrentLoggedInUserID;
			return this.Run(() =>
			{
				var obj = this.Object(objVer.Type, objVer.ID);
				this.Raise(MFEventHandlerType.MFEventHandlerBeforeSetObjectPermissions, view, obj);
				this.Touch(objVer.Type, objVer.ID);
				obj = this.Object(objVer.Type, objVer.ID);
				if (namedAcl >= 0)
				{
					var nacl = this.NamedACLs.TryGetValue(namedAcl, out var n) ? n : throw NotFound($"named access control list {namedAcl}");
					acl = nacl.Acl.Clone();
					acl.CustomComponent.NamedACLLink = namedAcl;
				}
				foreach (var v in obj.Versions.Where(v => v == obj.Latest))
				{
					v.Acl = acl.Clone();
					v.NamedAcl = namedAcl;
				}
				this.Raise(MFEventHandlerType.MFEventHandlerAfterSetObjectPermissions, view, obj);
				obj = this.Object(objVer.Type, objVer.ID);
				return this.BuildOVAP(view, obj, obj.Latest);
			});
		}

		#endregion

		#region Files

		public SFile FindFile(int fileID, int fileVersion, out SObject owner)
		{
			foreach (var obj in this.Objects.Values)
				foreach (var v in obj.Versions)
					foreach (var f in v.Files)
						if (f.ID == fileID && (fileVersion < 0 || f.Version == fileVersion))
						{
							owner = obj;
							return f;
						}
			owner = null;
			return null;
		}

		public byte[] FileContent(int fileID, int fileVersion)
		{
			if (fileVersion < 0)
			{
				var f = this.FindFile(fileID, -1, out var owner);
				if (owner != null)
					fileVersion = owner.Latest.Files.FirstOrDefault(x => x.ID == fileID)?.Version ?? f.Version;
			}
			return this.FileContents.TryGetValue(FileKey(fileID, fileVersion), out var bytes) ? bytes : throw NotFound($"file {fileID}-{fileVersion}");
		}

		/// <summary>Changes the files of a checked-out object.</summary>
		public ObjectVersion ChangeFiles(Vault view, ObjVer objVer, Func<SVersion, object> change, bool raiseUpload = false)
		{
			int user = view.CurrentLoggedInUserID;
			return this.Run(() =>
			{
				var obj = this.CheckedOutObject(objVer, user);
				if (raiseUpload)
					this.Raise(MFEventHandlerType.MFEventHandlerBeforeFileUpload, view, obj);
				this.Touch(objVer.Type, objVer.ID);
				obj = this.Object(objVer.Type, objVer.ID);
				change(obj.Latest);
				obj.Latest.ModifiedUtc = DateTime.UtcNow;
				if (raiseUpload)
					this.Raise(MFEventHandlerType.MFEventHandlerAfterFileUpload, view, obj);
				obj = this.Object(objVer.Type, objVer.ID);
				return this.BuildObjectVersion(obj, obj.Latest, user);
			});
		}

		/// <summary>Replaces the content of a file of a checked-out object: the file gets a new version.</summary>
		public void UploadFile(Vault view, int fileID, int fileVersion, byte[] content)
		{
			this.Run(() =>
			{
				this.FindFile(fileID, fileVersion, out var owner);
				if (owner == null || !owner.CheckedOut || !owner.Latest.Files.Any(f => f.ID == fileID))
					throw NotFound($"file {fileID}-{fileVersion} of a checked-out object");
				this.ChangeFiles(view, new ObjVer(owner.Type, owner.ID, owner.Latest.Version), v =>
				{
					var file = v.Files.First(f => f.ID == fileID);
					var previous = owner.LatestCheckedIn?.Files.FirstOrDefault(f => f.ID == fileID);
					if (previous == null || previous.Version != file.Version)
						this.FileContents.Remove(FileKey(file.ID, file.Version));
					int newVersion = Math.Max(file.Version, this.FileContents.Keys.Where(k => k.StartsWith(fileID + "-")).Select(k => int.Parse(k.Substring(k.IndexOf('-') + 1))).DefaultIfEmpty(0).Max()) + 1;
					file.Version = previous != null && previous.Version == file.Version ? newVersion : file.Version;
					file.ModifiedUtc = DateTime.UtcNow;
					this.FileContents[FileKey(file.ID, file.Version)] = content;
					return null;
				}, true);
			});
		}

		#endregion
	}
}
