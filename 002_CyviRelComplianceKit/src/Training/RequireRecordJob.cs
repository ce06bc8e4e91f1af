/*
 * Job that asks TrainingRecord.RequireRecord for a record of Item for Learner under the given
 * rules and events, handing it the job's current Record as well.
 */
using System.Collections.Generic;

namespace CyviRel.ComplianceKit.Training
{
    public class RequireRecordJob : AbstractTrainingRecordJob
    {
        public TrainingItem Item { get; set; }

        public Learner Learner { get; set; }

        public IEnumerable<TrainingRule> Rules { get; set; }

        public IEnumerable<TrainingEvent> Events { get; set; }

        public override TrainingRecord Execute(TrainingWorkShift shift)
        {
            return TrainingRecord.RequireRecord(shift, Item, Learner, Rules, Events, this.Record);
        }
    }
}
