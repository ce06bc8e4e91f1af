// Stand-in for the application framework (CyviRel.VAF): configuration domains as the admin console reads them
// (JSON), their status summaries, commands, data sources, and the client directives returned by commands.
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.VAF.Configuration.Domain.Dashboards;
using CyviRel.VAF.Configuration.Interfaces.Domain;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyviRel.VAF.Configuration.Domain
{
	/// <summary>
	/// The status shown for a domain.
	/// </summary>
	[JsonConverter(typeof(StringEnumConverter))]
	public enum DomainStatus
	{
		Undefined = 0,
		DefinedUnknown = 1,
		DefinedValid = 2,
		DefinedWarning = 3,
		DefinedError = 4,
		NotConfigured = 5,
		Ok = 6,
		OK = Ok,
		Enabled = 7,
		Disabled = 8,
		Inactive = 9,
		Warning = 10,
		Error = 11,
		Connected = 12,
		Highlight = 13,
	}

	/// <summary>
	/// A status with its label.
	/// </summary>
	public class DomainStatusSummary
	{
		public DomainStatus Status { get; set; }
		public string Label { get; set; }
		public string Description { get; set; }
	}

	/// <summary>
	/// A call of a vault extension method (by the admin console).
	/// </summary>
	public class VaultExtensionMethodCall
	{
		public string Method { get; set; }

		public object[] Params { get; set; }

		/// <summary>
		/// Where values the console sends go in the parameters (name -> index).
		/// </summary>
		public Dictionary<string, int> Map { get; set; }
	}

	/// <summary>
	/// Data that comes from vault extension method calls.
	/// </summary>
	public class VaultExtensionMethodSource : CyviRel.VAF.Configuration.Interfaces.Source
	{
		public string Type => "VaultExtensionMethod";
		public VaultExtensionMethodCall Read { get; set; }
		public VaultExtensionMethodCall Write { get; set; }
	}

	/// <summary>
	/// Data kept in a named value.
	/// </summary>
	public class NamedValueKeySource : CyviRel.VAF.Configuration.Interfaces.Source
	{
		public string SourceType => "NamedValue";
		[JsonConverter(typeof(StringEnumConverter))]
		public MFNamedValueType Type { get; set; }
		public string Namespace { get; set; }
		public string Key { get; set; }
	}

	/// <summary>
	/// A client directive (returned by commands to the admin console).
	/// </summary>
	public interface IClientDirective
	{
		string Type { get; }
	}

	/// <summary>
	/// The directives.
	/// </summary>
	public static class ClientDirective
	{
		[JsonConverter(typeof(StringEnumConverter))]
		public enum DashboardUpdateMode
		{
			Automatic = 0,
			Replace = 1,
			UpdateHtml = 2,
		}

		public abstract class Directive : IClientDirective
		{
			public string Type => GetType().Name;
		}

		public class ShowMessage : Directive
		{
			public string Message { get; set; }
		}

		public class ShowModalDashboard : Directive
		{
			public string Content { get; set; }
		}

		public class RefreshDashboard : Directive
		{
			public string DomainId { get; set; }
		}

		public class RefreshMetadataCache : Directive
		{
		}

		public class RevalidateDomain : Directive
		{
			public string DomainId { get; set; }
		}

		public class ReloadDomain : Directive
		{
			public ConfigurationDomain Domain { get; set; }
			public string ParentDomainId { get; set; }
		}

		public class UpdateStatusSummary : Directive
		{
			public string DomainId { get; set; }
			public DomainStatusSummary StatusSummary { get; set; }
		}

		public class UpdateCommands : Directive
		{
			public string DomainId { get; set; }
			public List<IConfigurationDomainCommand> Commands { get; set; }
		}

		public class UpdateDashboardContent : Directive
		{
			public string DomainId { get; set; }
			public string Content { get; set; }
			/// <summary>
			/// A selector of the element to update (whole dashboard when empty).
			/// </summary>
			public string Target { get; set; }
			public DashboardUpdateMode Mode { get; set; }
		}

		public class LoadConfiguration : Directive
		{
			public string DomainId { get; set; }
			public string Configuration { get; set; }
		}

		public class PromptDownloadFile : Directive
		{
			public string Name { get; set; }
			public string Content { get; set; }
			public bool Base64Encoded { get; set; }
			/// <summary>
			/// The file dialog's filter ("Zip files (*.zip)|*.zip").
			/// </summary>
			public string Filters { get; set; }
		}

		public class UpdateDomain : Directive
		{
			public ConfigurationDomain Domain { get; set; }
		}

		public class AddSubDomain : Directive
		{
			public string ParentDomainId { get; set; }
			public ConfigurationDomain Domain { get; set; }
		}

		public class RemoveDomain : Directive
		{
			public string DomainId { get; set; }
		}
	}

	/// <summary>
	/// What a command returns: directives for the admin console.
	/// </summary>
	public class ConfigurationDomainCommandResponse
	{
		public List<IClientDirective> Directives { get; set; } = new List<IClientDirective>();
	}


	[JsonConverter(typeof(StringEnumConverter))]
	public enum CommandButtonStyle
	{
		Default = 0,
		Primary = 1,
		Positive = 2,
	}

	/// <summary>
	/// A button in the button bar.
	/// </summary>
	public class ButtonBarCommandLocation : ICommandLocation
	{
		public ButtonBarCommandLocation(int priority, CommandButtonStyle style = CommandButtonStyle.Default)
		{
			Priority = priority;
			Style = style;
		}

		public string Type => "ButtonBar";
		public int Priority { get; set; }
		public CommandButtonStyle Style { get; set; }
	}

	/// <summary>
	/// An entry of the domain's menu.
	/// </summary>
	public class DomainMenuCommandLocation : ICommandLocation
	{
		public DomainMenuCommandLocation()
			: this(0)
		{
		}

		public DomainMenuCommandLocation(int priority, string icon = null, bool showInBreadcrumb = false, bool showInTree = false)
		{
			Priority = priority;
			Icon = icon;
			ShowInBreadcrumb = showInBreadcrumb;
			ShowInTree = showInTree;
		}

		public string Type => "DomainMenu";
		public int Priority { get; set; }
		public string Icon { get; set; }
		public bool ShowInBreadcrumb { get; set; }
		public bool ShowInTree { get; set; }
	}

	/// <summary>
	/// An entry of the configuration menu.
	/// </summary>
	public class ConfigurationMenuCommandLocation : ICommandLocation
	{
		public ConfigurationMenuCommandLocation(int priority = 0)
		{
			Priority = priority;
		}

		public string Type => "ConfigurationMenu";
		public int Priority { get; set; }
	}

	/// <summary>
	/// A domain given directly or by a source.
	/// </summary>
	public class ConfigurationDomainOrSource
	{
		public object Value { get; set; }

		[JsonIgnore]
		public ConfigurationDomain TypedValue => Value as ConfigurationDomain;
	}

	/// <summary>
	/// Sub-domains given directly (a list) or by a source.
	/// </summary>
	public class ConfigurationDomainsOrSource
	{
		public object Value { get; set; } = new List<ConfigurationDomainOrSource>();

		[JsonIgnore]
		public List<ConfigurationDomainOrSource> TypedValue
		{
			get
			{
				if (!(Value is List<ConfigurationDomainOrSource> list))
				{
					list = new List<ConfigurationDomainOrSource>();
					Value = list;
				}
				return list;
			}
		}

		public void Add(ConfigurationDomainOrSource domain)
		{
			TypedValue.Add(domain);
		}

		public void Add(ConfigurationDomain domain)
		{
			TypedValue.Add(new ConfigurationDomainOrSource { Value = domain });
		}

		public void Add(SourceDefinition source)
		{
			TypedValue.Add(new ConfigurationDomainOrSource { Value = source });
		}
	}

	/// <summary>
	/// A configuration domain: a node of the admin console's configuration tree.
	/// </summary>
	public class ConfigurationDomain
	{
		/// <summary>
		/// What a domain offers.
		/// </summary>
		[Flags]
		public enum Capabilities
		{
			None = 0,
			Configuration = 1,
			Capability_Configuring = Configuration,
			JsonEditing = 2,
			Dashboards = 4,
			Dashboard = Dashboards,
			Capability_Dashboard = Dashboards,
			CanShowDashboardContent = Dashboards,
			Commands = 8,
			CanHaveCommands = Commands,
			Validation = 16,
			StatusSummary = 32,
			SubDomains = 64,
			Capability_SubDomains = SubDomains,
			CanHaveSubDomainNodes = SubDomains,
		}

		/// <summary>
		/// Where domains are registered.
		/// </summary>
		public static class DefaultNamespaces
		{
			public const string ApplicationDomains = "cyvirel.configuration.domains.applications";
		}

		public string ID { get; set; }
		public string DisplayName { get; set; }
		public string Description { get; set; }
		public SourceDefinition Configuration { get; set; }
		public SourceDefinition Schema { get; set; }
		public SourceDefinition Validation { get; set; }
		public SourceDefinition StatusDashboard { get; set; }
		public SourceDefinition StatusSummary { get; set; }
		public SourceDefinition Commands { get; set; }
		public ConfigurationDomainsOrSource SubDomains { get; set; }
		public List<IClientDirective> Initializers { get; set; }

		/// <summary>
		/// Registers a domain (or its source) in named value storage (MFConfigurationValue, namespace ns, key id).
		/// </summary>
		public static void RegisterDomain(Vault vault, string ns, string id, object domainOrSource)
		{
			var values = new NamedValues();
			values[id] = JsonConvert.SerializeObject(domainOrSource, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
			vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFConfigurationValue, ns, values);
		}

		public static void UnregisterDomain(Vault vault, string ns, string id)
		{
			var names = new Strings();
			names.Add(-1, id);
			vault.NamedValueStorageOperations.RemoveNamedValues(MFNamedValueType.MFConfigurationValue, ns, names);
		}
	}
}

