using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.LogExporter.Plugins.LocalFileExport;
using CyviRel.ComplianceKit.QMS_Core;
using CyviRel.ComplianceKit.QMS_Core.ConfigurationUpgrader;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Common;
using CyviRelAPI;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using Module = CyviRel.VAF.Module;

namespace CyviRel.ComplianceKit.LogExporter.UpgradeActions
{
    /// <summary>
    /// This configuration upgrade action upgrades the LogExporter settings from M-Files registry to M-Files NamedValueStorage instead.
    /// </summary>
    public class LogExporterRegistrySettingsToNamedValueStorageUpgradeAction
        : ConfigurationUpgradeAction
    {
        /// <summary>
        /// Describes what kind of export configuration does the JSON have.
        /// </summary>
        private enum LogExportUpgradeType
        {
            /// <summary>
            /// None means no change is needed; MsmRelease is a pre-2.0 config that still needs
            /// registry values merged in; V2 is a 2.0 config whose file export settings must move
            /// into the provider list.
            /// </summary>
            None,
            MsmRelease,
            V2
        }


        // The key that must not exists yet.
        public const string PostUpgradeKey_V2 = "ConfigVersion";
        // The key that must not exists in order to attempt upgrade.
        public const string PostUpgradeKey = "IsMsmCompatible";
        // The action key used with the upgrade tool.
        public const string ACTION_KEY = "MSM_LogExporterRegistrySettingsToNamedValueStorage";

        //Key names for upgrading new plugin configurations.
        const string AzureFileExportKey = "AzureFileExport";
        const string LocalFileExportKey = "LocalFileExport";


        /// <inheritdoc cref="ConfigurationUpgradeAction.ActionSummary" />
        public sealed override string ActionSummary { get; set; }

        /// <summary>
        /// Type of the update.
        /// </summary>
        LogExportUpgradeType UpgradeType { get; set; }


        /// <summary>
        /// Creates instance of the configuration upgrade action.
        /// </summary>
        /// <param name="sourceKey">
        /// Key of the configuration in the vault named value storage.
        /// </param>
        public LogExporterRegistrySettingsToNamedValueStorageUpgradeAction(string sourceKey)
            : base(sourceKey, ACTION_KEY)
        {
            ActionSummary = TextResources.LogExporter_cLogExporterRegistrySettingsToNamedValueStorage_UpgradeActionSummary;
        }

        /// <summary>
        /// Gets the registry key from the HKEY_LOCAL_MACHINE.
        /// </summary>
        /// <param name="keyPath">The key path.</param>
        /// <param name="writable">If <c>true</c>, gets the key with write permission.</param>
        /// <returns>Key from the registry or <c>null</c> if not found.</returns>
        private RegistryKey GetKey(string keyPath, bool writable)
        {
            // Always opens the 64-bit registry view, so a 32-bit process still reads the same keys
            // as the server. Returns null when the subkey is absent.
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(keyPath, writable);
        }

        /// <summary>
        /// Creates registry key paths.
        /// </summary>
        /// <param name="rootKey">Root key.</param>
        /// <param name="keysToBuild">Keys to build.</param>
        /// <returns>Last created key.</returns>
        private static RegistryKey BuildPath(RegistryKey rootKey, params string[] keysToBuild)
        {
            // Walks the path one segment at a time, opening each existing subkey writable or
            // creating it, so the whole chain exists after the call.
            RegistryKey currentKey = rootKey;
            foreach (var key in keysToBuild)
            {
                // Segment names are matched exactly against GetSubKeyNames, so a case difference
                // leads to CreateSubKey, which then opens the existing key.
                currentKey = currentKey.GetSubKeyNames().Contains(key) ? currentKey.OpenSubKey(key, true) : currentKey.CreateSubKey(key);
            }

            return currentKey;
        }

        /// <inheritdoc cref="ConfigurationUpgradeAction.IsUpgradeRequired" />
        public override bool IsUpgradeRequired(Vault vault, string configJson)
        {
            // An empty or missing configuration counts as needing an upgrade, but UpgradeType is
            // left unchanged here.
            if (string.IsNullOrWhiteSpace(configJson))
                return true;

            // Invalid JSON throws here; Upgrade parses first inside a try so that this call never
            // sees unparsable input.
            var conf = JObject.Parse(configJson);
            conf.RemoveNulls();

            // LogExporter disabled
            if (!conf.TryGetValue("Enabled", out JToken value) || !value.Value<bool>())
                return false;

            // Is V2 config already.
            if (conf.TryGetValue(PostUpgradeKey_V2, out _))
            {
                // The order of checks matters: ConfigVersion is looked at before IsMsmCompatible,
                // so a config carrying both is treated as finished.
                UpgradeType = LogExportUpgradeType.None;
                return false;
            }

            // Is pre-2.0 config
            if (!conf.TryGetValue(PostUpgradeKey, out _))
            {
                // No IsMsmCompatible flag means the registry migration has never run, so both
                // upgrade steps are still needed.
                UpgradeType = LogExportUpgradeType.MsmRelease;
                return true;
            }

            // Is 2.0 config
            if (conf.TryGetValue("UseFileExport", out _) || conf.TryGetValue(LocalFileExportKey, out _) || conf.TryGetValue(AzureFileExportKey, out _))
            {
                // IsMsmCompatible is set but old file export keys are still present, so only the
                // provider migration remains.
                UpgradeType = LogExportUpgradeType.V2;
                return true;
            }

            // It's already V2 config
            UpgradeType = LogExportUpgradeType.None;
            return false;
        }

        /// <inheritdoc cref="ConfigurationUpgradeAction.Upgrade" />
        public override ConfigurationUpgradeActionResult Upgrade(Vault vault, string configJson, ConfigurationUpgradeActionResult actionResult)
        {
            // Copies the details into a new list so that failures added here do not change the
            // caller's original collection.
            var details = new List<Module.ConfigurationUpgrader.UpgradeDetail>(actionResult.Details);
            actionResult.Details = details;

            // Treats a missing configuration as an empty object so parsing does not fail on it.
            if (string.IsNullOrWhiteSpace(configJson))
                configJson = "{}";

            JObject conf;
            try
            {
                conf = JObject.Parse(configJson);
                conf.RemoveNulls();
            }
            catch (Exception ex)
            {
                SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);

                actionResult.State = Module.ConfigurationUpgrader.UpgradeState.Failed;
                actionResult.FailureReason = "Failed to parse configuration.";

                details.Add(new Module.ConfigurationUpgrader.UpgradeDetail("", SourceKey, ActionKey,
                    string.Join("\n", ConfigurationUpgrader.ExceptionForDisplay(ex)), Module.ConfigurationUpgrader.UpgradeState.Failed));
                return actionResult;
            }

            //only do the upgrade if we need to.
            if (IsUpgradeRequired(vault, configJson))
            {
                // UpgradeType is set as a side effect of IsUpgradeRequired above, so that call has
                // to come before this switch.
                switch(UpgradeType)
                {
                    case LogExportUpgradeType.MsmRelease:
                        // Order matters: ApplyV2Upgrade throws unless ApplyMsmUpgrade has already
                        // added IsMsmCompatible to the same object.
                        ApplyMsmUpgrade(vault, conf, actionResult);
                        ApplyV2Upgrade(conf, actionResult);
                        break;
                    case LogExportUpgradeType.V2:
                        ApplyV2Upgrade(conf, actionResult);
                        break;
                    case LogExportUpgradeType.None:
                    default:
                        // Returns the input unchanged and marks it NotNeeded, so it is not
                        // rewritten.
                        actionResult.UpgradedJson = configJson;
                        actionResult.State = Module.ConfigurationUpgrader.UpgradeState.NotNeeded;
                        break;
                }
            }

            return actionResult;
        }

