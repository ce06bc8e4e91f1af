// Stand-in for the application framework (CyviRel.VAF): the module framework. A modular application loads its
// modules (every non-abstract IModule class of its assembly), loads and validates their configurations, starts them,
// and delivers the events, extension methods and tasks that their attributed methods handle.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.Serialization;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRelAPI;

namespace CyviRel.VAF.Module
{
	/// <summary>
	/// A module's configuration.
	/// </summary>
	public interface IModuleConfiguration : IConfiguration
	{
		/// <summary>
		/// The module is switched on.
		/// </summary>
		bool Enabled { get; set; }

		/// <summary>
		/// Records the outcome of the configuration's validation.
		/// </summary>
		void SetValidity(bool isValid);
	}

	/// <summary>
	/// The base of module configurations: "Enabled" and the validity.
	/// </summary>
	[DataContract]
	public class BasicModuleConfiguration : IModuleConfiguration
	{
		private bool valid = true;

		[DataMember(Order = 0)]
		[JsonConfEditor(Label = "Enabled", DefaultValue = false)]
		public bool Enabled { get; set; }

		/// <summary>
		/// The configuration's ID (the module's configuration key).
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[JsonConfEditor(Hidden = true)]
		public string ConfigurationId { get; set; }

		/// <summary>
		/// The resources that the configuration's texts come from.
		/// </summary>
		[IgnoreDataMember]
		[Newtonsoft.Json.JsonIgnore]
		public ResourceManager ResourceManager { get; set; }

		public virtual bool Valid()
		{
			return valid;
		}

		public virtual void SetValidity(bool isValid)
		{
			valid = isValid;
		}
	}

	/// <summary>
	/// What an application offers its modules.
	/// </summary>
	public interface IModuleManager
	{
		Vault PermanentVault { get; }

		IConfigurationStorage ConfigurationStorage { get; }

		IMetadataStructureValidator MetadataStructureValidator { get; }

		IModuleLoader ModuleLoader { get; }

		TaskManager TaskManager { get; }

		CyviRel.VAF.Common.ApplicationTaskQueue.TaskQueueManager TaskQueueManager { get; }

		IExecutionTrace ExecutionTracer { get; }

		string EventSourceIdentifier { get; }

		ApplicationRunningStatus ApplicationRunningStatus { get; }

		/// <summary>
		/// The loaded module with the configuration key, or null.
		/// </summary>
		IModule GetModule(string key);

		/// <summary>
		/// False keeps a module from being loaded.
		/// </summary>
		bool AllowLoadOfModule(IModule module);
	}

	/// <summary>
	/// A module.
	/// </summary>
	public interface IModule
	{
		IModuleManager ModuleManager { get; set; }

		IModuleConfiguration Configuration { get; set; }

		bool ConfigurationRequired { get; set; }

		string GetConfigKey();

		string GetModuleName();

		string GetModuleDescription();

		void Initialize(Vault vault);

		void LoadConfiguration(Vault vault);

		void ValidateConfigurationSyntax(string configurationData);

		void ValidateConfiguration(Vault vault, ValidationResultBase validationResult);

		void Start();

		void Stop();

		/// <summary>
		/// The methods with the attribute that the framework should register (or, with unused, those it should not).
		/// </summary>
		IEnumerable<MethodInfo> GetMethodsByAttribute<T>(bool unused = false) where T : Attribute;
	}

	/// <summary>
	/// The base of modules.
	/// </summary>
	public abstract class BasicModule : IModule
	{
		public IModuleManager ModuleManager { get; set; }

		public IModuleConfiguration Configuration { get; set; }

		/// <summary>
		/// The module runs only with a configuration (its event handlers are registered only when the configuration
		/// is enabled).
		/// </summary>
		public bool ConfigurationRequired { get; set; }

		/// <summary>
		/// True between <see cref="Start"/> and <see cref="Stop"/>.
		/// </summary>
		public bool IsStarted { get; protected set; }

		public virtual string GetConfigKey()
		{
			return GetType().FullName;
		}

		public virtual string GetModuleName()
		{
			return GetType().Name;
		}

