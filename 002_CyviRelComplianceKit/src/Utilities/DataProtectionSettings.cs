/*
 * Reads and writes one on/off flag for data file protection, kept as a configuration named value
 * on the vault. Resolve starts from the default of off and turns the flag on only when the stored
 * value parses as the integer 1. Apply writes "1" or "0" under the same namespace and key, so a
 * value written by Apply reads back the same through Resolve.
 */
using CyviRelAPI;
using System;

namespace CyviRel.ComplianceKit.Utilities
{
    class DataProtectionSettings
    {
        private const MFNamedValueType NvsType = MFNamedValueType.MFConfigurationValue;
        private const string NvsNamespace = "M-Files.Client.Cache.Settings";

        private const string NvsKeyDataProtection = "DataFileProtectionEnabled";

        private const bool DataProtectionDefault = false;

        public bool DataProtectionEnabled { get; set; }

        public static DataProtectionSettings Resolve(Vault vault) 
        {
            DataProtectionSettings settings = new DataProtectionSettings();

            settings.DataProtectionEnabled = DataProtectionDefault;

            NamedValues nvs = vault.NamedValueStorageOperations.GetNamedValues(NvsType, NvsNamespace);

            int intValue;
            // A missing key, a null value, non-numeric text or any other number, such as "2",
            // leaves the default of off in place.
            if (nvs.Contains(NvsKeyDataProtection) && nvs[NvsKeyDataProtection] != null && 
                int.TryParse(nvs[NvsKeyDataProtection].ToString(), out intValue) && intValue == 1)
            {
                settings.DataProtectionEnabled = true;
            }
            
            return settings;
        }

        public static void Apply(Vault vault, DataProtectionSettings settings)
        {
            string dataProtectionValue = settings.DataProtectionEnabled ? "1" : "0";

            // The collection holds only this one key when it is handed to SetNamedValues.
            NamedValues nvs = new NamedValues();
            nvs[NvsKeyDataProtection] = dataProtectionValue;

            vault.NamedValueStorageOperations.SetNamedValues(NvsType, NvsNamespace, nvs);
        }
    }
}
