// Stand-in for the document server's API (CyviRelAPI): loading a vault (structure, users, named
// values, applications and optional objects) from the stand-in's own JSON format, and the built-in
// structure every vault has. The format is described in the README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CyviRelAPI
{
	internal partial class Server
	{
		/// <summary>Loads the vault; returns the ID of the user that the first view acts for.</summary>
		public int LoadJson(string json)
		{
			var root = JObject.Parse(json);
			this.VaultName = (string)root["name"] ?? this.VaultName;
			this.VaultGuid = (string)root["guid"] ?? this.VaultGuid;
			this.ServerVersion = (string)root["serverVersion"] ?? this.ServerVersion;
			this.AddBuiltIns();
			this.LoadStructure(root);
			foreach (JObject u in Array(root, "users"))
				this.LoadUser(u);
			foreach (JObject l in Array(root, "loginAccounts"))
			{
				var la = LoginOf(l);
				this.LoginAccounts[la.AccountName] = la;
			}
			foreach (JObject nv in Array(root, "namedValues"))
			{
				var type = ParseEnum<MFNamedValueType>(nv["type"]);
				string key = (int)type + "|" + (string)nv["namespace"];
				if (!this.NamedValueStore.TryGetValue(key, out var values))
					this.NamedValueStore[key] = values = new Dictionary<string, object>(StringComparer.Ordinal);
				foreach (var p in ((JObject)nv["values"] ?? new JObject()).Properties())
					values[p.Name] = p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString(Newtonsoft.Json.Formatting.None);
			}
			foreach (JObject a in Array(root, "applications"))
			{
				var app = new SApplication
				{
					ID = "{" + ((string)a["id"] ?? Guid.NewGuid().ToString()).Trim('{', '}').ToUpperInvariant() + "}",
					Name = (string)a["name"] ?? "",
					Version = (string)a["version"] ?? "",
					MasterApplication = (string)a["masterApplication"] ?? "",
					Enabled = (bool?)a["enabled"] ?? true
				};
				this.Applications[app.ID] = app;
			}
			foreach (JObject o in Array(root, "objects"))
				this.LoadObject(o);
			return (int?)root["currentUserId"] ?? -102;
		}

		internal static IEnumerable<JToken> Array(JObject o, string name) => (o[name] as JArray) ?? new JArray();

		private static List<string> Aliases(JObject o)
		{
			var a = o["aliases"] ?? o["alias"];
			if (a == null)
				return new List<string>();
			if (a.Type == JTokenType.String)
				return ((string)a).Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
			return a.Select(x => (string)x).ToList();
		}

		private static T Item<T>(JObject o, T item) where T : SItem
		{
			item.ID = (int?)o["id"] ?? item.ID;
			item.Name = (string)o["name"] ?? item.Name;
			if (o["guid"] != null)
				item.Guid = "{" + ((string)o["guid"]).Trim('{', '}').ToUpperInvariant() + "}";
			item.Aliases = Aliases(o);
			return item;
		}

		internal static T ParseEnum<T>(JToken token) where T : struct
		{
			if (token == null)
				return default(T);
			if (token.Type == JTokenType.Integer)
				return (T)Enum.ToObject(typeof(T), (int)token);
			string s = (string)token;
			var names = Enum.GetNames(typeof(T));
			string match = names.FirstOrDefault(n => string.Equals(n, s, StringComparison.OrdinalIgnoreCase))
				?? names.Where(n => n.EndsWith(s, StringComparison.OrdinalIgnoreCase)).OrderBy(n => n.Length).FirstOrDefault();
			if (match != null)
				return (T)Enum.Parse(typeof(T), match);
			throw new FormatException($"Unknown {typeof(T).Name} value '{s}'.");
		}

		/// <summary>Reads object types, value lists, property definitions, classes, class groups, workflows,
		/// user groups, named access control lists and views.</summary>
		public void LoadStructure(JObject root)
		{
			foreach (JObject t in Array(root, "objectTypes"))
			{
				var item = Item(t, new SObjType { Real = true });
				item.NamePlural = (string)t["namePlural"] ?? item.Name;
				item.Real = (bool?)t["realObjectType"] ?? true;
				item.CanHaveFiles = (bool?)t["canHaveFiles"] ?? false;
				item.External = (bool?)t["external"] ?? false;
				item.OwnerType = (int?)t["ownerType"] ?? -1;
				item.DefaultPropertyDef = (int?)t["defaultPropertyDef"] ?? 0;
				this.ObjTypes[item.ID] = item;
			}
			foreach (JObject vl in Array(root, "valueLists"))
			{
				var item = Item(vl, new SObjType { Real = false });
				item.NamePlural = (string)vl["namePlural"] ?? item.Name;
				item.OwnerType = (int?)vl["ownerType"] ?? -1;
				this.ObjTypes[item.ID] = item;
				var items = new List<SVLItem>();
				foreach (JObject i in Array(vl, "items"))
				{
					var vli = Item(i, new SVLItem { ValueList = item.ID });
					vli.Owner = (int?)i["owner"] ?? -1;
					vli.Deleted = (bool?)i["deleted"] ?? false;
					items.Add(vli);
				}
				this.ValueListItems[item.ID] = items;
			}
			foreach (JObject p in Array(root, "propertyDefs"))
			{
				var item = Item(p, new SPropDef());
				item.DataType = ParseEnum<MFDataType>(p["dataType"]);
				item.ValueList = (int?)p["valueList"] ?? -1;
				item.ObjectType = (int?)p["objectType"] ?? 0;
				item.Searchable = (bool?)p["searchable"] ?? true;
				if (p["automaticValueType"] != null)
					item.Automatic = ParseEnum<MFAutomaticValueType>(p["automaticValueType"]);
				if ((bool?)p["automaticNumbering"] == true)
					item.Automatic = MFAutomaticValueType.MFAutomaticValueTypeAutoNumberSimple;
				this.PropertyDefs[item.ID] = item;
			}
			foreach (JObject c in Array(root, "classes"))
			{
				var item = Item(c, new SClass());
				item.ObjectType = (int?)c["objectType"] ?? 0;
				item.NamePropertyDef = (int?)c["namePropertyDef"] ?? 0;
				item.Workflow = (int?)c["workflow"] ?? -1;
				item.ForceWorkflow = (bool?)c["forceWorkflow"] ?? false;
				foreach (var p in Array(c, "properties"))
				{
					if (p.Type == JTokenType.Object)
						item.Properties.Add(new AssociatedPropertyDef { PropertyDef = (int)p["id"], Required = (bool?)p["required"] ?? false });
					else
						item.Properties.Add(new AssociatedPropertyDef { PropertyDef = (int)p });
				}
				this.Classes[item.ID] = item;
			}
			foreach (JObject g in Array(root, "classGroups"))
			{
				var item = Item(g, new SClassGroup());
				item.ObjectType = (int?)g["objectType"] ?? 0;
				item.Members = Array(g, "members").Select(x => (int)x).ToList();
				this.ClassGroups[item.ID] = item;
			}
			foreach (JObject w in Array(root, "workflows"))
			{
				var item = Item(w, new SWorkflow());
				item.ObjectClass = (int?)w["objectClass"] ?? -3;
				foreach (JObject s in Array(w, "states"))
				{
					var st = Item(s, new SState { Workflow = item.ID });
					st.Description = (string)s["description"] ?? "";
					if (s["preconditions"] != null)
						st.Preconditions.AppendFromExportedSearchString(s["preconditions"].ToString(Newtonsoft.Json.Formatting.None));
					if (s["postconditions"] != null)
						st.Postconditions.AppendFromExportedSearchString(s["postconditions"].ToString(Newtonsoft.Json.Formatting.None));
					foreach (var p in ((JObject)s["setProperties"] ?? new JObject()).Properties())
						st.SetProperties.Add(new PropertyValue { PropertyDef = int.Parse(p.Name), TypedValue = this.ValueOf(int.Parse(p.Name), p.Value) });
					item.States.Add(st);
				}
				foreach (JObject t in Array(w, "transitions"))
				{
					var tr = Item(t, new STransition { Workflow = item.ID });
					tr.Description = (string)t["description"] ?? "";
					tr.From = (int?)t["from"] ?? 0;
					tr.To = (int?)t["to"] ?? 0;
					tr.SignatureRequired = (bool?)t["signatureRequired"] ?? false;
					tr.Meaning = (string)t["meaning"] ?? "";
					tr.Reason = (string)t["reason"] ?? "";
					item.Transitions.Add(tr);
				}
				this.Workflows[item.ID] = item;
			}
			foreach (JObject g in Array(root, "userGroups"))
			{
				var item = Item(g, new SGroup());
				item.Members = Array(g, "members").Select(x => (int)x).Concat(Array(g, "memberGroups").Select(x => -(int)x)).ToList();
				this.Groups[item.ID] = item;
			}
			foreach (JObject n in Array(root, "namedACLs"))
			{
				var item = Item(n, new SNamedACL());
				foreach (JObject e in Array(n, "entries"))
				{
					var key = new AccessControlEntryKeyClass();
					if (e["group"] != null)
						key.SetUserOrGroupID((int)e["group"], true);
					else
						key.SetUserOrGroupID((int?)e["user"] ?? 0, false);
					var data = new AccessControlEntryDataClass
					{
						ReadPermission = Permission(e["read"]),
						EditPermission = Permission(e["edit"]),
						DeletePermission = Permission(e["delete"]),
						ChangePermissionsPermission = Permission(e["changePermissions"]),
						AttachObjectsPermission = Permission(e["attachObjects"])
					};
					item.Acl.CustomComponent.AccessControlEntries.Add(key, data);
				}
				this.NamedACLs[item.ID] = item;
			}
			foreach (JObject v in Array(root, "views"))
			{
				var item = Item(v, new SView());
				item.Parent = (int?)v["parent"] ?? -1;
				item.Common = (bool?)v["common"] ?? true;
				this.Views[item.ID] = item;
			}
		}

		private static MFPermission Permission(JToken t)
		{
			switch (((string)t ?? "").ToLowerInvariant())
			{
				case "allow":
				case "true":
					return MFPermission.MFPermissionAllow;
				case "deny":
				case "false":
					return MFPermission.MFPermissionDeny;
				default:
					return MFPermission.MFPermissionNotSet;
			}
		}

		private static LoginAccount LoginOf(JObject u)
		{
			string user = (string)u["userName"] ?? (string)u["login"] ?? (string)u["accountName"] ?? "";
			string domain = (string)u["domain"] ?? (string)u["domainName"] ?? "";
			var la = new LoginAccountClass
			{
				UserName = user,
				DomainName = domain,
				AccountName = (string)u["accountName"] ?? (string)u["login"] ?? (domain.Length > 0 ? domain + "\\" + user : user),
				FullName = (string)u["fullName"] ?? "",
				EmailAddress = (string)u["email"] ?? "",
				Enabled = (bool?)u["loginEnabled"] ?? (bool?)u["enabled"] ?? true,
				ServerRoles = ((bool?)u["systemAdministrator"] ?? false) ? MFLoginServerRole.MFLoginServerRoleSystemAdministrator : MFLoginServerRole.MFLoginServerRoleLogIn
			};
			return la;
		}

		private void LoadUser(JObject u)
		{
			var la = LoginOf(u);
			var user = new SUser
			{
				ID = (int)u["id"],
				LoginName = la.AccountName,
				Name = la.AccountName,
				Internal = (bool?)u["internal"] ?? true,
				Enabled = (bool?)u["enabled"] ?? true,
				SubstituteFor = Array(u, "substituteFor").Select(x => (int)x).ToList()
			};
			if (u["guid"] != null)
				user.Guid = (string)u["guid"];
			user.Roles = MFUserAccountVaultRole.MFUserAccountVaultRoleDefaultRoles;
			if ((bool?)u["fullControl"] ?? false)
				user.Roles |= MFUserAccountVaultRole.MFUserAccountVaultRoleFullControl;
			if ((bool?)u["manageUserAccounts"] ?? false)
				user.Roles |= MFUserAccountVaultRole.MFUserAccountVaultRoleManageUserAccounts;
			if (u["canLogIn"] != null && !(bool)u["canLogIn"])
				user.Roles &= ~MFUserAccountVaultRole.MFUserAccountVaultRoleLogIn;
			this.Users[user.ID] = user;
			this.LoginAccounts[la.AccountName] = la;
		}

		/// <summary>A typed value of the property's data type from a JSON value.</summary>
		internal TypedValue ValueOf(int propertyDef, JToken value)
		{
			var dataType = this.PropertyDefs.TryGetValue(propertyDef, out var pd) ? pd.DataType : MFDataType.MFDatatypeText;
			if (value == null || value.Type == JTokenType.Null)
				return new TypedValue(dataType, null);
			switch (dataType)
			{
				case MFDataType.MFDatatypeMultiSelectLookup:
					if (value.Type == JTokenType.Array)
						return new TypedValue(dataType, value.Select(x => (int)x).ToArray());
					return new TypedValue(dataType, new[] { (int)value });
				case MFDataType.MFDatatypeDate:
				case MFDataType.MFDatatypeTimestamp:
				case MFDataType.MFDatatypeTime:
					var d = value.Type == JTokenType.Date ? (DateTime)value : DateTime.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
					return new TypedValue(dataType, d);
				default:
					return new TypedValue(dataType, ((JValue)value).Value);
			}
		}

		private void LoadObject(JObject o)
		{
			int type = (int?)o["type"] ?? 0;
			int id = (int?)o["id"] ?? this.Objects.Values.Where(x => x.Type == type).Select(x => x.ID).DefaultIfEmpty(0).Max() + 1;
			var obj = new SObject { Type = type, ID = id, Deleted = (bool?)o["deleted"] ?? false };
			if (o["guid"] != null)
				obj.Guid = "{" + ((string)o["guid"]).Trim('{', '}').ToUpperInvariant() + "}";
			int creator = (int?)o["createdBy"] ?? -102;
			var version = new SVersion { Version = (int?)o["version"] ?? 1 };
			if (o["class"] != null)
				version.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFDataType.MFDatatypeLookup, (int)o["class"]);
			if (o["title"] != null)
				version.Set(0, MFDataType.MFDatatypeText, (string)o["title"]);
			foreach (var p in ((JObject)o["properties"] ?? new JObject()).Properties())
			{
				int pdID = int.TryParse(p.Name, out int n) ? n : this.PropertyDefs.Values.FirstOrDefault(x => x.HasAlias(p.Name))?.ID ?? throw NotFound($"property definition {p.Name}");
				version.Set(new PropertyValue { PropertyDef = pdID, TypedValue = this.ValueOf(pdID, p.Value) });
			}
			foreach (JObject f in Array(o, "files"))
			{
				byte[] content = f["base64"] != null ? Convert.FromBase64String((string)f["base64"]) : Encoding.UTF8.GetBytes((string)f["content"] ?? "");
				version.Files.Add(this.StoreNewFile((string)f["title"] ?? "file", (string)f["extension"] ?? "", content));
			}
			if (this.ObjTypes.TryGetValue(type, out var t) && t.CanHaveFiles && version.Get((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFileObject) == null)
				version.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFileObject, MFDataType.MFDatatypeBoolean, version.Files.Count == 1);
			if (version.Get((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreatedBy) == null)
				version.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreatedBy, MFDataType.MFDatatypeLookup, creator);
			if (version.Get((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy) == null)
				version.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy, MFDataType.MFDatatypeLookup, creator);
			if (version.Get((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreated) == null)
				version.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreated, MFDataType.MFDatatypeTimestamp, version.CreatedUtc);
			if (version.Get((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified) == null)
				version.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified, MFDataType.MFDatatypeTimestamp, version.ModifiedUtc);
			if (version.Get((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefDateModified) == null)
				version.Set((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefDateModified, MFDataType.MFDatatypeTimestamp, version.ModifiedUtc);
			this.ApplyWorkflowRules(obj, version, null);
			if (o["checkedOutTo"] != null)
			{
				version.CheckedOut = true;
				version.CheckedOutTo = (int)o["checkedOutTo"];
			}
			if (o["acl"] is JObject acl && acl["namedACL"] != null)
			{
				version.NamedAcl = (int)acl["namedACL"];
				version.Acl = this.NamedACLs.TryGetValue(version.NamedAcl, out var n) ? n.Acl.Clone() : new AccessControlList();
				version.Acl.CustomComponent.NamedACLLink = version.NamedAcl;
			}
			obj.Versions.Add(version);
			this.Objects[Key(type, id)] = obj;
		}

		private void BuiltInType(int id, string name, string plural, bool real, bool files)
		{
			this.ObjTypes[id] = new SObjType { ID = id, Name = name, NamePlural = plural, Real = real, CanHaveFiles = files, BuiltIn = true, Guid = "{00000000-0000-0000-0000-0000000000" + id.ToString("X2") + "}" };
		}

		private void BuiltInProperty(int id, string name, MFDataType dataType, int valueList = -1)
		{
			this.PropertyDefs[id] = new SPropDef { ID = id, Name = name, DataType = dataType, ValueList = valueList, Predefined = true, Guid = "{00000000-0000-0000-0001-0000000000" + id.ToString("X2") + "}" };
		}

		/// <summary>The structure that every vault has.</summary>
		private void AddBuiltIns()
		{
			this.BuiltInType(0, "Document", "Documents", true, true);
			this.BuiltInType(9, "Document collection", "Document collections", true, false);
			this.BuiltInType(10, "Assignment", "Assignments", true, false);
			this.BuiltInType(1, "Class", "Classes", false, false);
			this.BuiltInType(2, "Class group", "Class groups", false, false);
			this.BuiltInType(6, "User", "Users", false, false);
			this.BuiltInType(7, "Workflow", "Workflows", false, false);
			this.BuiltInType(8, "Workflow state", "Workflow states", false, false);
			this.BuiltInType(13, "Login account", "Login accounts", false, false);
			this.BuiltInType(16, "User group", "User groups", false, false);
			this.BuiltInType(17, "State transition", "State transitions", false, false);
			this.BuiltInProperty(0, "Name or title", MFDataType.MFDatatypeText);
			this.BuiltInProperty(20, "Created", MFDataType.MFDatatypeTimestamp);
			this.BuiltInProperty(21, "Last modified", MFDataType.MFDatatypeTimestamp);
			this.BuiltInProperty(22, "Is template", MFDataType.MFDatatypeBoolean);
			this.BuiltInProperty(23, "Last modified by", MFDataType.MFDatatypeLookup, 6);
			this.BuiltInProperty(25, "Created by", MFDataType.MFDatatypeLookup, 6);
			this.BuiltInProperty(27, "Deleted", MFDataType.MFDatatypeTimestamp);
			this.BuiltInProperty(33, "Version comment", MFDataType.MFDatatypeMultiLineText);
			this.BuiltInProperty(38, "Workflow", MFDataType.MFDatatypeLookup, 7);
			this.BuiltInProperty(39, "State", MFDataType.MFDatatypeLookup, 8);
			this.BuiltInProperty(44, "Assigned to", MFDataType.MFDatatypeMultiSelectLookup, 6);
			this.BuiltInProperty(46, "Collection members (documents)", MFDataType.MFDatatypeMultiSelectLookup, 0);
			this.BuiltInProperty(81, "Single file", MFDataType.MFDatatypeBoolean);
			this.BuiltInProperty(89, "Date modified", MFDataType.MFDatatypeTimestamp);
			this.BuiltInProperty(99, "State transition", MFDataType.MFDatatypeLookup, 17);
			this.BuiltInProperty(100, "Class", MFDataType.MFDatatypeLookup, 1);
			this.BuiltInProperty(101, "Released versions", MFDataType.MFDatatypeMultiSelectLookup, 0);
			this.Classes[0] = new SClass { ID = 0, Name = "Unclassified Document", ObjectType = 0, Guid = "{00000000-0000-0000-0002-000000000000}" };
			this.Groups[1] = new SGroup { ID = 1, Name = "All internal and external users", Predefined = true, Guid = "{00000000-0000-0000-0003-000000000001}" };
		}
	}
}
