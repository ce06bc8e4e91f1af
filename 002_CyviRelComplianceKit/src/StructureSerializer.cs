/*
 * Turns the vault's metadata structure into JSON, one named section per kind of structure item.
 * SerializeFullStructure writes each selected section in full. SerializeExplicitStructure hands
 * each requested section to a StructureMapper, which picks the IDs and collects the definitions.
 * Each section method loads admin objects from the vault and skips items the session cannot read.
 * It turns each remaining item into a name-to-value dictionary, by reflection or by hand, and adds
 * aliases and value-list GUIDs. Admin collections for object types, classes and workflows are
 * loaded once per instance and reused by every later call. The contract resolver prunes properties
 * when the final dictionaries are written.
 */
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using CyviRel.ComplianceKit.Resources;
using System.Linq;
using System.Reflection;

namespace CyviRel.ComplianceKit
{
	/// <summary>
	/// An instance keeps the admin collections it has loaded, so all its later calls see the vault
	/// as it was when each collection was first fetched.
	/// </summary>
	class StructureSerializer
	{
		/// <summary>
		/// Sections requested by the last SerializeFullStructure call; IncludeStuctureType reads
		/// this only when _allStructure is false.
		/// </summary>
		private MFMetadataStructureItem[] _structureTypes;
		private ObjTypesAdmin _objTypesAdmin;
		/// <summary>
		/// Seeds IgnoreProperties in the constructor; ToDictionary drops these top-level property
		/// names from every reflected definition.
		/// </summary>
		internal readonly static string[] DefaultIgnoreProperties = new string[] {"Icon", "IndexForAutomaticFilling",
			"AccessControlList", "DefaultAccessControlList", "AutomaticPermissionsForObjects", "ACLForObjects",
			"AccessControlList_DEPRECATED"};
		private ObjectClassesAdmin _objClassesAdmin;
		/// <summary>
		/// Filled by PreIndexClassesByObjType with object type ID mapped to its class IDs. It stays
		/// null until a full serialization includes object types; while it is null,
		/// GetObjTypeClasses scans the class list instead.
		/// </summary>
		private Dictionary<int, List<int>> _classIDsByObjTypeID;
		private WorkflowsAdmin _workflowsAdmin;
		/// <summary>
		/// Applied to every object Json.NET writes, including API objects nested inside the
		/// dictionaries, so its pruning reaches values that ToDictionary's top-level filter does
		/// not.
		/// </summary>
		internal class MFPropertyIgnore : DefaultContractResolver
		{
			/// <summary>
			/// One shared instance, so Json.NET's per-resolver contract cache is built once and
			/// reused by every serialization.
			/// </summary>
			internal readonly static MFPropertyIgnore Instance = new MFPropertyIgnore();

			protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
			{
				var prop = base.CreateProperty(member, memberSerialization);
				// Matches by name on any type at any depth, so a nested object's Icon is dropped
				// too.
				if (prop.PropertyName == "Icon" || prop.PropertyName == "IndexForAutomaticFilling")
					prop.Ignored = true;
				return prop;
			}

			protected override System.Collections.Generic.IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
			{
				var props = base.CreateProperties(type, memberSerialization);
				// Compares by full type name. For this one type the Meaning and Reason properties
				// are removed from the contract, so they are never written.
				if (type.FullName == "CyviRelAPI.SignatureSettingsClass")
				{
					props.Remove(props.FirstOrDefault(p => p.PropertyName == "Meaning"));
					props.Remove(props.FirstOrDefault(p => p.PropertyName == "Reason"));
				}
				return props;
			}
		}

		internal Vault Vault { get; set; }
		internal CyviRelAPI.SessionInfo Session { get; set; }
		internal List<string> IgnoreProperties { get; set; }

		/// <summary>
		/// Splits on semicolons and trims each part, e.g. "Foo; Bar" gives ["Foo", "Bar"] and
		/// "A;;B" gives ["A", "", "B"]. A null, empty or whitespace-only value gives an empty
		/// array.
		/// </summary>
		private static string[] ToAliasArray(CyviRelAPI.SemanticAliases aliases) =>
			!string.IsNullOrWhiteSpace(aliases.Value) ? aliases.Value.Split(new char[] { ';' }).Select(alias => alias.Trim()).ToArray() : new string[] { };

