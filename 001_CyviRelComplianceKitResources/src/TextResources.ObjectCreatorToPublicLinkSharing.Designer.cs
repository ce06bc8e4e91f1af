namespace CyviRel.ComplianceKit.Resources {
    public partial class TextResources {
        
        public static string ObjectCreator_cPropertySet_pValue {
            get {
                return ResourceManager.GetString("ObjectCreator_cPropertySet_pValue", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cRelatedObjectRule_pClass {
            get {
                return ResourceManager.GetString("ObjectCreator_cRelatedObjectRule_pClass", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cRelatedObjectRule_pObjType {
            get {
                return ResourceManager.GetString("ObjectCreator_cRelatedObjectRule_pObjType", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cRelatedObjectRule_pProperty {
            get {
                return ResourceManager.GetString("ObjectCreator_cRelatedObjectRule_pProperty", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cRelatedObjectRule_pReverse {
            get {
                return ResourceManager.GetString("ObjectCreator_cRelatedObjectRule_pReverse", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cRelatedObjectRule_pUpdateRelationship {
            get {
                return ResourceManager.GetString("ObjectCreator_cRelatedObjectRule_pUpdateRelationship", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cRelatedObjectRule_pUseKey {
            get {
                return ResourceManager.GetString("ObjectCreator_cRelatedObjectRule_pUseKey", resourceCulture);
            }
        }
        
        public static string ObjectCreator_NotAllowedToCreate {
            get {
                return ResourceManager.GetString("ObjectCreator_NotAllowedToCreate", resourceCulture);
            }
        }
        
        public static string ObjectCreator_pCopyRules {
            get {
                return ResourceManager.GetString("ObjectCreator_pCopyRules", resourceCulture);
            }
        }
        
        public static string ObjectCreator_pCreateRules {
            get {
                return ResourceManager.GetString("ObjectCreator_pCreateRules", resourceCulture);
            }
        }
        
        public static string ObjectCreator_pPanelGroups {
            get {
                return ResourceManager.GetString("ObjectCreator_pPanelGroups", resourceCulture);
            }
        }
        
        public static string ObjectCreator_PropertySetToPropertyValueSetter_ActionSummary {
            get {
                return ResourceManager.GetString("ObjectCreator_PropertySetToPropertyValueSetter_ActionSummary", resourceCulture);
            }
        }
        
        public static string ObjectCreator_RulePlaceholder_InvalidCopyRuleKey {
            get {
                return ResourceManager.GetString("ObjectCreator_RulePlaceholder_InvalidCopyRuleKey", resourceCulture);
            }
        }
        
        public static string ObjectCreator_RulePlaceholder_InvalidCreateRuleKey {
            get {
                return ResourceManager.GetString("ObjectCreator_RulePlaceholder_InvalidCreateRuleKey", resourceCulture);
            }
        }
        
        public static string ObjectCreator_RulePlaceholder_MissingCopyRuleKey {
            get {
                return ResourceManager.GetString("ObjectCreator_RulePlaceholder_MissingCopyRuleKey", resourceCulture);
            }
        }
        
        public static string ObjectCreator_RulePlaceholder_MissingCreateRuleKey {
            get {
                return ResourceManager.GetString("ObjectCreator_RulePlaceholder_MissingCreateRuleKey", resourceCulture);
            }
        }
        
        public static string ObjectCreator_Upgrade2_4To3_ActionSummary {
            get {
                return ResourceManager.GetString("ObjectCreator_Upgrade2_4To3_ActionSummary", resourceCulture);
            }
        }
        
        public static string ObjectCreator_ValidationOnlyDefinedOrEmpty {
            get {
                return ResourceManager.GetString("ObjectCreator_ValidationOnlyDefinedOrEmpty", resourceCulture);
            }
        }
        
        public static string ObjectCreatorModuleDescription {
            get {
                return ResourceManager.GetString("ObjectCreatorModuleDescription", resourceCulture);
            }
        }
        
        public static string ObjectNotCheckedOut {
            get {
                return ResourceManager.GetString("ObjectNotCheckedOut", resourceCulture);
            }
        }
        
        public static string ObjectNotInitialized {
            get {
                return ResourceManager.GetString("ObjectNotInitialized", resourceCulture);
            }
        }
        
        public static string ObjectNotTrainingObject {
            get {
                return ResourceManager.GetString("ObjectNotTrainingObject", resourceCulture);
            }
        }
        
        public static string ObsoleteXmlDepth {
            get {
                return ResourceManager.GetString("ObsoleteXmlDepth", resourceCulture);
            }
        }
        
        public static string OutputClassRequired {
            get {
                return ResourceManager.GetString("OutputClassRequired", resourceCulture);
            }
        }
        
        public static string OverlayPropertyNotFound {
            get {
                return ResourceManager.GetString("OverlayPropertyNotFound", resourceCulture);
            }
        }
        
        public static string PanelKeyNotDefined {
            get {
                return ResourceManager.GetString("PanelKeyNotDefined", resourceCulture);
            }
        }
        
        public static string PathNotRooted {
            get {
                return ResourceManager.GetString("PathNotRooted", resourceCulture);
            }
        }
        
        public static string PathNotValid {
            get {
                return ResourceManager.GetString("PathNotValid", resourceCulture);
            }
        }
        
        public static string PDFConcatenationFailed {
            get {
                return ResourceManager.GetString("PDFConcatenationFailed", resourceCulture);
            }
        }
        
        public static string PDFConfigTextRenditionKey {
            get {
                return ResourceManager.GetString("PDFConfigTextRenditionKey", resourceCulture);
            }
        }
        
        public static string PDFConfigTextRenditionName {
            get {
                return ResourceManager.GetString("PDFConfigTextRenditionName", resourceCulture);
            }
        }
        
        public static string PDFConfigTextRenditionNameFormat {
            get {
                return ResourceManager.GetString("PDFConfigTextRenditionNameFormat", resourceCulture);
            }
        }
        
        public static string PDFConfigTextRenditionPartAltRenditionInstruction {
            get {
                return ResourceManager.GetString("PDFConfigTextRenditionPartAltRenditionInstruction", resourceCulture);
            }
        }
        
        public static string PDFConfigTextRenditionPartAltRenditionKey {
            get {
                return ResourceManager.GetString("PDFConfigTextRenditionPartAltRenditionKey", resourceCulture);
            }
        }
        
        public static string PDFConfigTextRenditionPartAltReportDeprecated {
            get {
                return ResourceManager.GetString("PDFConfigTextRenditionPartAltReportDeprecated", resourceCulture);
            }
        }
        
        public static string PDFConfigTextRenditionPartRenditionInstruction {
            get {
                return ResourceManager.GetString("PDFConfigTextRenditionPartRenditionInstruction", resourceCulture);
            }
        }
        
        public static string PDFConfigTextRenditionPartRenditionKey {
            get {
                return ResourceManager.GetString("PDFConfigTextRenditionPartRenditionKey", resourceCulture);
            }
        }
        
        public static string PDFConfigTextRenditionPartReportDeprecated {
            get {
                return ResourceManager.GetString("PDFConfigTextRenditionPartReportDeprecated", resourceCulture);
            }
        }
        
        public static string PDFConversionFailed {
            get {
                return ResourceManager.GetString("PDFConversionFailed", resourceCulture);
            }
        }
        
        public static string PDFCustomPartAltCondNeedsAltRendition {
            get {
                return ResourceManager.GetString("PDFCustomPartAltCondNeedsAltRendition", resourceCulture);
            }
        }
        
        public static string PDFCustomPartAltRenditionInstructionAndKey {
            get {
                return ResourceManager.GetString("PDFCustomPartAltRenditionInstructionAndKey", resourceCulture);
            }
        }
        
        public static string PDFCustomPartBadAltRenditionKey {
            get {
                return ResourceManager.GetString("PDFCustomPartBadAltRenditionKey", resourceCulture);
            }
        }
        
        public static string PDFCustomPartBadRenditionKey {
            get {
                return ResourceManager.GetString("PDFCustomPartBadRenditionKey", resourceCulture);
            }
        }
        
        public static string PDFCustomPartModeNeedsRendition {
            get {
                return ResourceManager.GetString("PDFCustomPartModeNeedsRendition", resourceCulture);
            }
        }
        
        public static string PDFCustomPartReportInstructionAndKey {
            get {
                return ResourceManager.GetString("PDFCustomPartReportInstructionAndKey", resourceCulture);
            }
        }
        
        public static string PdfGenerationError {
            get {
                return ResourceManager.GetString("PdfGenerationError", resourceCulture);
            }
        }
        
        public static string PDFIndirectRelationshipError {
            get {
                return ResourceManager.GetString("PDFIndirectRelationshipError", resourceCulture);
            }
        }
        
        public static string PDFInvalidMergeProperty {
            get {
                return ResourceManager.GetString("PDFInvalidMergeProperty", resourceCulture);
            }
        }
        
        public static string PDFNoFilesToConcatenate {
            get {
                return ResourceManager.GetString("PDFNoFilesToConcatenate", resourceCulture);
            }
        }
        
        public static string PDFProcessingBarcodeFormatParseError {
            get {
                return ResourceManager.GetString("PDFProcessingBarcodeFormatParseError", resourceCulture);
            }
        }
        
        public static string PDFProcessingCancelled {
            get {
                return ResourceManager.GetString("PDFProcessingCancelled", resourceCulture);
            }
        }
        
        public static string PDFProcessingNotAllowed {
            get {
                return ResourceManager.GetString("PDFProcessingNotAllowed", resourceCulture);
            }
        }
        
        public static string PdfProcessingObjectCheckedOutToAnotherUser {
            get {
                return ResourceManager.GetString("PdfProcessingObjectCheckedOutToAnotherUser", resourceCulture);
            }
        }
        
        public static string PdfProcessor_cComboRenditionItem_pEnabledTargets {
            get {
                return ResourceManager.GetString("PdfProcessor_cComboRenditionItem_pEnabledTargets", resourceCulture);
            }
        }
        
        public static string PdfProcessor_cComboRenditionItem_pExactVersion {
            get {
                return ResourceManager.GetString("PdfProcessor_cComboRenditionItem_pExactVersion", resourceCulture);
            }
        }
        
        public static string PdfProcessor_cComboRenditionItem_pIgnoreConditions {
            get {
                return ResourceManager.GetString("PdfProcessor_cComboRenditionItem_pIgnoreConditions", resourceCulture);
            }
        }
        
        public static string PdfProcessor_cComboRenditionItem_pInplaceFileReplace {
            get {
                return ResourceManager.GetString("PdfProcessor_cComboRenditionItem_pInplaceFileReplace", resourceCulture);
            }
        }
        
        public static string PdfProcessor_cComboRenditionItem_pOutputClass {
            get {
                return ResourceManager.GetString("PdfProcessor_cComboRenditionItem_pOutputClass", resourceCulture);
            }
        }
        
        public static string PdfProcessor_cComboRenditionItem_pParts {
            get {
                return ResourceManager.GetString("PdfProcessor_cComboRenditionItem_pParts", resourceCulture);
            }
        }
        
        public static string PdfProcessor_cComboRenditionItem_pVisibleOnlyToCaller {
            get {
                return ResourceManager.GetString("PdfProcessor_cComboRenditionItem_pVisibleOnlyToCaller", resourceCulture);
            }
        }
        
        public static string PdfProcessor_cDocumentPart_pAltConditions {
            get {
                return ResourceManager.GetString("PdfProcessor_cDocumentPart_pAltConditions", resourceCulture);
            }
        }
        
        public static string PdfProcessor_cDocumentPart_pIgnoreConditions {
            get {
                return ResourceManager.GetString("PdfProcessor_cDocumentPart_pIgnoreConditions", resourceCulture);
            }
        }
        
        public static string PdfProcessor_cDocumentPart_pMfdOnReadyMode {
            get {
                return ResourceManager.GetString("PdfProcessor_cDocumentPart_pMfdOnReadyMode", resourceCulture);
            }
        }
        
        public static string PdfProcessor_cDocumentPart_pMode {
            get {
                return ResourceManager.GetString("PdfProcessor_cDocumentPart_pMode", resourceCulture);
            }
        }
        
        public static string PdfProcessor_cDocumentPart_pOrderModeMfdFile {
            get {
                return ResourceManager.GetString("PdfProcessor_cDocumentPart_pOrderModeMfdFile", resourceCulture);
            }
        }
        
        public static string PdfProcessor_cDocumentPart_pReference {
            get {
                return ResourceManager.GetString("PdfProcessor_cDocumentPart_pReference", resourceCulture);
            }
        }
        
        public static string PdfProcessor_cDocumentPart_pXslt {
            get {
                return ResourceManager.GetString("PdfProcessor_cDocumentPart_pXslt", resourceCulture);
            }
        }
        
        public static string PdfProcessor_cReference_pClass {
            get {
                return ResourceManager.GetString("PdfProcessor_cReference_pClass", resourceCulture);
            }
        }
        
        public static string PdfProcessor_cReference_pObjType {
            get {
                return ResourceManager.GetString("PdfProcessor_cReference_pObjType", resourceCulture);
            }
        }
        
        public static string PdfProcessor_cReference_pProperty {
            get {
                return ResourceManager.GetString("PdfProcessor_cReference_pProperty", resourceCulture);
            }
        }
        
        public static string PdfProcessor_cReference_pReverse {
            get {
                return ResourceManager.GetString("PdfProcessor_cReference_pReverse", resourceCulture);
            }
        }
        
        public static string PdfProcessor_cTarget_pClass {
            get {
                return ResourceManager.GetString("PdfProcessor_cTarget_pClass", resourceCulture);
            }
        }
        
        public static string PdfProcessor_cTarget_pObjType {
            get {
                return ResourceManager.GetString("PdfProcessor_cTarget_pObjType", resourceCulture);
            }
        }
        
        public static string PdfProcessor_cTarget_pStates {
            get {
                return ResourceManager.GetString("PdfProcessor_cTarget_pStates", resourceCulture);
            }
        }
        
        public static string PdfProcessor_cTarget_pWorkflows {
            get {
                return ResourceManager.GetString("PdfProcessor_cTarget_pWorkflows", resourceCulture);
            }
        }
        
        public static string PDFProcessor_ObjectIsNotCheckoutOutToMFServer {
            get {
                return ResourceManager.GetString("PDFProcessor_ObjectIsNotCheckoutOutToMFServer", resourceCulture);
            }
        }
        
        public static string PDFProcessor_OrphanTaskMarkedAsCompleted {
            get {
                return ResourceManager.GetString("PDFProcessor_OrphanTaskMarkedAsCompleted", resourceCulture);
            }
        }
        
        public static string PDFProcessor_OrphanTaskMarkedAsFailed {
            get {
                return ResourceManager.GetString("PDFProcessor_OrphanTaskMarkedAsFailed", resourceCulture);
            }
        }
        
        public static string PdfProcessor_pAlwaysUseInternalIdWithInsertProperty {
            get {
                return ResourceManager.GetString("PdfProcessor_pAlwaysUseInternalIdWithInsertProperty", resourceCulture);
            }
        }
        
        public static string PdfProcessor_pCreatedFrom {
            get {
                return ResourceManager.GetString("PdfProcessor_pCreatedFrom", resourceCulture);
            }
        }
        
        public static string PdfProcessor_pInstructionReferences {
            get {
                return ResourceManager.GetString("PdfProcessor_pInstructionReferences", resourceCulture);
            }
        }
        
        public static string PdfProcessor_pMaxNumberOfConcurrentPDFProcessors {
            get {
                return ResourceManager.GetString("PdfProcessor_pMaxNumberOfConcurrentPDFProcessors", resourceCulture);
            }
        }
        
        public static string PdfProcessor_pMaxPollingIntervalInSeconds {
            get {
                return ResourceManager.GetString("PdfProcessor_pMaxPollingIntervalInSeconds", resourceCulture);
            }
        }
        
        public static string PdfProcessor_pNewTaskSearchIntervalSeconds {
            get {
                return ResourceManager.GetString("PdfProcessor_pNewTaskSearchIntervalSeconds", resourceCulture);
            }
        }
        
        public static string PdfProcessor_pOverlayFontEmbedding {
            get {
                return ResourceManager.GetString("PdfProcessor_pOverlayFontEmbedding", resourceCulture);
            }
        }
        
        public static string PdfProcessor_pPDFConversionRetryCount {
            get {
                return ResourceManager.GetString("PdfProcessor_pPDFConversionRetryCount", resourceCulture);
            }
        }
        
        public static string PdfProcessor_pReferenceProperties {
            get {
                return ResourceManager.GetString("PdfProcessor_pReferenceProperties", resourceCulture);
            }
        }
        
        public static string PdfProcessor_pRenditions {
            get {
                return ResourceManager.GetString("PdfProcessor_pRenditions", resourceCulture);
            }
        }
        
        public static string PdfProcessor_pStructureFree {
            get {
                return ResourceManager.GetString("PdfProcessor_pStructureFree", resourceCulture);
            }
        }
        
        public static string PdfProcessor_pTaskTimeoutInMinutes {
            get {
                return ResourceManager.GetString("PdfProcessor_pTaskTimeoutInMinutes", resourceCulture);
            }
        }
        
        public static string PDFProcessor_TaskCanceledDueToUndoCheckout {
            get {
                return ResourceManager.GetString("PDFProcessor_TaskCanceledDueToUndoCheckout", resourceCulture);
            }
        }
        
        public static string PDFProcessor_TaskHasRetryAttemptsRemaining {
            get {
                return ResourceManager.GetString("PDFProcessor_TaskHasRetryAttemptsRemaining", resourceCulture);
            }
        }
        
        public static string PDFProcessorModuleConfiguration {
            get {
                return ResourceManager.GetString("PDFProcessorModuleConfiguration", resourceCulture);
            }
        }
        
        public static string PdfRecreate_NoneFound {
            get {
                return ResourceManager.GetString("PdfRecreate_NoneFound", resourceCulture);
            }
        }
        
        public static string PdfRecreate_TasksAdded {
            get {
                return ResourceManager.GetString("PdfRecreate_TasksAdded", resourceCulture);
            }
        }
        
        public static string PdfRecreateTasks {
            get {
                return ResourceManager.GetString("PdfRecreateTasks", resourceCulture);
            }
        }
        
        public static string PdfRecreateTasks_Help {
            get {
                return ResourceManager.GetString("PdfRecreateTasks_Help", resourceCulture);
            }
        }
        
        public static string PDFXsltImpersonationFailed {
            get {
                return ResourceManager.GetString("PDFXsltImpersonationFailed", resourceCulture);
            }
        }
        
        public static string PeriodicReview {
            get {
                return ResourceManager.GetString("PeriodicReview", resourceCulture);
            }
        }
        
        public static string PeriodicTask_AmbiguousInitialCreationRule {
            get {
                return ResourceManager.GetString("PeriodicTask_AmbiguousInitialCreationRule", resourceCulture);
            }
        }
        
        public static string PeriodicTask_cInitialTaskCreationRule_pActivationTimeUnit {
            get {
                return ResourceManager.GetString("PeriodicTask_cInitialTaskCreationRule_pActivationTimeUnit", resourceCulture);
            }
        }
        
        public static string PeriodicTask_cInitialTaskCreationRule_pClass {
            get {
                return ResourceManager.GetString("PeriodicTask_cInitialTaskCreationRule_pClass", resourceCulture);
            }
        }
        
        public static string PeriodicTask_cInitialTaskCreationRule_pInitialState {
            get {
                return ResourceManager.GetString("PeriodicTask_cInitialTaskCreationRule_pInitialState", resourceCulture);
            }
        }
        
        public static string PeriodicTask_cInitialTaskCreationRule_pInterval {
            get {
                return ResourceManager.GetString("PeriodicTask_cInitialTaskCreationRule_pInterval", resourceCulture);
            }
        }
        
        public static string PeriodicTask_cInitialTaskCreationRule_pNameFormat {
            get {
                return ResourceManager.GetString("PeriodicTask_cInitialTaskCreationRule_pNameFormat", resourceCulture);
            }
        }
        
        public static string PeriodicTask_cInitialTaskCreationRule_pReferenceProperty {
            get {
                return ResourceManager.GetString("PeriodicTask_cInitialTaskCreationRule_pReferenceProperty", resourceCulture);
            }
        }
        
        public static string PeriodicTask_cInitialTaskCreationRule_pRuleName {
            get {
                return ResourceManager.GetString("PeriodicTask_cInitialTaskCreationRule_pRuleName", resourceCulture);
            }
        }
        
        public static string PeriodicTask_cInitialTaskCreationRule_pTimeToComplete {
            get {
                return ResourceManager.GetString("PeriodicTask_cInitialTaskCreationRule_pTimeToComplete", resourceCulture);
            }
        }
        
        public static string PeriodicTask_cInitialTaskCreationRule_pTimeUnit {
            get {
                return ResourceManager.GetString("PeriodicTask_cInitialTaskCreationRule_pTimeUnit", resourceCulture);
            }
        }
        
        public static string PeriodicTask_cInitialTaskCreationRule_pTriggeringFilterConditions {
            get {
                return ResourceManager.GetString("PeriodicTask_cInitialTaskCreationRule_pTriggeringFilterConditions", resourceCulture);
            }
        }
        
        public static string PeriodicTask_cInitialTaskCreationRule_pWorkflow {
            get {
                return ResourceManager.GetString("PeriodicTask_cInitialTaskCreationRule_pWorkflow", resourceCulture);
            }
        }
        
        public static string PeriodicTask_ConfigMissing {
            get {
                return ResourceManager.GetString("PeriodicTask_ConfigMissing", resourceCulture);
            }
        }
        
        public static string PeriodicTask_cTaskProcessingRule_pClasses {
            get {
                return ResourceManager.GetString("PeriodicTask_cTaskProcessingRule_pClasses", resourceCulture);
            }
        }
        
        public static string PeriodicTask_cTaskProcessingRule_pCreateNewTaskTransitions {
            get {
                return ResourceManager.GetString("PeriodicTask_cTaskProcessingRule_pCreateNewTaskTransitions", resourceCulture);
            }
        }
        
        public static string PeriodicTask_cTaskProcessingRule_pFixedPeriod {
            get {
                return ResourceManager.GetString("PeriodicTask_cTaskProcessingRule_pFixedPeriod", resourceCulture);
            }
        }
        
        public static string PeriodicTask_cTaskProcessingRule_pForcedRecalculateTransitions {
            get {
                return ResourceManager.GetString("PeriodicTask_cTaskProcessingRule_pForcedRecalculateTransitions", resourceCulture);
            }
        }
        
        public static string PeriodicTask_cTaskProcessingRule_pNewTaskInitialState {
            get {
                return ResourceManager.GetString("PeriodicTask_cTaskProcessingRule_pNewTaskInitialState", resourceCulture);
            }
        }
        
        public static string PeriodicTask_cTaskProcessingRule_pNewTaskPreservedProperties {
            get {
                return ResourceManager.GetString("PeriodicTask_cTaskProcessingRule_pNewTaskPreservedProperties", resourceCulture);
            }
        }
        
        public static string PeriodicTask_cTaskProcessingRule_pObjType {
            get {
                return ResourceManager.GetString("PeriodicTask_cTaskProcessingRule_pObjType", resourceCulture);
            }
        }
        
        public static string PeriodicTask_cTaskProcessingRule_pRecalculateStates {
            get {
                return ResourceManager.GetString("PeriodicTask_cTaskProcessingRule_pRecalculateStates", resourceCulture);
            }
        }
        
        public static string PeriodicTask_cTaskProcessingRule_pRuleName {
            get {
                return ResourceManager.GetString("PeriodicTask_cTaskProcessingRule_pRuleName", resourceCulture);
            }
        }
        
        public static string PeriodicTask_cTaskProcessingRule_pWorkflow {
            get {
                return ResourceManager.GetString("PeriodicTask_cTaskProcessingRule_pWorkflow", resourceCulture);
            }
        }
        
        public static string PeriodicTask_IncorrectlyConfiguredReferenceProperty {
            get {
                return ResourceManager.GetString("PeriodicTask_IncorrectlyConfiguredReferenceProperty", resourceCulture);
            }
        }
        
        public static string PeriodicTask_InvalidInterval {
            get {
                return ResourceManager.GetString("PeriodicTask_InvalidInterval", resourceCulture);
            }
        }
        
        public static string PeriodicTask_InvalidIntervalInConfiguration {
            get {
                return ResourceManager.GetString("PeriodicTask_InvalidIntervalInConfiguration", resourceCulture);
            }
        }
        
        public static string PeriodicTask_InvalidTimeToComplete {
            get {
                return ResourceManager.GetString("PeriodicTask_InvalidTimeToComplete", resourceCulture);
            }
        }
        
        public static string PeriodicTask_InvalidTimeToCompleteInConfiguration {
            get {
                return ResourceManager.GetString("PeriodicTask_InvalidTimeToCompleteInConfiguration", resourceCulture);
            }
        }
        
        public static string PeriodicTask_ModuleDescription {
            get {
                return ResourceManager.GetString("PeriodicTask_ModuleDescription", resourceCulture);
            }
        }
        
        public static string PeriodicTask_NoTriggeringFilterConditionsDefinedWarning {
            get {
                return ResourceManager.GetString("PeriodicTask_NoTriggeringFilterConditionsDefinedWarning", resourceCulture);
            }
        }
        
        public static string PeriodicTask_pInitialTaskCreationRules {
            get {
                return ResourceManager.GetString("PeriodicTask_pInitialTaskCreationRules", resourceCulture);
            }
        }
        
        public static string PeriodicTask_pTaskProcessingRules {
            get {
                return ResourceManager.GetString("PeriodicTask_pTaskProcessingRules", resourceCulture);
            }
        }
        
        public static string PeriodicTask_StateWithoutWorkflow {
            get {
                return ResourceManager.GetString("PeriodicTask_StateWithoutWorkflow", resourceCulture);
            }
        }
        
        public static string PeriodicTask_TaskProcessingRulesConflict {
            get {
                return ResourceManager.GetString("PeriodicTask_TaskProcessingRulesConflict", resourceCulture);
            }
        }
        
        public static string PeriodicTask_WorkflowMustBeSetIfStatesOrTransitionsSet {
            get {
                return ResourceManager.GetString("PeriodicTask_WorkflowMustBeSetIfStatesOrTransitionsSet", resourceCulture);
            }
        }
        
        public static string PlaceholderDoesNotResolve {
            get {
                return ResourceManager.GetString("PlaceholderDoesNotResolve", resourceCulture);
            }
        }
        
        public static string PlaceholderIssueObjTypeNotFound {
            get {
                return ResourceManager.GetString("PlaceholderIssueObjTypeNotFound", resourceCulture);
            }
        }
        
        public static string PleaseWait {
            get {
                return ResourceManager.GetString("PleaseWait", resourceCulture);
            }
        }
        
        public static string PluginExceptionMessage {
            get {
                return ResourceManager.GetString("PluginExceptionMessage", resourceCulture);
            }
        }
        
        public static string PrintPrevention_cAllowPrintingCondition_pDocumentMatchingConditions {
            get {
                return ResourceManager.GetString("PrintPrevention_cAllowPrintingCondition_pDocumentMatchingConditions", resourceCulture);
            }
        }
        
        public static string PrintPrevention_cAllowPrintingCondition_pRuleName {
            get {
                return ResourceManager.GetString("PrintPrevention_cAllowPrintingCondition_pRuleName", resourceCulture);
            }
        }
        
        public static string PrintPrevention_CmdLabel_Disable {
            get {
                return ResourceManager.GetString("PrintPrevention_CmdLabel_Disable", resourceCulture);
            }
        }
        
        public static string PrintPrevention_CmdLabel_Enable {
            get {
                return ResourceManager.GetString("PrintPrevention_CmdLabel_Enable", resourceCulture);
            }
        }
        
        public static string PrintPrevention_DashboardPanelTitle {
            get {
                return ResourceManager.GetString("PrintPrevention_DashboardPanelTitle", resourceCulture);
            }
        }
        
        public static string PrintPrevention_ExtMethodError_UnknownCommand {
            get {
                return ResourceManager.GetString("PrintPrevention_ExtMethodError_UnknownCommand", resourceCulture);
            }
        }
        
        public static string PrintPrevention_ExtMethodHelp {
            get {
                return ResourceManager.GetString("PrintPrevention_ExtMethodHelp", resourceCulture);
            }
        }
        
        public static string PrintPrevention_ModuleDescription {
            get {
                return ResourceManager.GetString("PrintPrevention_ModuleDescription", resourceCulture);
            }
        }
        
        public static string PrintPrevention_pPreventionExceptionRules {
            get {
                return ResourceManager.GetString("PrintPrevention_pPreventionExceptionRules", resourceCulture);
            }
        }
        
        public static string PrintPrevention_SettingDesc_Allow {
            get {
                return ResourceManager.GetString("PrintPrevention_SettingDesc_Allow", resourceCulture);
            }
        }
        
        public static string PrintPrevention_SettingLabel_Allow {
            get {
                return ResourceManager.GetString("PrintPrevention_SettingLabel_Allow", resourceCulture);
            }
        }
        
        public static string PrintPrevention_Status_Disabled {
            get {
                return ResourceManager.GetString("PrintPrevention_Status_Disabled", resourceCulture);
            }
        }
        
        public static string PrintPrevention_Status_Enabled {
            get {
                return ResourceManager.GetString("PrintPrevention_Status_Enabled", resourceCulture);
            }
        }
        
        public static string ProcessingTrainingItemFailed {
            get {
                return ResourceManager.GetString("ProcessingTrainingItemFailed", resourceCulture);
            }
        }
        
        public static string PropertyConditionError {
            get {
                return ResourceManager.GetString("PropertyConditionError", resourceCulture);
            }
        }
        
        public static string PropertyConditionFailed {
            get {
                return ResourceManager.GetString("PropertyConditionFailed", resourceCulture);
            }
        }
        
        public static string PropertyConditionLegacyPropertyMessage {
            get {
                return ResourceManager.GetString("PropertyConditionLegacyPropertyMessage", resourceCulture);
            }
        }
        
        public static string PropertyMissing {
            get {
                return ResourceManager.GetString("PropertyMissing", resourceCulture);
            }
        }
        
        public static string PropertyNotResolved {
            get {
                return ResourceManager.GetString("PropertyNotResolved", resourceCulture);
            }
        }
        
        public static string PropertySetError {
            get {
                return ResourceManager.GetString("PropertySetError", resourceCulture);
            }
        }
        
        public static string PropertyUnresolved {
            get {
                return ResourceManager.GetString("PropertyUnresolved", resourceCulture);
            }
        }
        
        public static string PublicLinkSharing_CannotManageError {
            get {
                return ResourceManager.GetString("PublicLinkSharing_CannotManageError", resourceCulture);
            }
        }
        
        public static string PublicLinkSharing_CannotManageMessage {
            get {
                return ResourceManager.GetString("PublicLinkSharing_CannotManageMessage", resourceCulture);
            }
        }
        
        public static string PublicLinkSharing_CmdLabel_Enable {
            get {
                return ResourceManager.GetString("PublicLinkSharing_CmdLabel_Enable", resourceCulture);
            }
        }
        
        public static string PublicLinkSharing_CmdLable_Disable {
            get {
                return ResourceManager.GetString("PublicLinkSharing_CmdLable_Disable", resourceCulture);
            }
        }
        
        public static string PublicLinkSharing_DashboardPanelTitle {
            get {
                return ResourceManager.GetString("PublicLinkSharing_DashboardPanelTitle", resourceCulture);
            }
        }
        
        public static string PublicLinkSharing_ExtMethodError_UnknownCommand {
            get {
                return ResourceManager.GetString("PublicLinkSharing_ExtMethodError_UnknownCommand", resourceCulture);
            }
        }
        
        public static string PublicLinkSharing_ExtMethodHelp {
            get {
                return ResourceManager.GetString("PublicLinkSharing_ExtMethodHelp", resourceCulture);
            }
        }
        
        public static string PublicLinkSharing_SettingDesc_Allow {
            get {
                return ResourceManager.GetString("PublicLinkSharing_SettingDesc_Allow", resourceCulture);
            }
        }
        
        public static string PublicLinkSharing_SettingDesc_AllowLatest {
            get {
                return ResourceManager.GetString("PublicLinkSharing_SettingDesc_AllowLatest", resourceCulture);
            }
        }
        
        public static string PublicLinkSharing_SettingLabel_Allow {
            get {
                return ResourceManager.GetString("PublicLinkSharing_SettingLabel_Allow", resourceCulture);
            }
        }
    }
}
