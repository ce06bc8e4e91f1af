/*
 * Work shift states; Undefined is 0, the default for an unset field.
 */
namespace CyviRel.ComplianceKit.Training
{
    public enum TrainingWorkShiftStatus
    {
        Undefined,
        InProgress,
        TimedOut,
        Cancelled,
        Failed,
        Completed
    }
}
