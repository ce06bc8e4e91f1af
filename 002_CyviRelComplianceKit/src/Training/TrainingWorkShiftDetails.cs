/*
 * Serializable summary of one work shift: the task and directive it served, its timing and status,
 * counts of learners, items, rules and records handled, its error count, and whether a trace log
 * exists. The history helper reads stored shift JSON back as this type to get each shift's Id and
 * HasTraceLog during cleanup.
 */
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.Training
{
    [DataContract]
    public class TrainingWorkShiftDetails
    {
        /// <summary>
        /// Serialized under the name TaskID, although the property is TaskId.
        /// </summary>
        [DataMember(Name = "TaskID")]
        public string TaskId { get; set; }
        [DataMember]
        public ProcessTrainingItemTaskDirective Directive { get; set; }
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public int MaxDuration { get; set; }
        [DataMember]
        public DateTime Started { get; set; }
        [DataMember]
        public DateTime? Ends { get; set; }
        [DataMember]
        [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
        public TrainingWorkShiftStatus Status { get; set; }
        [DataMember]
        public Exception Exception { get; set; }
        [DataMember]
        public bool Over { get; set; }
        [DataMember]
        public DateTime? Ended { get; set; }
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public string ObjVer { get; set; }
        [DataMember]
        public int Learners { get; set; }
        [DataMember]
        public int Items { get; set; }
        [DataMember]
        public int Rules { get; set; }
        [DataMember]
        public int ExistingRecords { get; set; }
        [DataMember]
        public int UpdatedRecords { get; set; }
        [DataMember]
        public int CreatedRecords { get; set; }
        [DataMember]
        public int SkippedRecords { get; set; }
        [DataMember]
        public int CleanedRecords { get; set; }
        [DataMember]
        public int Errors { get; set; }
        [DataMember]
        public int RulesProcessed { get; set; }
        /// <summary>
        /// When true, CleanHistory also removes the trace namespace built from Id.
        /// </summary>
        [DataMember]
        public bool HasTraceLog { get; set; }
        [DataMember]
        public List<string> RedundantTasks { get; set; }

        [DataMember]
        public DateTime StatusTime { get; set; }
    }
}
