// Stand-in for the application framework (CyviRel.VAF): the MF* attributes that mark configuration members and
// static structure fields as references to metadata structure elements. The metadata structure validator resolves
// the marked MFIdentifier members against the vault and reports what it cannot find.
using System;
using CyviRelAPI;

namespace CyviRel.VAF.Configuration
{
	/// <summary>
	/// Base of the structure reference attributes.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = true)]
	public abstract class MFStructureReferenceAttribute : Attribute
	{
		/// <summary>
		/// The element must exist in the vault (default true).
		/// </summary>
		public bool Required { get; set; } = true;

		/// <summary>
		/// An empty reference is accepted.
		/// </summary>
		public bool AllowEmpty { get; set; }

		/// <summary>
		/// For a class (configuration object) marked with the attribute: the member holding the identifier.
		/// </summary>
		public string RefMember { get; set; }

		/// <summary>
		/// The CyviRelAPI type the reference is resolved as.
		/// </summary>
		public abstract Type StructureType { get; }

		/// <summary>
		/// The metadata structure item kind, for validation findings.
		/// </summary>
		public abstract MFMetadataStructureItem StructureItem { get; }
	}

	public class MFPropertyDefAttribute : MFStructureReferenceAttribute
	{
		/// <summary>
		/// Accepted data types (null: any).
		/// </summary>
		public MFDataType[] Datatypes { get; set; }

		/// <summary>
		/// For lookups: the value list (alias, GUID, ID or built-in value list / object type enum).
		/// </summary>
		public object ValueList { get; set; }

		/// <summary>
		/// The object type the property must be usable with (for documentation; not checked).
		/// </summary>
		public object ObjectType { get; set; }

		/// <summary>
		/// False: the reference is resolved but the data type and value list are not checked.
		/// </summary>
		public bool Validate { get; set; } = true;

		public override Type StructureType => typeof(PropertyDef);
		public override MFMetadataStructureItem StructureItem => MFMetadataStructureItem.MFMetadataStructureItemPropertyDef;
	}

	public class MFClassAttribute : MFStructureReferenceAttribute
	{
		/// <summary>
		/// The object type the class must belong to (alias, GUID, ID or MFBuiltInObjectType).
		/// </summary>
		public object ObjectType { get; set; }

		/// <summary>
		/// Properties expected on the class (identifiers).
		/// </summary>
		public object[] AssociatedProperties { get; set; }

		public override Type StructureType => typeof(ObjectClass);
		public override MFMetadataStructureItem StructureItem => MFMetadataStructureItem.MFMetadataStructureItemClass;
	}

	public class MFObjTypeAttribute : MFStructureReferenceAttribute
	{
		public override Type StructureType => typeof(ObjType);
		public override MFMetadataStructureItem StructureItem => MFMetadataStructureItem.MFMetadataStructureItemObjectType;
	}

	public class MFValueListAttribute : MFStructureReferenceAttribute
	{
		public override Type StructureType => typeof(ObjType);
		public override MFMetadataStructureItem StructureItem => MFMetadataStructureItem.MFMetadataStructureItemValueList;
	}

	public class MFValueListItemAttribute : MFStructureReferenceAttribute
	{
		/// <summary>
		/// The value list of the item (alias, GUID, ID or built-in enum).
		/// </summary>
		public object ValueList { get; set; }

		public override Type StructureType => typeof(ValueListItem);
		public override MFMetadataStructureItem StructureItem => MFMetadataStructureItem.MFMetadataStructureItemValueList;
	}

	public class MFWorkflowAttribute : MFStructureReferenceAttribute
	{
		public override Type StructureType => typeof(Workflow);
		public override MFMetadataStructureItem StructureItem => MFMetadataStructureItem.MFMetadataStructureItemWorkflow;
	}

	public class MFStateAttribute : MFStructureReferenceAttribute
	{
		public override Type StructureType => typeof(State);
		public override MFMetadataStructureItem StructureItem => MFMetadataStructureItem.MFMetadataStructureItemState;
	}

	public class MFStateTransitionAttribute : MFStructureReferenceAttribute
	{
		public override Type StructureType => typeof(StateTransition);
		public override MFMetadataStructureItem StructureItem => MFMetadataStructureItem.MFMetadataStructureItemStateTransition;
	}

	public class MFUserGroupAttribute : MFStructureReferenceAttribute
	{
		public override Type StructureType => typeof(UserGroup);
		public override MFMetadataStructureItem StructureItem => MFMetadataStructureItem.MFMetadataStructureItemUserGroup;
	}

	public class MFNamedACLAttribute : MFStructureReferenceAttribute
	{
		public override Type StructureType => typeof(NamedACL);
		public override MFMetadataStructureItem StructureItem => MFMetadataStructureItem.MFMetadataStructureItemNamedAccessControlList;
	}

	public class MFViewAttribute : MFStructureReferenceAttribute
	{
		public override Type StructureType => typeof(View);
		public override MFMetadataStructureItem StructureItem => MFMetadataStructureItem.MFMetadataStructureItemView;
	}

	public class MFClassGroupAttribute : MFStructureReferenceAttribute
	{
		public override Type StructureType => typeof(ClassGroup);
		public override MFMetadataStructureItem StructureItem => MFMetadataStructureItem.MFMetadataStructureItemClassGroup;
	}

	/// <summary>
	/// A reference to an object (by GUID).
	/// </summary>
	public class MFObjectAttribute : MFStructureReferenceAttribute
	{
		public override Type StructureType => typeof(ObjectVersion);
		public override MFMetadataStructureItem StructureItem => MFMetadataStructureItem.MFMetadataStructureItemNone;
	}
}
