namespace CyviRel.ComplianceKit.Resources {
    public partial class TextResources {

        public static string CPErrorMissingDocumentMatchingCondition {
            get {
                return ResourceManager.GetString("CPErrorMissingDocumentMatchingCondition", resourceCulture);
            }
        }
        
        public static string CPErrorMissingDocVsUserProperty {
            get {
                return ResourceManager.GetString("CPErrorMissingDocVsUserProperty", resourceCulture);
            }
        }
        
        public static string CPErrorMissingPDFConfiguration {
            get {
                return ResourceManager.GetString("CPErrorMissingPDFConfiguration", resourceCulture);
            }
        }
        
        public static string CPErrorMissingRenditionInstruction {
            get {
                return ResourceManager.GetString("CPErrorMissingRenditionInstruction", resourceCulture);
            }
        }
        
        public static string CPErrorMissingWorkflowConfiguration {
            get {
                return ResourceManager.GetString("CPErrorMissingWorkflowConfiguration", resourceCulture);
            }
        }
        
        public static string CPErrorMissingWorkflowForRule {
            get {
                return ResourceManager.GetString("CPErrorMissingWorkflowForRule", resourceCulture);
            }
        }
        
        public static string CPErrorNoConfigurationRuleAvailable {
            get {
                return ResourceManager.GetString("CPErrorNoConfigurationRuleAvailable", resourceCulture);
            }
        }
        
        public static string CPErrorNoConfigurationRuleAvailableForUser {
            get {
                return ResourceManager.GetString("CPErrorNoConfigurationRuleAvailableForUser", resourceCulture);
            }
        }
        
        public static string CPErrorNonDocumentObjectNotSupported {
            get {
                return ResourceManager.GetString("CPErrorNonDocumentObjectNotSupported", resourceCulture);
            }
        }
        
        public static string CPErrorOverridingForcedWorkflow {
            get {
                return ResourceManager.GetString("CPErrorOverridingForcedWorkflow", resourceCulture);
            }
        }
        
        public static string CPErrorProhibitedPropertyToCopy {
            get {
                return ResourceManager.GetString("CPErrorProhibitedPropertyToCopy", resourceCulture);
            }
        }
        
        public static string CPErrorRenditionInstructionNotFound {
            get {
                return ResourceManager.GetString("CPErrorRenditionInstructionNotFound", resourceCulture);
            }
        }
        
        public static string CPErrorUnsupportedFileType {
            get {
                return ResourceManager.GetString("CPErrorUnsupportedFileType", resourceCulture);
            }
        }
        
        public static string CPErrorWorkflowMissingAvailableStates {
            get {
                return ResourceManager.GetString("CPErrorWorkflowMissingAvailableStates", resourceCulture);
            }
        }
        
        public static string CPErrorWorkflowMissingConfirmationTransition {
            get {
                return ResourceManager.GetString("CPErrorWorkflowMissingConfirmationTransition", resourceCulture);
            }
        }
        
        public static string CPErrorWorkflowTransitionNotAvailable {
            get {
                return ResourceManager.GetString("CPErrorWorkflowTransitionNotAvailable", resourceCulture);
            }
        }
        
        public static string CreateMissing {
            get {
                return ResourceManager.GetString("CreateMissing", resourceCulture);
            }
        }
        
        public static string cRequireWhenEnabledCondition_Description {
            get {
                return ResourceManager.GetString("cRequireWhenEnabledCondition_Description", resourceCulture);
            }
        }
        
        public static string cRequireWhenUseFileExportEnabled_Description {
            get {
                return ResourceManager.GetString("cRequireWhenUseFileExportEnabled_Description", resourceCulture);
            }
        }
        
        public static string CRHasNoControlledDocument {
            get {
                return ResourceManager.GetString("CRHasNoControlledDocument", resourceCulture);
            }
        }
        
        public static string cUncFileExportRequired_Description {
            get {
                return ResourceManager.GetString("cUncFileExportRequired_Description", resourceCulture);
            }
        }
        
