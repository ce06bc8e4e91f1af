/*
 * Job that marks Record as not required within the shift and returns what SetNotRequired produces.
 */
using CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.Training
{
    public class SetRecordNotRequiredJob : AbstractTrainingRecordJob
    {
        public override TrainingRecord Execute(TrainingWorkShift shift)
        {
            return Record.SetNotRequired(shift);
        }
    }

}
