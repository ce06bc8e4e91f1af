using System;
using System.Collections.Generic;
using System.Timers;

using CyviRel.VAF;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.JsonEditor;
using CyviRel.VAF.Configuration.Logging;
using CyviRel.VAF.Configuration.Logging.NLog;
using CyviRel.VAF.Configuration.Logging.NLog.Configuration;
using static CyviRel.VAF.Configuration.SecurityAttribute;
using CyviRel.VAF.Core;
using CyviRelAPI;

using CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.QMS_Core
{
	/// <summary>
	/// Overall management of logging for the CK.
	/// </summary>
	public class CkLogController
	{
		/// <summary>
		/// The NVS namepace for the Logging configuration,
		/// inside the ComplianceKit.Instance named values.
		/// </summary>
		public const string NvsNs = "CyviRel.ComplianceKit.Logging";

		/// <summary>
		/// The type for broadcasts configuration updates.
		/// </summary>
		public const string ConfSavedBroadcastType = "logging-conf-saved";

		/// <summary>
		/// Allow the configuration to be read from an instance.
		/// </summary>
		public NLogLoggingConfiguration Configuration => LogManager.Current?.Configuration as NLogLoggingConfiguration;

		/// <summary>
		/// Manager for the logging configuration's storage.
		/// </summary>
		private SecureConfigurationManager<NLogLoggingConfiguration> ConfManager { get; } =
			new SecureConfigurationManager<NLogLoggingConfiguration>(NvsNs, "configuration", UserLevel.SysAdmin, TextResources.ResourceManager);

		/// <summary>
		/// When the logging configuration was last updated in this instance from the vault,
		/// or set by the save method.
		/// </summary>
		public DateTime LastUpdated { get; set; }

		/// <summary>
		/// Lock for updating the configuration.
		/// </summary>
		private readonly object logConfLock = new object();

		/// <summary>
		/// Controller for logging in the CK.
		/// </summary>
		/// <param name="vault"></param>
		public CkLogController(Vault vault)
		{
			// define our module log categories.
			DefineModuleLogCategory("CK_MANAGED_PROPERTIES", new[] { "CyviRel.ComplianceKit.ManagedProperties.*" }, TextResources.LogCategory_ManagedProperties_Label, TextResources.LogCategory_ManagedProperties_Helptext);
			// DefineModuleLogCategory skips categories that already exist, so building this
			// controller again does not define any category twice.
			DefineModuleLogCategory("CK_PDF_PROCESSOR", new[] { "CyviRel.ComplianceKit.PDFProcessor.*" }, TextResources.LogCategory_PdfProcessor_Label, TextResources.LogCategory_PdfProcessor_Helptext);
			DefineModuleLogCategory("CK_USER_SYNCHRONIZATION", new[] { "CyviRel.ComplianceKit.UserSynchronization.*" }, TextResources.LogCategory_UserSync_Label, TextResources.LogCategory_UserSync_Helptext);
			DefineModuleLogCategory("CK_CONTROLLED_PRINTING", new[] { "CyviRel.ComplianceKit.ControlledPrinting.*" }, TextResources.LogCategory_ControlledPrinting_Label, TextResources.LogCategory_ControlledPrinting_Helptext);

			// load the configuration
			var config = this.LoadConfiguration(vault);

			// ensure the CK is using the CK log manager
			LogManager.Current = new CkLogManager();

			// initialize the log manager
			LogManager.Initialize(vault, config);

			// record when the configuration was last refreshed
			this.LastUpdated = DateTime.UtcNow;
		}

		/// <summary>
		/// Defines a log category for a given module or submodule.
		/// </summary>
		private void DefineModuleLogCategory(string logCategoryId, IEnumerable<string> loggers, string label, string helptext)
		{
			if (!LogCategory.IsDefined(logCategoryId))
			{
				LogCategory.Define(logCategoryId, null, loggers, label, helptext);
			}
		}

		/// <summary>
		/// Loads the logging configuration.
		/// </summary>
		private NLogLoggingConfiguration LoadConfiguration(Vault vault)
		{
			// load the configuration json text
			var configJson = this.ConfManager.LoadText(vault);
			// Missing or blank text becomes "{}", so deserialization produces a configuration with
			// default values instead of failing on empty input.
			if (string.IsNullOrWhiteSpace(configJson))
			{
				// if the configuration is null, then just use an empty JSON value
				configJson = "{}";
			}

			// parse it as JSON and return it
			try
			{
				// A parse failure is written to the event log and replaced with a default
				// configuration, so logging still starts when the stored JSON is bad.
				return this.ConfManager.Deserialize(configJson);
			}
			catch (Exception e)
			{
				SysUtils.ReportErrorToEventLog("Failed to load logging configuration.", e);

				// an invalid configuration overrides it with a default configuration
				return new NLogLoggingConfiguration();
			}
		}

		/// <summary>
		/// Loads the configuration with all data removed.
		/// </summary>
		public string LoadRedactedText(IConfigurationRequestContext context)
		{
			// The redacted text is meant for display and editing. It is paired with
			// SaveRedactedConfiguration, which keeps the secured values as they are.
			return this.ConfManager.LoadRedactedText(context);
		}

		/// <summary>
		/// Deserializes JSON to a configuration object.
		/// </summary>
		/// <param name="configJson"></param>
		public NLogLoggingConfiguration Deserialize(string configJson)
		{
			return ConfManager.Deserialize(configJson);
		}

		/// <summary>
		/// Saves the configuration with the secured values kept as-is.
		/// </summary>
		public void SaveRedactedConfiguration(IVaultTransactionRunner transactionRunner, TaskManager taskManager, UserLevel userLevel, string configJson)
		{
			// The lock serializes this save with UpdateConfigurationFromVault, so a
			// broadcast-driven reload cannot interleave with a local save.
			lock (this.logConfLock)
			{
				// This is assigned inside the transaction callback and read after Run returns. If
				// Run throws, the local configuration and LastUpdated stay unchanged.
				NLogLoggingConfiguration savedConf = null;

				// Run the save through a synchronous job so that it is clear when it fails,
				// and to prevent deadlock issues.
				transactionRunner.Run((v) =>
				{
					// save the configuration
					savedConf = this.ConfManager.SaveRedactedText(v, userLevel, configJson);

					// send a broadcast for the configuration
					taskManager.SendBroadcast(v, CkLogController.ConfSavedBroadcastType);
				});

				// update this instance's configuration
				LogManager.UpdateConfiguration(savedConf);

				// record the time the configuration was last updated
				this.LastUpdated = DateTime.UtcNow;
			}
		}

		/// <summary>
		/// Gets the schema for the configuration.
		/// </summary>
		/// <returns></returns>
		public Schema GetConfigurationSchema(IConfigurationRequestContext context)
		{
			return this.ConfManager.GetSchema(context);
		}

		/// <summary>
		/// Attempts to reload the configuration from the vault.
		/// </summary>
		/// <returns></returns>
		public void UpdateConfigurationFromVault(Vault vault, DateTime lastUpdated)
		{
			// Errors are logged rather than rethrown, so a failed reload leaves the current
			// logging configuration in place.
			try
			{
				lock (this.logConfLock)
				{
					// if the configuration has been updated, no need do anything
					if (this.LastUpdated > lastUpdated)
					{
						// A local save or reload newer than the given timestamp already holds the
						// latest configuration, so reloading here could replace it with older
						// data.
						return;
					}

					// update the configuration
					LogManager.UpdateConfiguration(this.LoadConfiguration(vault));

					// record the time the configuration was last updated
					this.LastUpdated = DateTime.UtcNow;
				}
			}
			catch (Exception e)
			{
				SysUtils.ReportErrorToEventLog("Failed to update logging configuration.", e);
			}
		}

		/// <summary>
		/// Returns the path to which logs should be writtin when
		/// no logging configuration exists. This default value
		/// cannot be configured, and must be set in an environment variable.
		/// </summary>
		public string GetDefaultLogPath()
		{
			// Only the process-level variable is read. This returns null when the variable is not
			// set.
			return Environment.GetEnvironmentVariable("MFAPPLOGDIR", EnvironmentVariableTarget.Process);
		}

		/// <summary>
		/// Stops logging processes on the current instance.
		/// </summary>
		public void Shutdown()
		{
			LogManager.Shutdown();
		}
	}
}