        public static string CustomFailureTypeAfterInteractiveCancelMessage {
            get {
                return ResourceManager.GetString("CustomFailureTypeAfterInteractiveCancelMessage", resourceCulture);
            }
        }
        
        public static string CustomFailureTypeAfterInteractiveOKMessage {
            get {
                return ResourceManager.GetString("CustomFailureTypeAfterInteractiveOKMessage", resourceCulture);
            }
        }
        
        public static string CustomFailureTypeConfiguration {
            get {
                return ResourceManager.GetString("CustomFailureTypeConfiguration", resourceCulture);
            }
        }
        
        public static string CustomFailureTypeDependency {
            get {
                return ResourceManager.GetString("CustomFailureTypeDependency", resourceCulture);
            }
        }
        
        public static string CustomFailureTypeGroupKey {
            get {
                return ResourceManager.GetString("CustomFailureTypeGroupKey", resourceCulture);
            }
        }
        
        public static string CustomFailureTypeKey {
            get {
                return ResourceManager.GetString("CustomFailureTypeKey", resourceCulture);
            }
        }
        
        public static string CustomFailureTypeMatchingProperties {
            get {
                return ResourceManager.GetString("CustomFailureTypeMatchingProperties", resourceCulture);
            }
        }
        
        public static string CustomFailureTypeName {
            get {
                return ResourceManager.GetString("CustomFailureTypeName", resourceCulture);
            }
        }
        
        public static string CustomFailureTypePanelGroup {
            get {
                return ResourceManager.GetString("CustomFailureTypePanelGroup", resourceCulture);
            }
        }
        
        public static string CustomFailureTypeProperties {
            get {
                return ResourceManager.GetString("CustomFailureTypeProperties", resourceCulture);
            }
        }
        
        public static string CustomFailureTypeRendition {
            get {
                return ResourceManager.GetString("CustomFailureTypeRendition", resourceCulture);
            }
        }
        
        public static string CustomFailureTypeRenditionsKey {
            get {
                return ResourceManager.GetString("CustomFailureTypeRenditionsKey", resourceCulture);
            }
        }
        
        public static string CustomFailureTypeScheme {
            get {
                return ResourceManager.GetString("CustomFailureTypeScheme", resourceCulture);
            }
        }
        
        public static string CustomFailureTypeSchemeBranchPropertiesAction {
            get {
                return ResourceManager.GetString("CustomFailureTypeSchemeBranchPropertiesAction", resourceCulture);
            }
        }
        
        public static string CustomFailureTypeSchemeIdentifier {
            get {
                return ResourceManager.GetString("CustomFailureTypeSchemeIdentifier", resourceCulture);
            }
        }
        
        public static string CustomFailureTypeSchemeLevelAction {
            get {
                return ResourceManager.GetString("CustomFailureTypeSchemeLevelAction", resourceCulture);
            }
        }
        
        public static string CustomFailureTypeSequence {
            get {
                return ResourceManager.GetString("CustomFailureTypeSequence", resourceCulture);
            }
        }
        
        public static string CustomFailureTypeWorkflow {
            get {
                return ResourceManager.GetString("CustomFailureTypeWorkflow", resourceCulture);
            }
        }
        
        public static string CustomValidationFailureUniqueValueEnforcement {
            get {
                return ResourceManager.GetString("CustomValidationFailureUniqueValueEnforcement", resourceCulture);
            }
        }
        
        public static string DefaultConfigurationNotAvailable {
            get {
                return ResourceManager.GetString("DefaultConfigurationNotAvailable", resourceCulture);
            }
        }
        
        public static string DefaultErrorMessage {
            get {
                return ResourceManager.GetString("DefaultErrorMessage", resourceCulture);
            }
        }
        
        public static string DefaultTransitionNameFormat {
            get {
                return ResourceManager.GetString("DefaultTransitionNameFormat", resourceCulture);
            }
        }
        
