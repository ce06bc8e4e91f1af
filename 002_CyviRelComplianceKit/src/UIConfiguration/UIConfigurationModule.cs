/*
 * Serves the UI configuration module. It gives clients the landing page settings as JSON, runs the
 * home screen app's install and uninstall flow, checks the configuration, and upgrades an older
 * related object rules layout when it loads. LoadConfiguration sets Configuration, and the Config
 * cast and every method that reads settings depend on that having run first. GetCustomCommands
 * registers domain commands whose IDs are the same strings the dashboard panel uses for its
 * buttons. Each command calls UpdateUiAppInstallation, which saves and applies the new state and
 * sends back directives that replace that panel.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Domain;
using static CyviRel.VAF.Configuration.Domain.ClientDirective;
using CyviRel.VAF.Configuration.Domain.Dashboards;
using CyviRel.VAF.Module;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyviRel.ComplianceKit.UIConfiguration
{
    /// <summary>
    /// Handles UI Configuration. 
    /// </summary>
    public class UIConfigurationModule : CKBasicModule
    {
        /// <summary>
        /// The same name is used as the attribute name, the allowed extension method, the filter
        /// checked in GetMethodsByAttribute and the target of the built commands, so all of these
        /// must stay equal.
        /// </summary>
        private const string ExtMethodUpdateUiAppInstallation = "UpdateUiAppInstallation";
        private const string CmdIdInstallHomeScreen2018 = "InstallHomeScreen2018";
        private const string CmdIdUninstallHomeScreen2018 = "UninstallHomeScreen2018";
        /// <summary>
        /// Used both as the ID of the dashboard list and, with a leading "#", as the selector that
        /// replaces it, so it must stay a valid HTML element ID.
        /// </summary>
        private const string HtmlElemIdHomeScreenStatus = "home-screen-status";


        /// <summary>
        /// Fails with a cast exception if Configuration holds another type, and gives null while no
        /// configuration has been loaded.
        /// </summary>
        public UIConfigurationConfiguration Config => (UIConfigurationConfiguration)Configuration;

        public override Type GetConfigType()
        {
            return typeof(UIConfigurationConfiguration);
        }



        /// <summary>
        /// Needs no vault access, so any caller gets the JSON. It always holds the enabled flag,
        /// the calendar event types and both class lists, and adds related object rules only when
        /// at least one rule list has entries.
        /// </summary>
        [VaultExtensionMethod("GetLandingPageConfiguration", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string GetLandingPageConfiguration(EventHandlerEnvironment env)
        {
            dynamic response = new ExpandoObject();
            response.Enabled = Config.Enabled;
            response.CalendarEventTypes = Config.CalendarEventTypes;
            response.NoCheckOutClasses = Config.NoCheckOutClasses;
            response.NoCopyClasses = Config.NoCopyClasses;

            // When no rule list has entries, the RelatedObjectRules member is never created, so
            // the key is missing from the JSON rather than null.
            if (AnyRelatedObjectRulesDefined())
            {
                response.RelatedObjectRules = Config.RelatedObjectRules.GetInRegistryFormat();
            }

            return JsonConvert.SerializeObject(response);
        }

        [VaultExtensionMethod(ExtMethodUpdateUiAppInstallation, RequiredVaultAccess = MFVaultAccess.MFVaultAccessChangeFullControlRole)]
        public string UpdateUiAppInstallation(EventHandlerEnvironment env)
        {
            // The command ID is read from the second input parameter, so fewer than two parameters
            // is rejected with the help text.
            if (env.InputParams.Count < 2)
            {
                throw new ArgumentException(TextResources.HomeScreenApp_ExtMethodHelp);
            }

            // Loads the current status and changes only the 2018 home screen entry, so other
            // entries are written back as they were loaded.
            var uiAppStatus = UiAppStatus.Load(env.Vault);
            var inParam = env.InputParams[1];
            // An unknown command throws before anything is saved, and the error message includes
            // the command text.
            switch (inParam)
            {
                case CmdIdInstallHomeScreen2018:
                    uiAppStatus.HomeScreen2018 = CustomApplicationState.Enabled;
                    break;
                case CmdIdUninstallHomeScreen2018:
                    uiAppStatus.HomeScreen2018 = CustomApplicationState.NotInstalled;
                    break;
                default:
                    throw new ArgumentException(string.Format(TextResources.HomeScreenApp_ExtMethodError_UnknownCommand, inParam));
            }

            // Saves the install configuration to the calling vault first, then applies the same
            // status to the permanent vault.
            UiAppStatus.UpdateInstallConfiguration(env.Vault, uiAppStatus);
            UiAppStatus.Apply(ModuleManager.PermanentVault, uiAppStatus);

            // The client first replaces the status panel with a fresh render of the new state,
            // then revalidates the domain.
            var response = new ConfigurationDomainCommandResponse()
            {
                Directives = new List<IClientDirective>()
                {
                    new UpdateDashboardContent()
                    {
                        // Because the UpdateDashboardContent target is parsed as a selector statement,
                        // valid HTML element IDs must be used.
                        Content = GetHomeScreenAppStatusContent(uiAppStatus).ToXmlString(true),
                        Target = "#" + HtmlElemIdHomeScreenStatus,
                        Mode = DashboardUpdateMode.Replace,
                    },
                    new RevalidateDomain(),
                },
            };

            return JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Builds the panel the dashboard shows and the update directive replaces. It holds a
        /// single list item for the 2018 home screen app and throws on a null status.
        /// </summary>
        private DashboardList GetHomeScreenAppStatusContent(UiAppStatus status)
        {
            if (status == null)
            {
                throw new ArgumentNullException(nameof(status));
            }

            var result = new DashboardList()
            {
                Title = TextResources.UiConf_ClientApps_DashboardPanelTitle,
                ID = HtmlElemIdHomeScreenStatus,

                Items =
                {
                    GetHomeScreenAppStatusContent(
                        TextResources.HomeScreenApp_SettingLabel_v2018,
                        TextResources.HomeScreenApp_SettingDesc_v2018,
                        CmdIdInstallHomeScreen2018,
                        CmdIdUninstallHomeScreen2018,
                        status.HomeScreen2018),
                },
            };

            return result;
        }

        /// <summary>
        /// Turns a state into a status badge and the one command that makes sense. Enabled gives a
        /// highlighted "installed" badge and the uninstall command. Disabled gives a warning and
        /// the install command labelled as enable. Any other state is treated as not installed and
        /// gets the install command.
        /// </summary>
        private DashboardListItem GetHomeScreenAppStatusContent(
            string title,
            string description,
            string installCmd,
            string uninstallCmd,
            CustomApplicationState state)
        {
            DomainStatusSummary statusSummary = new DomainStatusSummary();
            string cmd;
            string cmdDesc;

            if (state == CustomApplicationState.Enabled)
            {
                statusSummary.Status = DomainStatus.Highlight;
                statusSummary.Label = TextResources.HomeScreenApp_Status_Installed;

                cmd = uninstallCmd;
                cmdDesc = TextResources.HomeScreenApp_CmdLabel_Uninstall;
            }
            else if (state == CustomApplicationState.Disabled)
            {
                statusSummary.Status = DomainStatus.Warning;
                statusSummary.Label = TextResources.HomeScreenApp_Status_Disabled;

                cmd = installCmd;
                cmdDesc = TextResources.HomeScreenApp_CmdLabel_Enable;
            }
            else // NotInstalled
            {
                statusSummary.Status = DomainStatus.Warning;
                statusSummary.Label = TextResources.HomeScreenApp_Status_NotInstalled;

                cmd = installCmd;
                cmdDesc = TextResources.HomeScreenApp_CmdLabel_Install;
            }

            // The description is followed by the command button floated right, and then an empty
            // div with clear:both so later content does not wrap beside the floated button.
            var result = new DashboardListItem()
            {
                Title = title,
                StatusSummary = statusSummary,

                // The inner content.
                InnerContent =
                new DashboardContentCollection()
                {
                    new DashboardText(description),
                    new DashboardDomainCommand()
                    {
                        DomainCommandID = cmd,
                        Title = cmdDesc,
                        Style = DashboardCommandStyle.Inline,

                        Attributes =
                        {
                            { "style", "float:right;" }
                        },
                    },
                    new DashboardCustomContent("<div style='clear:both;'></div>"),
                },
            };

            return result;
        }

        /// <summary>
        /// The status is read from the permanent vault, the same vault UpdateUiAppInstallation
        /// applies changes to.
        /// </summary>
        public override void CustomizeDashboardContent(StatusDashboard dashboard, ModuleConfigurationStatus status, int currentUserId)
        {
            base.CustomizeDashboardContent(dashboard, status, currentUserId);

            var uiAppStatus = UiAppStatus.Load(ModuleManager.PermanentVault);
            var uiAppStatusContent = GetHomeScreenAppStatusContent(uiAppStatus);

            // Add the content.
            dashboard.Contents.Add(uiAppStatusContent);
        }

        /// <summary>
        /// Registers one command for each ID the panel can render, so a button ID always resolves
        /// to a command.
        /// </summary>
        public override List<CyviRel.VAF.Configuration.Interfaces.Domain.IConfigurationDomainCommand> GetCustomCommands(ModuleConfigurationStatus status)
        {
            var commands = base.GetCustomCommands(status);

            // Set the custom commands.
            commands.Add(GetHomeScreenUpdateCommand(CmdIdInstallHomeScreen2018));
            commands.Add(GetHomeScreenUpdateCommand(CmdIdUninstallHomeScreen2018));

            return commands;
        }

        // This overwrite is needed because this module basically lies in global configuration,
        // and doesn't exist in vault configuration. This will remove the extension method definition
        // from local configuration.
        public override IEnumerable<MethodInfo> GetMethodsByAttribute<T>(bool unused = false)
        {
            // Collects public and non-public instance methods that carry T, including inherited
            // attribute definitions.
            var methods =
                GetType()
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.IsDefined(typeof(T), true))
                .ToList();

            var unusedMethods = new List<MethodInfo>();

            // Walks backwards because RemoveAt shifts later items, and backwards keeps the
            // remaining indexes valid. As a result, the unused list ends up in reverse order.
            for (int i = methods.Count - 1; i >= 0; --i)
            {
                var method = methods[i];
                // With the module enabled, nothing is removed and the unused list stays empty.
                // Without configuration, or when it is disabled, every method is removed except
                // the install status extension method.
                if (Configuration == null || !Configuration.Enabled)
                {
                    if (typeof(T) == typeof(VaultExtensionMethodAttribute))
                    {
                        // Leave the "update application status" ext methods to global configuration,
                        // so that it may lead to update in home screen app install status.
                        var vaultExtensionMethodAttribute = method.GetCustomAttribute<VaultExtensionMethodAttribute>();
                        // A method is kept only when its attribute filter equals the update
                        // extension method name. Every other vault extension method is moved to
                        // the unused list.
                        if (vaultExtensionMethodAttribute != null && vaultExtensionMethodAttribute.Filter == ExtMethodUpdateUiAppInstallation)
                        {
                            continue;
                        }
                    }

                    methods.RemoveAt(i);
                    unusedMethods.Add(method);
                }
            }

            // The flag picks which of the two lists is returned.
            return unused ? unusedMethods : methods;
        }

        public override IEnumerable<string> GetAllowedExtensionMethods()
        {
            return new[] { ExtMethodUpdateUiAppInstallation };
        }

        /// <summary>
        /// Builds a blocking domain command whose read source is the extension method call made
        /// from the update method name and the given command ID.
        /// </summary>
        private CyviRel.VAF.Configuration.Interfaces.Domain.ConfigurationDomainCommand GetHomeScreenUpdateCommand(string cmdID)
        {
            var extMethodCall = ComplianceKitDomainHelper.GetExtMethodCall(ExtMethodUpdateUiAppInstallation, cmdID);

            var source = new CyviRel.VAF.Configuration.Domain.VaultExtensionMethodSource()
            {
                Read = extMethodCall,
            };

            var commandMethod = new CyviRel.VAF.Configuration.Interfaces.Domain.MethodSourceDefinition(source);
            var command = new CyviRel.VAF.Configuration.Interfaces.Domain.ConfigurationDomainCommand()
            {
                ID = cmdID,
                ExtensionMethod = commandMethod,
                Blocking = true, // Acceptable in this case
            };

            return command;
        }

        /// <summary>
        /// Prefers the upgraded configuration when the legacy layout was converted. Otherwise it
        /// loads the stored configuration normally, and then copies the two class lists from it.
        /// </summary>
        public override void LoadConfiguration(Vault vault)
        {
            UIConfigurationConfiguration upgradedConfig = null;

            // The null check keeps a normal load as the fallback if the upgrade reported success
            // without producing a configuration.
            if (TryUpgrade2_2To2_3(vault, out upgradedConfig) && upgradedConfig != null)
            {
                Configuration = upgradedConfig;
            }
            else
            {
                Configuration = ModuleManager.ConfigurationStorage.Load<UIConfigurationConfiguration>(vault, GetConfigKey(), StorageKey);
            }

            NoCheckOutClasses = Config.NoCheckOutClasses;
            NoCopyClasses = Config.NoCopyClasses;
        }

        public override string GetConfigKey()
        {
            return $"M-Files.ComplianceKit.UIConfiguration";
        }

        public override string GetModuleName()
        {
            return "UI Configuration";
        }

        public override string GetModuleDescription()
        {
            return TextResources.UIConfigurationModuleDescription;
        }

        /// <summary>
        /// Syntax counts as valid when deserialization does not throw. The result is not used.
        /// </summary>
        public override void ValidateConfigurationSyntax(string configurationData)
        {
            ModuleManager.ConfigurationStorage.Deserialize<CyviRel.ComplianceKit.UIConfiguration.UIConfigurationConfiguration>(configurationData);
        }

        /// <summary>
        /// Validates this configuration.
        /// </summary>
        /// <param name="vault">Vault connection handle</param>
        /// <param name="validationResult">Validation result</param>
        public override void ValidateConfiguration(
            Vault vault, ValidationResultBase validationResult)
        {
            // Only metadata failures, calendar types with neither object type nor class, and rule
            // list errors mark the configuration invalid. The home screen and central management
            // reports do not change this flag.
            var validationFailed = false;

            if (!ModuleManager.MetadataStructureValidator.ValidateItem(vault, Configuration, Config, validationResult))
            {
                validationFailed = true;
            }

            // The home screen check runs only when calendar event types are configured, and a
            // missing home screen app is reported without failing validation.
            if (Config.CalendarEventTypes != null && Config.CalendarEventTypes.Count > 0)
            {
                // Ensure the home screen app is installed.
                if (UiAppStatus.Load(vault).HomeScreen2018 != CustomApplicationState.Enabled)
                {
                    validationResult.ReportCustomFailure(
                        Configuration,
                        "Application",
                        "Home Screen",
                        TextResources.UIConf_WarningHomeScreenAppNotInstalled,
                        true);
                }

                foreach (var eventType in Config.CalendarEventTypes)
                {
                    // Both object type and class can't be unresolved or not defined.
                    if (eventType.ObjType.IsNullOrUnresolved() && eventType.Class.IsNullOrUnresolved())
                    {
                        validationResult.ReportCustomFailure(
                            Configuration,
                            MFMetadataStructureItem.MFMetadataStructureItemObjectType,
                            "ObjType",
                            TextResources.UIValErrorCalendarEventTypeNeedObjTypeOrClass,
                            true);
                        validationFailed = true;
                    }
                }
            }

            if (Config.RelatedObjectRules != null)
            {
                // Centrally managed client settings are reported as a conflict but do not change
                // validity.
                if (VaultSettings.AreClientSettingsManagedCentrally(vault))
                {
                    validationResult.ReportCustomFailure(
                        Configuration,
                        "Conflict",
                        "Related Object Rules",
                        TextResources.UIConfigRelObjRule_CentrallyManagedWarning,
                        true);
                }

                // Each group is checked on its own, so a name must be unique within its group but
                // may repeat across groups.
                ValidateListOfRelatedObjectRules(
                    "HideAllRelatedObjectsFromMainObject",
                    Config.RelatedObjectRules.HideAllRelatedObjectsFromMainObject,
                    validationResult,
                    ref validationFailed);

                ValidateListOfRelatedObjectRules(
                    "HideSpecificRelationshipsFromMainObject",
                    Config.RelatedObjectRules.HideSpecificRelationshipsFromMainObject,
                    validationResult,
                    ref validationFailed);

                ValidateListOfRelatedObjectRules(
                    "HideCreateSubObjectLinks",
                    Config.RelatedObjectRules.HideCreateSubObjectLinks,
                    validationResult,
                    ref validationFailed);

                ValidateListOfRelatedObjectRules(
                    "ShowRelatedObjectsWithoutGroupLabel",
                    Config.RelatedObjectRules.ShowRelatedObjectsWithoutGroupLabel,
                    validationResult,
                    ref validationFailed);
            }

            // Validity is set only once, after every check has run.
            Configuration.SetValidity(!validationFailed);
        }

        /// <summary>
        /// Returns false when the rules object is null or when all four lists are null or empty.
        /// </summary>
        private bool AnyRelatedObjectRulesDefined()
        {
            return (Config.RelatedObjectRules != null) &&
                   (!Config.RelatedObjectRules.HideAllRelatedObjectsFromMainObject.IsNullOrEmpty() ||
                    !Config.RelatedObjectRules.HideCreateSubObjectLinks.IsNullOrEmpty() ||
                    !Config.RelatedObjectRules.HideSpecificRelationshipsFromMainObject.IsNullOrEmpty() ||
                    !Config.RelatedObjectRules.ShowRelatedObjectsWithoutGroupLabel.IsNullOrEmpty());
        }

        /// <summary>
        /// The list is dynamic so any of the four rule list types can be passed. Index counts every
        /// entry, including skipped nulls, so for [null, rule with an empty name] the empty name is
        /// reported as entry 2.
        /// </summary>
        private void ValidateListOfRelatedObjectRules(
            string groupName, dynamic list, ValidationResultBase validationResult, ref bool failed)
        {
            List<string> names = new List<string>();
            int index = 0;

            if (list != null)
            {
                foreach (var rule in list)
                {
                    index++;

                    if (rule == null)
                    {
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(rule.Name))
                    {
                        validationResult.ReportCustomFailure(
                            Configuration, "String", "Name",
                            string.Format(TextResources.UIValErrorRelObjRuleNameEmpty, index, groupName),
                            true);
                        failed = true;
                    }

                    // Blank names are also compared, so a second rule with the same empty or null
                    // name is also reported as a duplicate.
                    if (names.Contains(rule.Name))
                    {
                        validationResult.ReportCustomFailure(
                            Configuration, "String", rule.Name,
                            string.Format(TextResources.UIValErrorRelObjRuleNameUnique, groupName), true);
                        failed = true;
                    }
                    else
                    {
                        names.Add(rule.Name);
                    }

                    // Reflection limits this check to rule types that have MatchFromRelationships.
                    // Such a rule fails when both directions are false.
                    if (rule.GetType().GetProperty("MatchFromRelationships") != null &&
                        rule.MatchFromRelationships == false &&
                        rule.MatchToRelationships == false)
                    {
                        validationResult.ReportCustomFailure(
                            Configuration, "bool", "MatchFromRelationships",
                            string.Format(
                                TextResources.UIValErrorRelObjRuleToOrFromNeeded,
                                rule.Name),
                            true);
                        failed = true;
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites the legacy RelatedObjectRules JSON into the new list layout, saves it, and
        /// reloads the typed configuration. It returns false when the stored data cannot be read,
        /// has no rules section, or has nothing to convert.
        /// </summary>
        private bool TryUpgrade2_2To2_3(Vault vault, out UIConfigurationConfiguration upgradedConf)
        {
            List<string> textListProperties = new List<string>()
            {
                "MainObjectType",
                "ParentOfMainObjectType",
                "RelatedObjectType",
                "PropertyDef",
                "MainObjectPropertyDef",
                "View",
            };

            List<string> booleanProperties = new List<string>()
            {
                "MatchFromRelationships",
                "MatchToRelationships",
                "MatchRecursiveRelatedObjectOnly",
            };

            upgradedConf = null;

            JObject parsed;
            try
            {
                // Any load failure means no upgrade, and LoadConfiguration falls back to its
                // normal load.
                parsed = ModuleManager.ConfigurationStorage.Load<JObject>(vault, GetConfigKey(), StorageKey);
            }
            catch (Exception)
            {
                return false;
            }

            var jt = parsed.SelectToken("$.RelatedObjectRules");
            if (jt == null)
            {
                return false;
            }

            var bOK = false;

            var newJobj = new JObject();
            // Builds a new rules object. The four legacy sections are converted into renamed
            // lists, and any other section is copied unchanged.
            foreach (JProperty section in jt.Children<JProperty>())
            {
                if (section.Name == "CanShowRelationshipAsRelatedObject" ||
                    section.Name == "CanShowCreateRelatedObjectLink" ||
                    section.Name == "CanPlaceRelatedObjectUnderGroupLabel" ||
                    section.Name == "CanShowRelatedObjectsForMainObject")
                {
                    string newKeyName = "";
                    // Always overwritten by one of the branches below, because the enclosing check
                    // admits only those four section names.
                    string newPropertyName = "unset";

                    if (section.Name == "CanShowRelatedObjectsForMainObject")
                    {
                        newKeyName = "HideObjects";
                        newPropertyName = "HideAllRelatedObjectsFromMainObject";
                    }

                    if (section.Name == "CanShowRelationshipAsRelatedObject")
                    {
                        newKeyName = "HideRelationship";
                        newPropertyName = "HideSpecificRelationshipsFromMainObject";
                    }

                    if (section.Name == "CanShowCreateRelatedObjectLink")
                    {
                        newKeyName = "HideLink";
                        newPropertyName = "HideCreateSubObjectLinks";
                    }

                    if (section.Name == "CanPlaceRelatedObjectUnderGroupLabel")
                    {
                        newKeyName = "HideLabel";
                        newPropertyName = "ShowRelatedObjectsWithoutGroupLabel";
                    }

                    JArray newChildren = new JArray();

                    // Each keyed child becomes an array element with its key as Name. For example,
                    // "R1": {...} becomes {"Name": "R1", ...}.
                    foreach (JProperty child in section.Value.Children<JProperty>())
                    {
                        JObject newChild = child.Value as JObject;
                        newChild.AddFirst(new JProperty("Name", child.Name));

                        bool newValue = false;

                        foreach (JProperty prop in newChild.Children<JProperty>())
                        {
                            if (textListProperties.Contains(prop.Name))
                            {
                                // A comma-separated string becomes a JSON array. For example,
                                // "Doc,Memo" becomes ["Doc", "Memo"].
                                prop.Value = new JArray(prop.Value.ToString().Split(','));
                            }
                            else if (booleanProperties.Contains(prop.Name))
                            {
                                // Numeric flags become booleans: "0" gives false and any other
                                // integer gives true.
                                prop.Value = new JValue(int.Parse(prop.Value.ToString()) != 0);
                            }
                            else if (prop.Name == "CanShow" || prop.Name == "CanPlaceUnderGroupLabel")
                            {
                                // The meaning is inverted into a hide flag: CanShow "0" gives true
                                // and "1" gives false. If neither property is present, the flag
                                // stays false.
                                newValue = prop.Value.ToString() == "0";
                            }
                        }

                        // The converted flag is stored under the section's new key name, and the
                        // legacy flag properties are dropped.
                        newChild.Add(newKeyName, newValue);
                        newChild.Remove("CanShow");
                        newChild.Remove("CanPlaceUnderGroupLabel");

                        newChildren.Add(newChild);

                        // Success needs at least one converted child. A legacy section with no
                        // children still becomes an empty list but does not cause a save by
                        // itself.
                        bOK = true;
                    }

                    newJobj.Add(newPropertyName, newChildren);
                }
                else
                {
                    newJobj.Add(section);
                }
            }

            // The rules section in the parsed document is replaced in place, so the saved text
            // keeps every other top-level setting.
            if (bOK)
            {
                (jt.Parent as JProperty).Value = newJobj;

                var newData = parsed.ToString();
                // Saves under the "configuration" key and reloads the typed configuration from
                // that same key.
                ModuleManager.ConfigurationStorage.SaveConfigurationData(vault, GetConfigKey(), newData, "configuration");
                upgradedConf = ModuleManager.ConfigurationStorage.Load<UIConfigurationConfiguration>(vault, GetConfigKey(), "configuration");
            }

            return bOK;
        }
    }
}
