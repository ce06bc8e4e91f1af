namespace CyviRel.ComplianceKit.Resources {
    public partial class TextResources {

        public static string LogExporter_cSTraceableConfiguration_pEnableTrace_Label {
            get {
                return ResourceManager.GetString("LogExporter_cSTraceableConfiguration_pEnableTrace_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cSTraceableConfiguration_pMaxTraceRows_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cSTraceableConfiguration_pMaxTraceRows_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cSTraceableConfiguration_pMaxTraceRows_Label {
            get {
                return ResourceManager.GetString("LogExporter_cSTraceableConfiguration_pMaxTraceRows_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cWebhookExportPluginConfiguration_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cWebhookExportPluginConfiguration_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cWebhookExportPluginConfiguration_Label {
            get {
                return ResourceManager.GetString("LogExporter_cWebhookExportPluginConfiguration_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cWebhookExportPluginConfiguration_pEndpoint_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cWebhookExportPluginConfiguration_pEndpoint_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cWebhookExportPluginConfiguration_pEndpoint_Label {
            get {
                return ResourceManager.GetString("LogExporter_cWebhookExportPluginConfiguration_pEndpoint_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_ErrorCustomNotificationFailed {
            get {
                return ResourceManager.GetString("LogExporter_ErrorCustomNotificationFailed", resourceCulture);
            }
        }
        
        public static string LogExporter_ErrorServiceNotAvailable {
            get {
                return ResourceManager.GetString("LogExporter_ErrorServiceNotAvailable", resourceCulture);
            }
        }
        
        public static string LogExporter_PluginForTestingOnly {
            get {
                return ResourceManager.GetString("LogExporter_PluginForTestingOnly", resourceCulture);
            }
        }
        
        public static string LogExporter_RequireWhenAzureBlobExport_Description {
            get {
                return ResourceManager.GetString("LogExporter_RequireWhenAzureBlobExport_Description", resourceCulture);
            }
        }
        
        public static string LogExporter_RequireWhenAzureFileExport_Description {
            get {
                return ResourceManager.GetString("LogExporter_RequireWhenAzureFileExport_Description", resourceCulture);
            }
        }
        
        public static string LogExporter_RequireWhenSharedAccessPolicyIsInUse_Description {
            get {
                return ResourceManager.GetString("LogExporter_RequireWhenSharedAccessPolicyIsInUse_Description", resourceCulture);
            }
        }
        
        public static string LogExporter_RequireWhenWebhookExport_Description {
            get {
                return ResourceManager.GetString("LogExporter_RequireWhenWebhookExport_Description", resourceCulture);
            }
        }
        
        public static string LogExporter_Validation_DupeProvidersDefined {
            get {
                return ResourceManager.GetString("LogExporter_Validation_DupeProvidersDefined", resourceCulture);
            }
        }
        
        public static string LogExporter_Validation_MultipleAccessPlugins {
            get {
                return ResourceManager.GetString("LogExporter_Validation_MultipleAccessPlugins", resourceCulture);
            }
        }
        
        public static string LogExporter_Validation_NoAccessPlugins {
            get {
                return ResourceManager.GetString("LogExporter_Validation_NoAccessPlugins", resourceCulture);
            }
        }
        
        public static string LogExporter_Validation_NoProvidersDefined {
            get {
                return ResourceManager.GetString("LogExporter_Validation_NoProvidersDefined", resourceCulture);
            }
        }
        
        public static string LogExporterFileAccessParseFailure {
            get {
                return ResourceManager.GetString("LogExporterFileAccessParseFailure", resourceCulture);
            }
        }
        
        public static string LogExportError {
            get {
                return ResourceManager.GetString("LogExportError", resourceCulture);
            }
        }
        
        public static string LogExportModuleDescription {
            get {
                return ResourceManager.GetString("LogExportModuleDescription", resourceCulture);
            }
        }
        
        public static string LoggingDashboard_Status_Disabled {
            get {
                return ResourceManager.GetString("LoggingDashboard_Status_Disabled", resourceCulture);
            }
        }
        
        public static string LoggingDashboard_Status_Enabled {
            get {
                return ResourceManager.GetString("LoggingDashboard_Status_Enabled", resourceCulture);
            }
        }
        
        public static string LoggingDashboard_Status_Header {
            get {
                return ResourceManager.GetString("LoggingDashboard_Status_Header", resourceCulture);
            }
        }
        
        public static string LoggingDashboard_Target_Label {
            get {
                return ResourceManager.GetString("LoggingDashboard_Target_Label", resourceCulture);
            }
        }
        
        public static string LoggingNode_Description {
            get {
                return ResourceManager.GetString("LoggingNode_Description", resourceCulture);
            }
        }
        
        public static string LoggingNode_DownloadLogsCommand_Label {
            get {
                return ResourceManager.GetString("LoggingNode_DownloadLogsCommand_Label", resourceCulture);
            }
        }
        
        public static string LoggingNode_Label {
            get {
                return ResourceManager.GetString("LoggingNode_Label", resourceCulture);
            }
        }
        
        public static string LoggingNode_Status_Disabled {
            get {
                return ResourceManager.GetString("LoggingNode_Status_Disabled", resourceCulture);
            }
        }
        
        public static string LoggingNode_Status_Enabled {
            get {
                return ResourceManager.GetString("LoggingNode_Status_Enabled", resourceCulture);
            }
        }
        
        public static string LogPathRequired {
            get {
                return ResourceManager.GetString("LogPathRequired", resourceCulture);
            }
        }
        
        public static string MakeCopy {
            get {
                return ResourceManager.GetString("MakeCopy", resourceCulture);
            }
        }
        
        public static string ManagedProperties_cManagedPropertyBinding_pClass {
            get {
                return ResourceManager.GetString("ManagedProperties_cManagedPropertyBinding_pClass", resourceCulture);
            }
        }
        
        public static string ManagedProperties_cManagedPropertyBinding_pFilterConditions {
            get {
                return ResourceManager.GetString("ManagedProperties_cManagedPropertyBinding_pFilterConditions", resourceCulture);
            }
        }
        
        public static string ManagedProperties_cManagedPropertyBinding_pHostFilterConditions {
            get {
                return ResourceManager.GetString("ManagedProperties_cManagedPropertyBinding_pHostFilterConditions", resourceCulture);
            }
        }
        
        public static string ManagedProperties_cManagedPropertyBinding_pMatchingProperties {
            get {
                return ResourceManager.GetString("ManagedProperties_cManagedPropertyBinding_pMatchingProperties", resourceCulture);
            }
        }
        
        public static string ManagedProperties_cManagedPropertyBinding_pObjType {
            get {
                return ResourceManager.GetString("ManagedProperties_cManagedPropertyBinding_pObjType", resourceCulture);
            }
        }
        
        public static string ManagedProperties_cManagedPropertyBinding_pPropertyDef {
            get {
                return ResourceManager.GetString("ManagedProperties_cManagedPropertyBinding_pPropertyDef", resourceCulture);
            }
        }
        
        public static string ManagedProperties_cManagedPropertyBinding_pReferenceProperty {
            get {
                return ResourceManager.GetString("ManagedProperties_cManagedPropertyBinding_pReferenceProperty", resourceCulture);
            }
        }
        
        public static string ManagedProperties_cMatchingProperty_pMultiSelectMode {
            get {
                return ResourceManager.GetString("ManagedProperties_cMatchingProperty_pMultiSelectMode", resourceCulture);
            }
        }
        
        public static string ManagedProperties_cMatchingProperty_pPropertyDef {
            get {
                return ResourceManager.GetString("ManagedProperties_cMatchingProperty_pPropertyDef", resourceCulture);
            }
        }
        
        public static string ManagedProperties_Error_InvalidManagedProperty {
            get {
                return ResourceManager.GetString("ManagedProperties_Error_InvalidManagedProperty", resourceCulture);
            }
        }
        
        public static string ManagedProperties_Error_PossiblePermissionChangeInCheckout {
            get {
                return ResourceManager.GetString("ManagedProperties_Error_PossiblePermissionChangeInCheckout", resourceCulture);
            }
        }
        
        public static string ManagedProperties_IgnoreErrors {
            get {
                return ResourceManager.GetString("ManagedProperties_IgnoreErrors", resourceCulture);
            }
        }
        
        public static string ManagedPropertiesExportedFilterDeprecatedMessage {
            get {
                return ResourceManager.GetString("ManagedPropertiesExportedFilterDeprecatedMessage", resourceCulture);
            }
        }
        
        public static string ManagedPropertiesModuleDescription {
            get {
                return ResourceManager.GetString("ManagedPropertiesModuleDescription", resourceCulture);
            }
        }
        
        public static string ManagedProperty2_2To2_3UpgradeActionSummary {
            get {
                return ResourceManager.GetString("ManagedProperty2_2To2_3UpgradeActionSummary", resourceCulture);
            }
        }
        
        public static string ManagedPropertyFilterConditionsUpgradeDetails {
            get {
                return ResourceManager.GetString("ManagedPropertyFilterConditionsUpgradeDetails", resourceCulture);
            }
        }
        
        public static string ManagedPropertyHostFilterConditionsUpgradeDetails {
            get {
                return ResourceManager.GetString("ManagedPropertyHostFilterConditionsUpgradeDetails", resourceCulture);
            }
        }
        
        public static string ManagedPropertyUpgradeTemplateStringToTypedValueSetter {
            get {
                return ResourceManager.GetString("ManagedPropertyUpgradeTemplateStringToTypedValueSetter", resourceCulture);
            }
        }
        
        public static string ManagedPropertyUpgradeToTypedValueSetterUpgradeActionSummary {
            get {
                return ResourceManager.GetString("ManagedPropertyUpgradeToTypedValueSetterUpgradeActionSummary", resourceCulture);
            }
        }
        
        public static string ManualGenerationNotImplemented {
            get {
                return ResourceManager.GetString("ManualGenerationNotImplemented", resourceCulture);
            }
        }
        
        public static string MaxConcurrentBatches_HelpText {
            get {
                return ResourceManager.GetString("MaxConcurrentBatches_HelpText", resourceCulture);
            }
        }
        
        public static string MaxConcurrentBatches_Label {
            get {
                return ResourceManager.GetString("MaxConcurrentBatches_Label", resourceCulture);
            }
        }
        
        public static string MaxConcurrentJobs_HelpText {
            get {
                return ResourceManager.GetString("MaxConcurrentJobs_HelpText", resourceCulture);
            }
        }
        
        public static string MaxConcurrentJobs_Label {
            get {
                return ResourceManager.GetString("MaxConcurrentJobs_Label", resourceCulture);
            }
        }
        
        public static string MaxPollingIntervalInSeconds_HelpText {
            get {
                return ResourceManager.GetString("MaxPollingIntervalInSeconds_HelpText", resourceCulture);
            }
        }
        
        public static string MaxPollingIntervalInSeconds_Label {
            get {
                return ResourceManager.GetString("MaxPollingIntervalInSeconds_Label", resourceCulture);
            }
        }
        
        public static string MenuItemObject {
            get {
                return ResourceManager.GetString("MenuItemObject", resourceCulture);
            }
        }
        
        public static string MenuItemObjectType {
            get {
                return ResourceManager.GetString("MenuItemObjectType", resourceCulture);
            }
        }
        
        public static string MFDConversionNotAllowed {
            get {
                return ResourceManager.GetString("MFDConversionNotAllowed", resourceCulture);
            }
        }
        
        public static string MFDeprecatedFileVersionPropertyChecking {
            get {
                return ResourceManager.GetString("MFDeprecatedFileVersionPropertyChecking", resourceCulture);
            }
        }
        
        public static string MissingConfigurationValue {
            get {
                return ResourceManager.GetString("MissingConfigurationValue", resourceCulture);
            }
        }
        
        public static string MissingObjType {
            get {
                return ResourceManager.GetString("MissingObjType", resourceCulture);
            }
        }
        
        public static string MissingPropertyFormat {
            get {
                return ResourceManager.GetString("MissingPropertyFormat", resourceCulture);
            }
        }
        
        public static string MissingTitle {
            get {
                return ResourceManager.GetString("MissingTitle", resourceCulture);
            }
        }
        
        public static string ModuleIdentifierNotFound {
            get {
                return ResourceManager.GetString("ModuleIdentifierNotFound", resourceCulture);
            }
        }
        
        public static string ModulesInErrorDenyOperations {
            get {
                return ResourceManager.GetString("ModulesInErrorDenyOperations", resourceCulture);
            }
        }
        
        public static string ModuleStatus_Disabled {
            get {
                return ResourceManager.GetString("ModuleStatus_Disabled", resourceCulture);
            }
        }
        
        public static string ModuleStatus_Enabled {
            get {
                return ResourceManager.GetString("ModuleStatus_Enabled", resourceCulture);
            }
        }
        
        public static string ModuleStatus_Error {
            get {
                return ResourceManager.GetString("ModuleStatus_Error", resourceCulture);
            }
        }
        
        public static string ModuleStatus_NotRunning {
            get {
                return ResourceManager.GetString("ModuleStatus_NotRunning", resourceCulture);
            }
        }
        
        public static string ModuleStatus_SetToStart {
            get {
                return ResourceManager.GetString("ModuleStatus_SetToStart", resourceCulture);
            }
        }
        
        public static string ModuleStatus_SetToStop {
            get {
                return ResourceManager.GetString("ModuleStatus_SetToStop", resourceCulture);
            }
        }
        
        public static string MountingFailed {
            get {
                return ResourceManager.GetString("MountingFailed", resourceCulture);
            }
        }
        
        public static string MountingFailedExitCode {
            get {
                return ResourceManager.GetString("MountingFailedExitCode", resourceCulture);
            }
        }
        
        public static string MSM_MaxPollingIntervalInSeconds_HelpText {
            get {
                return ResourceManager.GetString("MSM_MaxPollingIntervalInSeconds_HelpText", resourceCulture);
            }
        }
        
        public static string MSM_MaxPollingIntervalInSeconds_Label {
            get {
                return ResourceManager.GetString("MSM_MaxPollingIntervalInSeconds_Label", resourceCulture);
            }
        }
        
        public static string MultipleFilesIntoSFD {
            get {
                return ResourceManager.GetString("MultipleFilesIntoSFD", resourceCulture);
            }
        }
        
        public static string MultipleObjectsToSingleSelect {
            get {
                return ResourceManager.GetString("MultipleObjectsToSingleSelect", resourceCulture);
            }
        }
        
        public static string MultipleSelectObjects {
            get {
                return ResourceManager.GetString("MultipleSelectObjects", resourceCulture);
            }
        }
        
        public static string MultipleShowObjects {
            get {
                return ResourceManager.GetString("MultipleShowObjects", resourceCulture);
            }
        }
        
        public static string MultipleXsltFilesFound {
            get {
                return ResourceManager.GetString("MultipleXsltFilesFound", resourceCulture);
            }
        }
        
        public static string NewControlledDocumentChangeRequestNotApproved {
            get {
                return ResourceManager.GetString("NewControlledDocumentChangeRequestNotApproved", resourceCulture);
            }
        }
        
        public static string NewControlledDocumentCRRequired {
            get {
                return ResourceManager.GetString("NewControlledDocumentCRRequired", resourceCulture);
            }
        }
        
        public static string NewerVersionExistsInServer {
            get {
                return ResourceManager.GetString("NewerVersionExistsInServer", resourceCulture);
            }
        }
        
        public static string NoAccess {
            get {
                return ResourceManager.GetString("NoAccess", resourceCulture);
            }
        }
        
        public static string NoCertificateFileFound {
            get {
                return ResourceManager.GetString("NoCertificateFileFound", resourceCulture);
            }
        }
        
        public static string NoChangesInMetadataUpgrade {
            get {
                return ResourceManager.GetString("NoChangesInMetadataUpgrade", resourceCulture);
            }
        }
        
        public static string NoContent {
            get {
                return ResourceManager.GetString("NoContent", resourceCulture);
            }
        }
        
        public static string NoEvents {
            get {
                return ResourceManager.GetString("NoEvents", resourceCulture);
            }
        }
        
        public static string NoEventsAfterID {
            get {
                return ResourceManager.GetString("NoEventsAfterID", resourceCulture);
            }
        }
        
        public static string NoManagedPropertiesConfigured {
            get {
                return ResourceManager.GetString("NoManagedPropertiesConfigured", resourceCulture);
            }
        }
        
        public static string NoMatchingCopyRule {
            get {
                return ResourceManager.GetString("NoMatchingCopyRule", resourceCulture);
            }
        }
        
        public static string NoMatchingRule {
            get {
                return ResourceManager.GetString("NoMatchingRule", resourceCulture);
            }
        }
        
        public static string NoMoreBranchOptionsFormat {
            get {
                return ResourceManager.GetString("NoMoreBranchOptionsFormat", resourceCulture);
            }
        }
        
        public static string NonIncludedRuleReference {
            get {
                return ResourceManager.GetString("NonIncludedRuleReference", resourceCulture);
            }
        }
        
        public static string NoRenditions {
            get {
                return ResourceManager.GetString("NoRenditions", resourceCulture);
            }
        }
        
        public static string NoRules {
            get {
                return ResourceManager.GetString("NoRules", resourceCulture);
            }
        }
        
        public static string NoState {
            get {
                return ResourceManager.GetString("NoState", resourceCulture);
            }
        }
        
        public static string NoSupportMultipleInteractive {
            get {
                return ResourceManager.GetString("NoSupportMultipleInteractive", resourceCulture);
            }
        }
        
        public static string NotAllowed {
            get {
                return ResourceManager.GetString("NotAllowed", resourceCulture);
            }
        }
        
        public static string NotAllowedToUser {
            get {
                return ResourceManager.GetString("NotAllowedToUser", resourceCulture);
            }
        }
        
        public static string NotApprovedFound {
            get {
                return ResourceManager.GetString("NotApprovedFound", resourceCulture);
            }
        }
        
        public static string NotCancelledFound {
            get {
                return ResourceManager.GetString("NotCancelledFound", resourceCulture);
            }
        }
        
        public static string NotCompletedFound {
            get {
                return ResourceManager.GetString("NotCompletedFound", resourceCulture);
            }
        }
        
        public static string NotValidAliasForMergeReport {
            get {
                return ResourceManager.GetString("NotValidAliasForMergeReport", resourceCulture);
            }
        }
        
        public static string NotValidForMergeReport {
            get {
                return ResourceManager.GetString("NotValidForMergeReport", resourceCulture);
            }
        }
        
        public static string NoWorkingCopiesCanBeCreated {
            get {
                return ResourceManager.GetString("NoWorkingCopiesCanBeCreated", resourceCulture);
            }
        }
        
        public static string NoXsltFilesFound {
            get {
                return ResourceManager.GetString("NoXsltFilesFound", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCommand_pComplianceIcon {
            get {
                return ResourceManager.GetString("ObjectCreator_cCommand_pComplianceIcon", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCommand_pDefaultIcon {
            get {
                return ResourceManager.GetString("ObjectCreator_cCommand_pDefaultIcon", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCommand_pGroupKey {
            get {
                return ResourceManager.GetString("ObjectCreator_cCommand_pGroupKey", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCommand_pIconFilePath {
            get {
                return ResourceManager.GetString("ObjectCreator_cCommand_pIconFilePath", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCommand_pIconType {
            get {
                return ResourceManager.GetString("ObjectCreator_cCommand_pIconType", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCommand_pOrderPriority {
            get {
                return ResourceManager.GetString("ObjectCreator_cCommand_pOrderPriority", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCommand_pTitle {
            get {
                return ResourceManager.GetString("ObjectCreator_cCommand_pTitle", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateObject_pAcl {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateObject_pAcl", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateObject_pAddProperties {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateObject_pAddProperties", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateObject_pClass {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateObject_pClass", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateObject_pClearProperties {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateObject_pClearProperties", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateObject_pCopyProperties {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateObject_pCopyProperties", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateObject_pDefaultPropertyActionIsCopy {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateObject_pDefaultPropertyActionIsCopy", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateObject_pDropProperties {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateObject_pDropProperties", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateObject_pEnableTemplateSelection {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateObject_pEnableTemplateSelection", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateObject_pObjType {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateObject_pObjType", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateObject_pPostSetProperties {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateObject_pPostSetProperties", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateObject_pSetProperties {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateObject_pSetProperties", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateObject_pSingleFile {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateObject_pSingleFile", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateObject_pState {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateObject_pState", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateObject_pWorkflow {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateObject_pWorkflow", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateObject_pWorkflowSetting {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateObject_pWorkflowSetting", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateRule_pAfterCreateSelectObject {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateRule_pAfterCreateSelectObject", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateRule_pAfterCreateShowObject {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateRule_pAfterCreateShowObject", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateRule_pAfterInteractiveCancelMessage {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateRule_pAfterInteractiveCancelMessage", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateRule_pAfterInteractiveOKMessage {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateRule_pAfterInteractiveOKMessage", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateRule_pCommand {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateRule_pCommand", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateRule_pCreate {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateRule_pCreate", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateRule_pCreatePriority {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateRule_pCreatePriority", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateRule_pFileCopy {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateRule_pFileCopy", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateRule_pHiddenValueBehavior {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateRule_pHiddenValueBehavior", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateRule_pInteractive {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateRule_pInteractive", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateRule_pKey {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateRule_pKey", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateRule_pOpenFile {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateRule_pOpenFile", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateRule_pRelatedObjectRules {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateRule_pRelatedObjectRules", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateRule_pRuleSortDescent {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateRule_pRuleSortDescent", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateRule_pRuleSortEmptyFirst {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateRule_pRuleSortEmptyFirst", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateRule_pRuleSortProperty {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateRule_pRuleSortProperty", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateRule_pRuleType {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateRule_pRuleType", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cCreateRule_pSource {
            get {
                return ResourceManager.GetString("ObjectCreator_cCreateRule_pSource", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cFileCopyRule {
            get {
                return ResourceManager.GetString("ObjectCreator_cFileCopyRule", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cFileCopyRule_pCopyContent {
            get {
                return ResourceManager.GetString("ObjectCreator_cFileCopyRule_pCopyContent", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cFileCopyRule_pDropFile {
            get {
                return ResourceManager.GetString("ObjectCreator_cFileCopyRule_pDropFile", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cFileCopyRule_pExtensions {
            get {
                return ResourceManager.GetString("ObjectCreator_cFileCopyRule_pExtensions", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cFileCopyRule_pFileSource {
            get {
                return ResourceManager.GetString("ObjectCreator_cFileCopyRule_pFileSource", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cFileCopyRule_pMode {
            get {
                return ResourceManager.GetString("ObjectCreator_cFileCopyRule_pMode", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cObjectFilter {
            get {
                return ResourceManager.GetString("ObjectCreator_cObjectFilter", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cObjectFilter_pAccessObjectType {
            get {
                return ResourceManager.GetString("ObjectCreator_cObjectFilter_pAccessObjectType", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cObjectFilter_pAllowEmptyValue {
            get {
                return ResourceManager.GetString("ObjectCreator_cObjectFilter_pAllowEmptyValue", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cObjectFilter_pAllowMultiSelection {
            get {
                return ResourceManager.GetString("ObjectCreator_cObjectFilter_pAllowMultiSelection", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cObjectFilter_pAllowToAccessObjectProperties {
            get {
                return ResourceManager.GetString("ObjectCreator_cObjectFilter_pAllowToAccessObjectProperties", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cObjectFilter_pAllowToGroups {
            get {
                return ResourceManager.GetString("ObjectCreator_cObjectFilter_pAllowToGroups", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cObjectFilter_pClasses {
            get {
                return ResourceManager.GetString("ObjectCreator_cObjectFilter_pClasses", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cObjectFilter_pFilterConditions {
            get {
                return ResourceManager.GetString("ObjectCreator_cObjectFilter_pFilterConditions", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cObjectFilter_pMatchingProperty {
            get {
                return ResourceManager.GetString("ObjectCreator_cObjectFilter_pMatchingProperty", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cObjectFilter_pMultiSelectMatchingProperties {
            get {
                return ResourceManager.GetString("ObjectCreator_cObjectFilter_pMultiSelectMatchingProperties", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cObjectFilter_pObjTypes {
            get {
                return ResourceManager.GetString("ObjectCreator_cObjectFilter_pObjTypes", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cObjectFilter_pSourceToAccessObjectProperty {
            get {
                return ResourceManager.GetString("ObjectCreator_cObjectFilter_pSourceToAccessObjectProperty", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cObjectFilter_pStates {
            get {
                return ResourceManager.GetString("ObjectCreator_cObjectFilter_pStates", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cObjectFilter_pWorkflows {
            get {
                return ResourceManager.GetString("ObjectCreator_cObjectFilter_pWorkflows", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cPanelGroup_pKey {
            get {
                return ResourceManager.GetString("ObjectCreator_cPanelGroup_pKey", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cPanelGroup_pMenuLocation {
            get {
                return ResourceManager.GetString("ObjectCreator_cPanelGroup_pMenuLocation", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cPanelGroup_pOrderPriority {
            get {
                return ResourceManager.GetString("ObjectCreator_cPanelGroup_pOrderPriority", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cPanelGroup_pTaskPaneGroup {
            get {
                return ResourceManager.GetString("ObjectCreator_cPanelGroup_pTaskPaneGroup", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cPanelGroup_pTitle {
            get {
                return ResourceManager.GetString("ObjectCreator_cPanelGroup_pTitle", resourceCulture);
            }
        }
        
        public static string ObjectCreator_cPropertySet_pProperty {
            get {
                return ResourceManager.GetString("ObjectCreator_cPropertySet_pProperty", resourceCulture);
            }
        }
    }
}
