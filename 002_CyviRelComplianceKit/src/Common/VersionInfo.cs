namespace CyviRel.ComplianceKit.Common
{
	/// <summary>
	/// Version and product constants for the assembly; the version strings must match the numeric
	/// parts.
	/// </summary>
	public class VersionInfo
	{
		/// Major version
		public const int MAJOR_VERSION = 26;
		/// Minor version
		public const int MINOR_VERSION = 6;
		/// Build number
		public const int BUILD_NUMBER = 1270;
		/// Patch number
		public const int PATCH_NUMBER = 2;

		/* Version string variants */

		public const string VERSION_STRING = "26.6.1270.2";
		public const string VERSION_STRING_WITH_UNDERSCORES = "26_6_1270_2";

		/// Build year
		public const int BUILD_YEAR = 2026;
		/// Build month
		public const int BUILD_MONTH = 7;
		/// Build day
		public const int BUILD_DAY = 1;

		/// Comments
		public const string COMMENTS = "";
		/// Company name
		public const string COMPANY_NAME = "Northwind Software";
		//Copyright notice
		public const string LEGAL_COPYRIGHT = "Copyright Northwind Software";
		//Trademarks
		public const string LEGAL_TRADEMARKS = "M-Files is a registered trademark of Northwind Software.";
		//Private build
		public const string PRIVATE_BUILD = "";
		/// Product name
		public const string PRODUCT_NAME = "M-Files Compliance Kit";
		/// Special build
		public const string SPECIAL_BUILD = "";
	}
}