        [SuppressMessage("Naming", "Jubjubnest_NameMethodsWithPascalCasing:Methods should be named with PascalCasing", Justification = "Number should be seen as lowercase.")]
        private void ApplyV2Upgrade(JObject conf, ConfigurationUpgradeActionResult actionResult)
        {
            // Guards the ordering rule: the V2 step depends on the flag written by the MSM step.
            if (!conf.TryGetValue(PostUpgradeKey, out _))
            {
                throw new Exception("The MSM Release upgrade must be applied before the V2 upgrade.");
            }

            // Get upgrade type.
            if (conf.TryGetValue("UseFileExport", out var logFileExportEnabled) && logFileExportEnabled.Value<bool>())
            {
                // If cloud vault -> Azure export, else -> Local export.
                if (conf.TryGetValue("IsCloudVault", out var cloudVaultFlag))
                {
                    // With the vault type known, the matching provider section is migrated and
                    // left enabled.
                    if (cloudVaultFlag.Value<bool>())
                    {
                        MigrateExportProvider(conf, AzureFileExportKey);
                    }
                    else
                    {
                        MigrateExportProvider(conf, LocalFileExportKey);
                    }
                }
                // If no flag to check vault type from, check if any provider configuration exists.
                else
                {
                    if (conf.TryGetValue(AzureFileExportKey, out _))
                    {
                        // Without IsCloudVault the vault type is unknown, so the provider is
                        // migrated but disabled; Azure is preferred when both sections exist.
                        MigrateExportProvider(conf, AzureFileExportKey, true);
                    }
                    else if (conf.TryGetValue(LocalFileExportKey, out _))
                    {
                        MigrateExportProvider(conf, LocalFileExportKey, true);
                    }
                }
            }

            // Remove old config properties.
            conf.Remove("UseFileExport");
            // Both old sections are dropped whether or not one was migrated; their values survive
            // only inside ExportProviders.
            conf.Remove("FileExport");
            conf.Remove(AzureFileExportKey);
            conf.Remove(LocalFileExportKey);


            // Add new config properties.
            conf.Add(PostUpgradeKey_V2, new JValue("2.0"));

            // Removing the old keys and adding ConfigVersion makes IsUpgradeRequired return false
            // on the next run.
            actionResult.State = Module.ConfigurationUpgrader.UpgradeState.Finished;
            actionResult.UpgradedJson = conf.RemoveNulls().ToString(Formatting.Indented);
        }

