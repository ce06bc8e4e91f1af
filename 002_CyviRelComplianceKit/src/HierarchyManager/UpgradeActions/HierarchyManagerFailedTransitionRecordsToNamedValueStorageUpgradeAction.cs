/*
 * Runs once as a configuration upgrade step. It moves stored hierarchy-rule failure records from a
 * single JSON list into one named value per record, then marks the configuration so the step is
 * not run again. IsUpgradeRequired decides from the configuration JSON. Upgrade parses the JSON,
 * calls IsUpgradeRequired, and when needed moves the data in named value storage before writing
 * the marker flag into the returned JSON. A parse failure is returned as a Failed result instead
 * of being thrown.
 */
using CyviRel.ComplianceKit.QMS_Core.ConfigurationUpgrader;
using CyviRel.VAF.Common;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace CyviRel.ComplianceKit.HierarchyManager.UpgradeActions
{
    public class HierarchyManagerFailedTransitionRecordsToNamedValueStorageUpgradeAction : ConfigurationUpgradeAction
    {
        public HierarchyManagerFailedTransitionRecordsToNamedValueStorageUpgradeAction(string sourceKey) : base(sourceKey, ACTION_KEY)
        {
            ActionSummary = Resources.TextResources.HierarchyManager_cHierarchyManagerFailedTransitionRecordsToNamedValueStorage_UpgradeActionSummary;
        }

        public override string ActionSummary { get; set; }

        public const string ACTION_KEY = "MSM_HierarchyManagerFailedTransitionRecordsToNamedValueStorage";

        /// <summary>
        /// The marker property written into the configuration after a move; once it is true,
        /// IsUpgradeRequired reports no work.
        /// </summary>
        private string PostUpgradeKey => "IsMsmCompatible";

        public override bool IsUpgradeRequired(Vault vault, string configJson)
        {
            // An empty configuration counts as needing the upgrade here, but Upgrade changes it to
            // "{}" before asking, and that has no Enabled property, so it ends as NotNeeded.
            if (string.IsNullOrWhiteSpace(configJson))
                return true;
          
            JObject rootObject = JObject.Parse(configJson);
            rootObject.RemoveNulls();
           
            // A configuration that is disabled, or has no Enabled property, is never upgraded.
            if (!rootObject.TryGetValue("Enabled", out JToken enabled) || !enabled.Value<bool>())
                return false;
            
            if (rootObject.TryGetValue(PostUpgradeKey, out JToken postUpgrade) && postUpgrade.Value<bool>())
                return false;

            return true;
        }

        public override ConfigurationUpgradeActionResult Upgrade(Vault vault, string configJson, ConfigurationUpgradeActionResult actionResult)
        {
            // Copies the incoming details into a new list and attaches it, so details added below
            // are kept without changing the caller's original collection.
            List<VAF.Module.ConfigurationUpgrader.UpgradeDetail> details = new List<VAF.Module.ConfigurationUpgrader.UpgradeDetail>(actionResult.Details);
            actionResult.Details = details;

            if (string.IsNullOrWhiteSpace(configJson))
                configJson = "{}";

            JObject rootJObject;

            try
            {
                rootJObject = JObject.Parse(configJson);
                rootJObject.RemoveNulls();
            }
            catch (Exception ex)
            {
                // The parse error goes to the event log and into the result detail, and nothing in
                // storage is changed.
                SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);

                actionResult.State = VAF.Module.ConfigurationUpgrader.UpgradeState.Failed;
                actionResult.FailureReason = "Failed to parse configuration.";
                details.Add(new VAF.Module.ConfigurationUpgrader.UpgradeDetail("", SourceKey, ActionKey, string.Join("\n", QMS_Core.ConfigurationUpgrader.ConfigurationUpgrader.ExceptionForDisplay(ex)), VAF.Module.ConfigurationUpgrader.UpgradeState.Failed));

                return actionResult;
            }

            if (IsUpgradeRequired(vault, configJson))
            {
                NamedValues failedTransitions = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFSystemAdminConfiguration, "M-Files.ComplianceKit.HierarchyManager");

                if (failedTransitions.Contains(@"HierarchyRuleErrors") && failedTransitions["HierarchyRuleErrors"] != null)
                {
                    // Each record gets its own key built from the triggering object and the
                    // hierarchy rule name; two records with the same pair leave only the later
                    // one.
                    List<HierarchyRuleErrorInfo> hierarchyRuleErrors = JsonConvert.DeserializeObject<List<HierarchyRuleErrorInfo>>(failedTransitions["HierarchyRuleErrors"].ToString());
                    NamedValues namedValues = new NamedValues();

                    foreach (var hierarchyRuleError in hierarchyRuleErrors)
                    {
                        string key = $"{hierarchyRuleError.TriggeringObject}_{hierarchyRuleError.HierarchyRuleName}";
                        namedValues[key] = JsonConvert.SerializeObject(hierarchyRuleError, Formatting.Indented);
                    }

                    // The new records are written under a separate namespace before the old list
                    // is removed. A failure between the two calls leaves the old list in place and
                    // the flag unset.
                    vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFSystemAdminConfiguration, "M-Files.ComplianceKit.HierarchyManager.FailedTransitions", namedValues);

                    Strings destroyedKeys = new Strings();
                    // The old list's key is the only entry in the set of keys removed from the
                    // original namespace.
                    destroyedKeys.Add(-1, @"HierarchyRuleErrors");

                    vault.NamedValueStorageOperations.RemoveNamedValues(MFNamedValueType.MFSystemAdminConfiguration, "M-Files.ComplianceKit.HierarchyManager", destroyedKeys);
                }

                // JObject.Add fails on a name that already exists, so any earlier marker is
                // removed first and the flag always ends as true.
                if (rootJObject.TryGetValue(PostUpgradeKey, out JToken postUpgrade))
                    rootJObject.Remove(PostUpgradeKey);

                rootJObject.Add(PostUpgradeKey, new JValue(true));

                actionResult.UpgradedJson = rootJObject.ToString(Formatting.Indented);
                actionResult.State = VAF.Module.ConfigurationUpgrader.UpgradeState.Success;
            }
            else
            {
                actionResult.UpgradedJson = configJson;
                actionResult.State = VAF.Module.ConfigurationUpgrader.UpgradeState.NotNeeded;
            }
            return actionResult;
        }
    }
}
