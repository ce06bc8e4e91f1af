/*
 * Hosts the compliance kit vault application on top of the modular base class. It decides which
 * modules may load from license content and an optional module definition file, then initializes
 * them. It serves vault extension methods that the admin UI calls to list, read, save, apply and
 * validate module configurations and metadata structures. Edits are stored as "staged" data:
 * applying them re-runs initialization under a write lock and sends a broadcast so other server
 * instances reinitialize too. A JSON list of module configurations is cached for clients. Status
 * broadcasts let each instance collect the others' state for the status dashboard.
 */
using Aspose.BarCode.Generation;
using CyviRel.ComplianceKit.AdvancedNotifications;
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.Diagnostics;
using CyviRel.ComplianceKit.LogExporter;
using CyviRel.ComplianceKit.ManagedProperties;
using CyviRel.ComplianceKit.QMS_Core;
using CyviRel.ComplianceKit.Utilities;
using CyviRel.VAF;
using CyviRel.VAF.AdminConfigurations;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRel.VAF.Configuration.JsonEditor;
using CyviRel.VAF.Configuration.Logging;
using CyviRel.VAF.MetadataCache;
using CyviRelAPI;
using Microsoft.Experimental.IO;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Module = CyviRel.VAF.Module;
using AdminConfigurations = CyviRel.VAF.AdminConfigurations;
using Interfaces = CyviRel.VAF.Configuration.Interfaces;

namespace CyviRel.ComplianceKit
{
	/// <summary>
	/// The module list, module error flag, task manager, configuration storage and event handler
	/// methods come from the base application. This class adds license filtering, a configuration
	/// cache, cross-instance broadcasts and call gating on top of them.
	/// </summary>
	public class QMSCore : ModularVaultApplicationBase, IUsesVaultExtensionMethods
	{
		/// <summary>
		/// Holds the module validation failure from the most recent base initialization. It is
		/// cleared before each attempt, recorded in the instance status, and returned as a client
		/// message by ModuleConfiguration_Apply.
		/// </summary>
		private ModuleValidationException initializationException;

		/// <summary>
		/// Lists of class IDs sent to clients. GetUiOptions always replaces both null defaults with
		/// lists before serializing.
		/// </summary>
		public class UiOptions
		{
			public List<int> NoCopyClasses { get; set; } = null;

			public List<int> NoCheckOutClasses { get; set; } = null;
		}

		#region constants


		internal const string UtilityTask_ForceUndoCheckout = "ForceUndoCheckoutTask";
		/// <summary>
		/// These names are the routes clients call. AssertApplicationInStableState compares the
		/// first input parameter against most of them while modules are in error, so renaming a
		/// constant changes both the route and that allow list.
		/// </summary>
		internal const string ExtMethod_ListModules = "ModuleConfiguration_List";
		internal const string ExtMethod_GetModuleSchema = "ModuleConfigurationSchema_Get";
		internal const string ExtMethod_GetModuleConfiguration = "ModuleConfiguration_Get";
		internal const string ExtMethod_GetDefaultModuleConfiguration = "ModuleConfiguration_GetDefault";
		internal const string ExtMethod_SaveModuleConfiguration = "ModuleConfiguration_Put";
		internal const string ExtMethod_ApplyConfiguration = "ModuleConfiguration_Apply";
		internal const string ExtMethod_ListDefaultStructures = "DefaultStructures_List";
		internal const string ExtMethod_ValidateVault = "ValidateVault";
		internal const string ExtMethod_InstallMetadataStructure = "MetadataStructure_Install";
		internal const string ExtMethod_UpgradeMetadataStructure = "MetadataStructure_Upgrade";
		internal const string ExtMethod_SaveDefaultConfigs = "MetadataStructure_SaveDefaultConfigs";
		internal const string ExtMethod_PreviewMetadataStructure = "MetadataStructure_Preview";
		internal const string ExtMethod_ModuleUpgrade_GetPreviewDashboard = "ModuleUpgrade_GetPreviewDashboard";
		internal const string ExtMethod_SerializeStructure = "SerializeStructure";
		internal const string ExtMethod_GetConfigurationDomain = "GetConfigurationDomain";
		internal const string ExtMethod_GetStatusDashboard = "GetStatusDashboard";
		internal const string ExtMethod_RefreshUiData = "RefreshUiData";
		internal const string ExtMethod_GetDomainCommands = "GetDomainCommands";
		internal const string ExtMethod_GetDomainStatus = "GetDomainStatus";
		internal const string ExtMethod_RequestGroupStatusUpdate = "AvailabilityGroupValidateVault";
		/// <summary>
		/// A call that has no method name and uses this value as its first input parameter skips
		/// AssertApplicationInStableState. CompatibilityLicenseAssert also exempts it.
		/// </summary>
		internal const string ExtMethod_TransactionProxy = "__InternalTransactionProxy";
		internal const string ExtMethod_DiagnosticsConfAdmin = "DiagnosticsConfigurationRequest";
		internal const string ExtMethod_AdvNotifRulesConfAdmin = "AdvancedNotificationsRulesConfigurationRequest";
		internal const string ExtMethod_GetUiConfigurationForModules = "GetUiConfigurationForModules";
		internal const string ExtMethodSaveUpgradedConfiguration = "SaveUpgradedConfiguration";
		internal const string HtmlElemIdConfigurationUpgradeStatus = "configuration-upgrade-status";
		internal const string KeyParams = Constants.Names.NamespaceHuman + ".Params";
		/// <summary>
		/// Time of the last real metadata structure cache rebuild. It starts at DateTime.MinValue,
		/// so the first unforced refresh is never skipped.
		/// </summary>
		private DateTime lastMdcRefresh;

		#endregion constants

		#region modules access

		/// <summary>
		/// Reinitialize holds the write lock while modules reload. GetModules, GetModule,
		/// SendStatusBroadcast and the dashboard take the read lock. Recursion support is needed
		/// because Reinitialize calls UpdateCachedModuleConfigurationList, which takes a read lock
		/// through GetModules on the same thread that holds the write lock.
		/// </summary>
		private readonly ReaderWriterLockSlim initializationLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

