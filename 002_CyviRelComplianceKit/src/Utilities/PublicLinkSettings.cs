/*
 * Reads and writes two public link sharing switches for a vault: whether sharing is allowed, and
 * whether the latest version may be shared. Resolve reads both from the vault's options registry
 * key. Apply writes them there as DWORDs and also as configuration named values. Resolve returns
 * null when client settings are managed centrally, so callers must handle null. Apply makes no
 * such check itself, so its callers decide whether to call it.
 */
using Microsoft.Win32;
using CyviRel.ComplianceKit.Common;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.Utilities
{
    public class PublicLinkSettings
    {
        private const string RegKeyAllowSharing = "AllowSharing";
        private const string RegKeyAllowSharingLatest = "AllowSharingLatest";

        private const MFNamedValueType NvsTypeSharing = MFNamedValueType.MFConfigurationValue;
        private const string NvsNamespaceSharing = "M-Files.Core.Sharing.PublicLinks.Settings";
        private const string NvsKeyAllowSharing = "Enabled";
        private const string NvsKeyAllowSharingLatest = "AllowSharingLatestVersion";

        private const bool AllowSharingDefault = true;
        private const bool AllowSharingLatestDefault = false;

        public bool AllowSharing { get; set; }
        public bool AllowSharingLatest { get; set; }

        public static PublicLinkSettings Resolve(Vault vault)
        {
            // If public link settings are managed, we cannot read nor apply them
            if (!CanBeManaged(vault))
            {
                return null;
            }

            var settings = new PublicLinkSettings();

            var pKey = RegistryHelper.VaultOptions(vault, true);
            // A missing value falls back to the default, which is sharing on and latest-version
            // sharing off; any nonzero DWORD counts as true.
            settings.AllowSharing = RegistryHelper.ReadDWORD(pKey, RegKeyAllowSharing, AllowSharingDefault ? 1 : 0) != 0;
            settings.AllowSharingLatest = RegistryHelper.ReadDWORD(pKey, RegKeyAllowSharingLatest, AllowSharingLatestDefault ? 1 : 0) != 0;

            return settings;
        }

        public static void Apply(Vault vault, PublicLinkSettings settings)
        {
            var optionsKey = RegistryHelper.VaultOptions(vault, true);
            // The registry gets 1 or 0, while the named values below get the bool's text, "True"
            // or "False".
            RegistryHelper.WriteDWORD(optionsKey, RegKeyAllowSharing, settings.AllowSharing ? 1U : 0U);
            RegistryHelper.WriteDWORD(optionsKey, RegKeyAllowSharingLatest, settings.AllowSharingLatest ? 1U : 0U);
            
            NamedValues nvs = new NamedValues();
            nvs[NvsKeyAllowSharing] = settings.AllowSharing.ToString();
            nvs[NvsKeyAllowSharingLatest] = settings.AllowSharingLatest.ToString();
            vault.NamedValueStorageOperations.SetNamedValues(
                NvsTypeSharing,
                NvsNamespaceSharing,
                nvs
            );
        }

        /// <summary>
        /// Settings count as manageable here only when the vault's client settings are not managed
        /// centrally.
        /// </summary>
        public static bool CanBeManaged(Vault vault)
        {
            return !VaultSettings.AreClientSettingsManagedCentrally(vault);
        }
    }
}
