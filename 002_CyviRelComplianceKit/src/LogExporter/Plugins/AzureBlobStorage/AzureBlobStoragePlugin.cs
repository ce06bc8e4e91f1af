/*
 * Writes log events as XML blobs into an Azure Blob Storage container and finds exported blobs
 * again by event ID or event time. LoggingStart must run first: it parses the connection string
 * and fills the account, client and container fields that StoreEvent and both GetExportedNames
 * overloads use, and LoggingStop clears them. StoreEvent builds a flat, dot-joined blob name,
 * uploads the node text and stores EventTime, EventID and UserID as JSON-serialized metadata. The
 * GetExportedNames filters deserialize that same metadata. ValidateConfiguration builds its own
 * account and container from the configuration and does not touch the fields.
 */
using Microsoft.Azure;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using CyviRel.ComplianceKit.LogExporter.Common;
using CyviRel.ComplianceKit.LogExporter.Plugins.Common;
using Newtonsoft.Json;
using System;
using TR = CyviRel.ComplianceKit.Resources.TextResources;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CyviRel.VAF.Configuration;
using CyviRel.ComplianceKit.LogExporter.Plugins.AzureFileShare;
using System.Net;

namespace CyviRel.ComplianceKit.LogExporter.Plugins.AzureBlobStorage
{
    public class AzureBlobStoragePlugin : ILogExportPlugin
    {
        /// <summary>
        /// Set only by LoggingStart when the connection string parses; null after construction and
        /// after LoggingStop.
        /// </summary>
        private CloudStorageAccount cloudStorageAccount = null;
        private CloudBlobClient cloudBlobClient = null;
        private CloudBlobContainer cloudBlobContainer = null;

        private string VaultGuid { get; set; }
        private AzureBlobStorageConfiguration Config { get; set; }
        public AzureBlobStoragePlugin(AzureBlobStorageConfiguration config, string vaultGuid)
        {
            VaultGuid = vaultGuid;
            Config = config;
        }

        public string Name => "AzureBlobStoragePlugin";
        public CyviRel.ComplianceKit.LogExporter.Common.ExportPluginType PluginType => CyviRel.ComplianceKit.LogExporter.Common.ExportPluginType.AzureBlobStorage;

