/*
 * Describes one Azure Blob Storage export target as a data contract whose members the
 * configuration editor shows, labels and checks through attributes. CreatePlugin turns it into a
 * working exporter by handing itself and the vault's GUID to AzureBlobStoragePlugin. The container
 * name and connection string are marked required, while the shared access policy settings are
 * hidden from the editor.
 */
using CyviRel.ComplianceKit.LogExporter.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Validation;
using CyviRel.ComplianceKit.LogExporter.Plugins.Common;
using CyviRel.ComplianceKit.LogExporter.Plugins.AzureFileShare;
using CyviRelAPI;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.LogExporter.Plugins.AzureBlobStorage
{
    [JsonConfEditor(Label = "$$LogExporter_cAzureBlobStorageConfiguration_Label",
        HelpTextResourceId = "LogExporter_cAzureBlobStorageConfiguration_HelpText",
        NameMember = nameof(ContainerName))]
    [DataContract]
    public class AzureBlobStorageConfiguration : ILogExportPluginConfiguration, IUsesSharedAccessPolicy
    {
        [JsonConfEditor(Label = "$$LogExporter_cAzureBlobStorageConfiguration_pContainerName_Label",
            HelpTextResourceId = "LogExporter_cAzureBlobStorageConfiguration_pContainerName_HelpText",
            IsRequired = true)]
        [DataMember(Order = 0)]
        public string ContainerName { get; set; }


        [JsonConfEditor(Label = "$$LogExporter_cAzureBlobStorageConfiguration_pConnectionString_Label",
            HelpTextResourceId = "LogExporter_cAzureBlobStorageConfiguration_pConnectionString_HelpText",
            IsRequired = true)]
        [DataMember(Order = 1)]
        public string ConnectionString { get; set; }

        /// <summary>
        /// Hidden from the editor and false by default; it is part of the IUsesSharedAccessPolicy
        /// contract this class implements.
        /// </summary>
        [DataMember(Order = 2)]
        [JsonConfEditor(Hidden = true,
            DefaultValue = false,
            Label = "$$LogExporter_cAzureBlobStorageConfiguration_pUsesSharedAccessPolicy_Label",
            HelpTextResourceId = "LogExporter_cAzureBlobStorageConfiguration_pUsesSharedAccessPolicy_HelpText")]
        public bool UsesSharedAccessPolicy { get; set; }

        /// <summary>
        /// RequireWhen ties whether this value is required to the
        /// RequireWhenSharedAccessPolicyIsInUse condition type, so it is not required in every
        /// case.
        /// </summary>
        [DataMember(Order = 3)]
        [JsonConfEditor(Label = "$$LogExporter_cAzureBlobStorageConfiguration_pSharedAccessPolicy_Label",
            HelpTextResourceId = "LogExporter_cAzureBlobStorageConfiguration_pSharedAccessPolicy_HelpText",
            Hidden = true)]
        [RequireWhen(true, typeof(RequireWhenSharedAccessPolicyIsInUse))]
        public SharedBlobAccessPolicyConfiguration SharedAccessPolicy { get; set; }


        public ExportPluginType PluginType => ExportPluginType.AzureBlobStorage;
        /// <summary>
        /// Each call creates a new plugin bound to this configuration object and to the given
        /// vault's GUID.
        /// </summary>
        public ILogExportPlugin CreatePlugin(Vault vault)
        {
            return new AzureBlobStoragePlugin(this, vault.GetGUID());
        }
    }
}
