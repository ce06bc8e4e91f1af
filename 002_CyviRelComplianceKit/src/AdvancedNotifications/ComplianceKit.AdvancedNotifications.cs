/*
 * Declares the notification module's object types, classes and property definitions twice. The
 * first class holds them as MFIdentifier fields whose configuration attributes state what kind of
 * item each is and, for properties, the data type. The second class holds them as const strings
 * with the same alias text. The const copies can appear in attribute arguments, switch labels and
 * default parameter values, where a static readonly MFIdentifier field cannot. Every field in the
 * first class has a constant with identical text in the second, so changing an alias means editing
 * both.
 */
namespace CyviRel.ComplianceKit.AdvancedNotifications
{
    using CyviRel.VAF.Configuration;

    /// <summary>
    /// These fields are static readonly rather than const because MFIdentifier is not a C# constant
    /// type. Assigning a string literal to each one relies on an implicit conversion from string,
    /// which runs when the class is first initialised.
    /// </summary>
    public static class AdvancedNotificationsStructure
    {
        /// <summary>
        /// NotificationLog and NotificationRule use the same alias text here as in Classes below.
        /// Only the MFObjType or MFClass attribute marks which kind of item each field names.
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

        /// <summary>
        /// Only two classes are declared, so NotificationGroup and Person appear in this structure
        /// as object types alone.
        /// </summary>
        public static class Classes
        {
            [MFClass]
            public static readonly MFIdentifier NotificationLog = "M-Files.AdvancedNotifications.NotificationLog";

            [MFClass]
            public static readonly MFIdentifier NotificationRule = "M-Files.AdvancedNotifications.NotificationRule";
        }

        public static class Properties
        {
            [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeText })]
            public static readonly MFIdentifier NotificationLogName = "M-Files.AdvancedNotifications.NotificationLogName";

