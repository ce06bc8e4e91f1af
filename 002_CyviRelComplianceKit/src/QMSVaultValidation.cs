using CyviRel.VAF.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CyviRelAPI;
using CyviRel.ComplianceKit.QMS_Core;
using CyviRel.VAF.Module;
using CyviRel.VAF.Configuration.Logging;
using CyviRel.VAF.Configuration.Logging.NLog;

namespace CyviRel.ComplianceKit
{
    /// <summary>
    /// Utility class used to validate the vault on startup or check for updated structure elements. Extends the ModuleConfigurationValidator
    /// in order to do this.
    /// </summary>

    public class QMSVaultValidation : ModuleConfigurationValidator
    {
        ILogger logger;

        static QMSVaultValidation()
        {
            // Routes this class's log output to the VALIDATION category if that category exists;
            // otherwise nothing happens.
            LogCategory.Find("VALIDATION")?.Loggers.Add(typeof(QMSVaultValidation).FullName);
        }


        /// <summary>
        /// Hook method to provide an application-specific default structure.
        /// </summary>
        /// <param name="storage">A link to VAF configuration storage, useful for getting existing objects from persisted files.</param>
        /// <param name="configKey">An application-defined key, enabling the retrieval of different kinds of DefaultMetadataStructure from the storage.</param>
        /// <param name="continueOnError">If true, then errors loading the default structure are silently reported to the log AND to the returned structure.</param>
        /// <returns>An instance of DefaultMetadataStructure representing an archetypal ideal for the shape of metadata structure elements.</returns>
        protected virtual DefaultStructure LoadDefault(IConfigurationStorage storage, string configKey, bool continueOnError)
        {
            //Deserialized the previously-serialized default structure from the storage.
            var defaultDstructureConfig = ConfigurationManager.GetDefaultStructureConfiguration(configKey);
            DefaultStructureConfiguration defaultStructures = storage.Deserialize<DefaultStructureConfiguration>(defaultDstructureConfig);

            DefaultStructure defValue = new DefaultStructure();

            // Missing or empty configuration yields an empty default structure rather than null.
            if (defaultStructures == null || defaultStructures.DefaultStructures == null || defaultStructures.DefaultStructures.Count == 0)
            {
                return defValue;
            }
            else if (defaultStructures.DefaultStructures.Count > 1)
            {
                // With several structures stored, the one matching configKey is chosen, and the
                // result can be null if none matches. With exactly one, it is used whatever its
                // key.
                return defaultStructures.DefaultStructures.FirstOrDefault(m => m.ConfigKey == configKey);
            }

            return defaultStructures.DefaultStructures[0];

        }


        public virtual bool ValidateDefaultStructure(
            Vault vault,
            IConfigurationStorage storage,
            string configKey,
            ValidationResultBase validationResult)
        {
            DefaultStructureConfiguration defaultStructureConfig = new DefaultStructureConfiguration();
            // A configuration for this key is built in memory so ValidateItem treats the default
            // structure as enabled.
            defaultStructureConfig.Set(configKey, true, true);
            var defaultStructure = LoadDefault(storage, configKey, false);
            return ValidateItem(vault, defaultStructureConfig, defaultStructure, validationResult);
        }

        /// <summary>
        /// Validates given modules.
        /// </summary>
        /// <param name="vault">Vault in context.</param>
        /// <param name="modules">The modules to validate.</param>
        /// <param name="results">Results container.</param>
        public override void ValidateModules(CyviRelAPI.Vault vault, List<IModule> modules, ValidationResultBase results)
        {
            // The logger is assigned here rather than in the constructor, so it exists only after
            // ValidateModules has been called.
            logger = LogManager.GetLogger(typeof(QMSVaultValidation));

            //Call the base.
            base.ValidateModules(vault, modules, results);

            //Can only proceed if we have the validatoin results.
            ValidationResultForValidation validationResults = results as ValidationResultForValidation;
            // Extra logging happens only when the results are a ValidationResultForValidation;
            // other result types receive the base validation only.
            if (validationResults != null)
            {
                /*
                *
                * Log the modules that could not start up (perhaps due to missing structure elements), 
                * so that if the project would otherwise not start, you can see the root cause of the failed load.
                * 
                */
                if (validationResults.SearchResults.ErrorModules.Any())
                {
                    string errorModulesString = string.Join(", ", validationResults.SearchResults.ErrorModules);
                    logger.Error($"The following modules did not start properly: {errorModulesString}");
                }

                //Complain about missing structure elements.
                foreach (var finding in validationResults.SearchResults.Details)
                {
                    if (finding.Error)
                    {
                        // Empty parts are dropped below. Required appears only when it is true,
                        // and a null Required counts as false.
                        List<string> strings = new List<string>()
                        {
                        finding.Configuration, finding.Type, finding.Reference,
                        finding.Required.GetValueOrDefault() ? "Required" : null,
                        finding.Message
                        };

                        string header = string.Join(", ", strings.Where(s => !string.IsNullOrWhiteSpace(s)));

                        logger.Error($"Finding: {header}");
                    }
                }
            }
        }
    }
}
