/*
 * Lists the export destinations a log exporter can be configured with.
 */
namespace CyviRel.ComplianceKit.LogExporter.Common
{
    using CyviRel.VAF.Configuration;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;


    /// <summary>
    /// StringEnumConverter writes member names, not numbers, into JSON, so a renamed member no
    /// longer matches previously saved text. LocalFileExport is the default because its value is
    /// zero, and AzureBlobStorage and Webhook are hidden in the editor.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ExportPluginType
    {
        // always default the first one to choose
        [JsonConfEditor(Label = "$$LogExporter_cLocalFileExportConfig_Label")]
        LocalFileExport,

        [JsonConfEditor(Label = "$$LogExporter_cAzureFileServiceConfiguration_Label")]
        AzureFileService,

        [JsonConfEditor(Label = "$$LogExporter_cAzureBlobStorageConfiguration_Label", Hidden = true)]
        AzureBlobStorage,

        [JsonConfEditor(Label = "$$LogExporter_cWebhookExportPluginConfiguration_Label", Hidden = true)]
        Webhook
    }
}
