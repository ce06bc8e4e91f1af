namespace CyviRel.ComplianceKit.Resources {
    public partial class TextResources {
        
        public static string ChangeRequest_cValueListMapping_pLevels {
            get {
                return ResourceManager.GetString("ChangeRequest_cValueListMapping_pLevels", resourceCulture);
            }
        }
        
        public static string ChangeRequest_cValueListMapping_pValueListProperty {
            get {
                return ResourceManager.GetString("ChangeRequest_cValueListMapping_pValueListProperty", resourceCulture);
            }
        }
        
        public static string ChangeRequest_cVersionControlClassControlled_pClass {
            get {
                return ResourceManager.GetString("ChangeRequest_cVersionControlClassControlled_pClass", resourceCulture);
            }
        }
        
        public static string ChangeRequest_cVersionControlClassControlled_pPreventNewDocumentCreationWithoutCR {
            get {
                return ResourceManager.GetString("ChangeRequest_cVersionControlClassControlled_pPreventNewDocumentCreationWithoutCR" +
                        "", resourceCulture);
            }
        }
        
        public static string ChangeRequest_cVersionWorkingCopyClassConfiguration_pAutoComplete {
            get {
                return ResourceManager.GetString("ChangeRequest_cVersionWorkingCopyClassConfiguration_pAutoComplete", resourceCulture);
            }
        }
        
        public static string ChangeRequest_cVersionWorkingCopyClassConfiguration_pClass {
            get {
                return ResourceManager.GetString("ChangeRequest_cVersionWorkingCopyClassConfiguration_pClass", resourceCulture);
            }
        }
        
        public static string ChangeRequest_pAutoApproveChildCRs {
            get {
                return ResourceManager.GetString("ChangeRequest_pAutoApproveChildCRs", resourceCulture);
            }
        }
        
        public static string ChangeRequest_pAutoCompleteChildCRs {
            get {
                return ResourceManager.GetString("ChangeRequest_pAutoCompleteChildCRs", resourceCulture);
            }
        }
        
        public static string ChangeRequest_pAutoCompleteDelayIndex {
            get {
                return ResourceManager.GetString("ChangeRequest_pAutoCompleteDelayIndex", resourceCulture);
            }
        }
        
        public static string ChangeRequestHelpTextClass {
            get {
                return ResourceManager.GetString("ChangeRequestHelpTextClass", resourceCulture);
            }
        }
        
        public static string ChangeRequestHelpTextPreventNewVersionCreation {
            get {
                return ResourceManager.GetString("ChangeRequestHelpTextPreventNewVersionCreation", resourceCulture);
            }
        }
        
        public static string ChangeRequestModuleDescription {
            get {
                return ResourceManager.GetString("ChangeRequestModuleDescription", resourceCulture);
            }
        }
        
        public static string ChildChangeRequestDeletedOrDestroyed {
            get {
                return ResourceManager.GetString("ChildChangeRequestDeletedOrDestroyed", resourceCulture);
            }
        }
        
        public static string CircularCopy {
            get {
                return ResourceManager.GetString("CircularCopy", resourceCulture);
            }
        }
        
        public static string ClientDataProtection_CmdLabel_Disable {
            get {
                return ResourceManager.GetString("ClientDataProtection_CmdLabel_Disable", resourceCulture);
            }
        }
        
        public static string ClientDataProtection_CmdLabel_Enable {
            get {
                return ResourceManager.GetString("ClientDataProtection_CmdLabel_Enable", resourceCulture);
            }
        }
        
        public static string ClientDataProtection_DashboardPanelTitle {
            get {
                return ResourceManager.GetString("ClientDataProtection_DashboardPanelTitle", resourceCulture);
            }
        }
        
        public static string ClientDataProtection_ExtMethodError_UnknownCommand {
            get {
                return ResourceManager.GetString("ClientDataProtection_ExtMethodError_UnknownCommand", resourceCulture);
            }
        }
        
        public static string ClientDataProtection_ExtMethodHelp {
            get {
                return ResourceManager.GetString("ClientDataProtection_ExtMethodHelp", resourceCulture);
            }
        }
        
        public static string ClientDataProtection_SettingDesc_Allow {
            get {
                return ResourceManager.GetString("ClientDataProtection_SettingDesc_Allow", resourceCulture);
            }
        }
        
        public static string ClientDataProtection_SettingLabel_Allow {
            get {
                return ResourceManager.GetString("ClientDataProtection_SettingLabel_Allow", resourceCulture);
            }
        }
        
        public static string ClientDataProtection_Status_Disabled {
            get {
                return ResourceManager.GetString("ClientDataProtection_Status_Disabled", resourceCulture);
            }
        }
        
        public static string ClientDataProtection_Status_Enabled {
            get {
                return ResourceManager.GetString("ClientDataProtection_Status_Enabled", resourceCulture);
            }
        }
        
        public static string cLocalFileExportRequired_Description {
            get {
                return ResourceManager.GetString("cLocalFileExportRequired_Description", resourceCulture);
            }
        }
        
        public static string cLogExporterConfiguration_pCloudVault_HelpText {
            get {
                return ResourceManager.GetString("cLogExporterConfiguration_pCloudVault_HelpText", resourceCulture);
            }
        }
        
        public static string cLogExporterConfiguration_pCloudVault_Label {
            get {
                return ResourceManager.GetString("cLogExporterConfiguration_pCloudVault_Label", resourceCulture);
            }
        }
        
        public static string cLogExporterConfiguration_pExportProviders_HelpText {
            get {
                return ResourceManager.GetString("cLogExporterConfiguration_pExportProviders_HelpText", resourceCulture);
            }
        }
        
        public static string cLogExporterConfiguration_pExportProviders_Label {
            get {
                return ResourceManager.GetString("cLogExporterConfiguration_pExportProviders_Label", resourceCulture);
            }
        }
        
        public static string cLogExporterConfiguration_pLocalFileExport_HelpText {
            get {
                return ResourceManager.GetString("cLogExporterConfiguration_pLocalFileExport_HelpText", resourceCulture);
            }
        }
        
        public static string cLogExporterConfiguration_pLocalFileExport_Label {
            get {
                return ResourceManager.GetString("cLogExporterConfiguration_pLocalFileExport_Label", resourceCulture);
            }
        }
        
        public static string cLogExporterConfiguration_pLogSkippedIds_HelpText {
            get {
                return ResourceManager.GetString("cLogExporterConfiguration_pLogSkippedIds_HelpText", resourceCulture);
            }
        }
        
        public static string cLogExporterConfiguration_pLogSkippedIds_Label {
            get {
                return ResourceManager.GetString("cLogExporterConfiguration_pLogSkippedIds_Label", resourceCulture);
            }
        }
        
        public static string cLogExporterConfiguration_pMaxReturnCount_HelpText {
            get {
                return ResourceManager.GetString("cLogExporterConfiguration_pMaxReturnCount_HelpText", resourceCulture);
            }
        }
        
        public static string cLogExporterConfiguration_pMaxReturnCount_Label {
            get {
                return ResourceManager.GetString("cLogExporterConfiguration_pMaxReturnCount_Label", resourceCulture);
            }
        }
        
        public static string cLogExporterConfiguration_pUncFileExport_HelpText {
            get {
                return ResourceManager.GetString("cLogExporterConfiguration_pUncFileExport_HelpText", resourceCulture);
            }
        }
        
        public static string cLogExporterConfiguration_pUncFileExport_Label {
            get {
                return ResourceManager.GetString("cLogExporterConfiguration_pUncFileExport_Label", resourceCulture);
            }
        }
        
        public static string CommandMissing {
            get {
                return ResourceManager.GetString("CommandMissing", resourceCulture);
            }
        }
        
        public static string CommentAdjustedVersionValueFormat {
            get {
                return ResourceManager.GetString("CommentAdjustedVersionValueFormat", resourceCulture);
            }
        }
        
        public static string CommentBranchDiscarded {
            get {
                return ResourceManager.GetString("CommentBranchDiscarded", resourceCulture);
            }
        }
        
        public static string CommentBranchVersionCancelled {
            get {
                return ResourceManager.GetString("CommentBranchVersionCancelled", resourceCulture);
            }
        }
        
        public static string CommentBranchVersionResumed {
            get {
                return ResourceManager.GetString("CommentBranchVersionResumed", resourceCulture);
            }
        }
        
        public static string CommentBranchVersionRetired {
            get {
                return ResourceManager.GetString("CommentBranchVersionRetired", resourceCulture);
            }
        }
        
        public static string CommentNewBranchFormat {
            get {
                return ResourceManager.GetString("CommentNewBranchFormat", resourceCulture);
            }
        }
        
        public static string CommentNewVersion {
            get {
                return ResourceManager.GetString("CommentNewVersion", resourceCulture);
            }
        }
        
        public static string CommentSynchronizedFormat {
            get {
                return ResourceManager.GetString("CommentSynchronizedFormat", resourceCulture);
            }
        }
        
        public static string ComplianceKit_ApplyConfigurations {
            get {
                return ResourceManager.GetString("ComplianceKit_ApplyConfigurations", resourceCulture);
            }
        }
        
        public static string ComplianceKit_ApplyConfigurationsConfirmationMessage {
            get {
                return ResourceManager.GetString("ComplianceKit_ApplyConfigurationsConfirmationMessage", resourceCulture);
            }
        }
        
        public static string ComplianceKit_ConfigureButtonText {
            get {
                return ResourceManager.GetString("ComplianceKit_ConfigureButtonText", resourceCulture);
            }
        }
        
        public static string ComplianceKit_ImportError {
            get {
                return ResourceManager.GetString("ComplianceKit_ImportError", resourceCulture);
            }
        }
        
        public static string ComplianceKit_ImportFullStructure {
            get {
                return ResourceManager.GetString("ComplianceKit_ImportFullStructure", resourceCulture);
            }
        }
        
        public static string ComplianceKit_ImportFullStructureButton {
            get {
                return ResourceManager.GetString("ComplianceKit_ImportFullStructureButton", resourceCulture);
            }
        }
        
        public static string ComplianceKit_ImportFullStructureComplete {
            get {
                return ResourceManager.GetString("ComplianceKit_ImportFullStructureComplete", resourceCulture);
            }
        }
        
        public static string ComplianceKit_ImportFullStructureDescription {
            get {
                return ResourceManager.GetString("ComplianceKit_ImportFullStructureDescription", resourceCulture);
            }
        }
        
        public static string ComplianceKit_ImportFullStructurePrompt {
            get {
                return ResourceManager.GetString("ComplianceKit_ImportFullStructurePrompt", resourceCulture);
            }
        }
        
        public static string ComplianceKit_ImportSampleConfigsButton {
            get {
                return ResourceManager.GetString("ComplianceKit_ImportSampleConfigsButton", resourceCulture);
            }
        }
        
        public static string ComplianceKit_ImportSampleConfigsCommand {
            get {
                return ResourceManager.GetString("ComplianceKit_ImportSampleConfigsCommand", resourceCulture);
            }
        }
        
        public static string ComplianceKit_ImportSampleConfigsComplete {
            get {
                return ResourceManager.GetString("ComplianceKit_ImportSampleConfigsComplete", resourceCulture);
            }
        }
        
        public static string ComplianceKit_ImportSampleConfigsDescription {
            get {
                return ResourceManager.GetString("ComplianceKit_ImportSampleConfigsDescription", resourceCulture);
            }
        }
        
        public static string ComplianceKit_ImportSampleConfigsPrompt {
            get {
                return ResourceManager.GetString("ComplianceKit_ImportSampleConfigsPrompt", resourceCulture);
            }
        }
        
        public static string ComplianceKit_LicenseChangeNeedApply {
            get {
                return ResourceManager.GetString("ComplianceKit_LicenseChangeNeedApply", resourceCulture);
            }
        }
        
        public static string ComplianceKit_LoadDefaultConfiguration {
            get {
                return ResourceManager.GetString("ComplianceKit_LoadDefaultConfiguration", resourceCulture);
            }
        }
        
        public static string ComplianceKit_LoadDefaultConfigurationPrompt {
            get {
                return ResourceManager.GetString("ComplianceKit_LoadDefaultConfigurationPrompt", resourceCulture);
            }
        }
        
        public static string ComplianceKit_SectionLicenseInfo {
            get {
                return ResourceManager.GetString("ComplianceKit_SectionLicenseInfo", resourceCulture);
            }
        }
        
        public static string ComplianceKit_SectionModules {
            get {
                return ResourceManager.GetString("ComplianceKit_SectionModules", resourceCulture);
            }
        }
        
        public static string ComplianceKit_SectionVaultStructure {
            get {
                return ResourceManager.GetString("ComplianceKit_SectionVaultStructure", resourceCulture);
            }
        }
        
        public static string ComplianceKit_UpgradeVaultStructure_Success {
            get {
                return ResourceManager.GetString("ComplianceKit_UpgradeVaultStructure_Success", resourceCulture);
            }
        }
        
        public static string ComplianceKit_UpgradeVaultStructureButton {
            get {
                return ResourceManager.GetString("ComplianceKit_UpgradeVaultStructureButton", resourceCulture);
            }
        }
        
        public static string ComplianceKit_UpgradeVaultStructureCommand {
            get {
                return ResourceManager.GetString("ComplianceKit_UpgradeVaultStructureCommand", resourceCulture);
            }
        }
        
        public static string ComplianceKit_UpgradeVaultStructureDescription {
            get {
                return ResourceManager.GetString("ComplianceKit_UpgradeVaultStructureDescription", resourceCulture);
            }
        }
        
        public static string ComplianceKit_UpgradeVaultStructureInfoOne {
            get {
                return ResourceManager.GetString("ComplianceKit_UpgradeVaultStructureInfoOne", resourceCulture);
            }
        }
        
        public static string ComplianceKit_UpgradeVaultStructureInfoTwo {
            get {
                return ResourceManager.GetString("ComplianceKit_UpgradeVaultStructureInfoTwo", resourceCulture);
            }
        }
        
        public static string ComplianceKit_UpgradeVaultStructurePrompt {
            get {
                return ResourceManager.GetString("ComplianceKit_UpgradeVaultStructurePrompt", resourceCulture);
            }
        }
        
        public static string ConfigTextActionComment {
            get {
                return ResourceManager.GetString("ConfigTextActionComment", resourceCulture);
            }
        }
        
        public static string ConfigTextActionLevel {
            get {
                return ResourceManager.GetString("ConfigTextActionLevel", resourceCulture);
            }
        }
        
        public static string ConfigTextActionStates {
            get {
                return ResourceManager.GetString("ConfigTextActionStates", resourceCulture);
            }
        }
        
        public static string ConfigTextActionTransitions {
            get {
                return ResourceManager.GetString("ConfigTextActionTransitions", resourceCulture);
            }
        }
        
        public static string ConfigTextActionType {
            get {
                return ResourceManager.GetString("ConfigTextActionType", resourceCulture);
            }
        }
        
        public static string ConfigTextLevelInitial {
            get {
                return ResourceManager.GetString("ConfigTextLevelInitial", resourceCulture);
            }
        }
        
        public static string ConfigTextLevelName {
            get {
                return ResourceManager.GetString("ConfigTextLevelName", resourceCulture);
            }
        }
        
        public static string ConfigTextLevelProperty {
            get {
                return ResourceManager.GetString("ConfigTextLevelProperty", resourceCulture);
            }
        }
        
        public static string ConfigTextPublishedBlackListProperty {
            get {
                return ResourceManager.GetString("ConfigTextPublishedBlackListProperty", resourceCulture);
            }
        }
        
        public static string ConfigTextPublishedClass {
            get {
                return ResourceManager.GetString("ConfigTextPublishedClass", resourceCulture);
            }
        }
        
        public static string ConfigTextPublishedOption {
            get {
                return ResourceManager.GetString("ConfigTextPublishedOption", resourceCulture);
            }
        }
        
        public static string ConfigTextPublishedOriginalProperty {
            get {
                return ResourceManager.GetString("ConfigTextPublishedOriginalProperty", resourceCulture);
            }
        }
        
        public static string ConfigTextPublishedPublishedFromProperty {
            get {
                return ResourceManager.GetString("ConfigTextPublishedPublishedFromProperty", resourceCulture);
            }
        }
        
        public static string ConfigTextPublishedPurge {
            get {
                return ResourceManager.GetString("ConfigTextPublishedPurge", resourceCulture);
            }
        }
        
        public static string ConfigTextPublishedRetireTransitions {
            get {
                return ResourceManager.GetString("ConfigTextPublishedRetireTransitions", resourceCulture);
            }
        }
        
        public static string ConfigTextPublishedState {
            get {
                return ResourceManager.GetString("ConfigTextPublishedState", resourceCulture);
            }
        }
        
        public static string ConfigTextPublishedSupersedeTransitions {
            get {
                return ResourceManager.GetString("ConfigTextPublishedSupersedeTransitions", resourceCulture);
            }
        }
        
        public static string ConfigTextPublishedWhiteListProperty {
            get {
                return ResourceManager.GetString("ConfigTextPublishedWhiteListProperty", resourceCulture);
            }
        }
        
        public static string ConfigTextPublishedWorkflow {
            get {
                return ResourceManager.GetString("ConfigTextPublishedWorkflow", resourceCulture);
            }
        }
        
        public static string ConfigTextSchemeIdentifier {
            get {
                return ResourceManager.GetString("ConfigTextSchemeIdentifier", resourceCulture);
            }
        }
        
        public static string ConfigTextSchemeLatestVersionProperty {
            get {
                return ResourceManager.GetString("ConfigTextSchemeLatestVersionProperty", resourceCulture);
            }
        }
        
        public static string ConfigTextSchemeMultiPublishedProperty {
            get {
                return ResourceManager.GetString("ConfigTextSchemeMultiPublishedProperty", resourceCulture);
            }
        }
        
        public static string ConfigTextSchemeObjType {
            get {
                return ResourceManager.GetString("ConfigTextSchemeObjType", resourceCulture);
            }
        }
        
        public static string ConfigTextSchemePublishedVersion {
            get {
                return ResourceManager.GetString("ConfigTextSchemePublishedVersion", resourceCulture);
            }
        }
        
        public static string ConfigTextSchemeSequence {
            get {
                return ResourceManager.GetString("ConfigTextSchemeSequence", resourceCulture);
            }
        }
        
        public static string ConfigTextSchemeSinglePublishedProperty {
            get {
                return ResourceManager.GetString("ConfigTextSchemeSinglePublishedProperty", resourceCulture);
            }
        }
        
        public static string ConfigTextSchemeWorkflow {
            get {
                return ResourceManager.GetString("ConfigTextSchemeWorkflow", resourceCulture);
            }
        }
        
        public static string ConfigTextWorkflowActions {
            get {
                return ResourceManager.GetString("ConfigTextWorkflowActions", resourceCulture);
            }
        }
        
        public static string ConfigTextWorkflowEditableStates {
            get {
                return ResourceManager.GetString("ConfigTextWorkflowEditableStates", resourceCulture);
            }
        }
        
        public static string ConfigTextWorkflowLevels {
            get {
                return ResourceManager.GetString("ConfigTextWorkflowLevels", resourceCulture);
            }
        }
        
        public static string ConfigTextWorkflowWorkflow {
            get {
                return ResourceManager.GetString("ConfigTextWorkflowWorkflow", resourceCulture);
            }
        }
        
        public static string ConfigUpgraded {
            get {
                return ResourceManager.GetString("ConfigUpgraded", resourceCulture);
            }
        }
        
        public static string Configuration {
            get {
                return ResourceManager.GetString("Configuration", resourceCulture);
            }
        }
        
        public static string ConfPendingChangesDashboardBanner {
            get {
                return ResourceManager.GetString("ConfPendingChangesDashboardBanner", resourceCulture);
            }
        }
        
        public static string ConfPendingChangesValidationCategory {
            get {
                return ResourceManager.GetString("ConfPendingChangesValidationCategory", resourceCulture);
            }
        }
        
        public static string ConfPendingChangesValidationDescription {
            get {
                return ResourceManager.GetString("ConfPendingChangesValidationDescription", resourceCulture);
            }
        }
        
        public static string ConfPendingChangesValidationReference {
            get {
                return ResourceManager.GetString("ConfPendingChangesValidationReference", resourceCulture);
            }
        }
        
        public static string ContainsOnlyForText {
            get {
                return ResourceManager.GetString("ContainsOnlyForText", resourceCulture);
            }
        }
        
        public static string ControlledDocumentChangedAfterApproval {
            get {
                return ResourceManager.GetString("ControlledDocumentChangedAfterApproval", resourceCulture);
            }
        }
        
        public static string ControlledDocumentNotAssigned {
            get {
                return ResourceManager.GetString("ControlledDocumentNotAssigned", resourceCulture);
            }
        }
        
        public static string ControlledPrintingModuleDescription {
            get {
                return ResourceManager.GetString("ControlledPrintingModuleDescription", resourceCulture);
            }
        }
        
        public static string Core_FailedUninstallingEmbeddedViewExtensions {
            get {
                return ResourceManager.GetString("Core_FailedUninstallingEmbeddedViewExtensions", resourceCulture);
            }
        }
        
        public static string Core_UninstalledEmbeddedViewExtensions {
            get {
                return ResourceManager.GetString("Core_UninstalledEmbeddedViewExtensions", resourceCulture);
            }
        }
        
        public static string CoreDashboard_Instance_InvalidLicense {
            get {
                return ResourceManager.GetString("CoreDashboard_Instance_InvalidLicense", resourceCulture);
            }
        }
        
        public static string CoreDashboard_Instance_ModuleErrors {
            get {
                return ResourceManager.GetString("CoreDashboard_Instance_ModuleErrors", resourceCulture);
            }
        }
        
        public static string CoreDashboard_Instance_ReinitPending {
            get {
                return ResourceManager.GetString("CoreDashboard_Instance_ReinitPending", resourceCulture);
            }
        }
        
        public static string CoreDashboard_Instance_ReinitStale {
            get {
                return ResourceManager.GetString("CoreDashboard_Instance_ReinitStale", resourceCulture);
            }
        }
        
        public static string CoreDashboard_InstanceAppMismatchWarning {
            get {
                return ResourceManager.GetString("CoreDashboard_InstanceAppMismatchWarning", resourceCulture);
            }
        }
        
        public static string CoreDashboard_InstanceStatus_Enabled {
            get {
                return ResourceManager.GetString("CoreDashboard_InstanceStatus_Enabled", resourceCulture);
            }
        }
        
        public static string CoreDashboard_InstanceStatus_Error {
            get {
                return ResourceManager.GetString("CoreDashboard_InstanceStatus_Error", resourceCulture);
            }
        }
        
        public static string CoreDashboard_InstanceStatus_LastUpdated {
            get {
                return ResourceManager.GetString("CoreDashboard_InstanceStatus_LastUpdated", resourceCulture);
            }
        }
        
        public static string CoreDashboard_InstanceStatus_Requested {
            get {
                return ResourceManager.GetString("CoreDashboard_InstanceStatus_Requested", resourceCulture);
            }
        }
        
        public static string CoreDashboard_InstanceStatus_Unavailable {
            get {
                return ResourceManager.GetString("CoreDashboard_InstanceStatus_Unavailable", resourceCulture);
            }
        }
        
        public static string CoreDashboard_InstanceTitle_Current {
            get {
                return ResourceManager.GetString("CoreDashboard_InstanceTitle_Current", resourceCulture);
            }
        }
        
        public static string CoreDashboard_LicenseStatus_Invalid {
            get {
                return ResourceManager.GetString("CoreDashboard_LicenseStatus_Invalid", resourceCulture);
            }
        }
        
        public static string CoreDashboard_LicenseStatus_Valid {
            get {
                return ResourceManager.GetString("CoreDashboard_LicenseStatus_Valid", resourceCulture);
            }
        }
        
        public static string CoreDashboard_LicenseStatusPanelTitle {
            get {
                return ResourceManager.GetString("CoreDashboard_LicenseStatusPanelTitle", resourceCulture);
            }
        }
        
        public static string CoreDashboard_ModuleOverviewPanelTitle {
            get {
                return ResourceManager.GetString("CoreDashboard_ModuleOverviewPanelTitle", resourceCulture);
            }
        }
        
        public static string CoreDashboard_ModuleStatusPanelTitle {
            get {
                return ResourceManager.GetString("CoreDashboard_ModuleStatusPanelTitle", resourceCulture);
            }
        }
        
        public static string CoreDashboard_OverallStatusPanelTitle {
            get {
                return ResourceManager.GetString("CoreDashboard_OverallStatusPanelTitle", resourceCulture);
            }
        }
        
        public static string CPConfigEnableControlledPrint {
            get {
                return ResourceManager.GetString("CPConfigEnableControlledPrint", resourceCulture);
            }
        }
        
        public static string CPConfigEnableControlledSave {
            get {
                return ResourceManager.GetString("CPConfigEnableControlledSave", resourceCulture);
            }
        }
        
        public static string CPConfigNotificationDialogAfterClick {
            get {
                return ResourceManager.GetString("CPConfigNotificationDialogAfterClick", resourceCulture);
            }
        }
        
        public static string CPConfigNotificationDialogBody {
            get {
                return ResourceManager.GetString("CPConfigNotificationDialogBody", resourceCulture);
            }
        }
        
        public static string CPConfigNotificationDialogFilter {
            get {
                return ResourceManager.GetString("CPConfigNotificationDialogFilter", resourceCulture);
            }
        }
        
        public static string CPConfigNotificationDialogTitle {
            get {
                return ResourceManager.GetString("CPConfigNotificationDialogTitle", resourceCulture);
            }
        }
        
        public static string CPConfigTextAllowedFor {
            get {
                return ResourceManager.GetString("CPConfigTextAllowedFor", resourceCulture);
            }
        }
        
        public static string CPConfigTextAvailableForPrintingStates {
            get {
                return ResourceManager.GetString("CPConfigTextAvailableForPrintingStates", resourceCulture);
            }
        }
        
        public static string CPConfigTextButtonGroupName {
            get {
                return ResourceManager.GetString("CPConfigTextButtonGroupName", resourceCulture);
            }
        }
        
        public static string CPConfigTextButtonName {
            get {
                return ResourceManager.GetString("CPConfigTextButtonName", resourceCulture);
            }
        }
        
        public static string CPConfigTextConfigurationRules {
            get {
                return ResourceManager.GetString("CPConfigTextConfigurationRules", resourceCulture);
            }
        }
        
        public static string CPConfigTextDocPropertiesToCopy {
            get {
                return ResourceManager.GetString("CPConfigTextDocPropertiesToCopy", resourceCulture);
            }
        }
        
        public static string CPConfigTextDocPropertyValue {
            get {
                return ResourceManager.GetString("CPConfigTextDocPropertyValue", resourceCulture);
            }
        }
        
        public static string CPConfigTextDocumentMatchingConditions {
            get {
                return ResourceManager.GetString("CPConfigTextDocumentMatchingConditions", resourceCulture);
            }
        }
        
        public static string CPConfigTextDocumentToUserMatchingConditions {
            get {
                return ResourceManager.GetString("CPConfigTextDocumentToUserMatchingConditions", resourceCulture);
            }
        }
        
        public static string CPConfigTextInitialState {
            get {
                return ResourceManager.GetString("CPConfigTextInitialState", resourceCulture);
            }
        }
        
        public static string CPConfigTextKeepPrintoutFile {
            get {
                return ResourceManager.GetString("CPConfigTextKeepPrintoutFile", resourceCulture);
            }
        }
        
        public static string CPConfigTextPDFRenditionInstruction {
            get {
                return ResourceManager.GetString("CPConfigTextPDFRenditionInstruction", resourceCulture);
            }
        }
        
        public static string CPConfigTextPrintFailedTransitions {
            get {
                return ResourceManager.GetString("CPConfigTextPrintFailedTransitions", resourceCulture);
            }
        }
        
        public static string CPConfigTextPrintOkTransitions {
            get {
                return ResourceManager.GetString("CPConfigTextPrintOkTransitions", resourceCulture);
            }
        }
        
        public static string CPConfigTextRequestPrintTransition {
            get {
                return ResourceManager.GetString("CPConfigTextRequestPrintTransition", resourceCulture);
            }
        }
        
        public static string CPConfigTextRuleDisplayName {
            get {
                return ResourceManager.GetString("CPConfigTextRuleDisplayName", resourceCulture);
            }
        }
        
        public static string CPConfigTextRuleName {
            get {
                return ResourceManager.GetString("CPConfigTextRuleName", resourceCulture);
            }
        }
        
        public static string CPConfigTextSaveButtonName {
            get {
                return ResourceManager.GetString("CPConfigTextSaveButtonName", resourceCulture);
            }
        }
        
        public static string CPConfigTextTrackingItemClass {
            get {
                return ResourceManager.GetString("CPConfigTextTrackingItemClass", resourceCulture);
            }
        }
        
        public static string CPConfigTextTrackingItemWorkflow {
            get {
                return ResourceManager.GetString("CPConfigTextTrackingItemWorkflow", resourceCulture);
            }
        }
        
        public static string CPConfigTextUserGroupProperties {
            get {
                return ResourceManager.GetString("CPConfigTextUserGroupProperties", resourceCulture);
            }
        }
        
        public static string CPConfigTextUserGroupPropertyPlaceholders {
            get {
                return ResourceManager.GetString("CPConfigTextUserGroupPropertyPlaceholders", resourceCulture);
            }
        }
        
        public static string CPConfigTextUserGroups {
            get {
                return ResourceManager.GetString("CPConfigTextUserGroups", resourceCulture);
            }
        }
        
        public static string CPConfigTextUserProperties {
            get {
                return ResourceManager.GetString("CPConfigTextUserProperties", resourceCulture);
            }
        }
        
        public static string CPConfigTextUserPropertyPlaceholders {
            get {
                return ResourceManager.GetString("CPConfigTextUserPropertyPlaceholders", resourceCulture);
            }
        }
        
        public static string CPConfigTextUserPropertyValue {
            get {
                return ResourceManager.GetString("CPConfigTextUserPropertyValue", resourceCulture);
            }
        }
        
        public static string CPConfigTextUsers {
            get {
                return ResourceManager.GetString("CPConfigTextUsers", resourceCulture);
            }
        }
        
        public static string CPConfigTextWorkflow {
            get {
                return ResourceManager.GetString("CPConfigTextWorkflow", resourceCulture);
            }
        }
        
        public static string CPConfigTextWorkflows {
            get {
                return ResourceManager.GetString("CPConfigTextWorkflows", resourceCulture);
            }
        }
        
        public static string CPErrorCantResolvePlaceholder {
            get {
                return ResourceManager.GetString("CPErrorCantResolvePlaceholder", resourceCulture);
            }
        }
        
        public static string CPErrorCheckedOutDocumentNotSupported {
            get {
                return ResourceManager.GetString("CPErrorCheckedOutDocumentNotSupported", resourceCulture);
            }
        }
        
        public static string CPErrorDocumentContainsNoFiles {
            get {
                return ResourceManager.GetString("CPErrorDocumentContainsNoFiles", resourceCulture);
            }
        }
        
        public static string CPErrorDuplicateRuleDisplayName {
            get {
                return ResourceManager.GetString("CPErrorDuplicateRuleDisplayName", resourceCulture);
            }
        }
        
        public static string CPErrorDuplicateRuleName {
            get {
                return ResourceManager.GetString("CPErrorDuplicateRuleName", resourceCulture);
            }
        }
        
        public static string CPErrorForcedWorkflowUnknown {
            get {
                return ResourceManager.GetString("CPErrorForcedWorkflowUnknown", resourceCulture);
            }
        }
        
        public static string CPErrorInvalidConfigurationRuleName {
            get {
                return ResourceManager.GetString("CPErrorInvalidConfigurationRuleName", resourceCulture);
            }
        }
        
        public static string CPErrorInvalidConfigurationSerializationFailed {
            get {
                return ResourceManager.GetString("CPErrorInvalidConfigurationSerializationFailed", resourceCulture);
            }
        }
        
        public static string CPErrorInvalidModuleConfiguration {
            get {
                return ResourceManager.GetString("CPErrorInvalidModuleConfiguration", resourceCulture);
            }
        }
        
        public static string CPErrorInvalidPermissions {
            get {
                return ResourceManager.GetString("CPErrorInvalidPermissions", resourceCulture);
            }
        }
        
        public static string CPErrorInvalidTransitionFromState {
            get {
                return ResourceManager.GetString("CPErrorInvalidTransitionFromState", resourceCulture);
            }
        }
        
        public static string CPErrorMissingButtonInformation {
            get {
                return ResourceManager.GetString("CPErrorMissingButtonInformation", resourceCulture);
            }
        }
        
        public static string CPErrorMissingConfigurationRuleDisplayName {
            get {
                return ResourceManager.GetString("CPErrorMissingConfigurationRuleDisplayName", resourceCulture);
            }
        }
        
        public static string CPErrorMissingConfigurationRuleName {
            get {
                return ResourceManager.GetString("CPErrorMissingConfigurationRuleName", resourceCulture);
            }
        }
    }
}