        public static string DeletedPropertyValue {
            get {
                return ResourceManager.GetString("DeletedPropertyValue", resourceCulture);
            }
        }
        
        public static string DemoteConfigError {
            get {
                return ResourceManager.GetString("DemoteConfigError", resourceCulture);
            }
        }
        
        public static string DeprecatedSchemeSequenceConfiguration {
            get {
                return ResourceManager.GetString("DeprecatedSchemeSequenceConfiguration", resourceCulture);
            }
        }
        
        public static string DeprecatedSequenceConfiguration {
            get {
                return ResourceManager.GetString("DeprecatedSequenceConfiguration", resourceCulture);
            }
        }
        
        public static string DiagnosticsNode_Label {
            get {
                return ResourceManager.GetString("DiagnosticsNode_Label", resourceCulture);
            }
        }
        
        public static string DoesNotContainOnlyForText {
            get {
                return ResourceManager.GetString("DoesNotContainOnlyForText", resourceCulture);
            }
        }
        
        public static string DriveIsNotNetwork {
            get {
                return ResourceManager.GetString("DriveIsNotNetwork", resourceCulture);
            }
        }
        
        public static string DuplicateBranchFormat {
            get {
                return ResourceManager.GetString("DuplicateBranchFormat", resourceCulture);
            }
        }
        
        public static string DuplicateKey {
            get {
                return ResourceManager.GetString("DuplicateKey", resourceCulture);
            }
        }
        
        public static string DuplicatePropertiesForSource {
            get {
                return ResourceManager.GetString("DuplicatePropertiesForSource", resourceCulture);
            }
        }
        
        public static string DuplicateRenditionKey {
            get {
                return ResourceManager.GetString("DuplicateRenditionKey", resourceCulture);
            }
        }
        
        public static string ElectronicSignatureModuleDescription {
            get {
                return ResourceManager.GetString("ElectronicSignatureModuleDescription", resourceCulture);
            }
        }
        
        public static string Error_MissingConfigurationProperty {
            get {
                return ResourceManager.GetString("Error_MissingConfigurationProperty", resourceCulture);
            }
        }
        
        public static string ErrorBarcodeEmptyValue {
            get {
                return ResourceManager.GetString("ErrorBarcodeEmptyValue", resourceCulture);
            }
        }
        
        public static string ErrorCannotModifySequencePropertyFormat {
            get {
                return ResourceManager.GetString("ErrorCannotModifySequencePropertyFormat", resourceCulture);
            }
        }
        
        public static string EventCategoryCustomEvent {
            get {
                return ResourceManager.GetString("EventCategoryCustomEvent", resourceCulture);
            }
        }
        
        public static string EventCategoryFileAccess {
            get {
                return ResourceManager.GetString("EventCategoryFileAccess", resourceCulture);
            }
        }
        
        public static string EventCategoryNewObject {
            get {
                return ResourceManager.GetString("EventCategoryNewObject", resourceCulture);
            }
        }
        
        public static string EventCategoryObjectChange {
            get {
                return ResourceManager.GetString("EventCategoryObjectChange", resourceCulture);
            }
        }
        
        public static string EventCategoryObjectOperation {
            get {
                return ResourceManager.GetString("EventCategoryObjectOperation", resourceCulture);
            }
        }
        
        public static string EventCategoryPublicLink {
            get {
                return ResourceManager.GetString("EventCategoryPublicLink", resourceCulture);
            }
        }
        
        public static string EventCategoryRequest {
            get {
                return ResourceManager.GetString("EventCategoryRequest", resourceCulture);
            }
        }
        
        public static string EventCategoryStructureChange {
            get {
                return ResourceManager.GetString("EventCategoryStructureChange", resourceCulture);
            }
        }
        
        public static string EventCategorySystem {
            get {
                return ResourceManager.GetString("EventCategorySystem", resourceCulture);
            }
        }
        
        public static string EventCategoryUndefined {
            get {
                return ResourceManager.GetString("EventCategoryUndefined", resourceCulture);
            }
        }
        
