/*
 * Plain record of one synchronization run's progress. Its nullable timestamps stay null until the
 * matching event happens, and a termination carries a task processing result as its reason.
 */
using System;
using CyviRel.VAF.AppTasks;

namespace CyviRel.ComplianceKit.UserSynchronization
{
    public class SynchronizationStatus
    {
        /// <summary>
        /// ExceptionMessage starts as an empty string rather than null, while TaskID is left null.
        /// </summary>
        public SynchronizationStatus()
        {
            StartedTimestamp = null;
            EndedSuccessfullyTimestamp = null;
            TerminatedTimestamp = null;
            ExceptionMessage = "";
        }

        public DateTime? StartedTimestamp { get; set; }
        public DateTime? EndedSuccessfullyTimestamp { get; set; }
        public DateTime? TerminatedTimestamp { get; set; }
        public string ExceptionMessage { get; set; }
        public string TaskID { get; set; }

        public bool UserTriggered { get; set; }
        public DateTime? UserTriggeredSyncScheduled { get; set; }

	    public TaskProcessingJobResult? TerminationReason { get; set; }
    }
}
