/*
 * Holds one log-export destination setting, where ProviderType picks one of four plugin
 * configurations and each configuration is a separate member in the configuration editor. Each
 * RequireWhen attribute pairs a configuration with a nested condition class. The editor evaluates
 * that class's JsPath against the sibling ProviderType, and its IsRequired makes the same check on
 * the object. ValidateConfiguration switches on ProviderType and reports a custom failure when the
 * selected configuration is null. Otherwise it builds the plugin from that configuration for the
 * vault and lets the plugin validate itself. Only the selected configuration is checked; the
 * others may stay filled in.
 */
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Logging;
using CyviRelAPI;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration.Validation;
using CyviRel.ComplianceKit.LogExporter.Plugins.LocalFileExport;
using CyviRel.ComplianceKit.LogExporter.Plugins.AzureFileShare;
using CyviRel.ComplianceKit.LogExporter.Common;
using CyviRel.ComplianceKit.LogExporter.Plugins.AzureBlobStorage;
using CyviRel.ComplianceKit.LogExporter.Plugins.Webhook;
using CyviRel.VAF.AppTasks;


namespace CyviRel.ComplianceKit.LogExporter
{
    /// <summary>
    /// NameMember makes the editor label each entry by its ProviderType value.
    /// </summary>
    [DataContract]
    [JsonConfEditor(Label = "$$LogExporter_cLogExportProvider_Label", HelpTextResourceId = nameof(Resources.TextResources.LogExporter_cLogExportProvider_HelpText), NameMember = nameof(ProviderType))]
    public class LogExportProvider
    {

