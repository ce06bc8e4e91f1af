using System.Reflection;

using CyviRel.VAF.Module.ConfigurationUpgrader;
using Newtonsoft.Json;
using CyviRel.VAF;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.Logging;
using CyviRel.VAF.Core;
using CyviRel.VAF.Module;
using CyviRelAPI;

using CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.QMS_Core
{
	/// <summary>
	/// Provides up-to-date module configuration status information.
	/// </summary>
	public class ModuleConfigurationStatusBase
	{
		/// <summary>
		/// The vault.
		/// </summary>
		public Vault Vault { get; private set; }

		/// <summary>
		/// A value indicating whether the application has reported a license error.
		/// </summary>
		public bool ApplicationError { get; private set; }

		/// <summary>
		/// The module.
		/// </summary>
		public IModule Module { get; private set; }

		/// <summary>
		/// Whether the module has a valid configuration.
		/// </summary>
		public virtual bool Valid => Module.Configuration != null && Module.Configuration.Valid();

		/// <summary>
		/// Gets the running status (irrespective of requested status).
		/// </summary>
		public bool Running => Module.Configuration != null && Module.Configuration.Enabled;

		/// <summary>
		/// Gets the enabled status (irrespective of running status).
		/// </summary>
		public bool Enabled

		{
			get
			{
				// A module that needs no configuration always counts as enabled, even when it has
				// no configuration object.
				if (!Module.ConfigurationRequired)
				{
					return true;
				}
				else
				{
					// Running and Enabled read the same flag here, so the "set to stop" and "set
					// to start" labels are reached only through the ConfigurationRequired case.
					return Module.Configuration != null && Module.Configuration.Enabled;
				}
			}
		}

		/// <summary>
		/// Gets a label suitable for the module status.
		/// </summary>
		public virtual string Label
		{
			get
			{
				// The order matters: an invalid enabled module shows as an error before any
				// running or stopping status is considered.
				if (this.Enabled && !this.Valid)
				{
					return TextResources.ModuleStatus_Error;
				}
				else if (!this.Enabled && !Running)
				{
					return TextResources.ModuleStatus_Disabled;
				}
				else if (!this.Enabled && Running)
				{
					return TextResources.ModuleStatus_SetToStop;
				}
				else if (this.Enabled && !Running)
				{
					return TextResources.ModuleStatus_SetToStart;
				}
				else if (this.Enabled && ApplicationError)
				{
					return TextResources.ModuleStatus_NotRunning;
				}
				else
				{
					return TextResources.ModuleStatus_Enabled;
				}
			}
		}

		/// <summary>
		/// Gets a description describing the merits of the module's status.
		/// </summary>
		public virtual string Description
		{
			get
			{
				// These branches must match the order in Label so the label and the description
				// always describe the same state.
				if (this.Enabled && !this.Valid)
				{
					return "The module has configuration or structure issues and was not started.";
				}
				else if (!this.Enabled && !Running)
				{
					return "Module is disabled.";
				}
				else if (!this.Enabled && Running)
				{
					return "Module has been marked as disabled, and will stop when the changes are next applied, or the vault is restarted.";
				}
				else if (this.Enabled && !Running)
				{
					return "Module has been marked enabled, and will start when the changes are next applied, or the vault is restarted.";
				}
				else if (this.Enabled && ApplicationError)
				{
					return "Module is enabled, but the Compliance Kit is not running. This usually indicates another enabled module failed to start.";
				}
				else
				{
					return "Module is running.";
				}
			}
		}

		/// <summary>
		/// Gets a domain status.
		/// </summary>
		public virtual DomainStatus DomainStatus
		{
			// This has no ApplicationError branch, so an enabled, running module reports Ok even
			// when Label shows it as not running.
			get
			{
				if (this.Enabled && !this.Valid)
				{
					return DomainStatus.Error;
				}
				else if (!this.Enabled && !Running)
				{
					return DomainStatus.Inactive;
				}
				else if (!this.Enabled && Running)
				{
					return DomainStatus.Warning;
				}
				else if (this.Enabled && !Running)
				{
					return DomainStatus.Warning;
				}
				else
				{
					return DomainStatus.Ok;
				}
			}
		}

		/// <summary>
		/// State container for checking configuration validity and state
		/// </summary>
		/// <param name="vault">An open vault instance</param>
		/// <param name="module">The module to check</param>
		/// <param name="applicationError">Whether the application has reported an error, i.e. running n this modules.</param>
		public ModuleConfigurationStatusBase(Vault vault, IModule module, bool applicationError)
		{
			this.Vault = vault;
			this.ApplicationError = applicationError;
			this.Module = module;
		}

		/// <summary>
		/// Converts the status to a domain statuse summary.
		/// </summary>
		/// <returns></returns>
		public DomainStatusSummary ToDomainStatusSummary()
		{
			return new DomainStatusSummary
			{
				Status = this.DomainStatus,
				Label = Label,
				Description = Description,
			};
		}
	}
}
