using System;
using System.Linq;

namespace CyviRel.AuditLogView
{
    /// <summary>
    /// This type represents the types of events.
    /// </summary>
    public enum EventType
    {
        /// <summary>
        /// This represents a non-existing or unspecified event.
        /// </summary>
        Undefined = 0,
        /// <summary>
        /// A file of the object is accessed.
        /// </summary>
        FileAccessed = 1,
        /// <summary>
        /// A common metadata value or the workflow/state of the object has changed.
        /// </summary>
        ObjectChanged = 2,
        /// <summary>
        /// The object has been created in the vault for the first time.
        /// </summary>
        NewObject = 3,
        /// <summary>
        /// Object has been rolled back to an earlier version.
        /// </summary>
        Rollback = 4,
        /// <summary>
        /// Object has been checked out for editing.
        /// </summary>
        Checkout = 5,
        /// <summary>
        /// Object has been checked in.
        /// </summary>
        Checkin = 6,
        /// <summary>
        /// Possible changes to the object after checkout are discarded.
        /// </summary>
        UndoCheckout = 7,
        /// <summary>
        /// The object has been moved to the deleted objects view.
        /// </summary>
        ObjectDeleted = 8,
        /// <summary>
        /// Single object version has been removed.
        /// In other words: Single version on Object history has been destroyed.
        /// </summary>
        ObjectVersionDestroyed = 9,
        /// <summary>
        /// The whole object has vanished from the system!
        /// </summary>
        ObjectDestroyed = 10,
        /// <summary>
        /// User has logged in the vault.
        /// </summary>
        Login = 11,
        /// <summary>
        /// User has logged out from the vault.
        /// This takes place when the client software is shut down gracefully.
        /// </summary>
        Logout = 12,
        /// <summary>
        /// Vault backup has been started.
        /// </summary>
        BackupStarted = 13,
        /// <summary>
        /// Vault backup has been completed.
        /// </summary>
        BackupCompleted = 14,
        /// <summary>
        /// Someone is requesting for the checkin from the object checkout owner.
        /// </summary>
        CheckinRequest = 15,
        /// <summary>
        /// The object has been explicitly assigned to a user.
        /// </summary>
        AssignRequest = 16,
        /// <summary>
        /// Somebody has freed a request or asked to be removed from the request
        /// lists of other users.
        /// </summary>
        FreeRequest = 17,
        /// <summary>
        /// Completion of the current task has been assigned to another user.
        /// </summary>
        AssignedTo = 18,
        /// <summary>
        /// A task related to the object has been completed by a user.
        /// </summary>
        CompletedBy = 19,
        /// <summary>
        /// Workflow state of the object has changed.
        /// </summary>
        StateChanged = 20,
        /// <summary>
        /// Object matches with a predefined notification filter. This event is
        /// shown only when the system is set to send notifications when a new object
        /// matches with a predefined notification filter.
        /// </summary>
        MatchNotificationFilter = 21,
        /// <summary>
        /// Object is taken out from the recycle bin.
        /// </summary>
        ObjectUndeleted = 22,
        /// <summary>
        /// User account has been added.
        /// </summary>
        UserAccountAdded = 23,
        /// <summary>
        /// User account has been changed.
        /// </summary>
        UserAccountChanged = 24,
        /// <summary>
        /// User account has been deleted.
        /// </summary>
        UserAccountDeleted = 25,
        /// <summary>
        /// User group has been added.
        /// </summary>
        UserGroupAdded = 26,
        /// <summary>
        /// User group has been modified.
        /// </summary>
        UserGroupChanged = 27,
        /// <summary>
        /// User group has been deleted.
        /// </summary>
        UserGroupDeleted = 28,
        /// <summary>
        /// Property definition, a.k.a Property/Column has been deleted.
        /// </summary>
        PropertyDefDeleted = 29,
        /// <summary>
        /// Event log has been exported to a file.
        /// </summary>
        EventLogExported = 30,
        /// <summary>
        /// Event log has been cleared.
        /// </summary>
        EventLogCleared = 31,
        /// <summary>
        /// Restoration of the vault has been completed.
        /// </summary>
        RestoreFromBackupCompleted = 32,
        /// <summary>
        /// A new vault has been created.
        /// </summary>
        VaultCreated = 33,
        /// <summary>
        /// Signature settings have been added in a project.
        /// </summary>
        WorkflowStateTransitionSignatureSettingsAdded = 34,
        /// <summary>
        /// Signature settings have been changed in a project.
        /// </summary>
        WorkflowStateTransitionSignatureSettingsChanged = 35,
        /// <summary>
        /// Signature settings have been removed from a project.
        /// </summary>
        WorkflowStateTransitionSignatureSettingsDeleted = 36,
        /// <summary>
        /// A system generated configuration variable has been changed.
        /// </summary>
        VaultVariableChanged = 37,
        /// <summary>
        /// New vault created as a copy to another vault.
        /// </summary>
        VaultCreatedAsCopyOfVault = 38,
        /// <summary>
        /// System license does not allow CFR 21 Part 11.
        /// </summary>
        LicensePrevents21CFRPart11 = 39,
        /// <summary>
        /// Property definition, a.k.a Property/Column has been created.
        /// </summary>
        PropertyDefCreated = 40,
        /// <summary>
        /// Property definition, a.k.a Property/Column has been changed.
        /// </summary>
        PropertyDefChanged = 41,
        /// <summary>
        /// Property definition, a.k.a Property/Column has been deleted.
        /// </summary>
        PropertyDefDeletedEx = 42,
        /// <summary>
        /// Value list has been created.
        /// </summary>
        ValueListCreated = 43,
        /// <summary>
        /// Value list has been changed.
        /// </summary>
        ValueListChanged = 44,
        /// <summary>
        /// Value list has been deleted.
        /// </summary>
        ValueListDeleted = 45,
        /// <summary>
        /// Value list item has been created.
        /// </summary>
        ValueListItemCreated = 46,
        /// <summary>
        /// Value list item has been changed.
        /// </summary>
        ValueListItemChanged = 47,
        /// <summary>
        /// Value list item has been deleted.
        /// </summary>
        ValueListItemDeleted = 48,
        /// <summary>
        /// Value list item has been undeleted.
        /// </summary>
        ValueListItemUndeleted = 49,
        /// <summary>
        /// Object type has been created.
        /// </summary>
        ObjectTypeCreated = 50,
        /// <summary>
        /// Object type has been changed.
        /// </summary>
        ObjectTypeChanged = 51,
        /// <summary>
        /// Object type has been deleted.
        /// </summary>
        ObjectTypeDeleted = 52,
        /// <summary>
        /// Common view has been created.
        /// </summary>
        CommonViewCreated = 53,
        /// <summary>
        /// Common view has been changed.
        /// </summary>
        CommonViewChanged = 54,
        /// <summary>
        /// Common view has been deleted.
        /// </summary>
        CommonViewDeleted = 55,
        /// <summary>
        /// Vault content has been exported to a package file.
        /// </summary>
        ContentPackageExported = 56,
        /// <summary>
        /// Import of vault content to another vault has been started.
        /// </summary>
        ContentPackageImportStarted = 57,
        /// <summary>
        /// Import of vault content to another vault has been completed.
        /// </summary>
        ContentPackageImportCompleted = 58,
        /// <summary>
        /// Workflow has been created.
        /// </summary>
        WorkflowCreated = 59,
        /// <summary>
        /// Workflow has been changed.
        /// </summary>
        WorkflowChanged = 60,
        /// <summary>
        /// Workflow has been deleted.
        /// </summary>
        WorkflowDeleted = 61,
        /// <summary>
        /// Workflow state has been created.
        /// </summary>
        WorkflowStateCreated = 62,
        /// <summary>
        /// Workflow state has been changed.
        /// </summary>
        WorkflowStateChanged = 63,
        /// <summary>
        /// Workflow state has been deleted.
        /// </summary>
        WorkflowStateDeleted = 64,
        /// <summary>
        /// Class has been created.
        /// </summary>
        ClassCreated = 65,
        /// <summary>
        /// Class has been changed.
        /// </summary>
        ClassChanged = 66,
        /// <summary>
        /// Class has been deleted.
        /// </summary>
        ClassDeleted = 67,
        /// <summary>
        /// Event handler has been created.
        /// </summary>
        EventHandlerCreated = 68,
        /// <summary>
        /// Event handler has been changed.
        /// </summary>
        EventHandlerChanged = 69,
        /// <summary>
        /// Event handler has been deleted.
        /// </summary>
        EventHandlerDeleted = 70,
        /// <summary>
        /// Named access control list has been created.
        /// </summary>
        NamedACLCreated = 71,
        /// <summary>
        /// Named access control list has been changed.
        /// </summary>
        NamedACLChanged = 72,
        /// <summary>
        /// Named access control list has been deleted.
        /// </summary>
        NamedACLDeleted = 73,
        /// <summary>
        /// Event handler index has been changed.
        /// </summary>
        EventHandlerIndexChanged = 74,
        /// <summary>
        /// Application has been installed.
        /// </summary>
        ApplicationInstalled = 75,
        /// <summary>
        /// Application has been uninstalled.
        /// </summary>
        ApplicationUninstalled = 76,
        /// <summary>
        /// Approval to a workflow has been given.
        /// </summary>
        ApprovedBy = 77,
        /// <summary>
        /// Approval to a workflow has been rejected.
        /// </summary>
        RejectedBy = 78,
        /// <summary>
        /// Workflow state transition (a.k.a Workflow commands) have been added.
        /// </summary>
        WorkflowStateTransitionCreated,
        /// <summary>
        /// Workflow state transition (a.k.a Workflow commands) have been changed.
        /// </summary>
        WorkflowStateTransitionChanged,
        /// <summary>
        /// Workflow state transition (a.k.a Workflow commands) have been deleted.
        /// </summary>
        WorkflowStateTransitionDeleted,
        /// <summary>
        /// Public link to an object has been created.
        /// </summary>
        PublicLinkCreated,
        /// <summary>
        /// Public link to an object has been downloaded.
        /// </summary>
        PublicLinkFileDownloaded,
        /// <summary>
        /// Public link to an object has been deleted.
        /// </summary>
        PublicLinkDeleted,
        /// <summary>
        /// Public link to an object has been accessed.
        /// </summary>
        PublicLinkAccessed,
        /// <summary>
        /// Public link to an object has been viewed.
        /// </summary>
        PublicLinkFileViewed,
        /// <summary>
        /// Application license has been changed.
        /// </summary>
        ApplicationLicenseChanged,
        /// <summary>
        /// Custom event.
        /// </summary>
        CustomEvent,
        /// <summary>
        /// Settings changed.
        /// </summary>
        SettingsChanged,
    }
}
