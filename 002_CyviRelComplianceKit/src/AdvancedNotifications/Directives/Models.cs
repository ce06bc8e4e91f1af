/*
 * Defines the serializable payloads for two notification task kinds: one names a rule to process
 * daily, the other carries a fully built notification to send later. Both are DataContract types,
 * so only members marked DataMember travel with the queued task.
 */
using System;
using System.Collections.Generic;
using CyviRel.ComplianceKit.AdvancedNotifications.Models;
using CyviRel.ComplianceKit.Resources;
using CyviRelAPI;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.AdvancedNotifications.Directives
{
    [DataContract]
    public class ProcessDailyRuleDirective : TaskDirective
    {
        [DataMember]
        public string Rule { get; set; }
    }

    [DataContract]
    public class SendNotificationDirective : TaskDirective
    {
        public SendNotificationDirective() { }

        /// <summary>
        /// Flattens a notification into strings and plain values so it can be queued, keeping the
        /// target and rule objects only as their ObjVer strings. Throws for a null notification,
        /// and userId defaults to 0.
        /// </summary>
        public SendNotificationDirective(Notification notification, int userId = 0)
        {
            if (notification == null)
            {
                throw new ArgumentNullException("notification");
            }

            this.Target = notification.Target.ObjVer.ObjVerString();
            this.Rule = notification.Rule.ObjVer.ObjVerString();
            this.Recipients = notification.Recipients;
            this.Subject = notification.Subject;
            this.Body = notification.Body;
            this.BuildInfo = notification.BuildInfo;
            this.UserId = userId;
        }

        [DataMember]
        public string Target { get; set; }

        [DataMember]
        public string Rule { get; set; }

        [DataMember]
        public HashSet<string> Recipients { get; set; }

        [DataMember]
        public string Subject { get; set; }

        [DataMember]
        public string Body { get; set; }

        [DataMember]
        public NotificationBuildInfo BuildInfo { get; set; }
    }
}