		/// <summary>
		/// Returns the number of fonts added. InstallFonts writes the registry entry only when the
		/// result is above zero.
		/// </summary>
		[DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int AddFontResource([In][MarshalAs(UnmanagedType.LPWStr)] string lpFileName);

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		public static extern int SendMessage(int hWnd, uint Msg, int wParam, int lParam);

		/// <summary>
		/// Set in InitializeImpl. ResolveDashboardContent keys this instance's own status by its
		/// ServerID. The property is static, so it is shared by every QMSCore object in the
		/// process.
		/// </summary>
		internal static VaultServerAttachment CurrentServer { get; private set; }

		/// <summary>
		/// Returns non-null array of the CK Basic modules, which run in the current instance.
		/// Available also in the disabled modules.
		/// Thread safety guaranteed by lock.
		/// </summary>
		public CKBasicModule[] GetCkModules()
		{
			initializationLock.EnterReadLock();
			try
			{
				// ToArray takes a snapshot inside the lock, so callers can iterate it after
				// Reinitialize has swapped the module list.
				return modules.Where(m => m is CKBasicModule).Cast<CKBasicModule>().ToArray();
			}
			finally
			{
				initializationLock.ExitReadLock();
			}
		}


		/// <summary>
		/// Returns non-null array of the modules, which runs in the current instance.
		/// Available also in the disabled modules.
		/// Thread safety guaranteed by lock.
		/// </summary>
		public Module.IModule[] GetModules()
		{
			initializationLock.EnterReadLock();
			try
			{
				// The copy is made under the read lock; an empty array means no modules are
				// loaded, never null.
				return modules.ToArray();
			}
			finally
			{
				initializationLock.ExitReadLock();
			}
		}


		/// <summary>
		/// Returns module by key from thread safe collection.
		/// </summary>
		public override Module.IModule GetModule(string key)
		{
			initializationLock.EnterReadLock();
			try
			{
				// Linear search over the loaded modules by config key. Returns null when no module
				// matches.
				return modules.FirstOrDefault(m => key == m.GetConfigKey());
			}
			finally
			{
				initializationLock.ExitReadLock();
			}
		}


		/// <summary>
		/// Returns module by key from thread safe collection.
		/// </summary>
		public CKBasicModule GetCkModule(string key)
		{
			// Returns null both when no module has the key and when the matching module is not a
			// CKBasicModule.
			return GetModule(key) as CKBasicModule;
		}
		#endregion modules access
		//Broadcast status

		private readonly Dictionary<string, StatusBroadcastDirective> otherInstancesStatus = new Dictionary<string, StatusBroadcastDirective>();

		/// <summary>
		/// Guards only cachedModuleConfigurationList. It is separate from initializationLock, so
		/// list readers wait only while the cached string is rebuilt or patched.
		/// </summary>
		private ReaderWriterLockSlim moduleConfigurationCacheLock = new ReaderWriterLockSlim();


		/// <summary>
		/// Class Constructor. Creates the license manager.
		/// </summary>
		public QMSCore() : base()
		{
			// Failures creating the license manager are logged to the event log instead of thrown.
			// License can therefore stay null, which is why several members check License before
			// using it.
			try
			{
				License = new CKLicenseManager();
			}
			catch (Exception ex)
			{
				SysUtils.ReportErrorToEventLog(EventSourceIdentifier, ex.Message);
			}
		}


		/// <summary>
		/// InitializeImpl replaces this logger after the log controller has been created for the
		/// vault.
		/// </summary>
		private ILogger logger = LogManager.GetLogger(typeof(QMSCore));

		/// <summary>
		/// Returns the option flags for the metadata structure cache.
		/// </summary>
		internal MetadataStructureCache.OptionFlags GetMetadataStructureCacheOptionFlags
		{
			// Event handlers are suppressed until Settings has loaded, and afterwards unless the
			// setting enables them.
			get => Settings == null || !Settings.EnableMetadataStructureCacheEventHandlers
				? MetadataStructureCache.OptionFlags.SuppressEventHandlers
				: MetadataStructureCache.OptionFlags.Default;
		}


		/// <summary>
		/// Returns the typed License content object.
		/// </summary>
		protected CKLicenseManager CKLicense => License as CKLicenseManager;


		/// <summary>
		/// Null when the Utilities module is not loaded or has another type.
		/// </summary>
		public UtilitiesModule Utilities
		{
			get => GetModule("M-Files.ComplianceKit.Utilities") as UtilitiesModule;
		}


		public ManagedPropertiesModule ManagedProperties
		{
			get => GetModule("M-Files.ComplianceKit.ManagedProperties") as ManagedPropertiesModule;
		}


		/// <summary>
		/// Filters modules which are not licensed, from the list.
		/// When license info is not possible to load, loads all modules.
		/// If license has no module list loads none of the licensed modules.
		/// </summary>
		protected IEnumerable<Module.IModule> LoadAvailableModules(IEnumerable<Module.IModule> loadFromModules)
		{
			// Filtering happens only when the license status is valid and the license lists at
			// least one module. A null license, an invalid status, or a missing or empty module
			// list returns the input unchanged. Example: licensed {A, B} and loaded {A, C} gives
			// {A}.
			if (License != null && MFUtils.IsValidLicenseStatus(License.LicenseStatus))
			{
				var licensedModules = CKLicense.AccessContent().Modules;
				if (licensedModules != null && licensedModules.Any())
				{
					// Where is lazy, so the license list is checked when the caller enumerates the
					// result.
					loadFromModules = loadFromModules.Where(m => licensedModules.Contains(m.GetConfigKey()));
				}
			}

			return loadFromModules;
		}


		/// <summary>
		/// Called if license content is changed.
		/// </summary>
		protected virtual void ApplyLicenseChanged()
		{
			// Only sets a flag. The status dashboard receives it, and InitializeImpl clears it.
			// The loaded module set does not change until the next initialization.
			licenseHasBeenChanged = true;
		}


		/// <summary>
		/// Public method to be accessed from other Ninject instances. Handles change of license.
		/// </summary>
		public override void SetApplicationLicense(string license)
		{
			// Compares the license's module lists before and after loading the new license.
			// Example: before {A, B} and after {B, C} gives enabled {C} and disabled {A}, so
			// ApplyLicenseChanged runs. It also runs when there was no content before but there is
			// now.
			List<string> modulesBefore = new List<string>();
			List<string> modulesAfter = new List<string>();
			bool beforeHasContent = CKLicense.HasContent;

			if (CKLicense != null && CKLicense.HasContent && CKLicense.AccessContent().Modules != null)
			{
				modulesBefore = CKLicense.AccessContent().Modules;
			}

			if (License != null)
			{
				// Reloading the license changes what ResolveModuleLoadingRestrictions computes, so
				// allowedModules is rebuilt right after.
				License.Load(license, PermanentVault);
				// reinit in case license was loaded by the task which did not access metadataCache.
				ResolveModuleLoadingRestrictions();
			}

			if (CKLicense != null && CKLicense.HasContent && CKLicense.AccessContent().Modules != null)
			{
				modulesAfter = CKLicense.AccessContent().Modules;
			}

			// Except gives set differences in both directions. Identical lists give two empty
			// lists and no change is signalled, unless content has just appeared.
			List<string> enabledModules = modulesAfter.Except(modulesBefore).ToList();
			List<string> disabledModules = modulesBefore.Except(modulesAfter).ToList();

			// Check if any modules were enabled or disabled,
			// or if the license was entered after startup.
			if (enabledModules.Any() || disabledModules.Any() || !beforeHasContent && CKLicense != null && CKLicense.HasContent)
			{
				ApplyLicenseChanged();
			}
		}


		public override void VaultActionNotification(string action, string data)
		{
			// Only the "VaultSettingsChanged" action is forwarded; every other action is ignored.
			if (action == "VaultSettingsChanged")
			{
				CyviRel.ComplianceKit.Common.VaultSettings.OnVaultSettingsChanged(data);
			}
		}

		/// <summary>
		/// True once ResolveModuleLoadingRestrictions found a license module list, an empty
		/// license, or a module definition file. AllowLoadOfModule then rejects any key not in
		/// allowedModules.
		/// </summary>
		private bool ModuleLoadingRestricted => allowedModules != null;

		#region ApplicationBase overrides

		/// <summary>
		/// Register installation of Extension
		/// </summary>
		public override void Install(Vault vault)
		{
			// AllowLoadOfModule reads both allowedModules and Settings, so the license is
			// evaluated, restrictions are resolved and Settings is loaded before base.Install
			// runs.
			License.Evaluate(vault);
			ResolveModuleLoadingRestrictions();

			Settings = ComplianceKitConfiguration.Load(vault);
			InstallEmbeddedApplications(vault);
			base.Install(vault);
			InstallFonts();
		}


		private void InstallEmbeddedApplications(Vault vaultSrc)
		{
			// Reads the installed COM management applications once. For each package in the
			// working directory that Settings permits, it looks for an installed app with the same
			// braced GUID. It reinstalls unless that app reports exactly the version string below.
			CustomApplications customApps = vaultSrc.CustomApplicationManagementOperations.GetCustomApplicationsEx2(MFCustomApplicationType.MFCustomApplicationManagement, MFExtApplicationPlatform.MFExtApplicationPlatform_COM);

			foreach (var package in CustomApplicationHelper.GetApplicationPackages(Directory.GetCurrentDirectory()))
			{
				if (!Settings.CanInstallApplication(package))
				{
					continue;
				}

				bool hasCurrentVersion = false;
				// find if current version is installed, so it does not need reinstall

				foreach (CustomApplication app in customApps)
				{
					// The first app with a matching ID ends the search, whether or not its version
					// matches.
					if (app.ID == "{" + package.Guid + "}")
					{
						if (app.Version == "26.6.1270.2")
						{
							hasCurrentVersion = true;
							break;
						}
						else
						{
							break;
						}
					}
				}

				if (!hasCurrentVersion)
				{
					try
					{
						// An install failure for one package is logged, and the loop goes on to
						// the next package. An already-exists error is not logged.
						vaultSrc.CustomApplicationManagementOperations.InstallCustomApplication(package.Path);
					}
					catch (Exception ex)
					{
						// Ignore already exists (error from other instance - race condition.)
						if (!ex.IsCyviRelAlreadyExistsError())
						{
							SysUtils.ReportErrorToEventLog(EventSourceIdentifier, ex);
						}
					}
				}
			}
		}


		protected override void InstallApplication(Vault vault)
		{
			base.InstallApplication(vault);
			// Registration with the domain helper happens only after the base install has
			// succeeded.
			ComplianceKitDomainHelper.RegisterInstalled(vault);
		}


		/// <summary>
		/// Called if extension is being uninstalled
		/// </summary>
		public override void Uninstall(Vault vault)
		{
			// Unregisters from the domain helper before the base uninstall removes the
			// application.
			ComplianceKitDomainHelper.Unregister(vault);
			base.Uninstall(vault);
		}


		/// <summary>
		/// Called when extension is initializing (at startup, or when requested)
		/// </summary>
		protected override void InitializeImpl(Vault vaultSrc)
		{
			try
			{
				// Created once and reused across reinitializations, so this instance's status
				// object persists for the process.
				instanceStatus ??= new CkStatus { Identifier = EventSourceIdentifier };

				// Stored statically for the dashboard, which keys this instance's status by this
				// server ID.
				CurrentServer = vaultSrc.GetVaultServerAttachments().GetCurrent();

				// instantialize and provide vault to log controller
				logController = new CkLogController(vaultSrc);

				logger = LogManager.GetLogger(typeof(QMSCore));
				logger.Info($"QMS initializing.");

				// alreadyInitialized is set only by Reinitialize. These registration calls, and
				// the status request in StartApplication, therefore happen until the first
				// Reinitialize.
				if (!alreadyInitialized)
				{
					ComplianceKitDomainHelper.RegisterStarting(vaultSrc);
				}

				// The license manager will throw an exception if the license is invalid
				License.Evaluate(vaultSrc);

				// A fresh initialization reflects the current license and configuration, so both
				// change markers are reset here.
				licenseHasBeenChanged = configsHasBeenChanged = false;

				ResolveModuleLoadingRestrictions();

				// Settings is reloaded on every initialization; later steps such as
				// KillProcessOnStartOperationsException and the upgrade flag read from it.
				Settings = ComplianceKitConfiguration.Load(vaultSrc);
				KillProcessOnStartOperationsException = Settings.KillProcessOnStartOperationsException;

				// Update status info.
				instanceStatus.ModulesDisabledForUpgrade = Settings?.Modules?.Any(m => m.DisabledForUpgrade) ?? false;

				// M-Files.DocUtility licenses are moved to VaultSettings structure
				CyviRel.DocUtils.Initialize.LoadLicenses();

				// Embed fonts.
				InstallFonts();

				try
				{
					// Cleared first so a successful initialization removes an earlier validation
					// error from status and from Apply responses.
					initializationException = null;
					base.InitializeImpl(vaultSrc);
				}
				catch (Exception ex)
				{
					// Only ModuleValidationException is absorbed: it is stored and logged as a
					// warning so the instance stays up with the error visible. Any other exception
					// propagates, but the finally block still records status, saves settings and
					// rebuilds the cache.
					if (ex is ModuleValidationException)
					{
						initializationException = ex as ModuleValidationException;
						SysUtils.ReportWarningToEventLog(EventSourceIdentifier, "", ex);
					}
					else
					{
						throw;
					}
				}
				finally
				{
					// Update status info.
					instanceStatus.SetInitialized(License?.Content<LicenseContentBase>(), initializationException);

					// Save default configuration
					if (Settings.Updated)
					{
						// Settings is written back only when its Updated flag is set, so most
						// initializations do not write to the vault.
						Settings.Save(vaultSrc);
					}

					// Rebuilt in the finally block, so ModuleConfiguration_List still reflects the
					// loaded modules after a validation failure.
					UpdateCachedModuleConfigurationList(vaultSrc);
					if (!alreadyInitialized)
					{
						ComplianceKitDomainHelper.RegisterStarted(vaultSrc);
					}
				}
			}
			catch (Exception ex)
			{
				throw;
			}
		}


		public override void Uninitialize(Vault vaultSrc)
		{
			// The log controller is shut down only after base uninitialization and the final log
			// line.
			base.Uninitialize(vaultSrc);
			logger.Info($"QMS uninitialized.");

			logController?.Shutdown();
		}


		protected override void StartApplication()
		{
			base.StartApplication();
			// The diagnostics manager looks up the AdvancedNotifications module, so it is created
			// after the base start.
			InitializeDiagnosticsConfManager();

			if (!alreadyInitialized)
			{
				// Asks other instances for their status on first start. Replies are stored by
				// HandleStatusReportBroadcast.
				SendStatusBroadcast(RequestStatusBroadcastType);
			}
		}


		/// <summary>
		/// Override LoadModules method to use assembly loading only with explicitly defined modules
		/// </summary>
		protected override IEnumerable<Module.IModule> LoadModules(Vault vault)
		{
			// Base loading runs first, then license filtering removes unlicensed modules from its
			// result.
			return LoadAvailableModules(base.LoadModules(vault));
		}


		protected override IConfigurationStorage CreateConfigurationStorage()
		{
			// Reinitialize casts ConfigurationStorage to this type to invalidate its cache. With
			// any other type the cast yields null and invalidation is skipped.
			return new QMS_Core.ConfigurationUpgrader.UpgradableConfigurationStorageInVault();
		}


		protected override Module.IModuleLoader CreateModuleLoader()
		{
			return new CkModuleLoader(this, "assemblies", GetType().Assembly);
		}


		protected override ValidationResultBase ValidateMetadataStructure(Vault vault)
		{
			// Returns an empty result. Module validation is done on demand by ValidateVault
			// instead.
			return new ValidationResultForValidation();
		}


		protected override ValidationResultBase ValidateModuleMetadataStructure(Vault vault)
		{
			return new ValidationResultForValidation();
		}


		protected override IMetadataStructureCacheEventSink CreateMetadataStructureCacheEventSink(Vault vault, IMetadataStructureCacheUpdate cache)
		{
			// Null means no event sink is registered; this matches the SuppressEventHandlers flag
			// chosen above.
			if (Settings.EnableMetadataStructureCacheEventHandlers)
			{
				return new MetadataStructureCacheEventSink(cache);
			}
			else
			{
				return null;
			}
		}

		#endregion ApplicationBase overrides


		#region Extension methods. Accessible with http POST.

		[VaultExtensionMethod("Decode.AppTask.Data", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string DecodeAppTaskData(EventHandlerEnvironment env)
		{
			// Requires exactly the method name and a task ID. An empty ID or an unknown task
			// returns an empty string instead of an error.
			if (env.InputParams.Count != 2)
				throw new ArgumentException("Three arguments expected. 1. MethodName, 2. TaskID");

			// The task's data is returned as a string.
			if (!string.IsNullOrEmpty(env.InputParams[1]))
			{
				var taskInfo = CyviRel.VAF.AppTasks.TaskHelper.GetTask(PermanentVault, env.InputParams[1]);
				if (taskInfo != null) return taskInfo.TaskData.AsString();
			}

			return string.Empty;
		}


		[VaultExtensionMethod("Debugging.TestPlaceholderExpansion", RequiredVaultAccess = MFVaultAccess.MFVaultAccessFull)]
		public string TestPlaceholderExpansion(EventHandlerEnvironment env)
		{
			if (env.InputParams.Count != 3)
				throw new ArgumentException("Three arguments expected. 1. MethodName, 2. ObjVer, 3. PlaceholderText");

			var objver = env.InputParams[1];
			var placeholderText = env.InputParams[2];

			var expand = ObjVerEx.Parse(env.Vault, objver).ExpandPlaceholderText(placeholderText);

			return expand;

		}


		[VaultExtensionMethod("SerializeStructure", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string SerializeStructure(EventHandlerEnvironment env)
		{
			// The second parameter chooses what to serialize. With no second parameter, the whole
			// structure is serialized.
			var serializer = new StructureSerializer(env.Vault, env.CurrentUserSessionInfo);
			if (env.InputParams.Count > 1)
			{
				string serializeWhat = env.InputParams[1].Trim();
				// A leading "{" sends the original untrimmed text as an explicit structure, and a
				// leading "[" is read as a JSON array of structure items.
				if (serializeWhat.StartsWith("{"))
				{
					return serializer.SerializeExplicitStructure(env.InputParams[1]);
				}
				else if (serializeWhat.StartsWith("["))
				{
					MFMetadataStructureItem[] structureItems = JsonConvert.DeserializeObject<MFMetadataStructureItem[]>(serializeWhat);
					return serializer.SerializeFullStructure(structureItems);
				}
				else
				{
					// Any other text is tried as a number and then as an enum name. For example
					// "3" is cast to item 3 and "MFMetadataStructureItemAll" is parsed by name. An
					// unknown name makes Enum.Parse throw.
					MFMetadataStructureItem structureItem = MFMetadataStructureItem.MFMetadataStructureItemNone;
					if (int.TryParse(serializeWhat, out int id))
						structureItem = (MFMetadataStructureItem)id;
					else
						structureItem = (MFMetadataStructureItem)Enum.Parse(typeof(MFMetadataStructureItem), serializeWhat);

					return serializer.SerializeFullStructure(new MFMetadataStructureItem[] { structureItem });
				}
			}
			return serializer.SerializeFullStructure(
				new MFMetadataStructureItem[] { MFMetadataStructureItem.MFMetadataStructureItemAll });
		}

		/// <summary>
		/// Resolve configuration for the client side.
		/// Contains generic data apart from the string resources and user level info.
		/// </summary>
		[VaultExtensionMethod(ExtMethod_GetUiConfigurationForModules, RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string GetUiConfigurationForModules(EventHandlerEnvironment env)
		{
			// All pieces go into one dictionary that is serialized as a single JSON object for the
			// client.
			var uiConfigs = new Dictionary<string, object>();
			uiConfigs["appVersion"] = ApplicationDefinition.Version.ToString();
			uiConfigs["cyvirelVersion"] = this.PermanentVault.GetServerVersionOfVault().Display;
			// The cached JSON list is parsed back into objects so it nests in the result instead
			// of appearing as a quoted string.
			uiConfigs["modules"] = JsonConvert.DeserializeObject<ConfigurationManager.ModuleJSONData[]>(ModuleConfiguration_List(env));
			uiConfigs["uiOptions"] = this.GetUiOptions(env.Vault);
			uiConfigs["userLevel"] = SecurityAttribute.ResolveUserLevel(new EventHandlerRequestContext(env));

			// Module client data is added only while no module is in error. A failure in one
			// module is logged and skipped, so other modules still contribute.
			if (!ModulesInError)
			{
				foreach (var module in GetModules())
				{
					if (module.Configuration != null && module.Configuration.Enabled)
					{
						try
						{
							// Add client-side configuration, like resources, from CK modules
							(module as CKBasicModule).AppendConfigurationForClient(env, uiConfigs);
						}
						catch (Exception ex)
						{
							// Avoid error breaking at runtime.
							SysUtils.ReportErrorToEventLog(ex);
						}
					}
				}
			}

			return JsonConvert.SerializeObject(uiConfigs);
		}

		#region Query configuration

		[VaultExtensionMethod(ExtMethod_ListModules, RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string ModuleConfiguration_List(EventHandlerEnvironment env)
		{
			// At least the method name must be present. The result is the cached string, read
			// under the read lock without querying the vault.
			if (env.InputParams == null || env.InputParams.Count < 1)
				throw new ArgumentException();

			try
			{
				// The lock is entered inside try, so the finally block releases it on return.
				moduleConfigurationCacheLock.EnterReadLock();
				return cachedModuleConfigurationList;
			}
			finally
			{
				moduleConfigurationCacheLock.ExitReadLock();
			}
		}


		/// <summary>
		/// Update <see cref="cachedModuleConfigurationList"/> with module configurations present in vault.
		/// </summary>
		private void UpdateCachedModuleConfigurationList(Vault vault)
		{
			try
			{
				moduleConfigurationCacheLock.EnterWriteLock();
				// Replaces the whole cached list with JSON freshly built from storage for every
				// loaded module.
				cachedModuleConfigurationList = ConfigurationManager.GetModuleConfigurationListInJSON(vault, ConfigurationStorage, GetModules().ToList());
			}
			finally
			{
				moduleConfigurationCacheLock.ExitWriteLock();
			}
		}


		/// <summary>
		/// Patch <see cref="cachedModuleConfigurationList"/> with a module configuration present in vault.
		/// </summary>
		private void PatchCachedModuleConfigurationList(Vault vault, string moduleConfigKey)
		{
			try
			{
				moduleConfigurationCacheLock.EnterWriteLock();

				var ckModule = GetCkModule(moduleConfigKey);
				// Patching works on the cached text: the module's previous JSON fragment is found
				// and replaced. If the fragment is not present, for example after a full rebuild
				// produced different text, nothing changes.
				if (ckModule != null && this.cachedModuleConfigurationList.Contains(ckModule.ConfigurationStatusJson))
				{
					var ckModuleUpdatedJson = ConfigurationManager.GetModuleConfigurationInJSON(vault, ConfigurationStorage, ckModule);
					// The module's stored fragment is updated together with the list, so the next
					// patch can find the new text.
					this.cachedModuleConfigurationList = this.cachedModuleConfigurationList.Replace(ckModule.ConfigurationStatusJson, ckModuleUpdatedJson);
					ckModule.SetConfigurationStatusJson(ckModuleUpdatedJson);
				}
			}
			finally
			{
				moduleConfigurationCacheLock.ExitWriteLock();
			}
		}


		/// <summary>
		/// Like <see cref="PatchCachedModuleConfigurationList(Vault, string)"/> but asynchronous to reduce impact to responsiveness. Use outside transactions!
		/// </summary>
		/// <param name="moduleConfigKey"></param>
		private void PatchCachedModuleConfigurationListAsync(string moduleConfigKey)
		{
			// Fire-and-forget on a thread pool task against PermanentVault, so the caller's
			// transaction vault is not used.
			Task.Factory.StartNew(() => this.PatchCachedModuleConfigurationList(this.PermanentVault, moduleConfigKey));
		}


		[VaultExtensionMethod(ExtMethod_ListDefaultStructures, RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string DefaultStructures_List(EventHandlerEnvironment env)
		{
			if (env.InputParams == null || env.InputParams.Count < 1)
				throw new ArgumentException();

			return ConfigurationManager.GetStructureListInJSON(env.Vault, ConfigurationStorage, GetModules());
		}


		[VaultExtensionMethod(ExtMethod_GetModuleSchema, RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string ModuleConfigurationSchema_Get(EventHandlerEnvironment env)
		{
			if (env.InputParams == null || env.InputParams.Count < 2)
				throw new ArgumentException();

			// An unknown module key produces a localized InvalidOperationException naming the key.
			var module = GetModule(env.InputParams[1]);
			if (module == null)
				throw new InvalidOperationException(String.Format(Resources.TextResources.ModuleIdentifierNotFound, env.InputParams[1]));

			var generator = new SchemaGenerator
			{
				ResourceManager = CyviRel.ComplianceKit.Resources.TextResources.ResourceManager,
				ConfigurationRequestContext = new Common.ModuleConfigurationRequestContext(env.Vault, env.CurrentUserID)
			};
			// The schema is generated from the module's configuration type, with resources and the
			// caller's request context.
			var schema = generator.GenerateSchema((module as CKBasicModule).GetConfigType());

			if (module is ObjectCreator.ObjectCreatorModule)
			{
				// ObjectCreator modules get an extra placeholder editor option.
				schema.Options["placeholderSettings"] = new GlobalPlaceholderEditorSettings { UrlFriendlyPlaceholderMatching = false };
			}

			return schema.ToJson();
		}


		internal JObject TryParseConfig(string configuration)
		{
			try
			{
				// A parse failure is logged and returns null, which EnforceSecuritySettings treats
				// as "return the text unchanged".
				return JObject.Parse(configuration);
			}
			catch (Exception ex)
			{
				SysUtils.ReportErrorToEventLog(EventSourceId, ex);
			}

			return null;
		}


		/// <summary>
		/// Removes passwords from the config json based on resolved security level.
		/// If configuration is not a valid JSON object, returns it as is.
		/// String empty or null is returned as is.
		/// </summary>
		public string EnforceSecuritySettings<T>(Vault vault, int userId, string configuration) where T: class, new()
		{
			// Passwords are stripped only from text that parses as a JSON object. Null, empty or
			// invalid text is returned as it was.
			var parsedConfig = TryParseConfig(configuration);
			if (parsedConfig != null)
			{
				return new SecuritySettings<T>().StripPasswords(new ModuleConfigurationRequestContext(vault, userId), parsedConfig);
			}

			return configuration;
		}


		[VaultExtensionMethod(ExtMethod_GetModuleConfiguration, RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string ModuleConfiguration_Get(EventHandlerEnvironment env)
		{
			if (env.InputParams == null || env.InputParams.Count < 2)
				throw new ArgumentException();

			// Reads the staged configuration, which is what the editor shows.
			var config = ConfigurationManager.GetConfiguration(env.Vault, ConfigurationStorage, env.InputParams[1], "staged");

			// Only the LogExporter configuration has passwords removed according to the caller's
			// security level.
			if (env.InputParams[1] == "M-Files.ComplianceKit.LogExporter")
			{
				config = EnforceSecuritySettings<LogExporter.LogExporterConfiguration>(env.Vault, env.CurrentUserID, config);
			}

			// Blank or missing configuration yields a disabled base configuration that carries the
			// requested ID.
			if (!string.IsNullOrWhiteSpace(config))
			{
				return config;
			}
			else
			{
				// Else return an empty base configuration
				return JsonConvert.SerializeObject(new ComplianceKitBasicConfiguration()
				{
					ConfigurationId = env.InputParams[1],
					Enabled = false
				});
			}
		}


		[VaultExtensionMethod(ExtMethod_GetDefaultModuleConfiguration, RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string ModuleConfiguration_GetDefault(EventHandlerEnvironment env)
		{
			if (env.InputParams == null || env.InputParams.Count < 2)
				throw new ArgumentException();

			var commandResponse = new ConfigurationDomainCommandResponse();

			var id = env.InputParams[1];
			// Uses the restricted module list when one exists, otherwise the keys of the loaded
			// modules. This list is passed into default generation.
			var configs = this.allowedModules ?? GetModules().Select(m => m.GetConfigKey()).ToList();

			// The default is built from module code for this ID, not read from the vault.
			var config = ConfigurationManager.GetDefaultConfiguration(id, configs);

			if (env.InputParams[1] == "M-Files.ComplianceKit.LogExporter")
			{
				config = EnforceSecuritySettings<LogExporter.LogExporterConfiguration>(env.Vault, env.CurrentUserID, config);
			}

			// Unlike ModuleConfiguration_Get, the configuration comes back wrapped in a
			// LoadConfiguration client directive.
			commandResponse.Directives.Add(new ClientDirective.LoadConfiguration()
			{
				Configuration = config,
			});

			return JsonConvert.SerializeObject(commandResponse);
		}

		#endregion Query configuration

		#region Save configuration

		[VaultExtensionMethod(ExtMethod_SaveModuleConfiguration, RequiredVaultAccess = MFVaultAccess.MFVaultAccessFull)]
		public string ModuleConfiguration_Put(EventHandlerEnvironment env)
		{
			if (env.InputParams == null || env.InputParams.Count < 3)
				throw new ArgumentException();

			string moduleid = env.InputParams[1];

			// The save goes through the secure path with the caller's request context. GetCkModule
			// returns null for unknown or non-CK keys.
			ConfigurationManager.PutConfigurationSecure(GetCkModule(moduleid), new EventHandlerRequestContext(env), env.InputParams[2]);

			// Send broadcast so that other instances can reload their configs
			SendConfigurationSavedBroadcast(env.Vault, moduleid);

			// Patched synchronously here so this instance's list is current when the response is
			// built. Other instances patch when they handle the broadcast.
			PatchCachedModuleConfigurationList(env.Vault, moduleid);

			// Update module conf ui stuff or handle if affected by license manager config change to update license manager summary part
			var commandResponse = new ConfigurationDomainCommandResponse();
			// The client revalidates the saved module's domain and the root domain, and receives a
			// fresh root or module status summary.
			commandResponse.Directives = new List<IClientDirective>()
			{
				new ClientDirective.RevalidateDomain()
				{
					DomainId = env.InputParams[1],
				},
				// Always revalidate the root domain too, because the generic configs might have changed.
				new ClientDirective.RevalidateDomain()
				{
					DomainId = "M-Files.ComplianceKit",
				},
				// Update status summary in any case, in case the config was something that would affect it.
				new ClientDirective.UpdateStatusSummary
				{
					StatusSummary = ResolveStatusSummary(env),
				},
			};

			return JsonConvert.SerializeObject(commandResponse);
		}
		#endregion Save configurations

		#region Apply configuration

		[VaultExtensionMethod(ExtMethod_ApplyConfiguration, RequiredVaultAccess = MFVaultAccess.MFVaultAccessFull)]
		public string ModuleConfiguration_Apply(EventHandlerEnvironment env)
		{
			if (env.InputParams == null || env.InputParams.Count < 1)
				throw new ArgumentException();

			// The first transaction applies every module's staged configuration and sends the
			// reinitialize broadcast. The reload runs in its own transaction afterwards.
			GetTransactionRunner().Run((vault) =>
			{
				foreach (var module in GetCkModules())
				{
					module.ApplyStagedConfiguration(vault);
				}

				// Other instances reinitialize from this broadcast. Their staleness check drops it
				// if they have already initialized after it was sent.
				SendReinitializeBroadcast(vault, env.CurrentUserID);
			});

			// The module keys before the reload are kept in order so they can be compared with the
			// keys afterwards.
			List<string> modulesBeforeReload = GetModules().Select(m => m.GetConfigKey()).ToArray().ToList();

			// Stamped with the current UTC time, so this reload passes the staleness check in
			// Reinitialize.
			GetTransactionRunner().Run((vault) =>
			{
				// In v2, reinitialization is included
				Reinitialize(vault, DateTime.UtcNow, false);
			});

			var commandResponse = new ConfigurationDomainCommandResponse();

			if (initializationException != null)
			{
				commandResponse.Directives.Add(new ClientDirective.ShowMessage
				{
					Message = initializationException.Message
				});
			}


			commandResponse.Directives.Add(new ClientDirective.RevalidateDomain()
			{
				// Always revalidate the modules root domain too, in case the generic configs change.
				DomainId = "M-Files.ComplianceKit",
			});

			List<string> modulesAfterReload = GetModules().Select(m => m.GetConfigKey()).ToArray().ToList();

			// A different key list, in content or order, makes the client reload the whole root
			// domain. Otherwise a dashboard refresh plus updated commands and statuses are enough.
			if (!modulesBeforeReload.SequenceEqual(modulesAfterReload))
			{
				// Reload domain for CK domain
				var domain = GetRootDomain(PermanentVault, env);
				commandResponse.Directives.Add(new ClientDirective.ReloadDomain
				{
					Domain = domain,
					ParentDomainId = "cyvirel.vaultapplications",
				});
			}
			else
			{
				// Refresh domain
				commandResponse.Directives.Add(new ClientDirective.RefreshDashboard());

				// add status and commands

				commandResponse.Directives.AddRange(ComplianceKitDomainHelper.GetUpdatedCommandsAndStatuses(PermanentVault, ConfigurationStorage, GetModules(), modulesInError, ModuleLoadingRestricted));
			}

			return JsonConvert.SerializeObject(commandResponse);
		}


		private bool Reinitialize(Vault vault, DateTime triggered, bool fromBroadcast)
		{
			initializationLock.EnterWriteLock();
			try
			{
				// Skips requests older than the last initialization. Example: a broadcast sent at
				// 10:00:05 reaching an instance that finished initializing at 10:00:07 returns
				// false without reloading.
				if (triggered < instanceStatus.LastInitialized)
				{
					return false;
				}

				// While this flag is set, ExecuteVaultExtensionMethod waits up to 60 seconds
				// before dispatching.
				reinitializing = true;
				instanceStatus.SetReinitializing(fromBroadcast);

				(ConfigurationStorage as QMS_Core.ConfigurationUpgrader.UpgradableConfigurationStorageInVault)?.InvalidateCache(null, null);

				// Task polling is paused and the task manager shut down before the reload. Polling
				// is re-enabled only if the reload succeeds; AssertApplicationInStableState can
				// switch it again later.
				TaskQueueManager.EnableTaskPolling(false, false);
				TaskManager.ShutdownAsync();

				// From now on InitializeImpl skips its first-start registrations.
				alreadyInitialized = true;

				// Keeps this value until the next Reinitialize. While it is true, SetEventHandlers
				// returns false without calling the base.
				this.applyingViaBroadcast = fromBroadcast;

				// Unforced, so the rebuild is skipped within 15 seconds of the last one when the
				// structure version is unchanged.
				ReinitializeMetadataStructureCache(vault);

				Reload(vault);

				// Populate the cache.
				UpdateCachedModuleConfigurationList(vault);

				TaskQueueManager.EnableTaskPolling(true, false);
			}
			catch (Exception ex)
			{
				instanceStatus.SetReinitialzationError(ex);
				SysUtils.ReportErrorToEventLog(SysUtils.DefaultEventSourceIdentifier, "Reinitialization failed.", ex);
				throw;
			}
			finally
			{
				// The flag is cleared and the write lock released whether the reload succeeded or
				// threw. Other instances then receive a status report with either the new state or
				// the recorded error.
				reinitializing = false;
				initializationLock.ExitWriteLock();
				// Sent after the write lock is released; SendStatusBroadcast takes the read lock
				// itself.
				SendStatusBroadcast(ReportStatusBroadcastType);
			}

			return true;
		}
		#endregion Apply configuration


		#region Apply metadata structure

		[VaultExtensionMethod(ExtMethod_ModuleUpgrade_GetPreviewDashboard, RequiredVaultAccess = MFVaultAccess.MFVaultAccessFull)]
		public string ModuleUpgrade_GetPreviewDashboard(EventHandlerEnvironment env)
		{
			string content = "";

			var assembly = Assembly.GetExecutingAssembly();
			// The page comes from an embedded resource in this assembly. A missing resource name
			// makes the StreamReader constructor throw.
			using (var tr = new System.IO.StreamReader(assembly.GetManifestResourceStream("CyviRel.ComplianceKit.Common.UIDashboards.vault_impact_preview.html")))
			{
				content = tr.ReadToEnd();
			}

			dynamic strings = new ExpandoObject();
			strings.strings = new ExpandoObject();
			strings.strings.upgrade_description = Resources.TextResources.ComplianceKit_UpgradeVaultStructureInfoOne;
			strings.strings.upgrade_selection_details = Resources.TextResources.ComplianceKit_UpgradeVaultStructureInfoTwo;

			// The quoted placeholder, quotes included, is replaced by a JSON object, so the page
			// receives an object literal rather than a string.
			content = content.Replace("\"%SRCDATA%\"", JsonConvert.SerializeObject(strings, Newtonsoft.Json.Formatting.None));

			var commandResponse = new ConfigurationDomainCommandResponse();
			commandResponse.Directives = new List<IClientDirective>()
			{
				new ClientDirective.ShowModalDashboard
				{
					Content = content,
				},
			};

			return JsonConvert.SerializeObject(commandResponse);
		}


		[VaultExtensionMethod(ExtMethod_PreviewMetadataStructure, RequiredVaultAccess = MFVaultAccess.MFVaultAccessFull)]
		public string MetadataStructure_Preview(EventHandlerEnvironment env)
		{
			if (env.InputParams == null || env.InputParams.Count < 1)
				throw new ArgumentException();

			// The parameters after the method name are passed on as the list of configurations to
			// preview.
			var results = VaultUpgrade.PreviewUpgrade(env.Vault, this, env.InputParams.Skip(1).ToList());

			return results;
		}


		private void DisableAllEventHandlersAndModules()
		{
			// Clears the handler methods and stops every module. Each configuration is marked
			// disabled in memory only; nothing is saved here.
			eventHandlerMethods?.Clear();

			modules.ForEach(m =>
			{
				// Stop runs for every module, including those without configuration.
				m.Stop();
				if (m.Configuration != null)
				{
					// Modules without a configuration object are stopped but not flagged.
					m.Configuration.Enabled = false;
				}
			});
		}


		[VaultExtensionMethod(ExtMethod_UpgradeMetadataStructure, RequiredVaultAccess = MFVaultAccess.MFVaultAccessFull)]
		public string MetadataStructure_Upgrade(EventHandlerEnvironment env)
		{
			if (env.InputParams == null || env.InputParams.Count < 1)
				throw new ArgumentException();


			// Stop all modules for the duration of the operation
			DisableAllEventHandlersAndModules();

			// The configuration IDs to override are sorted for the message. Example: ["B", "A"]
			// gives the success text, a blank line, then "- A" and "- B" on separate lines.
			var overridenConfigs = env.InputParams.Skip(1).ToList();
			overridenConfigs.Sort();
			var commandResponse = new ConfigurationDomainCommandResponse();
			var resultMessage = Resources.TextResources.ComplianceKit_UpgradeVaultStructure_Success;

			if (overridenConfigs.Any())
			{
				// The format string starts with its own newline, so two line breaks separate the
				// success text from the list.
				resultMessage += Environment.NewLine + String.Format(Environment.NewLine + "- {0}", String.Join("\n- ", overridenConfigs));
			}

			// Task polling is off for the duration of the upgrade and the forced cache rebuild.
			TaskQueueManager.EnableTaskPolling(false, false);

			// The upgrade runs on the caller's vault. The cache rebuild that follows uses
			// PermanentVault with force set, so the 15-second throttle does not apply.
			VaultUpgrade.DoUpgrade(env.Vault, this, overridenConfigs);
			// The upgrade is not complete if the cache has not been re-initialized
			ReinitializeMetadataStructureCache(PermanentVault, true);

			TaskQueueManager.EnableTaskPolling(true, false);

			// Send broadcast so that other instances can reload their configs
			SendConfigurationSavedBroadcast(PermanentVault, "");

			env.InputParams.Clear();

			commandResponse.Directives = new List<IClientDirective>()
			{
				new ClientDirective.RefreshMetadataCache(),
				new ClientDirective.ShowMessage()
				{
					Message = resultMessage
				},
				new ClientDirective.RefreshDashboard(),
			};

			return JsonConvert.SerializeObject(commandResponse);
		}
		#endregion Apply metadata structure

		#region Install metadata structure

		[VaultExtensionMethod(ExtMethod_InstallMetadataStructure, RequiredVaultAccess = MFVaultAccess.MFVaultAccessFull)]
		public string MetadataStructure_Install(EventHandlerEnvironment env)
		{
			if (env.InputParams == null || env.InputParams.Count < 1)
				throw new ArgumentException();

			// Stop all modules for the duration of the operation
			DisableAllEventHandlersAndModules();
			TaskQueueManager.EnableTaskPolling(false, false);

			// Installing the structure and resetting default configurations share one transaction,
			// so they commit or fail together.
			GetTransactionRunner().Run((Vault v) =>
			{
				VaultUpgrade.DoInstall(v);
				SetDefaultConfigs(v);
			});

			// The upgrade is not complete if the cache has not been re-initialized
			ReinitializeMetadataStructureCache(PermanentVault, true);


			// Rebuilt after the install so the listed configurations include the newly written
			// defaults.
			UpdateCachedModuleConfigurationList(PermanentVault);
			TaskQueueManager.EnableTaskPolling(true, false);

			var commandResponse = new ConfigurationDomainCommandResponse();
			commandResponse.Directives = new List<IClientDirective>(){
				new ClientDirective.ReloadDomain
				{
					// Reload domain for the vault applications -root
					Domain = GetRootDomain(this.PermanentVault, env),
					ParentDomainId = "cyvirel.vaultapplications",
				}, new ClientDirective.ShowMessage
				{
					Message =  Resources.TextResources.ComplianceKit_ImportFullStructureComplete,
				},
				new ClientDirective.RefreshMetadataCache(),
			};

			return JsonConvert.SerializeObject(commandResponse);
		}

		[VaultExtensionMethod(ExtMethod_SaveDefaultConfigs, RequiredVaultAccess = MFVaultAccess.MFVaultAccessFull)]
		public string MetadataStructure_SaveDefaultConfigs(EventHandlerEnvironment env)
		{
			if (env.InputParams == null || env.InputParams.Count < 1)
				throw new ArgumentException();

			GetTransactionRunner().Run((Vault v) =>
			{
				SetDefaultConfigs(v);
			});

			this.configsHasBeenChanged = true;
			UpdateCachedModuleConfigurationList(this.PermanentVault);

			var commandResponse = new ConfigurationDomainCommandResponse()
			{
				Directives = {
					new ClientDirective.ShowMessage
					{
						Message =  Resources.TextResources.ComplianceKit_ImportSampleConfigsComplete,
					},
					new ClientDirective.RefreshDashboard(),
				}
			};

			commandResponse.Directives.AddRange(ComplianceKitDomainHelper.GetUpdatedCommandsAndStatuses(PermanentVault, ConfigurationStorage, GetModules(), modulesInError, ModuleLoadingRestricted));

			return JsonConvert.SerializeObject(commandResponse);
		}


		private void SetDefaultConfigs(Vault vault)
		{
			// Loads every module fresh from the loader, not only the running ones, and does not
			// ignore load errors. Default configurations then cover every module the loader
			// provides.
			var allModules = ModuleLoader.LoadModules(vault, false, ignoreLoadErrors: false).ToList();
			var moduleIds = allModules.Select(module => module.GetConfigKey()).ToList();
			foreach (var module in allModules)
			{
				try
				{
					// Reset to defaults
					var configAsJson = ConfigurationManager.GetDefaultConfiguration(module.GetConfigKey(), moduleIds);
					// Defaults are written as staged data. They take effect only after
					// ModuleConfiguration_Apply.
					ConfigurationStorage.SaveConfigurationData(vault, module.GetConfigKey(), configAsJson, "staged");

					var ckModule = GetCkModule(module.GetConfigKey());
					// A running CK module drops its cached staged view so the next read sees the
					// new defaults. A failure for one module is logged as a warning and the loop
					// continues.
					ckModule?.InvalidateStagedModule();
				}
				catch (Exception e)
				{
					SysUtils.ReportToEventLog(EventSourceIdentifier, e.ToString(), System.Diagnostics.EventLogEntryType.Warning);
				}
			}

			// Send broadcast so that other instances can reload their configs
			SendConfigurationSavedBroadcast(PermanentVault, "");
		}


		#endregion Install metadata structure

		#region Validation

		[VaultExtensionMethod(ExtMethod_ValidateVault, RequiredVaultAccess = MFVaultAccess.MFVaultAccessFull)]
		public string ValidateVault(EventHandlerEnvironment env)
		{
			// With no parameters at all, an empty string is returned. With only the method name
			// every module is checked; extra parameters limit the check to those config keys.
			if (env.InputParams == null || env.InputParams.Count <= 0)
				return string.Empty;

			// Make sure cache is in synch
			ReinitializeMetadataStructureCache(env.Vault);


			var commandResponse = new ValidationResultForValidation();
			var conflicts = new List<ValidationFinding>();

			// Modules with unapplied staged changes are reported as conflicts before any
			// validation runs.
			foreach (var module in GetModules())
			{
				var ckModule = module as CKBasicModule;
				if (ckModule == null) continue;
				// Non-CK modules are skipped here, and so are modules not named when a filter is
				// given.
				if (env.InputParams.Count > 1 && !env.InputParams.Contains(ckModule.GetConfigKey()))
					continue;

				if (ckModule.HasStagedConfiguration())
				{
					var conflict = new ValidationFinding(ValidationFindingType.Conflict, ckModule.GetConfigKey(), Resources.TextResources.ConfPendingChangesValidationReference, Resources.TextResources.ConfPendingChangesValidationCategory, Resources.TextResources.ConfPendingChangesValidationDescription);
					conflicts.Add(conflict);
				}
			}

			// Validation runs against modules loaded from staged data, so pending edits are what
			// get checked.
			var validateModules = ModuleLoader.LoadStagedModules(env.Vault, true)
				.ToList();

			// An explicit filter can include disabled modules. When checking all modules, disabled
			// ones are skipped.
			if (env.InputParams.Count > 1) // if not all
			{
				validateModules = validateModules.Where(m => env.InputParams.Contains(m.GetConfigKey())).ToList();
			}
			else // if all is selected, skip validation of disabled modules
			{
				// Modules without configuration are dropped along with disabled ones.
				validateModules = validateModules.Where(m => m.Configuration != null && m.Configuration.Enabled).ToList();
			}

			conflicts.AddRange(ValidateModules(env.Vault, validateModules));

			foreach (var module in validateModules.Cast<CKBasicModule>())
			{
				// Details recorded while upgrading each module's stored configuration are added as
				// findings.
				var upgradeResults = module.UpgradableConfigStorage.GetUpgradeResults(module.GetConfigKey());
				if (upgradeResults != null)
					foreach (var actionResult in upgradeResults.ActionResults.Cast<QMS_Core.ConfigurationUpgrader.ConfigurationUpgradeActionResult>())
					{
						foreach (var detail in actionResult.Details)
						{
							conflicts.Add(UpgradeDetailsToValidationFinding(detail));
						}
					}
			}

			// Findings are ordered by type, source, category and reference. Reference loops are
			// ignored during serialization.
			return JsonConvert.SerializeObject(conflicts.OrderBy(f => f.Type).ThenBy(f => f.Source).ThenBy(f => f.Category).ThenBy(f => f.Reference),
				new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
		}


		private List<ValidationFinding> ValidateModules(Vault vault, List<Module.IModule> modules)
		{
			var conflicts = new List<ValidationFinding>();
			foreach (var module in modules)
			{
				// Modules without configuration add no findings. The header prefers the configured
				// ID and falls back to the module key, and to ToString when the name is empty.
				if (module.Configuration == null) continue;

				var results = new ValidationResultForValidation();
				// header.ConfigKey becomes the source of an exception finding.
				var header = new ValidationResultForValidation.SummaryModule
				{
					ConfigKey = !String.IsNullOrEmpty(module.Configuration.ConfigurationId)
						? module.Configuration.ConfigurationId
						: module.GetConfigKey(),
					Name = !String.IsNullOrEmpty(module.GetModuleName()) ? module.GetModuleName() : module.ToString()
				};
				try
				{
					module.ValidateConfiguration(vault, results);
				}
				catch (Exception ex)
				{
					// An exception becomes one Error finding with message and stack trace. The
					// continue still runs the finally block.
					conflicts.Add(new ValidationFinding(ValidationFindingType.Error, header.ConfigKey, "", "Exception", $"{ex.Message}\n\n{ex.StackTrace}"));
					continue;
				}

				finally
				{
					// Details collected before a failure are still reported, because this runs in
					// finally.
					conflicts.AddRange(DetailsToFindings(results.SearchResults.Details));
				}
			}
			return conflicts;
		}


		private ValidationFinding UpgradeDetailsToValidationFinding(Module.ConfigurationUpgrader.UpgradeDetail details)
		{
			// Maps upgrade states to finding types; any state not listed stays None. Warning maps
			// to Conflict and UnsuccessfulWarning to Warning.
			ValidationFindingType type = ValidationFindingType.None;
			switch (details.Status)
			{
				case Module.ConfigurationUpgrader.UpgradeState.Notice:
					type = ValidationFindingType.Information;
					break;

				case Module.ConfigurationUpgrader.UpgradeState.Warning:
					type = ValidationFindingType.Conflict;
					break;

				case Module.ConfigurationUpgrader.UpgradeState.UnsuccessfulWarning:
					type = ValidationFindingType.Warning;
					break;

				case Module.ConfigurationUpgrader.UpgradeState.Exception:
					type = ValidationFindingType.Error;
					break;

				case Module.ConfigurationUpgrader.UpgradeState.SuccessfulAdvanceNotice:
					type = ValidationFindingType.ActionRequired;
					break;
			}
			// The category is prefixed with "Upgrade: " and the JSON path is used as the
			// reference.
			return new ValidationFinding(type, details.Source, details.JSPath, "Upgrade: " + details.UpgradeKey, details.Message);
		}


		private List<ValidationFinding> DetailsToFindings(List<ValidationResultForValidation.DetailItem> details)
		{
			var conflicts = new List<ValidationFinding>();

			foreach (var detail in details)
			{
				// "Not Found" replaces a blank message for missing items, but only errors keep it,
				// because the non-error branch overwrites the message.
				var message = detail.Missing && string.IsNullOrWhiteSpace(detail.Message) ? "Not Found" : detail.Message;
				ValidationFindingType type;

				if (detail.Error)
				{
					type = ValidationFindingType.Error;
				}
				else
				{
					type = ValidationFindingType.Information;
					// Example: message "Class" with Id 5 gives "Class ID: 5". A blank message with
					// Id 5 gives "ID: 5". Id 0 leaves the message unchanged.
					message = detail.Message;

					// An Id of zero means no ID suffix is added.
					if (detail.Id != 0)
					{
						if (!string.IsNullOrWhiteSpace(message))
						{
							message += " ";
						}

						message += string.Format("ID: {0}", detail.Id);
					}
				}

				var validationResult = new ValidationFinding(type, detail.Configuration, detail.Reference, detail.Type, message, detail.Required);
				conflicts.Add(validationResult);
			}

			return conflicts;
		}
		#endregion Validation
		#region dashboard

		/// <summary>
		/// Resolves the configuration domain of the requested module,
		/// or the root domain when no module is given.
		/// </summary>
		protected ConfigurationDomain GetConfigurationDomainInternal(EventHandlerEnvironment env)
		{
			ConfigurationDomain domain = null;
			// A module key returns that module's domain, or null for an unknown key. No key
			// returns the root domain.
			if (env.InputParams != null && env.InputParams.Count > 1)
			{
				var moduleid = env.InputParams[1];
				var module = GetModule(moduleid);

				if (module != null)
				{
					domain = ComplianceKitDomainHelper.GetModuleDomain(env.Vault, ConfigurationStorage, module, modulesInError);
				}
			}
			else
			{
				domain = GetRootDomain(env.Vault, env);
			}

			return domain;
		}


		protected ConfigurationDomain GetRootDomain(Vault vault, EventHandlerEnvironment env)
		{
			ConfigurationDomain domain = null;
			// With a valid license the root domain includes every module and a diagnostics
			// subdomain. When both the AdvancedNotifications domain and its module exist, the
			// rules domain is nested under it.
			if (MFUtils.IsValidLicenseStatus(License.LicenseStatus))
			{
				domain = ComplianceKitDomainHelper.GetDomain(vault, ConfigurationStorage, GetModules(), modulesInError, ModuleLoadingRestricted);

				// The diagnostics domain is built with a depth hint of 2.
				var diagnosticsDomain = diagnosticsConfManager.CreateDomainDefinition(new EventHandlerRequestContext(env), new CyviRel.VAF.Configuration.AdminConfigurations.DomainNodeLocation(diagnosticsNode), depthHint: 2);
				domain.SubDomains.Add(new ConfigurationDomainOrSource
				{
					Value = diagnosticsDomain,
				});


				// Finds the AdvancedNotifications subdomain by ID among the module subdomains.
				var advNotificationsDomain = domain.SubDomains.TypedValue.Find(cdos => (cdos.Value as ConfigurationDomain)?.ID == "M-Files.ComplianceKit.AdvancedNotifications");
				var advNotificsModule = GetModule("M-Files.ComplianceKit.AdvancedNotifications") as AdvancedNotificationsModule;

				if (advNotificationsDomain != null && advNotificsModule != null)
				{
					var rulesDomain = advNotifRulesManager.CreateDomainDefinition(new EventHandlerRequestContext(env), new CyviRel.VAF.Configuration.AdminConfigurations.DomainNodeLocation(advNotificsModule.rulesConfigurationNode), 0);
					advNotificationsDomain.TypedValue.SubDomains = new ConfigurationDomainsOrSource();
					advNotificationsDomain.TypedValue.SubDomains.Add(new ConfigurationDomainOrSource { Value = rulesDomain });
				}
			}
			else
			{
				bool forceRestrictedModuleLoading = true;
				// With no valid license, an empty module list is used, and true is passed where
				// the valid branch passes modulesInError.
				domain = ComplianceKitDomainHelper.GetDomain(vault, ConfigurationStorage, new List<Module.IModule>(), forceRestrictedModuleLoading, ModuleLoadingRestricted);
			}


			return domain;
		}


		[VaultExtensionMethod(ExtMethod_GetConfigurationDomain, RequiredVaultAccess = MFVaultAccess.MFVaultAccessFull)]
		public string GetConfigurationDomain(EventHandlerEnvironment env)
		{
			var domain = GetConfigurationDomainInternal(env);

			// A null domain, such as an unknown module key, is returned as an empty string instead
			// of JSON.
			if (domain == null) return "";

			return JsonConvert.SerializeObject(domain);
		}


		public string ResolveDashboardContent(EventHandlerEnvironment env, bool isUiRefresh)
		{
			// A module key returns that module's dashboard, and an unknown key throws. Without a
			// key, the root dashboard combines this instance's status with the statuses reported
			// by other instances.
			if (env.InputParams != null && env.InputParams.Count > 1)
			{
				// Module specific dashboard
				var moduleid = env.InputParams[1];
				var module = GetModule(moduleid);
				if (module != null)
				{
					return ComplianceKitDomainHelper.GetModuleDashboard(env.Vault, ConfigurationStorage, module, modulesInError, env.CurrentUserID, isUiRefresh);
				}
				else
				{
					throw new Exception("Module with identifier \"" + moduleid + "\", was not found.");
				}
			}

			// Maps server IDs to their latest status; this server's own entry is added first.
			var serverStatuses = new Dictionary<string, StatusBroadcastDirective>();
			initializationLock.EnterReadLock();
			try
			{
				// Cloned under the read lock, so the dashboard gets a snapshot that a concurrent
				// Reinitialize cannot change.
				serverStatuses[CurrentServer.ServerID] = new StatusBroadcastDirective { GeneratedFromGuid = CurrentServer.ServerID, SentAt = DateTime.UtcNow, InstanceStatus = instanceStatus.Clone() };
			}
			finally
			{
				initializationLock.ExitReadLock();
			}

			DateTime requestedAt;

			// The request time and the other instances' statuses are read under the same lock that
			// the broadcast handlers and cleanup use.
			lock (otherInstancesStatus)
			{
				requestedAt = statusLastRequested;
				foreach (var directiveKVP in otherInstancesStatus)
				{
					serverStatuses.Add(directiveKVP.Key, directiveKVP.Value);
				}
			}

			// Info about configurations from CK Basic only
			return ComplianceKitDomainHelper.GetStatusDashboard(env.Vault, GetModules(), modulesInError, License.Content<LicenseContentBase>(), licenseHasBeenChanged, requestedAt, serverStatuses);
		}


		/// <summary>
		/// Resolving property: Dashboard contents (loaded, at initiation of dashboard)
		/// Configuration Modules status dashboard
		/// </summary>
		[VaultExtensionMethod(ExtMethod_GetStatusDashboard, RequiredVaultAccess = MFVaultAccess.MFVaultAccessFull)]
		public string GetStatusDashboard(EventHandlerEnvironment env)
		{
			return ResolveDashboardContent(env, false);
		}


		/// <summary>
		/// Resolving property: Dashboard Contents (dynamically loading dashboard contents)
		/// Configuration
		/// Status and dashboards as well as list of commands are forwarded to clients.
		/// </summary>
		[VaultExtensionMethod(ExtMethod_RefreshUiData, RequiredVaultAccess = MFVaultAccess.MFVaultAccessFull)]
		public string RefreshUiData(EventHandlerEnvironment env)
		{
			// Dashboard content, status summary and commands are each resolved from the same
			// parameters and returned together.
			var commandResponse = new ConfigurationDomainCommandResponse()
			{
				Directives = new List<IClientDirective>
				{
					new ClientDirective.UpdateDashboardContent
					{
						Content = ResolveDashboardContent(env, true)
					},
					new ClientDirective.UpdateStatusSummary
					{
						StatusSummary = ResolveStatusSummary(env)
					},
					new ClientDirective.UpdateCommands
					{
						Commands = ResolveCommands(env)
					}
				}
			};

			return JsonConvert.SerializeObject(commandResponse);
		}


		/// <summary>
		/// Resolving property: Commands
		/// Configuration CK Module commands
		/// </summary>
		private List<Interfaces.Domain.IConfigurationDomainCommand> ResolveCommands(EventHandlerEnvironment env)
		{
			var commands = new List<Interfaces.Domain.IConfigurationDomainCommand>();
			if (env.InputParams != null && env.InputParams.Count > 1)
			{
				// Module specific commands
				var moduleid = env.InputParams[1];
				var module = GetModule(moduleid);

				if (module != null)
				{
					commands = ComplianceKitDomainHelper.GetModuleCommands(env.Vault, ConfigurationStorage, module, modulesInError);
				}
			}
			else
			{
				// Root commands depend only on whether module loading is restricted.
				commands = ComplianceKitDomainHelper.GetCommands(ModuleLoadingRestricted);
			}

			return commands;
		}


		/// <summary>
		/// Resolving property: Commands
		/// Configuration CK Module commands
		/// </summary>
		[VaultExtensionMethod(ExtMethod_GetDomainCommands, RequiredVaultAccess = MFVaultAccess.MFVaultAccessFull)]
		public string GetDomainCommands(EventHandlerEnvironment env)
		{
			var commands = ResolveCommands(env);

			if (commands == null) return "";

			return JsonConvert.SerializeObject(commands);
		}


		/// <summary>
		/// Resolving characteristics: Status Summary
		/// Configuration Module current status sent to client
		/// </summary>
		public DomainStatusSummary ResolveStatusSummary(EventHandlerEnvironment env)
		{
			DomainStatusSummary result = null;
			if (env.InputParams != null && env.InputParams.Count > 1)
			{
				// Module specific status
				var moduleid = env.InputParams[1];
				var module = GetModule(moduleid);

				if (module != null)
				{
					result = ComplianceKitDomainHelper.GetModuleStatus(env.Vault, module, modulesInError);
				}
			}
			else
			{
				// The root status summary depends only on the module error flag.
				result = ComplianceKitDomainHelper.GetStatus(modulesInError);
			}

			return result;
		}


		/// <summary>
		/// Resolving characteristics: Status Summary
		/// Configuration Module current status sent to client
		/// </summary>
		[VaultExtensionMethod(ExtMethod_GetDomainStatus, RequiredVaultAccess = MFVaultAccess.MFVaultAccessFull)]
		public string GetDomainStatus(EventHandlerEnvironment env)
		{
			var status = ResolveStatusSummary(env);

			if (status == null) return "";

			return JsonConvert.SerializeObject(status);
		}


		public UiOptions GetUiOptions(Vault vault)
		{
			// Custom ui options

			var uiOptions = new UiOptions();
			// Builds the union of no-copy and no-checkout classes over enabled CK modules.
			uiOptions.NoCheckOutClasses = new List<int>();
			uiOptions.NoCopyClasses = new List<int>();
			foreach (var module in GetModules())
			{
				if (module.Configuration != null && module.Configuration.Enabled && module is CKBasicModule)
				{
					if ((module as CKBasicModule).NoCopyClasses != null)
					{
						foreach (var classValue in (module as CKBasicModule).NoCopyClasses)
						{
							// Only references that resolve to a class in this vault contribute
							// their ID.
							if (classValue.Resolve(vault, typeof(ObjectClass)).IsResolved)
							{
								uiOptions.NoCopyClasses.Add(classValue.ID);
							}
						}
					}

					if ((module as CKBasicModule).NoCheckOutClasses != null)
					{
						foreach (var classValue in (module as CKBasicModule).NoCheckOutClasses)
						{
							if (classValue.Resolve(vault, typeof(ObjectClass)).IsResolved)
							{
								uiOptions.NoCheckOutClasses.Add(classValue.ID);
							}
						}
					}
				}
			}
			// Duplicates are removed. Example: two modules both listing class 12 give [12].
			uiOptions.NoCheckOutClasses = uiOptions.NoCheckOutClasses.Distinct().ToList();
			uiOptions.NoCopyClasses = uiOptions.NoCopyClasses.Distinct().ToList();
			return uiOptions;
		}

		[VaultExtensionMethod("UIOptions_Get", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string UiOptionsGet(EventHandlerEnvironment env)
		{
			if (env.InputParams == null || env.InputParams.Count < 1)
				throw new ArgumentException();

			return JsonConvert.SerializeObject(this.GetUiOptions(env.Vault));
		}
		#endregion dashboard

		#region Helpers

		[VaultExtensionMethod("SearchConditions.IsMatch", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string IsMatch(EventHandlerEnvironment env)
		{
			if (env.InputParams == null || env.InputParams.Count < 3)
				throw new ArgumentException();

			// The first parameter is parsed as an object version and the second is an exported
			// search string.
			var objVerEx = new ObjVerEx(env.Vault, MFUtils.ParseObjVerString(env.InputParams[1]));

			// An object version of all zeros returns "False" without evaluating conditions.
			if (objVerEx.Type == 0 && objVerEx.ID == 0 && objVerEx.Version == 0)
			{
				return bool.FalseString;
			}

			// The exported search string from the second parameter is loaded into a new set of
			// search conditions.
			var conditions = new SearchConditionsClass();
			conditions.AppendFromExportedSearchString(env.InputParams[2]);

			// Evaluated as the calling user with exceptions enabled, so evaluation errors reach
			// the client. A successful result is "True" or "False".
			return new SearchConditionsJA(conditions)
				.IsMatch(objVerEx, throwException: true, userID: env.CurrentUserID)
				.ToString();
		}

		#endregion Helpers
		#endregion Extension methods. Accessible with http POST.

		#region VAF overrides

		/// <summary>
		/// Returns server-specific event source ID. Should be overriden as a property.
		/// </summary>
		public override string EventSourceIdentifier
		{
			get
			{
				// Returns the same value as the static EventSourceId.
				return QMSCore.EventSourceId;
			}
		}


		/// <summary>
		/// Returns event source ID string
		/// </summary>
		public static string EventSourceId
		{
			// Static, so the static InstallFonts can log with it.
			get => "M-Files Compliance Kit 26.6.1270.2";
		}


		/// <summary>
		/// Resolves if the module is allowed to load.
		/// Reads license file, resolves a list of allowed modules, also disabling the configuration based excluded modules. Applies reset to defaults.
		/// </summary>
		public override bool AllowLoadOfModule(CyviRel.VAF.Module.IModule module)
		{
			// Rejects keys outside allowedModules when loading is restricted; otherwise Settings
			// decides. Settings must be loaded before this is called.
			var configKey = module.GetConfigKey();

			// allowedModules is non-null here because ModuleLoadingRestricted is true.
			if (ModuleLoadingRestricted && !allowedModules.Contains(configKey))
			{
				return false;
			}

			// Settings has the final say on every module that passes the restriction check.
			return Settings.CanLoadModule(configKey);
		}


		protected override IMetadataStructureValidator CreateMetadataStructureValidator()
		{
			return new QMSVaultValidation();
		}


		protected override EventHandlerEnvironment GetEventHandlerEnvironment(ScriptEnvironment scriptEnv)
		{
			// A non-null vault in the environment is replaced with this application's local vault.
			EventHandlerEnvironment result = ScriptEnvironment.GetEventHandlerEnvironment(scriptEnv);
			if (result.Vault != null)
			{
				result.Vault = this.ConvertToLocalVault(result.Vault);
			}
			return result;
		}


		private void CompatibilityLicenseAssert(EnvironmentBase env)
		{
			// The status dashboard, configuration domain, validation and transaction proxy methods
			// are exempt, so those calls still work without a valid license.
			var eventHandlerEnv = env as EventHandlerEnvironment;
			if (eventHandlerEnv != null && eventHandlerEnv.EventType == MFEventHandlerType.MFEventHandlerExternalMethod)
			{
				// The method name falls back to the first input parameter when the environment has
				// no method name.
				var name = eventHandlerEnv.VaultExtensionMethodName ?? eventHandlerEnv.InputParams[0];

				if (name == ExtMethod_GetStatusDashboard || name == ExtMethod_GetConfigurationDomain
					|| name == ExtMethod_ValidateVault || name == ExtMethod_TransactionProxy)
				{
					return;
				}
			}

			// On servers of the versions tested below, only the three license statuses listed
			// allow the call; any other status throws.
			var version = env.Vault.GetServerVersionOfVault();

			if ((version.IsAtleast(11, 3, -1, -1) || version.IsAtleast(12, -1, -1, -1)))
			{
				// Require valid-content license due to RX-3124 fix.
				if (this.License.LicenseStatus != MFApplicationLicenseStatus.MFLicenseValidContent
					&& this.License.LicenseStatus != MFApplicationLicenseStatus.MFLicenseValidNoContent
					&& this.License.LicenseStatus != MFApplicationLicenseStatus.MFLicensePendingExpiration)
				{
					throw new Exception(Resources.TextResources.LicenseInvalidLicencePreventAction);
				}
			}
		}


		[VaultExtensionMethod(ExtMethodSaveUpgradedConfiguration, RequiredVaultAccess = MFVaultAccess.MFVaultAccessFull)]
		public string SaveUpgradedConfiguration(EventHandlerEnvironment env)
		{
			// Requires the method name and a module key.
			if (env.InputParams.Count < 2)
				throw new ArgumentException("env.InputParams");

			var commandResponse = new ConfigurationDomainCommandResponse();

			var moduleid = env.InputParams[1];
			// An unknown or non-CK module gets a message directive instead of an exception.
			var module = GetModule(moduleid) as CKBasicModule;

			if (module != null)
			{
				// Reads the staged configuration and writes it back through PutConfiguration with
				// only this module in the list.
				ConfigurationManager.PutConfiguration(env.Vault, ConfigurationStorage, new List<Module.IModule> { module },
					moduleid, ConfigurationManager.GetConfiguration(env.Vault, ConfigurationStorage, moduleid, "staged"));
				// Dropping the module's staged view makes later reads see the saved data.
				module.InvalidateStagedModule();

				commandResponse.Directives = new List<IClientDirective>()
				{
					new ClientDirective.ShowMessage
					{
						Message = Resources.TextResources.SaveUpgradedConfiguration_SuccessMessage,
					},
					new ClientDirective.RefreshDashboard
					{
						DomainId = moduleid,
					},
					new ClientDirective.ReloadDomain
					{
						Domain = ComplianceKitDomainHelper.GetModuleDomain(env.Vault, ConfigurationStorage, module, modulesInError),
						ParentDomainId = "M-Files.ComplianceKit"
					}
				};
				return JsonConvert.SerializeObject(commandResponse);
			}
			else
			{
				// Only a message comes back; no domain is reloaded.
				commandResponse.Directives = new List<IClientDirective>()
				{
					new ClientDirective.ShowMessage
					{
						Message = string.Format(Resources.TextResources.SaveUpgradedConfiguration_ModuleNotFound, moduleid),
					},
				};
				return JsonConvert.SerializeObject(commandResponse);
			}
		}


		/// <summary>
		/// Constraint application operations, if not in stable state
		/// </summary>
		protected override void AssertApplicationInStableState(EnvironmentBase env)
		{
			// The proxy bypass applies only when the call has no method name and the first
			// parameter is the proxy name.
			if (env is EventHandlerEnvironment eventHandlerEnv && eventHandlerEnv.EventType == MFEventHandlerType.MFEventHandlerExternalMethod
				&& eventHandlerEnv.VaultExtensionMethodName == null && eventHandlerEnv.InputParams?.Count > 0
				&& eventHandlerEnv.InputParams[0] == ExtMethod_TransactionProxy)
			{
				// Allow all transactions, so that the proxy's state check can raise the exception with error details to transaction.
				return;
			}

			// Base state checks and the license check run before the module error checks.
			base.AssertApplicationInStableState(env);

			CompatibilityLicenseAssert(env);

			// While modules are in error, task polling is switched off. Extension methods pass
			// only if their name is allowed, other events pass only when no handler methods are
			// registered, and everything else is cancelled.
			if (modulesInError)
			{
				// Polling is switched off on every gated call while modules are in error, and
				// switched on again by the first call after the error clears.
				TaskQueueManager.EnableTaskPolling(false, false);

				if (env is EventHandlerEnvironment eventHandlerEnvironment && eventHandlerEnvironment.EventType == MFEventHandlerType.MFEventHandlerExternalMethod)
				{
					// Allow operations with "configuration" ext methods.
					var allowExtMethods = new List<string>
					{
						ExtMethod_ListModules,
						ExtMethod_GetModuleSchema,
						ExtMethod_GetModuleConfiguration,
						ExtMethod_SaveModuleConfiguration,
						ExtMethod_GetDefaultModuleConfiguration,
						ExtMethod_ApplyConfiguration,
						ExtMethod_ListDefaultStructures,
						ExtMethod_ValidateVault,
						ExtMethodSaveUpgradedConfiguration,
						ExtMethod_UpgradeMetadataStructure,
						ExtMethod_PreviewMetadataStructure,
						ExtMethod_ModuleUpgrade_GetPreviewDashboard,
						ExtMethod_InstallMetadataStructure,
						ExtMethod_UpgradeMetadataStructure,
						ExtMethod_PreviewMetadataStructure,
						ExtMethod_SaveDefaultConfigs,
						ExtMethod_SerializeStructure,
						ExtMethod_GetConfigurationDomain,
						ExtMethod_GetStatusDashboard,
						ExtMethod_GetDomainCommands,
						ExtMethod_GetDomainStatus,
						ExtMethod_RequestGroupStatusUpdate,
						ExtMethod_TransactionProxy,
						ExtMethod_DiagnosticsConfAdmin
					};

					// Each loaded CK module adds its own extension methods to the allow list.
					foreach (var module in GetModules())
					{
						var task = module as CKBasicModule;
						if (task != null)
						{
							allowExtMethods.AddRange(task.GetAllowedExtensionMethods());
						}
					}

					// Only the first input parameter is matched against the allow list.
					if (eventHandlerEnvironment.InputParams != null && eventHandlerEnvironment.InputParams.Count > 0 && allowExtMethods.Contains(eventHandlerEnvironment.InputParams[0]))
					{
						return;
					}
				}
				else if (!eventHandlerMethods.Any())
				{
					return;
				}

				// Reached for extension methods not on the allow list, and for other events while
				// handler methods are still registered.
				throw new OperationCanceledException(Resources.TextResources.ModulesInErrorDenyOperations);
			}

			// Reached when no module is in error, so polling resumes after an earlier gated call
			// turned it off.
			TaskQueueManager.EnableTaskPolling(true, false);
		}

		/// <summary>
		/// Null until Install or InitializeImpl loads it. GetMetadataStructureCacheOptionFlags
		/// checks for that; AllowLoadOfModule and CreateMetadataStructureCacheEventSink do not.
		/// </summary>
		private ComplianceKitConfiguration Settings;
		/// <summary>
		/// JSON text of all module configurations. UpdateCachedModuleConfigurationList replaces it
		/// whole, and PatchCachedModuleConfigurationList edits it by string replacement.
		/// </summary>
		private string cachedModuleConfigurationList;

		private static void InstallFonts()
		{
			try
			{
				// Scans the "ReferenceVault" subfolder of the working directory for .ttf files. A
				// font is copied into the system fonts folder and registered only when its shell
				// title is non-empty. A single try wraps the loop, so the first exception stops
				// the remaining files.
				string fontsFolder = Directory.GetCurrentDirectory();
				// Fonts are taken from ReferenceVault, because they cannot be in the MSI Installer and embedded
				// Directory contains font specific names
				fontsFolder = Path.Combine(fontsFolder, "ReferenceVault");

				// also all other ttf fonts within folder might be added
				foreach (string file in Directory.EnumerateFiles(fontsFolder, "*.ttf"))
				{
					string fileName = Path.GetFileName(file);
					// Get the title of the font
					string title = "";
					// The shell folder is opened again for each file.
					Shell32.Folder objFolder = GetShell32NameSpaceFolder(fontsFolder);
					Shell32.FolderItem folderItem = objFolder.ParseName(fileName);
					if (folderItem != null)
					{
						// Find the index of the "Title" detail column.
						int titleIndex = -1;
						// Column headers are read until the first empty one. If none is "title",
						// titleIndex stays -1.
						for (int i = 0; i < short.MaxValue; i++)
						{
							string value = objFolder.GetDetailsOf(null, i);
							if (String.IsNullOrEmpty(value)) { break; }
							if (String.Compare(value.Trim(), "title", true) == 0)
							{
								titleIndex = i;
								break;
							}
						}


						// The detail read with that index becomes the font's registry value name,
						// after " (TrueType)" is appended.
						title = objFolder.GetDetailsOf(folderItem, titleIndex);
					}

					if (!String.IsNullOrEmpty(title.Trim()))
					{
						title = title + " (TrueType)";

						// An existing file of the same name in the fonts folder is not
						// overwritten.
						string fontPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), fileName);

						if (!File.Exists(fontPath))
						{
							File.Copy(file, fontPath);
						}

						// Font installation
						if (AddFontResource(fontPath) > 0)
						{
							// The value name is the title and the data is the bare file name in
							// the fonts folder.
							Microsoft.Win32.Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Fonts",
								title, fileName);
						}
					}

				}
			}
			catch (Exception ex)
			{
				SysUtils.ReportErrorToEventLog(EventSourceId, ex.Message);
			}
		}


		private static Shell32.Folder GetShell32NameSpaceFolder(string folderPath)
		{
			// The shell object is created late-bound from its ProgID, and NameSpace is invoked by
			// reflection.
			Type shellAppType = Type.GetTypeFromProgID("Shell.Application");

			// An instance of the shell application is created from the type resolved by ProgID.
			object shell = Activator.CreateInstance(shellAppType);
			Shell32.Folder objFolder = (Shell32.Folder)shellAppType.InvokeMember("NameSpace",
			System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { folderPath });

			return objFolder;
		}


		private void ResolveModuleLoadingRestrictions()
		{
			// Reset first, so unrestricted loading results when neither source below supplies a
			// list.
			allowedModules = null;
			List<string> licenseModules = null;
			List<string> assemblyModules = null;

			// No license or no content gives an empty list, which later restricts loading to
			// nothing unless the file list is intersected. Content with a non-empty module list
			// uses that list. Content with a null or empty list leaves licenseModules null, so the
			// license imposes no restriction.
			if (CKLicense == null || !CKLicense.HasContent)
				licenseModules = new List<string>();
			else if (!CKLicense.HasContent || !CKLicense.AccessContent().Modules.IsNullOrEmpty())
				licenseModules = CKLicense.AccessContent().Modules;

			// The definition file sits next to this assembly, with the assembly's extension
			// replaced by "ModuleDef.xml".
			string definitionList = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, "ModuleDef.xml");
			if (File.Exists(definitionList))
			{
				try
				{
					XmlDocument document = new XmlDocument();
					document.Load(definitionList);
					// Only a file with an /assembly/load node sets assemblyModules; an empty load
					// node gives an empty list. Load errors are logged and rethrown.
					if (document.SelectSingleNode("/assembly/load") != null)
					{
						var xmlModules = document.SelectNodes("/assembly/load/module");
						assemblyModules = new List<string>();
						foreach (XmlNode module in xmlModules)
							assemblyModules.Add(module.InnerText);
					}
				}
				catch (Exception ex)
				{
					SysUtils.ReportErrorToEventLog(EventSourceIdentifier, "Exception from load of module definitions " + Path.GetFileName(definitionList), ex);
					throw;
				}
			}

			// Both lists give their intersection, for example license {A, B} and file {B, C} give
			// {B}. Only one list uses that list. Neither leaves allowedModules null.
			if (licenseModules != null && assemblyModules != null)
			{
				allowedModules = licenseModules.Intersect(assemblyModules).ToList();
				return;
			}
			else if (licenseModules != null)
			{
				allowedModules = licenseModules;
				return;
			}
			else if (assemblyModules != null)
			{
				allowedModules = assemblyModules;
				return;
			}
		}

		/// <summary>
		/// Written by Reinitialize and read by SetEventHandlers. volatile makes the latest value
		/// visible across threads without the lock.
		/// </summary>
		private volatile bool applyingViaBroadcast = false;

		/// <summary>
		/// Set only by Reinitialize; InitializeImpl and StartApplication use it to skip first-start
		/// steps.
		/// </summary>
		private volatile bool alreadyInitialized = false;

		/// <summary>
		/// ExecuteVaultExtensionMethod polls this flag without taking any lock.
		/// </summary>
		private volatile bool reinitializing = false;

		// the main reason is to know, that the application was likely reinitialized via vault reload and vault is shutting down
		private CkStatus instanceStatus;

		/// <summary>
		/// Reported to the status dashboard and reset by InitializeImpl.
		/// </summary>
		private bool licenseHasBeenChanged = false;
		private bool configsHasBeenChanged = false;

		/// <summary>
		/// Null means loading is unrestricted; a list, even an empty one, restricts loading to its
		/// keys.
		/// </summary>
		private List<string> allowedModules = null;

		protected override bool SetEventHandlers(Vault vault, EventHandlers eventHandlers)
		{
			// While applyingViaBroadcast is true, false is returned and the base is not called.
			return !applyingViaBroadcast && base.SetEventHandlers(vault, eventHandlers);
		}


		public void ReinitializeMetadataStructureCache(Vault vault, bool force)
		{
			// A refresh is skipped only when not forced, less than 15 seconds have passed since
			// the last rebuild, and the permanent and given vaults report the same structure
			// version. Example: last rebuild at 10:00:00 and a call at 10:00:10 with equal
			// versions skips; a call at 10:00:16 rebuilds.
			if (!force && DateTime.UtcNow < lastMdcRefresh.AddSeconds(15)
				&& PermanentVault.GetMetadataStructureVersionID() == vault.GetMetadataStructureVersionID())
			{
				// Skip refresh because there is only a small chance it has produced any changes
				return;
			}

			// The timestamp is updated only after the base rebuild returns.
			base.ReinitializeMetadataStructureCache(vault);
			lastMdcRefresh = DateTime.UtcNow;
		}


		public override void ReinitializeMetadataStructureCache(Vault vault)
		{
			// Base callers of the override go through the throttled path as well.
			ReinitializeMetadataStructureCache(vault, false);
		}


		protected override bool StartTaskQueueProcessing()
		{
			// Custom task manager settings, and the zero concurrency used while modules are in
			// error, are applied before the base starts processing.
			ApplyTaskManagerSettings();
			return base.StartTaskQueueProcessing();
		}


		#endregion VAF overrides

		#region background tasks


		public const string ConfigurationSavedBroadcastType = "module-conf-saved";

		/// <summary>
		/// Like configuration has been saved.
		/// </summary>
		[BroadcastProcessor(ConfigurationSavedBroadcastType, FilterMode = BroadcastFilterMode.SingleSubscriber)]
		private void HandleConfigurationSavedBroadcast(IBroadcastProcessingJob<ConfigurationSavedBroadcastDirective> job)
		{
			// Keys from all messages in the batch are merged without duplicates.
			var moduleKeys = job.Messages.Select(msg => msg.Directive.Module).Distinct();
			// An empty key, as sent after installs and default resets, widens the set to every
			// loaded module.
			if (moduleKeys.Any(k => string.IsNullOrEmpty(k))) moduleKeys = GetModules().Select(m => m.GetConfigKey()); // If the modules were not known - alias when the atomic save changes were only made - clear all caches.

			foreach (string mId in moduleKeys)
			{
				var module = GetCkModule(mId);
				// Unknown or non-CK keys are skipped; CK modules have their configuration storage
				// cache invalidated first.
				module?.UpgradableConfigStorage.InvalidateCache(mId);
				if (module == null) continue;

				// Then the staged view is dropped and the cached list entry is patched from
				// PermanentVault.
				module.InvalidateStagedModule();
				PatchCachedModuleConfigurationList(this.PermanentVault, mId);
			}
		}


		private void SendConfigurationSavedBroadcast(Vault vault, string moduleKey)
		{
			var msg = new ConfigurationSavedBroadcastDirective
			{
				Module = moduleKey,
			};

			// The broadcast carries only the module key; an empty key means all modules.
			TaskManager.SendBroadcast(vault, ConfigurationSavedBroadcastType, msg);
		}


		public const string ReinitializeBroadcastType = "reinitialize";

		/// <summary>
		/// Reinitializes this instance when another instance has applied configuration.
		/// </summary>
		[BroadcastProcessor(ReinitializeBroadcastType, FilterMode = BroadcastFilterMode.SingleSubscriber)]
		private void HandleReinitializeBroadcast(IBroadcastProcessingJob<BroadcastDirective> job)
		{
			// The newest send time in the batch is used, so one reload covers several broadcasts.
			// Reinitialize drops it if this instance already initialized after that time.
			var lastSent = job.Messages.Max(msg => msg.Directive.SentAt);

			// Don't wait for the confirmation broadcasts, may result a deadlock.
			_ = Task.Run(() =>
			{
				// The reload runs on a thread pool task in its own transaction, so the broadcast
				// job returns without waiting.
				GetTransactionRunner().Run((Vault vault) =>
				{
					Reinitialize(vault, lastSent, true);
				});
			});
		}


		private void SendReinitializeBroadcast(Vault vault, int userId)
		{
			// The directive carries only the user ID of whoever applied the configuration.
			TaskManager.SendBroadcast(vault, ReinitializeBroadcastType, new BroadcastDirective
			{
				UserId = userId
			});
		}

		public const string RequestStatusBroadcastType = "status-request";
		public const string ReportStatusBroadcastType = "status-report";

		/// <summary>
		/// Read and written only under the otherInstancesStatus lock.
		/// </summary>
		private DateTime statusLastRequested;

		private const string TaskManagerSettingChangedBroadcast = "TaskManagerSettingsChanged";

		/// <summary>
		/// Stores the status reported by other instances.
		/// </summary>
		[BroadcastProcessor(ReportStatusBroadcastType, FilterMode = BroadcastFilterMode.SingleSubscriber)]
		private void HandleStatusReportBroadcast(IBroadcastProcessingJob<StatusBroadcastDirective> job)
		{
			// Reports only update the stored statuses; no reply is sent.
			UpdateOtherInstancesStatus(job);
		}


		[BroadcastProcessor(RequestStatusBroadcastType, FilterMode = BroadcastFilterMode.SingleSubscriber)]
		private void HandleStatusRequestBroadcast(IBroadcastProcessingJob<StatusBroadcastDirective> job)
		{
			// First save other statuses
			UpdateOtherInstancesStatus(job);

			// then update status request clean up info and reply
			SetStatusRequested(job.Messages.Max(msg => msg.Directive.SentAt));
			// A request always gets a report in reply, after the request time has been recorded.
			SendStatusBroadcast(ReportStatusBroadcastType);
		}


		private void UpdateOtherInstancesStatus(IBroadcastProcessingJob<StatusBroadcastDirective> job)
		{
			lock (otherInstancesStatus)
			{
				foreach (var msg in job.Messages)
				{
					// Statuses are keyed by the sender's GUID, so a newer message from the same
					// instance replaces the older one.
					otherInstancesStatus[msg.Directive.GeneratedFromGuid] = msg.Directive;
				}
			}
		}


		private void SetStatusRequested(DateTime requestTime)
		{
			lock (otherInstancesStatus)
			{
				// Only a request newer than the last one schedules a cleanup. Example: a request
				// at 10:00:00 removes, about two minutes later, statuses sent before 09:59:59,
				// which are the instances that did not answer.
				if (requestTime > statusLastRequested)
				{
					statusLastRequested = requestTime;
					// Clean-up take place after 2 minutes
					// This assumes the client responds to the broadcast within the time
					Task.Delay(TimeSpan.FromMinutes(2)).ContinueWith((t) =>
					{
						// A bit earlier than first request, so that if there are two simultaneous requests one cleanup info is not overriden
						// We do not need 100% consistency, since broadcasts should be processed regularly every 10 seconds. Just the dashboard info might change.
						CleanUpOtherInstancesStatus(requestTime.AddSeconds(-1));
					});
				}
			}
		}


		private void CleanUpOtherInstancesStatus(DateTime cutOffTime)
		{
			lock (otherInstancesStatus)
			{
				// The values are copied first so entries can be removed while iterating; the
				// dictionary key equals GeneratedFromGuid because they are stored that way.
				foreach (var statusInfo in otherInstancesStatus.Values.ToArray())
				{
					if (statusInfo.SentAt < cutOffTime)
					{
						// Removal uses the sender GUID, which is the same key the entry was stored
						// under.
						otherInstancesStatus.Remove(statusInfo.GeneratedFromGuid);
					}
				}
			}
		}


		private void SendStatusBroadcast(string type)
		{
			// Any type other than the two status types throws before the lock is taken.
			if (type != RequestStatusBroadcastType && type != ReportStatusBroadcastType)
				throw new ArgumentException();

			initializationLock.EnterReadLock();
			try
			{
				// Returning inside the try still releases the read lock through finally.
				if (TaskManager.IsShuttingDown) return;

				// The live status object is sent, not a clone.
				var msg = new StatusBroadcastDirective
				{
					InstanceStatus = instanceStatus,
				};
				// Sent from PermanentVault, not from a caller's transaction vault.
				TaskManager.SendBroadcast(this.PermanentVault, type, msg);

				if (type == RequestStatusBroadcastType)
				{
					lock (otherInstancesStatus)
					{
						// A request also records its own send time, which the dashboard reads as
						// the time of the last status request.
						statusLastRequested = DateTime.UtcNow;
					}
				}
			}
			catch (Exception ex)
			{
				// Status news are not vital. Avoid exceptions from breaking some operation that is just taking place in the middle of caller transaction and cannot be run outside.
				if (!TaskManager.IsShuttingDown)
				{
					// Failures are logged only when the task manager is not shutting down.
					SysUtils.ReportWarningToEventLog(EventSourceIdentifier, "Failed to send status broadcast.", ex);
				}
			}
			finally
			{
				initializationLock.ExitReadLock();
			}
		}

		[VaultExtensionMethod(ExtMethod_RequestGroupStatusUpdate, RequiredVaultAccess = MFVaultAccess.MFVaultAccessFull)]
		public string RequestGroupStatusUpdate(EventHandlerEnvironment env)
		{
			if (env.InputParams == null || env.InputParams.Count < 1)
				throw new ArgumentException();

			var commandResponse = new ConfigurationDomainCommandResponse();
			// The dashboard is resolved right after sending, so it shows only statuses received so
			// far. Replies are stored as they arrive through HandleStatusReportBroadcast.
			SendStatusBroadcast(RequestStatusBroadcastType);

			// Resolve dashboard after broadcast, to allow instances to publish responses in time
			commandResponse.Directives = new List<IClientDirective>()
			{
				// Update dashboard content
				new ClientDirective.UpdateDashboardContent
				{
					Content = ResolveDashboardContent(env, false)
				}
			};

			return JsonConvert.SerializeObject(commandResponse);
		}


		#endregion background tasks


		public override ScriptResult ExecuteVaultExtensionMethod(ScriptEnvironment environment)
		{
			// Checks once a second, for up to 60 seconds, whether a reinitialization is running,
			// then dispatches even if it has not finished.
			DateTime waitTimoutAt = DateTime.Now.AddSeconds(60);
			while (reinitializing && DateTime.Now < waitTimoutAt)
			{
				// Each check sleeps the request thread for one second.
				System.Threading.Thread.Sleep(1000);
			}

			return base.ExecuteVaultExtensionMethod(environment);
		}


		private void ApplyTaskManagerSettings()
		{
			// Without a task manager, the instance status simply reports processing as paused.
			if (TaskManager == null)
			{
				instanceStatus.TaskProcessingPaused = true;
				return;
			}
			try
			{
				QMS_Core.TaskManagerControl.TaskManagerControlSettings settings = null;
				// Custom settings are read inside a transaction. Any failure loading or applying
				// them is logged, and the task manager's current settings stay in place.
				GetTransactionRunner().Run((v) =>
				{
					settings = QMS_Core.TaskManagerControl.TaskManagerControlSettings.LoadCustom(v);
				});

				// Applied outside the transaction that loaded the settings.
				settings.Apply(TaskManager);
			}
			catch (Exception ex)
			{
				SysUtils.ReportWarningToEventLog(SysUtils.DefaultEventSourceIdentifier, "Failed to apply custom TaskManager settings.", ex);
			}

			// Zero concurrency overrides any custom setting while modules are in error. The paused
			// flag below follows the final concurrency.
			if (modulesInError)
			{
				// Documents and upgrades should be able to be edited by a human-in-loop.
				TaskManager.MaxConcurrency = 0;
			}

			// The paused flag is true exactly when the final maximum concurrency is zero.
			instanceStatus.TaskProcessingPaused = TaskManager.MaxConcurrency == 0;
		}


		[BroadcastProcessor(TaskManagerSettingChangedBroadcast, FilterMode = BroadcastFilterMode.SingleSubscriber)]
		private void HandleTaskManagerSettingsChangedBroadcast(IBroadcastProcessingJob<BroadcastDirective> job)
		{
			ApplyTaskManagerSettings();
		}


		[VaultExtensionMethod("GetTaskManagerSettings", RequiredVaultAccess = MFVaultAccess.MFVaultAccessFull, HasSeparateEventHandlerProxy = false)]
		public string GetTaskManagerSettings(EventHandlerEnvironment env)
		{
			// Fails when there is no task manager to read settings from.
			if (TaskManager == null)
			{
				throw new Exception("No TaskManager instance running.");
			}

			return JsonConvert.SerializeObject(QMS_Core.TaskManagerControl.TaskManagerControlSettings.Load(TaskManager));
		}


		[VaultExtensionMethod("SetTaskManagerSettings", RequiredVaultAccess = MFVaultAccess.MFVaultAccessFull, HasSeparateEventHandlerProxy = false)]
		public string SetTaskManagerSettings(EventHandlerEnvironment env)
		{
			// Exactly the method name and a JSON settings object are required.
			if (env.InputParams.Count != 2)
				throw new ArgumentException("Three arguments expected. 1. MethodName, 2. Settings");

			if (TaskManager == null)
			{
				throw new Exception("No TaskManager instance running.");
			}

			// The settings are deserialized from the JSON in the second parameter.
			var settings = JsonConvert.DeserializeObject<QMS_Core.TaskManagerControl.TaskManagerControlSettings>(env.InputParams[1]);
			// Saving and the notification broadcast share one transaction. Other instances reload
			// the saved settings from the vault in HandleTaskManagerSettingsChangedBroadcast.
			GetTransactionRunner().Run((v) =>
			{
				settings.Save(v);
				// Notify others.
				TaskManager.SendBroadcast(v, TaskManagerSettingChangedBroadcast, null);
			});

			// This instance applies the deserialized settings directly instead of reloading them.
			settings.Apply(TaskManager);

			return "";
		}
		#region modularized diagnostics

		protected AdminConfigurations.AdminConfigurationManager diagnosticsConfManager;

		protected AdminConfigurations.AdminConfigurationManager advNotifRulesManager;

		protected Diagnostics.DiagnosticsNode diagnosticsNode;

		protected CkLogController logController;

		/// <summary>
		/// Called from StartApplication. It depends on logController from InitializeImpl and on the
		/// loaded AdvancedNotifications module.
		/// </summary>
		protected void InitializeDiagnosticsConfManager()
		{
			// Both managers are created with an empty endpoint string.
			var endPoint = "";
			diagnosticsConfManager = new AdminConfigurations.AdminConfigurationManager(this, "M-Files.ComplianceKit", ExtMethod_DiagnosticsConfAdmin, endPoint);
			// The diagnostics node shares the task manager, the transaction runner and the log
			// controller.
			diagnosticsNode = new DiagnosticsNode(TaskManager, GetTransactionRunner(), logController);
			diagnosticsConfManager.AddRootNode(diagnosticsNode);

			// The rules manager is created only when the AdvancedNotifications module is loaded.
			// GetRootDomain uses it only when that module exists.
			var advancedNotificationsModule = GetModule("M-Files.ComplianceKit.AdvancedNotifications") as AdvancedNotificationsModule;
			if (advancedNotificationsModule != null)
			{
				// Its root node is the module's rulesConfigurationNode.
				advNotifRulesManager = new AdminConfigurations.AdminConfigurationManager(this, "M-Files.ComplianceKit.AdvancedNotificationsModule", ExtMethod_AdvNotifRulesConfAdmin, endPoint);
				advNotifRulesManager.AddRootNode(advancedNotificationsModule.rulesConfigurationNode);
			}
		}


		[BroadcastProcessor("logging-conf-saved")]
		private void LoggingConfigurationSavedBroadcast(IBroadcastProcessingJob<BroadcastDirective> job)
		{
			// The newest send time in the batch is passed on, and the vault read runs on a thread
			// pool task so the broadcast job is not held up.
			var updatedAt = job.Messages.Max(m => m.Directive.SentAt);

			// Don't wait for the confirmation broadcasts, may result a deadlock.
			_ = Task.Run(() =>
			{
				// no need to use transaction runner. log level is not saved to vault, it has no affect to transactions
				// do not await, it is asynchronous with timeout
				logController.UpdateConfigurationFromVault(PermanentVault, updatedAt);
			});
		}

		#endregion  modularized diagnostics
	}
}
