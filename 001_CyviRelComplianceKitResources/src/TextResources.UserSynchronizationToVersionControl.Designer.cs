namespace CyviRel.ComplianceKit.Resources {
    public partial class TextResources {
        
        public static string UserSynchronization_cUserSynchronizationConfiguration {
            get {
                return ResourceManager.GetString("UserSynchronization_cUserSynchronizationConfiguration", resourceCulture);
            }
        }
        
        public static string UserSynchronization_cUserSynchronizationConfiguration_pActiveSynchronization {
            get {
                return ResourceManager.GetString("UserSynchronization_cUserSynchronizationConfiguration_pActiveSynchronization", resourceCulture);
            }
        }
        
        public static string UserSynchronization_cUserSynchronizationConfiguration_pAllowDuplicateUsers {
            get {
                return ResourceManager.GetString("UserSynchronization_cUserSynchronizationConfiguration_pAllowDuplicateUsers", resourceCulture);
            }
        }
        
        public static string UserSynchronization_cUserSynchronizationConfiguration_pBackgroundSyncIntervalInMinutes {
            get {
                return ResourceManager.GetString("UserSynchronization_cUserSynchronizationConfiguration_pBackgroundSyncIntervalInMinutes", resourceCulture);
            }
        }
        
        public static string UserSynchronization_cUserSynchronizationConfiguration_pEnabledAccountExists {
            get {
                return ResourceManager.GetString("UserSynchronization_cUserSynchronizationConfiguration_pEnabledAccountExists", resourceCulture);
            }
        }
        
        public static string UserSynchronization_cUserSynchronizationConfiguration_pObjectCreationEnabled {
            get {
                return ResourceManager.GetString("UserSynchronization_cUserSynchronizationConfiguration_pObjectCreationEnabled", resourceCulture);
            }
        }
        
        public static string UserSynchronizationConfiguration {
            get {
                return ResourceManager.GetString("UserSynchronizationConfiguration", resourceCulture);
            }
        }
        
        public static string UserSynchronizationDomainCommandHelpText {
            get {
                return ResourceManager.GetString("UserSynchronizationDomainCommandHelpText", resourceCulture);
            }
        }
        
        public static string UserSynchronizationDomainCommandLabel {
            get {
                return ResourceManager.GetString("UserSynchronizationDomainCommandLabel", resourceCulture);
            }
        }
        
        public static string UserSynchronizationInternalValidationError {
            get {
                return ResourceManager.GetString("UserSynchronizationInternalValidationError", resourceCulture);
            }
        }
        
        public static string UserSynchronizationModuleDescription {
            get {
                return ResourceManager.GetString("UserSynchronizationModuleDescription", resourceCulture);
            }
        }
        
        public static string UserSynchronizationModuleIsDisabled {
            get {
                return ResourceManager.GetString("UserSynchronizationModuleIsDisabled", resourceCulture);
            }
        }
        
        public static string UserSyncModuleIsDisabled_CancelPendingTasks {
            get {
                return ResourceManager.GetString("UserSyncModuleIsDisabled_CancelPendingTasks", resourceCulture);
            }
        }
        
        public static string UserSyncProcessingRestarted {
            get {
                return ResourceManager.GetString("UserSyncProcessingRestarted", resourceCulture);
            }
        }
        
        public static string UserTriggeredObjectSynchronizationImminent {
            get {
                return ResourceManager.GetString("UserTriggeredObjectSynchronizationImminent", resourceCulture);
            }
        }
        
        public static string Utilities_cFileVersionSettings_pEnabled {
            get {
                return ResourceManager.GetString("Utilities_cFileVersionSettings_pEnabled", resourceCulture);
            }
        }
        
        public static string Utilities_cFileVersionSettings_pFilters {
            get {
                return ResourceManager.GetString("Utilities_cFileVersionSettings_pFilters", resourceCulture);
            }
        }
        
        public static string Utilities_cFilter_pClass {
            get {
                return ResourceManager.GetString("Utilities_cFilter_pClass", resourceCulture);
            }
        }
        
        public static string Utilities_cFilter_pObjType {
            get {
                return ResourceManager.GetString("Utilities_cFilter_pObjType", resourceCulture);
            }
        }
        
        public static string Utilities_cUniqueIDSequence_pAppreciateMultiValueProperties {
            get {
                return ResourceManager.GetString("Utilities_cUniqueIDSequence_pAppreciateMultiValueProperties", resourceCulture);
            }
        }
        
        public static string Utilities_cUniqueIDSequence_pInitialValue {
            get {
                return ResourceManager.GetString("Utilities_cUniqueIDSequence_pInitialValue", resourceCulture);
            }
        }
        
        public static string Utilities_cUniqueIDSequence_pMask {
            get {
                return ResourceManager.GetString("Utilities_cUniqueIDSequence_pMask", resourceCulture);
            }
        }
        
        public static string Utilities_pFileVersionOptions {
            get {
                return ResourceManager.GetString("Utilities_pFileVersionOptions", resourceCulture);
            }
        }
        
        public static string Utilities_pSequences {
            get {
                return ResourceManager.GetString("Utilities_pSequences", resourceCulture);
            }
        }
        
        public static string Utilities_UniqueIdSequenceNamedValueStorageUpgradeActionSummary {
            get {
                return ResourceManager.GetString("Utilities_UniqueIdSequenceNamedValueStorageUpgradeActionSummary", resourceCulture);
            }
        }
        
        public static string Utilities_UniqueIdSequenceStorageUpgraded {
            get {
                return ResourceManager.GetString("Utilities_UniqueIdSequenceStorageUpgraded", resourceCulture);
            }
        }
        
        public static string Utilities_UniqueIdSequenceStorageUpgradeFailed {
            get {
                return ResourceManager.GetString("Utilities_UniqueIdSequenceStorageUpgradeFailed", resourceCulture);
            }
        }
        
        public static string UtilitiesConfigTextAllowSequencingPropertiesToChange {
            get {
                return ResourceManager.GetString("UtilitiesConfigTextAllowSequencingPropertiesToChange", resourceCulture);
            }
        }
        
        public static string UtilitiesConfigTextEnforceFilterConditions {
            get {
                return ResourceManager.GetString("UtilitiesConfigTextEnforceFilterConditions", resourceCulture);
            }
        }
        
        public static string UtilitiesConfigTextFilterConditions {
            get {
                return ResourceManager.GetString("UtilitiesConfigTextFilterConditions", resourceCulture);
            }
        }
        
        public static string UtilitiesConfigTextGenerateSeqConditions {
            get {
                return ResourceManager.GetString("UtilitiesConfigTextGenerateSeqConditions", resourceCulture);
            }
        }
        
        public static string UtilitiesConfigTextPropertyDefs {
            get {
                return ResourceManager.GetString("UtilitiesConfigTextPropertyDefs", resourceCulture);
            }
        }
        
        public static string UtilitiesConfigTextSequenceIdentifier {
            get {
                return ResourceManager.GetString("UtilitiesConfigTextSequenceIdentifier", resourceCulture);
            }
        }
        
        public static string UtilitiesConfigTextSequenceValueProperty {
            get {
                return ResourceManager.GetString("UtilitiesConfigTextSequenceValueProperty", resourceCulture);
            }
        }
        
        public static string UtilitiesErrorDuplicateSequencingProperty {
            get {
                return ResourceManager.GetString("UtilitiesErrorDuplicateSequencingProperty", resourceCulture);
            }
        }
        
        public static string UtilitiesErrorFilterConditionsDontMatch {
            get {
                return ResourceManager.GetString("UtilitiesErrorFilterConditionsDontMatch", resourceCulture);
            }
        }
        
        public static string UtilitiesErrorMissingSequenceValueProperty {
            get {
                return ResourceManager.GetString("UtilitiesErrorMissingSequenceValueProperty", resourceCulture);
            }
        }
        
        public static string UtilitiesErrorNotALookupValue {
            get {
                return ResourceManager.GetString("UtilitiesErrorNotALookupValue", resourceCulture);
            }
        }
        
        public static string UtilitiesErrorSequenceIdentifierMissing {
            get {
                return ResourceManager.GetString("UtilitiesErrorSequenceIdentifierMissing", resourceCulture);
            }
        }
        
        public static string UtilitiesErrorSequenceIdentifierNotUnique {
            get {
                return ResourceManager.GetString("UtilitiesErrorSequenceIdentifierNotUnique", resourceCulture);
            }
        }
        
        public static string UtilitiesErrorSequenceIdentifierTooLong {
            get {
                return ResourceManager.GetString("UtilitiesErrorSequenceIdentifierTooLong", resourceCulture);
            }
        }
        
        public static string UtilitiesErrorSequencePropertyValueMissing {
            get {
                return ResourceManager.GetString("UtilitiesErrorSequencePropertyValueMissing", resourceCulture);
            }
        }
        
        public static string UtilitiesErrorSequenceValuePropertyNotAccepted {
            get {
                return ResourceManager.GetString("UtilitiesErrorSequenceValuePropertyNotAccepted", resourceCulture);
            }
        }
        
        public static string UtilitiesErrorSequenceWritingConflict {
            get {
                return ResourceManager.GetString("UtilitiesErrorSequenceWritingConflict", resourceCulture);
            }
        }
        
        public static string UtilitiesErrorSequencingPropertiesChanged {
            get {
                return ResourceManager.GetString("UtilitiesErrorSequencingPropertiesChanged", resourceCulture);
            }
        }
        
        public static string UtilitiesFileVersionException {
            get {
                return ResourceManager.GetString("UtilitiesFileVersionException", resourceCulture);
            }
        }
        
        public static string UtilitiesIncrementPropertyNotFound {
            get {
                return ResourceManager.GetString("UtilitiesIncrementPropertyNotFound", resourceCulture);
            }
        }
        
        public static string UtilitiesIncrementPropertyNotInteger {
            get {
                return ResourceManager.GetString("UtilitiesIncrementPropertyNotInteger", resourceCulture);
            }
        }
        
        public static string UtilitiesIncrementPropertyUnknown {
            get {
                return ResourceManager.GetString("UtilitiesIncrementPropertyUnknown", resourceCulture);
            }
        }
        
        public static string UtilitiesModuleDescription {
            get {
                return ResourceManager.GetString("UtilitiesModuleDescription", resourceCulture);
            }
        }
        
        public static string UtilitiesRevertFileHistoryNotFound {
            get {
                return ResourceManager.GetString("UtilitiesRevertFileHistoryNotFound", resourceCulture);
            }
        }
        
        public static string UtilitiesRevertFileNoEditableFile {
            get {
                return ResourceManager.GetString("UtilitiesRevertFileNoEditableFile", resourceCulture);
            }
        }
        
        public static string UtilitiesRevertFileNotSingleFile {
            get {
                return ResourceManager.GetString("UtilitiesRevertFileNotSingleFile", resourceCulture);
            }
        }
        
        public static string UtilitiesRevertFilePreviousStateNotFound {
            get {
                return ResourceManager.GetString("UtilitiesRevertFilePreviousStateNotFound", resourceCulture);
            }
        }
        
        public static string UtilitiesRevertFileSingleFileConflict {
            get {
                return ResourceManager.GetString("UtilitiesRevertFileSingleFileConflict", resourceCulture);
            }
        }
        
        public static string UtilitiesRevertFileStateNotFound {
            get {
                return ResourceManager.GetString("UtilitiesRevertFileStateNotFound", resourceCulture);
            }
        }
        
        public static string UtilitiesRevertFileStateUnknown {
            get {
                return ResourceManager.GetString("UtilitiesRevertFileStateUnknown", resourceCulture);
            }
        }
        
        public static string Validation_EndpointMustUseHTTPS {
            get {
                return ResourceManager.GetString("Validation_EndpointMustUseHTTPS", resourceCulture);
            }
        }
        
        public static string Validation_PasswordSavedAsMaskedValue {
            get {
                return ResourceManager.GetString("Validation_PasswordSavedAsMaskedValue", resourceCulture);
            }
        }
        
        public static string ValidationError_ObjectClass_OwnerObjectType_Mismatch {
            get {
                return ResourceManager.GetString("ValidationError_ObjectClass_OwnerObjectType_Mismatch", resourceCulture);
            }
        }
        
        public static string ValidationErrorActionHasNoTrigger {
            get {
                return ResourceManager.GetString("ValidationErrorActionHasNoTrigger", resourceCulture);
            }
        }
        
        public static string ValidationErrorBlackAndWhiteListDefined {
            get {
                return ResourceManager.GetString("ValidationErrorBlackAndWhiteListDefined", resourceCulture);
            }
        }
        
        public static string ValidationErrorCantHaveFiles {
            get {
                return ResourceManager.GetString("ValidationErrorCantHaveFiles", resourceCulture);
            }
        }
        
        public static string ValidationErrorDuplicateFromState {
            get {
                return ResourceManager.GetString("ValidationErrorDuplicateFromState", resourceCulture);
            }
        }
        
        public static string ValidationErrorDuplicateIdentifier {
            get {
                return ResourceManager.GetString("ValidationErrorDuplicateIdentifier", resourceCulture);
            }
        }
        
        public static string ValidationErrorDuplicateIdentifierValue {
            get {
                return ResourceManager.GetString("ValidationErrorDuplicateIdentifierValue", resourceCulture);
            }
        }
        
        public static string ValidationErrorDuplicateState {
            get {
                return ResourceManager.GetString("ValidationErrorDuplicateState", resourceCulture);
            }
        }
        
        public static string ValidationErrorDuplicateTransition {
            get {
                return ResourceManager.GetString("ValidationErrorDuplicateTransition", resourceCulture);
            }
        }
        
        public static string ValidationErrorLatestMustBeSeparateProperty {
            get {
                return ResourceManager.GetString("ValidationErrorLatestMustBeSeparateProperty", resourceCulture);
            }
        }
        
        public static string ValidationErrorMultipleBranchProperties {
            get {
                return ResourceManager.GetString("ValidationErrorMultipleBranchProperties", resourceCulture);
            }
        }
        
        public static string ValidationErrorNegativeValue {
            get {
                return ResourceManager.GetString("ValidationErrorNegativeValue", resourceCulture);
            }
        }
        
        public static string ValidationErrorNoClasses {
            get {
                return ResourceManager.GetString("ValidationErrorNoClasses", resourceCulture);
            }
        }
        
        public static string ValidationErrorNullValue {
            get {
                return ResourceManager.GetString("ValidationErrorNullValue", resourceCulture);
            }
        }
        
        public static string ValidationErrorPublishedWithControlledWorkflow {
            get {
                return ResourceManager.GetString("ValidationErrorPublishedWithControlledWorkflow", resourceCulture);
            }
        }
        
        public static string ValidationErrorPVWorkflowClassMismatch {
            get {
                return ResourceManager.GetString("ValidationErrorPVWorkflowClassMismatch", resourceCulture);
            }
        }
        
        public static string ValidationErrorPVWorkflowObjectTypeMismatch {
            get {
                return ResourceManager.GetString("ValidationErrorPVWorkflowObjectTypeMismatch", resourceCulture);
            }
        }
        
        public static string ValidationErrorRetireTransitionsWithoutAction {
            get {
                return ResourceManager.GetString("ValidationErrorRetireTransitionsWithoutAction", resourceCulture);
            }
        }
        
        public static string ValidationErrorSameProperties {
            get {
                return ResourceManager.GetString("ValidationErrorSameProperties", resourceCulture);
            }
        }
        
        public static string ValidationErrorSamePublishedVersionProperties {
            get {
                return ResourceManager.GetString("ValidationErrorSamePublishedVersionProperties", resourceCulture);
            }
        }
        
        public static string ValidationErrorSchemeRequestedNotDefined {
            get {
                return ResourceManager.GetString("ValidationErrorSchemeRequestedNotDefined", resourceCulture);
            }
        }
        
        public static string ValidationErrorSchemeRequiresDefined {
            get {
                return ResourceManager.GetString("ValidationErrorSchemeRequiresDefined", resourceCulture);
            }
        }
        
        public static string ValidationErrorSchemesWorkflowMustBeConfigured {
            get {
                return ResourceManager.GetString("ValidationErrorSchemesWorkflowMustBeConfigured", resourceCulture);
            }
        }
        
        public static string ValidationErrorSequenceMustBeConfigured {
            get {
                return ResourceManager.GetString("ValidationErrorSequenceMustBeConfigured", resourceCulture);
            }
        }
        
        public static string ValidationErrorSequenceRequestedNotDefined {
            get {
                return ResourceManager.GetString("ValidationErrorSequenceRequestedNotDefined", resourceCulture);
            }
        }
        
        public static string ValidationErrorUnsuitableWorkflow {
            get {
                return ResourceManager.GetString("ValidationErrorUnsuitableWorkflow", resourceCulture);
            }
        }
        
        public static string ValidationErrorUtilitiesModuleRequired {
            get {
                return ResourceManager.GetString("ValidationErrorUtilitiesModuleRequired", resourceCulture);
            }
        }
        
        public static string ValidationErrorValueMustBeGreaterThan {
            get {
                return ResourceManager.GetString("ValidationErrorValueMustBeGreaterThan", resourceCulture);
            }
        }
        
        public static string ValidationErrorValueUnset {
            get {
                return ResourceManager.GetString("ValidationErrorValueUnset", resourceCulture);
            }
        }
        
        public static string ValidationErrorVersionLevelIncorrect {
            get {
                return ResourceManager.GetString("ValidationErrorVersionLevelIncorrect", resourceCulture);
            }
        }
        
        public static string ValidationErrorWorkflowConfiguredTwice {
            get {
                return ResourceManager.GetString("ValidationErrorWorkflowConfiguredTwice", resourceCulture);
            }
        }
        
        public static string ValidationErrorWorkflowObjectTypeMismatch {
            get {
                return ResourceManager.GetString("ValidationErrorWorkflowObjectTypeMismatch", resourceCulture);
            }
        }
        
        public static string ValidationErrorWorkflowObjTypeComboTwice {
            get {
                return ResourceManager.GetString("ValidationErrorWorkflowObjTypeComboTwice", resourceCulture);
            }
        }
        
        public static string ValidationErrorWorkflowRequired {
            get {
                return ResourceManager.GetString("ValidationErrorWorkflowRequired", resourceCulture);
            }
        }
        
        public static string ValidationErrorWorkflowRequiresActions {
            get {
                return ResourceManager.GetString("ValidationErrorWorkflowRequiresActions", resourceCulture);
            }
        }
        
        public static string ValueCannotBeZero {
            get {
                return ResourceManager.GetString("ValueCannotBeZero", resourceCulture);
            }
        }
        
        public static string ValueFormatNotAccepted {
            get {
                return ResourceManager.GetString("ValueFormatNotAccepted", resourceCulture);
            }
        }
        
        public static string ValueNotContainQuote {
            get {
                return ResourceManager.GetString("ValueNotContainQuote", resourceCulture);
            }
        }
        
        public static string ValueRequiredByControlledDoc {
            get {
                return ResourceManager.GetString("ValueRequiredByControlledDoc", resourceCulture);
            }
        }
        
        public static string VaultUpgradeCompleted {
            get {
                return ResourceManager.GetString("VaultUpgradeCompleted", resourceCulture);
            }
        }
        
        public static string VersionControl_cBranchProperty {
            get {
                return ResourceManager.GetString("VersionControl_cBranchProperty", resourceCulture);
            }
        }
        
        public static string VersionControl_cBranchProperty_pAction {
            get {
                return ResourceManager.GetString("VersionControl_cBranchProperty_pAction", resourceCulture);
            }
        }
        
        public static string VersionControl_cBranchProperty_pDescription {
            get {
                return ResourceManager.GetString("VersionControl_cBranchProperty_pDescription", resourceCulture);
            }
        }
        
        public static string VersionControl_cBranchProperty_pInitialValue {
            get {
                return ResourceManager.GetString("VersionControl_cBranchProperty_pInitialValue", resourceCulture);
            }
        }
        
        public static string VersionControl_cBranchProperty_pInitialValueSource {
            get {
                return ResourceManager.GetString("VersionControl_cBranchProperty_pInitialValueSource", resourceCulture);
            }
        }
        
        public static string VersionControl_cBranchProperty_pName {
            get {
                return ResourceManager.GetString("VersionControl_cBranchProperty_pName", resourceCulture);
            }
        }
        
        public static string VersionControl_cBranchProperty_pWorkflow {
            get {
                return ResourceManager.GetString("VersionControl_cBranchProperty_pWorkflow", resourceCulture);
            }
        }
        
        public static string VersionControl_cCharacterIncrementingBehavior {
            get {
                return ResourceManager.GetString("VersionControl_cCharacterIncrementingBehavior", resourceCulture);
            }
        }
        
        public static string VersionControl_cCharacterIncrementingBehavior_pInitialValue {
            get {
                return ResourceManager.GetString("VersionControl_cCharacterIncrementingBehavior_pInitialValue", resourceCulture);
            }
        }
        
        public static string VersionControl_cCharacterIncrementingBehavior_pValues {
            get {
                return ResourceManager.GetString("VersionControl_cCharacterIncrementingBehavior_pValues", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlConfiguration {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlConfiguration", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlConfiguration_pClasses {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlConfiguration_pClasses", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlConfiguration_pDisablePreviewer {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlConfiguration_pDisablePreviewer", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlConfiguration_pSchemes {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlConfiguration_pSchemes", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlConfiguration_pSequences {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlConfiguration_pSequences", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlConfiguration_pWorkflows {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlConfiguration_pWorkflows", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlledClass {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlledClass", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlledClass_pAutoSupersedeState {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlledClass_pAutoSupersedeState", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlledClass_pBlackListPropertiesFromControlledDoc {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlledClass_pBlackListPropertiesFromControlledDoc", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlledClass_pBlackListRecordPropsFromMaster {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlledClass_pBlackListRecordPropsFromMaster", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlledClass_pClass {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlledClass_pClass", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlledClass_pDisableUI {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlledClass_pDisableUI", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlledClass_pEffectiveVersionsProperty {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlledClass_pEffectiveVersionsProperty", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlledClass_pRecordWorkflow {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlledClass_pRecordWorkflow", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlledClass_pReleasedVersionClass {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlledClass_pReleasedVersionClass", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlledClass_pReleasedVersionWorkflow {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlledClass_pReleasedVersionWorkflow", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlledClass_pScheme {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlledClass_pScheme", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlledClass_pWhiteListRecordPropsFromWorkingCopy {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlledClass_pWhiteListRecordPropsFromWorkingCopy", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlledClass_pWorkingCopyClass {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlledClass_pWorkingCopyClass", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlWorkflow {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlWorkflow", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlWorkflow_pApproved {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlWorkflow_pApproved", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlWorkflow_pDiscarded {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlWorkflow_pDiscarded", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlWorkflow_pEffective {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlWorkflow_pEffective", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlWorkflow_pInProgress {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlWorkflow_pInProgress", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlWorkflow_pReleased {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlWorkflow_pReleased", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlWorkflow_pRetired {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlWorkflow_pRetired", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionControlWorkflow_pWorkflow {
            get {
                return ResourceManager.GetString("VersionControl_cVersionControlWorkflow_pWorkflow", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersioningScheme {
            get {
                return ResourceManager.GetString("VersionControl_cVersioningScheme", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersioningScheme_pBranchProperties {
            get {
                return ResourceManager.GetString("VersionControl_cVersioningScheme_pBranchProperties", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersioningScheme_pDescription {
            get {
                return ResourceManager.GetString("VersionControl_cVersioningScheme_pDescription", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersioningScheme_pIdentifier {
            get {
                return ResourceManager.GetString("VersionControl_cVersioningScheme_pIdentifier", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersioningScheme_pLevels {
            get {
                return ResourceManager.GetString("VersionControl_cVersioningScheme_pLevels", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersioningScheme_pName {
            get {
                return ResourceManager.GetString("VersionControl_cVersioningScheme_pName", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersioningScheme_pSequence {
            get {
                return ResourceManager.GetString("VersionControl_cVersioningScheme_pSequence", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersioningScheme_pSynchronizationLevel {
            get {
                return ResourceManager.GetString("VersionControl_cVersioningScheme_pSynchronizationLevel", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionLevel_pAction {
            get {
                return ResourceManager.GetString("VersionControl_cVersionLevel_pAction", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionLevel_pDescription {
            get {
                return ResourceManager.GetString("VersionControl_cVersionLevel_pDescription", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionLevel_pInitialValue {
            get {
                return ResourceManager.GetString("VersionControl_cVersionLevel_pInitialValue", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionLevel_pName {
            get {
                return ResourceManager.GetString("VersionControl_cVersionLevel_pName", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionLevel_pPropertyDef {
            get {
                return ResourceManager.GetString("VersionControl_cVersionLevel_pPropertyDef", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionLevel_pVersionCollectionClass {
            get {
                return ResourceManager.GetString("VersionControl_cVersionLevel_pVersionCollectionClass", resourceCulture);
            }
        }
        
        public static string VersionControl_cVersionLevel_pWorkflow {
            get {
                return ResourceManager.GetString("VersionControl_cVersionLevel_pWorkflow", resourceCulture);
            }
        }
        
        public static string VersionControlBranchActionAbandon {
            get {
                return ResourceManager.GetString("VersionControlBranchActionAbandon", resourceCulture);
            }
        }
        
        public static string VersionControlBranchActionBranch {
            get {
                return ResourceManager.GetString("VersionControlBranchActionBranch", resourceCulture);
            }
        }
        
        public static string VersionControlBranchActionCancel {
            get {
                return ResourceManager.GetString("VersionControlBranchActionCancel", resourceCulture);
            }
        }
        
        public static string VersionControlBranchActionResume {
            get {
                return ResourceManager.GetString("VersionControlBranchActionResume", resourceCulture);
            }
        }
        
        public static string VersionControlBranchActionRetire {
            get {
                return ResourceManager.GetString("VersionControlBranchActionRetire", resourceCulture);
            }
        }
        
        public static string VersionControlBranchActionVersion {
            get {
                return ResourceManager.GetString("VersionControlBranchActionVersion", resourceCulture);
            }
        }
        
        public static string VersionControlError_NoPromotedObjects {
            get {
                return ResourceManager.GetString("VersionControlError_NoPromotedObjects", resourceCulture);
            }
        }
        
        public static string VersionControlHelpTextDisablePropertySync {
            get {
                return ResourceManager.GetString("VersionControlHelpTextDisablePropertySync", resourceCulture);
            }
        }
        
        public static string VersionControlLite_cControlAction {
            get {
                return ResourceManager.GetString("VersionControlLite_cControlAction", resourceCulture);
            }
        }
        
        public static string VersionControlLite_cPublishedVersionConfiguration {
            get {
                return ResourceManager.GetString("VersionControlLite_cPublishedVersionConfiguration", resourceCulture);
            }
        }
        
        public static string VersionControlLite_cVersionControlLiteConfiguration {
            get {
                return ResourceManager.GetString("VersionControlLite_cVersionControlLiteConfiguration", resourceCulture);
            }
        }
        
        public static string VersionControlLite_cVersionControlLiteConfiguration_pSchemes {
            get {
                return ResourceManager.GetString("VersionControlLite_cVersionControlLiteConfiguration_pSchemes", resourceCulture);
            }
        }
        
        public static string VersionControlLite_cVersionControlLiteConfiguration_pWorkflows {
            get {
                return ResourceManager.GetString("VersionControlLite_cVersionControlLiteConfiguration_pWorkflows", resourceCulture);
            }
        }
        
        public static string VersionControlLite_cVersioningScheme {
            get {
                return ResourceManager.GetString("VersionControlLite_cVersioningScheme", resourceCulture);
            }
        }
        
        public static string VersionControlLite_cVersioningWorkflow {
            get {
                return ResourceManager.GetString("VersionControlLite_cVersioningWorkflow", resourceCulture);
            }
        }
        
        public static string VersionControlLite_cVersionLevel {
            get {
                return ResourceManager.GetString("VersionControlLite_cVersionLevel", resourceCulture);
            }
        }
        
        public static string VersionControlLiteModuleDescription {
            get {
                return ResourceManager.GetString("VersionControlLiteModuleDescription", resourceCulture);
            }
        }
        
        public static string VersionControlModuleDescription {
            get {
                return ResourceManager.GetString("VersionControlModuleDescription", resourceCulture);
            }
        }
    }
}
