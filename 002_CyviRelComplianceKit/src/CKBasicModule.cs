using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.VAF;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Domain.ConfigurationStorage;
using CyviRelAPI;
using CyviRel.VAF.Configuration.Domain.ExtensionMethods;
using CyviRel.VAF.Core;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration.Masters;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRel.VAF.Configuration.Domain.Dashboards;
using CyviRel.VAF.Module;
using System.Threading;
using Newtonsoft.Json;
using CyviRel.ComplianceKit.Resources;
using CyviRel.ComplianceKit.QMS_Core.ConfigurationUpgrader;
using CyviRel.ComplianceKit.QMS_Core;

namespace CyviRel.ComplianceKit
{
    /// <summary>
    /// A basic module that provides access to some ComplianceKit features.
    /// </summary>
    public abstract class CKBasicModule : BasicModule
    {

        /// <summary>
        /// Cached staged module instance.
        /// </summary>
        protected CKBasicModule stagedModule;

        #region Abstract members

        /// <summary>
        /// Returns the key of the module's configuration.
        /// </summary>
        public abstract override string GetConfigKey();

        /// <summary>
        /// Returns the description of the module.
        /// </summary>
        public abstract override string GetModuleDescription();

        /// <summary>
        /// Returns the name of the module.
        /// </summary>
        public abstract override string GetModuleName();

        /// <summary>
        /// Loads the module's configuration.
        /// </summary>
        /// <param name="vault">vault to load from.</param>
        public abstract override void LoadConfiguration(Vault vault);

        /// <summary>
        /// Returns the type of the module's configuration.
        /// </summary>
        public abstract Type GetConfigType();

        /// <summary>
        /// Validates the module's configuration against the vault.
        /// </summary>
        /// <param name="vault">vault to validate against.</param>
        /// <param name="validationResult">the result to add findings to.</param>
        public abstract override void ValidateConfiguration(Vault vault, ValidationResultBase validationResult);

        /// <summary>
        /// Validates the syntax of the configuration data.
        /// </summary>
        /// <param name="configurationData">the configuration data.</param>
        public abstract override void ValidateConfigurationSyntax(string configurationData);

        #endregion Abstract members

        /// <summary>
        /// Writers take this lock in SetConfigurationStatusJson; the getter of
        /// ConfigurationStatusJson does not take it.
        /// </summary>
        private ReaderWriterLockSlim configurationStatusJsonLock = new ReaderWriterLockSlim();

        /// <summary>
        /// The key to use for configuration storage.
        /// </summary>
        protected string StorageKey { get; set; } = "active";

        /// <summary>
        /// For thread locking for staged module instances.
        /// </summary>
        protected readonly object stagedModuleLock = new object();

        /// <summary>
        /// Sets the <see cref="ConfigurationRequired"/> to true by default.
        /// </summary>
        public CKBasicModule()
        {
            // Every CK module requires a configuration unless a subclass clears this after
            // construction.
            this.ConfigurationRequired = true;
        }

        /// <summary>
        /// A vault connection that will stay alive (when possible) - use sparingly!
        /// </summary>
        public virtual Vault PermanentVault
        {
            get
            {
                // The cast throws if ModuleManager is not an IVaultApplication; the null check
                // only covers a cast result of null.
                return ((IVaultApplication)this.ModuleManager)?.PermanentVault;
            }
        }


        /// <summary>
        /// Helps the tasks run periodically in background.
        /// </summary>
        public virtual CyviRel.VAF.AppTasks.TaskManager TaskManager
        {
            get
            {
                return this.ModuleManager?.TaskManager;
            }
        }

        /// <summary>
        /// Application tasks queue manager that handles a background task queue
        /// which will empty when the application needs.
        /// </summary>
        public CyviRel.VAF.Common.ApplicationTaskQueue.TaskQueueManager TaskQueueManager
        {
            get
            {
                // This check can never be true inside an instance member; the null handling comes
                // from the ModuleManager?. access below.
                if (this == null)
                    return null;
                return this.ModuleManager?.TaskQueueManager;
            }
        }

        public UpgradableConfigurationStorageInVault UpgradableConfigStorage
        {
            get
            {
                // The result is null when the application's storage is not the upgradable kind,
                // and callers below dereference it without a check.
                return ((IVaultApplication)this.ModuleManager).ConfigurationStorage as UpgradableConfigurationStorageInVault;
            }
        }

        /// <summary>
        /// The configuration upgrader to use on load.
        /// </summary>
        protected ConfigurationUpgrader ConfigUpgrader { get; set; }

        public List<MFIdentifier> NoCopyClasses { get; protected set; }
        public List<MFIdentifier> NoCheckOutClasses { get; protected set; }

        /// <summary>
        /// Cache for the configuration status JSON.
        /// </summary>
        public string ConfigurationStatusJson { get; private set; }

