using CyviRel.ComplianceKit.Resources;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRel.VAF.Core;
using CyviRelAPI;
using Microsoft.Experimental.IO;
using static CyviRel.ComplianceKit.ConfigurationManager;

namespace CyviRel.ComplianceKit
{
    /// <summary>
    /// Stores identifiers of explicitly mapped structure items by their keys
    /// </summary>
    [DataContract(Namespace = "")]
    internal class ExplicitStructure
    {
        [DataMember]
        internal Dictionary<string, MFIdentifier> ObjTypes
        {
            get;
            set;
        }

        [DataMember]
        internal Dictionary<string, MFIdentifier> ClassGroups
        {
            get;
            set;
        }

        [DataMember]
        internal Dictionary<string, MFIdentifier> Classes
        {
            get;
            set;
        }

        [DataMember]
        internal Dictionary<string, MFIdentifier> Properties
        {
            get;
            set;
        }

        [DataMember]
        internal Dictionary<string, MFIdentifier> Workflows
        {
            get;
            set;
        }

        [DataMember]
        internal Dictionary<string, MFIdentifier> States
        {
            get;
            set;
        }

        [DataMember]
        internal Dictionary<string, MFIdentifier> Transitions
        {
            get;
            set;
        }

        [DataMember]
        internal Dictionary<string, MFIdentifier> NamedACLs
        {
            get;
            set;
        }

        [DataMember]
        internal Dictionary<string, MFIdentifier> UserGroups
        {
            get;
            set;
        }

        [DataMember]
        internal Dictionary<string, MFIdentifier> Views
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Maps structure items, given by key, to their resolved vault IDs, and collects a definition
    /// for each key as items with matching IDs are found.
    /// </summary>
    internal class StructureMapper
    {
        internal Dictionary<string, Dictionary<string, object>> MappedDefinitions
        {
            get;
            private set;
        }
        private Dictionary<int, string> keysByID;

        /// <summary>
        /// Each map entry is resolved against the vault without throwing on failure, and its ID is
        /// indexed back to its key. Two keys that resolve to the same ID make keysByID.Add throw
        /// ArgumentException, so the map must not contain duplicates by ID.
        /// </summary>
        internal StructureMapper(CyviRelAPI.Vault vault, Type type, Dictionary<string, MFIdentifier> map)
        {
            this.MappedDefinitions = new Dictionary<string, Dictionary<string, object>>(map.Count);
            this.keysByID = new Dictionary<int, string>(map.Count);

            foreach (KeyValuePair<string, MFIdentifier> mapItem in map)
            {
                // Every key starts with a null definition, so after construction MappedDefinitions
                // holds each key, and keys never passed to SetDefinition stay null.
                this.MappedDefinitions[mapItem.Key] = null;
                mapItem.Value.Resolve(vault, type, false);
                this.keysByID.Add(mapItem.Value.ID, mapItem.Key);
            }
        }

        internal bool ContainsID(int ID)
        {
            return this.keysByID.ContainsKey(ID);
        }

        internal void SetDefinition(int ID, Dictionary<string, object> definition)
        {
            // Throws KeyNotFoundException for an ID that was not in the map, so callers check
            // ContainsID first.
            var key = this.keysByID[ID];
            this.MappedDefinitions[key] = definition;
        }
    }

    /// <summary>
    /// Operations on configuration data
    /// </summary>
    public class ConfigurationManager
    {
        /// <summary>
        /// Gets a dictionary of module id values to config key values<para/>
        /// Used in updates from v1.x or if a team is untidy
        /// </summary>
        internal static readonly Dictionary<string, string> mapOfModuleIDtoKey = new Dictionary<string, string>()
        {
            { "AN", "M-Files.ComplianceKit.AdvancedNotifications" },
            { "CR", "M-Files.ComplianceKit.ChangeRequest" },
            { "CP", "M-Files.ComplianceKit.ControlledPrinting" },
            { "ES", "M-Files.ComplianceKit.ElectronicSignature" },
            { "HM", "M-Files.ComplianceKit.HierarchyManager" },
            { "LE", "M-Files.ComplianceKit.LogExporter" },
            { "MP", "M-Files.ComplianceKit.ManagedProperties" },
            { "OC", "M-Files.ComplianceKit.ObjectCreator" },
            { "PDF", "M-Files.ComplianceKit.PDFProcessor" },
            { "PT", "M-Files.ComplianceKit.PeriodicTask" },
            { "PP", "M-Files.ComplianceKit.PrintPreventionManager" },
            { "TR", "M-Files.ComplianceKit.Training" },
            { "UI", "M-Files.ComplianceKit.UIConfiguration" },
            { "UOE", "M-Files.ComplianceKit.UniqueObjectEnforcement" },
            { "US", "M-Files.ComplianceKit.UserSynchronization" },
            { "UT", "M-Files.ComplianceKit.Utilities" },
            { "VC", "M-Files.ComplianceKit.VersionControl" },
            { "VCL", "M-Files.ComplianceKit.VersionControlLite" }
        };