		/// <summary>
		/// Reads every public instance property declared by the given type through reflection. A
		/// getter that throws yields null for that key instead of failing the whole item. Names
		/// listed in IgnoreProperties are then filtered out.
		/// </summary>
		private Dictionary<string, object> ToDictionary(Type type, object obj) =>
			type.GetProperties(BindingFlags.Public | BindingFlags.Instance).ToDictionary(prop => prop.Name,
					prop => { try { return prop.GetValue(obj, null); } catch (Exception) { return null; } }).Where(
					item => !IgnoreProperties.Contains(item.Key)).ToDictionary(item => item.Key, item => item.Value);

		/// <summary>
		/// Copies the default ignore list into a per-instance list, so a caller can change it
		/// without affecting other instances.
		/// </summary>
		public StructureSerializer(Vault vault, SessionInfo session)
		{
			Vault = vault;
			Session = session;
			IgnoreProperties = DefaultIgnoreProperties.ToList();
		}

		/// <summary>
		/// True means every section is written. It is recomputed at the start of each
		/// SerializeFullStructure call.
		/// </summary>
		private bool _allStructure = true;
		/// <summary>
		/// Builds each included section as a list of definition dictionaries and serializes the
		/// section map. Items the session cannot read are left out of the lists.
		/// </summary>
		public string SerializeFullStructure(params MFMetadataStructureItem[] structureTypes)
		{
			var jsonValues = new Dictionary<string, List<Dictionary<string, object>>>();
			var serializerSettings = new JsonSerializerSettings
			{
				ContractResolver = MFPropertyIgnore.Instance,
				NullValueHandling = NullValueHandling.Include,
				ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
			};
			_structureTypes = structureTypes;
			// Null, an empty array, or exactly [Unknown] select everything; [ObjectType, Workflow]
			// selects just those two sections.
			_allStructure = structureTypes == null || structureTypes.Length == 0 ||
					(structureTypes.Length == 1 && structureTypes.Contains(MFMetadataStructureItem.MFMetadataStructureItemUnknown));
			// Object types go first because PreIndexClassesByObjType must fill the class index
			// before ObjTypeToDictionary asks GetObjTypeClasses for each type's ClassIDs.
			if (IncludeStuctureType(MFMetadataStructureItem.MFMetadataStructureItemObjectType))
			{
				PreIndexClassesByObjType();
				jsonValues["ObjTypes"] = ObjTypesToList();
			}
			if (IncludeStuctureType(MFMetadataStructureItem.MFMetadataStructureItemClassGroup))
				jsonValues["ClassGroups"] = ClassGroupsToList();
			if (IncludeStuctureType(MFMetadataStructureItem.MFMetadataStructureItemObjectClass))
				jsonValues["Classes"] = ClassesToList();
			if (IncludeStuctureType(MFMetadataStructureItem.MFMetadataStructureItemPropertyDef))
				jsonValues["Properties"] = PropertyDefsToList();
			if (IncludeStuctureType(MFMetadataStructureItem.MFMetadataStructureItemValueList))
				jsonValues["ValueLists"] = ValueListsToList();
			if (IncludeStuctureType(MFMetadataStructureItem.MFMetadataStructureItemWorkflow))
				jsonValues["Workflows"] = WorkflowsToList();
			if (IncludeStuctureType(MFMetadataStructureItem.MFMetadataStructureItemState))
				jsonValues["States"] = StatesToList();
			if (IncludeStuctureType(MFMetadataStructureItem.MFMetadataStructureItemStateTransition))
				jsonValues["Transitions"] = TransitionsToList();
			if (IncludeStuctureType(MFMetadataStructureItem.MFMetadataStructureItemUserGroup))
				jsonValues["UserGroups"] = UserGroupsToList();
			if (IncludeStuctureType(MFMetadataStructureItem.MFMetadataStructureItemView))
				jsonValues["Views"] = ViewsToList();
			if (IncludeStuctureType(MFMetadataStructureItem.MFMetadataStructureItemNamedAccessControlList))
				jsonValues["NamedACLs"] = NamedAclsToList();

			// Nulls are written as null, and a property that would loop back to an object already
			// being written is skipped instead of throwing.
			return JsonConvert.SerializeObject(jsonValues, serializerSettings);
		}

