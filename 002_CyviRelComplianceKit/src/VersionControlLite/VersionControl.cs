/*
 * Holds constants for the version control feature: a task key for publish requests, five required
 * property aliases and a comment format. IsRecord is a plain string, while the other four are
 * MFIdentifier fields.
 */
using CyviRel.VAF.Configuration;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.VersionControlLite
{
    public static class VersionControl
	{
		/// <summary>
		/// Task used to request object to be published.
		/// </summary>
		public const string TRANSKEY_REQUEST_OBJECT_PUBLISHING = "RequestVersionControlLitePublish";

		public static class Property
		{
            /// <summary>
            /// Each property is marked required and limited to the single data type listed.
            /// </summary>
            [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeBoolean })]
            public static string IsRecord = "M-Files.ComplianceKit.IsRecord";

            [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeBoolean })]
			public static MFIdentifier IsVersionControlled = "M-Files.VersionControl.IsVersionControlled";

            [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeBoolean })]
			public static MFIdentifier IsSingleVersionPublished = "M-Files.VersionControl.IsSingleVersionPublished";

            [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeText })]
			public static MFIdentifier VersionLabel = "M-Files.VersionControl.VersionLabel";

            [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeText })]
			public static MFIdentifier Identifier = "M-Files.VersionControl.Identifier";
        }

		public static class Comments
		{
			/// <summary>
			/// Takes two format arguments, so string.Format(NewVersion, "A", "B") gives "A: B".
			/// </summary>
			public const string NewVersion = "{0}: {1}";
		}
	}
}
