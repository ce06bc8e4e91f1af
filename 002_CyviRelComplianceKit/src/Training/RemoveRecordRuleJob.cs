/*
 * Job that removes one rule from Record, wrapping Rule in a single-element array for RemoveRule.
 */
using CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.Training
{
    public class RemoveRecordRuleJob : AbstractTrainingRecordJob
    {
        public TrainingRule Rule { get; set; }

        public override TrainingRecord Execute(TrainingWorkShift shift)
        {
            return Record.RemoveRule(shift, new TrainingRule[] { Rule });
        }
    }
}