        public static string EventsCountInList {
            get {
                return ResourceManager.GetString("EventsCountInList", resourceCulture);
            }
        }
        
        public static string EventsInArchive {
            get {
                return ResourceManager.GetString("EventsInArchive", resourceCulture);
            }
        }
        
        public static string EventsInArchiveUnknown {
            get {
                return ResourceManager.GetString("EventsInArchiveUnknown", resourceCulture);
            }
        }
        
        public static string EventsInList {
            get {
                return ResourceManager.GetString("EventsInList", resourceCulture);
            }
        }
        
        public static string ExceptionMessage {
            get {
                return ResourceManager.GetString("ExceptionMessage", resourceCulture);
            }
        }
        
        public static string ExceptionTitle {
            get {
                return ResourceManager.GetString("ExceptionTitle", resourceCulture);
            }
        }
        
        public static string ExportedAccessNotEnabled {
            get {
                return ResourceManager.GetString("ExportedAccessNotEnabled", resourceCulture);
            }
        }
        
        public static string FailedAssertHasValue {
            get {
                return ResourceManager.GetString("FailedAssertHasValue", resourceCulture);
            }
        }
        
        public static string FailedAssertNoValues {
            get {
                return ResourceManager.GetString("FailedAssertNoValues", resourceCulture);
            }
        }
        
        public static string FailedAssertOneValue {
            get {
                return ResourceManager.GetString("FailedAssertOneValue", resourceCulture);
            }
        }
        
        public static string FailedAssertType {
            get {
                return ResourceManager.GetString("FailedAssertType", resourceCulture);
            }
        }
        
        public static string FailedToConvertMsg {
            get {
                return ResourceManager.GetString("FailedToConvertMsg", resourceCulture);
            }
        }
        
        public static string FileExportMissing {
            get {
                return ResourceManager.GetString("FileExportMissing", resourceCulture);
            }
        }
        
        public static string FileFormatNotSupported {
            get {
                return ResourceManager.GetString("FileFormatNotSupported", resourceCulture);
            }
        }
        
        public static string FileRuleManyAnyExt {
            get {
                return ResourceManager.GetString("FileRuleManyAnyExt", resourceCulture);
            }
        }
        
        public static string FileRuleMissing {
            get {
                return ResourceManager.GetString("FileRuleMissing", resourceCulture);
            }
        }
        
        public static string FileRuleNeedInstruction {
            get {
                return ResourceManager.GetString("FileRuleNeedInstruction", resourceCulture);
            }
        }
        
        public static string FontNotInstalled {
            get {
                return ResourceManager.GetString("FontNotInstalled", resourceCulture);
            }
        }
        
        public static string ForcedWorkflowDiffers {
            get {
                return ResourceManager.GetString("ForcedWorkflowDiffers", resourceCulture);
            }
        }
        
        public static string FuzzyTime_Day {
            get {
                return ResourceManager.GetString("FuzzyTime_Day", resourceCulture);
            }
        }
        
        public static string FuzzyTime_Days {
            get {
                return ResourceManager.GetString("FuzzyTime_Days", resourceCulture);
            }
        }
        
        public static string FuzzyTime_FormatAgo {
            get {
                return ResourceManager.GetString("FuzzyTime_FormatAgo", resourceCulture);
            }
        }
        
        public static string FuzzyTime_FormatIn {
            get {
                return ResourceManager.GetString("FuzzyTime_FormatIn", resourceCulture);
            }
        }
        
        public static string FuzzyTime_Hour {
            get {
                return ResourceManager.GetString("FuzzyTime_Hour", resourceCulture);
            }
        }
        
        public static string FuzzyTime_Hours {
            get {
                return ResourceManager.GetString("FuzzyTime_Hours", resourceCulture);
            }
        }
        
        public static string FuzzyTime_JustNow {
            get {
                return ResourceManager.GetString("FuzzyTime_JustNow", resourceCulture);
            }
        }
        
