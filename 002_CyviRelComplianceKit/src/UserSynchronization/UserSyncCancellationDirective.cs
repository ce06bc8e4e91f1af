/*
 * Task queue directive that adds a ScheduleTask flag to the base directive's data.
 */
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.MultiserverMode;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace CyviRel.ComplianceKit.UserSynchronization
{
    public class UserSyncCancellationDirective : TaskQueueDirective
    {
        public bool ScheduleTask { get; set; }
    }
}
