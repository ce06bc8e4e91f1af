/*
 * Builds and registers the Compliance Kit configuration domain and produces its dashboards,
 * commands and status values. Registration runs in stages: RegisterInstalled stores two
 * placeholder dashboards and registers a static domain, RegisterStarting swaps to the "starting"
 * placeholder, RegisterStarted points the domain at an extension-method source, and Unregister
 * removes both the domain and the placeholders. GetDomain and GetModuleDomain build the live
 * domain tree, one subdomain per module. Each source is a VaultExtensionMethodSource that calls
 * back through the single proxy method from GetExtMethodCall, with the real method name and
 * optional module key as parameters. GetStatusDashboard and GetInstanceStatus render HTML status
 * for the application and each availability-group server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.QMS_Core;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Domain;
using static CyviRel.VAF.Configuration.Domain.ClientDirective;
using CyviRel.VAF.Configuration.Domain.Dashboards;
using CyviRel.VAF.Configuration.Interfaces.Domain;
using CyviRel.VAF.Module;
using CyviRelAPI;

namespace CyviRel.ComplianceKit
{
  /// <summary>
  /// Provides helpful utility functions for configuring and handling the Compliance Kit Core config domain.
  /// </summary>
  /// <remarks>
  /// Because it would be ever-more-so confusing to distinguish 'What do we mean by 'Core?'' we refer to the Compliance Kit as 'CK' throughout the Application Framework.
  /// </remarks>
  static class ComplianceKitDomainHelper
  {
    #region Static data

    /// <summary>
    /// The CK domain ID
    /// </summary>
    /// <remarks>
    /// Because it would be ever-more-so confusing to distinguish 'What do we mean by 'Core?'' we refer to the Compliance Kit as 'CK' throughout the Application Framework.
    /// but this ID was locked before that decision
    /// </remarks>
    public const string DomainID = "M-Files.ComplianceKit";

    /// <summary>
    /// The parent domain ID.
    /// </summary>
    public const string ParentDomainID = "cyvirel.vaultapplications";

    /// <summary>
    /// The CK domain name
    /// </summary>
    /// <remarks>
    /// Because it would be ever-more-so confusing to distinguish 'What do we mean by 'Core?'' we refer to the Compliance Kit as 'CK' throughout the Application Framework.
    /// but this ID was locked before that decision
    /// </remarks>
    public const string DomainName = "Compliance Kit";
    
    /// <summary>
    /// Named-value namespace for the placeholder dashboards. InsertDashboard, RemoveDashboards,
    /// RegisterInstalled and RegisterStarting must all agree on it, or a registered domain would
    /// point at a dashboard that was never stored or never removed.
    /// </summary>
    const string DashboardNamespace = "M-Files.ComplianceKit.Dashboards";

    /// <summary>
    /// Key of the placeholder shown after install and before a restart. It is written by
    /// InsertDashboard and referenced by RegisterInstalled.
    /// </summary>
    const string InstalledDashboardKey = "installed";

    /// <summary>
    /// Key of the placeholder shown while the application starts. It is written by InsertDashboard
    /// only, so RegisterStarting depends on RegisterInstalled having run first.
    /// </summary>
    const string StartingDashboardKey = "starting";

    #endregion // Static data

    #region Domain registration and unregistration

    /// <summary>
    /// Registers the CK domain with the vault extension method source that provides it.
    /// </summary>
    /// <param name="vault">The vault.</param>
    internal static void RegisterStarted(Vault vault)
    {
      // Registers under the same DomainID as the placeholder registrations, but with the live
      // source from GetSource in place of a static domain object.
      ConfigurationDomain.RegisterDomain(vault, ConfigurationDomain.DefaultNamespaces.ApplicationDomains, DomainID, GetSource());
    }

    /// <summary>
    /// Stores both placeholder dashboards in one call, so the later starting stage finds its text
    /// without writing anything itself.
    /// </summary>
    static void InsertDashboard(Vault vault)
    {
      var dashboardsNvs = new NamedValues();
      dashboardsNvs[InstalledDashboardKey] = $@"<div><div><br/>The application is installed, but the vault needs to be restarted for it to become configurable and available.</div></div>";
      dashboardsNvs[StartingDashboardKey] = $@"<div><div><br/>The application is installed, and currently starting. Please wait a second and then reload the Configurations.</div></div>";
      vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFDashboards, DashboardNamespace, dashboardsNvs);
    }

    static void RemoveDashboards(Vault vault)
    {
      var namesPaths = new Strings();
      // An index of -1 appends, so both keys go into the removal list.
      namesPaths.Add(-1, StartingDashboardKey);
      namesPaths.Add(-1, InstalledDashboardKey);
      vault.NamedValueStorageOperations.RemoveNamedValues(MFNamedValueType.MFDashboards, DashboardNamespace, namesPaths);
    }

    /// <summary>
    /// Registers the CK as an `Installed` domain with a dashboard that mentions starting the vault.
    /// </summary>
    /// <param name="vault">The vault.</param>
    internal static void RegisterInstalled(Vault vault)
    {
      // The dashboard must be stored before the domain that references it is registered.
      InsertDashboard(vault);

      var installedDomain = new ConfigurationDomain();
      installedDomain.ID = DomainID;
      installedDomain.DisplayName = DomainName;
      // The status dashboard is read from named-value storage rather than from an extension
      // method, because the application cannot answer calls yet at this stage.
      installedDomain.StatusDashboard = new SourceDefinition(new NamedValueKeySource
      {
        Namespace = DashboardNamespace,
        Key = InstalledDashboardKey,
        Type = MFNamedValueType.MFDashboards,
      });
      ConfigurationDomain.RegisterDomain(vault, ConfigurationDomain.DefaultNamespaces.ApplicationDomains, DomainID, installedDomain);
    }

    /// <summary>
    /// Registers the CK as a `Started` domain with a dashboard that informs the user that the vault hasn't had time to start.
    /// </summary>
    /// <param name="vault">The vault.</param>
    internal static void RegisterStarting(Vault vault)
    {
      // Writes no dashboard itself. The "starting" text it points to was stored by InsertDashboard
      // during RegisterInstalled.
      var startingDomain = new ConfigurationDomain();
      startingDomain.ID = DomainID;
      startingDomain.DisplayName = DomainName;
      startingDomain.StatusDashboard = new SourceDefinition(new NamedValueKeySource
      {
        Namespace = DashboardNamespace,
        Key = StartingDashboardKey,
        Type = MFNamedValueType.MFDashboards,
      });
      ConfigurationDomain.RegisterDomain(vault, ConfigurationDomain.DefaultNamespaces.ApplicationDomains, DomainID, startingDomain);
    }

    /// <summary>
    /// Unregisters the CK domain
    /// </summary>
    /// <param name="vault">The vault.</param>
    internal static void Unregister(Vault vault)
    {
      // The domain is unregistered before its placeholder dashboards are deleted, so it is never
      // left pointing at removed values.
      ConfigurationDomain.UnregisterDomain(vault, ConfigurationDomain.DefaultNamespaces.ApplicationDomains, DomainID);
      RemoveDashboards(vault);
    }

    #endregion // Domain registration and unregistration

    #region Domain and panel generation

    /// <summary>
    /// Returns the command cycle source for CK
    /// </summary>
    internal static SourceDefinition GetSource()
    {
      // GetExtMethodCall wraps the name "GetConfigurationDomain" as the first parameter of the
      // proxy call. A domain-level call passes no module key.
      return new SourceDefinition(new VaultExtensionMethodSource
      {
        Read = GetExtMethodCall("GetConfigurationDomain"),
      });
    }

    /// <summary>
    /// Returns the configuration domain for Compliance Kit.
    /// </summary>
    internal static ConfigurationDomain GetDomain(Vault vault, IConfigurationStorage storage, IEnumerable<IModule> modules, bool appError, bool moduleLoadingRestricted)
    {
      // Builds the full domain eagerly: each module is expanded into a subdomain now, and commands
      // and status are computed now as initializers, while the sources below let the client
      // re-read them later.
      var coreDomain = new ConfigurationDomain();
      coreDomain.ID = DomainID;
      coreDomain.DisplayName = DomainName;
      coreDomain.SubDomains = new ConfigurationDomainsOrSource();
      coreDomain.Initializers = new List<IClientDirective>();

      // Each module's subdomain is built in enumeration order, and its ID is the module's config
      // key, which the module-level extension calls also use.
      foreach (var module in modules)
      {
        var moduleDomain = GetModuleDomain(vault, storage, module, appError);
        coreDomain.SubDomains.Add(moduleDomain);
      }
      
      // The same method names as the module sources ("GetStatusDashboard", "ValidateVault",
      // "GetDomainCommands", "GetDomainStatus") are used here without a config key. Dropping the
      // key is how the proxy calls are told apart from module-level ones.
      coreDomain.StatusDashboard = new SourceDefinition(new VaultExtensionMethodSource
      {
        Read = GetExtMethodCall("GetStatusDashboard"),
      });
      coreDomain.Validation = new SourceDefinition(new VaultExtensionMethodSource
      {
        Read = GetExtMethodCall("ValidateVault"),
      });
      coreDomain.Commands = new SourceDefinition(new VaultExtensionMethodSource
      {
        Read = GetExtMethodCall("GetDomainCommands"),
      });
      // Initializers carry the commands and status computed now, in step with the Commands and
      // StatusSummary sources that supply later values.
      var commandsInitializer = new ClientDirective.UpdateCommands { Commands = GetCommands(moduleLoadingRestricted) };
      coreDomain.Initializers.Add(commandsInitializer);
      coreDomain.StatusSummary = new SourceDefinition(new VaultExtensionMethodSource
      {
        Read = GetExtMethodCall("GetDomainStatus"),
      });
      var statusInitializer = new ClientDirective.UpdateStatusSummary { StatusSummary = GetStatus(appError) };
      coreDomain.Initializers.Add(statusInitializer);

      return coreDomain;
    }

    /// <summary>
    /// Gets the source of values from which to generate a Module's domain
    /// </summary>
    internal static SourceDefinition GetModuleSource(IModule module)
    {
      // The module config key is appended after the method name, so the call carries two
      // parameters instead of one.
      return new SourceDefinition(new VaultExtensionMethodSource
      {
        Read = GetExtMethodCall("GetConfigurationDomain", module.GetConfigKey()),
      });
    }

    /// <summary>
    /// Returns the configuration domain for a collection module.
    /// </summary>
    internal static ConfigurationDomain GetModuleDomain(Vault vault, IConfigurationStorage storage, IModule module, bool appError)
    {
      var moduleDomain = new ConfigurationDomain();
      // The config key serves both as the subdomain ID and as the parameter of every module
      // extension call below, so these must stay consistent.
      moduleDomain.ID = module.GetConfigKey();
      moduleDomain.DisplayName = module.GetModuleName();
      moduleDomain.Description = module.GetModuleDescription();
      moduleDomain.Initializers = new List<IClientDirective>();

      // Read and write go through different method names but share the same config key.
      var configurationSource = new VaultExtensionMethodSource
      {
        Read = GetExtMethodCall("ModuleConfiguration_Get", module.GetConfigKey()),
        Write = GetExtMethodCall("ModuleConfiguration_Put", module.GetConfigKey()),
      };
      // The map is attached only to the write call. The read call carries none.
      configurationSource.Write.Map = new Dictionary<string, int> { { "text", 2 } };
      moduleDomain.Configuration = new SourceDefinition(configurationSource);

      // Set the config schema.
      moduleDomain.Schema = new SourceDefinition(new VaultExtensionMethodSource
      {
        Read = GetExtMethodCall("ModuleConfigurationSchema_Get", module.GetConfigKey()),
      });
      moduleDomain.Validation = new SourceDefinition(new VaultExtensionMethodSource
      {
        Read = GetExtMethodCall("ValidateVault", module.GetConfigKey()),
      });
      moduleDomain.StatusDashboard = new SourceDefinition(new VaultExtensionMethodSource
      {
        Read = GetExtMethodCall("GetStatusDashboard", module.GetConfigKey()),
      });
      moduleDomain.Commands = new SourceDefinition(new VaultExtensionMethodSource
      {
        Read = GetExtMethodCall("GetDomainCommands", module.GetConfigKey()),
      });
      // Computed now through GetModuleCommands, which throws InvalidProgramException when the
      // module is not a CKBasicModule. A foreign module therefore fails the whole GetDomain call.
      var commandsInitializer = new ClientDirective.UpdateCommands { Commands = GetModuleCommands(vault, storage, module, appError) };
      moduleDomain.Initializers.Add(commandsInitializer);

      moduleDomain.StatusSummary = new SourceDefinition(new VaultExtensionMethodSource
      {
        Read = GetExtMethodCall("GetDomainStatus", module.GetConfigKey()),
      });
      // The initial status comes from ModuleConfigurationStatus, the same source used by
      // GetModuleStatus and the dashboards.
      var statusInitializer = new ClientDirective.UpdateStatusSummary { StatusSummary = GetModuleStatus(vault, module, appError) };
      moduleDomain.Initializers.Add(statusInitializer);
      return moduleDomain;
    }

    /// <summary>
    /// Returns a <see cref="DomainStatusSummary" /> for Compliance Kit.
    /// </summary>
    internal static DomainStatusSummary GetStatus(bool appError)
    {
      // Only appError decides the result: true gives DefinedError with the error label, false
      // gives DefinedValid with the enabled label.
      var status = new DomainStatusSummary();
      if (appError)
      {
        status.Status = DomainStatus.DefinedError;
        status.Label = TextResources.ModuleStatus_Error;
      }
      else
      {
        status.Status = DomainStatus.DefinedValid;
        status.Label = TextResources.ModuleStatus_Enabled;
      }
      return status;
    }

    /// <summary>
    /// Returns a <see cref="DomainStatusSummary" /> for a collection module.
    /// </summary>
    internal static DomainStatusSummary GetModuleStatus(Vault vault, IModule module, bool appError)
    {
      // A thin wrapper: the module status logic lives in ModuleConfigurationStatus, and this only
      // converts it to a summary.
      var summary = new ModuleConfigurationStatus(vault, module, appError);

      return summary.ToDomainStatusSummary();
    }

    /// <summary>
    /// Returns the status dashboard for Compliance Kit.
    /// </summary>
    internal static string GetStatusDashboard(Vault vault, IEnumerable<IModule> modulesForStatus, bool appError, LicenseContentBase ckLicense, bool licenseChanged, DateTime statusUpdateLastRequested, Dictionary<string, StatusBroadcastDirective> groupStatuses)
    {
      var dashboard = new StatusDashboard();
      // The dashboard re-requests itself through the RefreshUiData command with an interval of 15.
      dashboard.UpdateCommand = "RefreshUiData";
      dashboard.RefreshInterval = 15;

      var attachments = vault.GetVaultServerAttachments();
      // groupStatuses must hold an entry for the current server's ID. Otherwise the dictionary
      // indexer throws KeyNotFoundException before anything is rendered.
      var currentServerId = attachments.GetCurrent().ServerID;
      var currentServerStatus = groupStatuses[currentServerId].InstanceStatus;
      // At most one banner is shown. The modules-disabled-for-upgrade state wins over paused task
      // processing when both are set.
      if (currentServerStatus.ModulesDisabledForUpgrade)
      {
        var content = $@"<div style='margin:12px 0px;padding:6px 12px;background-color:#f2dd91;color:black;'>{HtmlEncode("All modules are currently disabled for upgrade.")}</div>";
        dashboard.Contents.Add(new DashboardCustomContent(content));
      }
      else if (currentServerStatus.TaskProcessingPaused)
      {
        var content = $@"<div style='margin:12px 0px;padding:6px 12px;background-color:#f2dd91;color:black;'>{HtmlEncode("All task processing is currently paused.")}</div>";
        dashboard.Contents.Add(new DashboardCustomContent(content));
      }

      var instanceStatusSection = new DashboardList
      {
        ID = DomainID + "-OverallStatus",
        Title = TextResources.CoreDashboard_OverallStatusPanelTitle,
      };
      dashboard.Contents.Add(instanceStatusSection);

      // Each server attachment gets one status row from GetInstanceStatus. The current server is
      // inserted at index 0 and the others keep their enumeration order, so for attachments B,
      // current A and C the list reads A, B, C.
      foreach (var attachment in attachments)
      {
        var status = GetInstanceStatus(attachment, statusUpdateLastRequested, groupStatuses);

        if (attachment.IsCurrent)
        {
          instanceStatusSection.Items.Insert(0, status);
        }
        else
        {
          instanceStatusSection.Items.Add(status);
        }
      }

      // The group-wide status refresh command appears only with two or more attachments, since a
      // single server has no peers to poll.
      if (attachments.Count > 1)
      {
        instanceStatusSection.Commands = new List<DashboardCommand>
        {
          new DashboardDomainCommand() { DomainCommandID = "AvailabilityGroupValidateVault", Title = TextResources.AvailabilityGroup_UpdateStatus_Label }
        };
      }

      // licenseIsValid is computed before the null license is replaced further down. A null
      // license therefore counts as invalid here and hides the modules and vault-structure
      // sections.
      bool licenseIsValid = ckLicense != null && MFUtils.IsValidLicenseStatus(ckLicense.LicenseStatus);
      if (!licenseChanged && licenseIsValid)
      {
        // The modules list appears only when the license is valid and unchanged, so a pending
        // license change hides it until the change is applied.
        var modulesSection = new DashboardList();
        dashboard.Contents.Add(modulesSection);

        // Add status information
        var moduleCount = 0;
        // Modules are sorted by display name and counted as they are added. For three modules the
        // count 3 is formatted into the section title afterwards.
        foreach (var module in modulesForStatus.OrderBy(m => m.GetModuleName()))
        {
          moduleCount++;
          var moduleStatus = new ModuleConfigurationStatus(vault, module, appError);

          var item = new DashboardListItem();
          item.Title = module.GetModuleName();

          item.InnerContent = new DashboardText(module.GetModuleDescription());
          // TreePath and the SelectTreeNodeCommand both use the config key, which matches the
          // subdomain ID from GetModuleDomain. The configure button opens the
          // "<configKey>/configuration" node.
          item.TreePath = module.GetConfigKey();
          item.Commands.Add(new SelectTreeNodeCommand()
          {
            Title = TextResources.ComplianceKit_ConfigureButtonText,
            NodePath = string.Format("{0}/configuration", module.GetConfigKey())
          });

          item.StatusSummary = moduleStatus.ToDomainStatusSummary();

          modulesSection.Items.Add(item);
        }

        modulesSection.Title = string.Format(TextResources.ComplianceKit_SectionModules, moduleCount);
      }

      // A null license is swapped for an empty one so the license section below can always be
      // built and call ToString without a null check.
      ckLicense ??= new LicenseContentBase();

      dashboard.Contents.Add( new DashboardList
      {
        ID = "configuration-upgrade-status",
        Title = TextResources.ComplianceKit_SectionLicenseInfo,
        Items =
        {
          new DashboardListItem
          {
            // A license change takes precedence: the status is DefinedWarning and the text asks
            // for the change to be applied, even though the label still reflects validity.
            // Otherwise the status is DefinedValid or DefinedError and the text is the license's
            // own ToString.
            Title = TextResources.CoreDashboard_LicenseStatusPanelTitle,
            StatusSummary = new DomainStatusSummary
            {
              Label = (MFUtils.IsValidLicenseStatus(ckLicense.LicenseStatus)
                ? TextResources.CoreDashboard_LicenseStatus_Valid
                : TextResources.CoreDashboard_LicenseStatus_Invalid),
              Status = (licenseChanged ? DomainStatus.DefinedWarning
                : (MFUtils.IsValidLicenseStatus(ckLicense.LicenseStatus) ? DomainStatus.DefinedValid : DomainStatus.DefinedError)),
            },
              InnerContent = new DashboardContentCollection
              {
                new DashboardText((licenseChanged
                  ? TextResources.ComplianceKit_LicenseChangeNeedApply
                  : ckLicense.ToString())),
            }
          },
        }
      });

      // The vault-structure actions are offered only with a valid license and while modules are
      // not disabled for upgrade.
      if (licenseIsValid && !currentServerStatus.ModulesDisabledForUpgrade)
      {
        bool showFullStructureImport = true;

        // Configuration values
        var cfg = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFAdminConfiguration, "M-Files.ComplianceKit.Configurator");
        // The option is read from admin configuration named values. A missing key, a null value or
        // a blank string all leave the full structure import visible.
        if (cfg.Contains("HideStructureModificationSections") && cfg["HideStructureModificationSections"] != null)
        {
          string hideStructureModificationSectionsValue = cfg["HideStructureModificationSections"].ToString();
          if (!string.IsNullOrWhiteSpace(hideStructureModificationSectionsValue))
          {
            // Only "true" in any letter case, or exactly "1", hides the sections. For example
            // "TRUE" hides them, while "yes" or " 1" do not.
            if (hideStructureModificationSectionsValue.ToLower() == "true" || hideStructureModificationSectionsValue == "1")
            {
              showFullStructureImport = false;
            }
          }
        }

        // The upgrade item is always present in this section, and the two import items are
        // inserted ahead of it when allowed.
        var adminSection = new DashboardList()
        {
          ID = "configuration-upgrade-status",
          Title = TextResources.ComplianceKit_SectionVaultStructure,
          Items =
          {
            new DashboardListItem
            {
              Title = TextResources.ComplianceKit_UpgradeVaultStructureCommand,
              InnerContent = new DashboardContentCollection
              {
                new DashboardText(TextResources.ComplianceKit_UpgradeVaultStructureDescription),
                new DashboardDomainCommand { DomainCommandID = "ModuleUpgrade_GetPreviewDashboard", Title = TextResources.ComplianceKit_UpgradeVaultStructureButton, Style = DashboardCommandStyle.Button, Attributes = {{ "style", "float:right" }} },
                new DashboardCustomContent("<div style='clear:both;'></div>"),
              },
            },
          }
        };

        // Inserting at 0 and then at 1 gives the order: full structure import, sample configs,
        // then the structure upgrade already in the list.
        if (showFullStructureImport)
        {
          adminSection.Items.Insert(0, new DashboardListItem
          {
            Title = TextResources.ComplianceKit_ImportFullStructure,
            InnerContent = new DashboardContentCollection
            {
              new DashboardText(TextResources.ComplianceKit_ImportFullStructureDescription),
              new DashboardDomainCommand { DomainCommandID = "MetadataStructure_Install", Title = TextResources.ComplianceKit_ImportFullStructureButton, Style = DashboardCommandStyle.Button, Attributes = {{ "style", "float:right" }} },
              new DashboardCustomContent("<div style='clear:both;'></div>"),
            },
          });

          adminSection.Items.Insert(1, new DashboardListItem
          {
            Title = TextResources.ComplianceKit_ImportSampleConfigsCommand,
            InnerContent = new DashboardContentCollection
            {
              new DashboardText(TextResources.ComplianceKit_ImportSampleConfigsDescription),
              new DashboardDomainCommand { DomainCommandID = "MetadataStructure_SaveDefaultConfigs", Title = TextResources.ComplianceKit_ImportSampleConfigsButton, Style = DashboardCommandStyle.Button, Attributes = {{ "style", "float:right" }} },
              new DashboardCustomContent("<div style='clear:both;'></div>"),
            },
          });
        }

        dashboard.Contents.Add(adminSection);
      }

      // The dashboard object is serialized to a string, which is what the extension method returns
      // to the client.
      return dashboard.ToString();
    }

    /// <summary>
    /// Builds one server row. The label and status are set in sequence, so later checks override
    /// earlier ones: an app mismatch or stale reinitialization gives a warning, and an invalid
    /// license or module errors then raise it to an error. Every triggered message is kept.
    /// </summary>
    internal static DashboardListItem GetInstanceStatus(VaultServerAttachment attachment, DateTime statusUpdateLastRequested, Dictionary<string, StatusBroadcastDirective> groupStatuses)
    {
      var instanceStatus = new DashboardListItem
      {
        ID = "InstanceStatus-" + attachment.ServerID,
        Title = attachment.ServerID.Substring(1, 8).ToUpper(),
        StatusSummary = new DomainStatusSummary(),
      };

      var messages = new List<string>();

      if (attachment.IsCurrent)
      {
        instanceStatus.Title = string.Format(TextResources.CoreDashboard_InstanceTitle_Current, instanceStatus.Title);
        // The current server's row lists this application's event source ID as its first message.
        messages.Add(QMSCore.EventSourceId);
      }

      StatusBroadcastDirective groupStatus = null;
      // A server with no broadcast entry is shown as unknown and unavailable rather than failing
      // the lookup.
      if (groupStatuses.ContainsKey(attachment.ServerID))
      {
        groupStatus = groupStatuses[attachment.ServerID];
      }

      if (groupStatus == null)
      {
        instanceStatus.StatusSummary.Label = TextResources.CoreDashboard_InstanceStatus_Unavailable;
        instanceStatus.StatusSummary.Status = DomainStatus.DefinedUnknown;
      }
      else
      {
        instanceStatus.StatusSummary.Label = TextResources.CoreDashboard_InstanceStatus_Enabled;
        instanceStatus.StatusSummary.Status = DomainStatus.DefinedValid;

        // A server that reports a different identifier runs another application instance, so the
        // row warns and names that identifier.
        if (groupStatus.InstanceStatus.Identifier != QMSCore.EventSourceId)
        {
          instanceStatus.StatusSummary.Label = string.Empty;
          instanceStatus.StatusSummary.Status = DomainStatus.DefinedWarning;
          messages.Add(string.Format(TextResources.CoreDashboard_InstanceAppMismatchWarning, groupStatus.InstanceStatus.Identifier));
        }

        // groupStatuses is non-empty here because this server's entry was found, so Max cannot
        // throw on an empty sequence. The latest apply trigger across all servers is the point
        // each server should have reinitialized after.
        var mostRecentReinitialization = groupStatuses.Values.Max(s => s.InstanceStatus.ApplyLastTriggered);
        if (groupStatus.InstanceStatus.LastInitialized < mostRecentReinitialization)
        {
          instanceStatus.StatusSummary.Label = string.Empty;
          instanceStatus.StatusSummary.Status = DomainStatus.DefinedWarning;
          
          // The time is compared with DateTime.UtcNow, so ApplyLastTriggered is read as UTC. A
          // trigger 90 seconds ago counts as pending, while one 3 minutes ago counts as stale.
          if (mostRecentReinitialization > DateTime.UtcNow.AddMinutes(-2))
          {
            messages.Add(TextResources.CoreDashboard_Instance_ReinitPending);
          }
          else
          {
            messages.Add(TextResources.CoreDashboard_Instance_ReinitStale);
          }

          
        }

        if (!groupStatus.InstanceStatus.ValidLicense)
        {
          // Short form message
          instanceStatus.StatusSummary.Label = TextResources.CoreDashboard_InstanceStatus_Error;
          instanceStatus.StatusSummary.Status = DomainStatus.DefinedError;

          messages.Add(TextResources.CoreDashboard_Instance_InvalidLicense);
        }

        // A null ErrorModules list is treated like an empty one, and neither adds an error.
        if (groupStatus.InstanceStatus.ErrorModules != null && groupStatus.InstanceStatus.ErrorModules.Count > 0)
        {
          // Short form message
          instanceStatus.StatusSummary.Label = TextResources.CoreDashboard_InstanceStatus_Error;
          instanceStatus.StatusSummary.Status = DomainStatus.DefinedError;

          // Detailed error messages
          var moduleList = string.Join(", ", groupStatus.InstanceStatus.ErrorModules);
          messages.Add(string.Format(TextResources.CoreDashboard_Instance_ModuleErrors, moduleList));
        }
      }

      var content = "";
      // Timestamps are shown only for other servers, since the current server's status is live.
      if (groupStatus != null && !attachment.IsCurrent)
      {
        content += FuzzyTimeDiv(TextResources.CoreDashboard_InstanceStatus_LastUpdated, groupStatus.SentAt);
        // The request time is shown only when it is more than one second after the last broadcast.
        // With SentAt 10:00:00, a request at 10:00:00.5 is hidden and one at 10:00:02 is shown.
        if (statusUpdateLastRequested > groupStatus.SentAt.AddSeconds(1))
        {
          content += FuzzyTimeDiv(TextResources.CoreDashboard_InstanceStatus_Requested, statusUpdateLastRequested);
        }
      }
      foreach (var message in messages)
      {
        // Each message is HTML-encoded before being wrapped in its own div.
        content += $@"<div>{HtmlEncode(message)}</div>";
      }

      instanceStatus.InnerContent = new DashboardCustomContent(content);

      return instanceStatus;
    }

    /// <summary>
    /// Returns the status dashboard for a collection module.
    /// </summary>
    internal static string GetModuleDashboard(Vault vault, IConfigurationStorage storage, IModule module, bool appError, int currentUserId, bool isUiRefresh)
    {
      // The module must be a CKBasicModule, because the staged-configuration check and the
      // dashboard customization below exist only on that type. Any other module throws
      // InvalidProgramException.
      var moduleStatus = module as CKBasicModule;
      if (!(module is CKBasicModule))
      {
        throw new InvalidProgramException();
      }

      var dashboard = new StatusDashboard();

      // A banner is shown while the module has staged configuration that has not yet been applied.
      if (moduleStatus.HasStagedConfiguration())
      {
        var content = $@"<div style='margin:12px;padding:6px 12px;background-color:#f2dd91;color:black;'>{HtmlEncode(TextResources.ConfPendingChangesDashboardBanner)}</div>";
        dashboard.Contents.Add(new DashboardCustomContent(content));
      }

      var status = new ModuleConfigurationStatus(vault, module, appError);
      var statusSection = new DashboardPanel();
      statusSection.Title = TextResources.CoreDashboard_ModuleStatusPanelTitle;
      statusSection.StatusSummary = status.ToDomainStatusSummary();
      dashboard.Contents.Add(statusSection);

      var overview = new DashboardPanel();
      overview.Title = TextResources.CoreDashboard_ModuleOverviewPanelTitle;
      overview.InnerContent = new DashboardText(module.GetModuleDescription());
      dashboard.Contents.Add(overview);

      // The module adds its own content after the standard status and overview panels, so the
      // module-specific content always comes after them. It also receives the status object
      // already computed here.
      moduleStatus.CustomizeDashboardContent(dashboard, status, currentUserId);

      // Auto-refresh is set only when this is not already a UI refresh call. A
      // RefreshUiData-driven request therefore does not schedule another refresh at the interval
      // of 2.
      if (!isUiRefresh)
      {
        dashboard.RefreshInterval = 2;
        dashboard.UpdateCommand = "RefreshUiData";
      }

      return dashboard.ToString();
    }

    #endregion // Domain and panel generation

    #region Command generation
    
    /// <summary>
    /// Returns the configuration commands available at the domain level.
    /// </summary>
    internal static List<IConfigurationDomainCommand> GetCommands(bool moduleLoadingRestricted)
    {
      // The order of this list is the order in which the commands are handed to the client.
      var commands = new List<IConfigurationDomainCommand>
      {
        GetImportSampleConfigurationsCommand(),
        GetModuleUpgrade_GetPreviewDashboardCommand(), 
        GetFullInstallCommand(),
        GetApplyCommand(),
        GetRequestGroupStatusUpdateCommand(),
        GetRefreshUiDataCommand(),
      };
      
      if (moduleLoadingRestricted)
      {
        // When module loading is restricted, the save-default-configs command is placed first,
        // ahead of the others.
        commands.Insert(0, GetSaveDefaultConfigsCommand());
      }

      return commands;
    }

    /// <summary>
    /// With the default null key, GetExtMethodCall drops the argument, so the domain-level command
    /// sends only "RefreshUiData". The module-level command also sends the config key.
    /// </summary>
    static IConfigurationDomainCommand GetRefreshUiDataCommand(string configKey = null)
    {
      return new ConfigurationDomainCommand
      {
        ID = "RefreshUiData",
        ExposeErrors = true,
        ExtensionMethod = new MethodSourceDefinition(new VaultExtensionMethodSource
        {
          Read = GetExtMethodCall("RefreshUiData", configKey),
        }),
      };
    }

    /// <summary>
    /// Returns the configuration commands available at the module level.
    /// </summary>
    internal static List<IConfigurationDomainCommand> GetModuleCommands(Vault vault, IConfigurationStorage storage, IModule module, bool appError)
    {
      var basicModule = module as CKBasicModule;
      if (!(module is CKBasicModule))
      {
        throw new InvalidProgramException();
      }

      var status = new ModuleConfigurationStatus(vault, module, appError);
      // The list returned by the module's GetCustomCommands is extended in place. Its custom
      // commands come first, followed by Apply, Load default and Refresh.
      var commands = basicModule.GetCustomCommands(status);
      commands.Add(GetApplyCommand());
      commands.Add(GetLoadDefaultConfigurationCommand(module));
      commands.Add(GetRefreshUiDataCommand(module.GetConfigKey()));
      
      return commands;
    }

    /// <summary>
    /// Returns the command for applying the configs from this page.
    /// </summary>
    internal static IConfigurationDomainCommand GetApplyCommand()
    {
      // Apply is blocking, asks for confirmation, and is placed on the button bar with the
      // positive style. It carries no config key, so the module and domain versions make the same
      // call.
      return new ConfigurationDomainCommand()
      {
        ID = "ModuleConfiguration_Apply",
        ExtensionMethod = new MethodSourceDefinition(new VaultExtensionMethodSource
        {
          Read = GetExtMethodCall("ModuleConfiguration_Apply"),
        }),
        DisplayName = TextResources.ComplianceKit_ApplyConfigurations,
        HelpText = "",
        ConfirmMessage = TextResources.ComplianceKit_ApplyConfigurationsConfirmationMessage,
        Blocking = true,
        Locations = new List<ICommandLocation>
          {
            new ButtonBarCommandLocation(90, CommandButtonStyle.Positive)
          }
      };
    }

    internal static IConfigurationDomainCommand GetRequestGroupStatusUpdateCommand()
    {
      // Unlike Apply, this command has no confirmation, is not blocking and has no explicit
      // location. The dashboard triggers it by ID from the overall status section.
      return new ConfigurationDomainCommand()
      {
        ID = "AvailabilityGroupValidateVault",
        ExtensionMethod = new MethodSourceDefinition(new VaultExtensionMethodSource
        {
          Read = GetExtMethodCall("AvailabilityGroupValidateVault"),
        }),
        DisplayName = TextResources.AvailabilityGroup_UpdateStatus_Label,
        HelpText = TextResources.AvailabilityGroup_UpdateStatus_HelpText,
      };
    }

    internal static IConfigurationDomainCommand GetImportSampleConfigurationsCommand()
    {
      return new ConfigurationDomainCommand()
      {
        ID = "MetadataStructure_SaveDefaultConfigs",
        ExtensionMethod = new MethodSourceDefinition(new VaultExtensionMethodSource
        {
          Read = GetExtMethodCall("MetadataStructure_SaveDefaultConfigs"),
        }),
        DisplayName = TextResources.ComplianceKit_ImportSampleConfigsButton,
        HelpText = "",
        ConfirmMessage = TextResources.ComplianceKit_ImportSampleConfigsPrompt,
        Blocking = true
      };
    }

    /// <summary>
    /// Returns the command for loading default settings for a module
    /// </summary>
    internal static IConfigurationDomainCommand GetLoadDefaultConfigurationCommand(IModule module)
    {
      // The only module command here that carries the config key, so the default configuration is
      // loaded for that module alone. It is placed in the configuration menu.
      return new ConfigurationDomainCommand()
      {
        ID = "ModuleConfiguration_GetDefault",
        ExtensionMethod = new MethodSourceDefinition(new VaultExtensionMethodSource
        {
          Read = GetExtMethodCall("ModuleConfiguration_GetDefault", module.GetConfigKey()),
        }),
        DisplayName = TextResources.ComplianceKit_LoadDefaultConfiguration,
        HelpText = "",
        ConfirmMessage = TextResources.ComplianceKit_LoadDefaultConfigurationPrompt,
        Locations = new List<ICommandLocation>
          {
            new ConfigurationMenuCommandLocation(40)
          }
      };
    }

    /// <summary>
    /// Returns the command for previewing the vault structure upgrade.
    /// </summary>
    internal static IConfigurationDomainCommand GetModuleUpgrade_GetPreviewDashboardCommand()
    {
      // Matches the DomainCommandID used by the upgrade button on the status dashboard. Without
      // this registration that button would have no command to run.
      return new ConfigurationDomainCommand()
      {
        ID = "ModuleUpgrade_GetPreviewDashboard",
        ExtensionMethod = new MethodSourceDefinition(new VaultExtensionMethodSource
        {
          Read = GetExtMethodCall("ModuleUpgrade_GetPreviewDashboard"),
        }),
        DisplayName = TextResources.ComplianceKit_UpgradeVaultStructureCommand,
      };
    }


    /// <summary>
    /// Returns the command for saving the sample configurations.
    /// </summary>
    internal static IConfigurationDomainCommand GetSaveDefaultConfigsCommand()
    {
      // Same ID and extension call as GetImportSampleConfigurationsCommand, but uses the command
      // text resource as its display name.
      return new ConfigurationDomainCommand()
      {
        ID = "MetadataStructure_SaveDefaultConfigs",
        ExtensionMethod = new MethodSourceDefinition(new VaultExtensionMethodSource
        {
          Read = GetExtMethodCall("MetadataStructure_SaveDefaultConfigs"),
        }),
        DisplayName = TextResources.ComplianceKit_ImportSampleConfigsCommand,
        HelpText = "",
        ConfirmMessage = TextResources.ComplianceKit_ImportSampleConfigsPrompt,
        Blocking = true
      };
    }

    /// <summary>
    /// Returns the command for installing the full CK structure.
    /// </summary>
    internal static IConfigurationDomainCommand GetFullInstallCommand()
    {
      // The full-structure import button on the status dashboard refers to this ID.
      return new ConfigurationDomainCommand()
      {
        ID = "MetadataStructure_Install",
        ExtensionMethod = new MethodSourceDefinition(new VaultExtensionMethodSource
        {
          Read = GetExtMethodCall("MetadataStructure_Install"),
        }),
        DisplayName = TextResources.ComplianceKit_ImportFullStructure,
        HelpText = "",
        ConfirmMessage = TextResources.ComplianceKit_ImportFullStructurePrompt,
        Blocking = true
      };
    }
    #endregion // Command generation
    
    #region Client directives

    /// <summary>
    /// Returns the applicable set of client directives for updating the vault application.
    /// </summary>
    internal static List<IClientDirective> GetUpdatedCommandsAndStatuses(Vault vault, IConfigurationStorage storage, IEnumerable<IModule> modules, bool appError, bool moduleLoadingRestricted)
    {
      // Produces, for the application domain and then for each module in order, a status update, a
      // commands update and a revalidation request. This gives three directives for the
      // application plus three per module.
      var items = new List<IClientDirective>();

      items.Add(new ClientDirective.UpdateStatusSummary { DomainId = ComplianceKitDomainHelper.DomainID, StatusSummary = GetStatus(appError) });
      items.Add(new ClientDirective.UpdateCommands { DomainId = ComplianceKitDomainHelper.DomainID, Commands = GetCommands(moduleLoadingRestricted) });
      items.Add(new ClientDirective.RevalidateDomain { DomainId = ComplianceKitDomainHelper.DomainID });

      foreach (var module in modules)
      {
        items.Add(new ClientDirective.UpdateStatusSummary { DomainId = module.GetConfigKey(), StatusSummary = GetModuleStatus(vault, module, appError) });
        // GetModuleCommands throws InvalidProgramException for a module that is not a
        // CKBasicModule, which aborts building the whole directive list.
        items.Add(new ClientDirective.UpdateCommands { DomainId = module.GetConfigKey(), Commands = GetModuleCommands(vault, storage, module, appError) });
        items.Add(new ClientDirective.RevalidateDomain { DomainId = module.GetConfigKey() });
      }

      return items;
    }
    #endregion //  Client directives

    #region Utilities

    /// <summary>
    /// Returns a method source definition for circling out to a vault application.
    /// </summary>
    internal static VaultExtensionMethodCall GetExtMethodCall(params object[] args)
    {
      // Every call goes through the one proxy method named by Constants.VaultExtensionMethodProxy.
      // The real method name and any key travel as parameters, with null arguments removed:
      // ("RefreshUiData", null) becomes ["RefreshUiData"], and a null args array leaves Params
      // null.
      return new VaultExtensionMethodCall
      {
        Method = Constants.VaultExtensionMethodProxy,
        Params = args?.Where(x => x!=null).ToArray(),
      };
    }

    /// <summary>
    /// Encodes text for presentation as plain text in an HTML document.
    /// </summary>
    internal static string HtmlEncode(string text)
    {
      return WebUtility.HtmlEncode(text);
    }

    /// <summary>
    /// Encodes text for presentation as an HTML attribute.
    /// </summary>
    internal static string HtmlAttrEncode(string text)
    {
      // The text is HTML-encoded first, then any apostrophe in the result gets a backslash before
      // it.
      return HtmlEncode(text).Replace("'", "\\'");
    }

    /// <summary>
    /// Encodes text for presentation as plain text in an HTML document, with &lt;p&gt; tags inserted for line breaks.
    /// </summary>
    internal static string HtmlParagraphs(string text)
    {
      string content = "";
      // Splits on "\n" only and drops empty lines, so "a\n\nb" becomes "<p>a</p><p>b</p>". A "\r"
      // stays at the end of each line in CRLF text, and null text throws NullReferenceException.
      foreach (var line in text.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries))
      {
        content += $"<p>{HtmlEncode(line)}</p>";
      }
      return content;
    }


    /// <summary>
    /// The format is encoded before the time is inserted, so the fuzzy-time HTML is kept as markup
    /// and not escaped. The format needs a {0} placeholder for the time.
    /// </summary>
    private static string FuzzyTimeDiv(string format, DateTime time)
    {
      string htmlTemplate = HtmlEncode(format);
      // The time is converted to local time before the fuzzy-time HTML is generated.
      string htmlTime = FuzzyTime.ToFuzzyTimeHtml(time.ToLocalTime());

      htmlTemplate = string.Format(htmlTemplate, htmlTime);
      return $"<div>{htmlTemplate}</div>";
    }
    #endregion // Utilities
  }
}
