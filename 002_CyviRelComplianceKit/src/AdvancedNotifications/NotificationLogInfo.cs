using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
    /// <summary>
    /// Contains information for logging a notification.
    /// </summary>
    [DataContract]
    public class NotificationLogInfo
    {
        /// <summary>
        /// Indicates that if the properties in email or log entry are incomplete because
        /// missing configured user and metadata information.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool Skipped { get; set; }

        /// <summary>
        /// How long it took to log the email.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public long? LogDurationMs { get; set; }

        /// <summary>
        /// If log failed, this contains the error message.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Error { get; set; }

        /// <summary>
        /// The log entry object ver.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string ObjVer { get; set; }
    }
}
