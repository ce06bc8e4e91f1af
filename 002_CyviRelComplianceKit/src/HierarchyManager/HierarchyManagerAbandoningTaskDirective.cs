using System.Runtime.Serialization;
using CyviRel.VAF.AppTasks;

namespace CyviRel.ComplianceKit.HierarchyManager
{
    /// <summary>
    /// Directive of the task that removes the failed transitions recorded for a triggering object.
    /// </summary>
    [DataContract]
    public class HierarchyManagerAbandoningTaskDirective : TaskDirective
    {
        [DataMember]
        public string TriggeringObj { get; set; }
    }
}
