// Stand-in for the application framework (CyviRel.VAF): serves a tree of admin configuration nodes to the admin
// console through one vault extension method of the application.
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.Interfaces.Domain;
using CyviRelAPI;
using Newtonsoft.Json;

namespace CyviRel.VAF.AdminConfigurations
{
	/// <summary>
	/// The request context of an extension method call.
	/// </summary>
	public class EventHandlerRequestContext : IConfigurationRequestContext
	{
		public EventHandlerRequestContext(EventHandlerEnvironment environment)
		{
			Environment = environment ?? throw new ArgumentNullException(nameof(environment));
		}

		public EventHandlerEnvironment Environment { get; }

		public Vault Vault => Environment.Vault;

		public int CurrentUserID => Environment.CurrentUserID;

		public SessionInfo CurrentUserSessionInfo => Environment.CurrentUserSessionInfo;

		public AccountHelper.ResolveLoginAccount ResolveLoginAccount => AccountHelper.ResolveLoginAccount.None;
	}

	/// <summary>
	/// Serves the nodes. The extension method's parameters: [1] the node path (IDs joined by "."), [2] the request
	/// ("domain", "dashboard", "configuration", "schema", "save", "validate", "status", "commands", "command"), then
	/// the request's arguments (the configuration JSON for save and validate, the command ID for command).
	/// </summary>
	public class AdminConfigurationManager
	{
		private readonly List<IConfigurationDomainNode> roots = new List<IConfigurationDomainNode>();

		public AdminConfigurationManager(VaultApplicationBase application, string domainId, string extensionMethodName, string endPoint)
		{
			Application = application ?? throw new ArgumentNullException(nameof(application));
			DomainId = domainId;
			ExtensionMethodName = extensionMethodName;
			EndPoint = endPoint;
			application.RegisterVaultExtensionMethod(extensionMethodName, HandleRequest);
		}

		public VaultApplicationBase Application { get; }

		public string DomainId { get; }

		public string ExtensionMethodName { get; }

		public string EndPoint { get; }

		public void AddRootNode(IConfigurationDomainNode node)
		{
			roots.Add(node);
		}

		/// <summary>
		/// The domain ID of a node ("domainId.path").
		/// </summary>
		public string GetDomainId(DomainNodeLocation location)
		{
			return DomainId + "." + location.Path;
		}

		/// <summary>
		/// The source of a node's request (an extension method call with the node path and the request).
		/// </summary>
		public SourceDefinition CreateMethodSource(DomainNodeLocation location, string request, params object[] args)
		{
			return new MethodSourceDefinition(new VaultExtensionMethodSource
			{
				Read = new VaultExtensionMethodCall
				{
					Method = ExtensionMethodName,
					Params = new object[] { location.Path, request }.Concat(args ?? new object[0]).ToArray(),
				},
			});
		}

		/// <summary>
		/// The source that runs a node's command.
		/// </summary>
		public SourceDefinition CreateCommandMethodSource(DomainNodeLocation location, string commandId)
		{
			return CreateMethodSource(location, "command", commandId);
		}

		/// <summary>
		/// The domain of a node, with its sub-nodes down to the depth.
		/// </summary>
		public ConfigurationDomain CreateDomainDefinition(IConfigurationRequestContext context, DomainNodeLocation location, int depthHint)
		{
			var node = location.Node;
			var domain = new ConfigurationDomain
			{
				ID = GetDomainId(location),
				DisplayName = node.GetName(context),
				Description = node.GetDescription(context),
			};
			if (node.IsCapable(ConfigurationDomain.Capabilities.Dashboards))
				domain.StatusDashboard = CreateMethodSource(location, "dashboard");
			if (node.IsCapable(ConfigurationDomain.Capabilities.Configuration))
			{
				domain.Configuration = CreateMethodSource(location, "configuration");
				domain.Schema = CreateMethodSource(location, "schema");
			}
			if (node.IsCapable(ConfigurationDomain.Capabilities.Validation))
				domain.Validation = CreateMethodSource(location, "validate");
			if (node.IsCapable(ConfigurationDomain.Capabilities.StatusSummary))
				domain.StatusSummary = CreateMethodSource(location, "status");
			if (node.IsCapable(ConfigurationDomain.Capabilities.Commands))
				domain.Commands = CreateMethodSource(location, "commands");
			if (node.IsCapable(ConfigurationDomain.Capabilities.SubDomains))
			{
				domain.SubDomains = new ConfigurationDomainsOrSource();
				if (depthHint > 0)
				{
					foreach (var sub in node.GetSubDomainNodes(context))
						domain.SubDomains.Add(CreateDomainDefinition(context, new DomainNodeLocation(sub, location), depthHint - 1));
				}
				else
				{
					domain.SubDomains.Value = CreateMethodSource(location, "domain");
				}
			}
			return domain;
		}

		/// <summary>
		/// Finds the node of a path.
		/// </summary>
		public DomainNodeLocation FindNode(IConfigurationRequestContext context, string path)
		{
			var ids = (path ?? "").Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
			DomainNodeLocation location = null;
			IEnumerable<IConfigurationDomainNode> candidates = roots;
			foreach (var id in ids)
			{
				var node = candidates.FirstOrDefault(n => n.GetID() == id);
				if (node == null)
					return null;
				location = new DomainNodeLocation(node, location);
				candidates = node.GetSubDomainNodes(context);
			}
			return location;
		}

		private string HandleRequest(EventHandlerEnvironment env)
		{
			var context = new EventHandlerRequestContext(env);
			var parameters = env.InputParams ?? new List<string>();
			var location = FindNode(context, parameters.Count > 1 ? parameters[1] : null)
				?? throw new ArgumentException("Unknown configuration node \"" + (parameters.Count > 1 ? parameters[1] : "") + "\".");
			string request = parameters.Count > 2 ? parameters[2] : "domain";
			string argument = parameters.Count > 3 ? parameters[3] : null;
			var node = location.Node as ConfigurationDomainNode;
			switch (request)
			{
				case "domain":
					return JsonConvert.SerializeObject(CreateDomainDefinition(context, location, 1));
				case "dashboard":
					return node?.GetDashboardContent(context) ?? "";
				case "configuration":
					return node?.GetConfiguration(context) ?? "";
				case "schema":
					return node?.GetConfigurationSchema(context)?.ToJson() ?? "";
				case "validate":
					return JsonConvert.SerializeObject(node?.Validate(context, argument) ?? Enumerable.Empty<CyviRel.VAF.Configuration.ValidationFinding>());
				case "status":
					return JsonConvert.SerializeObject(node?.GetStatusSummary(context));
				case "commands":
					return JsonConvert.SerializeObject(node?.GetCommands(context) ?? Enumerable.Empty<CustomDomainCommand>());
				case "save":
				{
					var operations = new ClientOperations(this, location, context);
					node.SaveConfiguration(context, argument, operations);
					return JsonConvert.SerializeObject(new ConfigurationDomainCommandResponse { Directives = operations.Directives });
				}
				case "command":
				{
					var command = node?.GetCommands(context).FirstOrDefault(c => c.ID == argument)
						?? throw new ArgumentException("Unknown command \"" + argument + "\".");
					var operations = new ClientOperations(this, location, context);
					command.Execute?.Invoke(context, operations);
					return JsonConvert.SerializeObject(new ConfigurationDomainCommandResponse { Directives = operations.Directives });
				}
				default:
					throw new ArgumentException("Unknown request \"" + request + "\".");
			}
		}
	}
}