        public static string FuzzyTime_Minute {
            get {
                return ResourceManager.GetString("FuzzyTime_Minute", resourceCulture);
            }
        }
        
        public static string FuzzyTime_Minutes {
            get {
                return ResourceManager.GetString("FuzzyTime_Minutes", resourceCulture);
            }
        }
        
        public static string FuzzyTime_Month {
            get {
                return ResourceManager.GetString("FuzzyTime_Month", resourceCulture);
            }
        }
        
        public static string FuzzyTime_Months {
            get {
                return ResourceManager.GetString("FuzzyTime_Months", resourceCulture);
            }
        }
        
        public static string FuzzyTime_RightNow {
            get {
                return ResourceManager.GetString("FuzzyTime_RightNow", resourceCulture);
            }
        }
        
        public static string FuzzyTime_Second {
            get {
                return ResourceManager.GetString("FuzzyTime_Second", resourceCulture);
            }
        }
        
        public static string FuzzyTime_Seconds {
            get {
                return ResourceManager.GetString("FuzzyTime_Seconds", resourceCulture);
            }
        }
        
        public static string FuzzyTime_Week {
            get {
                return ResourceManager.GetString("FuzzyTime_Week", resourceCulture);
            }
        }
        
        public static string FuzzyTime_Weeks {
            get {
                return ResourceManager.GetString("FuzzyTime_Weeks", resourceCulture);
            }
        }
        
        public static string FuzzyTime_Year {
            get {
                return ResourceManager.GetString("FuzzyTime_Year", resourceCulture);
            }
        }
        
        public static string FuzzyTime_Years {
            get {
                return ResourceManager.GetString("FuzzyTime_Years", resourceCulture);
            }
        }
        
        public static string Generic_ValueNotSet {
            get {
                return ResourceManager.GetString("Generic_ValueNotSet", resourceCulture);
            }
        }
        
        public static string GenericErrorPrefix {
            get {
                return ResourceManager.GetString("GenericErrorPrefix", resourceCulture);
            }
        }
        
        public static string GracePeriodLongerThanValidityPeriod {
            get {
                return ResourceManager.GetString("GracePeriodLongerThanValidityPeriod", resourceCulture);
            }
        }
        
        public static string HierarchyManager_cHierarchyManagerFailedTransitionRecordsToNamedValueStorage_UpgradeActionSummary {
            get {
                return ResourceManager.GetString("HierarchyManager_cHierarchyManagerFailedTransitionRecordsToNamedValueStorage_UpgradeAc" +
                        "tionSummary", resourceCulture);
            }
        }
        
        public static string HierarchyManager_cHierarchyRule_pAcceptableSiblingStates {
            get {
                return ResourceManager.GetString("HierarchyManager_cHierarchyRule_pAcceptableSiblingStates", resourceCulture);
            }
        }
        
        public static string HierarchyManager_cHierarchyRule_pPreventionRules {
            get {
                return ResourceManager.GetString("HierarchyManager_cHierarchyRule_pPreventionRules", resourceCulture);
            }
        }
        
        public static string HierarchyManager_cHierarchyRule_pRuleName {
            get {
                return ResourceManager.GetString("HierarchyManager_cHierarchyRule_pRuleName", resourceCulture);
            }
        }
        
        public static string HierarchyManager_cHierarchyRule_pTransitionRules {
            get {
                return ResourceManager.GetString("HierarchyManager_cHierarchyRule_pTransitionRules", resourceCulture);
            }
        }
        
        public static string HierarchyManager_cHierarchyRule_pTriggeringStates {
            get {
                return ResourceManager.GetString("HierarchyManager_cHierarchyRule_pTriggeringStates", resourceCulture);
            }
        }
        
        public static string HierarchyManager_cHierarchyRule_pTriggeringStateTransitions {
            get {
                return ResourceManager.GetString("HierarchyManager_cHierarchyRule_pTriggeringStateTransitions", resourceCulture);
            }
        }
        
