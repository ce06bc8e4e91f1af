namespace CyviRel.ComplianceKit.AdvancedNotifications
{
	/// <summary>
	/// Contains the aliases, string constants which are used as references to vault objects.
	/// </summary>
	public static class Aliases
	{
		#region Classes

		/// <summary>
		/// Symbolic names for classes.
		/// </summary>
		public static class Classes
		{
			/// <summary>
			/// The notification log class.
			/// </summary>
			public const string NotificationLog = "M-Files.AdvancedNotifications.NotificationLog";
			/// <summary>
			/// The notification rule class.
			/// </summary>
			public const string NotificationRule = "M-Files.AdvancedNotifications.NotificationRule";
		}

		#endregion

		#region Objects

		/// <summary>
		/// Symbolic names for objects.
		/// </summary>
		public static class Objects
		{
			/// <summary>
			/// The notification log.
			/// </summary>
			public const string NotificationLog = "M-Files.AdvancedNotifications.NotificationLog";
			/// <summary>
			/// The notification rule.
			/// </summary>
			public const string NotificationRule = "M-Files.AdvancedNotifications.NotificationRule";
			/// <summary>
			/// The notification group.
			/// </summary>
			public const string NotificationGroup = "M-Files.AdvancedNotifications.NotificationGroup";
			/// <summary>
			/// The person.
			/// </summary>
			public const string Person = "M-Files.AdvancedNotifications.Person";
		}

		#endregion

		#region Properties

		/// <summary>
		/// Symbolic names for properties.
		/// </summary>
		public static class Property
		{
			/// <summary>
			/// The notification log name.
			/// </summary>
			public const string NotificationLogName = "M-Files.AdvancedNotifications.NotificationLogName";
			/// <summary>
			/// The triggering object.
			/// </summary>
			public const string TriggeringObject = "M-Files.AdvancedNotifications.TriggeringObject";
			/// <summary>
			/// The triggered rule.
			/// </summary>
			public const string TriggeredRule = "M-Files.AdvancedNotifications.TriggeredRule";
			/// <summary>
			/// THe email address of a person.
			/// </summary>
			public const string EmailAddress = "M-Files.AdvancedNotifications.EmailAddress";
			/// <summary>
			/// Whether to check the object never being in an error state.
			/// </summary>
			public const string RequireStateChange = "M-Files.AdvancedNotifications.RequireStateChange";
			/// <summary>
			/// Whether a rule is enabled.
			/// </summary>
			public const string Enabled = "M-Files.ComplianceKit.Enabled";
			/// <summary>
			/// THe process async flag.
			/// </summary>
			public const string ProcessAsync = "M-Files.AdvancedNotifications.ProcessAsync";
			/// <summary>
			/// Whether a daily check must be made.
			/// </summary>
			public const string DailyCheck = "M-Files.AdvancedNotifications.DailyCheck";
			/// <summary>
			/// A user account.
			/// </summary>
			public const string UserAccount = "M-Files.AdvancedNotifications.UserAccount";
			/// <summary>
			/// A collection of user accounts (value list items).
			/// </summary>
			public const string UserAccounts = "M-Files.AdvancedNotifications.UserAccounts";
			/// <summary>
			/// A collection of user groups.
			/// </summary>
			public const string UserGroups = "M-Files.AdvancedNotifications.UserGroups";
			/// <summary>
			/// A collection of notification groups.
			/// </summary>
			public const string NotificationGroups = "M-Files.AdvancedNotifications.NotificationGroups";
			/// <summary>
			/// A collection of person objects.
			/// </summary>
			public const string IndividualRecipients = "M-Files.AdvancedNotifications.IndividualRecipients";
			/// <summary>
			/// Whether the subject should be logged.
			/// </summary>
			public const string LoggedSubject = "M-Files.AdvancedNotifications.LoggedSubject";
			/// <summary>
			/// Whether child objects should be referenced in notifications.
			/// </summary>
			public const string ReferenceTree = "M-Files.AdvancedNotifications.ReferenceTree";
			/// <summary>
			/// The subject template for notifications.
			/// </summary>
			public const string SubjectTemplate = "M-Files.AdvancedNotifications.SubjectTemplate";
			/// <summary>
			/// The body template for notifications.
			/// </summary>
			public const string BodyTemplate = "M-Files.AdvancedNotifications.BodyTemplate";
			/// <summary>
			/// A collection of external email addresses.
			/// </summary>
			public const string ExternalEmailAddresses = "M-Files.AdvancedNotifications.ExternalEmailAddresses";
			/// <summary>
			/// The list of email addresses to which a notification was sent.
			/// </summary>
			public const string LoggedRecipients = "M-Files.AdvancedNotifications.LoggedRecipients";

			/// <summary>
			/// Whether to log the notification message.
			/// </summary>
			public const string LoggedMessage = "M-Files.AdvancedNotifications.LoggedMessage";
			
			/// <summary>
			/// Condition filter.
			/// </summary>
			public const string FilterConditions = "M-Files.AdvancedNotifications.FilterConditions";
		}

		#endregion
	}
}