        /// <summary>
        /// Status data of a module's or structure's configuration
        /// </summary>
        public struct ModuleJSONData
        {
            /// <summary>
            /// Configuration key
            /// </summary>
            public string configKey;

            /// <summary>
            /// Whether the module is running
            /// </summary>
            public bool running;

            /// <summary>
            /// Whether the configuration is enabled
            /// </summary>
            public bool enabled;

            /// <summary>
            /// Whether the configuration is valid
            /// </summary>
            public bool isValid;

            /// <summary>
            /// Display name
            /// </summary>
            public string name;

            /// <summary>
            /// Description
            /// </summary>
            public string description;
        }

        /// <summary>
        /// Get detailed data about modules' configurations in json format
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="storage"></param>
        /// <param name="module"></param>
        /// <returns></returns>
        public static ModuleJSONData GetModuleJsonData(
            CyviRelAPI.Vault vault,
            IConfigurationStorage storage,
            CKBasicModule module
            )
        {
            ModuleJSONData data = new ModuleJSONData();
            // Modules with an empty config key get a default struct, with null strings and every
            // flag false, and no status is read for them.
            if (module.GetConfigKey().Length > 0)
            {
                // The status is read from the vault, so Enabled, Running and Valid reflect stored
                // state rather than the module's fields.
                var configStatus = new ModuleConfigurationStatus(vault, module, false);
                data.configKey = module.GetConfigKey();
                data.name = module.GetModuleName();
                data.description = module.GetModuleDescription();
                data.enabled = configStatus.Enabled;
                data.running = configStatus.Running;
                data.isValid = configStatus.Valid;
            }
            return data;
        }

