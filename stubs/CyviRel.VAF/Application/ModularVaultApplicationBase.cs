// Stand-in for the application framework (CyviRel.VAF): the modular vault application. Its initialization loads the
// modules (through the module loader), loads and validates their configurations, registers the handlers of the
// application and of the modules, and starts the modules.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Module;
using CyviRelAPI;

namespace CyviRel.VAF
{
	/// <summary>
	/// A vault application made of modules.
	/// </summary>
	public abstract class ModularVaultApplicationBase : VaultApplicationBase, IModuleManager
	{
		/// <summary>
		/// The loaded modules (also those whose configuration is disabled or invalid).
		/// </summary>
		protected List<IModule> modules = new List<IModule>();

		/// <summary>
		/// True if an enabled module's configuration is invalid.
		/// </summary>
		protected bool modulesInError;

		public bool ModulesInError => modulesInError;

		public IModuleLoader ModuleLoader { get; protected set; }

		#region overridable parts

		/// <summary>
		/// The module loader (default: the modules of the application's assembly).
		/// </summary>
		protected virtual IModuleLoader CreateModuleLoader()
		{
			return new DynamicModuleLoader(this, "", GetType().Assembly);
		}

		/// <summary>
		/// Loads and initializes the modules (configurations loaded and validated; not yet started).
		/// </summary>
		protected virtual IEnumerable<IModule> LoadModules(Vault vault)
		{
			return ModuleLoader.LoadModules(vault, true, false, false);
		}

		/// <summary>
		/// False keeps a module from being loaded (default: every module loads).
		/// </summary>
		public virtual bool AllowLoadOfModule(IModule module)
		{
			return true;
		}

		/// <summary>
		/// The loaded module with the configuration key, or null.
		/// </summary>
		public virtual IModule GetModule(string key)
		{
			return modules.FirstOrDefault(m => m.GetConfigKey() == key);
		}

		/// <summary>
		/// Validates the modules' configurations against the vault's structure.
		/// </summary>
		protected virtual ValidationResultBase ValidateModuleMetadataStructure(Vault vault)
		{
			var result = new ValidationResultForValidation();
			MetadataStructureValidator.ValidateModules(vault, modules.Where(m => m.Configuration != null && m.Configuration.Enabled).ToList(), result);
			return result;
		}

		#endregion

		#region steps (public: used by tests and tries)

		/// <summary>
		/// The framework's initialization (what the base InitializeImpl does once the application's own checks, such
		/// as the licence, have passed): configuration storage, structure validator, task managers, module loader,
		/// modules loaded with their configurations validated, application and module handlers registered (event
		/// handlers, vault extension methods, task queues, task and broadcast processors), modules started. When
		/// an enabled module's configuration is invalid, the other modules still start and a
		/// ModuleValidationException is thrown at the end (ModulesInError is then true). Used by tests and tries to
		/// start the application behind its own checks; the server's start calls it only through InitializeImpl.
		/// </summary>
		public override void InitializeFramework(Vault vault)
		{
			if (vault == null)
				throw new ArgumentNullException(nameof(vault));
			ApplicationRunningStatus = ApplicationRunningStatus.Initializing;
			PermanentVault = vault;
			ConfigurationStorage = ConfigurationStorage ?? CreateConfigurationStorage();
			MetadataStructureValidator = MetadataStructureValidator ?? CreateMetadataStructureValidator();
			TaskQueueManager = TaskQueueManager ?? new CyviRel.VAF.Common.ApplicationTaskQueue.TaskQueueManager(vault);
			TaskManager = new TaskManager(vault, ServerGuid, TaskQueueManager);
			ModuleLoader = CreateModuleLoader();
			ReinitializeMetadataStructureCache(vault);
			ValidateMetadataStructure(vault);

			modules = (LoadModules(vault) ?? Enumerable.Empty<IModule>()).ToList();
			// Every module's configuration is loaded and every module is reachable through GetModule before the
			// modules are initialized and validated (a module may rely on another's).
			foreach (var module in modules.ToList())
			{
				try
				{
					module.Initialize(vault);
				}
				catch (Exception ex)
				{
					SysUtils.ReportErrorToEventLog(EventSourceIdentifier, "Module " + module.GetConfigKey() + " failed to initialize.", ex);
				}
			}
			foreach (var module in modules.ToList())
				ModuleLoader.ValidateModule(vault, module, false);
			ValidateModuleMetadataStructure(vault);
			var inError = modules.Where(m => !IsHealthy(m) && m.Configuration != null && m.Configuration.Enabled).ToList();
			modulesInError = inError.Count > 0;

			RegisterHandlers(vault);
			foreach (var module in modules.Where(IsHealthy).Where(m => !m.ConfigurationRequired || (m.Configuration != null && m.Configuration.Enabled)))
				module.Start();
			ApplicationRunningStatus = ApplicationRunningStatus.ApplicationRunning;

			if (modulesInError)
			{
				throw new ModuleValidationException(
					"The configuration of these modules is not valid: " + string.Join(", ", inError.Select(m => m.GetConfigKey())) + ".",
					inError.Select(m => m.GetConfigKey()));
			}
		}

		/// <summary>
		/// Loads the modules and their configurations again (after a configuration change): the modules are stopped,
		/// then initialized as by <see cref="InitializeFramework"/>, without the application's own checks (the
		/// licence). An invalid configuration is kept as the initialization error, as the application's
		/// initialization keeps it: reported to the event log, its modules stay in error (ModulesInError), the others
		/// run, and the reload goes on.
		/// </summary>
		public virtual void Reload(Vault vault)
		{
			StopFramework();
			try
			{
				InitializeFramework(vault ?? PermanentVault);
			}
			catch (ModuleValidationException ex)
			{
				SysUtils.ReportWarningToEventLog(EventSourceIdentifier, "", ex);
			}
		}

		#endregion

		#region framework parts

		/// <summary>
		/// A module is healthy when it needs no configuration or its configuration is valid.
		/// </summary>
		protected static bool IsHealthy(IModule module)
		{
			if (module.Configuration == null)
				return !module.ConfigurationRequired;
			return module.Configuration.Valid();
		}

		protected override IEnumerable<object> GetHandlerOwners()
		{
			yield return this;
			foreach (var module in modules)
				yield return module;
		}

		/// <summary>
		/// A module's methods come from its GetMethodsByAttribute; a module in error offers only its vault extension
		/// methods.
		/// </summary>
		protected override IEnumerable<MethodInfo> GetHandlerMethods<T>(object owner)
		{
			if (owner is IModule module)
			{
				if (typeof(T) != typeof(VaultExtensionMethodAttribute) && !IsHealthy(module))
					return Enumerable.Empty<MethodInfo>();
				return module.GetMethodsByAttribute<T>() ?? Enumerable.Empty<MethodInfo>();
			}
			return base.GetHandlerMethods<T>(owner);
		}

		protected override void StopFramework()
		{
			foreach (var module in modules.ToList())
			{
				try
				{
					module.Stop();
				}
				catch (Exception ex)
				{
					SysUtils.ReportErrorToEventLog(EventSourceIdentifier, "Stopping module " + module.GetConfigKey() + " failed.", ex);
				}
			}
			modules.Clear();
			base.StopFramework();
		}

		#endregion
	}
}