		public string SerializeExplicitStructure(string explicitStructureJson)
		{
			// Parses the request JSON and delegates to the typed overload.
			ExplicitStructure explicitStructure = JsonConvert.DeserializeObject<ExplicitStructure>(explicitStructureJson);
			return SerializeExplicitStructure(explicitStructure);
		}
		/// <summary>
		/// Only sections that are non-null in the request are written; each becomes the mapper's
		/// MappedDefinitions rather than a plain list.
		/// </summary>
		public string SerializeExplicitStructure(ExplicitStructure structure)
		{
			var jsonValues = new Dictionary<string, Dictionary<string, Dictionary<string, object>>>();
			var serializerSettings = new JsonSerializerSettings
			{
				ContractResolver = MFPropertyIgnore.Instance,
				NullValueHandling = NullValueHandling.Include,
				ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
			};
			if (structure.ObjTypes != null)
			{
				// The list method filters with ContainsID and records each definition with
				// SetDefinition. Its returned list is discarded; only the mapper's contents are
				// kept.
				var map = new StructureMapper(Vault, typeof(ObjType), structure.ObjTypes);
				ObjTypesToList(map);
				jsonValues["ObjTypes"] = map.MappedDefinitions;
			}
			if (structure.ClassGroups != null) {
				var map = new StructureMapper(Vault, typeof(ClassGroup), structure.ClassGroups);
				ClassGroupsToList(map);
				jsonValues["ClassGroups"] = map.MappedDefinitions;
			}
			if (structure.Classes != null) {
				var map = new StructureMapper(Vault, typeof(ObjectClass), structure.Classes);
				ClassesToList(map);
				jsonValues["Classes"] = map.MappedDefinitions;
			}
			if (structure.Properties != null) {
				var map = new StructureMapper(Vault, typeof(PropertyDef), structure.Properties);
				PropertyDefsToList(map);
				jsonValues["Properties"] = map.MappedDefinitions;
			}
			if (structure.UserGroups != null) {
				var map = new StructureMapper(Vault, typeof(UserGroup), structure.UserGroups);
				UserGroupsToList(map);
				jsonValues["UserGroups"] = map.MappedDefinitions;
			}
			if (structure.Views != null) {
				var map = new StructureMapper(Vault, typeof(View), structure.Views);
				ViewsToList(map);
				jsonValues["Views"] = map.MappedDefinitions;
			}
			if (structure.NamedACLs != null) {
				var map = new StructureMapper(Vault, typeof(NamedACL), structure.NamedACLs);
				NamedAclsToList(map);
				jsonValues["NamedACLs"] = map.MappedDefinitions;
			}
			if (structure.Workflows != null) {
				var map = new StructureMapper(Vault, typeof(Workflow), structure.Workflows);
				WorkflowsToList(map);
				jsonValues["Workflows"] = map.MappedDefinitions;
			}
			if (structure.States != null) {
				var map = new StructureMapper(Vault, typeof(State), structure.States);
				StatesToList(map);
				jsonValues["States"] = map.MappedDefinitions;
			}
			if (structure.Transitions != null) {
				var map = new StructureMapper(Vault, typeof(StateTransition), structure.Transitions);
				TransitionsToList(map);
				jsonValues["Transitions"] = map.MappedDefinitions;
			}
			return JsonConvert.SerializeObject(jsonValues, serializerSettings);
		}

		#region STRUCTURE

		#region OBJECT TYPES

		/// <summary>
		/// With no mapper every object type is visited. With a mapper only IDs it contains are
		/// converted and recorded.
		/// </summary>
		internal List<Dictionary<string, object>> ObjTypesToList(StructureMapper map = null)
		{
			List<Dictionary<string, object>> ls = new List<Dictionary<string, object>>();
			foreach (ObjTypeAdmin ota in GetObjTypesAdmin())
			{
				if (map == null || map.ContainsID(ota.ObjectType.ID))
				{
					Dictionary<string, object> def = ObjTypeToDictionary(ota);
					if (def != null) ls.Add(def);
					// Recorded even when def is null, so an unreadable or value-list entry still
					// reaches the mapper as null.
					if (map != null) map.SetDefinition(ota.ObjectType.ID, def);
				}
			}
			return ls;
		}

		internal Dictionary<string, object> ObjTypeToDictionary(ObjTypeAdmin ota)
		{
			// RealObjectType separates object types from value lists, which share this admin
			// collection; ValueListToDictionary applies the opposite test.
			if (ota == null || !HasReadAccess(ota.ObjectType.AccessControlList) ||
				!ota.ObjectType.RealObjectType) return null;
			Dictionary<string, object> dict = ToDictionary(typeof(ObjTypeClass), ota.ObjectType);
			dict["Aliases"] = ToAliasArray(ota.SemanticAliases);
			// Without the class index this is a lazy query that runs when the JSON is written.
			dict["ClassIDs"] = GetObjTypeClasses(ota.ObjectType.ID);
			return dict;
		}

		#endregion OBJECT TYPES

		#region CLASS GROUPS

