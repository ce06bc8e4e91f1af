using System.Reflection;

using CyviRel.VAF;
using CyviRel.VAF.Module;

using CyviRelAPI;

namespace CyviRel.ComplianceKit.QMS_Core
{
	/// <summary>
	/// Customizes the standard module loader, to pick the correct configurations to load.
	/// </summary>
	internal class CkModuleLoader : DynamicModuleLoader
	{
		/// <summary>
		/// True if the module loader should prefer staged configurations.
		/// </summary>
		public bool UsesStagedConfigurations { get; protected set; } = false;

		/// <summary>
		/// Constructor.
		/// </summary>
		public CkModuleLoader(CyviRel.VAF.Module.IModuleManager manager, string assemblyFolder, Assembly mainAssembly) : base(manager, assemblyFolder, mainAssembly)
		{
		}

		/// <summary>
		/// Gets a clone of this loader, but that uses staged configuration.
		/// </summary>
		public CkModuleLoader GetStagedLoader()
		{
			// The clone shares the manager, folder, assembly and locator with this loader. Only
			// the staged flag differs.
			var loader = new CkModuleLoader(this.manager, this.assemblyFolder, this.mainAssembly)
			{
				locator = this.locator,
				UsesStagedConfigurations = true
			};

			return loader;
		}

		/// <summary>
		/// Initializes and starts a new module instance given a vault.
		/// </summary>
		protected override void InitializeModule(Vault vault, IModule module, bool throwExceptions)
		{
			// if we should be staging changes, override the
			// configuration storage mechanism. This is needed because even
			// just loading a staged configuration will trigger any controller
			// methods that reference configurations to save to the active configuration.
			// (See note in BusinessLogicBase.OnInternalModuleLoad.)
			if (this.UsesStagedConfigurations)
			{
				if (module is CKBasicModule ckm)
				{
					// This must happen before base.InitializeModule, because loading the
					// configuration alone can cause saves that would otherwise go to the active
					// configuration.
					ckm.UseStagedConfiguration();
				}
			}

			base.InitializeModule(vault, module, throwExceptions);
		}

	}
}
