/*
 * Defines serializable types for controlled printing. PrintoutDetails turns a tracking object, and
 * optionally a printout object, into plain strings. UserValidationConfiguration and
 * WorkflowConfiguration are configuration shapes. Their attributes set serialization order, editor
 * help text, labels and required flags, and limit which users, groups, properties, states and
 * transitions can be picked.
 */
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.ControlledPrinting
{
	/// <summary>
	/// Every member is a string, so an instance serializes without carrying any vault object types.
	/// </summary>
	[DataContract]
	public class PrintoutDetails
	{
		[DataMember]
		public string TrackingItem { get; set; }

		[DataMember]
		public string Printout { get; set; }

		[DataMember]
		public string Title { get; set; }

		[DataMember]
		public string Id { get; set; }

		[DataMember]
		public string CreatedDate { get; set; }

		[DataMember]
		public string Rule { get; set; }

		[DataMember]
		public string Reason { get; set; }

		/// <summary>
		/// Leaves every member null so an instance can be filled by property assignment.
		/// </summary>
		public PrintoutDetails()
		{
		}

		/// <summary>
		/// trackingItem is dereferenced on every line and must not be null. printoutItem may be
		/// omitted.
		/// </summary>
		public PrintoutDetails(ObjVerEx trackingItem, ObjVerEx printoutItem = null)
		{
			TrackingItem = trackingItem.ToString();
			// Printout stays null when no printout item is passed.
			Printout = printoutItem?.ToString();
			Title = trackingItem.Title;
			// Id, Rule and Reason are the display text of the tracking item's properties named by
			// the constants, not raw lookup ids.
			Id = trackingItem.GetPropertyText(ControlledPrintingConstants.Properties.TrackingNumber);
			// SpecifyKind only marks the creation time as UTC and does not shift it. The "u"
			// format then writes it as yyyy-MM-dd HH:mm:ssZ, which sorts correctly as text.
			CreatedDate = DateTime.SpecifyKind(trackingItem.Info.CreatedUtc, DateTimeKind.Utc).ToString("u");
			Rule = trackingItem.GetPropertyText(ControlledPrintingConstants.Properties.PrintRuleDisplayName);
			Reason = trackingItem.GetPropertyText(ControlledPrintingConstants.Properties.ReasonForPrint);
		}
	}

	/// <summary>
	/// All six lists allow empty values. The Order values fix the member order in the serialized
	/// form.
	/// </summary>
	[DataContract]
	public class UserValidationConfiguration
	{
		[DataMember(Order = 1)]
		[MFUserGroup(AllowEmpty = true)]
		[JsonConfEditor(HelpTextResourceId = "CPConfigTextUserGroups")]
		public List<MFIdentifier> UserGroups { get; set; }

		/// <summary>
		/// Users can only be picked from the built-in users value list.
		/// </summary>
		[DataMember(Order = 2)]
		[MFValueListItem(AllowEmpty = true, ValueList = MFBuiltInValueList.MFBuiltInValueListUsers)]
		[JsonConfEditor(HelpTextResourceId = "CPConfigTextUsers")]
		public List<MFIdentifier> Users { get; set; }

		/// <summary>
		/// Only property definitions of lookup or multi-select lookup type that point at the users
		/// list are accepted.
		/// </summary>
		[DataMember(Order = 3)]
		[MFPropertyDef(AllowEmpty = true, Datatypes = new MFDataType[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup }, ValueList = MFBuiltInValueList.MFBuiltInValueListUsers)]
		[JsonConfEditor(HelpTextResourceId = "CPConfigTextUserProperties")]
		public List<MFIdentifier> UserProperties { get; set; }

		/// <summary>
		/// Same restriction as UserProperties, but the properties must point at the user groups
		/// list.
		/// </summary>
		[DataMember(Order = 4)]
		[MFPropertyDef(AllowEmpty = true, Datatypes = new MFDataType[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup }, ValueList = MFBuiltInValueList.MFBuiltInValueListUserGroups)]
		[JsonConfEditor(HelpTextResourceId = "CPConfigTextUserGroupProperties")]
		public List<MFIdentifier> UserGroupProperties { get; set; }

		/// <summary>
		/// Placeholders are free strings edited with the placeholderText editor, not vault
		/// references.
		/// </summary>
		[DataMember(Order = 5)]
		[JsonConfEditor(HelpTextResourceId = "CPConfigTextUserPropertyPlaceholders", ChildTypeEditor = "placeholderText")]
		public List<string> UserPropertyPlaceholders { get; set; }

		[DataMember(Order = 6)]
		[JsonConfEditor(HelpTextResourceId = "CPConfigTextUserGroupPropertyPlaceholders", ChildTypeEditor = "placeholderText")]
		public List<string> UserGroupPropertyPlaceholders { get; set; }

	}

	/// <summary>
	/// Both class-level attributes point at the Workflow member: it names the entry in the editor
	/// and is the reference member for the workflow attribute.
	/// </summary>
	[DataContract]
	[JsonConfEditor(NameMember = "Workflow")]
	[MFWorkflow(RefMember = "Workflow")]
	public class WorkflowConfiguration
	{
		[DataMember(Order = 1)]
		[JsonConfEditor(HelpTextResourceId = "CPConfigTextWorkflow", IsRequired = true)]
		public MFIdentifier Workflow { get; set; }

		[DataMember(Order = 2)]
		[MFState]
		[JsonConfEditor(HelpTextResourceId = "CPConfigTextInitialState", Label ="Initial State")]
		public MFIdentifier InitialState { get; set; }

		/// <summary>
		/// Required list, so at least one state that allows printing has to be configured.
		/// </summary>
		[DataMember(Order = 3)]
		[MFState]
		[JsonConfEditor(HelpTextResourceId = "CPConfigTextAvailableForPrintingStates", Label ="Available for Printing States", IsRequired = true)]
		public List<MFIdentifier> AvailableForPrintingStates { get; set; }

		/// <summary>
		/// Unlike the OK and failed transition lists that follow, this single transition is
		/// optional.
		/// </summary>
		[DataMember(Order = 4)]
		[MFStateTransition]
		[JsonConfEditor(HelpTextResourceId ="CPConfigTextRequestPrintTransition", Label = "Request Print Transition")]
		public MFIdentifier RequestPrintTransition { get; set; }

		[DataMember(Order = 5)]
		[MFStateTransition]
		[JsonConfEditor(HelpTextResourceId = "CPConfigTextPrintOkTransitions", Label = "Print OK Transition", IsRequired = true)]
		public List<MFIdentifier> PrintOkTransitions { get; set; }
		
		[DataMember(Order = 6)]
		[MFStateTransition]
		[JsonConfEditor(HelpTextResourceId = "CPConfigTextPrintFailedTransitions", Label = "Print Failed Transitions", IsRequired = true)]
		public List<MFIdentifier> PrintFailedTransitions { get; set; }
	}

}
