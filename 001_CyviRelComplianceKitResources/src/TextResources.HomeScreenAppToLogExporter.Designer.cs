namespace CyviRel.ComplianceKit.Resources {
    public partial class TextResources {
        
        public static string HomeScreenApp_SettingLabel_v2015 {
            get {
                return ResourceManager.GetString("HomeScreenApp_SettingLabel_v2015", resourceCulture);
            }
        }
        
        public static string HomeScreenApp_SettingLabel_v2018 {
            get {
                return ResourceManager.GetString("HomeScreenApp_SettingLabel_v2018", resourceCulture);
            }
        }
        
        public static string HomeScreenApp_Status_Disabled {
            get {
                return ResourceManager.GetString("HomeScreenApp_Status_Disabled", resourceCulture);
            }
        }
        
        public static string HomeScreenApp_Status_Installed {
            get {
                return ResourceManager.GetString("HomeScreenApp_Status_Installed", resourceCulture);
            }
        }
        
        public static string HomeScreenApp_Status_NotInstalled {
            get {
                return ResourceManager.GetString("HomeScreenApp_Status_NotInstalled", resourceCulture);
            }
        }
        
        public static string HomeScreenAppStatus_ErrorCannotDisableApp {
            get {
                return ResourceManager.GetString("HomeScreenAppStatus_ErrorCannotDisableApp", resourceCulture);
            }
        }
        
        public static string HomeScreenAppStatus_ErrorPackageNotFound {
            get {
                return ResourceManager.GetString("HomeScreenAppStatus_ErrorPackageNotFound", resourceCulture);
            }
        }
        
        public static string IdentifierNotRecognized {
            get {
                return ResourceManager.GetString("IdentifierNotRecognized", resourceCulture);
            }
        }
        
        public static string IdentifierNotSet {
            get {
                return ResourceManager.GetString("IdentifierNotSet", resourceCulture);
            }
        }
        
        public static string IncompatibleReport {
            get {
                return ResourceManager.GetString("IncompatibleReport", resourceCulture);
            }
        }
        
        public static string IncompleteMetaRules {
            get {
                return ResourceManager.GetString("IncompleteMetaRules", resourceCulture);
            }
        }
        
        public static string IncorrectFileAmount {
            get {
                return ResourceManager.GetString("IncorrectFileAmount", resourceCulture);
            }
        }
        
        public static string IncorrectRange {
            get {
                return ResourceManager.GetString("IncorrectRange", resourceCulture);
            }
        }
        
        public static string IndexDescriptionMessagePostfix {
            get {
                return ResourceManager.GetString("IndexDescriptionMessagePostfix", resourceCulture);
            }
        }
        
        public static string IndexNameMessagePostfix {
            get {
                return ResourceManager.GetString("IndexNameMessagePostfix", resourceCulture);
            }
        }
        
        public static string InterfaceMethodNotImplemented {
            get {
                return ResourceManager.GetString("InterfaceMethodNotImplemented", resourceCulture);
            }
        }
        
        public static string InternalValidationError {
            get {
                return ResourceManager.GetString("InternalValidationError", resourceCulture);
            }
        }
        
        public static string InTheModule {
            get {
                return ResourceManager.GetString("InTheModule", resourceCulture);
            }
        }
        
        public static string InvalidDataTypeForManagedProperty {
            get {
                return ResourceManager.GetString("InvalidDataTypeForManagedProperty", resourceCulture);
            }
        }
        
        public static string InvalidEdit {
            get {
                return ResourceManager.GetString("InvalidEdit", resourceCulture);
            }
        }
        
        public static string InvalidObjectInTrainingQueue {
            get {
                return ResourceManager.GetString("InvalidObjectInTrainingQueue", resourceCulture);
            }
        }
        
        public static string InvalidPageRange {
            get {
                return ResourceManager.GetString("InvalidPageRange", resourceCulture);
            }
        }
        
        public static string InvalidRegistryKey {
            get {
                return ResourceManager.GetString("InvalidRegistryKey", resourceCulture);
            }
        }
        
        public static string InvalidStatus {
            get {
                return ResourceManager.GetString("InvalidStatus", resourceCulture);
            }
        }
        
        public static string InvalidStatusChangeFormat {
            get {
                return ResourceManager.GetString("InvalidStatusChangeFormat", resourceCulture);
            }
        }
        
        public static string InvalidVersionEdit {
            get {
                return ResourceManager.GetString("InvalidVersionEdit", resourceCulture);
            }
        }
        
        public static string InvalidVersionLevelSelected {
            get {
                return ResourceManager.GetString("InvalidVersionLevelSelected", resourceCulture);
            }
        }
        
        public static string InvalidVersionLevelSelected_Name {
            get {
                return ResourceManager.GetString("InvalidVersionLevelSelected_Name", resourceCulture);
            }
        }
        
        public static string InvalidVersionValueType {
            get {
                return ResourceManager.GetString("InvalidVersionValueType", resourceCulture);
            }
        }
        
        public static string IsMissingOnlyForProperty {
            get {
                return ResourceManager.GetString("IsMissingOnlyForProperty", resourceCulture);
            }
        }
        
        public static string IsNotMissingOnlyForProperty {
            get {
                return ResourceManager.GetString("IsNotMissingOnlyForProperty", resourceCulture);
            }
        }
        
        public static string ItemNotCurrent {
            get {
                return ResourceManager.GetString("ItemNotCurrent", resourceCulture);
            }
        }
        
        public static string KeyMissing {
            get {
                return ResourceManager.GetString("KeyMissing", resourceCulture);
            }
        }
        
        public static string LatestUserObjectSynchronizationStarted {
            get {
                return ResourceManager.GetString("LatestUserObjectSynchronizationStarted", resourceCulture);
            }
        }
        
        public static string LE_RestartExportJobButton {
            get {
                return ResourceManager.GetString("LE_RestartExportJobButton", resourceCulture);
            }
        }
        
        public static string LE_RestartExportJobTitle {
            get {
                return ResourceManager.GetString("LE_RestartExportJobTitle", resourceCulture);
            }
        }
        
        public static string LearnerNotCurrent {
            get {
                return ResourceManager.GetString("LearnerNotCurrent", resourceCulture);
            }
        }
        
        public static string LEAuditViewNoFileExport {
            get {
                return ResourceManager.GetString("LEAuditViewNoFileExport", resourceCulture);
            }
        }
        
        public static string LEConfigErrorMaxValueRelationship {
            get {
                return ResourceManager.GetString("LEConfigErrorMaxValueRelationship", resourceCulture);
            }
        }
        
        public static string LEConfigTextEventAgeToKeep {
            get {
                return ResourceManager.GetString("LEConfigTextEventAgeToKeep", resourceCulture);
            }
        }
        
        public static string LEConfigTextEventCountToKeep {
            get {
                return ResourceManager.GetString("LEConfigTextEventCountToKeep", resourceCulture);
            }
        }
        
        public static string LEConfigTextFailureMailUserGroup {
            get {
                return ResourceManager.GetString("LEConfigTextFailureMailUserGroup", resourceCulture);
            }
        }
        
        public static string LEConfigTextIntervalSeconds {
            get {
                return ResourceManager.GetString("LEConfigTextIntervalSeconds", resourceCulture);
            }
        }
        
        public static string LEConfigTextMaxToClearAtOne {
            get {
                return ResourceManager.GetString("LEConfigTextMaxToClearAtOne", resourceCulture);
            }
        }
        
        public static string LEConfigTextMaxToExportAtOnce {
            get {
                return ResourceManager.GetString("LEConfigTextMaxToExportAtOnce", resourceCulture);
            }
        }
        
        public static string LEConfigTextMinCountToClear {
            get {
                return ResourceManager.GetString("LEConfigTextMinCountToClear", resourceCulture);
            }
        }
        
        public static string LEConfigTextMinToClearAtOnce {
            get {
                return ResourceManager.GetString("LEConfigTextMinToClearAtOnce", resourceCulture);
            }
        }
        
        public static string LEConfigTextPersistentRetrySeconds {
            get {
                return ResourceManager.GetString("LEConfigTextPersistentRetrySeconds", resourceCulture);
            }
        }
        
        public static string LEConfigTextUnsureSeconds {
            get {
                return ResourceManager.GetString("LEConfigTextUnsureSeconds", resourceCulture);
            }
        }
        
        public static string LEConfigTextUseFileExport {
            get {
                return ResourceManager.GetString("LEConfigTextUseFileExport", resourceCulture);
            }
        }
        
        public static string LEEventsSkippedSysLogEntry {
            get {
                return ResourceManager.GetString("LEEventsSkippedSysLogEntry", resourceCulture);
            }
        }
        
        public static string LERestarted {
            get {
                return ResourceManager.GetString("LERestarted", resourceCulture);
            }
        }
        
        public static string LERestartNotNeeded {
            get {
                return ResourceManager.GetString("LERestartNotNeeded", resourceCulture);
            }
        }
        
        public static string LEStatusDataEventsServer {
            get {
                return ResourceManager.GetString("LEStatusDataEventsServer", resourceCulture);
            }
        }
        
        public static string LEStatusDataExportedTo {
            get {
                return ResourceManager.GetString("LEStatusDataExportedTo", resourceCulture);
            }
        }
        
        public static string LEStatusDataExportPos {
            get {
                return ResourceManager.GetString("LEStatusDataExportPos", resourceCulture);
            }
        }
        
        public static string LEStatusDataHead {
            get {
                return ResourceManager.GetString("LEStatusDataHead", resourceCulture);
            }
        }
        
        public static string LEStatusDataNoInfoYet {
            get {
                return ResourceManager.GetString("LEStatusDataNoInfoYet", resourceCulture);
            }
        }
        
        public static string LEStatusDataTodo {
            get {
                return ResourceManager.GetString("LEStatusDataTodo", resourceCulture);
            }
        }
        
        public static string LEStatusLatestActivity {
            get {
                return ResourceManager.GetString("LEStatusLatestActivity", resourceCulture);
            }
        }
        
        public static string LEStatusNeedRestart {
            get {
                return ResourceManager.GetString("LEStatusNeedRestart", resourceCulture);
            }
        }
        
        public static string LEStatusNormal {
            get {
                return ResourceManager.GetString("LEStatusNormal", resourceCulture);
            }
        }
        
        public static string LEStatusNotEnabled {
            get {
                return ResourceManager.GetString("LEStatusNotEnabled", resourceCulture);
            }
        }
        
        public static string LEStatusNotRunning {
            get {
                return ResourceManager.GetString("LEStatusNotRunning", resourceCulture);
            }
        }
        
        public static string LEStatusPersistent {
            get {
                return ResourceManager.GetString("LEStatusPersistent", resourceCulture);
            }
        }
        
        public static string LEStatusRetrying {
            get {
                return ResourceManager.GetString("LEStatusRetrying", resourceCulture);
            }
        }
        
        public static string LEStatusStopped {
            get {
                return ResourceManager.GetString("LEStatusStopped", resourceCulture);
            }
        }
        
        public static string LEStatusWaitingToStart {
            get {
                return ResourceManager.GetString("LEStatusWaitingToStart", resourceCulture);
            }
        }
        
        public static string LESuccessfulRetry {
            get {
                return ResourceManager.GetString("LESuccessfulRetry", resourceCulture);
            }
        }
        
        public static string LETooLargeRequestRetrying {
            get {
                return ResourceManager.GetString("LETooLargeRequestRetrying", resourceCulture);
            }
        }
        
        public static string LicenseCredits {
            get {
                return ResourceManager.GetString("LicenseCredits", resourceCulture);
            }
        }
        
        public static string LicenseEnabledModules {
            get {
                return ResourceManager.GetString("LicenseEnabledModules", resourceCulture);
            }
        }
        
        public static string LicenseInvalidLicencePreventAction {
            get {
                return ResourceManager.GetString("LicenseInvalidLicencePreventAction", resourceCulture);
            }
        }
        
        public static string LogCategory_ManagedProperties_Helptext {
            get {
                return ResourceManager.GetString("LogCategory_ManagedProperties_Helptext", resourceCulture);
            }
        }
        
        public static string LogCategory_ManagedProperties_Label {
            get {
                return ResourceManager.GetString("LogCategory_ManagedProperties_Label", resourceCulture);
            }
        }
        
        public static string LogCategory_PdfProcessor_Helptext {
            get {
                return ResourceManager.GetString("LogCategory_PdfProcessor_Helptext", resourceCulture);
            }
        }
        
        public static string LogCategory_PdfProcessor_Label {
            get {
                return ResourceManager.GetString("LogCategory_PdfProcessor_Label", resourceCulture);
            }
        }
        
        public static string LogCategory_UserSync_Helptext {
            get {
                return ResourceManager.GetString("LogCategory_UserSync_Helptext", resourceCulture);
            }
        }
        
        public static string LogCategory_UserSync_Label {
            get {
                return ResourceManager.GetString("LogCategory_UserSync_Label", resourceCulture);
            }
        }
        
        public static string LogDownloadDashboard_ActiveServer_Label {
            get {
                return ResourceManager.GetString("LogDownloadDashboard_ActiveServer_Label", resourceCulture);
            }
        }
        
        public static string LogDownloadDashboard_AttachedServers_Header {
            get {
                return ResourceManager.GetString("LogDownloadDashboard_AttachedServers_Header", resourceCulture);
            }
        }
        
        public static string LogDownloadDashboard_CancelButton_Label {
            get {
                return ResourceManager.GetString("LogDownloadDashboard_CancelButton_Label", resourceCulture);
            }
        }
        
        public static string LogDownloadDashboard_DownloadButton_Label {
            get {
                return ResourceManager.GetString("LogDownloadDashboard_DownloadButton_Label", resourceCulture);
            }
        }
        
        public static string LogDownloadDashboard_FileSize_Label {
            get {
                return ResourceManager.GetString("LogDownloadDashboard_FileSize_Label", resourceCulture);
            }
        }
        
        public static string LogDownloadDashboard_Instructions {
            get {
                return ResourceManager.GetString("LogDownloadDashboard_Instructions", resourceCulture);
            }
        }
        
        public static string LogDownloadDashboard_LastModified_Label {
            get {
                return ResourceManager.GetString("LogDownloadDashboard_LastModified_Label", resourceCulture);
            }
        }
        
        public static string LogDownloadDashboard_NoFilesSelected_Error {
            get {
                return ResourceManager.GetString("LogDownloadDashboard_NoFilesSelected_Error", resourceCulture);
            }
        }
        
        public static string LogDownloadDashboard_NoFilesToDownload_Error {
            get {
                return ResourceManager.GetString("LogDownloadDashboard_NoFilesToDownload_Error", resourceCulture);
            }
        }
        
        public static string LogDownloadDashboard_NotSupported_Error {
            get {
                return ResourceManager.GetString("LogDownloadDashboard_NotSupported_Error", resourceCulture);
            }
        }
        
        public static string LogDownloadDashboard_PreviousServers_Header {
            get {
                return ResourceManager.GetString("LogDownloadDashboard_PreviousServers_Header", resourceCulture);
            }
        }
        
        public static string LogDownloadDashboard_QuickSelect_All_Label {
            get {
                return ResourceManager.GetString("LogDownloadDashboard_QuickSelect_All_Label", resourceCulture);
            }
        }
        
        public static string LogDownloadDashboard_QuickSelect_Label {
            get {
                return ResourceManager.GetString("LogDownloadDashboard_QuickSelect_Label", resourceCulture);
            }
        }
        
        public static string LogDownloadDashboard_QuickSelect_Last24Hours_Label {
            get {
                return ResourceManager.GetString("LogDownloadDashboard_QuickSelect_Last24Hours_Label", resourceCulture);
            }
        }
        
        public static string LogDownloadDashboard_QuickSelect_LastHour_Label {
            get {
                return ResourceManager.GetString("LogDownloadDashboard_QuickSelect_LastHour_Label", resourceCulture);
            }
        }
        
        public static string LogDownloadDashboard_QuickSelect_LastWeek_Label {
            get {
                return ResourceManager.GetString("LogDownloadDashboard_QuickSelect_LastWeek_Label", resourceCulture);
            }
        }
        
        public static string LogDownloadDashboard_QuickSelect_None_Label {
            get {
                return ResourceManager.GetString("LogDownloadDashboard_QuickSelect_None_Label", resourceCulture);
            }
        }
        
        public static string LogDownloadDashboard_ServerInstance_Label {
            get {
                return ResourceManager.GetString("LogDownloadDashboard_ServerInstance_Label", resourceCulture);
            }
        }
        
        public static string LogDownloadDashboard_Title {
            get {
                return ResourceManager.GetString("LogDownloadDashboard_Title", resourceCulture);
            }
        }
        
        public static string LogExporter_AzureFileStorage_MountUNC_PathRestricted {
            get {
                return ResourceManager.GetString("LogExporter_AzureFileStorage_MountUNC_PathRestricted", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureBlobStorageConfiguration_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cAzureBlobStorageConfiguration_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureBlobStorageConfiguration_Label {
            get {
                return ResourceManager.GetString("LogExporter_cAzureBlobStorageConfiguration_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureBlobStorageConfiguration_pConnectionString_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cAzureBlobStorageConfiguration_pConnectionString_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureBlobStorageConfiguration_pConnectionString_Label {
            get {
                return ResourceManager.GetString("LogExporter_cAzureBlobStorageConfiguration_pConnectionString_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureBlobStorageConfiguration_pContainerName_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cAzureBlobStorageConfiguration_pContainerName_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureBlobStorageConfiguration_pContainerName_Label {
            get {
                return ResourceManager.GetString("LogExporter_cAzureBlobStorageConfiguration_pContainerName_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureBlobStorageConfiguration_pSharedAccessPolicy_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cAzureBlobStorageConfiguration_pSharedAccessPolicy_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureBlobStorageConfiguration_pSharedAccessPolicy_Label {
            get {
                return ResourceManager.GetString("LogExporter_cAzureBlobStorageConfiguration_pSharedAccessPolicy_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureBlobStorageConfiguration_pUsesSharedAccessPolicy_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cAzureBlobStorageConfiguration_pUsesSharedAccessPolicy_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureBlobStorageConfiguration_pUsesSharedAccessPolicy_Label {
            get {
                return ResourceManager.GetString("LogExporter_cAzureBlobStorageConfiguration_pUsesSharedAccessPolicy_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureBlobStoragePlugin_ConnectionStringNotValid {
            get {
                return ResourceManager.GetString("LogExporter_cAzureBlobStoragePlugin_ConnectionStringNotValid", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureBlobStoragePlugin_ContainerDoesNotExist {
            get {
                return ResourceManager.GetString("LogExporter_cAzureBlobStoragePlugin_ContainerDoesNotExist", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureFileServiceConfiguration_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cAzureFileServiceConfiguration_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureFileServiceConfiguration_Label {
            get {
                return ResourceManager.GetString("LogExporter_cAzureFileServiceConfiguration_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureFileServiceConfiguration_pConnectionString_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cAzureFileServiceConfiguration_pConnectionString_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureFileServiceConfiguration_pConnectionString_Label {
            get {
                return ResourceManager.GetString("LogExporter_cAzureFileServiceConfiguration_pConnectionString_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureFileServiceConfiguration_pLogDirectory_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cAzureFileServiceConfiguration_pLogDirectory_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureFileServiceConfiguration_pLogDirectory_Label {
            get {
                return ResourceManager.GetString("LogExporter_cAzureFileServiceConfiguration_pLogDirectory_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureFileServiceConfiguration_pMaxPerFolder_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cAzureFileServiceConfiguration_pMaxPerFolder_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureFileServiceConfiguration_pMaxPerFolder_Label {
            get {
                return ResourceManager.GetString("LogExporter_cAzureFileServiceConfiguration_pMaxPerFolder_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureFileServiceConfiguration_pSharedAccessPolicy_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cAzureFileServiceConfiguration_pSharedAccessPolicy_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureFileServiceConfiguration_pSharedAccessPolicy_Label {
            get {
                return ResourceManager.GetString("LogExporter_cAzureFileServiceConfiguration_pSharedAccessPolicy_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureFileServiceConfiguration_pShareName_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cAzureFileServiceConfiguration_pShareName_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureFileServiceConfiguration_pShareName_Label {
            get {
                return ResourceManager.GetString("LogExporter_cAzureFileServiceConfiguration_pShareName_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureFileServiceConfiguration_pUsesSharedAccessPolicy_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cAzureFileServiceConfiguration_pUsesSharedAccessPolicy_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureFileServiceConfiguration_pUsesSharedAccessPolicy_Label {
            get {
                return ResourceManager.GetString("LogExporter_cAzureFileServiceConfiguration_pUsesSharedAccessPolicy_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureFileServicePlugin_FailedToCreateLogDirectory {
            get {
                return ResourceManager.GetString("LogExporter_cAzureFileServicePlugin_FailedToCreateLogDirectory", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureFileServicePlugin_FailedToCreateLogDirectoryForVault {
            get {
                return ResourceManager.GetString("LogExporter_cAzureFileServicePlugin_FailedToCreateLogDirectoryForVault", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureFileServicePlugin_PropertyMustContainValue {
            get {
                return ResourceManager.GetString("LogExporter_cAzureFileServicePlugin_PropertyMustContainValue", resourceCulture);
            }
        }
        
        public static string LogExporter_cAzureFileServicePlugin_SapRequiredWhenEnabled {
            get {
                return ResourceManager.GetString("LogExporter_cAzureFileServicePlugin_SapRequiredWhenEnabled", resourceCulture);
            }
        }
        
        public static string LogExporter_cLocalFileExportConfig_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cLocalFileExportConfig_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cLocalFileExportConfig_Label {
            get {
                return ResourceManager.GetString("LogExporter_cLocalFileExportConfig_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cLogExporterRegistrySettingsToNamedValueStorage_UpgradeActionSummary {
            get {
                return ResourceManager.GetString("LogExporter_cLogExporterRegistrySettingsToNamedValueStorage_UpgradeActionSummary", resourceCulture);
            }
        }
        
        public static string LogExporter_cLogExportProvider_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cLogExportProvider_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cLogExportProvider_Label {
            get {
                return ResourceManager.GetString("LogExporter_cLogExportProvider_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cLogExportProvider_pAzureBlobExport_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cLogExportProvider_pAzureBlobExport_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cLogExportProvider_pAzureBlobExport_Label {
            get {
                return ResourceManager.GetString("LogExporter_cLogExportProvider_pAzureBlobExport_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cLogExportProvider_pAzureFileExport_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cLogExportProvider_pAzureFileExport_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cLogExportProvider_pAzureFileExport_Label {
            get {
                return ResourceManager.GetString("LogExporter_cLogExportProvider_pAzureFileExport_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cLogExportProvider_pEnabled_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cLogExportProvider_pEnabled_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cLogExportProvider_pEnabled_Label {
            get {
                return ResourceManager.GetString("LogExporter_cLogExportProvider_pEnabled_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cLogExportProvider_pLocalFileExport_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cLogExportProvider_pLocalFileExport_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cLogExportProvider_pLocalFileExport_Label {
            get {
                return ResourceManager.GetString("LogExporter_cLogExportProvider_pLocalFileExport_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cLogExportProvider_PluginNotSupportedInCloudVaults {
            get {
                return ResourceManager.GetString("LogExporter_cLogExportProvider_PluginNotSupportedInCloudVaults", resourceCulture);
            }
        }
        
        public static string LogExporter_cLogExportProvider_PluginSelectedButNotDefined {
            get {
                return ResourceManager.GetString("LogExporter_cLogExportProvider_PluginSelectedButNotDefined", resourceCulture);
            }
        }
        
        public static string LogExporter_cLogExportProvider_pProviderType_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cLogExportProvider_pProviderType_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cLogExportProvider_pProviderType_Label {
            get {
                return ResourceManager.GetString("LogExporter_cLogExportProvider_pProviderType_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cLogExportProvider_pWebhookExport_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cLogExportProvider_pWebhookExport_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cLogExportProvider_pWebhookExport_Label {
            get {
                return ResourceManager.GetString("LogExporter_cLogExportProvider_pWebhookExport_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cLogExportProvider_RequireWhenFileExport_Description {
            get {
                return ResourceManager.GetString("LogExporter_cLogExportProvider_RequireWhenFileExport_Description", resourceCulture);
            }
        }
        
        public static string LogExporter_cRetentionPolicyConfiguration_ExpiresAfter_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cRetentionPolicyConfiguration_ExpiresAfter_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cRetentionPolicyConfiguration_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cRetentionPolicyConfiguration_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cRetentionPolicyConfiguration_Label {
            get {
                return ResourceManager.GetString("LogExporter_cRetentionPolicyConfiguration_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cRetentionPolicyConfiguration_pDays_Label {
            get {
                return ResourceManager.GetString("LogExporter_cRetentionPolicyConfiguration_pDays_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cRetentionPolicyConfiguration_pHours_Label {
            get {
                return ResourceManager.GetString("LogExporter_cRetentionPolicyConfiguration_pHours_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cRetentionPolicyConfiguration_pMinutes_Label {
            get {
                return ResourceManager.GetString("LogExporter_cRetentionPolicyConfiguration_pMinutes_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cRetentionPolicyConfiguration_pMonths_Label {
            get {
                return ResourceManager.GetString("LogExporter_cRetentionPolicyConfiguration_pMonths_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cRetentionPolicyConfiguration_pName_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cRetentionPolicyConfiguration_pName_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cRetentionPolicyConfiguration_pName_Label {
            get {
                return ResourceManager.GetString("LogExporter_cRetentionPolicyConfiguration_pName_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cRetentionPolicyConfiguration_pYears_Label {
            get {
                return ResourceManager.GetString("LogExporter_cRetentionPolicyConfiguration_pYears_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cSharedAccessPolicyConfiguration_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cSharedAccessPolicyConfiguration_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cSharedAccessPolicyConfiguration_Label {
            get {
                return ResourceManager.GetString("LogExporter_cSharedAccessPolicyConfiguration_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cSharedAccessPolicyConfiguration_pName_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cSharedAccessPolicyConfiguration_pName_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cSharedAccessPolicyConfiguration_pName_Label {
            get {
                return ResourceManager.GetString("LogExporter_cSharedAccessPolicyConfiguration_pName_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cSharedAccessPolicyConfiguration_pPermissions_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cSharedAccessPolicyConfiguration_pPermissions_HelpText", resourceCulture);
            }
        }
        
        public static string LogExporter_cSharedAccessPolicyConfiguration_pPermissions_Label {
            get {
                return ResourceManager.GetString("LogExporter_cSharedAccessPolicyConfiguration_pPermissions_Label", resourceCulture);
            }
        }
        
        public static string LogExporter_cSTraceableConfiguration_pEnableTrace_HelpText {
            get {
                return ResourceManager.GetString("LogExporter_cSTraceableConfiguration_pEnableTrace_HelpText", resourceCulture);
            }
        }
    }
}
