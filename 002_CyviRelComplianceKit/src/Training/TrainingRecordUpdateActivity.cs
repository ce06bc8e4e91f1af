/*
 * Status snapshot of training record updates: pending directives, shifts in progress, past shifts,
 * the snapshot time in local time, and flags for enqueueing and tracing. All three lists start
 * empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace CyviRel.ComplianceKit.Training
{
    public class TrainingRecordUpdateActivity
    {
        public DateTime StatusTime { get; set; } = DateTime.Now;
        public List<ProcessTrainingItemTaskDirective> Pending { get; set; } = new List<ProcessTrainingItemTaskDirective>();
        public List<TrainingWorkShiftDetails> Processing { get; set; } = new List<TrainingWorkShiftDetails>();
        public List<TrainingWorkShiftDetails> History { get; set; } = new List<TrainingWorkShiftDetails>();

        public bool CanEnqueueTrainingItemForUpdates { get; set; } = true;

        public int FlushInterval { get; set; }

        public bool TraceLogEnabled { get; set; }
    }
}
