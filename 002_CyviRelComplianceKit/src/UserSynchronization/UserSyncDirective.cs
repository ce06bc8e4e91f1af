using CyviRel.VAF.AppTasks;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.UserSynchronization
{
    /// <summary>
    /// Directive wrapper for user synchronization
    /// </summary>
    [DataContract]
    public class UserSyncDirective : Common.RequeueableDirective
    {
        /// <summary>
        /// Whether this directive was sent via the configuration 
        /// </summary>
        [DataMember]
        public bool UserTriggered { get; set; } = false;
    }
}
