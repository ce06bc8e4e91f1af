/*
 * Presents one notification rule as a node in the configuration editor, offering a dashboard, JSON
 * editing and a delete command. The node holds the vault rule and an editable
 * NotificationRuleConf. GetConfiguration serializes the conf, and SaveConfiguration deserializes
 * the edited JSON, initializes it against the vault, and writes any change either as a new rule
 * object or through a check-out, save and check-in of the existing one. After writing, UpdateMe
 * reloads the rule. A node built with a null rule stands for an unsaved new rule. IsDeleted, set
 * by the delete command or by UpdateMe, drives the status, the dashboard warnings, validation and
 * the command list.
 */
using CyviRel.VAF;
using System.Collections.Generic;
using CyviRel.VAF.Configuration.AdminConfigurations;

using CyviRel.VAF.Configuration.JsonEditor;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.Domain.Dashboards;
using Newtonsoft.Json;
using CyviRel.VAF.Configuration;
using System.Linq;
using CyviRelAPI;
using CyviRel.VAF.Common;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
	public class RuleConfigurationNode : ConfigurationDomainNode
	{

		#region Fields




		/// <summary>
		/// This is the editable form of the rule, and it is rebuilt from the rule whenever UpdateMe
		/// loads a new version.
		/// </summary>
		private NotificationRuleConf ruleConf;
		/// <summary>
		/// Null for a new-rule node until its first save creates the vault object.
		/// </summary>
		private NotificationRule rule;


		private string uniqueId;
		private CustomDomainCommand deleteRuleCmd;



		#endregion Fields

		#region properties
		/// <summary>
		/// Returns -1 while the node has no rule, as do Version and, in its own way, IsEnabled,
		/// which returns false.
		/// </summary>
		public int ObjectId
		{ 
			get
			{
				return rule?.Id ?? -1;
			}
		}
		public int Version
		{
			get
			{
				return rule?.Version ?? -1;
			}
		}
		public bool IsEnabled
		{
			get
			{
				return rule?.IsEnabled() ?? false;
			}
		}
		#endregion
		public RuleConfigurationNode(NotificationRule rule)
		{
			
			//If the rule parameter is null, this is node for a new rule.
			this.rule = rule;

			if (rule == null)
			{
				this.ruleConf = new NotificationRuleConf();
				// The ID uses the tick count modulo 100000, so ticks ending in 12345 give
				// "New12345". The ID is not changed after saving, so the node keeps this ID for
				// its lifetime.
				this.uniqueId = $"New{(System.DateTime.Now.Ticks % 100000)}";
			}
			else
			{
				this.ruleConf = this.rule.AsRuleConf();
				this.uniqueId = "Rule" + this.rule.Id;
			}


			// The delete command appears in the button bar and runs DeleteRuleCmd. GetCommands
			// hides it again once the node is deleted.
			this.deleteRuleCmd = new CustomDomainCommand()
			{
				ID = "__DeleteRule",

				ConfirmMessage = CyviRel.ComplianceKit.Resources.TextResources.AdvancedNotifications_RuleEditor_DeleteConfirm,
				DisplayName = Resources.TextResources.AdvancedNotifications_RuleEditor_DeleteCmd,
		
				Execute = this.DeleteRuleCmd,

				Locations = new List<CyviRel.VAF.Configuration.Interfaces.Domain.ICommandLocation>
				{
					new CyviRel.VAF.Configuration.Domain.ButtonBarCommandLocation(0, CyviRel.VAF.Configuration.Domain.CommandButtonStyle.Default)
				}
			};
		}

		public override ConfigurationDomain.Capabilities GetCapabilities()
		{
			return ConfigurationDomain.Capabilities.Dashboard
				| ConfigurationDomain.Capabilities.JsonEditing
				| ConfigurationDomain.Capabilities.Commands;
		}
		
		//includes identifying the type of node.
		public override string GetID()
		{
			return uniqueId;
		}
		public override string GetName(IConfigurationRequestContext context)
		{
			// A new-rule node shows the resource name prefixed with a space, while an existing
			// rule shows the name from ruleConf, which UpdateMe keeps current.
			if (this.rule == null)
			{
				return " " + Resources.TextResources.AdvancedNotifications_RuleEditor_NewRuleName;
			}
			else
			{
				return ruleConf.Name;
			}
		}
		public override CyviRel.VAF.Configuration.Domain.DomainStatusSummary GetStatusSummary(IConfigurationRequestContext context)
		{
			CyviRel.VAF.Configuration.Domain.DomainStatus status;

			// New unsaved nodes and deleted ones both report Error.
			if (this.rule == null || IsDeleted)
				status = CyviRel.VAF.Configuration.Domain.DomainStatus.Error;
			else if (rule.IsEnabled())
				status = CyviRel.VAF.Configuration.Domain.DomainStatus.Enabled;
			else
				status = CyviRel.VAF.Configuration.Domain.DomainStatus.Disabled;

			return new CyviRel.VAF.Configuration.Domain.DomainStatusSummary()
			{
				Status = status
			};
		}

		public override string GetDescription(IConfigurationRequestContext context)
		{
			return Resources.TextResources.AdvancedNotifications_RuleEditor_Description;
		}

		// Required override
		public override string GetDashboardContent(IConfigurationRequestContext context)
		{
			// The node refreshes from the vault before drawing, so the deleted and checked-out
			// warnings reflect the current object state.
			this.UpdateMe(context.Vault, null);

			var dashboard = new StatusDashboard();

			// We'll use some simple text-based content in the dashboard.
			var dashPanel = new DashboardPanel();
			dashboard.AddContent(dashPanel);
			dashPanel.Title = string.Format(CyviRel.ComplianceKit.Resources.TextResources.AdvancedNotifications_RuleEdit_DashTitleName,this.GetName(context));
			var dash_string = string.Format(CyviRel.ComplianceKit.Resources.TextResources.AdvancedNotifications_RuleEdit_DashObject, rule?.ObjVerString());
			dashPanel.InnerContent = new DashboardText(dash_string);

			// A warning panel is shown when the rule is deleted or checked out, and the deleted
			// message takes precedence when both are true.
			if(IsDeleted || (rule?.IsCheckedOut() ?? false))
			{
				var warning = new DashboardPanel() { Title = CyviRel.ComplianceKit.Resources.TextResources.AdvancedNotifications_RuleEdit_DashTitleWarn };
				dashboard.AddContent(warning);

				if(IsDeleted)
				{
					warning.InnerContent = new DashboardText(CyviRel.ComplianceKit.Resources.TextResources.AdvancedNotifications_Validation_DeletedNoEdit);
				}
				else
				{
					warning.InnerContent = new DashboardText(CyviRel.ComplianceKit.Resources.TextResources.AdvancedNotifications_Validation_CheckedOutNoEdit);
				}
			}

			return dashboard.ToString();
		}

		public bool IsDeleted { get; private set; }
		public override IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context)
		{
			// The command is offered only to a real user account, which matches the CurrentUserID
			// checks in SaveConfiguration and DeleteRuleCmd.
			if(!IsDeleted && context.CurrentUserID  != 0 )
				yield return deleteRuleCmd;
		}

		public override Schema GetConfigurationSchema(IConfigurationRequestContext context)
		{
			return (new SchemaGenerator() { ConfigurationRequestContext = context, ResourceManager = CyviRel.ComplianceKit.Resources.TextResources.ResourceManager })
				.GenerateSchema(typeof(CyviRel.ComplianceKit.AdvancedNotifications.NotificationRuleConf));
		}

		public override IEnumerable<ValidationFinding> Validate(IConfigurationRequestContext context, string configuration = null)
		{
			// New-rule nodes return no findings here.
			if(this.rule == null)//i.e at rule creation then base methods andles validation
				return Enumerable.Empty<ValidationFinding>();

			var result = new ValidationResultForValidation();
			if (configuration == null)
				configuration = GetConfiguration(context);


			// This local ruleConf shadows the field. The checked-out test uses the edited conf's
			// ObjectId, while the findings are reported against the field.
			var ruleConf = JsonConvert.DeserializeObject<NotificationRuleConf>(configuration);

			//we need to run initiallization
			ruleConf.Initialize(context.Vault);


			var objID = new ObjIDClass()
			{
				Type = AdvancedNotificationsStructure.Objects.NotificationRule.ID,
				ID = ruleConf.ObjectId
			};

			if (this.IsDeleted)
			{
				result.ReportCustomFailure(
					this.ruleConf,
					CyviRel.ComplianceKit.Resources.TextResources.AdvancedNotifications_ValidationObjectCat,
					new CyviRel.VAF.Configuration.MFIdentifier(ruleConf.ObjIdStr + " " + ruleConf.Name),
					CyviRel.ComplianceKit.Resources.TextResources.AdvancedNotifications_Validation_DeletedNoEdit,
					true);


			}
			// A checked-out rule is reported with false and a deleted one with true as the last
			// argument, so the two cases are reported differently.
			if (context.Vault.ObjectOperations.IsObjectCheckedOut(objID, false))
			{
				result.ReportCustomFailure(
					this.ruleConf,
					CyviRel.ComplianceKit.Resources.TextResources.AdvancedNotifications_ValidationObjectCat,
					new CyviRel.VAF.Configuration.MFIdentifier(ruleConf.ObjIdStr + " " + ruleConf.Name),
					CyviRel.ComplianceKit.Resources.TextResources.AdvancedNotifications_Validation_CheckedOutNoEdit,
					false);
			}


			return result.GetAsValidationFindings(true);
		}
		public override string GetConfiguration(IConfigurationRequestContext context)
		{
			return JsonConvert.SerializeObject(this.ruleConf);
		}

		/// <summary>
		/// Saving needs a real user account. Nothing is written when the initialized conf equals
		/// the current one, and a checked-out rule makes the save throw before any change.
		/// </summary>
		public override void SaveConfiguration(IConfigurationRequestContext context, string configuration, ClientOperations clientOps)
		{
			if(context.CurrentUserID == 0)
			{
				throw new System.Exception(Resources.TextResources.AdvancedNotifications_RuleEditor_NoUserAccount);
			}
			// Initialize runs before Equals, so named properties become IDs and the comparison
			// with ruleConf, which is built from the vault, does not fail on naming alone.
			var conf = JsonConvert.DeserializeObject<NotificationRuleConf>(configuration);

			//we need to run initiallization -so that object named properties get converted to ids
			conf.Initialize(context.Vault);


			if (!conf.Equals(this.ruleConf))
			{
				if (this.rule?.IsCheckedOut() ?? false)
				{
					throw new System.Exception(string.Format(CyviRel.ComplianceKit.Resources.TextResources.AdvancedNotifications_RuleEdit_CantModify, conf.ObjIdStr , rule.Title));
				}

				CyviRel.VAF.Common.ObjVerEx newobjverex = null;
				if (this.rule == null)
				{
					newobjverex = CreateNewRuleObjectFromRuleConf(context.Vault, conf, context.CurrentUserID);

				}
				else
				{
					// An existing rule is updated by checking out its stored version, replacing
					// its properties, recording the current user as modifier and checking it in.
					newobjverex = new CyviRel.VAF.Common.ObjVerEx(context.Vault, this.rule.ObjVer);
					newobjverex.CheckOut();
					newobjverex.SaveProperties(conf.AsNewPropertyValues());
					newobjverex.SetModifiedBy(context.CurrentUserID);
					newobjverex.CheckIn();

				}
				// Refreshing from the returned version loads the saved rule and conf, since that
				// version differs from the stored one, or there was no stored rule.
				this.UpdateMe(context.Vault, newobjverex);

				clientOps.UpdateDomain(null);
			}
		}
		/// <summary>
		/// The vault object is deleted only for an existing rule and a real user, but the node is
		/// marked deleted and removed from the GUI in every case.
		/// </summary>
		private void DeleteRuleCmd(IConfigurationRequestContext context, ClientOperations clientOps)
		{


			if (this.rule != null)
			{
				if (context.CurrentUserID != 0 ) 
					context.Vault.ObjectOperations.DeleteObject(rule.ObjId);
			}

			this.IsDeleted = true;
			clientOps.RemoveNode(null); // This causes the subnode to be removed from the GUI without having to call clientOps.UpdateConfiguration().

		}

		/// <summary>
		/// refreshes the local IsDeleted and rule (and matching ruleConf) data values from vault by getting 
		/// </summary>
		/// <param name="vault"></param>
		/// <param name="newobjverex"></param>
		private void UpdateMe(CyviRelAPI.Vault vault, CyviRel.VAF.Common.ObjVerEx newobjverex)
		{
			// With no new version and no rule, the node is an unsaved new rule and there is
			// nothing to read.
			if(newobjverex == null && rule == null)
			{
				return;// skip checks and just interpret null as "deleted ..or new
			}
			if (newobjverex == null && this.rule != null)
			{
				// Without a new version, the rule object is read again by its type and ID, so any
				// vault-side deletion or edit is picked up.
				newobjverex = new CyviRel.VAF.Common.ObjVerEx(vault,
					  this.rule.ObjVer.Type,
					this.rule.ObjVer.ID,
					-1);
			}

			// A destroyed object only sets IsDeleted and keeps the old rule and conf, so the name
			// and dashboard text still have data to show.
			if (newobjverex.IsDestroyed)
			{
				this.IsDeleted = true;
				return;
			}
			this.IsDeleted = newobjverex.IsDeleted;

			// When the version is unchanged, the current rule and conf are kept and nothing is
			// reloaded.
			if (newobjverex.Version == rule?.Version)
				return;

			this.rule = new NotificationRule(newobjverex);
			this.rule.EnsureLoaded();
			this.ruleConf = this.rule.AsRuleConf();
		}
		/// <summary>
		/// The class property is set to the notification rule class before the object is created.
		/// The creator and modifier are then set to the given user, and the object is checked in
		/// before being returned for UpdateMe to load.
		/// </summary>
		public static CyviRel.VAF.Common.ObjVerEx CreateNewRuleObjectFromRuleConf(Vault vault, NotificationRuleConf conf, int currentUserId)
		{


			var values = conf.AsNewPropertyValues();
			values.SetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass,
				MFDataType.MFDatatypeLookup,
				AdvancedNotificationsStructure.Classes.NotificationRule.ID);

			var createdNotification = new CyviRel.VAF.Common.ObjVerEx(vault,
				vault.ObjectOperations.CreateNewObjectEx(
					AdvancedNotificationsStructure.Objects.NotificationRule.ID,
					values,
					null,
					false,
					false,
					null));

			createdNotification.SetCreatedBy(currentUserId);
			createdNotification.SetModifiedBy(currentUserId);
			createdNotification.CheckIn();

			return createdNotification;

		}
	}
	
}
