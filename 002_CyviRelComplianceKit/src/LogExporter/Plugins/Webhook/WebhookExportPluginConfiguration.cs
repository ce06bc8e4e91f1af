/*
 * Data-contract configuration for the webhook plugin, holding the endpoint URI, which the editor
 * shows as a string.
 */
using CyviRel.ComplianceKit.LogExporter.Common;
using CyviRel.ComplianceKit.LogExporter.Plugins.Common;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using System;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.LogExporter.Plugins.Webhook
{
    [DataContract]
    [JsonConfEditor(Label = "$$LogExporter_cWebhookExportPluginConfiguration_Label", HelpTextResourceId = "LogExporter_cWebhookExportPluginConfiguration_HelpText")]
    public class WebhookExportPluginConfiguration : ILogExportPluginConfiguration
    {
        [DataMember(Order = 5)]
        [JsonConfEditor(TypeEditor = "string", Label = "$$LogExporter_cWebhookExportPluginConfiguration_pEndpoint_Label", HelpTextResourceId = "LogExporter_cWebhookExportPluginConfiguration_pEndpoint_HelpText")]
        public Uri Endpoint { get; set; }

        public ExportPluginType PluginType => ExportPluginType.Webhook;

        /// <summary>
        /// The plugin keeps a reference to this instance and reads Endpoint from it on each store
        /// and validation.
        /// </summary>
        public ILogExportPlugin CreatePlugin(Vault vault)
        {
            return new WebhookExportPlugin(this);
        }
    }
}