        /// <summary>
        /// Enabled and ProviderType both use Order 0, and like every member here only vault owners
        /// may view or change it. The value defaults to true in code and in the editor.
        /// </summary>
        [DataMember(Order = 0)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultOwners, ViewBy = SecurityAttribute.UserLevel.VaultOwners)]
        [JsonConfEditor(DefaultValue = true, Label = "$$" + nameof(Resources.TextResources.LogExporter_cLogExportProvider_pEnabled_Label), HelpTextResourceId = nameof(Resources.TextResources.LogExporter_cLogExportProvider_pEnabled_HelpText))]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Selects the destination; ValidateConfiguration and all four condition classes read this
        /// value to decide which configuration matters.
        /// </summary>
        [DataMember(Order = 0)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultOwners, ViewBy = SecurityAttribute.UserLevel.VaultOwners)]
        [JsonConfEditor(Label = "$$" + nameof(Resources.TextResources.LogExporter_cLogExportProvider_pProviderType_Label), HelpTextResourceId = nameof(Resources.TextResources.LogExporter_cLogExportProvider_pProviderType_HelpText))]
        public ExportPluginType ProviderType { get; set; }

        /// <summary>
        /// Becomes required only while ProviderType is LocalFileExport and this member is null, per
        /// RequireWhenLocalFileExport.
        /// </summary>
        [DataMember(Order = 1)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultOwners, ViewBy = SecurityAttribute.UserLevel.VaultOwners)]
        [RequireWhen(true, typeof(RequireWhenLocalFileExport))]
        [JsonConfEditor(Label = "$$" + nameof(Resources.TextResources.LogExporter_cLogExportProvider_pLocalFileExport_Label), HelpTextResourceId = nameof(Resources.TextResources.LogExporter_cLogExportProvider_pLocalFileExport_HelpText))]
        public LocalFileExportConfig LocalFileExport { get; set; }

        /// <summary>
        /// Required under the same rule as LocalFileExport, but for ProviderType AzureFileService.
        /// </summary>
        [DataMember(Order = 2)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultOwners, ViewBy = SecurityAttribute.UserLevel.VaultOwners)]
        [RequireWhen(true, typeof(RequireWhenAzureFileExport))]
        [JsonConfEditor(Label = "$$" + nameof(Resources.TextResources.LogExporter_cLogExportProvider_pAzureFileExport_Label), HelpTextResourceId = nameof(Resources.TextResources.LogExporter_cLogExportProvider_pAzureFileExport_HelpText))]
        public AzureFileServicePluginConfiguration AzureFileExport { get; set; }

        /// <summary>
        /// Required only when ProviderType is AzureBlobStorage and this member is null.
        /// </summary>
        [DataMember(Order = 3)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultOwners, ViewBy = SecurityAttribute.UserLevel.VaultOwners)]
        [RequireWhen(true, typeof(RequireWhenAzureBlobExport))]
        [JsonConfEditor(Label = "$$" + nameof(Resources.TextResources.LogExporter_cLogExportProvider_pAzureBlobExport_Label), HelpTextResourceId = nameof(Resources.TextResources.LogExporter_cLogExportProvider_pAzureBlobExport_HelpText))]
        public AzureBlobStorageConfiguration AzureBlobExport { get; set; }

        /// <summary>
        /// Required only when ProviderType is Webhook and this member is null.
        /// </summary>
        [DataMember(Order = 4)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultOwners, ViewBy = SecurityAttribute.UserLevel.VaultOwners)]
        [RequireWhen(true, typeof(RequireWhenWebhookExport))]
        [JsonConfEditor(Label = "$$" + nameof(Resources.TextResources.LogExporter_cLogExportProvider_pWebhookExport_Label), HelpTextResourceId = nameof(Resources.TextResources.LogExporter_cLogExportProvider_pWebhookExport_HelpText))]
        public WebhookExportPluginConfiguration WebhookExport { get; set; }


        /// <summary>
        /// See if the config was set correctly
        /// </summary>
        /// <param name="vault"><see cref="CyviRelAPI.Vault"/></param>
        /// <param name="validationResult"/>
        /// <param name="moduleConfig"/>
        /// <returns><c>true</c> if valid, otherwise <c>false</c>.</returns>
        internal bool ValidateConfiguration(CyviRelAPI.Vault vault, ValidationResultBase validationResult, IConfiguration moduleConfig)
        {

            // Set only when a created plugin's own validation returns false; a missing
            // configuration is reported through validationResult but leaves this false.
            bool failure = false;
            // A ProviderType value matching none of the four cases runs no check, and the method
            // returns true.
            switch (this.ProviderType)
            {
                case ExportPluginType.LocalFileExport:

                    // Example: ProviderType LocalFileExport with LocalFileExport null reports a
                    // failure under the key LocalFileExport with the formatted message. The break
                    // then leaves failure false, and the method returns true.
                    if (this.LocalFileExport is null)
                    {
                        validationResult.ReportCustomFailure(
                            moduleConfig,
                            Resources.TextResources.CustomFailureTypeConfiguration,
                            "LocalFileExport",
                            string.Format(Resources.TextResources.LogExporter_cLogExportProvider_PluginSelectedButNotDefined, "LocalFileExport"),
                            true
                        );
                    }
                    else if (!this.LocalFileExport.CreatePlugin(vault).ValidateConfiguration(vault, moduleConfig, validationResult))
                    {
                        // CreatePlugin is called anew on each validation; a false result from the
                        // plugin's ValidateConfiguration, which also receives validationResult,
                        // marks the provider invalid.
                        failure = true;
                    }

                    break;
                case ExportPluginType.AzureFileService:
                   

                    // Same pattern as the local case: a null AzureFileExport is reported under its
                    // own key without setting failure.
                    if (this.AzureFileExport is null)
                    {
                        validationResult.ReportCustomFailure(
                            moduleConfig,
                            Resources.TextResources.CustomFailureTypeConfiguration,
                            "AzureFileExport",
                            string.Format(Resources.TextResources.LogExporter_cLogExportProvider_PluginSelectedButNotDefined, "AzureFileExport"),
                            true
                        );
                    }
                    else if (!this.AzureFileExport.CreatePlugin(vault).ValidateConfiguration(vault, moduleConfig, validationResult))
                    {
                        failure = true;
                    }
                    break;
                case ExportPluginType.AzureBlobStorage:

                    // A null AzureBlobExport is reported with the key AzureBlobExport; otherwise
                    // the blob plugin validates itself.
                    if (this.AzureBlobExport is null)
                    {
                        validationResult.ReportCustomFailure(
                            moduleConfig,
                            Resources.TextResources.CustomFailureTypeConfiguration,
                            "AzureBlobExport",
                            string.Format(Resources.TextResources.LogExporter_cLogExportProvider_PluginSelectedButNotDefined, "AzureBlobExport"),
                            true
                        );
                    }
                    else if (!this.AzureBlobExport.CreatePlugin(vault).ValidateConfiguration(vault, moduleConfig, validationResult))
                    {
                        failure = true;
                    }

                    break;
                case ExportPluginType.Webhook:

                    // A null WebhookExport is reported with the key WebhookExport; otherwise the
                    // webhook plugin validates itself.
                    if (this.WebhookExport is null)
                    {
                        validationResult.ReportCustomFailure(
                            moduleConfig,
                            Resources.TextResources.CustomFailureTypeConfiguration,
                            "WebhookExport",
                            string.Format(Resources.TextResources.LogExporter_cLogExportProvider_PluginSelectedButNotDefined, "WebhookExport"),
                            true
                        );
                    }
                    else if (!this.WebhookExport.CreatePlugin(vault).ValidateConfiguration(vault, moduleConfig, validationResult))
                    {
                        failure = true;
                    }

                    break;
            }

            // True means no created plugin rejected its configuration.
            return !failure;
        }

        /// <summary>
        /// Condition for LocalFileExport: Description feeds the local file config label into a
        /// resource format string, JsPath is the editor-side rule, and IsRequired is the matching
        /// check on the object.
        /// </summary>
        private class RequireWhenLocalFileExport : IConditionalRequirement
        {
            public string Description => string.Format(
                Resources.TextResources.LogExporter_cLogExportProvider_RequireWhenFileExport_Description,
                Resources.TextResources.LogExporter_cLocalFileExportConfig_Label);

            /// <summary>
            /// The editor expression looks among the parent's children for key ProviderType whose
            /// value equals the enum member name, here LocalFileExport, so it matches only when
            /// ProviderType is held as that name text.
            /// </summary>
            public string JsPath => ".parent{ ._children{ .key == 'ProviderType' && .value == '" + ExportPluginType.LocalFileExport.ToString() + "' } }";

            public bool IsRequired(object conf)
            {
                // The cast throws InvalidCastException if conf is anything but a
                // LogExportProvider.
                var logExportProvider = (LogExportProvider)conf;

                // Example: LocalFileExport selected with its config null gives true; with the
                // config set, or with another type selected, it gives false.
                return logExportProvider.ProviderType == ExportPluginType.LocalFileExport && logExportProvider.LocalFileExport == null;
            }
        }

        /// <summary>
        /// Condition for AzureFileExport; Description is a resource string used as is, with no
        /// formatting.
        /// </summary>
        private class RequireWhenAzureFileExport : IConditionalRequirement
        {
            public string Description => Resources.TextResources.LogExporter_RequireWhenAzureFileExport_Description;

            /// <summary>
            /// Compares against the enum member name AzureFileService, not the property name
            /// AzureFileExport.
            /// </summary>
            public string JsPath => ".parent{ ._children{ .key == 'ProviderType' && .value == '" + ExportPluginType.AzureFileService.ToString() + "' } }";

            public bool IsRequired(object conf)
            {
                var logExportProvider = (LogExportProvider)conf;

                // True only for AzureFileService selected with no AzureFileExport configuration.
                return logExportProvider.ProviderType == ExportPluginType.AzureFileService && logExportProvider.AzureFileExport == null;
            }
        }

        /// <summary>
        /// Condition for AzureBlobExport, built like the Azure file condition.
        /// </summary>
        private class RequireWhenAzureBlobExport : IConditionalRequirement
        {
            public string Description => Resources.TextResources.LogExporter_RequireWhenAzureBlobExport_Description;

            /// <summary>
            /// Compares against the enum member name AzureBlobStorage.
            /// </summary>
            public string JsPath => ".parent{ ._children{ .key == 'ProviderType' && .value == '" + ExportPluginType.AzureBlobStorage.ToString() + "' } }";

            public bool IsRequired(object conf)
            {
                var logExportProvider = (LogExportProvider)conf;

                // True only for AzureBlobStorage selected with AzureBlobExport null.
                return logExportProvider.ProviderType == ExportPluginType.AzureBlobStorage && logExportProvider.AzureBlobExport == null;
            }
        }

        /// <summary>
        /// Condition for WebhookExport, built like the Azure conditions.
        /// </summary>
        private class RequireWhenWebhookExport : IConditionalRequirement
        {
            public string Description => Resources.TextResources.LogExporter_RequireWhenWebhookExport_Description;

            /// <summary>
            /// Matches when the sibling ProviderType value is the text Webhook.
            /// </summary>
            public string JsPath => ".parent{ ._children{ .key == 'ProviderType' && .value == '" + ExportPluginType.Webhook.ToString() + "' } }";

            public bool IsRequired(object conf)
            {
                var logExportProvider = (LogExportProvider)conf;

                // True only for Webhook selected with WebhookExport null.
                return logExportProvider.ProviderType == ExportPluginType.Webhook && logExportProvider.WebhookExport == null;
            }
        }
    }
}
