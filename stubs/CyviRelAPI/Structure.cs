// Stand-in for the document server's API (CyviRelAPI): the vault's metadata structure as the API hands
// it out (object types and value lists, classes, property definitions, value list items, workflows,
// states and transitions, users, login accounts, user groups, named access control lists, views and
// class groups, each with the "...Admin" form that carries the aliases).
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRelAPI
{
	/// <summary>Semicolon-separated aliases of a structure item.</summary>
	public class SemanticAliases
	{
		public string Value { get; set; } = "";

		internal static SemanticAliases Of(IEnumerable<string> aliases) => new SemanticAliases { Value = string.Join(";", aliases ?? Enumerable.Empty<string>()) };
	}

	public class SemanticAliasesClass : SemanticAliases
	{
	}

	public interface IObjectType
	{
		int ID { get; }
		string NameSingular { get; }
		string NamePlural { get; }
		bool RealObjectType { get; }
		int DefaultPropertyDef { get; }
	}

	/// <summary>An object type or a value list (RealObjectType false).</summary>
	public class ObjType : IObjectType
	{
		public int ID { get; set; }
		public string NameSingular { get; set; } = "";
		public string NamePlural { get; set; } = "";
		public bool RealObjectType { get; set; }
		public bool CanHaveFiles { get; set; }
		public bool AllowAdding { get; set; } = true;
		public bool External { get; set; }
		public bool HasOwnerType => this.OwnerType >= 0;
		public int OwnerType { get; set; } = -1;
		public int OwnerPropertyDef { get; set; } = -1;
		public bool Hierarchical { get; set; }
		public int DefaultPropertyDef { get; set; } = -1;
		public int ReadOnlyPropertyDef { get; set; } = -1;
		public bool ShowCreationCommandInTaskPane { get; set; }
		public AccessControlList AccessControlList { get; set; } = new AccessControlList();
	}

	public class ObjTypeClass : ObjType
	{
	}

	public class ObjTypes : ApiCollection<ObjType>
	{
		public ObjTypes()
		{
		}

		internal ObjTypes(IEnumerable<ObjType> items) : base(items)
		{
		}
	}

	public class ObjTypeAdmin
	{
		public ObjType ObjectType { get; set; } = new ObjTypeClass();
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
	}

	public class ObjTypeAdminClass : ObjTypeAdmin
	{
	}

	public class ObjTypesAdmin : ApiCollection<ObjTypeAdmin>
	{
		public ObjTypesAdmin()
		{
		}

		internal ObjTypesAdmin(IEnumerable<ObjTypeAdmin> items) : base(items)
		{
		}
	}

	public class AssociatedPropertyDef
	{
		public int PropertyDef { get; set; }
		public bool Required { get; set; }
	}

	public class AssociatedPropertyDefClass : AssociatedPropertyDef
	{
	}

	public class AssociatedPropertyDefs : ApiCollection<AssociatedPropertyDef>
	{
		public AssociatedPropertyDefs()
		{
		}

		internal AssociatedPropertyDefs(IEnumerable<AssociatedPropertyDef> items) : base(items)
		{
		}
	}

	public interface IObjectClass
	{
		int ID { get; }
		string Name { get; }
		int ObjectType { get; }
		int NamePropertyDef { get; }
		int Workflow { get; }
		bool ForceWorkflow { get; }
	}

	public class ObjectClass : IObjectClass
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public int ObjectType { get; set; }
		public int NamePropertyDef { get; set; }
		public int Workflow { get; set; } = -1;
		public bool ForceWorkflow { get; set; }
		public AssociatedPropertyDefs AssociatedPropertyDefs { get; set; } = new AssociatedPropertyDefs();
		public AccessControlList AccessControlList { get; set; } = new AccessControlList();
	}

	public class ObjectClassClass : ObjectClass
	{
	}

	public class ObjectClasses : ApiCollection<ObjectClass>
	{
		public ObjectClasses()
		{
		}

		internal ObjectClasses(IEnumerable<ObjectClass> items) : base(items)
		{
		}
	}

	public class ObjectClassAdmin
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public int ObjectType { get; set; }
		public int NamePropertyDef { get; set; }
		public int Workflow { get; set; } = -1;
		public bool ForceWorkflow { get; set; }
		public AssociatedPropertyDefs AssociatedPropertyDefs { get; set; } = new AssociatedPropertyDefs();
		public AccessControlList AccessControlList { get; set; } = new AccessControlList();
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
	}

	public class ObjectClassAdminClass : ObjectClassAdmin
	{
	}

	public class ObjectClassesAdmin : ApiCollection<ObjectClassAdmin>
	{
		public ObjectClassesAdmin()
		{
		}

		internal ObjectClassesAdmin(IEnumerable<ObjectClassAdmin> items) : base(items)
		{
		}
	}

	public class ClassGroup
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public int ObjectType { get; set; }
		public IDs Members { get; set; } = new IDs();
	}

	public class ClassGroupClass : ClassGroup
	{
	}

	public class ClassGroups : ApiCollection<ClassGroup>
	{
		public ClassGroups()
		{
		}

		internal ClassGroups(IEnumerable<ClassGroup> items) : base(items)
		{
		}
	}

	public class PropertyDef
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public MFDataType DataType { get; set; }
		/// <summary>The value list (object type) of a lookup property; -1 otherwise.</summary>
		public int ValueList { get; set; } = -1;
		public bool BasedOnValueList => this.DataType == MFDataType.MFDatatypeLookup || this.DataType == MFDataType.MFDatatypeMultiSelectLookup;
		/// <summary>The object type the property belongs to (0 = documents and other objects).</summary>
		public int ObjectType { get; set; }
		public bool AllObjectTypes { get; set; } = true;
		public bool ObjectsSearchableByThisProperty { get; set; } = true;
		public bool Predefined { get; set; }
		public bool ThisIsConflictPD { get; set; }
		public bool ThisIsDefaultPropertyDefinition { get; set; }
		public MFAutomaticValueType AutomaticValueType { get; set; } = MFAutomaticValueType.MFAutomaticValueTypeNone;
		public bool UpdateType { get; set; }
		public string GUID { get; set; } = "";
		public AccessControlList AccessControlList { get; set; } = new AccessControlList();
	}

	public class PropertyDefClass : PropertyDef
	{
	}

	public class PropertyDefs : ApiCollection<PropertyDef>
	{
		public PropertyDefs()
		{
		}

		internal PropertyDefs(IEnumerable<PropertyDef> items) : base(items)
		{
		}
	}

	public class PropertyDefAdmin
	{
		public PropertyDef PropertyDef { get; set; } = new PropertyDefClass();
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
		public bool AutomaticValueDefinition { get; set; }
	}

	public class PropertyDefAdminClass : PropertyDefAdmin
	{
	}

	public class PropertyDefsAdmin : ApiCollection<PropertyDefAdmin>
	{
		public PropertyDefsAdmin()
		{
		}

		internal PropertyDefsAdmin(IEnumerable<PropertyDefAdmin> items) : base(items)
		{
		}
	}

	public class ValueListItem
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public int ValueListID { get; set; }
		public string ItemGUID { get; set; } = "";
		public string DisplayID { get; set; } = "";
		public bool Deleted { get; set; }
		public int OwnerID { get; set; } = -1;
		public bool HasOwner => this.OwnerID >= 0;
		public int ParentID { get; set; } = -1;
		public bool HasParent => this.ParentID >= 0;
		public AccessControlList AccessControlList { get; set; } = new AccessControlList();

		public ValueListItem Clone() => (ValueListItem)this.MemberwiseClone();
	}

	public class ValueListItemClass : ValueListItem
	{
	}

	public class ValueListItems : ApiCollection<ValueListItem>
	{
		public ValueListItems()
		{
		}

		internal ValueListItems(IEnumerable<ValueListItem> items) : base(items)
		{
		}
	}

	public class ValueListItemSearchResults : ApiCollection<ValueListItem>
	{
		internal ValueListItemSearchResults(IEnumerable<ValueListItem> items) : base(items)
		{
		}

		public bool MoreResults { get; set; }
	}

	public class Workflow
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		/// <summary>The class the workflow is meant for; -3 for any (the callers' "not bound to a class").</summary>
		public int ObjectClass { get; set; } = -3;
		public bool ObjectClassSpecified => this.ObjectClass >= 0;
	}

	public class WorkflowClass : Workflow
	{
	}

	public class Workflows : ApiCollection<Workflow>
	{
	}

	public class StateAdmin
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public string Description { get; set; } = "";
		public int Workflow { get; set; }
		public AccessControlList StateACL { get; set; } = new AccessControlList();
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
		/// <summary>Properties that the state sets on objects that enter it.</summary>
		public PropertyValues ActionSetProperties { get; set; } = new PropertyValues();
		/// <summary>What an object must meet to enter the state.</summary>
		public StateConditions Preconditions { get; set; } = new StateConditions();
		/// <summary>What an object must meet to leave the state.</summary>
		public StateConditions Postconditions { get; set; } = new StateConditions();

		public override string ToString() => this.Name;
	}

	public class StateConditions
	{
		public SearchConditions PropertyConditionsDefinition { get; set; } = new SearchConditionsClass();
	}

	public class StateAdminClass : StateAdmin
	{
	}

	public class StatesAdmin : ApiCollection<StateAdmin>
	{
		public StatesAdmin()
		{
		}

		internal StatesAdmin(IEnumerable<StateAdmin> items) : base(items)
		{
		}
	}

	/// <summary>A workflow state as a client sees it.</summary>
	public class State
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public int Workflow { get; set; }
	}

	public class StateClass : State
	{
	}

	public class States : ApiCollection<State>
	{
	}

	public class StateTransition
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public string Description { get; set; } = "";
		public int FromState { get; set; }
		public int ToState { get; set; }
		public AccessControlList AccessControlList { get; set; } = new AccessControlList();
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
		public SignatureSettings SignatureSettings { get; set; } = new SignatureSettingsClass();
	}

	public class StateTransitionClass : StateTransition
	{
	}

	public class StateTransitions : ApiCollection<StateTransition>
	{
		public StateTransitions()
		{
		}

		internal StateTransitions(IEnumerable<StateTransition> items) : base(items)
		{
		}
	}

	public class SignatureSettings
	{
		public bool IsRequired { get; set; }
		public string Meaning { get; set; } = "";
		public string Reason { get; set; } = "";
	}

	public class SignatureSettingsClass : SignatureSettings
	{
	}

	public class WorkflowAdmin
	{
		public Workflow Workflow { get; set; } = new WorkflowClass();
		public StatesAdmin States { get; set; } = new StatesAdmin();
		public StateTransitions StateTransitions { get; set; } = new StateTransitions();
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
		public AccessControlList Permissions { get; set; } = new AccessControlList();
	}

	public class WorkflowAdminClass : WorkflowAdmin
	{
	}

	public class WorkflowsAdmin : ApiCollection<WorkflowAdmin>
	{
		public WorkflowsAdmin()
		{
		}

		internal WorkflowsAdmin(IEnumerable<WorkflowAdmin> items) : base(items)
		{
		}
	}

	public class UserAccount
	{
		public int ID { get; set; }
		public string LoginName { get; set; } = "";
		public bool InternalUser { get; set; } = true;
		public bool Enabled { get; set; } = true;
		public MFUserAccountVaultRole VaultRoles { get; set; } = MFUserAccountVaultRole.MFUserAccountVaultRoleDefaultRoles;
		public string VaultLanguage { get; set; } = "";

		public UserAccount Clone() => (UserAccount)this.MemberwiseClone();
	}

	public class UserAccountClass : UserAccount
	{
	}

	public class UserAccounts : ApiCollection<UserAccount>
	{
		public UserAccounts()
		{
		}

		internal UserAccounts(IEnumerable<UserAccount> items) : base(items)
		{
		}
	}

	public class LoginAccount
	{
		public string AccountName { get; set; } = "";
		public string UserName { get; set; } = "";
		public string DomainName { get; set; } = "";
		public string FullName { get; set; } = "";
		public string EmailAddress { get; set; } = "";
		public bool Enabled { get; set; } = true;
		public MFLoginServerRole ServerRoles { get; set; } = MFLoginServerRole.MFLoginServerRoleLogIn;
		public int AccountType { get; set; }
		public int LicenseType { get; set; }

		public LoginAccount Clone() => (LoginAccount)this.MemberwiseClone();

		public override string ToString() => this.AccountName;
	}

	public class LoginAccountClass : LoginAccount
	{
	}

	public class LoginAccounts : ApiCollection<LoginAccount>
	{
		public LoginAccounts()
		{
		}

		internal LoginAccounts(IEnumerable<LoginAccount> items) : base(items)
		{
		}
	}

	public class UserGroup
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		/// <summary>Member user IDs; group members are negative group IDs.</summary>
		public IDs Members { get; set; } = new IDs();
		public bool Predefined { get; set; }

		public UserGroup Clone()
		{
			var copy = (UserGroup)this.MemberwiseClone();
			copy.Members = new IDs(this.Members);
			return copy;
		}
	}

	public class UserGroupClass : UserGroup
	{
	}

	public class UserGroups : ApiCollection<UserGroup>
	{
		public UserGroups()
		{
		}

		internal UserGroups(IEnumerable<UserGroup> items) : base(items)
		{
		}
	}

	public class UserGroupAdmin
	{
		public UserGroup UserGroup { get; set; } = new UserGroupClass();
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
		public AccessControlList AccessControlList { get; set; } = new AccessControlList();
	}

	public class UserGroupAdminClass : UserGroupAdmin
	{
	}

	public class UserGroupsAdmin : ApiCollection<UserGroupAdmin>
	{
		public UserGroupsAdmin()
		{
		}

		internal UserGroupsAdmin(IEnumerable<UserGroupAdmin> items) : base(items)
		{
		}
	}

	public class NamedACL
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public AccessControlList AccessControlList { get; set; } = new AccessControlList();
		public string GUID { get; set; } = "";
	}

	public class NamedACLClass : NamedACL
	{
	}

	public class NamedACLs : ApiCollection<NamedACL>
	{
		public NamedACLs()
		{
		}

		internal NamedACLs(IEnumerable<NamedACL> items) : base(items)
		{
		}
	}

	public class NamedACLAdmin
	{
		public NamedACL NamedACL { get; set; } = new NamedACLClass();
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
		public AccessControlList AccessControlListForNamedACL { get; set; } = new AccessControlList();
	}

	public class NamedACLAdminClass : NamedACLAdmin
	{
	}

	public class NamedACLsAdmin : ApiCollection<NamedACLAdmin>
	{
		public NamedACLsAdmin()
		{
		}

		internal NamedACLsAdmin(IEnumerable<NamedACLAdmin> items) : base(items)
		{
		}
	}

	public class View
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public string GUID { get; set; } = "";
		public int Parent { get; set; } = -1;
		public bool HasParent => this.Parent >= 0;
		public int ViewType { get; set; }
		public bool Visible { get; set; } = true;
		public int ViewFlags { get; set; }
		public bool Common { get; set; } = true;
		public bool ReturnLatestVisibleVersion { get; set; }
		public AccessControlList AccessControlList { get; set; } = new AccessControlList();
		public SearchConditions SearchConditions { get; set; } = new SearchConditions();
	}

	public class ViewClass : View
	{
	}

	public class Views : ApiCollection<View>
	{
		public Views()
		{
		}

		internal Views(IEnumerable<View> items) : base(items)
		{
		}
	}
}
