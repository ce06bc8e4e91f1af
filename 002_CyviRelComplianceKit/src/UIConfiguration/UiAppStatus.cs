/*
 * Reads and changes the installation state of a vault's custom applications to match a requested
 * UiAppStatus. Load captures the current state of one application. Apply compares that state with
 * the requested one, uninstalls or installs the application from packages in the working
 * directory, and then installs a second package. UpdateInstallConfiguration copies the requested
 * state into the Compliance Kit configuration's install flags.
 */
using CyviRel.ComplianceKit.Common;
using CyviRel.VAF.Common;
using CyviRelAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyviRel.ComplianceKit.UIConfiguration
{
    internal class UiAppStatus
    {

        public CustomApplicationState HomeScreen2018 { get; set; }

        /// <summary>
        /// Fetches the vault's application list once and asks the helper for the state of the
        /// v2018Guid application, passing CkGuid along with it.
        /// </summary>
        public static UiAppStatus Load(Vault vault)
        {
            var status = new UiAppStatus();

            CustomApplications apps = vault.CustomApplicationManagementOperations.GetCustomApplications();
            status.HomeScreen2018 = CustomApplicationHelper.GetApplicationState(vault, v2018Guid, CkGuid, apps);

            return status;
        }

        /// <summary>
        /// Loads the current state first because the uninstall decision depends on it. The QmsUi
        /// package is then installed whatever state was requested, but only if the status update
        /// did not throw.
        /// </summary>
        public static void Apply(Vault vault, UiAppStatus status)
        {
            if (status == null) throw new ArgumentNullException("status");
            UiAppStatus current = Load(vault);
            UpdateInstallationStatus(vault, v2018Guid, current.HomeScreen2018, status.HomeScreen2018);

            InstallApplication(vault, QmsUi);
        }

        public static void UpdateInstallConfiguration(Vault vault, UiAppStatus status)
        {
            var conf = ComplianceKitConfiguration.Load(vault, null);
            bool confChanged = false;
            // This string has the same text as v2018Guid, and UpdateAppInstallSettings matches it
            // against configured entries by exact string equality.
            confChanged |= UpdateAppInstallSettings(conf, "61BF8F88-9F27-4196-9E84-5072662E8D51", status.HomeScreen2018);

            if (confChanged)
                conf.Save(vault, null);
        }

        static bool UpdateAppInstallSettings(ComplianceKitConfiguration ckConf, string appGuid, CustomApplicationState state)
        {
            // Both Enabled and Installed count as install; every other state maps to false. If no
            // entry has this Guid, nothing changes and the method returns false.
            bool install = state == CustomApplicationState.Enabled || state == CustomApplicationState.Installed;
            ApplicationInstallSettings cfg = ckConf.Applications.FirstOrDefault(app => app.Guid == appGuid);
            if (cfg != null && cfg.Install != install)
            {
                cfg.Install = install;
                return true;
            }
            return false;
        }

        static void UpdateInstallationStatus(Vault vault, Guid appGuid, CustomApplicationState curState, CustomApplicationState newState)
        {
            // Disabled is never an accepted target state.
            if (newState == CustomApplicationState.Disabled)
                throw new NotSupportedException(Resources.TextResources.HomeScreenAppStatus_ErrorCannotDisableApp);

            // If application status goes to 'not installed' or is currently disabled, make sure app is uninstalled
            if (newState == CustomApplicationState.NotInstalled || curState == CustomApplicationState.Disabled)
            {
                // A not-found error is swallowed, so uninstalling an absent application does
                // nothing. For example, current Disabled and requested Enabled uninstalls here and
                // reinstalls below.
                try
                {
                    vault.CustomApplicationManagementOperations.UninstallCustomApplication(appGuid.ToString("D"));
                }
                catch (Exception e)
                {
                    if (!MFUtils.IsCyviRelNotFoundError(e))
                        throw;
                }
            }

            // If target state is enabled or installed, install the application
            if (newState == CustomApplicationState.Enabled || newState == CustomApplicationState.Installed)
            {
                InstallApplication(vault, appGuid);
            }
        }

        /// <summary>
        /// Searches the packages found in the process's current working directory, so the result
        /// depends on where the process runs. An already-exists error is ignored, which makes
        /// repeated installs harmless.
        /// </summary>
        static void InstallApplication(Vault vault, Guid appGuid)
        {
            IEnumerable<ApplicationPackageInfo> apps = CustomApplicationHelper.GetApplicationPackages(Directory.GetCurrentDirectory());
            ApplicationPackageInfo app = apps.FirstOrDefault(a => appGuid.Equals(new Guid(a.Guid)));
            if (app == null)
                throw new FileNotFoundException(Resources.TextResources.HomeScreenAppStatus_ErrorPackageNotFound);

            try
            {
                vault.CustomApplicationManagementOperations.InstallCustomApplication(app.Path);
            }
            catch (Exception e)
            {
                if (!MFUtils.IsCyviRelAlreadyExistsError(e))
                    throw;
            }
        }
        static readonly Guid CkGuid = new Guid("{58E4F21F-A933-417D-9C9D-DCC7EA170EE3}");
        static readonly Guid v2018Guid = new Guid("61BF8F88-9F27-4196-9E84-5072662E8D51");
        static readonly Guid QmsUi = new Guid("4DB617FA-688D-4D1F-AF31-313DEA59042F");
    }
}
