/*
 * Copies the reportable parts of a Notification into a serializable summary. The target and rule
 * are turned into object-version strings, and the build, send and log details are carried over as
 * they are.
 */
using CyviRel.ComplianceKit.AdvancedNotifications.Models;
using CyviRel.VAF.Common;
using System;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
    /// <summary>
    /// Contains a summary of a notification email, included in the output supervision email.
    /// </summary>
    [DataContract]
    public class NotificationInfo
    {
        [DataMember(EmitDefaultValue = false)]
        public string Target { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Rule { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public DateTime? EventTime { get; set; }

        /// <summary>
        /// Default values are not emitted, so a false Daily is left out of the output, and a
        /// missing Daily reads back as false.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool Daily { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int? RecipientCount { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Subject { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public NotificationBuildInfo BuildInfo { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public NotificationSendInfo SendInfo { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public NotificationLogInfo LogInfo { get; set; }

        public NotificationInfo() { }

        public NotificationInfo(Notification notification)
        {
            if (notification == null) throw new ArgumentNullException(nameof(notification));
            // Target and Rule must be set on the notification, because their ObjVer is read
            // without a null check.
            Target = MFUtils.ObjVerString(notification.Target.ObjVer);
            Rule = MFUtils.ObjVerString(notification.Rule.ObjVer);
            EventTime = notification.EventTime;
            Daily = notification.Daily;
            RecipientCount = notification?.Recipients.Count;
            Subject = notification.Subject;
            // The build info object is shared with the notification rather than copied, so later
            // changes to it also show up here.
            BuildInfo = notification.BuildInfo;
            SendInfo = notification.SendInfo;
            LogInfo = notification.LogInfo;
        }
    }
}
