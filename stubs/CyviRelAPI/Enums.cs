// Stand-in for the document server's API (CyviRelAPI): the enumerations that the application uses.
// The values are the stand-in's own, except where the application casts numbers or compares with
// literal numbers (built-in IDs, the text data types, the full-control vault role, condition types).
using System;

namespace CyviRelAPI
{
	public enum MFDataType
	{
		MFDatatypeUninitialized = 0,
		MFDatatypeText = 1,
		MFDatatypeInteger = 2,
		MFDatatypeFloating = 3,
		MFDatatypeDate = 5,
		MFDatatypeTime = 6,
		MFDatatypeTimestamp = 7,
		MFDatatypeBoolean = 8,
		MFDatatypeLookup = 9,
		MFDatatypeMultiSelectLookup = 10,
		MFDatatypeInteger64 = 11,
		MFDatatypeFILETIME = 12,
		MFDatatypeMultiLineText = 13,
		MFDatatypeACL = 14
	}

	/// <summary>Built-in property definition IDs.</summary>
	public enum MFBuiltInPropertyDef
	{
		MFBuiltInPropertyDefNameOrTitle = 0,
		MFBuiltInPropertyDefCreated = 20,
		MFBuiltInPropertyDefLastModified = 21,
		MFBuiltInPropertyDefIsTemplate = 22,
		MFBuiltInPropertyDefLastModifiedBy = 23,
		MFBuiltInPropertyDefCreatedBy = 25,
		MFBuiltInPropertyDefDeleted = 27,
		MFBuiltInPropertyDefVersionComment = 33,
		MFBuiltInPropertyDefWorkflow = 38,
		MFBuiltInPropertyDefState = 39,
		MFBuiltInPropertyDefAssignedTo = 44,
		MFBuiltInPropertyDefCollectionMemberDocuments = 46,
		MFBuiltInPropertyDefDateModified = 89,
		MFBuiltInPropertyDefSingleFileObject = 81,
		MFBuiltInPropertyDefStateTransition = 99,
		MFBuiltInPropertyDefClass = 100,
		MFBuiltInPropertyDefReleasedVersions = 101
	}

	/// <summary>Built-in object type IDs.</summary>
	public enum MFBuiltInObjectType
	{
		MFBuiltInObjectTypeDocument = 0,
		MFBuiltInObjectTypeDocumentCollection = 9,
		MFBuiltInObjectTypeAssignment = 10
	}

	/// <summary>Built-in value list IDs.</summary>
	public enum MFBuiltInValueList
	{
		MFBuiltInValueListClasses = 1,
		MFBuiltInValueListUsers = 6,
		MFBuiltInValueListWorkflows = 7,
		MFBuiltInValueListStates = 8,
		MFBuiltInValueListLoginAccounts = 13,
		MFBuiltInValueListUserGroups = 16,
		MFBuiltInValueListStateTransitions = 17
	}

	/// <summary>Pseudo users that searches and lookups resolve to the acting user (and that user's substitutes).</summary>
	public enum MFBuiltInPseudoUser
	{
		MFBuiltInPseudoUserLoggedInUser = -100,
		MFBuiltInPseudoUserLoggedInUsersSubstituteUser = -103
	}

