using System;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
    /// <summary>
    /// Contains information about building a notification.
    /// </summary>
    [DataContract]
    public class NotificationBuildInfo
    {
        /// <summary>
        /// The time when this email was generated.
        /// </summary>
        [DataMember]
        public DateTime GeneratedAt { get; set; }

        /// <summary>
        /// The time it took in milliseconds to resolve recipients for this email.
        /// </summary>
        [DataMember]
        public long ResolveRecipientsMs { get; set; }

        /// <summary>
        /// The time it took in milliseconds to resolve the email's content from the templates.
        /// </summary>
        [DataMember]
        public long ResolveContentMs { get; set; }
    }
}