		internal List<Dictionary<string, object>> ClassGroupsToList(StructureMapper map = null)
		{
			///structure must include object types
			List<Dictionary<string, object>> ls = new List<Dictionary<string, object>>();
			ClassGroups cgs = Vault.ClassGroupOperations.GetClassGroups(0);
			List<ValueListItem> vlis = Vault.ValueListItemOperations.GetValueListItems(2, //Class Groups
					true, MFExternalDBRefreshType.MFExternalDBRefreshTypeNone)
							.Cast<ValueListItem>().ToList();
			foreach (ClassGroup cg in cgs)
				if (map == null || map.ContainsID(cg.ID))
				{
					// Single throws unless exactly one value-list item has this ID, so every
					// selected class group needs one matching item.
					ValueListItem vli = vlis.Single(s => s.ID == cg.ID);
					Dictionary<string, object> def = ClassGroupToDictionary(cg, vli);
					if (def != null) ls.Add(def);
					if (map != null) map.SetDefinition(cg.ID, def);
				}

			return ls;
		}
		internal Dictionary<string, object> ClassGroupToDictionary(ClassGroup classGroup, ValueListItem vli)
		{
			// Built by hand with a fixed key set instead of by reflection, and with no read-access
			// check.
			if (classGroup == null) return null;
			Dictionary<string, object> dict = new Dictionary<string, object>
			{
				{ "ID", classGroup.ID },
				{ "Name", classGroup.Name },
				{ "Members", classGroup.Members.Cast<int>().ToArray() },
				{ "ObjectType", classGroup.ObjectType },
			};
			// The GUID comes from the value-list item, not from the class group itself.
			if (vli != null) dict["GUID"] = vli.ItemGUID;

			return dict;
		}
		#endregion CLASS GROUPS

		#region CLASSES
		internal List<Dictionary<string, object>> ClassesToList(StructureMapper map = null)
		{
			//structure must include object types
			List<Dictionary<string, object>> ls = new List<Dictionary<string, object>>();
			// Cached collection, shared with PreIndexClassesByObjType and GetObjTypeClasses.
			ObjectClassesAdmin classes = GetObjectClassesAdmin();
			List<ValueListItem> vlis = Vault.ValueListItemOperations.GetValueListItems(1, //Classes
					true, MFExternalDBRefreshType.MFExternalDBRefreshTypeNone)
							.Cast<ValueListItem>().ToList();
			foreach (ObjectClassAdmin oca in classes)
				if (map == null || map.ContainsID(oca.ID))
				{
					ValueListItem vli = vlis.Single(s => s.ID == oca.ID);
					Dictionary<string, object> def = ClassToDictionary(oca, vli);
					if (def != null) ls.Add(def);
					if (map != null) map.SetDefinition(oca.ID, def);
				}

			return ls;
		}

		internal Dictionary<string, object> ClassToDictionary(ObjectClassAdmin oca, ValueListItem vli)
		{
			if (oca == null) return null;
			// Fetches the full ObjectClass; the admin entry supplies only the ID and aliases,
			// while this object's ACL decides access.
			ObjectClass oc = Vault.ClassOperations.GetObjectClass(oca.ID);
			if (!HasReadAccess(oc.AccessControlList)) return null;
			// Reflection runs over the interface type, so only properties declared on IObjectClass
			// are read.
			Dictionary<string, object> dict = ToDictionary(typeof(IObjectClass), oc);
			if (vli != null) dict["GUID"] = vli.ItemGUID;
			dict["Aliases"] = ToAliasArray(oca.SemanticAliases);
			// Maps property definition ID to its Required flag, e.g. {1001: true, 1002: false}.
			dict["AssociatedPropertyDefs"] = oc.AssociatedPropertyDefs.Cast<AssociatedPropertyDef>()
				   .ToDictionary(pd => pd.PropertyDef, pd => pd.Required);
			return dict;
		}

		#endregion CLASSES

		#region PROPERTY DEFS
		internal List<Dictionary<string, object>> PropertyDefsToList(StructureMapper map = null)
		{
			List<Dictionary<string, object>> ls = new List<Dictionary<string, object>>();
			// Unlike object types, classes and workflows, this collection is not cached, so each
			// call reloads it.
			PropertyDefsAdmin pdsa = Vault.PropertyDefOperations.GetPropertyDefsAdmin();
			foreach (PropertyDefAdmin pda in pdsa)
				if (map == null || map.ContainsID(pda.PropertyDef.ID))
				{
					Dictionary<string, object> def = PropertyDefToDictionary(pda);
					if (def != null) ls.Add(def);
					if (map != null) map.SetDefinition(pda.PropertyDef.ID, def);
				}

			return ls;
		}