	public enum MFEventHandlerType
	{
		MFEventHandlerTypeUndefined = 0,
		MFEventHandlerBeforeCheckInChanges = 1,
		MFEventHandlerAfterCheckInChanges = 2,
		MFEventHandlerBeforeCheckInChangesFinalize = 3,
		MFEventHandlerBeforeCheckInChangesFinal = 3,
		MFEventHandlerAfterCheckInChangesFinalize = 4,
		MFEventHandlerBeforeCheckIn = 5,
		MFEventHandlerAfterCheckIn = 6,
		MFEventHandlerBeforeCheckOut = 7,
		MFEventHandlerAfterCheckOut = 8,
		MFEventHandlerBeforeCreateNewObjectFinalize = 9,
		MFEventHandlerAfterCreateNewObjectFinalize = 10,
		MFEventHandlerAfterCreateNewObjectFinal = 10,
		MFEventHandlerBeforeSetProperties = 11,
		MFEventHandlerAfterSetProperties = 12,
		MFEventHandlerBeforeDeleteObject = 13,
		MFEventHandlerAfterDeleteObject = 14,
		MFEventHandlerBeforeUndeleteObject = 15,
		MFEventHandlerAfterUndeleteObject = 16,
		MFEventHandlerBeforeUndeleteObjectFinalize = 17,
		MFEventHandlerAfterUndeleteObjectFinalize = 18,
		MFEventHandlerBeforeDestroyObject = 19,
		MFEventHandlerAfterDestroyObject = 20,
		MFEventHandlerBeforeDestroyObjectFinalize = 21,
		MFEventHandlerAfterDestroyObjectFinalize = 22,
		MFEventHandlerBeforeDestroyObjectVersion = 23,
		MFEventHandlerAfterDestroyObjectVersion = 24,
		MFEventHandlerBeforeFileUpload = 25,
		MFEventHandlerAfterFileUpload = 26,
		MFEventHandlerBeforeSetObjectPermissions = 27,
		MFEventHandlerAfterSetObjectPermissions = 28,
		MFEventHandlerBeforeCancelCreateNewObject = 29,
		MFEventHandlerBeforeUndoCheckout = 36,
		MFEventHandlerAfterUndoCheckout = 37,
		MFEventHandlerBeforeUndoCheckoutFinalize = 38,
		MFEventHandlerAfterUndoCheckoutFinalize = 39,
		MFEventHandlerAfterChangePropertiesOfObjectWithNoReturnValue = 12,
		MFEventHandlerAfterUpdateObjectPropertiesFinalize = 34,
		MFEventHandlerAfterUpdateObjectPropertiesFinal = 34,
		MFEventHandlerAfterUpdateObjectVersionAndProperties = 35,
		MFEventHandlerBeforeCreateNewValueListItem = 40,
		MFEventHandlerAfterCreateNewValueListItem = 41,
		MFEventHandlerBeforeDeleteValueListItem = 42,
		MFEventHandlerAfterDeleteValueListItem = 43,
		MFEventHandlerAfterCreateLoginAccount = 50,
		MFEventHandlerAfterCreateNewLoginAccountFinal = 50,
		MFEventHandlerAfterModifyLoginAccount = 52,
		MFEventHandlerAfterSetLoginAccountPropertiesFinal = 52,
		MFEventHandlerAfterRemoveLoginAccount = 54,
		MFEventHandlerAfterRemoveLoginAccountFinal = 54,
		MFEventHandlerAfterCreateUserAccount = 60,
		MFEventHandlerAfterCreateNewUserAccountFinal = 60,
		MFEventHandlerAfterModifyUserAccount = 62,
		MFEventHandlerAfterSetUserAccountPropertiesFinal = 62,
		MFEventHandlerAfterRemoveUserAccount = 64,
		MFEventHandlerAfterRemoveUserAccountFinal = 64,
		MFEventHandlerAfterCreateUserGroup = 70,
		MFEventHandlerAfterCreateNewUserGroupFinal = 70,
		MFEventHandlerAfterModifyUserGroup = 72,
		MFEventHandlerAfterSetUserGroupPropertiesFinal = 72,
		MFEventHandlerAfterDeleteUserGroup = 74,
		MFEventHandlerAfterRemoveUserGroup = 74,
		MFEventHandlerAfterRemoveUserGroupFinal = 74,
		MFEventHandlerVaultExtensionMethod = 80,
		MFEventHandlerExternalMethod = 80,
		MFEventHandlerAfterLoginToVault = 81,
		MFEventHandlerBeforeLogoutFromVault = 82
	}

	[Flags]
	public enum MFVaultAccess
	{
		MFVaultAccessNone = 0,
		MFVaultAccessCreateDocuments = 2,
		MFVaultAccessChangeFullControlRole = 4,
		MFVaultAccessChangeMetaDataStructure = 8,
		MFVaultAccessChangeObjectSecurity = 16,
		MFVaultAccessSeeAllObjects = 64,
		MFVaultAccessManageUserAccounts = 256,
		MFVaultAccessInternalUser = 1024,
		MFVaultAccessFull = 2047
	}

	[Flags]
	public enum MFUserAccountVaultRole
	{
		MFUserAccountVaultRoleNone = 0,
		MFUserAccountVaultRoleFullControl = 1,
		MFUserAccountVaultRoleLogIn = 2,
		MFUserAccountVaultRoleCreateObjects = 4,
		MFUserAccountVaultRoleManageUserAccounts = 8,
		MFUserAccountVaultRoleDefaultRoles = 6
	}

	[Flags]
	public enum MFLoginServerRole
	{
		MFLoginServerRoleLogIn = 0,
		MFLoginServerRoleSystemAdministrator = 1,
		MFLoginServerRoleVaultCreator = 2
	}

