// Stand-in for the document server's API (CyviRelAPI): the operation groups that read the vault's
// metadata structure (property definitions, classes, class groups, object types, value lists and their
// items, workflows, named access control lists, views), by ID and by alias.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRelAPI
{
	internal static class StructureBuilders
	{
		public static ObjType ObjType(this Server s, SObjType t) => new ObjTypeClass
		{
			ID = t.ID,
			NameSingular = t.Name,
			NamePlural = string.IsNullOrEmpty(t.NamePlural) ? t.Name : t.NamePlural,
			RealObjectType = t.Real,
			CanHaveFiles = t.CanHaveFiles,
			External = t.External,
			OwnerType = t.OwnerType,
			DefaultPropertyDef = t.DefaultPropertyDef
		};

		public static ObjTypeAdmin ObjTypeAdmin(this Server s, SObjType t) => new ObjTypeAdminClass { ObjectType = s.ObjType(t), SemanticAliases = SemanticAliases.Of(t.Aliases) };

		public static ObjectClass Class(this Server s, SClass c) => new ObjectClassClass
		{
			ID = c.ID,
			Name = c.Name,
			ObjectType = c.ObjectType,
			NamePropertyDef = c.NamePropertyDef,
			Workflow = c.Workflow < 0 ? 0 : c.Workflow, // 0: the class has no workflow
			ForceWorkflow = c.ForceWorkflow,
			AssociatedPropertyDefs = new AssociatedPropertyDefs(c.Properties.Select(p => new AssociatedPropertyDefClass { PropertyDef = p.PropertyDef, Required = p.Required }))
		};

		public static ObjectClassAdmin ClassAdmin(this Server s, SClass c) => new ObjectClassAdminClass
		{
			ID = c.ID,
			Name = c.Name,
			ObjectType = c.ObjectType,
			NamePropertyDef = c.NamePropertyDef,
			Workflow = c.Workflow < 0 ? 0 : c.Workflow, // 0: the class has no workflow
			ForceWorkflow = c.ForceWorkflow,
			AssociatedPropertyDefs = new AssociatedPropertyDefs(c.Properties.Select(p => new AssociatedPropertyDefClass { PropertyDef = p.PropertyDef, Required = p.Required })),
			SemanticAliases = SemanticAliases.Of(c.Aliases)
		};

		public static PropertyDef PropertyDef(this Server s, SPropDef p) => new PropertyDefClass
		{
			ID = p.ID,
			Name = p.Name,
			DataType = p.DataType,
			ValueList = p.ValueList,
			ObjectType = p.ObjectType,
			ObjectsSearchableByThisProperty = p.Searchable,
			Predefined = p.Predefined,
			AutomaticValueType = p.Automatic,
			GUID = p.Guid,
			ThisIsDefaultPropertyDefinition = p.ID == 0
		};

		public static PropertyDefAdmin PropertyDefAdmin(this Server s, SPropDef p) => new PropertyDefAdminClass { PropertyDef = s.PropertyDef(p), SemanticAliases = SemanticAliases.Of(p.Aliases), AutomaticValueDefinition = p.Automatic != MFAutomaticValueType.MFAutomaticValueTypeNone };

		public static StateAdmin State(this Server s, SState st)
		{
			var result = new StateAdminClass { ID = st.ID, Name = st.Name, Description = st.Description, Workflow = st.Workflow, SemanticAliases = SemanticAliases.Of(st.Aliases) };
			foreach (PropertyValue pv in s.BuildProperties(st.SetProperties))
				result.ActionSetProperties.Add(-1, pv);
			result.Preconditions.PropertyConditionsDefinition = st.Preconditions.Clone();
			result.Postconditions.PropertyConditionsDefinition = st.Postconditions.Clone();
			return result;
		}

		public static StateTransition Transition(this Server s, STransition t) => new StateTransitionClass
		{
			ID = t.ID,
			Name = t.Name,
			Description = t.Description,
			FromState = t.From,
			ToState = t.To,
			SemanticAliases = SemanticAliases.Of(t.Aliases),
			SignatureSettings = new SignatureSettingsClass { IsRequired = t.SignatureRequired, Meaning = t.Meaning, Reason = t.Reason }
		};

		public static WorkflowAdmin WorkflowAdmin(this Server s, SWorkflow w) => new WorkflowAdminClass
		{
			Workflow = new WorkflowClass { ID = w.ID, Name = w.Name, ObjectClass = w.ObjectClass },
			States = new StatesAdmin(w.States.Select(x => s.State(x))),
			StateTransitions = new StateTransitions(w.Transitions.Select(x => s.Transition(x))),
			SemanticAliases = SemanticAliases.Of(w.Aliases)
		};

		public static UserGroup Group(this Server s, SGroup g)
		{
			var members = g.ID == 1 ? s.Users.Keys.ToList() : g.Members;
			return new UserGroupClass { ID = g.ID, Name = g.Name, Predefined = g.Predefined, Members = new IDs(members) };
		}

		public static UserGroupAdmin GroupAdmin(this Server s, SGroup g) => new UserGroupAdminClass { UserGroup = s.Group(g), SemanticAliases = SemanticAliases.Of(g.Aliases) };

		public static UserAccount User(this Server s, SUser u) => new UserAccountClass { ID = u.ID, LoginName = u.LoginName, InternalUser = u.Internal, Enabled = u.Enabled, VaultRoles = u.Roles };

		public static NamedACLAdmin NamedACLAdmin(this Server s, SNamedACL n) => new NamedACLAdminClass
		{
			NamedACL = new NamedACLClass { ID = n.ID, Name = n.Name, GUID = n.Guid, AccessControlList = n.Acl.Clone() },
			SemanticAliases = SemanticAliases.Of(n.Aliases)
		};

		/// <summary>The items of a value list; built-in value lists list the structure they stand for.</summary>
		public static IEnumerable<ValueListItem> Items(this Server s, int valueList)
		{
			ValueListItem Item(SItem i, bool deleted = false, int owner = -1) => new ValueListItemClass { ID = i.ID, Name = i.Name, ValueListID = valueList, ItemGUID = i.Guid, DisplayID = i.ID.ToString(), Deleted = deleted, OwnerID = owner };
			switch (valueList)
			{
				case (int)MFBuiltInValueList.MFBuiltInValueListClasses:
					return s.Classes.Values.OrderBy(c => c.ID).Select(c => Item(c, false, c.ObjectType));
				case 2:
					return s.ClassGroups.Values.OrderBy(c => c.ID).Select(c => Item(c));
				case (int)MFBuiltInValueList.MFBuiltInValueListUsers:
					return s.Users.Values.OrderBy(u => u.ID).Select(u => { var i = Item(u); i.Name = s.DisplayName(valueList, u.ID); return i; });
				case (int)MFBuiltInValueList.MFBuiltInValueListWorkflows:
					return s.Workflows.Values.OrderBy(w => w.ID).Select(w => Item(w));
				case (int)MFBuiltInValueList.MFBuiltInValueListStates:
					return s.Workflows.Values.OrderBy(w => w.ID).SelectMany(w => w.States).Select(x => Item(x, false, x.Workflow));
				case (int)MFBuiltInValueList.MFBuiltInValueListStateTransitions:
					return s.Workflows.Values.OrderBy(w => w.ID).SelectMany(w => w.Transitions).Select(x => Item(x, false, x.Workflow));
				case (int)MFBuiltInValueList.MFBuiltInValueListUserGroups:
					return s.Groups.Values.OrderBy(g => g.ID).Select(g => Item(g));
				case (int)MFBuiltInValueList.MFBuiltInValueListLoginAccounts:
					int n = 0;
					return s.LoginAccounts.Values.Select(l => new ValueListItemClass { ID = ++n, Name = l.AccountName, ValueListID = valueList, ItemGUID = "", DisplayID = l.AccountName }).ToList();
			}
			if (s.ValueListItems.TryGetValue(valueList, out var items))
				return items.Select(i => Item(i, i.Deleted, i.Owner)).ToList();
			if (s.ObjTypes.TryGetValue(valueList, out var t) && t.Real)
				return s.Objects.Values.Where(o => o.Type == valueList).OrderBy(o => o.ID)
					.Select(o => new ValueListItemClass { ID = o.ID, Name = s.TitleOf(o, o.Latest), ValueListID = valueList, ItemGUID = o.Guid, DisplayID = o.ID.ToString(), Deleted = o.Deleted }).ToList();
			throw Server.NotFound($"value list {valueList}");
		}

		public static int ByAlias<T>(IEnumerable<T> items, string alias) where T : SItem =>
			items.FirstOrDefault(i => i.HasAlias(alias))?.ID ?? -1;

		public static int ByGuid<T>(IEnumerable<T> items, string guid) where T : SItem =>
			items.FirstOrDefault(i => VaultPropertyDefOperations.SameGuid(i.Guid, guid))?.ID ?? -1;
	}

	public class VaultPropertyDefOperations : VaultOperationsBase
	{
		public VaultPropertyDefOperations(Vault vault) : base(vault)
		{
		}

		public PropertyDef GetPropertyDef(int propertyDef) => this.Read(() => this.Server.PropertyDef(this.Server.PropertyDef(propertyDef)));

		public PropertyDefs GetPropertyDefs() => this.Read(() => new PropertyDefs(this.Server.PropertyDefs.Values.OrderBy(p => p.ID).Select(p => this.Server.PropertyDef(p))));

		public PropertyDefAdmin GetPropertyDefAdmin(int propertyDef) => this.Read(() => this.Server.PropertyDefAdmin(this.Server.PropertyDef(propertyDef)));

		public PropertyDefsAdmin GetPropertyDefsAdmin() => this.Read(() => new PropertyDefsAdmin(this.Server.PropertyDefs.Values.OrderBy(p => p.ID).Select(p => this.Server.PropertyDefAdmin(p))));

		/// <summary>The ID of the property definition with the alias, or -1.</summary>
		public int GetPropertyDefIDByAlias(string alias) => this.Read(() => StructureBuilders.ByAlias(this.Server.PropertyDefs.Values, alias));

		public int GetPropertyDefIDByGUID(string guid) => this.Read(() => StructureBuilders.ByGuid(this.Server.PropertyDefs.Values, guid));

		internal static bool SameGuid(string a, string b) => string.Equals((a ?? "").Trim('{', '}'), (b ?? "").Trim('{', '}'), StringComparison.OrdinalIgnoreCase);
	}

	public class VaultClassOperations : VaultOperationsBase
	{
		public VaultClassOperations(Vault vault) : base(vault)
		{
		}

		public ObjectClass GetObjectClass(int objectClass) => this.Read(() => this.Server.Class(this.Server.Class(objectClass)));

		/// <summary>The classes of the object type.</summary>
		public ObjectClasses GetObjectClasses(int objectType = -1) => this.Read(() => new ObjectClasses(this.Server.Classes.Values.Where(c => objectType < 0 || c.ObjectType == objectType).OrderBy(c => c.ID).Select(c => this.Server.Class(c))));

		public ObjectClasses GetAllObjectClasses() => this.GetObjectClasses(-1);

		public ObjectClassAdmin GetObjectClassAdmin(int objectClass) => this.Read(() => this.Server.ClassAdmin(this.Server.Class(objectClass)));

		public ObjectClassesAdmin GetAllObjectClassesAdmin() => this.Read(() => new ObjectClassesAdmin(this.Server.Classes.Values.OrderBy(c => c.ID).Select(c => this.Server.ClassAdmin(c))));

		public ObjectClassesAdmin GetObjectClassesAdmin(int objectType) => this.Read(() => new ObjectClassesAdmin(this.Server.Classes.Values.Where(c => c.ObjectType == objectType).OrderBy(c => c.ID).Select(c => this.Server.ClassAdmin(c))));

		public int GetObjectClassIDByAlias(string alias) => this.Read(() => StructureBuilders.ByAlias(this.Server.Classes.Values, alias));

		public int GetObjectClassIDByGUID(string guid) => this.Read(() => StructureBuilders.ByGuid(this.Server.Classes.Values, guid));
	}

	public class VaultClassGroupOperations : VaultOperationsBase
	{
		public VaultClassGroupOperations(Vault vault) : base(vault)
		{
		}

		/// <summary>The class groups of the object type.</summary>
		public ClassGroups GetClassGroups(int objectType) => this.Read(() => new ClassGroups(this.Server.ClassGroups.Values.Where(g => g.ObjectType == objectType).OrderBy(g => g.ID)
			.Select(g => new ClassGroupClass { ID = g.ID, Name = g.Name, ObjectType = g.ObjectType, Members = new IDs(g.Members) })));

		public int GetClassGroupIDByAlias(string alias) => this.Read(() => StructureBuilders.ByAlias(this.Server.ClassGroups.Values, alias));
	}

	public interface IVaultObjectTypeOperations
	{
		ObjType GetObjectType(int objectType);
	}

	public class VaultObjectTypeOperations : VaultOperationsBase, IVaultObjectTypeOperations
	{
		public VaultObjectTypeOperations(Vault vault) : base(vault)
		{
		}

		public ObjType GetObjectType(int objectType) => this.Read(() => this.Server.ObjType(this.Server.ObjType(objectType)));

		public ObjTypes GetObjectTypes() => this.Read(() => new ObjTypes(this.Server.ObjTypes.Values.Where(t => t.Real).OrderBy(t => t.ID).Select(t => this.Server.ObjType(t))));

		public ObjTypeAdmin GetObjectTypeAdmin(int objectType) => this.Read(() => this.Server.ObjTypeAdmin(this.Server.ObjType(objectType)));

		public ObjTypesAdmin GetObjectTypesAdmin() => this.Read(() => new ObjTypesAdmin(this.Server.ObjTypes.Values.Where(t => t.Real).OrderBy(t => t.ID).Select(t => this.Server.ObjTypeAdmin(t))));

		public int GetObjectTypeIDByAlias(string alias) => this.Read(() => StructureBuilders.ByAlias(this.Server.ObjTypes.Values.Where(t => t.Real), alias));

		public int GetObjectTypeIDByGUID(string guid) => this.Read(() => StructureBuilders.ByGuid(this.Server.ObjTypes.Values, guid));
	}

	public class VaultValueListOperations : VaultOperationsBase
	{
		public VaultValueListOperations(Vault vault) : base(vault)
		{
		}

		/// <summary>The value list (object types are value lists too).</summary>
		public ObjType GetValueList(int valueList) => this.Read(() => this.Server.ObjType(this.Server.ObjType(valueList)));

		public ObjTypes GetValueLists() => this.Read(() => new ObjTypes(this.Server.ObjTypes.Values.OrderBy(t => t.ID).Select(t => this.Server.ObjType(t))));

		public ObjTypeAdmin GetValueListAdmin(int valueList) => this.Read(() => this.Server.ObjTypeAdmin(this.Server.ObjType(valueList)));

		/// <summary>Every object type and value list.</summary>
		public ObjTypesAdmin GetValueListsAdmin() => this.Read(() => new ObjTypesAdmin(this.Server.ObjTypes.Values.OrderBy(t => t.ID).Select(t => this.Server.ObjTypeAdmin(t))));

		public int GetValueListIDByAlias(string alias) => this.Read(() => StructureBuilders.ByAlias(this.Server.ObjTypes.Values, alias));

		public int GetValueListIDByGUID(string guid) => this.Read(() => StructureBuilders.ByGuid(this.Server.ObjTypes.Values, guid));
	}

	public class VaultValueListItemOperations : VaultOperationsBase
	{
		public VaultValueListItemOperations(Vault vault) : base(vault)
		{
		}

		/// <summary>
		/// updateFromServer and refreshTypeIfExternalValueList are ignored here, so an external
		/// value list is never refreshed from its database. The library refreshes such a list
		/// according to the refresh type that is passed.
		/// </summary>
		public ValueListItems GetValueListItems(int valueList, bool updateFromServer = false, MFExternalDBRefreshType refreshTypeIfExternalValueList = MFExternalDBRefreshType.MFExternalDBRefreshTypeNone) =>
			this.Read(() => new ValueListItems(this.Server.Items(valueList).Where(i => !i.Deleted)));

		/// <summary>The items of the value list as offered for the property (the same items here).</summary>
		public ValueListItems GetValueListItemsEx2(int valueList, bool updateFromServer, MFExternalDBRefreshType refreshTypeIfExternalValueList, bool replaceCurrentUserWithCallersIdentity, int propertyDef) =>
			this.GetValueListItems(valueList, updateFromServer, refreshTypeIfExternalValueList);

		public ValueListItem GetValueListItemByID(int valueList, int valueListItemID) =>
			this.Read(() => this.Server.Items(valueList).FirstOrDefault(i => i.ID == valueListItemID) ?? throw Server.NotFound($"value list item {valueList}-{valueListItemID}"));

		/// <summary>
		/// updateFromServer is ignored here, and the item is always read from the in-memory store.
		/// In the library, true fetches the item from the server instead of the client cache.
		/// </summary>
		public ValueListItem GetValueListItemByIDEx(int valueList, int valueListItemID, bool updateFromServer = false) => this.GetValueListItemByID(valueList, valueListItemID);

		public ValueListItem GetValueListItemByGUID(int valueList, string itemGUID) =>
			this.Read(() => this.Server.Items(valueList).FirstOrDefault(i => VaultPropertyDefOperations.SameGuid(i.ItemGUID, itemGUID)) ?? throw Server.NotFound($"value list item {itemGUID}"));

		public ValueListItem GetValueListItemByDisplayID(int valueList, string displayID) =>
			this.Read(() => this.Server.Items(valueList).FirstOrDefault(i => i.DisplayID == displayID) ?? throw Server.NotFound($"value list item {valueList}-{displayID}"));

		/// <summary>The items that meet the conditions (on item ID, name, owner, deleted).</summary>
		public ValueListItemSearchResults SearchForValueListItemsEx(int valueList, SearchConditions searchConditions, bool updateFromServer = false, MFExternalDBRefreshType refreshTypeIfExternalValueList = MFExternalDBRefreshType.MFExternalDBRefreshTypeNone, bool replaceCurrentUserWithCallersIdentity = true) =>
			this.Read(() => new ValueListItemSearchResults(this.Server.Items(valueList).Where(i => this.Server.MatchesItem(searchConditions, i.ID, i.Name, i.Deleted, i.OwnerID))));

		public ValueListItemSearchResults SearchForValueListItems(int valueList, SearchConditions searchConditions) => this.SearchForValueListItemsEx(valueList, searchConditions);

		/// <summary>Adds an item to a value list (raising the value list item events).</summary>
		public ValueListItem AddValueListItem(int valueList, ValueListItem valueListItem, bool adminMode = false)
		{
			return this.Server.Run(() =>
			{
				var type = this.Server.ObjType(valueList);
				if (type.Real || type.BuiltIn)
					throw Server.Invalid($"Items cannot be added to the value list {valueList} here.");
				if (!this.Server.ValueListItems.TryGetValue(valueList, out var items))
					this.Server.ValueListItems[valueList] = items = new List<SVLItem>();
				var item = new SVLItem { ID = items.Select(i => i.ID).DefaultIfEmpty(0).Max() + 1, Name = valueListItem.Name, ValueList = valueList, Owner = valueListItem.OwnerID, Parent = valueListItem.ParentID };
				if (!string.IsNullOrEmpty(valueListItem.ItemGUID))
					item.Guid = valueListItem.ItemGUID;
				var result = new ValueListItemClass { ID = item.ID, Name = item.Name, ValueListID = valueList, ItemGUID = item.Guid, OwnerID = item.Owner, ParentID = item.Parent, DisplayID = item.ID.ToString() };
				this.Server.Raise(MFEventHandlerType.MFEventHandlerBeforeCreateNewValueListItem, this.Vault, null, null, e => e.ValueListItem = result);
				items.Add(item);
				this.Server.OnUndo(() => items.Remove(item));
				this.Server.Log(this.UserID, 46, "ValueListItemCreated", 7, "MetadataStructureChange");
				this.Server.Raise(MFEventHandlerType.MFEventHandlerAfterCreateNewValueListItem, this.Vault, null, null, e => e.ValueListItem = result);
				return result;
			});
		}

		public void RemoveValueListItem(int valueList, int valueListItemID)
		{
			this.Server.Run(() =>
			{
				var item = this.Server.ValueListItems.TryGetValue(valueList, out var items) ? items.FirstOrDefault(i => i.ID == valueListItemID) : null;
				if (item == null)
					throw Server.NotFound($"value list item {valueList}-{valueListItemID}");
				var info = new ValueListItemClass { ID = item.ID, Name = item.Name, ValueListID = valueList, ItemGUID = item.Guid };
				this.Server.Raise(MFEventHandlerType.MFEventHandlerBeforeDeleteValueListItem, this.Vault, null, null, e => e.ValueListItem = info);
				item.Deleted = true;
				this.Server.OnUndo(() => item.Deleted = false);
				this.Server.Log(this.UserID, 48, "ValueListItemDeleted", 7, "MetadataStructureChange");
				this.Server.Raise(MFEventHandlerType.MFEventHandlerAfterDeleteValueListItem, this.Vault, null, null, e => e.ValueListItem = info);
			});
		}
	}

	public class VaultWorkflowOperations : VaultOperationsBase
	{
		public VaultWorkflowOperations(Vault vault) : base(vault)
		{
		}

		public WorkflowAdmin GetWorkflowAdmin(int workflow) => this.Read(() => this.Server.WorkflowAdmin(this.Server.Workflow(workflow)));

		public WorkflowsAdmin GetWorkflowsAdmin() => this.Read(() => new WorkflowsAdmin(this.Server.Workflows.Values.OrderBy(w => w.ID).Select(w => this.Server.WorkflowAdmin(w))));

		public Workflow GetWorkflowForClient(int workflow, bool updateFromServer = false) => this.Read(() =>
		{
			var w = this.Server.Workflow(workflow);
			return new WorkflowClass { ID = w.ID, Name = w.Name, ObjectClass = w.ObjectClass };
		});

		public States GetWorkflowStates(int workflow) => this.Read(() =>
		{
			var result = new States();
			foreach (var s in this.Server.Workflow(workflow).States)
				result.Add(-1, new StateClass { ID = s.ID, Name = s.Name, Workflow = s.Workflow });
			return result;
		});

		public StateAdmin GetWorkflowStateAdmin(int state) => this.Read(() => this.Server.State(this.Server.State(state)));

		public StateTransitions GetWorkflowStateTransitions(int workflow) => this.Read(() => new StateTransitions(this.Server.Workflow(workflow).Transitions.Select(t => this.Server.Transition(t))));

		public int GetWorkflowIDByAlias(string alias) => this.Read(() => StructureBuilders.ByAlias(this.Server.Workflows.Values, alias));

		public int GetWorkflowStateIDByAlias(string alias) => this.Read(() => StructureBuilders.ByAlias(this.Server.Workflows.Values.SelectMany(w => w.States), alias));

		public int GetWorkflowStateTransitionIDByAlias(string alias) => this.Read(() => StructureBuilders.ByAlias(this.Server.Workflows.Values.SelectMany(w => w.Transitions), alias));

		public int GetWorkflowIDByGUID(string guid) => this.Read(() => StructureBuilders.ByGuid(this.Server.Workflows.Values, guid));

		public int GetWorkflowStateIDByGUID(string guid) => this.Read(() => StructureBuilders.ByGuid(this.Server.Workflows.Values.SelectMany(w => w.States), guid));

		public int GetWorkflowStateTransitionIDByGUID(string guid) => this.Read(() => StructureBuilders.ByGuid(this.Server.Workflows.Values.SelectMany(w => w.Transitions), guid));

		/// <summary>The signature settings of the transition between the two states.</summary>
		public SignatureSettings GetStateTransitionSignatureSettings(int stateFrom, int stateTo) => this.Read(() =>
		{
			var t = this.Server.Workflows.Values.SelectMany(w => w.Transitions).FirstOrDefault(x => x.From == stateFrom && x.To == stateTo);
			return t == null ? new SignatureSettingsClass() : new SignatureSettingsClass { IsRequired = t.SignatureRequired, Meaning = t.Meaning, Reason = t.Reason };
		});
	}

	public class VaultNamedACLOperations : VaultOperationsBase
	{
		public VaultNamedACLOperations(Vault vault) : base(vault)
		{
		}

		public NamedACL GetNamedACL(int namedACL) => this.Read(() => this.Server.NamedACLAdmin(this.Server.NamedACLs.TryGetValue(namedACL, out var n) ? n : throw Server.NotFound($"named access control list {namedACL}")).NamedACL);

		public NamedACLAdmin GetNamedACLAdmin(int namedACL) => this.Read(() => this.Server.NamedACLAdmin(this.Server.NamedACLs.TryGetValue(namedACL, out var n) ? n : throw Server.NotFound($"named access control list {namedACL}")));

		public NamedACLsAdmin GetNamedACLsAdmin() => this.Read(() => new NamedACLsAdmin(this.Server.NamedACLs.Values.OrderBy(n => n.ID).Select(n => this.Server.NamedACLAdmin(n))));

		public NamedACLs GetNamedACLs() => this.Read(() => new NamedACLs(this.Server.NamedACLs.Values.OrderBy(n => n.ID).Select(n => this.Server.NamedACLAdmin(n).NamedACL)));

		/// <summary>The named ACL's ID, or -1000 when no named ACL has the alias (the application tests named ACL
		/// look-ups against -1000).</summary>
		public int GetNamedACLIDByAlias(string alias) => this.Read(() => this.Server.NamedACLs.Values.FirstOrDefault(n => n.HasAlias(alias))?.ID ?? -1000);

		public int GetNamedACLIDByGUID(string guid) => this.Read(() => StructureBuilders.ByGuid(this.Server.NamedACLs.Values, guid));
	}

	public class VaultViewOperations : VaultOperationsBase
	{
		public VaultViewOperations(Vault vault) : base(vault)
		{
		}

		/// <summary>The views of the category under the parent view (-1: every view).</summary>
		public Views GetViews(MFViewCategory category = MFViewCategory.MFViewCategoryNormal, bool updateFromServer = false, int parentView = -1) => this.Read(() =>
			new Views(this.Server.Views.Values.Where(v => parentView < 0 || v.Parent == parentView).OrderBy(v => v.ID)
				.Select(v => new ViewClass { ID = v.ID, Name = v.Name, GUID = v.Guid, Parent = v.Parent, Common = v.Common, Visible = v.Visible })));

		public View GetView(int view) => this.Read(() =>
		{
			var v = this.Server.Views.TryGetValue(view, out var x) ? x : throw Server.NotFound($"view {view}");
			return new ViewClass { ID = v.ID, Name = v.Name, GUID = v.Guid, Parent = v.Parent, Common = v.Common, Visible = v.Visible };
		});

		public int GetViewIDByGUID(string guid) => this.Read(() => StructureBuilders.ByGuid(this.Server.Views.Values, guid));
	}
}