        /// <summary>
        /// Sets the config status JSON in a thread-safe way.
        /// </summary>
        /// <param name="newJson">new JSON</param>
        internal void SetConfigurationStatusJson(string newJson)
        {
            // The write lock is taken inside the try, so ExitWriteLock in finally would throw if
            // EnterWriteLock itself failed.
            try
            {
                this.configurationStatusJsonLock.EnterWriteLock();
                this.ConfigurationStatusJson = newJson;
            }
            finally
            {
                this.configurationStatusJsonLock.ExitWriteLock();
            }
        }

        #region Overridable methods

        /// <summary>
        /// Allows customization of the dashboard content for the module.
        /// </summary>
        /// <param name="dashboard">list of items in the dashboard. You may add dashboard items here.</param>
        /// <param name="status">the status of the module (current vault and module version).</param>
        /// <param name="currentUserId">For client only: current user ID. Otherwise, if there is a logged in user, this is that user ID, otherwise -1.</param>
        public virtual void CustomizeDashboardContent(StatusDashboard dashboard, ModuleConfigurationStatus status, int currentUserId)
        {
            // The save-upgrade panel is only shown when an upgrade ran but its result has not been
            // saved yet.
            var configUpgrade = UpgradableConfigStorage.GetUpgradeResults(GetConfigKey());

            if (configUpgrade != null && configUpgrade.State == CyviRel.VAF.Module.ConfigurationUpgrader.UpgradeState.UpgradedNotSaved)
            {
                var saveUpgradeList = GetSaveUpgradeContent();
                dashboard.Contents.Add(saveUpgradeList);
            }
        }

