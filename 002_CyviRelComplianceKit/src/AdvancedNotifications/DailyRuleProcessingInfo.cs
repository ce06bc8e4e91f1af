using CyviRel.ComplianceKit.AdvancedNotifications.Models;
using System;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
    /// <summary>
    /// Contains a summary of a daily notification during daily processing, included in the output supervision email.
    /// </summary>
    [DataContract]
    public class DailyRuleProcessingInfo
    {
        /// <summary>
        /// ObjVer of rule that is processed.
        /// </summary>
        [DataMember]
        public string Rule { get; set; }

        /// <summary>
        /// Start time of processing.
        /// </summary>
        [DataMember]
        public DateTime Started { get; set; }

        /// <summary>
        /// Time spent on searching targets.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public long? TargetSearchTimeMs { get; set; }

        /// <summary>
        /// Total targets found.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int? TargetsFound { get; set; }

        /// <summary>
        /// Number of targets processed.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int TargetsProcessed { get; set; }

        /// <summary>
        /// Number of failures in building notifications.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int BuildFailures { get; set; }

        /// <summary>
        /// Number of failures in sending notifications.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int SendFailures { get; set; }

        /// <summary>
        /// Number of failures in logging notifications.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int LogFailures { get; set; }

        public DailyRuleProcessingInfo()
        {
        }

        /// <summary>
        /// Started is stamped at construction, so create this object just before processing the
        /// rule begins.
        /// </summary>
        public DailyRuleProcessingInfo(NotificationRule rule)
        {
            Rule = rule.ObjVerString();
            Started = DateTime.UtcNow;
        }

        /// <summary>
        /// Counts send and log failures from non-empty error strings. BuildFailures is never
        /// changed here.
        /// </summary>
        public void SetProcessed(Notification notification)
        {
            TargetsProcessed++;

            if (!string.IsNullOrEmpty(notification.SendInfo?.Error))
            {
                SendFailures++;
            }

            if (!string.IsNullOrEmpty(notification.LogInfo?.Error))
            {
                LogFailures++;
            }
        }
    }
}