	public enum MFNamedValueType
	{
		MFUserDefinedValue = 0,
		MFConfigurationValue = 1,
		MFSystemAdminConfiguration = 2,
		MFAdminConfiguration = 3,
		MFServerSettings = 4,
		MFDashboards = 5,
		MFApplicationDefinedObject = 6,
		MFSystemWide = 7,
		MFSystemWideNamedValues = 8,
		MFSystemWideExtensionNamedValues = 9,
		MFSystemNamedValueStore = 10,
		MFSystemUserNamedValue = 11,
		MFNamedValueTypeExtendedJson = 12,
		MFNamedValueTypeNoncontentDriven = 13,
		MFNamedValueTypeRemote = 14
	}

	public enum MFConditionType
	{
		MFConditionTypeEqual = 1,
		MFConditionTypeNotEqual = 2,
		MFConditionTypeGreaterThan = 3,
		MFConditionTypeLessThan = 4,
		MFConditionTypeGreaterThanOrEqual = 5,
		MFConditionTypeLessThanOrEqual = 6,
		MFConditionTypeContains = 7,
		MFConditionTypeDoesNotContain = 8,
		MFConditionTypeStartsWith = 9,
		MFConditionTypeDoesNotStartWith = 10,
		MFConditionTypeMatchesWildcardPattern = 11,
		MFConditionTypeDoesNotMatchWildcardPattern = 12,
		MFConditionTypeContainsAnyBitwise = 15,
		MFConditionTypeDoesNotContainAnyBitwise = 16
	}

	public enum MFExpressionType
	{
		MFExpressionTypeNull = 0,
		MFExpressionTypePropertyValue = 1,
		MFExpressionTypeStatusValue = 2,
		MFExpressionTypeFileValue = 3,
		MFExpressionTypeTypedValue = 4,
		MFExpressionTypeAnyField = 5,
		MFExpressionTypePermissions = 6
	}

	public enum MFStatusType
	{
		MFStatusTypeNone = 0,
		MFStatusTypeObjectTypeID = 1,
		MFStatusTypeObjectID = 2,
		MFStatusTypeObjectVersionID = 3,
		MFStatusTypeCheckedOut = 4,
		MFStatusTypeCheckedOutTo = 5,
		MFStatusTypeDeleted = 6,
		MFStatusTypeIsLatestCheckedInVersion = 7
	}

	public enum MFFileValueType
	{
		MFFileValueTypeNone = 0,
		MFFileValueTypeFileName = 1,
		MFFileValueTypeHasFiles = 2
	}

	[Flags]
	public enum MFSearchFlags
	{
		MFSearchFlagNone = 0,
		MFSearchFlagLookInAllVersions = 1,
		MFSearchFlagReturnLatestVisibleVersion = 2,
		MFSearchFlagDisableRelevancyRanking = 16,
		MFSearchFlagDisableRelevanceRanking = 16,
		MFSearchFlagIncludeUnmanagedObjects = 64
	}

	public enum MFTaskState
	{
		MFTaskStateNone = 0,
		MFTaskStateWaiting = 1,
		MFTaskState_Queued = 1,
		MFTaskStateInProgress = 2,
		MFTaskState_Running = 2,
		MFTaskStateCompleted = 3,
		MFTaskStateFailed = 4,
		MFTaskStateCanceled = 5,
		MFTaskState_MFTaskStatePendingMonitoring = 6
	}

	public enum MFApplicationTaskState
	{
		MFTaskStateWaiting = 1,
		MFTaskStateInProgress = 2,
		MFTaskStateCompleted = 3,
		MFTaskStateFailed = 4,
		MFTaskStateCanceled = 5
	}

	public enum MFTaskQueueProcessingBehavior
	{
		MFTaskQueueProcessingBehaviorInvalid = 0,
		MFTaskQueueProcessingBehaviorConcurrent = 1,
		MFProcessingBehaviorConcurrent = 1,
		MFTaskQueueProcessingBehaviorSequential = 2,
		MFProcessingBehaviorSequential = 2
	}