        /// <summary>
        /// Migrates an old file export configuration to the list of export providers.
        /// </summary>
        /// <param name="conf">M-Files LogExpoter configuration.</param>
        /// <param name="fromKey">Key of the old file export configuration.</param>
        /// <param name="disable">Disable the new export provider after migration.</param>
        private void MigrateExportProvider(JObject conf, string fromKey, bool disable = false)
        {
            // A missing section adds nothing. JObject.Add throws if ExportProviders already
            // exists.
            if (conf.TryGetValue(fromKey, out JToken providerConf))
            {
                var providerList = new List<LogExportProvider>();
                // The provider type is always LocalFileExport, even when fromKey is the Azure
                // section; the section's contents are read as LocalFileExportConfig.
                providerList.Add(new LogExportProvider
                {
                    Enabled = !disable,
                    ProviderType = Common.ExportPluginType.LocalFileExport,
                    LocalFileExport = providerConf.ToObject<LocalFileExportConfig>()
                });

                // Apply changes to JSON.
                conf.Add("ExportProviders", JToken.FromObject(providerList));
            }
        }

        /// <summary>
        /// Apply upgrade: <see cref="PostUpgradeKey"/>
        /// </summary>
        /// <param name="vault">M-Files vault</param>
        /// <param name="conf">Existing configuration</param>
        /// <param name="actionResult">Upgrade action result</param>
        public void ApplyMsmUpgrade(Vault vault, JObject conf, ConfigurationUpgradeActionResult actionResult)
        {
            // A null vault falls back to a placeholder GUID and version, so the registry path is
            // still built, under those names.
            string vaultGuid = vault == null ? "{00000000-0000-0000-0000-000000000000}" : vault.GetGUID();
            string versionDisplay = vault == null ? "00.00.0000.0" : ((IMFilesVersion)vault.GetServerVersionOfVault()).Display;

            // The path creation is write access to HKLM: missing keys are created under SOFTWARE,
            // so the process needs rights to write there.
            var exporterRegistryKeyVault = BuildPath(GetKey("SOFTWARE", true), "Motive",
                "M-Files", versionDisplay, "Server", "MFServer",
                "VaultOptions", vaultGuid,
                "Application", ApplicationDefinition.Guid
                .ToString("B"), "LogExporter");

            // Registry values are applied over the old FileExport JSON section, and they take
            // precedence over it.
            LocalFileExportConfig localFileExport = null;
            // Load data from the json.
            if (conf.TryGetValue("FileExport", out var fileExportConfig))
            {
                localFileExport = fileExportConfig.ToObject<LocalFileExportConfig>();
            }

            // Make empty file export config.
            if (localFileExport == null)
                localFileExport = new LocalFileExportConfig();

            bool foundSomethingInRegistry = false;
            // load the old values from registry if they exist, and replace the json values
            if (RegistryContainsValue(exporterRegistryKeyVault, "LogPath", out string strValue))
            {
                foundSomethingInRegistry = true;
                localFileExport.LogPath = strValue;
            }
            // A DWORD counts as found only when it differs from the default passed in, so a stored
            // 0 for AddLineFeed, or 10, 10000 or 3000 for the others, is treated as absent.
            if(RegistryContainsValue(exporterRegistryKeyVault, "AddLineFeed", 0, out int intValue))
            {
                foundSomethingInRegistry = true;
                localFileExport.AddLineFeed = intValue == 1;
            }
            if (RegistryContainsValue(exporterRegistryKeyVault, "MountUNC", out strValue))
            {
                foundSomethingInRegistry = true;
                localFileExport.MountUnc = strValue;
            }
            if (RegistryContainsValue(exporterRegistryKeyVault, "MountUser", out strValue))
            {
                foundSomethingInRegistry = true;
                localFileExport.MountUser = strValue;
            }
            if (RegistryContainsValue(exporterRegistryKeyVault, "MountPassword", out strValue))
            {
                foundSomethingInRegistry = true;
                localFileExport.MountPassword = strValue;
            }
            if (RegistryContainsValue(exporterRegistryKeyVault, "MountWaitSeconds", 10, out intValue))
            {
                foundSomethingInRegistry = true;
                // The cast to uint turns a negative DWORD into a large value, for example -1
                // becomes 4294967295.
                localFileExport.MountWaitSeconds = (uint)intValue;
            }
            if (RegistryContainsValue(exporterRegistryKeyVault, "MaxPerFolder", 10000, out intValue))
            {
                foundSomethingInRegistry = true;
                localFileExport.MaxPerFolder = (uint)intValue;
            }
            if (RegistryContainsValue(exporterRegistryKeyVault, "MaxReturnCount", 3000, out intValue))
            {
                foundSomethingInRegistry = true;
                localFileExport.MaxReturnCount = (uint)intValue;
            }


            // Only modify the plugin file export settings if found any new data in registry.
            if(foundSomethingInRegistry)
            {
                // Ensure that the MaxReturnCount exists, so that events can be queried from the log.
                if(localFileExport.MaxReturnCount == 0)
                    localFileExport.MaxReturnCount = 3000;

                // Replace the json configs
                conf.Remove(AzureFileExportKey);
                // The same settings are written to both the Azure and Local sections;
                // ApplyV2Upgrade later keeps only one of them.
                conf.Add(AzureFileExportKey, JToken.FromObject(localFileExport));
                conf.Remove(LocalFileExportKey);
                conf.Add(LocalFileExportKey, JToken.FromObject(localFileExport));
            }

            //upgrade done, store the flag in config json
            if (conf.TryGetValue(PostUpgradeKey, out _))
            {
                // Removed first because JObject.Add throws on a duplicate key.
                conf.Remove(PostUpgradeKey);
            }
            conf.Add(PostUpgradeKey, new JValue(true));

            // Serialize the upgraded configuration.
            actionResult.UpgradedJson = conf.RemoveNulls().ToString(Formatting.Indented);
            actionResult.State = Module.ConfigurationUpgrader.UpgradeState.Finished;
        }

        /// <summary>
        /// Gets value from registry, returns <c>true</c> if value exists.
        /// </summary>
        /// <param name="rootKey">Key.</param>
        /// <param name="name">Value name.</param>
        /// <param name="defaultValue">Default value.</param>
        /// <param name="value">Value to populate.</param>
        /// <returns>Value.</returns>
        private static bool RegistryContainsValue(RegistryKey rootKey, string name, int defaultValue, out int value)
        {
            // Reports presence by comparing with the default, so it cannot tell a missing value
            // from one equal to the default.
            value = RegistryHelper.ReadDWORD(rootKey, name, defaultValue);
            return value != defaultValue;
        }

        /// <summary>
        /// Gets value from registry, returns <c>true</c> if value exists.
        /// </summary>
        /// <param name="rootKey">Key.</param>
        /// <param name="name">Value name.</param>
        /// <param name="value">Value to populate.</param>
        /// <returns>Value.</returns>
        private static bool RegistryContainsValue(RegistryKey rootKey, string name, out string value)
        {
            // Whitespace-only strings are treated as absent.
            value = RegistryHelper.ReadString(rootKey, name, string.Empty);
            return !string.IsNullOrWhiteSpace(value);
        }

    }
}