namespace CyviRel.VAF.Configuration.Interfaces.Domain
{
	using CyviRel.VAF.Configuration.Domain;

	/// <summary>
	/// Where a command is shown.
	/// </summary>
	public interface ICommandLocation
	{
		string Type { get; }
	}

	/// <summary>
	/// A data source (vault extension method or named value).
	/// </summary>
	public class SourceDefinition
	{
		public SourceDefinition()
		{
		}

		public SourceDefinition(CyviRel.VAF.Configuration.Interfaces.Source source)
		{
			Source = source;
		}

		public CyviRel.VAF.Configuration.Interfaces.Source Source { get; set; }
	}

	/// <summary>
	/// The extension method a command calls.
	/// </summary>
	public class MethodSourceDefinition : SourceDefinition
	{
		public MethodSourceDefinition()
		{
		}

		public MethodSourceDefinition(VaultExtensionMethodSource source)
			: base(source)
		{
		}
	}

	/// <summary>
	/// A command of a domain.
	/// </summary>
	public interface IConfigurationDomainCommand
	{
		string ID { get; }
		string DisplayName { get; }
	}

	/// <summary>
	/// A command that calls a vault extension method.
	/// </summary>
	public class ConfigurationDomainCommand : IConfigurationDomainCommand
	{
		public string ID { get; set; }
		public string DisplayName { get; set; }
		public string HelpText { get; set; }
		public string ConfirmMessage { get; set; }
		/// <summary>
		/// Asked instead of ConfirmMessage while there are unsaved (pending) changes.
		/// </summary>
		public string PendingConfirmMessage { get; set; }
		public string PendingConfirmTitle { get; set; }
		public bool Blocking { get; set; }
		public bool ExposeErrors { get; set; } = true;
		public MethodSourceDefinition ExtensionMethod { get; set; }
		public List<ICommandLocation> Locations { get; set; } = new List<ICommandLocation>();

		public void SetPendingConfirmMessage(string message, string title)
		{
			PendingConfirmMessage = message;
			PendingConfirmTitle = title;
		}
	}
}