        public static string HierarchyManager_cHierarchyRule_pTriggeringWorkflow {
            get {
                return ResourceManager.GetString("HierarchyManager_cHierarchyRule_pTriggeringWorkflow", resourceCulture);
            }
        }
        
        public static string HierarchyManager_cPreventionRule_pErrorMessageText {
            get {
                return ResourceManager.GetString("HierarchyManager_cPreventionRule_pErrorMessageText", resourceCulture);
            }
        }
        
        public static string HierarchyManager_cPreventionRule_pPreventingConditions {
            get {
                return ResourceManager.GetString("HierarchyManager_cPreventionRule_pPreventingConditions", resourceCulture);
            }
        }
        
        public static string HierarchyManager_cPreventionRule_pPreventionRuleName {
            get {
                return ResourceManager.GetString("HierarchyManager_cPreventionRule_pPreventionRuleName", resourceCulture);
            }
        }
        
        public static string HierarchyManager_cPreventionRule_pRelationshipProperty {
            get {
                return ResourceManager.GetString("HierarchyManager_cPreventionRule_pRelationshipProperty", resourceCulture);
            }
        }
        
        public static string HierarchyManager_cPreventionRule_pRelationshipPropertyLocation {
            get {
                return ResourceManager.GetString("HierarchyManager_cPreventionRule_pRelationshipPropertyLocation", resourceCulture);
            }
        }
        
        public static string HierarchyManager_cTransitionRule_pProcessAsync {
            get {
                return ResourceManager.GetString("HierarchyManager_cTransitionRule_pProcessAsync", resourceCulture);
            }
        }
        
        public static string HierarchyManager_cTransitionRule_pProcessSpecificVersionLinks {
            get {
                return ResourceManager.GetString("HierarchyManager_cTransitionRule_pProcessSpecificVersionLinks", resourceCulture);
            }
        }
        
        public static string HierarchyManager_cTransitionRule_pRelationshipProperty {
            get {
                return ResourceManager.GetString("HierarchyManager_cTransitionRule_pRelationshipProperty", resourceCulture);
            }
        }
        
        public static string HierarchyManager_cTransitionRule_pRelationshipPropertyLocation {
            get {
                return ResourceManager.GetString("HierarchyManager_cTransitionRule_pRelationshipPropertyLocation", resourceCulture);
            }
        }
        
        public static string HierarchyManager_cTransitionRule_pRequireAllSiblingsInAcceptableState {
            get {
                return ResourceManager.GetString("HierarchyManager_cTransitionRule_pRequireAllSiblingsInAcceptableState", resourceCulture);
            }
        }
        
        public static string HierarchyManager_cTransitionRule_pTransitionRuleName {
            get {
                return ResourceManager.GetString("HierarchyManager_cTransitionRule_pTransitionRuleName", resourceCulture);
            }
        }
        
        public static string HierarchyManager_cTransitionRule_pTriggeredObjectFilters {
            get {
                return ResourceManager.GetString("HierarchyManager_cTransitionRule_pTriggeredObjectFilters", resourceCulture);
            }
        }
        
        public static string HierarchyManager_cTransitionRule_pTriggeredObjectWorkflow {
            get {
                return ResourceManager.GetString("HierarchyManager_cTransitionRule_pTriggeredObjectWorkflow", resourceCulture);
            }
        }
        
