// Stand-in for the application framework (CyviRel.VAF): admin configuration nodes. An application offers a tree of
// nodes (configuration, dashboard, commands, status, sub-nodes) that an AdminConfigurationManager serves to the admin
// console through one vault extension method.
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.Interfaces.Domain;
using CyviRel.VAF.Configuration.JsonEditor;
using CyviRelAPI;

namespace CyviRel.VAF.Configuration.AdminConfigurations
{
	/// <summary>
	/// Account look-up helpers.
	/// </summary>
	public static class AccountHelper
	{
		/// <summary>
		/// Whether the user's login account is looked up for a request.
		/// </summary>
		public enum ResolveLoginAccount
		{
			None = 0,
			Resolve = 1,
		}
	}

	/// <summary>
	/// Who asks, and in which vault.
	/// </summary>
	public interface IConfigurationRequestContext
	{
		Vault Vault { get; }

		int CurrentUserID { get; }

		SessionInfo CurrentUserSessionInfo { get; }

		AccountHelper.ResolveLoginAccount ResolveLoginAccount { get; }
	}

	/// <summary>
	/// A node of the admin configuration tree.
	/// </summary>
	public interface IConfigurationDomainNode
	{
		string GetID();

		string GetName(IConfigurationRequestContext context);

		string GetDescription(IConfigurationRequestContext context);

		ConfigurationDomain.Capabilities GetCapabilities();

		bool IsCapable(ConfigurationDomain.Capabilities capability);

		IEnumerable<IConfigurationDomainNode> GetSubDomainNodes(IConfigurationRequestContext context);
	}

	/// <summary>
	/// A command of a node, run by the node itself.
	/// </summary>
	public class CustomDomainCommand : IConfigurationDomainCommand
	{
		public string ID { get; set; }
		public string DisplayName { get; set; }
		public string HelpText { get; set; }
		public string ConfirmMessage { get; set; }
		public bool Blocking { get; set; }
		public List<ICommandLocation> Locations { get; set; } = new List<ICommandLocation>();

		/// <summary>
		/// Runs the command.
		/// </summary>
		[Newtonsoft.Json.JsonIgnore]
		public Action<IConfigurationRequestContext, ClientOperations> Execute { get; set; }
	}

	/// <summary>
	/// The base of nodes: everything empty; override what the node offers.
	/// </summary>
	public abstract class ConfigurationDomainNode : IConfigurationDomainNode
	{
		public abstract string GetID();

		public virtual string GetName(IConfigurationRequestContext context)
		{
			return GetID();
		}

		public virtual string GetDescription(IConfigurationRequestContext context)
		{
			return null;
		}

		public virtual ConfigurationDomain.Capabilities GetCapabilities()
		{
			return ConfigurationDomain.Capabilities.None;
		}

		public bool IsCapable(ConfigurationDomain.Capabilities capability)
		{
			return (GetCapabilities() & capability) == capability;
		}

		public virtual IEnumerable<IConfigurationDomainNode> GetSubDomainNodes(IConfigurationRequestContext context)
		{
			return Enumerable.Empty<IConfigurationDomainNode>();
		}

		public virtual IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context)
		{
			return Enumerable.Empty<CustomDomainCommand>();
		}

		/// <summary>
		/// The node's dashboard (HTML).
		/// </summary>
		public virtual string GetDashboardContent(IConfigurationRequestContext context)
		{
			return "";
		}

		public virtual Schema GetConfigurationSchema(IConfigurationRequestContext context)
		{
			return null;
		}

		public virtual string GetConfiguration(IConfigurationRequestContext context)
		{
			return null;
		}

		public virtual void SaveConfiguration(IConfigurationRequestContext context, string configuration, ClientOperations clientOps)
		{
			throw new NotSupportedException("The node " + GetID() + " has no configuration to save.");
		}

		public virtual IEnumerable<ValidationFinding> Validate(IConfigurationRequestContext context, string configuration = null)
		{
			return Enumerable.Empty<ValidationFinding>();
		}

