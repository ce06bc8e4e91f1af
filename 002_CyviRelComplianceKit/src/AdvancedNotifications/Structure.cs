/*
 * Gathers the alias strings for notification object types, classes and property definitions into
 * nested static classes, so other code names each vault element by field instead of by literal.
 * Each field is an MFIdentifier created from a string through an implicit conversion. Its
 * attribute marks which kind of element the alias names, and property attributes also list the
 * expected data type. Objects and Classes use the same alias strings for NotificationLog and
 * NotificationRule, so the object type and the class of that name share one string.
 */
using CyviRel.VAF.Configuration;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
	/// <summary>
	/// Field names repeat across the nested groups, so callers must qualify them with Objects,
	/// Classes or Properties to pick the right kind.
	/// </summary>
	public static class Structure
	{
		/// <summary>
		/// Object type aliases; Person and NotificationGroup have no matching entry in Classes,
		/// unlike the log and rule types.
		/// </summary>
		public static class Objects
		{
			[MFObjType]
			public static readonly MFIdentifier NotificationLog = "M-Files.AdvancedNotifications.NotificationLog";

			[MFObjType]
			public static readonly MFIdentifier NotificationRule = "M-Files.AdvancedNotifications.NotificationRule";

			[MFObjType]
			public static readonly MFIdentifier NotificationGroup = "M-Files.AdvancedNotifications.NotificationGroup";

			[MFObjType]
			public static readonly MFIdentifier Person = "M-Files.AdvancedNotifications.Person";
		}

		public static class Classes
		{
			[MFClass]
			public static readonly MFIdentifier NotificationLog = "M-Files.AdvancedNotifications.NotificationLog";

			[MFClass]
			public static readonly MFIdentifier NotificationRule = "M-Files.AdvancedNotifications.NotificationRule";
		}

		public static class Properties
		{
			/// <summary>
			/// TriggeringObject and TriggeredRule are declared as plain text, not lookups, so they
			/// hold a textual value rather than a reference to another object.
			/// </summary>
			[MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeText })]
			public static readonly MFIdentifier NotificationLogName = "M-Files.AdvancedNotifications.NotificationLogName";

			[MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeText })]
			public static readonly MFIdentifier TriggeringObject = "M-Files.AdvancedNotifications.TriggeringObject";

			[MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeText })]
			public static readonly MFIdentifier TriggeredRule = "M-Files.AdvancedNotifications.TriggeredRule";

			[MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeText })]
			public static readonly MFIdentifier EmailAddress = "M-Files.AdvancedNotifications.EmailAddress";

			[MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeBoolean })]
			public static readonly MFIdentifier ProcessAsync = "M-Files.AdvancedNotifications.ProcessAsync";

			[MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeBoolean })]
			public static readonly MFIdentifier DailyCheck = "M-Files.AdvancedNotifications.DailyCheck";

			/// <summary>
			/// Unlike every other alias in Structure, Enabled uses the ComplianceKit prefix rather
			/// than AdvancedNotifications, so a search on the feature prefix will not find it.
			/// </summary>
			[MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeBoolean })]
			public static readonly MFIdentifier Enabled = "M-Files.ComplianceKit.Enabled";

			[MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeBoolean })]
			public static readonly MFIdentifier RequireStateChange = "M-Files.AdvancedNotifications.RequireStateChange";

			/// <summary>
			/// UserAccount is a single-value lookup, while UserAccounts just below is a
			/// multi-select lookup; the names differ only by the plural s, so choose by the data
			/// type needed.
			/// </summary>
			[MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeLookup })]
			public static readonly MFIdentifier UserAccount = "M-Files.AdvancedNotifications.UserAccount";

			[MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup })]
			public static readonly MFIdentifier UserAccounts = "M-Files.AdvancedNotifications.UserAccounts";

			[MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup })]
			public static readonly MFIdentifier UserGroups = "M-Files.AdvancedNotifications.UserGroups";

			[MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup })]
			public static readonly MFIdentifier NotificationGroups = "M-Files.AdvancedNotifications.NotificationGroups";
			
			[MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup })]
			public static readonly MFIdentifier IndividualRecipients = "M-Files.AdvancedNotifications.IndividualRecipients";

			/// <summary>
			/// These multi-line text properties hold templates, logged values, the reference tree,
			/// external addresses and filter conditions, all stored as text.
			/// </summary>
			[MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeMultiLineText })]
			public static readonly MFIdentifier LoggedSubject = "M-Files.AdvancedNotifications.LoggedSubject";

			[MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeMultiLineText })]
			public static readonly MFIdentifier ReferenceTree = "M-Files.AdvancedNotifications.ReferenceTree";

			[MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeMultiLineText })]
			public static readonly MFIdentifier SubjectTemplate = "M-Files.AdvancedNotifications.SubjectTemplate";

			[MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeMultiLineText })]
			public static readonly MFIdentifier BodyTemplate = "M-Files.AdvancedNotifications.BodyTemplate";

			[MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeMultiLineText })]
			public static readonly MFIdentifier ExternalEmailAddresses = "M-Files.AdvancedNotifications.ExternalEmailAddresses";

			[MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeMultiLineText })]
			public static readonly MFIdentifier LoggedRecipients = "M-Files.AdvancedNotifications.LoggedRecipients";

			[MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeMultiLineText })]
			public static readonly MFIdentifier LoggedMessage = "M-Files.AdvancedNotifications.LoggedMessage";

			[MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeMultiLineText })]
			public static readonly MFIdentifier FilterConditions = "M-Files.AdvancedNotifications.FilterConditions";
		}
	}
}