		internal Dictionary<string, object> PropertyDefToDictionary(PropertyDefAdmin pda)
		{
			if (pda == null || !HasReadAccess(pda.PropertyDef.AccessControlList)) return null;
			Dictionary<string, object> dict = ToDictionary(typeof(PropertyDefClass), pda.PropertyDef);
			dict["Aliases"] = ToAliasArray(pda.SemanticAliases);
			return dict;
		}

		#endregion PROPERTY DEFS

		#region VALUE LISTS
		internal List<Dictionary<string, object>> ValueListsToList(StructureMapper map = null)
		{
			List<Dictionary<string, object>> ls = new List<Dictionary<string, object>>();
			// Walks the same cached collection as ObjTypesToList; ValueListToDictionary keeps only
			// the entries that are not real object types.
			foreach (ObjTypeAdmin vla in GetObjTypesAdmin())
				if (map == null || map.ContainsID(vla.ObjectType.ID))
				{
					Dictionary<string, object> def = ValueListToDictionary(vla);
					if (def != null) ls.Add(def);
					if (map != null) map.SetDefinition(vla.ObjectType.ID, def);
				}

			return ls;
		}

		private Dictionary<string, object> ValueListToDictionary(ObjTypeAdmin vla)
		{
			// This is the reverse of ObjTypeToDictionary's RealObjectType test, so a readable
			// entry lands in at most one of the two sections.
			if (vla == null || !HasReadAccess(vla.ObjectType.AccessControlList) || vla.ObjectType.RealObjectType) return null;
			Dictionary<string, object> dict = ToDictionary(typeof(ObjTypeClass), vla.ObjectType);
			dict["Aliases"] = ToAliasArray(vla.SemanticAliases);
			return dict;
		}
		#endregion VALUE LISTS

		#region USERGROUPS
		internal List<Dictionary<string, object>> UserGroupsToList(StructureMapper map = null)
		{
			//Structure: user must include ValueListItem
			List<Dictionary<string, object>> ls = new List<Dictionary<string, object>>();
			UserGroupsAdmin ugsa = Vault.UserGroupOperations.GetUserGroupsAdmin();
			// DefaultIfEmpty turns an empty collection into one null, which maps to -1, so the
			// search loop below is skipped when there are no groups.
			int maxid = ugsa.Cast<UserGroupAdmin>().DefaultIfEmpty().Max(uga => uga == null ? -1 : uga.UserGroup.ID);
			int ll = 0;
			// Items are fetched in ID windows of this size, each searched with ID >= low and ID <
			// high.
			int stepUp = 5000;
			var vlis = new List<ValueListItem>();
			if (maxid > -1)
				do
				{
					SearchConditions conds = new SearchConditionsClass();
					TypedValue tvl = new TypedValueClass();
					// Lower bound of the current window, inclusive.
					tvl.SetValue(MFDataType.MFDatatypeInteger, ll);
					SearchCondition cond = new SearchConditionClass();
					cond.Expression.SetValueListItemExpression(MFValueListItemPropertyDef.MFValueListItemPropertyDefID,
							MFParentChildBehavior.MFParentChildBehaviorNone, null);
					cond.ConditionType = MFConditionType.MFConditionTypeGreaterThanOrEqual;
					cond.TypedValue = tvl;
					conds.Add(-1, cond);
					// Advances to the exclusive upper bound. For example, maxid 12000 searches
					// [0,5000), [5000,10000) and [10000,15000), then stops because 15000 > 12000.
					ll += stepUp;
					TypedValue tvh = new TypedValueClass();
					tvh.SetValue(MFDataType.MFDatatypeInteger, ll);
					SearchCondition condh = new SearchConditionClass();
					condh.Expression.SetValueListItemExpression(MFValueListItemPropertyDef.MFValueListItemPropertyDefID,
							MFParentChildBehavior.MFParentChildBehaviorNone, null);
					condh.ConditionType = MFConditionType.MFConditionTypeLessThan;
					condh.TypedValue = tvh;
					conds.Add(-1, condh);
					ValueListItemSearchResults results = Vault.ValueListItemOperations
							.SearchForValueListItemsEx(16, conds, //User groups
							false, MFExternalDBRefreshType.MFExternalDBRefreshTypeNone, true);
					vlis.AddRange(results.Cast<ValueListItem>());
				} while (ll <= maxid);

			// Indexes the items by ID so each group lookup is direct; a later item with the same
			// ID replaces an earlier one.
			Dictionary<int, ValueListItem> idsVLI = new Dictionary<int, ValueListItem>();
			foreach (ValueListItem vli in vlis)
				idsVLI[vli.ID] = vli;

			foreach (UserGroupAdmin uga in ugsa)
				if (map == null || map.ContainsID(uga.UserGroup.ID))
				{
					// The indexer throws KeyNotFoundException if no item was found for this
					// group's ID.
					ValueListItem vli = idsVLI[uga.UserGroup.ID];
					Dictionary<string, object> def = UserGroupToDictionary(uga, vli);
					if (def != null) ls.Add(def);
					if (map != null) map.SetDefinition(uga.UserGroup.ID, def);
				}

			return ls;
		}

