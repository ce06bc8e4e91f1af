using CyviRelAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.IO;

namespace CyviRel.ComplianceKit
{
	/// <summary>
	/// This class contains the global configuration settings set by administrators in either of the following ways:
	/// (1) by accessing and modifying the settings stored in the Named Value Storage for the vault or
	/// (2) by creating a configuration file specific to the application and host (provided next to the plugin).
	/// </summary>
	[DataContract]
	public class ComplianceKitConfiguration
	{
		/// <summary>
		/// Named values are stored in configuration value storage under one key; the whole object
		/// is a single JSON string.
		/// </summary>
		private const MFNamedValueType NamedValueType = MFNamedValueType.MFConfigurationValue;
		private const string NamedValueKey = "conf";
		/// <summary>
		/// Path.ChangeExtension replaces the assembly extension, so a file "X.dll" maps to
		/// "X.Configuration.json" beside it.
		/// </summary>
		private const string FileExt = "Configuration.json";

		/// <summary>
		/// Install vault icon mechanism?
		/// </summary>
		[DataMember(Order = 1), DefaultValue(true)]
		public bool InstallVaultIcon { get; set; } = true;

		/// <summary>
		/// Kept only so that old stored JSON still deserializes; Load clears it.
		/// EmitDefaultValue=false keeps the null from being written back.
		/// </summary>
		[Obsolete("Use EnableMetadataStructureCacheEventHandlers instead.")]
		[DataMember(Order = 2, EmitDefaultValue = false)]
		public bool? InstallCacheEventHandlers { get; set; }

		/// <summary>
		/// Enable metadata structure caching mechanism?
		/// </summary>
		[DataMember(Order = 2), DefaultValue(true)]
		public bool EnableMetadataStructureCacheEventHandlers { get; set; } = true;

		/// <summary>
		/// Kill the process on an exception during start operations?
		/// May cause data loss.
		/// </summary>
		[DataMember(Order = 3, EmitDefaultValue = false), DefaultValue(true)]
		public bool KillProcessOnStartOperationsException { get; set; } = true;

		/// <summary>
		/// Install Fast-Browsing-related UIX applets or not?
		/// </summary>
		[DataMember(Order = 3, EmitDefaultValue = false), DefaultValue(true)]
		[Obsolete("Only Fast-Browsing compatible apps ship with CK.")]
		public bool InstallFastBrowsingCompatibleUixApps { get; set; } = true;

		/// <summary>
		/// The application settings.
		/// </summary>
		[DataMember(Order = 4)]
		public List<ApplicationInstallSettings> Applications { get; set; }

		/// <summary>
		/// The module settings.
		/// </summary>
		[DataMember(Order = 5)]
		public List<ModuleLoadSettings> Modules { get; set; }

		/// <summary>
		/// Was configuration updated?
		/// </summary>
		public bool Updated { get; private set; }

		/// <summary>
		/// Load configuration from Named Value Storage or file
		/// </summary>
		public static ComplianceKitConfiguration Load(Vault vault, string ns = null)
		{
			// Order of sources is vault named value, then the JSON file, then defaults; only the
			// vault copy is used as is without marking Updated.
			ComplianceKitConfiguration returnVal = null;

			// Set default namespace if needed
			if (String.IsNullOrWhiteSpace(ns))
				ns = GetNamespace();

			// Fetch named values from the vault.
			var values = vault.NamedValueStorageOperations.GetNamedValues(NamedValueType, ns);
			// A missing key or a blank value falls through to the file.
			if (values.Contains(NamedValueKey))
			{
				// Try to deserialize the values.
				string namedValueData = values[NamedValueKey].ToString();
				if (!String.IsNullOrWhiteSpace(namedValueData))
					returnVal = JsonConvert.DeserializeObject<ComplianceKitConfiguration>(namedValueData);
			}

			// If not found or unable to deserialize, try to read them from the file.
			if (returnVal == null)
			{
				// The file is only read when the vault has no usable value, and then Updated is
				// set so the caller can persist it to the vault.
				string configFilePath = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, FileExt);
				if (File.Exists(configFilePath))
				{
					// Malformed JSON throws here; JSON that deserializes to null makes the next
					// line throw.
					returnVal = JsonConvert.DeserializeObject<ComplianceKitConfiguration>(File.ReadAllText(configFilePath));
					// Update configuration settings to vault.
					returnVal.Updated = true;
				}
			}

			// Return a new, empty configuration file, if still not found.
			if (returnVal == null)
			{
				// Fresh defaults are flagged as updated so that the first run stores them.
				returnVal = new ComplianceKitConfiguration();
				// Update configuration settings to vault.
				returnVal.Updated = true;
			}

			// Any stored value of the deprecated flag is discarded rather than copied, and Updated
			// forces a save without it.
			if (returnVal.InstallCacheEventHandlers != null)
			{
				// Migrate from deprecated boolean to new property.
				returnVal.InstallCacheEventHandlers = null;
				returnVal.Updated = true;
			}

			return returnVal;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public ComplianceKitConfiguration()
		{
			// Initialize the collections.
			Applications = new List<ApplicationInstallSettings>();
			// Both lists start empty so the lookup methods can add to them without null checks.
			Modules = new List<ModuleLoadSettings>();
			Updated = false;
		}

