/*
 * Adds ActiveSynchronization set to true when synchronization is enabled but that setting is
 * absent. IsUpgradeRequired and Upgrade both parse the JSON, strip nulls and run the same check,
 * so they reach the same decision.
 */
using CyviRel.ComplianceKit.QMS_Core.ConfigurationUpgrader;
using CyviRel.VAF.Common;
using CyviRelAPI;
using Newtonsoft.Json.Linq;

namespace CyviRel.ComplianceKit.UserSynchronization.UpgradeActions
{
	class EnsureActiveSynchronizationIsNotChanged : ConfigurationUpgradeAction
	{
		public override string ActionSummary { get; set; }
		public const string ACTION_KEY = "MSM_EnsureActiveSynchronizationIsNotChanged";

		public EnsureActiveSynchronizationIsNotChanged(string sourceKey) : base(sourceKey, ACTION_KEY)
		{
			ActionSummary = Resources.TextResources.UserSynchronization_cEnsureActiveSynchronizationIsNotChanged_ActionSummary;
		}

		public override bool IsUpgradeRequired(Vault vault, string configJson)
		{
			if (string.IsNullOrWhiteSpace(configJson))
				return false;

			var conf = JObject.Parse(configJson);
			conf.RemoveNulls();

			return IsUpgradeRequiredImpl(conf);
		}

		/// <summary>
		/// The upgrade is required only when Enabled is present and reads true and
		/// ActiveSynchronization is missing. For example, {"Enabled":true} needs it, while
		/// {"Enabled":false}, or a config that already has ActiveSynchronization, does not.
		/// </summary>
		private bool IsUpgradeRequiredImpl(JObject conf)
		{
			JToken enabled = false;

			if (!conf.TryGetValue("Enabled", out enabled) || !enabled.Value<bool>())
			{
				return false;
			}

			JToken syncInDB;
			if (!conf.TryGetValue("ActiveSynchronization", out syncInDB))
			{
				return true;
			}

			return false;
		}

		public override ConfigurationUpgradeActionResult Upgrade(Vault vault, string configJson, ConfigurationUpgradeActionResult actionResult)
		{
			var conf = JObject.Parse(configJson);
			conf.RemoveNulls();

			if (IsUpgradeRequiredImpl(conf))
			{
				conf.Add("ActiveSynchronization", true);
				actionResult.State = VAF.Module.ConfigurationUpgrader.UpgradeState.ConfigurationChanged;
				actionResult.UpgradedJson = conf.RemoveNulls().ToString(Newtonsoft.Json.Formatting.Indented);
			}
			else
			{
				// When no upgrade is needed, the original text is returned as it came in instead
				// of the reformatted JSON.
				actionResult.UpgradedJson = configJson;
				actionResult.State = VAF.Module.ConfigurationUpgrader.UpgradeState.Unchanged;
			}

			return actionResult;
		}
	}
}
