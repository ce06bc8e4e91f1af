using CyviRel.VAF;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Core;
using CyviRel.VAF.Module;
using Microsoft.Experimental.IO;
using CyviRelAPI;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CyviRel.ComplianceKit.QMS_Core
{
    /// <summary>
    /// Extension methods to safely handle logging for module loading activity.
    /// </summary>
    public static class CkModuleLoaderExtensionMethods
    {
        /// <summary>
        /// This method is a wrapper for IModuleLoader.LoadModules that
        /// ensures that the log scope remains staged until this method has completed.
        /// </summary>
        public static IEnumerable<IModule> LoadStagedModules(
            this IModuleLoader loader,
            Vault vault,
            bool initializeModules = true,
            bool disableInfoMessageLogging = true,
            bool throwExceptions = false)
        {
            // A CkModuleLoader is swapped for its staged loader, so logging stays staged for the
            // whole load. Other loaders are used unchanged.
            if (loader is CkModuleLoader ckLoader)
                loader = ckLoader.GetStagedLoader();

            return loader.LoadModules(vault, initializeModules, disableInfoMessageLogging, throwExceptions);
        }

        /// <summary>
        /// This method is a wrapper for IModuleLoader.LoadModule that
        /// ensures that the log scope remains staged until this method has completed.
        /// </summary>
        public static IModule LoadStagedModule(
            this IModuleLoader loader,
            Type moduleType,
            Vault vault,
            bool initializeModule = true,
            bool disableInfoMessageLogging = true,
            bool throwExceptions = false,
            bool validate = false)
        {
            if (loader is CkModuleLoader ckLoader)
                loader = ckLoader.GetStagedLoader();

            IModule module = loader.LoadModule(moduleType, vault, initializeModule, disableInfoMessageLogging, throwExceptions);

            // A failed validation only marks the configuration invalid. The module is still
            // returned. The result object is discarded, so findings are not reported.
            if (validate && module?.Configuration != null)
            {
                try
                {
                    module.ValidateConfiguration(vault, new ValidationResultForValidation());
                }
                catch (Exception)
                {
                    module.Configuration.SetValidity(false);
                }
            }

            return module;
        }
    }
}
