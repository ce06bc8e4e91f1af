/*
 * Job that removes one event from Record, wrapping Event in a single-element array for
 * RemoveEvent.
 */
using CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.Training
{
    public class RemoveEventJob : AbstractTrainingRecordJob
    {
        public TrainingEvent Event { get; set; }

        public override TrainingRecord Execute(TrainingWorkShift shift)
        {
            return Record.RemoveEvent(shift, new TrainingEvent[] { Event });
        }
    }

}