        /// <summary>
        /// Its command ID "SaveUpgradedConfiguration" must match the ID used in
        /// TryAddSaveUpgradeCommand, or the dashboard button has no command to run.
        /// </summary>
        internal DashboardList GetSaveUpgradeContent()
        {
            return new DashboardList()
            {
                ID = "configuration-upgrade-status",
                Title = TextResources.SaveUpgradedConfiguration_DashboardList_Title,
                Items =
                {
                    new DashboardListItem
                    {
                        Title = TextResources.SaveUpgradedConfiguration_DashboardList_ChangesPending_Title,
                        StatusSummary = new CyviRel.VAF.Configuration.Domain.DomainStatusSummary()
                        {
                            Status = CyviRel.VAF.Configuration.Domain.DomainStatus.Warning,
                            Label = TextResources.SaveUpgradedConfiguration_DashboardList_ChangesPending_StatusSummary_Label
                        },
                        InnerContent = new DashboardContentCollection()
                        {
                            new DashboardText(TextResources.SaveUpgradedConfiguration_DashboardList_ChangesPending_InnerContent_Text),
                            new DashboardDomainCommand
                            {
                                DomainCommandID = "SaveUpgradedConfiguration",
                                Title = TextResources.SaveUpgradedConfiguration_DashboardList_ChangesPending_InnerContent_Command_Title,
                                Style = DashboardCommandStyle.HighlightedAction,
                                Attributes = { { "style", "float:right" } }
                            },
                            new DashboardCustomContent("<div style='clear:both;'></div>")
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Allows customization of the commands appearing in the dashboard.
        /// By default, the command to save an upgraded configuration is returned.
        /// </summary>
        /// <param name="status">the status of the module (current vault and module version).</param>
        public virtual List<CyviRel.VAF.Configuration.Interfaces.Domain.IConfigurationDomainCommand> GetCustomCommands(ModuleConfigurationStatus status)
        {
            // The save command is always added here, whatever the upgrade state, while the
            // dashboard only shows its button when an unsaved upgrade exists.
            return TryAddSaveUpgradeCommand(new List<CyviRel.VAF.Configuration.Interfaces.Domain.IConfigurationDomainCommand>());
        }

        /// <summary>
        /// Returns the extension method names that this module allows to be called.
        /// By default, an empty list is returned.
        /// </summary>
        public virtual IEnumerable<string> GetAllowedExtensionMethods()
        {
            return new string[0];
        }
        #endregion

        #region Misc monikers

        // Upgrade

        protected void RegisterUpgradeActions(List<ConfigurationUpgradeAction> actions)
        {
            // Registration happens once per instance; later calls, even with different actions,
            // are ignored.
            if (this.ConfigUpgrader == null)
            {
                // The upgrader must be registered with the storage under the same config key
                // before the configuration loads, so the upgrade applies on load.
                ConfigUpgrader = new ConfigurationUpgrader(this.GetConfigKey());
                ConfigUpgrader.RegisterActions(actions);
                UpgradableConfigStorage.RegisterUpgrader(GetConfigKey(), ConfigUpgrader);
            }
        }

        /// <summary>
        /// The command runs through a vault extension method bound to this module's configuration
        /// key.
        /// </summary>
        private CyviRel.VAF.Configuration.Interfaces.Domain.IConfigurationDomainCommand GetSaveUpgradedConfigurationCommand(string cmdId)
        {
            // The extension method call that runs the command for this module's configuration.
            var extCall = ComplianceKitDomainHelper.GetExtMethodCall(cmdId, GetConfigKey());

            // Defines the VaultExtensionMethodCall as the source of the command.
            var methodSource = new CyviRel.VAF.Configuration.Interfaces.Domain.MethodSourceDefinition(new CyviRel.VAF.Configuration.Domain.VaultExtensionMethodSource()
            {
                Read = extCall
            });

            // Create the command
            var noWizardCmd = new CyviRel.VAF.Configuration.Interfaces.Domain.ConfigurationDomainCommand()
            {
                ID = cmdId,
                ExtensionMethod = methodSource
            };
            // The same confirm message is passed for both prompt arguments.
            noWizardCmd.SetPendingConfirmMessage(TextResources.ApplyUpgradeChangesPending_ConfirmPromptMessage, TextResources.ApplyUpgradeChangesPending_ConfirmPromptMessage);

            return noWizardCmd;
        }

        /// <summary>
        /// A null list is replaced with a new one; the list passed in is changed in place and
        /// returned.
        /// </summary>
        protected List<CyviRel.VAF.Configuration.Interfaces.Domain.IConfigurationDomainCommand> TryAddSaveUpgradeCommand(List<CyviRel.VAF.Configuration.Interfaces.Domain.IConfigurationDomainCommand> commands)
        {
            if (commands == null)
                commands = new List<CyviRel.VAF.Configuration.Interfaces.Domain.IConfigurationDomainCommand>();

            commands.Add(GetSaveUpgradedConfigurationCommand("SaveUpgradedConfiguration")); 

            return commands;
        }

        // Staging

        internal virtual void OnApplyConfigurationChanges(Vault vault)
        {

        }

        /// <summary>
        /// True if the module is the staged module and not the vault-active configuration module.
        /// </summary>
        public bool IsStaged
        {
            // This is true only after UseStagedConfiguration has switched the storage key.
            get
            {
                return StorageKey == "staged";
            }
        }

        /// <summary>
        /// Enables the module to work with a staged (unapplied) configuration instead
        /// of the vault active configuration. The staged configuration is a vault-wide configuration.
        /// You must call this before the configuration gets loaded at all.
        /// </summary>
        public void UseStagedConfiguration()
        {
            // The storage key is only read when loading, so switching after a load would leave the
            // active configuration in a module that claims to be staged.
            if (Configuration != null)
                throw new Exception("The module's configuration is already loaded.");
            StorageKey = "staged";
        }

        /// <summary>
        /// Returns true if the staged configuration exists.
        /// </summary>
        public bool HasStagedConfiguration()
        {
            // This always checks through the permanent vault, whatever vault the caller holds.
            return UpgradableConfigStorage.HasStagedConfiguration(((IVaultApplication)this.ModuleManager).PermanentVault, this.GetConfigKey());
        }

        /// <summary>
        /// Applies the staged configuration to the module's active configuration.
        /// </summary>
        /// <param name="vault">vault to apply to (must be the permanent vault).</param>
        /// <returns>false if there was no staged config, or the staged config is already active, otherwise true.</returns>
        public bool ApplyStagedConfiguration(Vault vault)
        {
            return UpgradableConfigStorage.ApplyStagedConfiguration(vault, GetConfigKey());
        }

        /// <summary>
        /// Returns a new instance of the same module class, but a different instance, such that the returned
        /// instance can have its configuration changed separately to this instance. In addition it loads
        /// the staged version of the configuration.
        /// </summary>
        /// <param name="vault">vault context where to attempt to find the staged configuration.</param>
        /// <param name="forceRefresh">Whether to dispose previously generated staged module instance, if present.</param>
        public CKBasicModule GetStagedModule(Vault vault, bool forceRefresh = false)
        {
            // Staged modules cannot create their own staged copies, which prevents nesting.
            if (this.IsStaged)
                throw new Exception("This is already a staged module.");

            // The lock stops two concurrent callers from each loading and caching a separate
            // staged instance.
            lock (stagedModuleLock)
            {
                // Without forceRefresh the cached instance is returned even if the staged
                // configuration has changed since it was loaded; call InvalidateStagedModule or
                // pass true to reload.
                if (forceRefresh || this.stagedModule == null)
                    this.stagedModule = (CKBasicModule)ModuleManager.ModuleLoader.LoadStagedModule(this.GetType(), vault, true, true, false, true);

                return this.stagedModule;
            }
        }

        /// <summary>
        /// Invalidates the cached staged module instance for this module.
        /// </summary>
        public void InvalidateStagedModule()
        {
            lock (stagedModuleLock)
            {
                this.stagedModule = null;
            }
        }

        public IVaultTransactionRunner GetTransactionRunner()
        {
            // This throws a NullReferenceException if ModuleManager is not a QMSCore.
            return (this.ModuleManager as QMSCore).GetTransactionRunner();
        }

        /// <summary>
        /// Appends additional information to the configuration dictionary.
        /// </summary>
        /// <param name="env">environment</param>
        /// <param name="configuration">the dictionary of configuration; no keys should be removed, only values added</param>
        public virtual void AppendConfigurationForClient(EventHandlerEnvironment env, Dictionary<string, object> configuration)
        {

        }
        #endregion Misc monikers
    }
}
