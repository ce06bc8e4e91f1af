/*
 * Base for jobs that apply one change to Record within a work shift and return the resulting
 * record.
 */
using CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.Training
{
    public abstract class AbstractTrainingRecordJob
    {
        public TrainingRecord Record { get; set; }
        public ITrainingObject Requeue { get; set; }
        public abstract TrainingRecord Execute(TrainingWorkShift shift);
    }
}