		internal Dictionary<string, object> UserGroupToDictionary(UserGroupAdmin uga, ValueListItem vli)
		{
			if (uga == null || !HasReadAccess(uga.AccessControlList)) return null;
			Dictionary<string, object> dict = ToDictionary(typeof(UserGroupClass), uga.UserGroup);
			dict["Aliases"] = ToAliasArray(uga.SemanticAliases);
			// vli is used without a null check here, unlike in the class and workflow paths, so
			// the caller must pass an item.
			dict["GUID"] = vli.ItemGUID;
			return dict;
		}

		#endregion USERGROUPS

		#region VIEWS
		internal List<Dictionary<string, object>> ViewsToList(StructureMapper map = null)
		{
			List<Dictionary<string, object>> ls = new List<Dictionary<string, object>>();
			Views views = Vault.ViewOperations.GetViews(MFViewCategory.MFViewCategoryNormal, true, -1);
			foreach (View view in views)
				if (map == null || map.ContainsID(view.ID))
				{
					Dictionary<string, object> def = ViewToDictionary(view);
					if (def != null) ls.Add(def);
					if (map != null) map.SetDefinition(view.ID, def);
				}

			return ls;
		}
		internal Dictionary<string, object> ViewToDictionary(View view)
		{
			if (view == null || !HasReadAccess(view.AccessControlList)) return null;
			// Fields are picked by hand. Parent is -1 when HasParent is false, so the key is
			// present either way.
			return new Dictionary<string, object>
					{
						{ "ID", view.ID },
						{ "Name", view.Name },
						{ "GUID", view.GUID },
						{ "HasParent", view.HasParent },
						{ "Parent", view.HasParent ? view.Parent : -1 },
						{ "ViewType", view.ViewType },
						{ "Visible", view.Visible },
						{ "ViewFlags", view.ViewFlags },
						{ "Common", view.Common },
						{ "ReturnLatestVisibleVersion", view.ReturnLatestVisibleVersion },
					};
		}
		#endregion VIEWS

		#region NAMED ACLS
		internal List<Dictionary<string, object>> NamedAclsToList(StructureMapper map = null)
		{
			List<Dictionary<string, object>> ls = new List<Dictionary<string, object>>();
			NamedACLsAdmin nasa = Vault.NamedACLOperations.GetNamedACLsAdmin();
			foreach (NamedACLAdmin nacla in nasa)
				if (map == null || map.ContainsID(nacla.NamedACL.ID))
				{
					Dictionary<string, object> def = NamedAclToDictionary(nacla);
					if (def != null) ls.Add(def);
					if (map != null) map.SetDefinition(nacla.NamedACL.ID, def);
				}

			return ls;
		}

		internal Dictionary<string, object> NamedAclToDictionary(NamedACLAdmin nacla)
		{
			// Read access is checked against the ACL that guards the named ACL itself.
			if (nacla == null || !HasReadAccess(nacla.AccessControlListForNamedACL)) return null;
			Dictionary<string, object> dict = ToDictionary(typeof(NamedACLClass), nacla.NamedACL);
			dict["Aliases"] = ToAliasArray(nacla.SemanticAliases);
			return dict;
		}
		#endregion NAMED ACLS

		#region WORKFLOWS
		internal List<Dictionary<string, object>> WorkflowsToList(StructureMapper map = null)
		{
			//structure must include state and transition
			List<Dictionary<string, object>> ls = new List<Dictionary<string, object>>();
			// Cached collection, shared with StatesToList and TransitionsToList.
			WorkflowsAdmin wfsa = GetWorkflowsAdmin();
			var vlis = Vault.ValueListItemOperations.GetValueListItems(7, true, //Workflow
					MFExternalDBRefreshType.MFExternalDBRefreshTypeNone)
						.Cast<ValueListItem>().ToList();
			foreach (WorkflowAdmin wfa in wfsa)
				if (map == null || map.ContainsID(wfa.Workflow.ID))
				{
					ValueListItem vli = vlis.Single(s => s.ID == wfa.Workflow.ID);
					Dictionary<string, object> def = WorkflowToDictionary(wfa, vli);
					if (def != null) ls.Add(def);
					if (map != null) map.SetDefinition(wfa.Workflow.ID, def);
				}

			return ls;
		}

