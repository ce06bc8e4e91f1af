/*
 * Configuration upgrade step that runs the unique ID sequence named value key upgrade, handing
 * both the check and the work to UniqueIDSequence. Upgrade checks again whether the upgrade is
 * needed before running it. When nothing is needed, it returns the result with its state
 * untouched. Success and failure are both written to the event log. A failure also sets the
 * failure reason and adds a detail entry.
 */
using System.Collections.Generic;
using CyviRel.ComplianceKit.Resources;
using CyviRelAPI;
using CyviRel.VAF.Module.ConfigurationUpgrader;

namespace CyviRel.ComplianceKit.Utilities
{
    public class UniqueIdNamedValueStorageUpgradeAction : QMS_Core.ConfigurationUpgrader.ConfigurationUpgradeAction
    {
        public const string ACTION_KEY = "UtilitiesUniqueIdNamedValueStorageUpgrade";

        public UniqueIdNamedValueStorageUpgradeAction(string sourceKey)
            : base(sourceKey, ACTION_KEY)
        {
            this.ActionSummary = TextResources.Utilities_UniqueIdSequenceNamedValueStorageUpgradeActionSummary;
        }

        public override string ActionSummary { get; set; }

        public override bool IsUpgradeRequired(Vault vault, string configJson)
        {
            return UniqueIDSequence.IsSequenceNvsKeyUpgradeNeeded(vault);
        }

        public override QMS_Core.ConfigurationUpgrader.ConfigurationUpgradeActionResult Upgrade(
            Vault vault, string configJson, QMS_Core.ConfigurationUpgrader.ConfigurationUpgradeActionResult actionResult)
        {
            // Existing details are copied into a new list, and that list is stored back on the
            // result so the failure detail can be appended while earlier details are kept.
            List<UpgradeDetail> upgradeDetails = new List<UpgradeDetail>(actionResult.Details);
            actionResult.Details = upgradeDetails;

            // The check does not use configJson, so an empty string is passed.
            if (IsUpgradeRequired(vault, string.Empty))
            {
                bool upgraded = UniqueIDSequence.UpgradeSequenceNvsKeys(vault);
                if (upgraded)
                {
                    VAF.Common.SysUtils.ReportInfoToEventLog(QMSCore.EventSourceId, TextResources.Utilities_UniqueIdSequenceStorageUpgraded);
                    actionResult.State = UpgradeState.Success;
                }
                else
                {
                    actionResult.State = UpgradeState.Failed;
                    actionResult.FailureReason = "The unique ID sequence storage upgrade failed!";
                    upgradeDetails.Add(new UpgradeDetail(
                        string.Empty, SourceKey, ActionKey,
                        "The unique ID sequence storage upgrade failed!",
                        UpgradeState.Failed));
                    VAF.Common.SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, TextResources.Utilities_UniqueIdSequenceStorageUpgradeFailed);
                }
            }

            // The result object passed in is returned, now holding the new details list.
            return actionResult;
        }
    }
}