            /// <summary>
            /// TriggeringObject and TriggeredRule are declared as plain text, not lookups, so they
            /// hold text values rather than lookup references.
            /// </summary>
            [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeText })]
            public static readonly MFIdentifier TriggeringObject = "M-Files.AdvancedNotifications.TriggeringObject";

            [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeText })]
            public static readonly MFIdentifier TriggeredRule = "M-Files.AdvancedNotifications.TriggeredRule";

            [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeText })]
            public static readonly MFIdentifier EmailAddress = "M-Files.AdvancedNotifications.EmailAddress";

            [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeBoolean })]
            public static readonly MFIdentifier ProcessAsync = "M-Files.AdvancedNotifications.ProcessAsync";

            [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeBoolean })]
            public static readonly MFIdentifier DailyCheck = "M-Files.AdvancedNotifications.DailyCheck";

            /// <summary>
            /// Enabled is the one alias in this class with the ComplianceKit prefix instead of
            /// AdvancedNotifications, and the constants class repeats that same prefix.
            /// </summary>
            [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeBoolean })]
            public static readonly MFIdentifier Enabled = "M-Files.ComplianceKit.Enabled";

            [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeBoolean })]
            public static readonly MFIdentifier RequireStateChange = "M-Files.AdvancedNotifications.RequireStateChange";

            /// <summary>
            /// UserAccount takes a single lookup value. UserAccounts, UserGroups,
            /// NotificationGroups and IndividualRecipients below are multi-select lookups, so
            /// reading them yields a list rather than one item.
            /// </summary>
            [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeLookup })]
            public static readonly MFIdentifier UserAccount = "M-Files.AdvancedNotifications.UserAccount";

            [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup })]
            public static readonly MFIdentifier UserAccounts = "M-Files.AdvancedNotifications.UserAccounts";

            [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup })]
            public static readonly MFIdentifier UserGroups = "M-Files.AdvancedNotifications.UserGroups";

            [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup })]
            public static readonly MFIdentifier NotificationGroups = "M-Files.AdvancedNotifications.NotificationGroups";

            [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup })]
            public static readonly MFIdentifier IndividualRecipients = "M-Files.AdvancedNotifications.IndividualRecipients";

            /// <summary>
            /// From here to FilterConditions every property is multi-line text. That covers the
            /// logged subject, recipients and message, the reference tree, both templates, the
            /// external addresses and the filter conditions.
            /// </summary>
            [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeMultiLineText })]
            public static readonly MFIdentifier LoggedSubject = "M-Files.AdvancedNotifications.LoggedSubject";

            [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeMultiLineText })]
            public static readonly MFIdentifier ReferenceTree = "M-Files.AdvancedNotifications.ReferenceTree";

            [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeMultiLineText })]
            public static readonly MFIdentifier SubjectTemplate = "M-Files.AdvancedNotifications.SubjectTemplate";

            [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeMultiLineText })]
            public static readonly MFIdentifier BodyTemplate = "M-Files.AdvancedNotifications.BodyTemplate";

            /// <summary>
            /// External addresses are free multi-line text, not lookups, so they need not match any
            /// user or person object in the vault.
            /// </summary>
            [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeMultiLineText })]
            public static readonly MFIdentifier ExternalEmailAddresses = "M-Files.AdvancedNotifications.ExternalEmailAddresses";

            [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeMultiLineText })]
            public static readonly MFIdentifier LoggedRecipients = "M-Files.AdvancedNotifications.LoggedRecipients";

            [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeMultiLineText })]
            public static readonly MFIdentifier LoggedMessage = "M-Files.AdvancedNotifications.LoggedMessage";

            /// <summary>
            /// Filter conditions are stored as multi-line text, so any code reading them gets a
            /// string to interpret, not structured values.
            /// </summary>
            [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeMultiLineText })]
            public static readonly MFIdentifier FilterConditions = "M-Files.AdvancedNotifications.FilterConditions";
        }
    }

    /// <summary>
    /// These nested classes mirror the structure above, except that the property constants sit in a
    /// class named Property, singular, while the structure uses Properties.
    /// </summary>
    public static class AdvancedNotificationsAliases
    {
        public static class Classes
        {
            public const string NotificationLog = "M-Files.AdvancedNotifications.NotificationLog";

            public const string NotificationRule = "M-Files.AdvancedNotifications.NotificationRule";
        }

        public static class Objects
        {
            public const string NotificationLog = "M-Files.AdvancedNotifications.NotificationLog";

            public const string NotificationRule = "M-Files.AdvancedNotifications.NotificationRule";

            public const string NotificationGroup = "M-Files.AdvancedNotifications.NotificationGroup";

            public const string Person = "M-Files.AdvancedNotifications.Person";
        }

        public static class Property
        {
            public const string NotificationLogName = "M-Files.AdvancedNotifications.NotificationLogName";

            public const string TriggeringObject = "M-Files.AdvancedNotifications.TriggeringObject";

            public const string TriggeredRule = "M-Files.AdvancedNotifications.TriggeredRule";

            public const string EmailAddress = "M-Files.AdvancedNotifications.EmailAddress";

            public const string RequireStateChange = "M-Files.AdvancedNotifications.RequireStateChange";
            public const string Enabled = "M-Files.ComplianceKit.Enabled";

            public const string ProcessAsync = "M-Files.AdvancedNotifications.ProcessAsync";

            public const string DailyCheck = "M-Files.AdvancedNotifications.DailyCheck";

            public const string UserAccount = "M-Files.AdvancedNotifications.UserAccount";

            public const string UserAccounts = "M-Files.AdvancedNotifications.UserAccounts";

            public const string UserGroups = "M-Files.AdvancedNotifications.UserGroups";

            public const string NotificationGroups = "M-Files.AdvancedNotifications.NotificationGroups";

            public const string IndividualRecipients = "M-Files.AdvancedNotifications.IndividualRecipients";

            public const string LoggedSubject = "M-Files.AdvancedNotifications.LoggedSubject";

            public const string ReferenceTree = "M-Files.AdvancedNotifications.ReferenceTree";

            public const string SubjectTemplate = "M-Files.AdvancedNotifications.SubjectTemplate";

            public const string BodyTemplate = "M-Files.AdvancedNotifications.BodyTemplate";

            public const string ExternalEmailAddresses = "M-Files.AdvancedNotifications.ExternalEmailAddresses";

            public const string LoggedRecipients = "M-Files.AdvancedNotifications.LoggedRecipients";

            public const string LoggedMessage = "M-Files.AdvancedNotifications.LoggedMessage";
            public const string FilterConditions = "M-Files.AdvancedNotifications.FilterConditions";
        }
    }
}