		internal Dictionary<string, object> WorkflowToDictionary(WorkflowAdmin wfa, ValueListItem vli)
		{
			// wfa.Permissions serves as the ACL for the read check.
			if (wfa == null || !HasReadAccess(wfa.Permissions)) return null;
			Dictionary<string, object> dict = ToDictionary(typeof(WorkflowClass), wfa.Workflow);
			if (vli != null) dict["GUID"] = vli.ItemGUID;
			dict["Aliases"] = ToAliasArray(wfa.SemanticAliases);
			// Both are lazy ID sequences that are enumerated only when the JSON is written, using
			// the cached admin objects.
			dict["States"] = wfa.States.Cast<StateAdmin>().Select(s => s.ID);
			dict["Transitions"] = wfa.StateTransitions.Cast<StateTransition>().Select(t => t.ID);
			return dict;
		}
		#endregion WORKFLOWS

		#region STATES

		/// <summary>
		/// Flattens the states of every workflow into one list; each entry records its owning
		/// workflow ID.
		/// </summary>
		internal List<Dictionary<string, object>> StatesToList(StructureMapper map = null)
		{
			List<Dictionary<string, object>> ls = new List<Dictionary<string, object>>();
			WorkflowsAdmin wfsa = GetWorkflowsAdmin();
			var vlis = Vault.ValueListItemOperations.GetValueListItems(8, true, //Workflow state
					MFExternalDBRefreshType.MFExternalDBRefreshTypeNone)
						.Cast<ValueListItem>().ToList();
			foreach (WorkflowAdmin wfa in wfsa)
			{
				foreach (StateAdmin sa in wfa.States)
				{
					// The mapper filters by state ID alone, whichever workflow owns the state.
					if (map == null || map.ContainsID(sa.ID))
					{
						ValueListItem vli = vlis.Single(s => s.ID == sa.ID);
						Dictionary<string, object> def = StateToDictionary(wfa, sa, vli);
						if (def != null) ls.Add(def);
						if (map != null) map.SetDefinition(sa.ID, def);
					}
				}
			}

			return ls;
		}

		internal Dictionary<string, object> StateToDictionary(WorkflowAdmin wfa, StateAdmin sa, ValueListItem vli)
		{
			// wfa is not null-checked; the caller passes the workflow that owns sa.
			if (sa == null || !HasReadAccess(sa.StateACL)) return null;
			Dictionary<string, object> dict = new Dictionary<string, object>();
			dict.Add("ID", sa.ID);
			dict.Add("Name", sa.Name);
			dict.Add("Description", sa.Description);
			dict.Add("Workflow", wfa.Workflow.ID);
			dict["Aliases"] = ToAliasArray(sa.SemanticAliases);
			dict["GUID"] = vli.ItemGUID;
			return dict;
		}
		#endregion STATES

		#region TRANSITIONS

		internal List<Dictionary<string, object>> TransitionsToList(StructureMapper map = null)
		{
			List<Dictionary<string, object>> ls = new List<Dictionary<string, object>>();
			WorkflowsAdmin wfsa = GetWorkflowsAdmin();
			var vlis = Vault.ValueListItemOperations.GetValueListItems(17, true, //Workflow state transition
					MFExternalDBRefreshType.MFExternalDBRefreshTypeNone)
						.Cast<ValueListItem>().ToList();
			foreach (WorkflowAdmin wfa in wfsa)
			{
				foreach (StateTransition st in wfa.StateTransitions)
				{
					if (map == null || map.ContainsID(st.ID))
					{
						ValueListItem vli = vlis.Single(s => s.ID == st.ID);
						Dictionary<string, object> def = TransitionToDictionary(wfa, st, vli);
						if (def != null) ls.Add(def);
						if (map != null) map.SetDefinition(st.ID, def);
					}
				}
			}

			return ls;
		}