		public virtual string GetModuleDescription()
		{
			return string.Empty;
		}

		/// <summary>
		/// Called by the loader before the configuration is loaded.
		/// </summary>
		public virtual void Initialize(Vault vault)
		{
		}

		/// <summary>
		/// Loads the configuration from the application's configuration storage (as a <see cref="BasicModuleConfiguration"/>).
		/// </summary>
		public virtual void LoadConfiguration(Vault vault)
		{
			Configuration = ModuleManager.ConfigurationStorage.Load<BasicModuleConfiguration>(vault, GetConfigKey());
		}

		public virtual void ValidateConfigurationSyntax(string configurationData)
		{
			ModuleManager.ConfigurationStorage.Deserialize<BasicModuleConfiguration>(configurationData);
		}

		public virtual void ValidateConfiguration(Vault vault, ValidationResultBase validationResult)
		{
			if (Configuration != null)
				Configuration.SetValidity(ModuleManager.MetadataStructureValidator.ValidateItem(vault, Configuration, Configuration, validationResult));
		}

		public virtual void Start()
		{
			IsStarted = true;
		}

		public virtual void Stop()
		{
			IsStarted = false;
		}

		/// <summary>
		/// The instance methods (public or not) with the attribute; when the module needs a configuration and has no
		/// enabled one, none (and with unused, all of them).
		/// </summary>
		public virtual IEnumerable<MethodInfo> GetMethodsByAttribute<T>(bool unused = false) where T : Attribute
		{
			var methods = GetType()
				.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				.Where(m => m.IsDefined(typeof(T), true))
				.ToList();
			bool active = !ConfigurationRequired || (Configuration != null && Configuration.Enabled);
			if (unused)
				return active ? new List<MethodInfo>() : methods;
			return active ? methods : new List<MethodInfo>();
		}

		public override string ToString()
		{
			return GetModuleName() ?? base.ToString();
		}
	}

	/// <summary>
	/// Finds and creates modules.
	/// </summary>
	public interface IModuleLoader
	{
		/// <summary>
		/// Creates every module (that the manager allows) and, when asked, initializes it (configuration loaded and
		/// validated, module started).
		/// </summary>
		/// <param name="throwExceptions">Throw a module's initialization error (otherwise the module is left out).</param>
		/// <param name="ignoreLoadErrors">Leave out module classes that cannot be created (otherwise throw).</param>
		IEnumerable<IModule> LoadModules(Vault vault, bool initializeModules = true, bool disableInfoMessageLogging = false, bool throwExceptions = false, bool ignoreLoadErrors = true);

		/// <summary>
		/// Creates one module of the type and, when asked, initializes it.
		/// </summary>
		IModule LoadModule(Type moduleType, Vault vault, bool initializeModule = true, bool disableInfoMessageLogging = false, bool throwExceptions = false);

		/// <summary>
		/// Validates a loaded module's (enabled) configuration and records the outcome on the configuration.
		/// </summary>
		void ValidateModule(Vault vault, IModule module, bool throwExceptions = false);
	}

	/// <summary>
	/// Finds the module classes of an assembly.
	/// </summary>
	public class ModuleLocator
	{
		public ModuleLocator(Assembly assembly)
		{
			Assembly = assembly;
		}

		public Assembly Assembly { get; }

		/// <summary>
		/// Every public or internal, non-abstract class implementing IModule with a parameterless constructor.
		/// </summary>
		public virtual IEnumerable<Type> GetModuleTypes()
		{
			Type[] types;
			try
			{
				types = Assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				types = e.Types.Where(t => t != null).ToArray();
			}
			return types
				.Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && typeof(IModule).IsAssignableFrom(t)
					&& t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
				.OrderBy(t => t.FullName, StringComparer.Ordinal);
		}
	}

	/// <summary>
	/// Loads the modules found in the application's assembly (the assembly folder is kept for module assemblies
	/// that ship beside it; none are loaded from there here).
	/// </summary>
	public class DynamicModuleLoader : IModuleLoader
	{
		protected IModuleManager manager;
		protected string assemblyFolder;
		protected Assembly mainAssembly;
		protected ModuleLocator locator;

