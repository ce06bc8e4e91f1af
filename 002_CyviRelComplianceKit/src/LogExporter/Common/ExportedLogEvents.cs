/*
 * Lists the event types and event categories that IExportedLogAccess.Events accepts as filters,
 * with every value written out. EventType runs without gaps from 0 to 96 and EventCategory from 0
 * to 9. Each enum starts at Undefined, which is therefore its default value.
 */
namespace CyviRel.ComplianceKit.LogExporter.Common
{
    /// <summary>
    /// Because every number is explicit, inserting a member mid-list does not shift the others, but
    /// a new member needs its own unused number.
    /// </summary>
    public enum EventType
    {
        Undefined = 0,
        FileAccessed = 1,
        ObjectChanged = 2,
        NewObject = 3,
        Rollback = 4,
        Checkout = 5,
        Checkin = 6,
        UndoCheckout = 7,
        ObjectDeleted = 8,
        ObjectVersionDestroyed = 9,
        ObjectDestroyed = 10,
        Login = 11,
        Logout = 12,
        BackupStarted = 13,
        BackupCompleted = 14,
        CheckinRequest = 15,
        AssignRequest = 16,
        FreeRequest = 17,
        AssignedTo = 18,
        CompletedBy = 19,
        StateChanged = 20,
        MatchNotificationFilter = 21,
        ObjectUndeleted = 22,
        UserAccountAdded = 23,
        UserAccountChanged = 24,
        UserAccountDeleted = 25,
        UserGroupAdded = 26,
        UserGroupChanged = 27,
        UserGroupDeleted = 28,
        PropertyDefDeleted = 29,
        EventLogExported = 30,
        EventLogCleared = 31,
        RestoreFromBackupCompleted = 32,
        VaultCreated = 33,
        WorkflowStateTransitionSignatureSettingsAdded = 34,
        WorkflowStateTransitionSignatureSettingsChanged = 35,
        WorkflowStateTransitionSignatureSettingsDeleted = 36,
        VaultVariableChanged = 37,
        VaultCreatedAsCopyOfVault = 38,
        LicensePrevents21CFRPart11 = 39,
        PropertyDefCreated = 40,
        PropertyDefChanged = 41,
        /// <summary>
        /// PropertyDefDeletedEx (42) and PropertyDefDeleted (29) are separate values, not two names
        /// for one number.
        /// </summary>
        PropertyDefDeletedEx = 42,
        ValueListCreated = 43,
        ValueListChanged = 44,
        ValueListDeleted = 45,
        ValueListItemCreated = 46,
        ValueListItemChanged = 47,
        ValueListItemDeleted = 48,
        ValueListItemUndeleted = 49,
        ObjectTypeCreated = 50,
        ObjectTypeChanged = 51,
        ObjectTypeDeleted = 52,
        CommonViewCreated = 53,
        CommonViewChanged = 54,
        CommonViewDeleted = 55,
        ContentPackageExported = 56,
        ContentPackageImportStarted = 57,
        ContentPackageImportCompleted = 58,
        WorkflowCreated = 59,
        WorkflowChanged = 60,
        WorkflowDeleted = 61,
        WorkflowStateCreated = 62,
        WorkflowStateChanged = 63,
        WorkflowStateDeleted = 64,
        ClassCreated = 65,
        ClassChanged = 66,
        ClassDeleted = 67,
        EventHandlerCreated = 68,
        EventHandlerChanged = 69,
        EventHandlerDeleted = 70,
        NamedACLCreated = 71,
        NamedACLChanged = 72,
        NamedACLDeleted = 73,
        EventHandlerIndexChanged = 74,
        ApplicationInstalled = 75,
        ApplicationUninstalled = 76,
        ApprovedBy = 77,
        RejectedBy = 78,
        WorkflowStateTransitionCreated = 79,
        WorkflowStateTransitionChanged = 80,
        WorkflowStateTransitionDeleted = 81,
        PublicLinkCreated = 82,
        PublicLinkFileDownloaded = 83,
        PublicLinkDeleted = 84,
        PublicLinkAccessed = 85,
        PublicLinkFileViewed = 86,
        ApplicationLicenseChanged = 87,
        /// <summary>
        /// CustomEvent is 88 here and 9 in EventCategory. The names match but the numbers do not,
        /// so casting one enum to the other by value gives a different member.
        /// </summary>
        CustomEvent = 88,
        SettingsChanged = 89,
        ApplicationEnabled = 90,
        ApplicationDisabled = 91,
        ConflictResolved = 92,
        UserGroupMemberAdded = 93,
        UserGroupMemberRemoved = 94,
        ConflictingChangesDiscarded = 95,
        RestoreConflictToNewVersion = 96
    }

    /// <summary>
    /// Categories group events more coarsely. NewObject happens to be 3 in both enums, while
    /// CustomEvent differs, so any agreement of values holds case by case.
    /// </summary>
    public enum EventCategory
    {
        Undefined = 0,
        FileAccess = 1,
        ObjectChange = 2,
        NewObject = 3,
        ObjectOperation = 4,
        System = 5,
        Request = 6,
        MetadataStructureChange = 7,
        PublicLink = 8,
        CustomEvent = 9
    }
}
