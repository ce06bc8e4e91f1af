/*
 * Holds the version control settings for one class: a versioning scheme chosen by identifier, an
 * optional released-version workflow, and white and black lists of property definitions. It also
 * holds UI switches, an auto supersede state, a multi-select document lookup for effective
 * versions, and the classes for working copies and released versions. The type only carries data.
 * Its attributes tell the configuration editor how to show and check each member and control how
 * members are serialized.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Diagnostics.CodeAnalysis;
using CyviRel.VAF.Configuration;
using MFIdsVersionControl = CyviRel.ComplianceKit.VersionControl.VersionControl;
using CyviRelAPI;
using Newtonsoft.Json;
using System;
using CyviRel.ComplianceKit;


namespace CyviRel.ComplianceKit.VersionControl
{
	[DataContract(Namespace = "")]
	[JsonConfEditor(
		NameMember = nameof(Class),
		HelpTextResourceId = "VersionControl_cVersionControlledClass")]
	[MFWorkflow(
		RefMember = nameof(ReleasedVersionWorkflow),
		AllowEmpty = true)]
	[SuppressMessage (category: "Microsoft.Design", checkId: "CA1506", Justification = "Not a problem.")]
	public class VersionControlledClass
	{
		[DataMember(Order = 1)]
		[MFClass]
		[JsonConfEditor(
			HelpTextResourceId = "VersionControl_cVersionControlledClass_pClass")]
		public MFIdentifier Class
		{ get; set; }

		/// <summary>
		/// Stores a scheme Identifier, not the scheme itself. The options editor offers the
		/// identifiers that VersioningScheme publishes under the same "vc_schemes" list name.
		/// </summary>
		[DataMember(Order = 2)]
		[JsonConfEditor(
			IsRequired = true,
			TypeEditor = "options",
			HelpTextResourceId = "VersionControl_cVersionControlledClass_pScheme")]
		[VAF.Configuration.DynamicList.DynamicListSubscriber (ListName = "vc_schemes")]
		public string Scheme
		{ get; set; }

		/// <summary>
		/// May be left empty, and the class-level MFWorkflow attribute names this member as its
		/// workflow reference.
		/// </summary>
		[DataMember(Order = 3, EmitDefaultValue = false)]
		[JsonConfEditor(
			HelpTextResourceId = "VersionControl_cVersionControlledClass_pReleasedVersionWorkflow",
			Label = "Released Version Workflow")]
		public MFIdentifier ReleasedVersionWorkflow
		{ get; set; }

		[DataMember(Order = 4, EmitDefaultValue = false)]
		[MFPropertyDef (AllowEmpty = true)]
		[JsonConfEditor(
			Label = "White List Properties from Working Copy")]
		public List<MFIdentifier> WhiteListPropertiesFromWorkingCopy
		{ get; set; }

		/// <summary>
		/// An empty list is accepted, and with EmitDefaultValue false a null list is left out of
		/// the serialized output.
		/// </summary>
		[DataMember(Order = 5, EmitDefaultValue = false)]
		[MFPropertyDef (AllowEmpty = true)]
		[JsonConfEditor(
			HelpTextResourceId = "VersionControl_cVersionControlledClass_pBlackListPropertiesFromControlledDoc",
			Label = "Black List Properties from Controlled Doc")]
		public List<MFIdentifier> BlackListPropertiesFromControlledDoc
		{ get; set; }

		[DataMember(Order = 6)]
		[JsonConfEditor(
			HelpTextResourceId = "VersionControl_cVersionControlledClass_pDisableUI",
			Label = "Disable UI")]
		public bool DisableUI
		{ get; set; }

		/// <summary>
		/// Nullable, so an unset value stays distinct from false; the editor hides this member
		/// while DisableUI is true.
		/// </summary>
		[DataMember(Order = 6)]
		[JsonConfEditor(
			Label = "Disable Retire Button",
			HelpText = "Defines whether the Retire button should be hidden from the user interface " +
			"when working copies with this class are selected in the listing area.",
			HideWhen = ".parent._children{ .key == 'DisableUI' && .value === true }")]
		public bool? DisableRetireButton
		{ get; set; }

		[DataMember(Order = 7, EmitDefaultValue = false)]
		[MFState(AllowEmpty = true)]
		[JsonConfEditor(
			HelpTextResourceId = "VersionControl_cVersionControlledClass_pAutoSupersedeState",
			Label = "Auto Supersede State")]
		public MFIdentifier AutoSupersedeState
		{ get; set; }

		/// <summary>
		/// Only multi-select lookups over documents are accepted here.
		/// </summary>
		[DataMember(Order = 8, EmitDefaultValue = false)]
		[MFPropertyDef (
			Required = true,
			AllowEmpty = true,
			Datatypes = new [] { MFDataType.MFDatatypeMultiSelectLookup },
			ValueList = MFBuiltInObjectType.MFBuiltInObjectTypeDocument)]
		[JsonConfEditor(
			HelpTextResourceId = "VersionControl_cVersionControlledClass_pEffectiveVersionsProperty",
			Label = "Effective Versions Property")]
		public MFIdentifier EffectiveVersionsProperty
		{ get; set; }

		[DataMember(Order = 9, EmitDefaultValue = false)]
		[MFClass (ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument,
			AllowEmpty = true)]
		[JsonConfEditor (
			HelpTextResourceId = "VersionControl_cVersionControlledClass_pWorkingCopyClass",
			Label = "Working Copy Class")]
		public MFIdentifier WorkingCopyClass
		{ get; set; }

		[DataMember(Order = 10, EmitDefaultValue = false)]
		[MFClass (ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument,
			AllowEmpty = true)]
		[JsonConfEditor (
			HelpTextResourceId = "VersionControl_cVersionControlledClass_pReleasedVersionClass",
			Label = "Released Version Class")]
		public MFIdentifier ReleasedVersionClass
		{ get; set; }

		/// <summary>
		/// Not a data member, so it is not serialized; every instance starts with an empty
		/// dictionary.
		/// </summary>
		internal Dictionary<string, string> OptionsByDeprecatedOption = new Dictionary<string, string> { };

		public VersionControlledClass ()
		{
			DisableUI = false;
		}
	}
}