        /// <summary>
        /// Get detailed data about module's configuration in json format
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="storage"></param>
        /// <param name="module"></param>
        /// <returns></returns>
        public static string GetModuleConfigurationInJSON(
            CyviRelAPI.Vault vault,
            IConfigurationStorage storage,
            CKBasicModule module
            )
        {
            ModuleJSONData data = GetModuleJsonData(vault, storage, module);
            return JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// Gets a list of configurable modules, their descriptions and running status in JSON format<para/>
        /// Only includes modules with configKeys
        /// </summary>
        /// <returns></returns>
        public static string GetModuleConfigurationListInJSON(
            CyviRelAPI.Vault vault,
            IConfigurationStorage storage,
            List<CyviRel.VAF.Module.IModule> modules
            )
        {
            List<ModuleJSONData> details = new List<ModuleJSONData>();
            // The header entry is inserted first after sorting, so clients can treat index 0 as
            // the overall kit status. Its name "000" and description "Ignore this" mark it as not
            // being a real module.
            ModuleJSONData headerJson = new ModuleJSONData();
            headerJson.configKey = "M-Files.ComplianceKit.ComplianceKit";
            headerJson.running = true;
            headerJson.enabled = true;
            headerJson.isValid = true;
            headerJson.name = "000";
            headerJson.description = "Ignore this";
            foreach (CKBasicModule module in modules)
            {
                if (module.GetConfigKey().Length > 0)
                {
                    ModuleJSONData moduleJson = GetModuleJsonData(vault, storage, module);
                    // The kit header is marked invalid only when a module is running with an
                    // invalid configuration. Invalid but stopped modules do not affect it.
                    if (!moduleJson.isValid && moduleJson.running)
                    {
                        headerJson.isValid = false;
                    }

                    // Each module keeps its own serialized status as a side effect, so listing the
                    // modules also refreshes that cached status.
                    module.SetConfigurationStatusJson(JsonConvert.SerializeObject(moduleJson));
                    details.Add(moduleJson);
                }
            }
            // Sorting is ordinal-insensitive only as far as the default string comparer goes. Null
            // names, from modules without keys, are already filtered out by the check above.
            details = details.OrderBy(x => x.name).ToList();
            details.Insert(0, headerJson);

            return JsonConvert.SerializeObject(details);
        }

        /// <summary>
        /// Gets a list of configurable content structures, their descriptions and status in JSON format<para/>
        /// Only includes structures with configKeys
        /// </summary>
        /// <returns></returns>
        public static string GetContentStructuresListInJSON(IConfigurationStorage storage)
        {
            List<ModuleJSONData> details = new List<ModuleJSONData>();

            var defaultStructureConfiguration = GetDefaultStructureConfiguration(Constants.Names.NamespaceHuman);
            var configuration = storage.Deserialize<DefaultStructureConfiguration>(defaultStructureConfiguration);
            // An empty or undeserializable structure file yields an empty string rather than "[]",
            // so callers must handle both.
            if (configuration == null)
                return "";

            foreach (var item in configuration.DefaultStructures)
            {
                ModuleJSONData structureJson = new ModuleJSONData();
                structureJson.configKey = item.ConfigKey;
                // Content structures have no running state of their own and are always reported as
                // running and valid. enabled is left false.
                structureJson.running = true;
                structureJson.isValid = true;
                structureJson.name = item.Name;
                structureJson.description = item.Name;

                details.Add(structureJson);
            }

            details = details.OrderBy(x => x.name).ToList();

            return JsonConvert.SerializeObject(details);
        }

        /// <summary>
        /// Combines ContentStructuresList and ModuleConfigurationList
        /// </summary>
        /// <returns>the combined list in JSON format</returns>
        public static string GetStructureListInJSON(
            CyviRelAPI.Vault vault,
            IConfigurationStorage storage,
            IEnumerable<CyviRel.VAF.Module.IModule> modules
            )
        {
            // Structures are listed unconditionally, while modules are only included when their
            // staged configuration is enabled. Both are merged and sorted by name with no header
            // entry.
            List<ModuleJSONData> details = GetContentStructuresList(storage).ToList();
            details.AddRange(GetModuleConfigurationList(vault, storage, modules));
            return JsonConvert.SerializeObject(details.OrderBy(a => a.name));
        }

        /// <summary>
        /// Gets a list of modules with a config key whose staged configuration is enabled
        /// </summary>
        /// <returns></returns>
        private static IEnumerable<ModuleJSONData> GetModuleConfigurationList(
            CyviRelAPI.Vault vault,
            IConfigurationStorage storage,
            IEnumerable<CyviRel.VAF.Module.IModule> modules
            )
        {
            // This is a lazy iterator, so storage is read only when the result is enumerated, once
            // per enumeration.
            foreach (var module in modules)
            {
                if (module.GetConfigKey().Length > 0)
                {
                    ModuleJSONData x = new ModuleJSONData();
                    x.configKey = module.GetConfigKey();
                    x.name = module.GetModuleName();

                    ComplianceKitBasicConfiguration configurationData;
                    try
                    {
                        // A missing or unreadable staged configuration counts as disabled and
                        // excludes the module instead of failing the whole list.
                        configurationData = storage.Load<ComplianceKitBasicConfiguration>(vault, x.configKey, "staged");
                        x.enabled = configurationData.Enabled;
                    }
                    catch (Exception)
                    {
                        x.enabled = false;
                    }

                    if (x.enabled)
                        yield return x;
                }
            }
        }

        /// <summary>
        /// Gets a list of content structures<para/>
        /// Used when creating new configurable structures that should be ignored when we load a stored list
        /// </summary>
        /// <returns></returns>
        private static IEnumerable<ModuleJSONData> GetContentStructuresList(IConfigurationStorage storage)
        {
            // This is lazy like the module list. A null configuration simply ends the sequence.
            var defaultStructureConfiguration = GetDefaultStructureConfiguration(Constants.Names.NamespaceHuman);
            var configuration = storage.Deserialize<DefaultStructureConfiguration>(defaultStructureConfiguration);
            if (configuration == null)
                yield break;

            foreach (var item in configuration.DefaultStructures)
            {
                ModuleJSONData x = new ModuleJSONData();
                x.configKey = item.ConfigKey;
                x.running = true;
                x.isValid = true;
                x.name = item.Name;
                x.description = item.Name;

                yield return x;
            }
        }

        /// <summary>
        /// Reads the configuration data of the specified module from storage
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="storage"></param>
        /// <param name="configKey">key of the selected configuration in ModuleConfigurationList</param>
        /// <param name="storageKey"></param>
        /// <returns></returns>
        public static string GetConfiguration(
            CyviRelAPI.Vault vault,
            IConfigurationStorage storage,
            string configKey,
            string storageKey
            )
        {
            return storage.ReadConfigurationData(vault, configKey, storageKey);
        }

        /// <summary>
        /// Gets the structure definition for the given module<para/>
        /// Reads the file DefaultConfiguration\[configKey].DefaultStructure.json,<br/>
        /// or DefaultConfiguration\M-Files.ComplianceKit.DefaultStructure.json if that is missing,<br/>
        /// or returns an empty string if neither exists
        /// </summary>
        public static string GetDefaultStructureConfiguration(string configKey)
        {
            string configurationDataPath = $"DefaultConfiguration\\{configKey}.DefaultStructure.json";
            // The key-specific file takes precedence over the shared kit-wide structure file.
            if (LongPathFile.Exists(configurationDataPath))
            {
                FileStream fs = LongPathFile.Open(configurationDataPath, FileMode.Open, FileAccess.Read);
                StreamReader sr = new StreamReader(fs);
                var contents = sr.ReadToEnd();
                // Only the stream is closed; the reader wraps it, so no data is lost, but an
                // exception while reading leaves the file open.
                fs.Close();

                return contents;
            }

            configurationDataPath = "DefaultConfiguration\\M-Files.ComplianceKit.DefaultStructure.json";
            // This check uses File.Exists rather than LongPathFile.Exists. It is a fixed short
            // path, so path length does not matter here.
            if (File.Exists(configurationDataPath))
            {
                FileStream fs = LongPathFile.Open(configurationDataPath, FileMode.Open, FileAccess.Read);
                StreamReader sr = new StreamReader(fs);
                var contents = sr.ReadToEnd();
                fs.Close();

                return contents;
            }

            // An empty string means neither file exists. GetContentStructuresList relies on
            // storage.Deserialize returning null for it.
            return "";
        }

        /// <summary>
        /// Gets the default configuration of the specified module<para/>
        /// Reads the file DefaultConfiguration\[configKey].Configuration.json and applies its ModuleInclusion rules
        /// </summary>
        /// <exception cref="FileNotFoundException">if the default configuration file does not exist</exception>
        public static string GetDefaultConfiguration(string configKey, List<string> allModules)
        {
            string configurationDataPath = $"DefaultConfiguration\\{configKey}.Configuration.json";
            // Unlike the structure lookup there is no fallback file, so a module without its own
            // default configuration throws.
            if (!LongPathFile.Exists(configurationDataPath))
            {
                throw new FileNotFoundException(String.Format(TextResources.DefaultConfigurationNotAvailable, configKey), configurationDataPath);
            }

            string contents;
            using (FileStream fs = LongPathFile.Open(configurationDataPath, FileMode.Open, FileAccess.Read))
            using (StreamReader sr = new StreamReader(fs))
            {
                contents = sr.ReadToEnd();
            }

            // Inclusion rules may replace the whole text with the chosen rule's Config block or
            // with an empty configuration.
            ModuleInclusion(configKey, ref contents, allModules);

            return contents;
        }

        /// <summary>
        /// Checks for and handles ModuleInclusion rules<para/>
        /// configurationData is updated with the configuration of the first matching rule,
        /// or with an empty configuration if no rule matches
        /// </summary>
        /// <param name="configKey"></param>
        /// <param name="configurationData"></param>
        /// <param name="allModules"></param>
        internal static void ModuleInclusion(string configKey, ref string configurationData, List<string> allModules)
        {
            // The substring test is a cheap pre-filter. A file that only mentions the word
            // elsewhere is still parsed, and a null module list leaves the data untouched.
            if (!configurationData.Contains("ModuleInclusion") || allModules == null)
                return;

            try
            {
                // find and deserialize ModuleInclusion
                var mi = JsonConvert.DeserializeObject<JObject>(configurationData)["ModuleInclusion"] as JArray;
                // Rules are checked in file order, and the first rule whose modules are all
                // present wins, so more specific rules must come before general ones.
                foreach (var arr in mi.Children())
                {
                    // get the modules array and see if we have them all
                    var includeModules = arr["Modules"] as JArray;
                    bool inc = true;
                    // Empty entries are skipped, and IDs not found in mapOfModuleIDtoKey do not
                    // block a rule, so a rule listing only unknown IDs always matches. For
                    // example, ["CR", "XX"] matches whenever the ChangeRequest key is installed.
                    foreach (var mod in includeModules.Children().Where(c => !c.IsEmpty()))
                    {
                        string id = mod.Value<string>();

                        if (mapOfModuleIDtoKey.TryGetValue(id, out var moduleKey))
                        {
                            if (!allModules.Contains(moduleKey)) 
                            {
                                inc = false;
                                break;
                            }
                        }
                    }

                    if (inc)
                    {
                        // Only the rule's Config subtree is kept; the ModuleInclusion section
                        // itself is dropped from the result.
                        configurationData = arr["Config"].ToString();
                        return;
                    }
                }

                // When the rules exist but none match, the module gets a disabled empty
                // configuration instead of the raw file.
                configurationData = GetEmptyConfiguration(configKey);
            }
            catch (Exception ex)
            {
                // Any parse error, such as a missing Modules or Config member, is logged.
                // configurationData then keeps whatever it held at that point, normally the
                // original file text.
                SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
            }
        }

        /// <summary>
        /// Gets a default configuration that will not fail Validation but is Disabled (config Version 2)
        /// </summary>
        /// <param name="module">ConfigurationStorageKey</param>
        public static string GetEmptyConfiguration(string module)
        {
            // The result is JSON with a comment member and Enabled false, which passes validation
            // while keeping the module off. The module value is inserted unescaped, so it must not
            // contain quotes or backslashes.
            return "\n{\n\t\"this-Comment\": \"M-Files Compliance Kit: Default empty configuration for " + module + "\",\n\n\t\"Enabled\": false\n}\n";
        }

        /// <summary>
        /// validates and saves configuration to storage
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="storage"></param>
        /// <param name="modules">a list of instantiated modules</param>
        /// <param name="configKey">module configKey</param>
        /// <param name="configuration">configuration data in json</param>
        /// <exception cref="ApplicationException">if anything does not check out</exception>
        public static void PutConfiguration(
            CyviRelAPI.Vault vault,
            IConfigurationStorage storage,
            List<CyviRel.VAF.Module.IModule> modules,
            string configKey,
            string configuration)
        {
            bool done = false;
            foreach (CyviRel.VAF.Module.IModule module in modules)
            {
                // The first module with a matching key validates the text. Validation failures
                // propagate as exceptions, so nothing is saved.
                if (module.GetConfigKey() == configKey)
                {
                    module.ValidateConfigurationSyntax(configuration);
                    done = true;
                    break;
                }
            }

            // A key with no owning module is rejected before anything is written.
            if (!done)
                throw new ApplicationException(TextResources.UnknownConfiguration);

            // Data is written under the "configuration" storage key, not "staged" as used by the
            // secure path and the module list.
            storage.SaveConfigurationData(vault, configKey, configuration, "configuration");
        }

        /// <summary>
        /// Extra helper to make our secure managers a little more generic
        /// </summary>
        /// <param name="nvsKey">Staged or Live</param>
        /// <returns></returns>
        private static dynamic GetSecureConfigManager(CKBasicModule ckModule, string nvsKey = "staged")
        {
            // instantiate our secure configuration manager using our module's config type
            Type[] types = new Type[] { ckModule.GetConfigType() };
            // The manager is built by reflection because the configuration type is known only at
            // run time from the module, and it is returned as dynamic so callers can call its
            // generic members without naming the type.
            Type secureType = typeof(SecureUpgradableConfigurationManager<>).MakeGenericType(types);
            // Constructor arguments are positional: storage, config key, NVS key, the SystemAdmin
            // level used for redaction, and null for the final parameter. They must match a
            // constructor of the generic type, or CreateInstance throws at run time.
            object scm = Activator.CreateInstance(secureType, ckModule.UpgradableConfigStorage, ckModule.GetConfigKey(), nvsKey, SecurityAttribute.UserLevel.SystemAdmin, null);
            return scm;
        }

        /// <summary>
        /// Load secured configuration data
        /// </summary>
        /// <param name="ckModule"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public static string GetConfigurationSecure(
            CKBasicModule ckModule,
            IConfigurationRequestContext context
            )
        {
            dynamic scm = GetSecureConfigManager(ckModule);
            // The text is redacted according to the caller's context, so secured values are hidden
            // from users below the required level.
            string str = scm.LoadRedactedText(context);
            return str;
        }

        /// <summary>
        /// Save secured configuration data
        /// </summary>
        /// <param name="ckModule"></param>
        /// <param name="context"></param>
        /// <param name="configurationJson"></param>
        public static void PutConfigurationSecure(
            CKBasicModule ckModule,
            IConfigurationRequestContext context,
            string configurationJson
            )
        {
            dynamic scm = GetSecureConfigManager(ckModule);
            // Saving redacted text through the same manager lets it keep secured values that the
            // client only saw redacted.
            scm.SaveRedactedText(context, configurationJson);

            // The staged module is invalidated after saving so that it picks up the new
            // configuration rather than a cached one.
            ckModule.InvalidateStagedModule();
        }
    }
}