		internal Dictionary<string, object> TransitionToDictionary(WorkflowAdmin wfa, StateTransition st, ValueListItem vli)
		{
			if (st == null || !HasReadAccess(st.AccessControlList)) return null;
			Dictionary<string, object> dict = new Dictionary<string, object>
			{
				{ "ID", st.ID },
				{ "Name", st.Name },
				{ "Description", st.Description },
				{ "FromState", st.FromState },
				{ "ToState", st.ToState },
				{ "Workflow", wfa.Workflow.ID }
			};
			dict["Aliases"] = ToAliasArray(st.SemanticAliases);
			dict["GUID"] = vli.ItemGUID;
			// A transition without a name gets one built from its end states' names.
			if (string.IsNullOrWhiteSpace(st.Name))
			{
				StateAdmin from = null;
				StateAdmin to = null;
				// Scans the workflow's states for both ends. A state ID of 0 means that end needs
				// no match, and the loop stops as soon as every needed end is found.
				foreach (StateAdmin state in wfa.States)
				{
					if (state.ID == st.FromState) from = state;
					if (state.ID == st.ToState) to = state;
					// Example: FromState 0 and ToState 5 skip the from-match and break once state
					// 5 is seen; FromState 3 and ToState 0 break once state 3 is seen.
					if (st.FromState == 0 || from != null)
					{
						if (st.ToState == 0) break;
						if (to != null) break;
					}
				}
				// Any end left unmatched, including ID 0, is shown with the NoState text.
				dict["Name"] = string.Format(TextResources.DefaultTransitionNameFormat, from == null ? TextResources.NoState : from.Name,
						to == null ? TextResources.NoState : to.Name);
			}

			return dict;
		}
		#endregion TRANSITIONS
		#endregion STRUCTURE

		#region BRINGERS
		/// <summary>
		/// Loaded on first use and reused for the life of the instance by both ObjTypesToList and
		/// ValueListsToList.
		/// </summary>
		private ObjTypesAdmin GetObjTypesAdmin()
		{
			if (_objTypesAdmin == null)
				_objTypesAdmin = Vault.ValueListOperations.GetValueListsAdmin();
			return _objTypesAdmin;
		}

		private ObjectClassesAdmin GetObjectClassesAdmin()
		{
			if (_objClassesAdmin == null)
				_objClassesAdmin = Vault.ClassOperations.GetAllObjectClassesAdmin();
			return _objClassesAdmin;
		}

		private WorkflowsAdmin GetWorkflowsAdmin()
		{
			if (_workflowsAdmin == null)
				_workflowsAdmin = Vault.WorkflowOperations.GetWorkflowsAdmin();
			return _workflowsAdmin;
		}
		#endregion BRINGERS

		#region VALIDATIONS
		/// <summary>
		/// Before any SerializeFullStructure call, _allStructure starts true, so every type counts
		/// as included.
		/// </summary>
		private bool IncludeStuctureType(MFMetadataStructureItem type) => _allStructure || _structureTypes.Contains(type);
		/// <summary>
		/// Read access is decided by the session's object-type access check against the given ACL.
		/// </summary>
		private bool HasReadAccess(CyviRelAPI.AccessControlList acl) => Session.CheckObjectTypeAccess(acl, MFObjectTypeAccess.MFObjectTypeAccessRead);
		#endregion VALIDATIONS
		#region ADDITIONAL PROCESSING
		#region OBJECT TYPES
		/// <summary>
		/// Example: classes 10 and 11 on type 0 and class 20 on type 5 give {0: [10, 11], 5: [20]}.
		/// A type with no classes gets no key.
		/// </summary>
		private void PreIndexClassesByObjType()
		{
			_classIDsByObjTypeID = new Dictionary<int, List<int>>();
			foreach (ObjectClassAdmin oca in GetObjectClassesAdmin())
			{
				if (!_classIDsByObjTypeID.ContainsKey(oca.ObjectType))
					_classIDsByObjTypeID.Add(oca.ObjectType, new List<int> { oca.ID });
				else _classIDsByObjTypeID[oca.ObjectType].Add(oca.ID);
			}
		}

		private IEnumerable<int> GetObjTypeClasses(int objTypeID)
		{
			// The document-collection built-in type is remapped to ID 0, so it reports the classes
			// indexed under type 0.
			if (objTypeID == (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocumentCollection) objTypeID = 0;
			// An object type with no classes yields an empty sequence, both from the pre-built
			// index and from the fallback path.
			return _classIDsByObjTypeID != null ? (_classIDsByObjTypeID.ContainsKey(objTypeID) ? _classIDsByObjTypeID[objTypeID] : new List<int>()) :
						GetObjectClassesAdmin().Cast<ObjectClassAdmin>().Where(oc => oc.ObjectType == objTypeID)
								.Select(c => c.ID);
		}

		#endregion OBJECT TYPES

		#endregion ADDITIONAL PROCESSING
	}
}
