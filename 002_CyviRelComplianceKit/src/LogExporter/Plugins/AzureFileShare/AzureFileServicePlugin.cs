using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Logging.NLog;
using CyviRel.VAF.Common;
using System.IO;
using System.Xml.Linq;
using System.Diagnostics;
using CyviRelAPI;

using CyviRel.ComplianceKit.LogExporter.Plugins.Common;
using CyviRel.ComplianceKit.LogExporter.Common;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Core;
using Microsoft.Azure.Storage.File;
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;
using CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.LogExporter.Plugins.AzureFileShare
{
	/// <summary>
	/// Exports each event as its own XML file below &lt;share&gt;/&lt;LogDirectory&gt;/&lt;vault
	/// guid&gt;, in date-based subfolders. LoggingStart must run before StoreEvent, because it sets
	/// the share and the vault directory.
	/// </summary>
	public class AzureFileServicePlugin : ILogExportPlugin, IExportedLogAccessSupport
	{
		public string Name
		{
			get
			{
				return "AzureFileServicePlugin";
			}
		}

		public ExportPluginType PluginType
		{
			get
			{
				return ExportPluginType.AzureFileService;
			}
		}

		/// <summary>
		/// Storage account.
		/// </summary>
		private CloudStorageAccount StorageAccount;

		/// <summary>
		/// File client.
		/// </summary>
		private CloudFileClient CloudFileClient;

		/// <summary>
		/// The file share.
		/// </summary>
		private CloudFileShare FileShare;

		/// <summary>
		/// The main directory of the file share.
		/// </summary>
		private CloudFileDirectory LogDirectory;

		/// <summary>
		/// Direcotry for the current vault.
		/// </summary>
		CloudFileDirectory VaultSpecificDirectory { get; set; }

		/// <summary>
		/// Configuration data for the API.
		/// </summary>
		AzureFileServicePluginConfiguration Config { get; set; }

		/// <summary>
		/// Guid of the current vault.
		/// </summary>
		private string VaultGuid { get; set; }

		/// <summary>
		/// Caches directory infos by full path.
		/// </summary>
		Dictionary<string, CloudFileDirectory> mapDirectories = new Dictionary<string, CloudFileDirectory>();

		/// <summary>
		/// Constructor.
		/// </summary>
		public AzureFileServicePlugin(AzureFileServicePluginConfiguration config, string vaultGuid)
		{
			this.Config = config;
			this.VaultGuid = vaultGuid;
		}

		/// <summary>
		/// Creates the directory for the event time.
		/// </summary>
		private CloudFileDirectory CreateDirectoryIfNotExists(DateTime eventTime, long eventId)
		{
			var folders = GetPathSegmentsForEvent(eventTime, eventId);
				
			return GetDirectoryForPath(folders.ToList());
		}

		/// <summary>
		/// Resolves the folder chain recursively from the vault directory down, creating each
		/// missing level. An empty or null list returns the vault directory itself.
		/// </summary>
		private CloudFileDirectory GetDirectoryForPath(List<string> folders)
		{
			if(folders == null || folders.Count == 0)
			{
				return VaultSpecificDirectory;				
			}
			CloudFileDirectory folderInfo;
			string path = string.Join("/", folders);
			if (mapDirectories.TryGetValue(path, out folderInfo))
			{
				return folderInfo;
			}

			// The parent is resolved first, so every level above this one exists before
			// CreateIfNotExists runs on it.
			string localFolder = folders.Last();
			var parentPath = new List<string>(folders);

			parentPath.RemoveAt(folders.Count - 1);
			var parentFolder = GetDirectoryForPath(parentPath);

			try
			{
				folderInfo = parentFolder.GetDirectoryReference(localFolder);
				folderInfo.CreateIfNotExists();
			}
			catch (StorageException ex)
			{
				// The retry is only made when a real parent level exists. It clears the cache so
				// that every level is created again, which keeps a stale cached parent from
				// failing forever. If the same error comes back, the retry repeats without bound.
				if (ex.RequestInformation.ErrorCode == "ParentNotFound" && parentPath.Count > 0)
				{
					// the server can cache folder structures and the folder seems to be deleted.
					// so we reset our died folder cache and try again.
					mapDirectories.Clear();
					return GetDirectoryForPath(folders);
				}

				throw;
			}

			// remove cache after 20 entries
			if (mapDirectories.Count > 20) mapDirectories.Clear();

			// The cache is cleared once it holds more than 20 entries, so it never keeps more than
			// 21 paths. Paths are joined with '/', so the same folder list always maps to the same
			// key.
			mapDirectories[path] = folderInfo;

			return folderInfo;
		}

		#region ILogExportPlugin implementation

		/// <summary>
		/// Called at the beginning of the logging process.
		/// This function opens the storage connection that is maintained during the logging process.
		/// </summary>
		public void LoggingStart()
		{
			// TLS 1.2 is ORed into the existing flags so that other protocols already enabled in
			// the process stay enabled.
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			this.StorageAccount = CloudStorageAccount.Parse(this.Config.ConnectionString);
			this.CloudFileClient = this.StorageAccount.CreateCloudFileClient();
			this.FileShare = this.CloudFileClient.GetShareReference(this.Config.ShareName);
			this.LogDirectory = this.FileShare.GetRootDirectoryReference();
			// Empty or slash-only parts of LogDirectory are skipped, so the default "/" puts vault
			// folders directly under the share root.
			this.VaultSpecificDirectory = GetDirectoryReference(this.LogDirectory, this.Config.LogDirectory, this.VaultGuid);
		}

		/// <summary>
		/// Called at the end of the logging process.
		/// Nothing to do at the moment.
		/// </summary>
		public void LoggingStop()
		{
		}

		/// <summary>
		/// The directory is created before the upload, so a failure in creating it is thrown before
		/// either catch block. That means no event log entry is written for it here.
		/// </summary>
		public void StoreEvent(XElement node, long eventId, DateTime eventTime, int userId)
		{
			var directory = CreateDirectoryIfNotExists(eventTime, eventId);
			var filename = GetFilename(node, eventId, userId);

			try
			{
				var file = directory.GetFileReference(filename);
				
				file.Properties.ContentType = "text/xml";
				file.Properties.ContentEncoding = "UTF-8";
				// The values are stored as JSON text because metadata only holds strings.
				// GetExportedNames reads them back with the same serializer, so both sides must
				// change together.
				file.Metadata.Add("EventTime", JsonConvert.SerializeObject(eventTime));
				file.Metadata.Add("EventID", JsonConvert.SerializeObject(eventId));
				file.Metadata.Add("UserID", JsonConvert.SerializeObject(userId));
				file.UploadText(node.ToString());
                // The file is checked again after the upload, so a missing result counts as a
                // failure and not as a silent success.
                if (!file.Exists())
                {
                    throw new Exception($"File creation failed. ({file.Uri})");
                }


				if (Config.UsesSharedAccessPolicy && Config.SharedAccessPolicy != null)
				{
					var sarConfig = Config.SharedAccessPolicy;
					if (sarConfig.Permissions != SharedAccessFilePermissions.None)
					{
						var sarPolicy = new SharedAccessFilePolicy();
						sarPolicy.Permissions = sarConfig.Permissions;
						var start = DateTime.UtcNow;
						var expire = sarConfig.GetExpiryDate(DateTime.UtcNow);
						sarPolicy.SharedAccessStartTime = start;
						sarPolicy.SharedAccessExpiryTime = expire;

						string sas = file.GetSharedAccessSignature(sarPolicy);
						string url = file.Uri.AbsoluteUri + sas;
					}
				}
			}
			catch (StorageException e)
			{
				var msg = $"Export of event '{eventId}' failed. An Azure storage exception was encountered." + "\n" + e.Message;
				SysUtils.ReportErrorMessageToEventLog(QMSCore.EventSourceId, msg, e, EventLogEntryType.Error);
				// remove exception from data to avoid serialization issues on some systems:
				e.RequestInformation.Exception = null;
				throw;
			}
			catch (Exception ex)
			{
				var msg = $"Export of event '{eventId}' failed.";
				SysUtils.ReportErrorMessageToEventLog(QMSCore.EventSourceId, msg, ex, EventLogEntryType.Error);
				throw;
			}
		}
		public string GetFilename(XElement node, long eventId, int userId)
		{
			return LogExporterUtil.GetFilename(node, eventId, userId);
		}

		/// <summary>
		/// Gets the path segments below the vault specific directory.
		/// </summary>
		public string[] GetPathSegmentsForEvent(DateTime eventTime, long eventId)
		{
			return LogExporterUtil.GetPathSegmentsForEvent(eventTime, eventId, Config.MaxPerFolder);
		}

		/// <summary>
		/// Returns true only when no required value is missing.
		/// </summary>
		public bool ValidateIsNotNullOrEmpty(IConfiguration moduleConfig, ValidationResultBase validationResult)
		{
			bool missing = false;

			// ConnectionString uses IsNullOrEmpty, while the other fields use IsNullOrWhiteSpace.
			// A connection string of only blanks therefore passes this check and fails later in
			// Parse.
			if (string.IsNullOrEmpty(Config.ConnectionString))
			{
				missing = true;
				validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, "ConnectionString", 
					string.Format(TextResources.LogExporter_cAzureFileServicePlugin_PropertyMustContainValue, "ConnectionString"), 
					doValidationNow: true);
			}

			if (string.IsNullOrWhiteSpace(Config.LogDirectory))
			{
				missing = true;
				validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, "LogDirectory", 
					string.Format(TextResources.LogExporter_cAzureFileServicePlugin_PropertyMustContainValue, "LogDirectory"), 
					doValidationNow: true);
			}

			if (string.IsNullOrWhiteSpace(Config.ShareName))
			{
				missing = true;
				validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, "ShareName", 
					string.Format(TextResources.LogExporter_cAzureFileServicePlugin_PropertyMustContainValue, "ShareName"), 
					doValidationNow: true);
			}

			if (Config.UsesSharedAccessPolicy)
			{
				if (Config.SharedAccessPolicy == null)
				{
					missing = true;
					validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, "SharedAccessPolicy",
					                                     string.Format(TextResources.LogExporter_cAzureFileServicePlugin_SapRequiredWhenEnabled, "SharedAccessPolicy"),
					                                     doValidationNow: true);
				}
				else if(Config.SharedAccessPolicy.Permissions == SharedAccessFilePermissions.None)
				{
					missing = true;
					validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, "Permissions",
														 string.Format(TextResources.LogExporter_cAzureFileServicePlugin_PropertyMustContainValue, "SharedAccessPolicy.Permissions"),
														 doValidationNow: true);
				}
			}

			return !missing;
		}

		/// <summary>
		/// Runs the empty-value checks first and then tries the live share. It creates the share,
		/// the log directory and the vault directory as side effects.
		/// </summary>
		public bool ValidateConfiguration(CyviRelAPI.Vault vault, IConfiguration moduleConfig, ValidationResultBase validationResult)
		{
			bool ok = ValidateIsNotNullOrEmpty(moduleConfig, validationResult);

			CloudStorageAccount csa = null;
			try
			{
				// Retrieve storage account from connection string.
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
				csa = CloudStorageAccount.Parse(this.Config.ConnectionString);				
			}
			catch(Exception e)
			{				
				ok = false;
				validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, "ConnectionString", e.Message, doValidationNow: true);
			}
			// The steps that need the network are skipped when a required value is missing or the
			// connection string cannot be parsed.
			if(csa != null && ok)
			{
				//Create the file client.
				CloudFileClient client = null;
				try
				{
					client = csa.CreateCloudFileClient();
				}
				catch(Exception e)
				{
					validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, Name, "Create Client - " + e.Message, doValidationNow: true);
					return false;
				}

				//Retrieve reference to a previously created share
				CloudFileShare share = null;
				try
				{
					share = client.GetShareReference(this.Config.ShareName);
				}
				catch(Exception e)
				{
					validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, Name, "Get Share - " + e.Message, doValidationNow: true);
					return false;
				}

				// create the share if it does not exist.
				try
				{
					// The share is created during validation, so a new configuration works without
					// setting it up by hand.
					share.CreateIfNotExists();
				}
				catch(Exception e)
				{
					validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, Name, "Create Share - " + e.Message, doValidationNow: true);
					return false;
				}

				if (share.Exists() == true)
				{
					//Get a reference to the directory created previously.
					CloudFileDirectory rootDir = share.GetRootDirectoryReference();
					CloudFileDirectory logDir = GetDirectoryReference(rootDir, this.Config.LogDirectory);
					try
					{
						// create the log directory if it does not exist.
						logDir.CreateIfNotExists();
					}
					catch(Exception e)
					{
						ok = false;
						validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, nameof(Config.LogDirectory), 
							string.Format(TextResources.LogExporter_cAzureFileServicePlugin_FailedToCreateLogDirectory, Config.LogDirectory, e.Message),
							doValidationNow: true);
					}

					// create the vault specific directory if it does not exist.
					var vaultLogDirectory = GetDirectoryReference(logDir, vault.GetGUID());
					try
					{
						vaultLogDirectory.CreateIfNotExists();
					}
					catch(Exception e)
					{
						ok = false;
						validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, nameof(Config.LogDirectory) + ".VaultGuid",
							string.Format(TextResources.LogExporter_cAzureFileServicePlugin_FailedToCreateLogDirectoryForVault, Config.LogDirectory, e.Message),
							doValidationNow: true);
					}

					// Check free space 
					try
					{
						var stats = share.GetStats();

						// Quota is in GB. As an example, a quota of 5 gives a limit of 5*1024*1024
						// = 5242880 KB. With 2 GB used (2097152 KB), free space is
						// (5242880-2097152)/1024 = 3072. That result is in MB even though it is
						// named KB, and the warning fires below 100.
						long usedSpaceKB = stats.UsageInBytes / 1024;
						long limitSpaceKB = share.Properties.Quota.GetValueOrDefault() * 1024 * 1024;
						long freeSpaceKB = (limitSpaceKB - usedSpaceKB) / 1024;

						// A share with no quota gives a limit of 0, and the space warning is
						// skipped. The warning is non-blocking, and any error in getting the stats
						// is ignored.
						if (limitSpaceKB > 0 && freeSpaceKB < 100)
						{
							validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, Name,
								String.Format(TextResources.AvailableSpace, Config.ShareName, freeSpaceKB), false);
						}
					}
					catch (Exception)
					{
					}

					// Sanity check, if the vault specific directory exists we are fine.
					if (ok)
					{
						if (vaultLogDirectory.Exists())
						{
							return true;
						}
					}

					// This point is only reached when an earlier step failed or the vault
					// directory is still missing after creation.
					ok = false;

					validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, nameof(Config.LogDirectory),
						"The log directory \"" + vaultLogDirectory.Uri.AbsoluteUri + "\" could not be created.",
						doValidationNow: true);
				}
				else
				{
					ok = false;

					validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, nameof(Config.ShareName),
						"The share \"" + this.Config.ShareName + "\" could not be created.",
						doValidationNow: true);
				}
			}			
			return ok;
		}

		/// <summary>
		/// Lists the vault directory and all of its subfolders, so files in the date subfolders are
		/// returned. Each file costs one extra request to fetch its metadata. A file without
		/// EventID metadata throws.
		/// </summary>
		public IEnumerable<string> GetExportedNames(long lowerId, long upperId)
		{
			var result = ListAllFiles(VaultSpecificDirectory);

			foreach (var item in result)
			{
				if (item is CloudFile cloudFile)
				{
					cloudFile.FetchAttributes();
					var eventId = JsonConvert.DeserializeObject<long>(cloudFile.Metadata["EventID"]);
					// Both bounds are inclusive.
					if (eventId >= lowerId && eventId <= upperId)
						yield return cloudFile.Uri.AbsoluteUri;
				}
			}
		}

		public IEnumerable<string> GetExportedNames(DateTime fromDate, DateTime toDate)
		{
			var result = ListAllFiles(VaultSpecificDirectory);

			foreach (var item in result)
			{
				if (item is CloudFile cloudFile)
				{
					cloudFile.FetchAttributes();
					var eventTime = JsonConvert.DeserializeObject<DateTime>(cloudFile.Metadata["EventTime"]);
					// Both bounds are inclusive. The comparison uses the DateTime values as they
					// were deserialized, without converting between Kind values.
					if (eventTime >= fromDate && eventTime <= toDate)
						yield return cloudFile.Uri.AbsoluteUri;
				}
			}
		}

		#endregion

		#region Helpers

		/// <summary>
		/// Returns the directory object for the given sub directory. If necessary the sub directory may contain multiple levels seperated by '/' or '\'.
		/// </summary>
		private CloudFileDirectory GetDirectoryReference(CloudFileDirectory dir, params string[] subDirectory)
		{
			foreach (var dirItem in subDirectory)
			{
				// Blanks and leading or trailing slashes are removed from each part. A part that
				// contains inner separators is still passed as a single reference name.
				var dirResolved = dirItem.Trim().Trim('/', '\\').Trim();
				if (!string.IsNullOrWhiteSpace(dirResolved))
				{
					dir = dir.GetDirectoryReference(dirResolved);
				}
			}

			return dir;
		}

		/// <summary>
		/// Returns the items of the given directory and of all its sub directories, without the directories themselves.
		/// </summary>
		private IEnumerable<IListFileItem> ListAllFiles(CloudFileDirectory dir)
		{
			foreach (var item in dir.ListFilesAndDirectories())
			{
				if (item is CloudFileDirectory subDir)
				{
					foreach (var subItem in ListAllFiles(subDir))
						yield return subItem;
				}
				else
				{
					yield return item;
				}
			}
		}

		public IExportedLogAccess CreateLogAccess()
		{
			return new AzureFileAccess(this.Config, this.VaultGuid);
		}
		#endregion
	}
}
