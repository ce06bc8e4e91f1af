using CyviRel.ComplianceKit.QMS_Core;
using CyviRel.ComplianceKit.QMS_Core.ConfigurationUpgrader;
using CyviRel.VAF.Module.ConfigurationUpgrader;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.VAF.Common;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.ManagedProperties
{
	/// <summary>
	/// This action swaps out the TemplateString property with the TypedValueSetter property in CalculationRules
	/// in any auto-calculated property. The TemplateString property is deprecated, and it's often more flexible
	/// to use the TypedValueSetter property instead.
	/// </summary>
	public class ManagedPropertyUpgradeToTypedValueSetterUpgradeAction : ConfigurationUpgradeAction
	{
		/// <summary>
		/// Key identifying this upgrade action
		/// </summary>
		public const string ACTION_KEY = "ManagedPropertiesUpgradeToTypedValueSetter";

		/// <summary>
		/// Set once in the constructor from localized resources.
		/// </summary>
		public sealed override string ActionSummary { get; set; }

		/// <summary>
		/// Explicit construction requires that we specify the source module's information. 
		/// </summary>
		public ManagedPropertyUpgradeToTypedValueSetterUpgradeAction(string sourceKey) : base(sourceKey, ACTION_KEY)
		{
			this.ActionSummary = Resources.TextResources.ManagedPropertyUpgradeToTypedValueSetterUpgradeActionSummary;
		}

		/// <summary>
		/// Identify whether any auto-calculated property in the configuration still has rules using a template string.
		/// </summary>
		public override bool IsUpgradeRequired(Vault vault, string configJson)
		{
			// IsUpgradeRequired runs the conversion on its own freshly parsed copy, so the passed
			// text stays unchanged; an empty configuration never needs an upgrade.
			if (!String.IsNullOrWhiteSpace(configJson))
			{
				var root = JObject.Parse(configJson);
				var acps = root.SelectTokens("$.AutoCalculatedProperties[*]");

				foreach (var acp in acps)
				{
					// Array entries that are not objects are skipped rather than treated as
					// errors.
					if (acp.Type == JTokenType.Object)
					{
						if(AutoCalculatedProperty.UpgradeTemplateStringToTypedValueSetter(acp))
							return true;
					}
				}
			}
			return false;
		}

		public override ConfigurationUpgradeActionResult Upgrade(Vault vault, string configJson, ConfigurationUpgradeActionResult actionResult)
		{
			// Details are copied into a new list so the earlier entries are kept and this action's
			// entries are appended after them.
			var actionDetails = new List<UpgradeDetail>(actionResult.Details);

			actionResult.Details = actionDetails;

			// Whitespace-only configuration is passed through unchanged.
			if (String.IsNullOrWhiteSpace(configJson))
			{
				actionResult.UpgradedJson = configJson;
				actionResult.State = UpgradeState.Unchanged;
				return actionResult;
			}

			JObject configRoot;

			try
			{
				configRoot = JObject.Parse(configJson);
			}
			catch (Exception ex)
			{
				SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
				actionResult.State = UpgradeState.Failed;
				actionResult.FailureReason = "Failed to parse configuration.";
				actionDetails.Add(new UpgradeDetail("", this.SourceKey, this.ActionKey, String.Join("\n", QMS_Core.ConfigurationUpgrader.ConfigurationUpgrader.ExceptionForDisplay(ex)), UpgradeState.Failed));
				
				// The action returns a failure result which in turn causes the sequence to be aborted.
				return actionResult;
			}

			// The configuration is converted twice: once on a scratch copy to detect need, and
			// again on configRoot, which is what gets saved.
			if (this.IsUpgradeRequired(vault, configJson) && !String.IsNullOrWhiteSpace(configJson))
			{
				actionResult.State = UpgradeState.InProgress;
				
				var acps = configRoot.SelectTokens("$.AutoCalculatedProperties[*]");

				foreach (var acp in acps)
				{
					if (acp.Type == JTokenType.Object)
					{
						if (AutoCalculatedProperty.UpgradeTemplateStringToTypedValueSetter(acp))
						{
							actionDetails.Add(new UpgradeDetail(acp.Path, this.SourceKey, this.ActionKey, String.Format(
								Resources.TextResources.ManagedPropertyUpgradeTemplateStringToTypedValueSetter,
								acp["Property"]
									), UpgradeState.Success));
						}
					}
				}

				// UpgradedJson is set only when an upgrade happened; otherwise the result keeps
				// whatever value it came in with.
				actionResult.State = UpgradeState.Success;
				actionResult.UpgradedJson = configRoot.ToString(Newtonsoft.Json.Formatting.Indented);
			}
			return actionResult;
		}

	}
}
