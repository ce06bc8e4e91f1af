/*
 * Keeps one vault-wide print and download prevention flag in named value storage and shows it on
 * the module's dashboard with a single enable or disable link. That link runs the toggle extension
 * method, which reads the flag through PrintPreventionSettings.Resolve, flips it, stores it with
 * Apply, and returns a directive that swaps the dashboard panel for freshly built content. A
 * second extension method takes a semicolon-separated list of object versions and asks the loaded
 * configuration whether the current user may print them. When the configuration is missing or
 * disabled, GetMethodsByAttribute hides every attributed method except the toggle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Domain.Dashboards;
using static CyviRel.VAF.Configuration.Domain.ClientDirective;
using CyviRel.VAF.Configuration.Interfaces;
using CyviRel.VAF.Configuration.Interfaces.Domain;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.Logging;
using CyviRelAPI;
using CyviRel.ComplianceKit.Resources;
using Newtonsoft.Json;

namespace CyviRel.ComplianceKit.PrintPreventionManager
{
    class PrintPreventionManagerModule
        : CKBasicModule
    {
        /// <summary>
        /// A plain cast of the base Configuration, so it is null until LoadConfiguration has run.
        /// </summary>
        public new PrintPreventionManagerConfiguration Config
            => (PrintPreventionManagerConfiguration)Configuration;

        public override Type GetConfigType()
            => typeof(PrintPreventionManagerConfiguration);

        public override string GetConfigKey()
            => "M-Files.ComplianceKit.PrintPreventionManager";

        public override string GetModuleDescription()
            => TextResources.PrintPrevention_ModuleDescription;

        public override string GetModuleName()
            => "Print and Download Prevention Manager";

        public override void LoadConfiguration(Vault vault)
        {
            // Replaces the whole configuration object with the one stored under this module's key
            // and StorageKey.
            this.Configuration = ModuleManager.ConfigurationStorage.Load<PrintPreventionManagerConfiguration>(vault, GetConfigKey(), StorageKey);
        }

        public override void ValidateConfigurationSyntax(string configurationData)
        {
            // The deserialized result is thrown away, so this call matters only for any exception
            // it raises on malformed data.
            ModuleManager.ConfigurationStorage.Deserialize<PrintPreventionManagerConfiguration>(configurationData);
        }

        public override void ValidateConfiguration(Vault vault, ValidationResultBase validationResult)
        {
            bool someWasInvalid = false;
            // The initial false is overwritten straight away, so validity is simply the
            // validator's result for this configuration.
            someWasInvalid = !ModuleManager.MetadataStructureValidator.ValidateItem(vault, Configuration, Config, validationResult, null, 15);
            this.Configuration.SetValidity(!someWasInvalid);
        }

        public override IEnumerable<MethodInfo> GetMethodsByAttribute<T>(bool unused = false)
        {
            // NonPublic is included so the private CheckIfUserIsAllowedToPrint is found, and
            // inherit is true so attributes on overridden members count.
            var methods = this.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)
                .Where(m => m.IsDefined(typeof(T), true))
                .ToList();

            var unusedMethods = new List<MethodInfo>();

            // Walks backwards so RemoveAt(i) never shifts an element that has not been visited
            // yet.
            for (int i = methods.Count - 1; i >= 0; i--)
            {
                MethodInfo methodInfo = methods[i];

                //check unused methods
                if (Configuration == null || !Configuration.Enabled)
                {
                    //keep the print prevention toggle extension method available
                    if (typeof(T) == typeof(VaultExtensionMethodAttribute))
                    {
                        var attribute = methodInfo.GetCustomAttribute<VaultExtensionMethodAttribute>();
                        if (attribute != null && attribute.Filter == PrintPreventionManagerModule.ExtMethodUpdatePrintPreventionSettings)
                            continue;
                    }

                    methods.RemoveAt(i);
                    unusedMethods.Add(methodInfo);
                }
            }

            // The unused flag only chooses which of the two lists is returned.
            if (!unused)
                return methods;
            else
                return unusedMethods;
        }

        public override IEnumerable<string> GetAllowedExtensionMethods()
        {
            // Only the toggle is listed here, because the dashboard commands call nothing else.
            return new[] { ExtMethodUpdatePrintPreventionSettings };
        }

        public override void CustomizeDashboardContent(StatusDashboard dashboard, ModuleConfigurationStatus status, int currentUserId)
        {
            base.CustomizeDashboardContent(dashboard, status, currentUserId);

            // Reads the stored flag from PermanentVault, so the panel reflects what is saved in
            // the vault right now.
            PrintPreventionSettings settings = PrintPreventionSettings.Resolve(this.ModuleManager.PermanentVault);
            IDashboardContent printPreventionStatusContent = this.GetPrintPreventionStatusContent(settings);

            dashboard.Contents.Add(printPreventionStatusContent);
        }

        public override List<IConfigurationDomainCommand> GetCustomCommands(ModuleConfigurationStatus status)
        {
            var commands = base.GetCustomCommands(status);

            // Both commands are always registered, because the panel links to whichever one
            // matches the current state and may switch it at run time.
            commands.Add(GetClientPrintPreventionCommand(CmdIdEnablePrintPrevention));
            commands.Add(GetClientPrintPreventionCommand(CmdIdDisablePrintPrevention));

            return commands;
        }

        private IConfigurationDomainCommand GetClientPrintPreventionCommand(string cmdID)
        {
            // Both commands call the same extension method. UpdatePrintPreventionSettings reads
            // the command ID from InputParams[1], so the call built here must carry cmdID in that
            // slot.
            VaultExtensionMethodCall call = ComplianceKitDomainHelper.GetExtMethodCall(ExtMethodUpdatePrintPreventionSettings, cmdID);
            MethodSourceDefinition extMethodDef = new MethodSourceDefinition(new VaultExtensionMethodSource() { Read = call });
            return new ConfigurationDomainCommand
            {
                ID = cmdID,
                ExtensionMethod = extMethodDef
            };
        }

        /// <summary>
        /// Matches text such as "(0,123,-1)", giving type 0, ID 123 and version -1. Only the
        /// version may be negative, and spaces are not allowed inside the parentheses.
        /// </summary>
        internal const string ObjVerRegEx = "^\\(([0-9]+),([0-9]+),(-?[0-9]+)\\)$";

        public const string ExtMethodCheckIfPrintAllowed = "CheckIfUserIsAllowedToPrint";
        public const string ExtMethodUpdatePrintPreventionSettings = "PrintPreventionManager.TogglePrintPrevention";

        public const string HtmlElemIdPrintPreventionStatus = "preventionStatus";
        private const string CmdIdEnablePrintPrevention = "EnablePrintPrevention";
        private const string CmdIdDisablePrintPrevention = "DisablePrintPrevention";

        /// <summary>
        /// Changing the flag requires the full control role. This is the one method
        /// GetMethodsByAttribute keeps when the module is disabled.
        /// </summary>
        [VaultExtensionMethod(ExtMethodUpdatePrintPreventionSettings, RequiredVaultAccess = MFVaultAccess.MFVaultAccessChangeFullControlRole)]
        public string UpdatePrintPreventionSettings(EventHandlerEnvironment env)
        {
            // Index 1 is read below, so fewer than two parameters fails here with the help text
            // instead of an index error.
            if (env.InputParams.Count < 2)
                throw new ArgumentException(TextResources.PrintPrevention_ExtMethodHelp);

            var settings = PrintPreventionSettings.Resolve(env.Vault);

            // An unknown command throws before Apply, so nothing is written to the vault.
            string cmd = env.InputParams[1];
            switch (cmd)
            {
                case CmdIdEnablePrintPrevention:
                    settings.PrintPreventionEnabled = true;
                    break;

                case CmdIdDisablePrintPrevention:
                    settings.PrintPreventionEnabled = false;
                    break;

                default:
                    throw new ArgumentException(string.Format(TextResources.PrintPrevention_ExtMethodError_UnknownCommand, cmd));
            }

            PrintPreventionSettings.Apply(env.Vault, settings);

            // The panel is rebuilt from the settings object just applied, not re-read. The target
            // "#preventionStatus" matches the DashboardList ID, so Replace swaps exactly that
            // panel.
            string extMethodResponse = JsonConvert.SerializeObject(
                new ConfigurationDomainCommandResponse
                {
                    Directives = new List<IClientDirective> {
                                new UpdateDashboardContent
                                {
                                    Content = GetPrintPreventionStatusContent(settings).ToXmlString(false),
                                    Target = "#" + HtmlElemIdPrintPreventionStatus,
                                    Mode = DashboardUpdateMode.Replace
                                }
                            }
                });

            return extMethodResponse;
        }

        /// <summary>
        /// Needs no vault access. Being private does not matter, because it is located through
        /// reflection with NonPublic.
        /// </summary>
        [VaultExtensionMethodAttribute("CheckIfUserIsAllowedToPrint", RequiredVaultAccess = CyviRelAPI.MFVaultAccess.MFVaultAccessNone)]
        private string CheckIfUserIsAllowedToPrint(EventHandlerEnvironment env)
        {
            var vault = env.Vault;
            var currentUserId = env.CurrentUserID;

            // Entries that match neither supported format, including empty ones, are skipped
            // silently.
            var objVerStrings = env.Input.Split(';');
            bool permitted = false;
            foreach (var objVerString in objVerStrings)
            {
                ObjVer objVer;

                // The library format is tried first, and the local regex is only a fallback.
                if (MFUtils.IsObjVerString(objVerString))
                    objVer = MFUtils.ParseObjVerString(objVerString);
                else if (this.IsObjVerString(objVerString))
                    objVer = this.ParseObjVerString(objVerString);
                else
                    continue;

                //If this is the latest version, resolve the actual latest version number instead.
                if (objVer.Version == -1)
                {
                    var objId = new ObjID();
                    objId.Type = objVer.Type;
                    objId.ID = objVer.ID;
                    objVer = vault.ObjectOperations.GetLatestObjVer(objId, false, false);
                }

                // The resolved version, not the -1 marker, is what gets checked against the
                // configuration.
                var objVerEx = new ObjVerEx(vault, objVer);
                // A single denied entry ends the check with "false". For example, with
                // "(0,1,-1);(0,2,5)", if the second is denied the result is "false" even though
                // the first passed. If no entry parses, permitted stays false and "false" is
                // returned as well.
                if (!this.Config.IsPermitted(objVerEx, currentUserId))
                    return "false";
                permitted = true;
            }

            return permitted ? "true" : "false";
        }

        private DashboardList GetPrintPreventionStatusContent(PrintPreventionSettings printPreventionSettings)
        {
            // The ID is the element the toggle's UpdateDashboardContent targets, so it must stay
            // equal to HtmlElemIdPrintPreventionStatus.
            return new DashboardList
            {
                ID = HtmlElemIdPrintPreventionStatus,
                Title = TextResources.PrintPrevention_DashboardPanelTitle,
                Items =
                        {
                            this.GetPrintPreventionStatusContent(TextResources.PrintPrevention_SettingLabel_Allow,
                                TextResources.PrintPrevention_SettingDesc_Allow,
                                printPreventionSettings.PrintPreventionEnabled,
                                CmdIdEnablePrintPrevention,
                                CmdIdDisablePrintPrevention)
                        }
            };
        }

        private DashboardListItem GetPrintPreventionStatusContent(string title, string description, bool enabled,
            string enableCmd, string disableCmd)
        {
            string cmd = "";
            string cmdLabel;
            var statusSummary = new DomainStatusSummary();

            // Exactly one command is offered, the opposite of the current state. Enabled shows OK
            // with the disable link, and disabled shows Error with the enable link.
            if (enabled)
            {
                statusSummary.Status = DomainStatus.OK;
                statusSummary.Label = TextResources.PrintPrevention_Status_Enabled;
                cmd = disableCmd;
                cmdLabel = TextResources.PrintPrevention_CmdLabel_Disable;
            }
            else
            {
                statusSummary.Status = DomainStatus.Error;
                statusSummary.Label = TextResources.PrintPrevention_Status_Disabled;
                cmd = enableCmd;
                cmdLabel = TextResources.PrintPrevention_CmdLabel_Enable;
            }

            // The right-floated link is followed by a clearing div so that content after this item
            // does not wrap beside the link.
            return new DashboardListItem
            {
                Title = title,
                StatusSummary = statusSummary,
                InnerContent = new DashboardContentCollection
                {
                    new DashboardText(description),
                    new DashboardDomainCommand
                    {
                        DomainCommandID = cmd,
                        Title = cmdLabel,
                        Style = DashboardCommandStyle.Link,
                        Attributes = { { "style", "float:right" } }
                    },
                    new DashboardCustomContent("<div style='clear:both;'></div>")
                }
            };
        }

        private bool IsObjVerString(string objVerString)
        {
            // Trims first, so surrounding whitespace is accepted even though the pattern is
            // anchored.
            return Regex.IsMatch(objVerString.Trim(), PrintPreventionManagerModule.ObjVerRegEx);
        }

        private ObjVer ParseObjVerString(string objVerString)
        {
            // Checks again so the method can be called on its own. A digit run beyond the Int32
            // range still passes the regex, but makes Convert.ToInt32 throw an OverflowException.
            if (!this.IsObjVerString(objVerString))
                throw new ArgumentException(String.Format("The format of given object version string {0} was invalid", objVerString));

            var match = Regex.Match(objVerString.Trim(), PrintPreventionManagerModule.ObjVerRegEx);
            var objVer = new ObjVerClass();
            objVer.Type = Convert.ToInt32(match.Groups[1].Value);
            objVer.ID = Convert.ToInt32(match.Groups[2].Value);
            objVer.Version = Convert.ToInt32(match.Groups[3].Value);

            return objVer;
        }
    }

    /// <summary>
    /// Wraps a single integer-like named value in the vault's configuration storage and converts it
    /// to and from a bool.
    /// </summary>
    internal class PrintPreventionSettings
    {
        private const MFNamedValueType NvsType = MFNamedValueType.MFConfigurationValue;
        private const string NvsNamespace = "M-Files.Core.PrintPrevention.Configuration";
        private const string NvsKeyPrintPrevention = "PrintPreventionEnabled";

        private const bool PrintPreventionDefault = false;

        public bool PrintPreventionEnabled { get; set; }

        public static PrintPreventionSettings Resolve(Vault vault)
        {
            var settings = new PrintPreventionSettings();
            // The flag stays false unless the stored value parses as the integer 1. A missing key,
            // a null value, text such as "yes", or "2" all leave it false.
            settings.PrintPreventionEnabled = PrintPreventionDefault;

            var namedValues = vault.NamedValueStorageOperations.GetNamedValues(NvsType, NvsNamespace);
            if (namedValues.Contains(NvsKeyPrintPrevention) && namedValues[NvsKeyPrintPrevention] != null)
            {
                int prPreventionValue;
                if (int.TryParse(namedValues[NvsKeyPrintPrevention].ToString(), out prPreventionValue))
                {
                    if (prPreventionValue == 1)
                        settings.PrintPreventionEnabled = true;
                }
            }

            return settings;
        }

        public static void Apply(Vault vault, PrintPreventionSettings settings)
        {
            // Stored as "1" or "0", which is the form Resolve parses back.
            string printPreventionValue = settings.PrintPreventionEnabled ? "1" : "0";

            var namedValues = new NamedValues();
            namedValues[NvsKeyPrintPrevention] = printPreventionValue;

            // Only this one key is included in the NamedValues written under the namespace.
            vault.NamedValueStorageOperations.SetNamedValues(NvsType, NvsNamespace, namedValues);
        }
    }
}
