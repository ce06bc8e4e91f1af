/*
 * Configuration for a rule that relates a new object to other objects through a lookup or
 * multi-select lookup property, optionally in reverse and optionally updating the relationship.
 */
using System.Runtime.Serialization;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.DynamicList;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.ObjectCreator.Model
{
	[DataContract]
	[JsonConfEditor(NameMember = nameof(Property))]
	public class RelatedObjectRule
	{
		[DataMember(Order = 1)]
		[MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup })]
		[JsonConfEditor(HelpTextResourceId = "ObjectCreator_cRelatedObjectRule_pProperty")]
		public MFIdentifier Property { get; set; }

		[DataMember(Order = 2)]
		[JsonConfEditor(HelpTextResourceId = "ObjectCreator_cRelatedObjectRule_pReverse", DefaultValue = false)]
		public bool Reverse { get; set; }

		/// <summary>
		/// Object type and class are shown only when Reverse is true, and the class choices are
		/// filtered by the selected object type.
		/// </summary>
		[DataMember(Order = 3)]
		[MFObjType(AllowEmpty = true)]
		[JsonConfEditor(HelpTextResourceId = "ObjectCreator_cRelatedObjectRule_pObjType", Label = "Object Type", Hidden = true, ShowWhen = ".parent._children{.key == 'Reverse' && .value == true }" )]
		public MFIdentifier ObjType { get; set; }

		[DataMember(Order = 4)]
		[MFClass(AllowEmpty = true)]
		[MFSubstructureReference(HelpTextResourceId = "ObjectCreator_cRelatedObjectRule_pClass", Hidden = true, ShowWhen = ".parent._children{.key == 'Reverse' && .value == true }", FilterReferencePath = ".parent._children{.key=='ObjType'}")]
		public MFIdentifier Class { get; set; }

		/// <summary>
		/// Chosen from the options supplied by the dynamic list named here rather than typed in
		/// freely.
		/// </summary>
		[DataMember(Order = 5)]
		[DynamicListSubscriber(ListName = "oc_ruleKeys")]
		[JsonConfEditor(TypeEditor = "options", HelpTextResourceId = "ObjectCreator_cRelatedObjectRule_pUseKey", Label = "Use Key")]
		public string UseKey { get; set; }

		[DataMember(Order = 6)]
		[JsonConfEditor(Label = "Update Relationship", HelpTextResourceId = "ObjectCreator_cRelatedObjectRule_pUpdateRelationship", DefaultValue = false)]
		public bool UpdateRelationship { get; set; }

		/// <summary>
		/// Carries MFSkip; both flags start false here, matching their editor defaults.
		/// </summary>
		[MFSkip]
		public RelatedObjectRule()
		{
			// these are unchanged from default but to ise the attribute to mark config as a reverse rule must be set.
			Reverse = false;
			UpdateRelationship = false;
		}

	}
}
