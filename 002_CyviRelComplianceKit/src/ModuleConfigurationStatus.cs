/*
 * Works out how a module's status is shown by comparing the live module with a staged counterpart.
 * The constructor finds the staged module (the cached instance from GetStagedModule for
 * ComplianceKit modules, otherwise a fresh load through the module loader). If none is found it
 * falls back to the module itself, and it stores a base status for the result in NVSConfigStatus.
 * The Valid, Label, Description and DomainStatus overrides combine the live Enabled, Running and
 * ApplicationError flags with the staged Enabled flag, so a staged setting that differs from the
 * running state reads as a pending start or stop. Each getter tests its cases in order and the
 * first match wins.
 */
using CyviRelAPI;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF;
using CyviRel.VAF.Configuration.Domain.Dashboards;
using Newtonsoft.Json;
using CyviRel.VAF.Module;
using CyviRel.ComplianceKit;
using CyviRel.ComplianceKit.QMS_Core;

namespace CyviRel.ComplianceKit
{
    /// <summary>
    /// Module configuration status, including the status of the staged module.
    /// </summary>
    public class ModuleConfigurationStatus: CyviRel.ComplianceKit.QMS_Core.ModuleConfigurationStatusBase
    {

        /// <summary>
        /// Status of the staged module, which is the NVS module with the same type.
        /// </summary>
        public CyviRel.ComplianceKit.QMS_Core.ModuleConfigurationStatusBase NVSConfigStatus { get; private set; }

        public override bool Valid
        {
            get
            {
                // Both the live configuration and the staged status must be valid; the constructor
                // always sets NVSConfigStatus, so it is not null here.
                return Module.Configuration != null && NVSConfigStatus.Valid;
            }
        }

        public override string Label
        {
            get
            {
                // An enabled but invalid module reports an error before any pending change.
                // Example: Enabled, Valid and Running true with staged Enabled false gives
                // SetToStop.
                if (Enabled && !Valid)
                    return TextResources.ModuleStatus_Error;
                else if (!Enabled && !Running && !NVSConfigStatus.Enabled)
                    return TextResources.ModuleStatus_Disabled;
                else if (Enabled && Running && !NVSConfigStatus.Enabled)
                    return TextResources.ModuleStatus_SetToStop;
                else if (NVSConfigStatus.Enabled && !Running)
                    return TextResources.ModuleStatus_SetToStart;
                else if (Enabled && this.ApplicationError)
                    return TextResources.ModuleStatus_NotRunning;
                // Reached when the staged and running states agree and no application error
                // applies to an enabled module.
                return TextResources.ModuleStatus_Enabled;
            }
        }

        public override string Description
        {
            get
            {
                // Unlike Label, the pending-stop case below does not test Enabled, so any running
                // module whose staged setting is disabled gets that text.
                if (Enabled && !Valid)
                    return "The module has configuration or structure issues and was not started.";
                else if (!Enabled && !Running && !NVSConfigStatus.Enabled)
                    return "Module is disabled.";
                else if (!NVSConfigStatus.Enabled && Running)
                    return "Module has been marked as disabled, and will stop when " +
                        "the changes are next applied, or the vault is restarted.";
                else if (NVSConfigStatus.Enabled && !Running)
                    return "Module has been marked enabled, and will start when " +
                        "the changes are next applied, or the vault is restarted.";
                else if (Enabled && this.ApplicationError)
                    return "Module is enabled, but the Compliance Kit is not running. This usually indicates another enabled module failed to start.";
                return "Module is running.";
            }
        }

        public override CyviRel.VAF.Configuration.Domain.DomainStatus DomainStatus
        {
            get
            {
                // An application error is checked before the disabled and pending-change cases;
                // both pending-change cases also map to Warning.
                if (Enabled && !Valid) // even if the module is not running
                    return CyviRel.VAF.Configuration.Domain.DomainStatus.Error;
                else if (Enabled && this.ApplicationError)
                    return CyviRel.VAF.Configuration.Domain.DomainStatus.Warning;
                else if (!Enabled && !Running && !NVSConfigStatus.Enabled)
                    return CyviRel.VAF.Configuration.Domain.DomainStatus.Disabled;
                else if (Running && !NVSConfigStatus.Enabled) // change
                    return CyviRel.VAF.Configuration.Domain.DomainStatus.Warning;
                else if (!Running && NVSConfigStatus.Enabled) // change
                    return CyviRel.VAF.Configuration.Domain.DomainStatus.Warning;
                return CyviRel.VAF.Configuration.Domain.DomainStatus.Enabled;
            }
        }

        public ModuleConfigurationStatus(Vault vault, CyviRel.VAF.Module.IModule module, bool applicationError) : base(vault, module, applicationError)
        {
            // Modules not derived from CKBasicModule get null here and take the loader path below.
            var basicModule = module as CKBasicModule; // returns null if not castable

            // Get staged module match for this module.
            IModule nvsEquivalentModule;
            if (basicModule != null)
            {
                // forceRefresh is false, so a cached staged instance is reused instead of
                // reloaded.
                nvsEquivalentModule = basicModule.GetStagedModule(vault, false);
            }
            else
            {
                // This path loads a new staged instance on every status build; nothing caches it.
                var loader = module.ModuleManager.ModuleLoader;
                var t = module.GetType();
                // vaultWide doesn't matter here because we ignore the configurations themselves.
                nvsEquivalentModule = loader.LoadStagedModule(t, vault, true, true, false, true);
            }

            // With no staged module, both statuses are computed from the same module.
            if (nvsEquivalentModule == null)
                // If no NVS module found, the normal module is itself the "NVS" module, i.e. non-staged.
                nvsEquivalentModule = module;

            this.NVSConfigStatus = new QMS_Core.ModuleConfigurationStatusBase(vault, nvsEquivalentModule, applicationError);
        }
    }
}
