/*
 * Serializable task directive adding no members to its framework base.
 */
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.LogExporter
{
    [DataContract]
    public class ExportTaskDirective : CyviRel.VAF.AppTasks.TaskDirective
    {

    }
}
