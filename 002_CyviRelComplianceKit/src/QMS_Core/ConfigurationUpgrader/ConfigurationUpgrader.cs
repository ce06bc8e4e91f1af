using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.VAF.Module.ConfigurationUpgrader;
using CyviRelAPI;
using Newtonsoft.Json;

namespace CyviRel.ComplianceKit.QMS_Core.ConfigurationUpgrader
{
	/// <summary>
	/// Implementations of Configuration Upgrader
	/// </summary>
	public class ConfigurationUpgrader : IConfigurationUpgrader
	{
		/// <summary>
		/// List of individual upgrade actions
		/// </summary>
		private List<IConfigurationUpgradeAction> UpgradeActions { get; set; }

		/// <summary>
		/// Unique identifier for this upgrader
		/// </summary>
		public string Key { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="moduleConfigKey">Unique Identifier for the Configuration being upgraded</param>
		public ConfigurationUpgrader(string moduleConfigKey)
		{
			this.Key = moduleConfigKey;
			this.UpgradeActions = new List<IConfigurationUpgradeAction>();
		}

		/// <summary>
		/// Retrieve the list of registered upgrade actions
		/// </summary>
		public IConfigurationUpgradeAction[] GetUpgradeActions()
		{
			return this.UpgradeActions.ToArray();
		}

		/// <summary>
		/// Register an upgrade action with this upgrade
		/// </summary>
		/// <param name="action"></param>
		public void RegisterAction(IConfigurationUpgradeAction action)
		{
			this.UpgradeActions.Add(action);
		}

		public void RegisterActions(IEnumerable<IConfigurationUpgradeAction> actions)
		{
			this.UpgradeActions.AddRange(actions);
		}

		/// <summary>
		/// Run the upgrade actions.
		/// </summary>
		/// <param name="vault"></param>
		/// <param name="configJson"></param>
		/// <returns></returns>
		public IConfigurationUpgradeResults Upgrade(Vault vault, string configJson)
		{
			IConfigurationUpgradeResults overallResult = new ConfigurationUpgradeResults()
			{
				State = UpgradeState.Disabled,
				OriginalJson = configJson,
				UpgradedJson = configJson
			};

			List<IConfigurationUpgradeActionResult> actionResults = new List<IConfigurationUpgradeActionResult>();

			// Every registered action must derive from ConfigurationUpgradeAction, or this cast
			// throws before any later actions run.
			foreach (ConfigurationUpgradeAction upgradeAction in this.UpgradeActions.Cast<ConfigurationUpgradeAction>())
			{
				IConfigurationUpgradeActionResult actionResult;

				try
				{
					// Each action is given overallResult.UpgradedJson, so one action's output is
					// passed on to the next action.
					actionResult = upgradeAction.Upgrade(vault, overallResult.UpgradedJson);
					actionResults.Add(actionResult);
				}
				catch (Exception e)
				{
					// A thrown exception becomes a Failed result, which is added to
					// actionResults. It also sets the overall state, which then stops the loop.
					actionResult = new ConfigurationUpgradeActionResult()
					{
						FailureReason = e.Message,
						Action = upgradeAction,
						OriginalJson = overallResult.UpgradedJson,
						UpgradedJson = overallResult.UpgradedJson,
						State = UpgradeState.Failed,
						Details = new List<UpgradeDetail>()
						{
							new UpgradeDetail("", upgradeAction.SourceKey, upgradeAction.ActionKey, 
							 string.Join("\n", ExceptionForDisplay(e) ), UpgradeState.Failed)
						}
					};
					actionResults.Add(actionResult);
				}

				//update the overall state
				if (actionResult.State > overallResult.State)
				{
					overallResult.State = actionResult.State;
				}

				//update the upgraded json
				if (actionResult.State <= UpgradeState.Changes)
				{
					overallResult.UpgradedJson = actionResult.UpgradedJson;
				}

				//if the overall state indicates failure, stop.
				if (overallResult.State == UpgradeState.Failed)
				{
					break;
				}
			}

			overallResult.ActionResults = actionResults.ToArray();

			return overallResult;
		}

		internal static string[] ExceptionForDisplay(Exception ex)
		{
			List<string> output = new List<string>()
			{
				"Type: " + ex.GetType()?.ToString(),
				"Message: " + ex.Message,
				"Stack trace: " + ex.StackTrace
			};

			if (ex.InnerException != null)
			{
				// Inner exceptions are flattened recursively between markers, so each level of the
				// chain shows its type, message and stack.
				output.Add("############ BEGIN: Inner Exception ############");
				output.AddRange(ExceptionForDisplay(ex.InnerException));
				output.Add("############ END: Inner Exception ############");
			}

			return output.ToArray();
		}
	}
}
