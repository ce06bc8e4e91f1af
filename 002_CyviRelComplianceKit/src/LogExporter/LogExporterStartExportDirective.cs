using CyviRel.VAF.MultiserverMode;

namespace CyviRel.ComplianceKit.LogExporter
{
    /// <summary>
    /// Queue directive that starts a log export.
    /// </summary>
    internal class LogExporterStartExportDirective : TaskQueueDirective
    {
        /// <summary>
        /// Start the export immediately without waiting for task scheduled time.
        /// </summary>
        public bool StartImmediate { get; set; }
    }
}
