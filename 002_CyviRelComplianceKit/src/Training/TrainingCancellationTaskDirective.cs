/*
 * Queue directive carrying an object ID string and a task ID for cancellation.
 */
using CyviRel.VAF.MultiserverMode;

namespace CyviRel.ComplianceKit.Training
{
    public class TrainingCancellationTaskDirective : TaskQueueDirective
    {
        public string ObjID { get; set; }

        public string TaskID { get; set; }
    }
}