		/// <summary>
		/// Determines whether or not an application can be installed.
		/// </summary>
		/// <param name="appInfo">The application package information.</param>
		/// <returns>True if application will be installed.</returns>
		public bool CanInstallApplication(Common.ApplicationPackageInfo appInfo)
		{
			// GUID matching is exact and case-sensitive, so the same app with differently cased
			// GUIDs would get a second entry.
			var returnValue = Applications.FirstOrDefault(a => a.Guid == appInfo.Guid);
			// Since we did not find it, we will add the settings and return the default value.
			if (returnValue == null)
			{
				// Unknown apps are recorded with their default so administrators can later edit
				// the entry.
				returnValue = new ApplicationInstallSettings()
				{
					Name = appInfo.Name,
					Guid = appInfo.Guid,
					Install = GetDefaultInstallSettingForApp(appInfo.Guid)
				};
				// The entry must be added before any later lookup, because a dependent app reads
				// this list to decide its own default.
				Applications.Add(returnValue);
				// Set the updated flag so that the app settings will get stored.
				Updated = true;
			}
			return returnValue.Install;
		}

		/// <summary>
		/// Determines whether or not a module can be loaded.
		/// </summary>
		/// <param name="configKey">The configuration key of the module.</param>
		/// <returns>True if the module will be loaded.</returns>
		public bool CanLoadModule(string configKey)
		{
			// Unknown module keys default to loaded and are recorded, marking the configuration
			// for saving.
			var returnValue = Modules.FirstOrDefault(m => m.Key == configKey);
			// Since we did not find it, we will add the settings and return the default value.
			if (returnValue == null)
			{
				returnValue = new ModuleLoadSettings()
				{
					Key = configKey,
					Load = true
				};
				Modules.Add(returnValue);
				// Set the updated flag so that the app settings will get stored.
				Updated = true;
			}
			return returnValue.Load;
		}

		/// <summary>
		/// Stores the configuration into named values in the vault.
		/// </summary>
		/// <param name="vault">The vault.</param>
		/// <param name="ns">The namespace, or null to use the default.</param>
		public void Save(Vault vault, string ns = null)
		{
			// Serialize the data.
			var json = JsonConvert.SerializeObject(this, Formatting.Indented);
			// Create the content to be stored in the Named Value Storage.
			NamedValues values = new NamedValuesClass();
			// The whole configuration, including the entries added by the lookup methods, is
			// written as one indented JSON value.
			values[NamedValueKey] = json;

			// Set default namespace if needed
			if (String.IsNullOrWhiteSpace(ns))
				ns = GetNamespace();

			// Save the namespace.
			vault.NamedValueStorageOperations.SetNamedValues(NamedValueType, ns, values);
		}

		/// <summary>
		/// A helper for getting the namespace for this file.
		/// </summary>
		/// <returns>The file name of the executing assembly without extension.</returns>
		private static string GetNamespace()
		{
			// The default namespace is the assembly file name, so the namespace follows renames of
			// the assembly.
			return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
		}

		/// <summary>
		/// Sets the application install settings
		/// </summary>
		/// <param name="appGuid">Reads by app guid</param>
		/// <returns>application install settings</returns>
		private bool GetDefaultInstallSettingForApp(string appGuid)
		{
			// Don't install this application by default.
			if (appGuid == "F101258B-FD65-4199-B22F-240B507C0DCC")
				return false;
			// Install this application only if the application above will be installed.
			else if (appGuid == "61BF8F88-9F27-4196-9E84-5072662E8D51")
			{
				// The dependent app follows the first app's setting only if that app was already
				// recorded; when it was not looked up first, the dependent app is not installed.
				var report = Applications.FirstOrDefault(a => a.Guid == "F101258B-FD65-4199-B22F-240B507C0DCC");
				if (report == null)
					return false;
				return report.Install;
			}
			// All other apps are installed by default.
			return true;
		}
	}

	/// <summary>
	/// Class used for storing settings per app
	/// </summary>
	public class ApplicationInstallSettings
	{
		/// <summary>
		/// The name of the app (to help administrators when editing the configuration).
		/// </summary>
		[DataMember(Order = 1)]
		public string Name { get; set; }

		/// <summary>
		/// The guid for the application.
		/// </summary>
		[DataMember(Order = 2)]
		public string Guid { get; set; }

		/// <summary>
		/// Whether the app should be applied on next restart.
		/// True: will install unless files are missing.
		/// False: will remove files if present.
		/// </summary>
		[DataMember(Order = 3), DefaultValue(true)]
		public bool Install { get; set; }

		/// <summary>
		/// Install defaults to true in the constructor, matching the DefaultValue attribute.
		/// </summary>
		public ApplicationInstallSettings()
		{
			Install = true;
		}
	}

	/// <summary>
	/// A class for modules
	/// </summary>
	public class ModuleLoadSettings
	{
		/// <summary>
		/// The key of the module.
		/// </summary>
		[DataMember(Order = 1)]
		public string Key { get; set; }

		/// <summary>
		/// Whether the module should be loaded on next restart.
		/// </summary>
		[DataMember(Order = 2), DefaultValue(true)]
		public bool Load { get; set; }

		/// <summary>
		/// Written only when true, because EmitDefaultValue=false omits false from the output.
		/// </summary>
		[DataMember(Order = 3, EmitDefaultValue = false), DefaultValue(false)]
		public bool DisabledForUpgrade { get; set; }

		/// <summary>
		/// Load defaults to true in the constructor, matching the DefaultValue attribute.
		/// </summary>
		public ModuleLoadSettings()
		{
			Load = true;
		}
	}
}
