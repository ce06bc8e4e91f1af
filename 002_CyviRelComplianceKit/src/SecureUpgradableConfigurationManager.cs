using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.ActionsAutomator;
using CyviRel.ComplianceKit.QMS_Core.ConfigurationUpgrader;
using System.Resources;

namespace CyviRel.ComplianceKit
{
	/// <summary>
	/// Configuration manager that reads and writes through an upgradable vault storage instead of
	/// the default storage of the base class.
	/// </summary>
	public class SecureUpgradableConfigurationManager<TConfig> : SecureConfigurationManager<TConfig>
			where TConfig : class, new()
	{

		/// <summary>
		/// This class is similar to <see cref="SecureConfigurationManager{TConfig}"/>, but it uses a 
		/// <see cref="UpgradableConfigurationStorageInVault"/> instance for storage.
		/// </summary>
		/// <param name="storage">The <see cref="UpgradableConfigurationStorageInVault"/> instance to use for storage.</param>
		/// <param name="ns">The namespace (category) to store the configurations in.</param>
		/// <param name="key">The key to identify the configuration by.</param>
		/// <param name="defaultLevel">The default <see cref="OperatingLevelRestrictions"/> level.</param>
		/// <param name="resourceManager">This parameter should be provided if the configuration is HTML-based and
		/// its source will use <see cref="CyviRel.VAF.Configuration.AdminConfigurations.LocalizationStringRef.Resource(ResourceManager, string)"/> reference.</param>
		public SecureUpgradableConfigurationManager(UpgradableConfigurationStorageInVault storage, string ns, string key = "configuration", SecurityAttribute.UserLevel defaultLevel = SecurityAttribute.UserLevel.Undefined, ResourceManager resourceManager = null)
				: base(ns, key, defaultLevel, resourceManager)
			{
				// The base constructor does not take a storage, so the supplied storage replaces
				// the base one here, after base construction has run.
				this.Storage = storage;
			}
	}
}
