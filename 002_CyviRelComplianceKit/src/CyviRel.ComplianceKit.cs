namespace CyviRel.ComplianceKit
{
	using CyviRel.VAF.Configuration;

	/// <summary>
	/// General constants for compliance kit
	/// </summary>
	public static class Constants
	{
		/// <summary>
		/// User ID of the M-Files server
		/// </summary>
		public const int MFServerUserID = -102;

		/// <summary>
		/// Error code returned when a task queue is not found
		/// </summary>
		public const int TaskQueueNotFound = -2147221503;

		/// <summary>
		/// Name of the vault extension method proxy
		/// </summary>
		public static string VaultExtensionMethodProxy = "CyviRel.ComplianceKit.MFEventHandlerVaultExtensionMethod";

		/// <summary>
		/// MetadataStructureItem IDs for Value Lists within the Compliance Kit
		/// </summary>
		[MFValueList(RefMember = "Alias")]
		public static class TimeUnits
		{
			/// <summary>
			/// Alias for the TimeUnits ValueList
			/// </summary>
			public const string Alias = "M-Files.ComplianceKit.TimeUnits";

			/// <summary>
			/// Days
			/// </summary>
			[MFValueListItem]
			public const string Days = "{0D07D3DA-C65F-40CB-949C-73B047347D40}";

			/// <summary>
			/// Months
			/// </summary>
			[MFValueListItem]
			public const string Months = "{119FD6F3-5294-471F-8FB5-C5D6E88C4FD7}";

			/// <summary>
			/// Years
			/// </summary>
			[MFValueListItem]
			public const string Years = "{E0A5B295-4E02-455B-97F9-ECA43043D5DE}";

			/// <summary>
			/// Weeks
			/// </summary>
			[MFValueListItem]
			public const string Weeks = "{FA1E2373-C4B0-4A0F-B519-8C79C3042244}";

			/// <summary>
			/// Week Days
			/// </summary>
			[MFValueListItem]
			public const string WeekDays = "{AF4B78F5-E074-456B-B4DA-77E9E6FD7020}";
		}

		/// <summary>
		/// Metadata constants
		/// </summary>
		public static class Class
		{
			/// <summary>
			/// Class Alias for Empty Signature
			/// </summary>
			public const string EmptySignature = "M-Files.QMS.Signature.Class.Empty";

			/// <summary>
			/// Class Alias for Executed Signature
			/// </summary>
			public const string ExecutedSignature = "M-Files.QMS.Signature.Class.Executed";

			/// <summary>
			/// Class Alias for Invalidated Signature
			/// </summary>
			public const string InvalidatedSignature = "M-Files.QMS.Signature.Class.Invalidated";
		}

		/// <summary>
		/// Metadata constants
		/// </summary>
		public static class ObjectType
		{
			/// <summary>
			/// Object Type Alias for Signature
			/// </summary>
			public const string Signature = "M-Files.QMS.Signature.ObjectType";
		}

		/// <summary>
		/// Metadata constants
		/// </summary>
		public static class Property
		{
			/// <summary>
			/// Property Alias for Is Record
			/// </summary>
			public const string IsRecord = "M-Files.ComplianceKit.IsRecord";

			/// <summary>
			/// Property Alias for Signatures
			/// </summary>
			public const string Signatures = "M-Files.QMS.Signatures";

			/// <summary>
			/// Property Alias for SignatureID
			/// </summary>
			public const string SignatureID = "M-Files.QMS.Signature.Identifier";
		}

		/// <summary>
		/// Product Name constants
		/// </summary>
		public static class Names
		{
			/// <summary>
			/// Design time product name default
			/// </summary>
			public const string ProductName = "Compliance Kit";

			/// <summary>
			/// Product code
			/// </summary>
			public const string ProductCode = "ComplianceKit";

			/// <summary>
			/// Dev name
			/// </summary>
			public const string NamespaceHuman = "M-Files.ComplianceKit";

			/// <summary>
			/// Dev name
			/// </summary>
			public const string Namespace = "CyviRel.ComplianceKit";
		}

		/// <summary>
		/// Application constants
		/// </summary>
		public static class Applications
		{
			/// <summary>
			/// Compliance Kit application alias (within the configuration and as the registry key for the installation path)
			/// </summary>
			public const string ComplianceKit = "{58E4F21F-A933-417D-9C9D-DCC7EA170EE3}";

			/// <summary>
			/// CK Home Screen plugin for 2015 UIX
			/// </summary>
			public const string CKHomeScreen2015 = "F101258B-FD65-4199-B22F-240B507C0DCC";

			/// <summary>
			/// CK Home Screen plugin for 2018 UIX
			/// </summary>
			public const string CKHomeScreen2018 = "61BF8F88-9F27-4196-9E84-5072662E8D51";

			/// <summary>
			/// QMS UI plugin
			/// </summary>
			public const string QmsUi = "4DB617FA-688D-4D1F-AF31-313DEA59042F";

			/// <summary>
			/// Compliance Kit Installer (2015 UI)
			/// </summary>
			public const string CkInstaller = "2740178F-038F-4E61-9A75-F4D1CF3E06DF";

			/// <summary>
			/// QMS UI plugin
			/// </summary>
			public const string QmsUix2 = "1CC712DA-1D15-46AC-9338-5288D6E7D861";
		}
	}
}
