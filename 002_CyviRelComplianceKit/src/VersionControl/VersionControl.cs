/*
 * Central table of vault aliases and constants for version control. It holds class, property,
 * named ACL, value list and value list item identifiers, each tagged with attributes that describe
 * the expected vault element, plus the string values of working copy actions. It also maps
 * VersionControlStatus values to the GUIDs of the controlled status value list items and back.
 * Both maps are built lazily by reflecting over the ValueListItem.ControlledStatus constants, and
 * are then used for lookups in either direction and to resolve vault item IDs. Action IDs for
 * branch and version commands are composed from the scheme identifier and a name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.VersionControl
{
    /// <summary>
    /// Identifiers used for working with Version Control
    /// </summary>
    public static class VersionControl
    {
        /// <summary>
        /// Released is a const string while Branch is an MFIdentifier, so code comparing classes
        /// casts Released to MFIdentifier.
        /// </summary>
        public static class Class
        {
            [MFClass(Required = true, ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument)]
            public const string Released = "M-Files.VersionControl.ReleasedVersion";
            [MFClass(Required = true, ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument)]
            public static MFIdentifier Branch = "M-Files.VersionControl.WorkingCopy";
        }
        /// <summary>
        /// The attributes state the required data type of each property and, for lookups, the value
        /// list it points to.
        /// </summary>
        public static class Property
        {
            [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeBoolean })]
            public static string IsRecord = "M-Files.ComplianceKit.IsRecord";
            [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeBoolean } ,ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument)]
            public static MFIdentifier IsVersionControlled = "M-Files.VersionControl.IsVersionControlled";
            [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeText })]
            public static MFIdentifier VersionLabel= "M-Files.VersionControl.VersionLabel";
            [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeLookup }, ValueList = MFBuiltInObjectType.MFBuiltInObjectTypeDocumentCollection)]
            public static MFIdentifier ControlledDocument = "M-Files.VersionControl.ControlledDocument";
            [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeText })]
            public static MFIdentifier Identifier = "M-Files.VersionControl.Identifier";
            [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeMultiSelectLookup }, ValueList = MFBuiltInObjectType.MFBuiltInObjectTypeDocument)]
            public static MFIdentifier WorkingCopies = "M-Files.VersionControl.WorkingCopies";
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeText })]
            public static MFIdentifier VersionsGroupedBy = "M-Files.VersionControl.VersionsGroupedBy";
            [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeLookup }, ValueList = MFBuiltInObjectType.MFBuiltInObjectTypeDocument)]
            public static MFIdentifier CreatedFrom = "M-Files.VersionControl.CreatedFrom";
            [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeMultiSelectLookup }, ValueList = MFBuiltInObjectType.MFBuiltInObjectTypeDocument)]
            public static MFIdentifier ReleasedVersions = "M-Files.VersionControl.ReleasedVersions";
            [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeLookup }, ValueList = ValueList.ControlledStatus)]
            public static MFIdentifier ControlledStatus = "M-Files.VersionControl.ControlledStatus";
            [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeDate })]
            public static MFIdentifier RetireDate = "M-Files.VersionControl.RetireDate";
        }
        public static class NACL
        {
            [MFNamedACL(Required = false)]
            public static MFIdentifier LockedNACL = "M-Files.ComplianceKit.Locked";
        }
        public static class ValueList
        {
            [MFValueList]
            public const string ControlledStatus = "M-Files.VersionControl.ControlledStatus";
        }
        /// <summary>
        /// The field names here must match VersionControlStatus member names exactly, because
        /// LoadStatusesAndGuids pairs them by name with the case-sensitive Enum.TryParse. A field
        /// whose name has no matching member is left out of both maps.
        /// </summary>
        public static class ValueListItem
        {
            public static class ControlledStatus
            {
                [MFValueListItem(Required = true, ValueList = ValueList.ControlledStatus)]
                public const string InProgress = "{B93FD2B1-2B39-49BD-9E52-D5C92CB75CC5}";
                [MFValueListItem(Required = true, ValueList = ValueList.ControlledStatus)]
                public const string Approved = "{3CD818E9-1C84-40DB-8E1A-E9C0866D0D88}";
                [MFValueListItem(Required = true, ValueList = ValueList.ControlledStatus)]
                public const string Retired = "{2362A580-D729-47C1-8959-EAD1BEB4D101}";
                [MFValueListItem(Required = true, ValueList = ValueList.ControlledStatus)]
                public const string Released = "{D953B617-8B55-4795-BD65-78A80EE047B7}";
                [MFValueListItem(Required = true, ValueList = ValueList.ControlledStatus)]
                public const string Effective = "{6D0A28C3-AEC2-4323-B467-84E9C884AE60}";
                [MFValueListItem(Required = true, ValueList = ValueList.ControlledStatus)]
                public const string Discarded = "{35B14383-643F-47CF-B268-DD0FEEF487BF}";
            }
        }

        public static class BranchAction
        {
            /// <summary>
            /// Value indicating whether to cancel the current status change.
            /// </summary>
            public const string Cancel = "Cancel";
            /// <summary>
            /// Value indicating whether to retire the current working copy.
            /// </summary>
            public const string Retire = "Retire";
            /// <summary>
            /// Value indicating whether to resume the current working copy.
            /// </summary>
            public const string Resume = "Resume";
            /// <summary>
            /// Value indicating whether to release the current working copy as a version.
            /// </summary>
            public const string Version = "Version";
            /// <summary>
            /// Value indicating whether to create a new workspace.
            /// </summary>
            public const string Branch = "Branch";
            /// <summary>
            /// Value indicating whether to abandon the edited workspace and discard the changes.
            /// </summary>
            public const string Abandon = "Abandon";
        }

        /// <summary>
        /// Both maps start null and are filled together by LoadStatusesAndGuids on first use.
        /// </summary>
        private static Dictionary<VersionControlStatus, string> guidByStatus;
        private static Dictionary<string, VersionControlStatus> statusByGuid;

        /// <summary>
        /// A GUID that is not in the map returns Undefined instead of throwing. Keys use the
        /// default ordinal string comparer, so a GUID in different letter case does not match, and
        /// a null guid makes TryGetValue throw.
        /// </summary>
        public static VersionControlStatus StatusFromGuid(string guid)
        {
            if (statusByGuid == null)
                LoadStatusesAndGuids();
            VersionControlStatus res;
            if (statusByGuid.TryGetValue(guid, out res))
                return res;
            return VersionControlStatus.Undefined;
        }

        /// <summary>
        /// Throws ArgumentException for a status with no mapped GUID. Undefined is one such status,
        /// since no ControlledStatus field has that name.
        /// </summary>
        public static string GuidFromStatus(VersionControlStatus status)
        {
            if (guidByStatus == null)
                LoadStatusesAndGuids();
            string res;
            if (guidByStatus.TryGetValue(status, out res))
                return res;
            throw new ArgumentException("Not recognized.", "status");
        }

        /// <summary>
        /// Turns a status into the vault's numeric item ID by resolving its GUID. An unmapped
        /// status throws from GuidFromStatus before the vault is asked.
        /// </summary>
        public static int IDFromStatus(Vault vault, VersionControlStatus status)
        {
            var statusGuid = GuidFromStatus(status);
            var item = vault.ResolveItem(statusGuid);
            return item.ID;
        }

        /// <summary>
        /// GetFields returns the public constants of ControlledStatus. For example, the field
        /// Effective parses to VersionControlStatus.Effective and is stored with its GUID in both
        /// maps.
        /// </summary>
        private static void LoadStatusesAndGuids()
        {
            guidByStatus = new Dictionary<VersionControlStatus, string>();
            statusByGuid = new Dictionary<string, VersionControlStatus>();
            foreach (var f in typeof(ValueListItem.ControlledStatus).GetFields())
            {
                // GetRawConstantValue needs a literal field, and only string constants carry
                // GUIDs.
                if (f.FieldType != typeof(string))
                    continue;
                var id = (string)f.GetRawConstantValue();
                VersionControlStatus status;
                if (Enum.TryParse(f.Name, out status))
                {
                    guidByStatus[status] = id;
                    statusByGuid[id] = status;
                }
            }
        }

        /// <summary>
        /// For example, scheme identifier "S" with branch name "B" gives "Branch-S-B".
        /// </summary>
        public static String GetBranchActionId(VersioningScheme scheme, BranchProperty branch)
        {
            return "Branch-" + scheme.Identifier + "-" + branch.Name;
        }
        /// <summary>
        /// For example, scheme identifier "S" with level name "L" gives "Version-S-L".
        /// </summary>
        public static String GetVersionActionId(VersioningScheme scheme, VersionLevel level)
        {
            return "Version-" + scheme.Identifier + "-" + level.Name;
        }
    }
}
