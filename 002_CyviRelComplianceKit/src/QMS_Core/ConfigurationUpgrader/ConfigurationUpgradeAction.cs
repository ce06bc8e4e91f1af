/*
 * Base for one configuration upgrade step. The public two-argument Upgrade builds a single result
 * holding the input JSON, then passes that same result and its current UpgradedJson to each
 * dependency in turn, and finally to the subclass's own Upgrade.
 */
using CyviRel.VAF.Module.ConfigurationUpgrader;
using CyviRelAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ComplianceKit.QMS_Core.ConfigurationUpgrader
{
	public abstract class ConfigurationUpgradeAction : IConfigurationUpgradeAction
	{
		/// <summary>
		/// Optional list of Configuration Upgrade Actions that need to be completed before this action
		/// </summary>
		public List<ConfigurationUpgradeAction> Dependencies { get; set; }

		public abstract string ActionSummary { get; set; }
		public abstract ConfigurationUpgradeActionResult Upgrade(Vault vault, string configJson, ConfigurationUpgradeActionResult actionResult);
		public abstract bool IsUpgradeRequired(Vault vault, string configJson);

		public string SourceKey { get; private set; }

		public string ActionKey { get; private set; }



		protected ConfigurationUpgradeAction(string sourceKey, string actionKey)
		{
			SourceKey = sourceKey;
			ActionKey = actionKey;
		}

		public IConfigurationUpgradeActionResult Upgrade(Vault vault, string configJson)
		{
			ConfigurationUpgradeActionResult result = new ConfigurationUpgradeActionResult()
			{
				State = UpgradeState.Disabled,
				OriginalJson = configJson,
				UpgradedJson = configJson,
				Action = this,
				Details = new List<UpgradeDetail>()
			};

			if (this.Dependencies != null && this.Dependencies.Any())
			{
				foreach (ConfigurationUpgradeAction dependency in this.Dependencies)
				{
					// This calls the dependency's abstract three-argument Upgrade, so that
					// dependency's own Dependencies are not run. Its return value is discarded, so
					// only what it writes into the shared result carries forward.
					dependency.Upgrade(vault, result.UpgradedJson, result);
				}
			}

			return this.Upgrade(vault, result.UpgradedJson, result);
		}

		public string GetActionSummary()
		{
			return this.ActionSummary;
		}
	}
}
