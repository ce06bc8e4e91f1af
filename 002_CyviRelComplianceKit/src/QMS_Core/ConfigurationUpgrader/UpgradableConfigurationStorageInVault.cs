/*
 * Extends staged vault configuration storage so a configuration namespace can have its stored JSON
 * passed through a registered upgrader when it is read. RegisterUpgrader maps a namespace to an
 * upgrader. ReadConfigurationData checks that map. For a registered namespace it reads the stored
 * data, runs the upgrader, and keeps the upgraded JSON only when the result state is Warning or
 * lower. The results are recorded for GetUpgradeResults. A read made before an upgrader is
 * registered returns the stored data unchanged, and ReadConfigurationDataRaw always does.
 */
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Upgrader;
using CyviRel.VAF.Module.ConfigurationUpgrader;
using System.Collections.Generic;
using System.Linq;
using MRE = CyviRelAPI;

namespace CyviRel.ComplianceKit.QMS_Core.ConfigurationUpgrader
{
	public class UpgradableConfigurationStorageInVault : StagedConfigurationStorageInVault
	{
		/// <summary>
		/// Keyed by namespace. A null upgrader may be registered, in which case the stored data is
		/// returned as is.
		/// </summary>
		protected Dictionary<string, IConfigurationUpgrader> ConfigUpgraders { get; set; }
		protected Dictionary<string, IConfigurationUpgradeResults> ConfigUpgraderResults { get; set; }

		protected string GetUpgradedConfigurationJson(MRE.Vault vault, string configNamespace, string configKey = "staged")
		{
			// Read configuration data...
			var configData = base.ReadConfigurationData(vault, configNamespace, configKey);
			// The indexer throws for an unregistered namespace. It is reached only after
			// ReadConfigurationData has checked ContainsKey.
			var upgrader = ConfigUpgraders[configNamespace];
			if (upgrader != null)
			{
				var results = upgrader.Upgrade(vault, configData);
				// This relies on the enum order: any state up to Warning accepts the upgraded
				// JSON. Null results or worse states keep the stored data.
				if (results != null && results.State <= ConfigurationUpgradeState.Warning)
					configData = results.UpgradedJson;

				// Results are stored even when null or failed, replacing those of any earlier
				// read.
				ConfigUpgraderResults[configNamespace] = results;
			}

			return configData;
		}
		public UpgradableConfigurationStorageInVault(
			MRE.MFNamedValueType primaryLocation = MRE.MFNamedValueType.MFConfigurationValue,
			MRE.MFNamedValueType? fallbackLocation = null,
			ConfigurationIDCombiningMode mode = ConfigurationIDCombiningMode.Combine)
			 : base(primaryLocation, fallbackLocation, mode)
		{
			ConfigUpgraders = new Dictionary<string, IConfigurationUpgrader>();
			ConfigUpgraderResults = new Dictionary<string, IConfigurationUpgradeResults>();
		}

		/// <summary>
		/// Calls the base read directly, which skips the upgrade done by the override.
		/// </summary>
		public string ReadConfigurationDataRaw(
			MRE.Vault vault,
			string configNamespace,
			string configKey = "staged")
		{
			return base.ReadConfigurationData(vault, configNamespace, configKey);
		}

		public override string ReadConfigurationData(
			MRE.Vault vault,
			string configNamespace,
			string configKey = "staged")
		{
			// If an upgrader is registered, upgrade the configuration and then return it...
			if (ConfigUpgraders.ContainsKey(configNamespace))
				return GetUpgradedConfigurationJson(vault, configNamespace, configKey);

			// Return the configuration as-is from the default storage...
			return base.ReadConfigurationData(vault, configNamespace, configKey);
		}

		public void RegisterUpgrader(string configNamespace, IConfigurationUpgrader upgrader)
		{
			// Replaces any upgrader already registered for the namespace.
			ConfigUpgraders[configNamespace] = upgrader;
		}

		public IConfigurationUpgradeResults GetUpgradeResults(string configNamespace)
		{
			// Returns null until a read of this namespace has run its upgrader.
			if (!ConfigUpgraderResults.ContainsKey(configNamespace))
				return null;
			return ConfigUpgraderResults[configNamespace];
		}
	}
}
