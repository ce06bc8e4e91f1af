using System;
using System.IO;
using System.Linq;
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.Resources;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.UIConfiguration
{
	/// <summary>
	/// Describes the status of installation for the Compliance Solution Home Screen application. Consists of application state for v2015 and v2018 applications-
	/// </summary>
	class HomeScreenAppStatus
	{
		/// <summary>
		/// Vendor GUID passed with each application GUID when looking up state.
		/// </summary>
		private static readonly Guid CkGuid = new Guid("{58E4F21F-A933-417D-9C9D-DCC7EA170EE3}");

		/// <summary>
		/// The current installation state of the Compliance Solution Home Screen for M-Files 2015.
		/// </summary>
		public CustomApplicationState HomeScreen2015 { get; set; }

		/// <summary>
		/// The current installation state of the Compliance Solution Home Screen for M-Files 2018.
		/// </summary>
		public CustomApplicationState HomeScreen2018 { get; set; }

		/// <summary>
		/// Loads the configurable info from the vault
		/// </summary>
		/// <param name="vault">Vault - not able to use the one from ConfigurationUtility as the ComplianceKit.dll isn't always loaded</param>
		public static HomeScreenAppStatus Load(Vault vault)
		{
			// Not able to use the ConfigurationUtility - This dll is the GUI and might not be loaded in M-Files

			// Get states of applications
			HomeScreenAppStatus status = new HomeScreenAppStatus();
			// Fetched once and shared by both state lookups.
			CustomApplications allApps = vault.CustomApplicationManagementOperations.GetCustomApplications();
			status.HomeScreen2015 = CustomApplicationHelper.GetApplicationState(vault, v2015Guid, CkGuid, allApps);
			status.HomeScreen2018 = CustomApplicationHelper.GetApplicationState(vault, v2018Guid, CkGuid, allApps);

			return status;
		}

		private static readonly Guid v2015Guid = new Guid("F101258B-FD65-4199-B22F-240B507C0DCC");
		private static readonly Guid v2018Guid = new Guid("61BF8F88-9F27-4196-9E84-5072662E8D51");

		/// <summary>
		/// Update installation states of the home screen state
		/// </summary>
		/// <param name="vault">Vault - not able to use the one from ConfigurationUtility as the ComplianceKit.dll isn't always loaded</param>
		/// <param name="status">New state</param>
		public static void Apply(Vault vault, HomeScreenAppStatus status)
		{
			// Fails before any vault change is made.
			if (status == null)
				throw new ArgumentNullException("status");

			// Get the current - and likely the original state
			var oldStatus = HomeScreenAppStatus.Load(vault);
			// Apply changes on state in Vault
			HomeScreenAppStatus.UpdateInstallationStatus(vault, v2015Guid, oldStatus.HomeScreen2015, status.HomeScreen2015);
			HomeScreenAppStatus.UpdateInstallationStatus(vault, v2018Guid, oldStatus.HomeScreen2018, status.HomeScreen2018);
		}

		/// <summary>
		/// Update the install status in the settings strucutre
		/// </summary>
		/// <param name="vault">Vault</param>
		/// <param name="status">Status</param>
		public static void UpdateInstallConfiguration(Vault vault, HomeScreenAppStatus status)
		{
			ComplianceKitConfiguration configuration = ComplianceKitConfiguration.Load(vault);

			bool resave = false;
			// These strings must equal v2015Guid and v2018Guid; the config compares GUIDs as text.
			resave |= UpdateInstallSettings(configuration, "F101258B-FD65-4199-B22F-240B507C0DCC", status.HomeScreen2015);
			resave |= UpdateInstallSettings(configuration, "61BF8F88-9F27-4196-9E84-5072662E8D51", status.HomeScreen2018);

			if (resave)
				configuration.Save(vault);
		}

		private static bool UpdateInstallSettings(ComplianceKitConfiguration ckConf, string appGuid, CustomApplicationState state)
		{
			// Both Enabled and Installed count as installed; other states mean not installed.
			bool install = state == CustomApplicationState.Enabled || state == CustomApplicationState.Installed;
			var ai = ckConf.Applications.FirstOrDefault(app => app.Guid == appGuid);
			// An application missing from the configuration is left alone and causes no save.
			if (ai != null && ai.Install != install)
			{
				ai.Install = install;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Update an installation status between M-Files and our local cache
		/// </summary>
		/// <param name="vault">Vault - not able to use the one from ConfigurationUtility as the ComplianceKit.dll isn't always loaded</param>
		/// <param name="appGuid">Guid of the application</param>
		/// <param name="curState">Current application state in M-Files</param>
		/// <param name="newState">New application state</param>
		private static void UpdateInstallationStatus(Vault vault, Guid appGuid, CustomApplicationState curState, CustomApplicationState newState)
		{
			// Identical states cause no vault calls.
			if (curState == newState)
				return; // No change

			// Disabling is refused; only removing or installing is supported.
			if (newState == CustomApplicationState.Disabled)
				throw new NotSupportedException(TextResources.HomeScreenAppStatus_ErrorCannotDisableApp);

			// Uninstall app when disabling or when only enabled but with manually disabled vault applicaitons - un-install forces M-Files to enable them.
			if (newState == CustomApplicationState.NoAppFound || curState == CustomApplicationState.Disabled)
			{
				vault.CustomApplicationManagementOperations.UninstallCustomApplication(appGuid.ToString("D"));
			}

			// Install when enabling/installing
			if (newState == CustomApplicationState.Enabled || newState == CustomApplicationState.Installed)
			{
				InstallApplication(vault, appGuid);
			}
		}

		private static void InstallApplication(Vault vault, Guid appGuid)
		{
			// Get the package from the executing directory
			ApplicationPackageInfo package = CustomApplicationHelper.GetApplicationPackages(Directory.GetCurrentDirectory()).FirstOrDefault(a => appGuid.Equals(new Guid(a.Guid)));
			if (package != null)
				vault.CustomApplicationManagementOperations.InstallCustomApplication(package.Path);
			else
				throw new FileNotFoundException(TextResources.HomeScreenAppStatus_ErrorPackageNotFound);
		}
	}
}
