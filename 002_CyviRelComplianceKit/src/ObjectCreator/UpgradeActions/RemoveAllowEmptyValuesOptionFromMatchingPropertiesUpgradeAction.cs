/*
 * Replaces each object-valued element under a create rule's Source.MultiSelectMatchingProperties
 * with the bare value of its Property member, dropping other members such as AllowEmptyValues.
 * IsUpgradeRequired first tries to deserialize the whole config as ObjectCreatorConfiguration and
 * reports no upgrade when that succeeds; only on failure does it look for object elements. Upgrade
 * does not repeat the deserialization test. It gathers every object element, rewrites each one
 * through UpgradeToken, and stores the indented JSON with a Success state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.ComplianceKit.QMS_Core.ConfigurationUpgrader;
using CyviRel.VAF.Common;
using CyviRel.VAF.Module.ConfigurationUpgrader;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JsonConvert = Newtonsoft.Json.JsonConvert;

namespace CyviRel.ComplianceKit.ObjectCreator.UpgradeActions
{
	public class RemoveAllowEmptyValuesOptionFromMatchingPropertiesUpgradeAction : ConfigurationUpgradeAction
	{
		/// <summary>
		/// Copy rules fall outside this query; only CreateRules entries are visited.
		/// </summary>
		private const string TokenQuery = "$.CreateRules[*].Source.MultiSelectMatchingProperties[*]";

		public sealed override string ActionSummary { get; set; }

		public RemoveAllowEmptyValuesOptionFromMatchingPropertiesUpgradeAction(string sourceKey)
			: base(sourceKey, "ObjectCreatorRemoveAllowEmptyValuesOptionFromMatchingProperties")
		{
			this.ActionSummary = "Converts \"MultiSelectMatchingProperties\" objects into simple property reference";
		}

		public override bool IsUpgradeRequired(Vault vault, string configJson)
		{
			if (!string.IsNullOrWhiteSpace(configJson))
			{
				try
				{
					// A config that the current model accepts counts as already upgraded; any
					// deserialization exception falls through to the token scan below.
					JsonConvert.DeserializeObject<ObjectCreatorConfiguration>(configJson);
					return false;
				}
				catch (Exception) { }

				// Only object elements need converting; plain values are already simple
				// references.
				var configAsJObject = JObject.Parse(configJson);
				var tokenList = configAsJObject.SelectTokens(TokenQuery);
				foreach (var token in tokenList)
				{
					if (token.Type == JTokenType.Object)
						return true;
				}
			}
			return false;
		}

		public override ConfigurationUpgradeActionResult Upgrade(Vault vault, string configJson, ConfigurationUpgradeActionResult actionResult)
		{
			// Details from earlier actions are copied, so this action appends to them rather than
			// replacing them.
			List<UpgradeDetail> details = new List<UpgradeDetail>(actionResult.Details);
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

			// Upgrade the configuration
			var tokensToUpgrade = new List<JObject>();
			var tokenList = configJObj.SelectTokens(TokenQuery);
			foreach (var token in tokenList)
			{
				if (token.Type == JTokenType.Object)
					tokensToUpgrade.Add(token as JObject);
			}

			// With no object elements, State and UpgradedJson are left as received.
			if (tokensToUpgrade.Count > 0)
			{
				actionResult.State = UpgradeState.UpgradeRequired;
				foreach (var token in tokensToUpgrade)
				{
					details.Add(UpgradeToken(token));
				}
				actionResult.State = UpgradeState.Success;
				actionResult.UpgradedJson = configJObj.ToString(Formatting.Indented);
			}

			return actionResult;
		}

		public UpgradeDetail UpgradeToken(JObject jObj)
		{
			/*
			 From this:
			 {
				"Source": {
					"MultiSelectMatchingProperties": {
						"Property": 0,
						"AllowEmptyValues": false
					}
				},
			}

			to this:
			 {
				"Source": {
					"MultiSelectMatchingProperties": 0,
				},
			}
			 */
			// Store path of the json
			var tokenPath = jObj.Path;
			var propertyToken = jObj["Property"];
			var parentArray = jObj.Parent as JArray;
			// The object is located by its index in the parent array and that slot is overwritten
			// with the Property value alone. For example, {"Property": 1021, "AllowEmptyValues":
			// true} becomes 1021.
			var tokenIndex = parentArray.IndexOf(jObj);
			parentArray[tokenIndex] = propertyToken;
			return new UpgradeDetail(tokenPath, this.SourceKey, this.ActionKey, "Converted \"MultiSelectMatchingProperties\" object to simple property reference.", UpgradeState.Success);
		}
	}
}
