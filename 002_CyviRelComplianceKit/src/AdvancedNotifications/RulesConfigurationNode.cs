/*
 * Admin configuration node that lists notification rules as child nodes, shows a dashboard with
 * active and disabled counts, and offers an "Add New" command. The child nodes live in ruleNodes,
 * which is shared and locked. GetSubDomainNodes and GetDashboardContent call UpdateRuleNodes,
 * which merges the vault's rules into that list unless rulesUpdated falls within the accepted age.
 * The command appends an empty rule node and shows it in the client.
 */
using CyviRel.ComplianceKit.AdvancedNotifications;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.Domain.Dashboards;
using CyviRel.VAF.Configuration.Interfaces.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
	public class RulesConfigurationNode
		: ConfigurationDomainNode
	{
		public NotificationHelper notificationHelper;
		/// <summary>
		/// The list is also the lock object for every change made to it.
		/// </summary>
		List<RuleConfigurationNode> ruleNodes = new List<RuleConfigurationNode>();
		DateTime rulesUpdated;
		/// <summary>
		/// Built once in the constructor; GetCommands returns this same instance each time.
		/// </summary>
		CustomDomainCommand addNewRuleCmd;

		public RulesConfigurationNode(NotificationHelper notifHelper)
		{
			this.notificationHelper = notifHelper ?? throw new ArgumentNullException(nameof(notifHelper));

			// The command appears as the primary button at position 0 of the button bar and runs
			// AddNewRuleCmd.
			this.addNewRuleCmd = new CustomDomainCommand()
			{
				ID = "__AddNewRule",
				DisplayName = "Add New",
				Execute = AddNewRuleCmd,
				Locations = new List<ICommandLocation>()
				{
					new ButtonBarCommandLocation(0, CommandButtonStyle.Primary),
				}
			};
		}

		#region OverridenMethods
		public override ConfigurationDomain.Capabilities GetCapabilities()
		{
			return
				ConfigurationDomain.Capabilities.CanHaveSubDomainNodes |
				ConfigurationDomain.Capabilities.CanShowDashboardContent |
				ConfigurationDomain.Capabilities.CanHaveCommands;
		}

		public override IEnumerable<IConfigurationDomainNode> GetSubDomainNodes(IConfigurationRequestContext context)
		{
			lock (this.ruleNodes)
			{
				UpdateRuleNodes(context, acceptedAgeInseconds: 5);
				// Nodes flagged as deleted stay in the list but are hidden from the tree.
				return this.ruleNodes.Where(r => !r.IsDeleted);
			}
		}

		public override string GetID()
		{
			return "ANRules";
		}

		public override string GetName(IConfigurationRequestContext context)
		{
			return TextResources.AdvancedNotifications_RuleEditor_Name;
		}

		public override string GetDescription(IConfigurationRequestContext context)
		{
			return TextResources.AdvancedNotifications_RuleEditor_Description;
		}

		public override string GetDashboardContent(IConfigurationRequestContext context)
		{
			UpdateRuleNodes(context, acceptedAgeInseconds: 5);
			var anStatusDashboard = new StatusDashboard();
			// With 3 enabled, 1 disabled and 1 deleted node, the info text is formatted with 3 and
			// 1; deleted nodes count in neither.
			int active = this.ruleNodes.Count(rn => rn.IsEnabled && !rn.IsDeleted);
			var disabled = this.ruleNodes.Count(rn => !rn.IsEnabled && !rn.IsDeleted);

			{
				var panel = new DashboardPanel();
				anStatusDashboard.AddContent(panel);
				panel.Title = TextResources.AdvancedNotifications_RuleEditor_Title;
				var content = string.Format(TextResources.AdvancedNotifications_RuleEditor_Info, active, disabled);

				// A current user id of 0 adds the no-user-account note to the panel text.
				if (context.CurrentUserID == 0)
				{
					content += "\n" + TextResources.AdvancedNotifications_RuleEditor_NoUserAccount;
				}

				panel.InnerContent = new DashboardText(content);
			}

			return anStatusDashboard.ToString();
		}

		#endregion OverridenMethods
		#region Updating
		private void UpdateRuleNodes(IConfigurationRequestContext context, int acceptedAgeInseconds)
		{
			lock (this.ruleNodes)
			{
				// With an age of 5 seconds, the method returns early if rulesUpdated is later than
				// five seconds ago.
				if (this.rulesUpdated > DateTime.Now.AddSeconds(0 - acceptedAgeInseconds))
					return;

				foreach (var rule in this.notificationHelper.FindAllRules(context.Vault).ToList())
				{
					// Nodes are matched to vault rules by object id.
					var ruleNode = this.ruleNodes.FirstOrDefault(rn => rn.ObjectId == rule.Id);

					if (ruleNode != null)
					{
						// A node is replaced with a fresh one when its rule's version differs or
						// the node is flagged deleted; unchanged nodes keep their existing
						// instance.
						if (rule.ObjVer.Version != ruleNode.Version ||
							ruleNode.IsDeleted)
						{
							this.ruleNodes.Remove(ruleNode);
							this.ruleNodes.Add(new RuleConfigurationNode(rule));
						}
					}
					else
					{
						this.ruleNodes.Add(new RuleConfigurationNode(rule));
					}
				}
			}
		}
		#endregion Updating
		#region Commands
		public override IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context)
		{
			yield return this.addNewRuleCmd;
		}

		void AddNewRuleCmd(IConfigurationRequestContext ctx, ClientOperations cliOps)
		{
			// A null rule gives a new node that is not yet backed by a vault object. It is added
			// and shown under the same lock, so the list and the client stay in step.
			var ruleNode = new RuleConfigurationNode(rule: null);

			lock (this.ruleNodes)
			{
				this.ruleNodes.Add(ruleNode);
				cliOps.AddSubNode(ruleNode, null);
			}
		}
		#endregion Commands
	}
}