	public enum MFMetadataStructureItem
	{
		MFMetadataStructureItemNone = 0,
		MFMetadataStructureItemUnknown = 1,
		MFMetadataStructureItemObjectType = 2,
		MFMetadataStructureItemValueList = 3,
		MFMetadataStructureItemPropertyDef = 4,
		MFMetadataStructureItemClass = 5,
		MFMetadataStructureItemObjectClass = 5,
		MFMetadataStructureItemClassGroup = 6,
		MFMetadataStructureItemWorkflow = 7,
		MFMetadataStructureItemState = 8,
		MFMetadataStructureItemStateTransition = 9,
		MFMetadataStructureItemLogicalWorkflowState = 10,
		MFMetadataStructureItemUserGroup = 11,
		MFMetadataStructureItemNamedAccessControlList = 12,
		MFMetadataStructureItemView = 13,
		MFMetadataStructureItemUserAccount = 14,
		MFMetadataStructureItemAll = MFMetadataStructureItemUnknown,
		MFMetadataStructureItemAny = 101
	}

	[Flags]
	public enum MFMetadataStructureSelectorFlags
	{
		MFMetadataStructureSelectorFlagsNone = 0,
		MFMetadataStructureSelectorFlagsIncludeCreate = 1,
		MFMetadataStructureSelectorFlagsIncludeUpdate = 2,
		MFMetadataStructureSelectorFlagsIncludeExternalObjects = 4
	}

	[Flags]
	public enum MFImportContentFlags
	{
		MFImportContentFlagNone = 0,
		MFImportContentFlagImportXMLStructure = 1,
		MFImportContentFlagDontOverwriteStructureSourceItems = 2
	}

	public enum MFApplicationLicenseStatus
	{
		MFApplicationLicenseStatusNotInstalled = 0,
		MFLicenseValidNoContent = 1,
		MFLicenseValidContent = 2,
		MFLicensePendingExpiration = 3,
		MFLicenseExpired = 4,
		MFLicenseInvalid = 5
	}

	public enum MFAutomaticValueType
	{
		MFAutomaticValueTypeNone = 0,
		MFAutomaticValueTypeAutoNumberSimple = 1,
		MFAutomaticValueTypeCalculatedWithVBScript = 2
	}

	public enum MFCustomApplicationType
	{
		MFCustomApplicationTypeVaultApplication = 0,
		MFCustomApplicationTypeClientApplication = 1,
		MFCustomApplicationManagement = 2,
		MFCustomApplicationTypeIncompatibleApplication = 3
	}

	public enum MFExtApplicationPlatform
	{
		MFExtApplicationPlatform_Any = 0,
		MFExtApplicationPlatform_COM = 1,
		MFExtApplicationPlatform_NET = 2
	}

	public enum MFExternalDBRefreshType
	{
		MFExternalDBRefreshTypeNone = 0,
		MFExternalDBRefreshTypeFull = 1,
		MFExternalDBRefreshTypeQuick = 2
	}

	[Flags]
	public enum MFObjectAccess
	{
		MFObjectAccessNone = 0,
		MFObjectAccessRead = 1,
		MFObjectAccessEdit = 2,
		MFObjectAccessChangePermissions = 4,
		MFObjectAccessDelete = 8
	}

	[Flags]
	public enum MFObjectTypeAccess
	{
		MFObjectTypeAccessNone = 0,
		MFObjectTypeAccessRead = 1,
		MFObjectTypeAccessEdit = 2
	}

	public enum MFParentChildBehavior
	{
		MFParentChildBehaviorNone = 0,
		MFParentChildBehaviorAddChildrenToParent = 1
	}

	public enum MFPermission
	{
		MFPermissionNotSet = 0,
		MFPermissionAllow = 1,
		MFPermissionDeny = 2
	}

	public enum MFRelationshipsMode
	{
		MFRelationshipsModeFromThisObject = 1,
		MFRelationshipsModeToThisObject = 2,
		MFRelationshipsModeAll = 3
	}

	public enum MFUserOrUserGroupType
	{
		MFUserOrUserGroupTypeUserAccount = 1,
		MFUserOrUserGroupTypeUser = 1,
		MFUserOrUserGroupTypeUserGroup = 2,
		MFUserOrUserGroupTypePseudoUser = 3
	}

	public enum MFValueListItemPropertyDef
	{
		MFValueListItemPropertyDefID = 1,
		MFValueListItemPropertyDefName = 2,
		MFValueListItemPropertyDefOwner = 3,
		MFValueListItemPropertyDefDeleted = 4
	}

	public enum MFViewCategory
	{
		MFViewCategoryNormal = 0,
		MFViewCategoryCommon = 1
	}

	public enum MFACLEnforcingMode
	{
		MFACLEnforcingModeNone = 0,
		MFACLEnforcingModeAutomatic = 1
	}
}
