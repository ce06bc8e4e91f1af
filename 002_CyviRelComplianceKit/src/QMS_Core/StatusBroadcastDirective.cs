using System.Runtime.Serialization;
using CyviRel.VAF.AppTasks;

namespace CyviRel.ComplianceKit.QMS_Core
{
    /// <summary>
    /// Directive for locating running server instances.
    /// </summary>
    [DataContract]
    public class StatusBroadcastDirective : BroadcastDirective
	{
        /// <summary>
        /// A snapshot of the sending instance's status, which is serialized into the broadcast.
        /// </summary>
        [DataMember]
        public CkStatus InstanceStatus { get; set; }

    }
}
