/*
 * Declares the change request object type, its lookup properties and its status value list as
 * const aliases carrying configuration attributes. It also declares an enum for the statuses and
 * an interface describing a change request class configuration. ChangeRequestStatus ties its
 * lookup to the status list by pointing ValueList at the list's Alias constant, so both use one
 * string.
 */
namespace CyviRel.ComplianceKit.ChangeRequest
{
    using System;

    using CyviRel.VAF.Configuration;

    using static CyviRel.ComplianceKit.ChangeRequest.ChangeRequestConstants.ObjectTypes;

    public static class ChangeRequestConstants
    {
        public static class Properties
        {
            [MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeLookup })]
            public const string AuthorizingChangeRequest = "M-Files.ChangeRequest.AuthorizingChangeRequest";

            [MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeLookup })]
            public const string ControlledDocument = "M-Files.ChangeRequest.ControlledDocument";

            [MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeLookup })]
            public const string TargetWorkingCopy = "M-Files.ChangeRequest.TargetWorkingCopy";

            /// <summary>
            /// TargetReleasedVersions accepts either a single or a multi-select lookup and is
            /// explicitly not required.
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeLookup, CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup })]
            public const string TargetReleasedVersions = "M-Files.ChangeRequest.TargetReleasedVersions";

            [MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup })]
            public const string AffectedWorkingCopies = "M-Files.ChangeRequest.AffectedWorkingCopies";

            [MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup })]
            public const string AffectedReleasedVersions = "M-Files.ChangeRequest.AffectedReleasedVersions";

            /// <summary>
            /// ChildChangeRequests also accepts both lookup kinds, but it is the one property here
            /// marked Required = true.
            /// </summary>
            [MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup, CyviRelAPI.MFDataType.MFDatatypeLookup }, Required = true)]
            public const string ChildChangeRequests = "M-Files.ChangeRequest.ChildChangeRequests";

            /// <summary>
            /// The property alias ends in ChangeRequestStatuses under the ChangeRequest prefix,
            /// while the value list alias it refers to uses the ComplianceKit prefix.
            /// </summary>
            [MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeLookup }, ValueList = ChangeRequestStatuses.Alias)]
            public const string ChangeRequestStatus = "M-Files.ChangeRequest.ChangeRequestStatuses";
        }

        /// <summary>
        /// RefMember names the Alias constant through nameof, so renaming Alias keeps the attribute
        /// in step. Each MFValueListItem constant identifies an item by a GUID string.
        /// </summary>
        [MFValueList(RefMember = nameof(ChangeRequestStatuses.Alias))]
        public static class ChangeRequestStatuses
        {
            public const string Alias = "M-Files.ComplianceKit.ChangeRequestStatuses";

            /// <summary>
            /// In progress (changing) — the change analysis is in progress, and nobody has yet actually approved the change.
            /// </summary>
            [MFValueListItem]
            public const string InProgress = "{F28C6653-838B-4987-BB20-B9CDC2A5DF33}";

            /// <summary>
            /// Approved — the change has been approved.
            /// </summary>
            [MFValueListItem]
            public const string Approved = "{43CA9A34-72FC-4894-A7DD-B2BC7092398B}";

            [MFValueListItem]
            public const string UnderRevisement = "{60C9F1ED-1AA8-4A36-8AA0-6E0A093AEFF9}";

            [MFValueListItem]
            public const string Cancelled = "{439E6EA9-D22D-4760-BCD8-76729F0782E0}";

            [MFValueListItem]
            public const string Completed = "{6C0D9BDD-66B0-4E4A-899F-6125619777C1}";
        }

        public static class ObjectTypes
        {
            [MFObjType]
            public const string ChangeRequest = "M-Files.ChangeRequest.ChangeRequest";
        }
    }

    public interface IChangeRequestClassConfiguration
    {
        MFIdentifier Class { get; set; }

        bool AutoComplete { get; }

        Type Type { get; }
    }

    /// <summary>
    /// The enum numbers do not follow the value list order. The list declares Cancelled before
    /// Completed, while here Completed is 4 and Cancelled is 5. Unknown, at 0 and so the default,
    /// has no list item.
    /// </summary>
    public enum ChangeRequestStatus
    {
        Unknown = 0,
        InProgress = 1,
        Approved = 2,
        UnderRevisement = 3,
        Completed = 4,
        Cancelled = 5,
    }
}
