/*
 * Holds the settings that AzureFileServicePlugin reads when it connects, stores events and
 * validates, and is serialized as a data contract in member order. CreatePlugin binds these
 * settings to one vault's GUID, so that vault's events go below LogDirectory in the share. The
 * default LogDirectory "/" is trimmed away by the plugin's GetDirectoryReference, so events then
 * go into a vault folder at the share root.
 */
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Logging.NLog;
using CyviRel.ComplianceKit.LogExporter.Plugins.Common;
using CyviRel.VAF.Configuration.Validation;
using CyviRel.ComplianceKit.LogExporter.Common;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.File;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.LogExporter.Plugins.AzureFileShare
{
	[JsonConfEditor(Label = "$$LogExporter_cAzureFileServiceConfiguration_Label",
		HelpTextResourceId = "LogExporter_cAzureFileServiceConfiguration_HelpText",
		NameMember = nameof(ShareName)
		)]
	[DataContract]
	public class AzureFileServicePluginConfiguration : ILogExportPluginConfiguration, IUsesSharedAccessPolicy
	{
		/// <summary>
		/// Defines the configured plugin.
		/// </summary>
		public ExportPluginType PluginType
		{
			get
			{
				// Matches the plugin's own PluginType, so configuration and plugin report the same
				// kind.
				return ExportPluginType.AzureFileService;
			}
		}

		/// <summary>
		/// Gets or sets the connection string.
		/// </summary>
		[DataMember(Order = 0)]
		[JsonConfEditor(Label = "$$LogExporter_cAzureFileServiceConfiguration_pConnectionString_Label",
			HelpTextResourceId = "LogExporter_cAzureFileServiceConfiguration_pConnectionString_HelpText",
			IsRequired = true
			)]
		[Security(ViewBy = SecurityAttribute.UserLevel.SystemAdmin, ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		public string ConnectionString
		{
			// Parsed with CloudStorageAccount.Parse in both LoggingStart and
			// ValidateConfiguration; an empty value is reported as a validation failure.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the name of the share.
		/// </summary>
		[DataMember(Order = 1)]
		[JsonConfEditor(Label = "$$LogExporter_cAzureFileServiceConfiguration_pShareName_Label",
			HelpTextResourceId = "LogExporter_cAzureFileServiceConfiguration_pShareName_HelpText",
			IsRequired = true
			)]
		public string ShareName
		{
			// Validation creates the share if it is missing, while LoggingStart only takes a
			// reference to it.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the log directory.
		/// </summary>
		[DataMember(Order = 2)]
		[JsonConfEditor(Label = "$$LogExporter_cAzureFileServiceConfiguration_pLogDirectory_Label",
			HelpTextResourceId = "LogExporter_cAzureFileServiceConfiguration_pLogDirectory_HelpText",
			DefaultValue = "/"
			)]
		public string LogDirectory { get; set; } = "/";

		/// <summary>
		/// Passed to LogExporterUtil.GetPathSegmentsForEvent to decide how events are split into
		/// subfolders.
		/// </summary>
		[DataMember(Order = 4)]
		[JsonConfEditor(Label = "$$LogExporter_cAzureFileServiceConfiguration_pMaxPerFolder_Label",
			HelpTextResourceId = "LogExporter_cAzureFileServiceConfiguration_pMaxPerFolder_HelpText",
			DefaultValue = 1000)]
		public int MaxPerFolder { get; set; } = 1000;

		/// <summary>
		/// When true, validation needs a non-null SharedAccessPolicy whose Permissions are not
		/// None, and StoreEvent then builds a signature for each file.
		/// </summary>
		[DataMember(Order = 5)]
		[JsonConfEditor(Label = "$$LogExporter_cAzureFileServiceConfiguration_pUsesSharedAccessPolicy_Label",
			HelpTextResourceId = "LogExporter_cAzureFileServiceConfiguration_pUsesSharedAccessPolicy_HelpText",
			Hidden = true, DefaultValue = false)]
		public bool UsesSharedAccessPolicy { get; set; }

		[DataMember(Order = 6)]
		[JsonConfEditor(Label = "$$LogExporter_cAzureFileServiceConfiguration_pSharedAccessPolicy_Label",
			HelpTextResourceId = "LogExporter_cAzureFileServiceConfiguration_pSharedAccessPolicy_HelpText",
			Hidden = true, DefaultValue = false)]
		[RequireWhen(true, typeof(RequireWhenSharedAccessPolicyIsInUse))]
		public SharedFileAccessPolicyConfiguration SharedAccessPolicy { get; set; }


		public ILogExportPlugin CreatePlugin(Vault vault)
		{
			// The plugin opens no connection here; LoggingStart must run before StoreEvent.
			return new AzureFileServicePlugin(this, vault.GetGUID());
		}
	}
}
