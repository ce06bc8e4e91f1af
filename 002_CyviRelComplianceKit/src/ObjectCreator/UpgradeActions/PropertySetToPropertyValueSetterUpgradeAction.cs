/*
 * Converts legacy property-set entries in the Create section of create and copy rules into
 * PropertyValueSetter objects by editing the parsed JSON tree. IsUpgradeRequired walks every
 * element of CreateRules and CopyRules and inspects Create.SetProperties and
 * Create.PostSetProperties. The first entry that is not a JSON object, or that cannot be
 * deserialized as a PropertyValueSetter, means an upgrade is due. Upgrade repeats that check on
 * the raw string, then passes each object rule to
 * CreateObject.UpgradePropertySetToPropertyValueSetter, which edits the rule in place, and records
 * one detail for each rule it reports as changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.ComplianceKit.ObjectCreator.Model;
using CyviRel.ComplianceKit.QMS_Core.ConfigurationUpgrader;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Module.ConfigurationUpgrader;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JsonConvert = Newtonsoft.Json.JsonConvert;

namespace CyviRel.ComplianceKit.ObjectCreator.UpgradeActions
{
	public class PropertySetToPropertyValueSetterUpgradeAction : ConfigurationUpgradeAction
	{
		public const string ACTION_KEY = "ObjectCreator_PropertySetToPropertyValueSetter";

		public sealed override string ActionSummary { get; set; }

		public PropertySetToPropertyValueSetterUpgradeAction(string sourceKey)
			: base(sourceKey, ACTION_KEY)
		{
			this.ActionSummary = TextResources.ObjectCreator_PropertySetToPropertyValueSetter_ActionSummary;
		}

		public override bool IsUpgradeRequired(Vault vault, string configJson)
		{
			// Blank input needs nothing. Unlike in Upgrade, this parse is not guarded, so
			// malformed JSON raises from JObject.Parse instead of returning false.
			if (!string.IsNullOrWhiteSpace(configJson))
			{
				var configAsJObject = JObject.Parse(configJson);
				foreach (var ruleType in new[] { "CreateRules", "CopyRules" })
				{
					var tokenList = configAsJObject.SelectTokens($"$.{ruleType}[*]");
					foreach (var ruleToken in tokenList)
					{
						if (ruleToken.Type == JTokenType.Object)
						{
							foreach (var setterType in new[] { "SetProperties", "PostSetProperties" })
							{
								// A rule with no Create section contributes nothing, because both
								// setter lists live under it.
								var createToken = ruleToken.SelectToken($"$.Create");
								if (createToken != null)
								{
									foreach (var propertyValueSetterToken in createToken.SelectTokens($"$.{setterType}[*]"))
									{
										if (propertyValueSetterToken.Type != JTokenType.Object)
											return true;
										try
										{
											// This is a trial conversion: the result is discarded
											// and only a thrown exception matters, which marks the
											// entry as still in a legacy shape.
											propertyValueSetterToken.ToObject<PropertyValueSetter>();
										}
										catch (Exception)
										{
											return true;
										}
									}
								}
							}
						}
					}
				}
			}
			return false;
		}

		public override ConfigurationUpgradeActionResult Upgrade(Vault vault, string configJson, ConfigurationUpgradeActionResult actionResult)
		{
			// A fresh list replaces whatever details actionResult already carried, so earlier
			// entries are not passed on.
			List<UpgradeDetail> details = new List<UpgradeDetail>();
			actionResult.Details = details;

			if (string.IsNullOrWhiteSpace(configJson))
			{
				actionResult.UpgradedJson = configJson;
				actionResult.State = UpgradeState.UpgradeNotRequired;
				return actionResult;
			}

			// Parse the configuration
			JObject configJObj;
			try
			{
				// A parse failure becomes an Error result, with the exception text in a detail,
				// rather than escaping the method.
				configJObj = JObject.Parse(configJson);
			}
			catch (Exception ex)
			{
				SysUtils.ReportErrorToEventLog($"{QMSCore.EventSourceId}", ex);
				actionResult.State = UpgradeState.Error;
				actionResult.FailureReason = $"Failed to parse configuration.";
				details.Add(new UpgradeDetail("", this.SourceKey, this.ActionKey, String.Join("\n", QMS_Core.ConfigurationUpgrader.ConfigurationUpgrader.ExceptionForDisplay(ex)), UpgradeState.Error));
				return actionResult;
			}

			// Check if it needs upgrading
			if (this.IsUpgradeRequired(vault, configJson))
			{
				// If no rule reports a change, State stays UpgradeRequired and UpgradedJson is
				// left unset.
				actionResult.State = UpgradeState.UpgradeRequired;
				// Go through the PropertySets and convert them.
				foreach (var ruleType in new [] { "CreateRules", "CopyRules" })
				{
					var tokenList = configJObj.SelectTokens($"$.{ruleType}[*]");
					foreach (var ruleToken in tokenList)
					{
						if (ruleToken.Type == JTokenType.Object)
						{
							// The helper mutates ruleToken inside configJObj, so the final
							// ToString picks up its edits; its bool only says whether anything
							// changed.
							if (CreateObject.UpgradePropertySetToPropertyValueSetter(ruleToken, vault))
							{
								details.Add(new UpgradeDetail(ruleToken.Path, SourceKey, ActionKey, "Legacy PropertySet was converted to a PropertyValueSetter.", UpgradeState.Success));
							}
						}
					}
				}

				// Success and the rewritten JSON are produced only when at least one rule was
				// converted.
				if (details.Any())
				{
					actionResult.State = UpgradeState.Success;
					actionResult.UpgradedJson = configJObj.ToString(Formatting.Indented);
				}
			}
			return actionResult;
		}
	}
}