		public DynamicModuleLoader(IModuleManager manager, string assemblyFolder, Assembly mainAssembly)
		{
			this.manager = manager ?? throw new ArgumentNullException(nameof(manager));
			this.assemblyFolder = assemblyFolder;
			this.mainAssembly = mainAssembly ?? throw new ArgumentNullException(nameof(mainAssembly));
			this.locator = new ModuleLocator(mainAssembly);
		}

		public virtual IEnumerable<IModule> LoadModules(Vault vault, bool initializeModules = true, bool disableInfoMessageLogging = false, bool throwExceptions = false, bool ignoreLoadErrors = true)
		{
			var result = new List<IModule>();
			foreach (var type in locator.GetModuleTypes())
			{
				IModule module;
				try
				{
					module = CreateModule(type);
				}
				catch (Exception ex)
				{
					if (!ignoreLoadErrors)
						throw;
					SysUtils.ReportErrorToEventLog(manager.EventSourceIdentifier, "Module " + type.FullName + " could not be created.", ex);
					continue;
				}

				if (!manager.AllowLoadOfModule(module))
					continue;

				if (initializeModules)
				{
					try
					{
						InitializeModule(vault, module, throwExceptions);
					}
					catch (Exception)
					{
						if (throwExceptions)
							throw;
						// A module whose configuration cannot be loaded is left out.
						if (module.Configuration == null && module.ConfigurationRequired)
							continue;
					}
				}

				result.Add(module);
			}
			return result;
		}

		public virtual IModule LoadModule(Type moduleType, Vault vault, bool initializeModule = true, bool disableInfoMessageLogging = false, bool throwExceptions = false)
		{
			var module = CreateModule(moduleType);
			if (initializeModule)
			{
				try
				{
					InitializeModule(vault, module, throwExceptions);
					ValidateModule(vault, module, throwExceptions);
				}
				catch (Exception)
				{
					if (throwExceptions)
						throw;
				}
			}
			return module;
		}

		/// <summary>
		/// Creates the module and attaches it to the manager.
		/// </summary>
		protected virtual IModule CreateModule(Type moduleType)
		{
			var module = (IModule)Activator.CreateInstance(moduleType, true);
			module.ModuleManager = manager;
			return module;
		}

		/// <summary>
		/// Initializes a module: its configuration is loaded (LoadModule then validates it). The application
		/// initializes the modules it runs (IModule.Initialize) once all of them are loaded, validates them and starts
		/// them.
		/// </summary>
		/// <param name="throwExceptions">Throw a ModuleValidationException when the configuration is not valid.</param>
		protected virtual void InitializeModule(Vault vault, IModule module, bool throwExceptions)
		{
			try
			{
				module.LoadConfiguration(vault);
			}
			catch (Exception ex)
			{
				SysUtils.ReportErrorToEventLog(manager.EventSourceIdentifier, "Module " + module.GetConfigKey() + " failed to load its configuration.", ex);
				throw;
			}
			if (module.Configuration != null && string.IsNullOrEmpty(module.Configuration.ConfigurationId))
				module.Configuration.ConfigurationId = module.GetConfigKey();
		}

		public virtual void ValidateModule(Vault vault, IModule module, bool throwExceptions = false)
		{
			if (module.Configuration == null || !module.Configuration.Enabled)
				return;
			var results = new ValidationResultForValidation();
			try
			{
				module.ValidateConfiguration(vault, results);
			}
			catch (Exception ex)
			{
				module.Configuration.SetValidity(false);
				results.ReportCustomFailure(module.Configuration, "Exception", module.GetConfigKey(), ex.Message, true);
			}

			if (!module.Configuration.Valid())
			{
				results.SearchResults.ErrorModules.Add(module.GetConfigKey());
				var exception = new ModuleValidationException(module, results);
				SysUtils.ReportWarningToEventLog(manager.EventSourceIdentifier, exception.Message);
				if (throwExceptions)
					throw exception;
			}
		}
	}
}