        /// <summary>
        /// Lists the container flat, with metadata, and keeps block blobs whose EventID lies
        /// between lowerId and upperId inclusive; the Where and Select filters run only when the
        /// caller enumerates the result.
        /// </summary>
        public IEnumerable<string> GetExportedNames(long lowerId, long upperId)
        {
            return cloudBlobContainer.ListBlobs(null, true, BlobListingDetails.Metadata).Where(blob =>
            {
                if (blob is CloudBlockBlob cbb)
                {
                    try
                    {
                        // The value is JSON text written by StoreEvent, e.g. eventId 42 is stored
                        // as "42"; a missing key or unparsable value throws and the catch drops
                        // that blob.
                        long id = JsonConvert.DeserializeObject<long>(cbb.Metadata["EventID"]);

                        return id >= lowerId && id <= upperId;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                // Blobs that are not block blobs are never matched.
                return false;
            }).Select(b => b.Uri.AbsoluteUri);
        }
        public IEnumerable<string> GetExportedNames(DateTime fromDate, DateTime toDate)
        {
            return cloudBlobContainer.ListBlobs(null, true, BlobListingDetails.Metadata).Where(blob =>
            {
                if (blob is CloudBlockBlob cbb)
                {
                    try
                    {
                        // Json.NET writes DateTime as a quoted ISO 8601 string, so the same
                        // serializer reads it back; both range ends are inclusive.
                        var time = JsonConvert.DeserializeObject<DateTime>(cbb.Metadata["EventTime"]);
                        return time >= fromDate && time <= toDate;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                return false;
            }).Select(b=>b.Uri.AbsoluteUri);
        }

        public string GetFilename(XElement node, long eventId, int userId)
        {
            return LogExporterUtil.GetFilename(node, eventId, userId);
        }

        public string[] GetPathSegmentsForEvent(DateTime eventTime, long eventId)
        {
            // StoreEvent joins these segments with dots, so they never become virtual folders.
            return LogExporterUtil.GetPathSegmentsForEvent(eventTime, eventId, 0);
        }

        public void LoggingStart()
        {
            // Adds TLS 1.2 to the process-wide protocol set without removing the others, so every
            // connection in the process is affected.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            if (CloudStorageAccount.TryParse(Config.ConnectionString, out cloudStorageAccount))
            {
                cloudBlobClient = cloudStorageAccount.CreateCloudBlobClient();
                // Getting the reference makes no request; whether the container exists is only
                // checked in ValidateConfiguration.
                cloudBlobContainer = cloudBlobClient.GetContainerReference(Config.ContainerName);
            }
        }

        public void LoggingStop()
        {
            cloudStorageAccount = null;
            cloudBlobClient = null;
            cloudBlobContainer = null;
        }

        public void StoreEvent(XElement node, long eventId, DateTime eventTime, int userId)
        {
            // Segments A, B, C and filename F give the blob name "A.B.C.F", placed at the
            // container root.
            var path = string.Join(".", GetPathSegmentsForEvent(eventTime, eventId));
            var filename = GetFilename(node, eventId, userId);

            string targetPath = path + "." + filename;

            CloudBlockBlob blob = cloudBlobContainer.GetBlockBlobReference(targetPath);
            blob.Properties.ContentType = "text/xml";
            blob.Properties.ContentEncoding = "UTF-8";
            // Values are JSON-serialized so that GetExportedNames can deserialize them with the
            // matching types.
            blob.Metadata.Add("EventTime", JsonConvert.SerializeObject(eventTime));
            blob.Metadata.Add("EventID", JsonConvert.SerializeObject(eventId));
            blob.Metadata.Add("UserID", JsonConvert.SerializeObject(userId));
            // Uploading replaces any blob with the same name and sends the content type, encoding
            // and metadata set above in the same request.
            blob.UploadText(node.ToString());
            // Exists makes an extra round trip to confirm the upload before the optional SAS step.
            if (!blob.Exists())
            {
                throw new Exception("Blob failed to create.");
            }

            // generate SAS token 
            if (Config.UsesSharedAccessPolicy && Config.SharedAccessPolicy != null)
            {
                SharedBlobAccessPolicyConfiguration sharedBlobAccessPolicy = Config.SharedAccessPolicy;
                // Zero permissions mean no SAS is built, even when a policy is configured.
                if (sharedBlobAccessPolicy.Permissions != 0)
                {
                    var policy = new SharedAccessBlobPolicy();
                    policy.Permissions = sharedBlobAccessPolicy.Permissions;

                    DateTime now = DateTime.UtcNow;
                    // The expiry comes from the policy configuration and is relative to the
                    // current UTC time.
                    DateTime expiryTimeLocal = sharedBlobAccessPolicy.GetExpiryDate(DateTime.UtcNow);
                    policy.SharedAccessStartTime = now;
                    policy.SharedAccessExpiryTime = expiryTimeLocal;

                    // The signature is a query string, so appending it to the blob URI gives a
                    // shareable address.
                    var sas = blob.Uri.AbsoluteUri + blob.GetSharedAccessSignature(policy);
                }
            }
        }

        /// <summary>
        /// Always records an informational, non-failing notice that the plugin is for testing, then
        /// checks that the connection string parses and that the container exists. Each problem is
        /// reported against its own field, and the method returns true only when neither check
        /// fails.
        /// </summary>
        public bool ValidateConfiguration(
            CyviRelAPI.Vault vault,
            IConfiguration moduleConfig,
            ValidationResultBase validationResult
        )
        {
            bool invalidConfiguration = false;

            validationResult.ReportCustomFailure(
                moduleConfig,
                TR.CustomFailureTypeConfiguration,
                Name,
                TR.LogExporter_PluginForTestingOnly,
                reportValueAsFailure: false
            );


            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            if (CloudStorageAccount.TryParse(Config.ConnectionString, out CloudStorageAccount storageAccount))
            {
                CloudBlobContainer container = storageAccount.CreateCloudBlobClient().GetContainerReference(Config.ContainerName);
                // Exists sends a request; network or authorization errors are not caught here and
                // reach the caller.
                if (!container.Exists())
                {
                    invalidConfiguration = true;
                    validationResult.ReportCustomFailure(
                    moduleConfig,
                    TR.CustomFailureTypeConfiguration,
                    "ContainerName",
                    string.Format(TR.LogExporter_cAzureBlobStoragePlugin_ContainerDoesNotExist, Config.ContainerName),
                    reportValueAsFailure: true
                );

                }
            }
            else
            {
                invalidConfiguration = true;
                validationResult.ReportCustomFailure(
                    moduleConfig,
                    TR.CustomFailureTypeConfiguration,
                    "ConnectionString",
                    TR.LogExporter_cAzureBlobStoragePlugin_ConnectionStringNotValid,
                    reportValueAsFailure: true
                );

            }

            return !invalidConfiguration;
        }
    }
}