		public virtual DomainStatusSummary GetStatusSummary(IConfigurationRequestContext context)
		{
			return null;
		}
	}

	/// <summary>
	/// A node's place in the tree: the path of node IDs from the root.
	/// </summary>
	public class DomainNodeLocation
	{
		public DomainNodeLocation(IConfigurationDomainNode node, DomainNodeLocation parent = null)
		{
			Node = node ?? throw new ArgumentNullException(nameof(node));
			Parent = parent;
		}

		public IConfigurationDomainNode Node { get; }

		public DomainNodeLocation Parent { get; }

		/// <summary>
		/// The IDs from the root, joined by ".".
		/// </summary>
		public string Path => Parent == null ? Node.GetID() : Parent.Path + "." + Node.GetID();

		public override string ToString()
		{
			return Path;
		}
	}

	/// <summary>
	/// What a node's command or save may ask the admin console to do; collected as directives.
	/// </summary>
	public class ClientOperations
	{
		public ClientOperations(CyviRel.VAF.AdminConfigurations.AdminConfigurationManager manager, DomainNodeLocation defaultNodeLocation, IConfigurationRequestContext context)
		{
			Manager = manager;
			DefaultNodeLocation = defaultNodeLocation;
			Context = context;
		}

		public CyviRel.VAF.AdminConfigurations.AdminConfigurationManager Manager { get; }

		/// <summary>
		/// The node the operation was started on.
		/// </summary>
		public DomainNodeLocation DefaultNodeLocation { get; }

		public IConfigurationRequestContext Context { get; }

		public List<IClientDirective> Directives { get; } = new List<IClientDirective>();

		private DomainNodeLocation Location(DomainNodeLocation location)
		{
			return location ?? DefaultNodeLocation;
		}

		public void ShowMessage(string message)
		{
			Directives.Add(new ClientDirective.ShowMessage { Message = message });
		}

		public void UpdateDashboard(DomainNodeLocation location, string content, ClientDirective.DashboardUpdateMode mode)
		{
			var node = Location(location);
			Directives.Add(new ClientDirective.UpdateDashboardContent
			{
				DomainId = Manager.GetDomainId(node),
				Content = content ?? (node.Node as ConfigurationDomainNode)?.GetDashboardContent(Context),
				Mode = mode,
			});
		}

		public void UpdateCommands(DomainNodeLocation location)
		{
			var node = Location(location);
			Directives.Add(new ClientDirective.UpdateCommands
			{
				DomainId = Manager.GetDomainId(node),
				Commands = ((node.Node as ConfigurationDomainNode)?.GetCommands(Context) ?? Enumerable.Empty<CustomDomainCommand>()).Cast<IConfigurationDomainCommand>().ToList(),
			});
		}

		public void UpdateStatus(DomainNodeLocation location)
		{
			var node = Location(location);
			Directives.Add(new ClientDirective.UpdateStatusSummary
			{
				DomainId = Manager.GetDomainId(node),
				StatusSummary = (node.Node as ConfigurationDomainNode)?.GetStatusSummary(Context),
			});
		}

		public void UpdateConfiguration(DomainNodeLocation location = null)
		{
			var node = Location(location);
			Directives.Add(new ClientDirective.LoadConfiguration
			{
				DomainId = Manager.GetDomainId(node),
				Configuration = (node.Node as ConfigurationDomainNode)?.GetConfiguration(Context),
			});
		}

		public void UpdateDomain(DomainNodeLocation location)
		{
			var node = Location(location);
			Directives.Add(new ClientDirective.UpdateDomain { Domain = Manager.CreateDomainDefinition(Context, node, 1) });
		}

		public void AddSubNode(IConfigurationDomainNode subNode, DomainNodeLocation parent)
		{
			var parentLocation = Location(parent);
			Directives.Add(new ClientDirective.AddSubDomain
			{
				ParentDomainId = Manager.GetDomainId(parentLocation),
				Domain = Manager.CreateDomainDefinition(Context, new DomainNodeLocation(subNode, parentLocation), 1),
			});
		}

		public void RemoveNode(DomainNodeLocation location)
		{
			Directives.Add(new ClientDirective.RemoveDomain { DomainId = Manager.GetDomainId(Location(location)) });
		}
	}
}