        public static string HierarchyManager_cTransitionRule_pTriggeredTransitions {
            get {
                return ResourceManager.GetString("HierarchyManager_cTransitionRule_pTriggeredTransitions", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Dashboard_Activity {
            get {
                return ResourceManager.GetString("HierarchyManager_Dashboard_Activity", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Dashboard_AsyncOpsTitle {
            get {
                return ResourceManager.GetString("HierarchyManager_Dashboard_AsyncOpsTitle", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Dashboard_ErrorsTitle {
            get {
                return ResourceManager.GetString("HierarchyManager_Dashboard_ErrorsTitle", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Dashboard_HierarchyRule {
            get {
                return ResourceManager.GetString("HierarchyManager_Dashboard_HierarchyRule", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Dashboard_History {
            get {
                return ResourceManager.GetString("HierarchyManager_Dashboard_History", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Dashboard_HistoryEmpty {
            get {
                return ResourceManager.GetString("HierarchyManager_Dashboard_HistoryEmpty", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Dashboard_MoreObjects {
            get {
                return ResourceManager.GetString("HierarchyManager_Dashboard_MoreObjects", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Dashboard_MoreTasks {
            get {
                return ResourceManager.GetString("HierarchyManager_Dashboard_MoreTasks", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Dashboard_NoTasks {
            get {
                return ResourceManager.GetString("HierarchyManager_Dashboard_NoTasks", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Dashboard_ProcessingObject {
            get {
                return ResourceManager.GetString("HierarchyManager_Dashboard_ProcessingObject", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Dashboard_Progress {
            get {
                return ResourceManager.GetString("HierarchyManager_Dashboard_Progress", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Dashboard_Queue {
            get {
                return ResourceManager.GetString("HierarchyManager_Dashboard_Queue", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Dashboard_QueueEmpty {
            get {
                return ResourceManager.GetString("HierarchyManager_Dashboard_QueueEmpty", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Dashboard_QueueOneTask {
            get {
                return ResourceManager.GetString("HierarchyManager_Dashboard_QueueOneTask", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Dashboard_QueueTasks {
            get {
                return ResourceManager.GetString("HierarchyManager_Dashboard_QueueTasks", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Dashboard_RetryCommand {
            get {
                return ResourceManager.GetString("HierarchyManager_Dashboard_RetryCommand", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Dashboard_Running {
            get {
                return ResourceManager.GetString("HierarchyManager_Dashboard_Running", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Dashboard_TaskObjectCompleted {
            get {
                return ResourceManager.GetString("HierarchyManager_Dashboard_TaskObjectCompleted", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Dashboard_TransitionRule {
            get {
                return ResourceManager.GetString("HierarchyManager_Dashboard_TransitionRule", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Dashboard_TriggeredObj {
            get {
                return ResourceManager.GetString("HierarchyManager_Dashboard_TriggeredObj", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Dashboard_TriggeringObj {
            get {
                return ResourceManager.GetString("HierarchyManager_Dashboard_TriggeringObj", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Dashboard_When {
            get {
                return ResourceManager.GetString("HierarchyManager_Dashboard_When", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Error_InvalidRelationshipPropertyContent {
            get {
                return ResourceManager.GetString("HierarchyManager_Error_InvalidRelationshipPropertyContent", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Error_MissingTransitionCaption {
            get {
                return ResourceManager.GetString("HierarchyManager_Error_MissingTransitionCaption", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Error_MissingTriggerConditions {
            get {
                return ResourceManager.GetString("HierarchyManager_Error_MissingTriggerConditions", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Error_PreventionRuleConditionsMissing {
            get {
                return ResourceManager.GetString("HierarchyManager_Error_PreventionRuleConditionsMissing", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Error_RuleNameMissing {
            get {
                return ResourceManager.GetString("HierarchyManager_Error_RuleNameMissing", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Error_RuleNameNotUnique {
            get {
                return ResourceManager.GetString("HierarchyManager_Error_RuleNameNotUnique", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Error_TargetCheckedOut {
            get {
                return ResourceManager.GetString("HierarchyManager_Error_TargetCheckedOut", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Error_TargetsCheckedOut {
            get {
                return ResourceManager.GetString("HierarchyManager_Error_TargetsCheckedOut", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Error_TargetTransitionConflict {
            get {
                return ResourceManager.GetString("HierarchyManager_Error_TargetTransitionConflict", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Error_TransitionLoopDetected {
            get {
                return ResourceManager.GetString("HierarchyManager_Error_TransitionLoopDetected", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Error_TransitionPrevented {
            get {
                return ResourceManager.GetString("HierarchyManager_Error_TransitionPrevented", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Error_WorkflowPostconditions {
            get {
                return ResourceManager.GetString("HierarchyManager_Error_WorkflowPostconditions", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Error_WorkflowPreconditions {
            get {
                return ResourceManager.GetString("HierarchyManager_Error_WorkflowPreconditions", resourceCulture);
            }
        }
        
        public static string HierarchyManager_FailedToCheckInTriggeringObject {
            get {
                return ResourceManager.GetString("HierarchyManager_FailedToCheckInTriggeringObject", resourceCulture);
            }
        }
        
        public static string HierarchyManager_FoundObjects {
            get {
                return ResourceManager.GetString("HierarchyManager_FoundObjects", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Info_RuleExecutionAbandoned {
            get {
                return ResourceManager.GetString("HierarchyManager_Info_RuleExecutionAbandoned", resourceCulture);
            }
        }
        
        public static string HierarchyManager_ModuleDescription {
            get {
                return ResourceManager.GetString("HierarchyManager_ModuleDescription", resourceCulture);
            }
        }
        
        public static string HierarchyManager_pContextMenuCaption {
            get {
                return ResourceManager.GetString("HierarchyManager_pContextMenuCaption", resourceCulture);
            }
        }
        
        public static string HierarchyManager_pFailedTransitionsCaption {
            get {
                return ResourceManager.GetString("HierarchyManager_pFailedTransitionsCaption", resourceCulture);
            }
        }
        
        public static string HierarchyManager_pHierarchyRules {
            get {
                return ResourceManager.GetString("HierarchyManager_pHierarchyRules", resourceCulture);
            }
        }
        
        public static string HierarchyManager_SearchingObjects {
            get {
                return ResourceManager.GetString("HierarchyManager_SearchingObjects", resourceCulture);
            }
        }
        
        public static string HierarchyManager_UpdateTaskComplete {
            get {
                return ResourceManager.GetString("HierarchyManager_UpdateTaskComplete", resourceCulture);
            }
        }
        
        public static string HierarchyManager_UpdateTaskInProgress {
            get {
                return ResourceManager.GetString("HierarchyManager_UpdateTaskInProgress", resourceCulture);
            }
        }
        
        public static string HierarchyManager_Warning_SameHierarchyRuleTrigger {
            get {
                return ResourceManager.GetString("HierarchyManager_Warning_SameHierarchyRuleTrigger", resourceCulture);
            }
        }
        
        public static string HomeScreenApp_CmdLabel_Enable {
            get {
                return ResourceManager.GetString("HomeScreenApp_CmdLabel_Enable", resourceCulture);
            }
        }
        
        public static string HomeScreenApp_CmdLabel_Install {
            get {
                return ResourceManager.GetString("HomeScreenApp_CmdLabel_Install", resourceCulture);
            }
        }
        
        public static string HomeScreenApp_CmdLabel_Uninstall {
            get {
                return ResourceManager.GetString("HomeScreenApp_CmdLabel_Uninstall", resourceCulture);
            }
        }
        
        public static string HomeScreenApp_DashboardPanelTitle {
            get {
                return ResourceManager.GetString("HomeScreenApp_DashboardPanelTitle", resourceCulture);
            }
        }
        
        public static string HomeScreenApp_ExtMethodError_UnknownCommand {
            get {
                return ResourceManager.GetString("HomeScreenApp_ExtMethodError_UnknownCommand", resourceCulture);
            }
        }
        
        public static string HomeScreenApp_ExtMethodHelp {
            get {
                return ResourceManager.GetString("HomeScreenApp_ExtMethodHelp", resourceCulture);
            }
        }
        
        public static string HomeScreenApp_SettingDesc_v2015 {
            get {
                return ResourceManager.GetString("HomeScreenApp_SettingDesc_v2015", resourceCulture);
            }
        }
        
        public static string HomeScreenApp_SettingDesc_v2018 {
            get {
                return ResourceManager.GetString("HomeScreenApp_SettingDesc_v2018", resourceCulture);
            }
        }
    }
}
