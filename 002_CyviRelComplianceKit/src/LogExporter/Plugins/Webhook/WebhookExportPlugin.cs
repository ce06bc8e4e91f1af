/*
 * Sends each exported event to a configured HTTP endpoint as a form POST. The form's "payload"
 * field holds ExportedEventData as JSON. Filename and path helpers delegate to LogExporterUtil,
 * start and stop do nothing, and the exported-name lookups throw NotImplementedException.
 * Validation always adds a testing-only notice and blocks the configuration when the endpoint text
 * does not start with "https".
 */
using CyviRel.ComplianceKit.LogExporter.Common;
using CyviRel.ComplianceKit.LogExporter.Plugins.Common;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Dynamic;
using System.Net.Mail;
using System.Net.Sockets;
using System.Xml.Linq;

namespace CyviRel.ComplianceKit.LogExporter.Plugins.Webhook
{
    public class ExportedEventData
    {
        public string Xml { get; set; }
        public long EventId { get; set; }
        public DateTime EventTime { get; set; }
        public int UserId { get; set; }

        /// <summary>
        /// A parameterless constructor lets a serializer create an empty instance and fill its
        /// properties.
        /// </summary>
        public ExportedEventData() { }
        public ExportedEventData(XElement node, long eventId, DateTime eventTime, int userId)
        {
            // The event is carried as XML text inside the JSON, not as nested JSON.
            Xml = node.ToString();
            EventId = eventId;
            EventTime = eventTime;
            UserId = userId;
        }
    }

    public class WebhookExportPlugin : ILogExportPlugin
    {
        private WebhookExportPluginConfiguration Config;

        public WebhookExportPlugin(WebhookExportPluginConfiguration config)
        {
            Config = config;
        }

        public string Name => nameof(WebhookExportPlugin);

        public ExportPluginType PluginType => ExportPluginType.Webhook;

        public void LoggingStart()
        {
            
        }

        public void LoggingStop()
        {

        }

        public string GetFilename(XElement node, long eventId, int userId)
        {
            return LogExporterUtil.GetFilename(node, eventId, userId);
        }

        public string[] GetPathSegmentsForEvent(DateTime eventTime, long eventId)
        {
            return LogExporterUtil.GetPathSegmentsForEvent(eventTime, eventId, 0);
        }

        public void StoreEvent(XElement node, long eventId, DateTime eventTime, int userId)
        {
            // A new WebClient is created and disposed for each event. A failed upload throws to
            // the caller instead of being retried here.
            using (System.Net.WebClient webClient = new System.Net.WebClient())
            {
                var nvc = new NameValueCollection();
                nvc["payload"] = Newtonsoft.Json.JsonConvert.SerializeObject(new ExportedEventData(node, eventId, eventTime, userId));
                webClient.UploadValues(Config.Endpoint.AbsoluteUri, "POST", nvc);
            }
        }

        public bool ValidateConfiguration(Vault vault, IConfiguration moduleConfig, ValidationResultBase validationResult)
        {
            bool blockVaultConfig = false;
            // Reported on every validation, whatever the endpoint.
            validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, Name,
                TextResources.LogExporter_PluginForTestingOnly, false);

            // A missing endpoint becomes an empty string, which then fails the https check.
            // OriginalString is the text as configured.
            string endpoint = Config.Endpoint?.OriginalString ?? string.Empty;
            if (!endpoint.ToLower().StartsWith("https"))
            {
                blockVaultConfig = true;
                validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, "Endpoint", string.Format(TextResources.Validation_EndpointMustUseHTTPS, endpoint), true);
            }
            return !blockVaultConfig;
        }

        public IEnumerable<string> GetExportedNames(long lowerId, long upperId)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<string> GetExportedNames(DateTime fromDate, DateTime toDate)
        {
            throw new NotImplementedException();
        }
    }
}
