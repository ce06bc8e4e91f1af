// Stand-in for the application framework (CyviRel.VAF): finds a structure element of a vault by alias, GUID or ID
// (used by MFIdentifier and the metadata structure validator).
using System;
using System.Globalization;
using CyviRelAPI;

namespace CyviRel.VAF.Configuration
{
	/// <summary>
	/// Looks up structure elements through the vault's operations.
	/// </summary>
	internal static class StructureResolver
	{
		/// <summary>
		/// Returns the ID of the element of the given kind that the identifier names, or -1.
		/// </summary>
		public static int Find(Vault vault, Type type, MFIdentifier identifier, out ObjID objID)
		{
			objID = null;
			string text = identifier.Original?.Trim();
			if (string.IsNullOrEmpty(text))
				return -1;
			bool isId = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id);
			bool isGuid = Guid.TryParse(text, out Guid guid);
			string guidText = isGuid ? guid.ToString("B").ToUpperInvariant() : null;
			string kind = Kind(type);

			switch (kind)
			{
				case "PropertyDef":
					if (isId) return Exists(() => vault.PropertyDefOperations.GetPropertyDef(id)) ? id : -1;
					return isGuid ? vault.PropertyDefOperations.GetPropertyDefIDByGUID(guidText) : vault.PropertyDefOperations.GetPropertyDefIDByAlias(text);
				case "ObjectClass":
					if (isId) return Exists(() => vault.ClassOperations.GetObjectClass(id)) ? id : -1;
					return isGuid ? vault.ClassOperations.GetObjectClassIDByGUID(guidText) : vault.ClassOperations.GetObjectClassIDByAlias(text);
				case "ObjType":
				case "ValueList":
					// Object types and value lists share one ID space; either look-up may know the element.
					if (isId)
						return Exists(() => vault.ObjectTypeOperations.GetObjectType(id)) || Exists(() => vault.ValueListOperations.GetValueList(id)) ? id : -1;
					int typeId = isGuid ? vault.ObjectTypeOperations.GetObjectTypeIDByGUID(guidText) : vault.ObjectTypeOperations.GetObjectTypeIDByAlias(text);
					if (typeId >= 0)
						return typeId;
					return isGuid ? vault.ValueListOperations.GetValueListIDByGUID(guidText) : vault.ValueListOperations.GetValueListIDByAlias(text);
				case "Workflow":
					if (isId) return Exists(() => vault.WorkflowOperations.GetWorkflowAdmin(id)) ? id : -1;
					return isGuid ? vault.WorkflowOperations.GetWorkflowIDByGUID(guidText) : vault.WorkflowOperations.GetWorkflowIDByAlias(text);
				case "State":
					if (isId) return id;
					return isGuid ? vault.WorkflowOperations.GetWorkflowStateIDByGUID(guidText) : vault.WorkflowOperations.GetWorkflowStateIDByAlias(text);
				case "StateTransition":
					if (isId) return id;
					return isGuid ? vault.WorkflowOperations.GetWorkflowStateTransitionIDByGUID(guidText) : vault.WorkflowOperations.GetWorkflowStateTransitionIDByAlias(text);
				case "UserGroup":
					if (isId) return Exists(() => vault.UserGroupOperations.GetUserGroup(id)) ? id : -1;
					return isGuid ? vault.UserGroupOperations.GetUserGroupIDByGUID(guidText) : vault.UserGroupOperations.GetUserGroupIDByAlias(text);
				case "NamedACL":
					if (isId) return Exists(() => vault.NamedACLOperations.GetNamedACL(id)) ? id : -1;
					return isGuid ? vault.NamedACLOperations.GetNamedACLIDByGUID(guidText) : vault.NamedACLOperations.GetNamedACLIDByAlias(text);
				case "ClassGroup":
					if (isId) return id;
					return vault.ClassGroupOperations.GetClassGroupIDByAlias(text);
				case "View":
					if (isId) return id;
					return isGuid ? vault.ViewOperations.GetViewIDByGUID(guidText) : -1;
				case "ValueListItem":
				case "Object":
					if (isId) return id;
					if (Common.MFUtils.TryParseObjVerString(text, out ObjVer item))
					{
						// "(type-id)", the form that MFIdentifier(ObjID) writes: the item or object of that value list or type.
						if (!Exists(() => vault.ValueListItemOperations.GetValueListItemByID(item.Type, item.ID)))
							return -1;
						objID = new ObjID(item.Type, item.ID);
						return item.ID;
					}
					if (!isGuid) return -1;
					objID = vault.ObjectOperations.GetObjIDByGUID(guidText);
					return objID == null ? -1 : objID.ID;
				default:
					return isId ? id : -1;
			}
		}

		/// <summary>
		/// The kind of structure element a CyviRelAPI type stands for.
		/// </summary>
		public static string Kind(Type type)
		{
			if (type == null)
				return "";
			string name = type.Name;
			if (name.EndsWith("Class") && name != "ObjectClass")
				name = name.Substring(0, name.Length - "Class".Length);
			if (name.EndsWith("Admin"))
				name = name.Substring(0, name.Length - "Admin".Length);
			switch (name)
			{
				case "PropertyDef": return "PropertyDef";
				case "ObjectClass": return "ObjectClass";
				case "ObjType": case "ObjectType": return "ObjType";
				case "ValueList": return "ValueList";
				case "Workflow": return "Workflow";
				case "State": return "State";
				case "StateTransition": return "StateTransition";
				case "UserGroup": return "UserGroup";
				case "NamedACL": return "NamedACL";
				case "ClassGroup": return "ClassGroup";
				case "View": return "View";
				case "ValueListItem": return "ValueListItem";
				case "ObjectVersion": case "ObjVer": case "ObjID": return "Object";
				default: return name;
			}
		}

		private static bool Exists(Func<object> get)
		{
			try
			{
				return get() != null;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
