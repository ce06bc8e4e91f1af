/*
 * Holds the log exporter's module key and the extension method names for reading ID and date
 * ranges, event lists and entries, checking access, restarting, reading status and resetting
 * position.
 */
namespace CyviRel.ComplianceKit.LogExporter.Common
{
    public static class Texts
    {
        public const string ExportModuleKey = "M-Files.ComplianceKit.LogExporter";

        /// <summary>
        /// These four and IsAccessible share the LogExportAccess prefix, while Restart, GetStatus
        /// and PosReset use LogExporter.
        /// </summary>
        public const string ExtensionGetIDRange = "M-Files.LogExportAccess.GetIDRange";
        public const string ExtensionGetDateRange = "M-Files.LogExportAccess.GetDateRange";
        public const string ExtensionGetList = "M-Files.LogExportAccess.GetList";
        public const string ExtensionGetEventLogEntry = "M-Files.LogExportAccess.GetEventLogEntry";
        public const string ExtensionRestart = "LogExporter.Restart";
        public const string ExtensionGetStatus = "LogExporter.GetStatus";
        public const string ExtensionPositionReset = "LogExporter.PosReset";
        public const string ExtensionLogAccessible = "M-Files.LogExportAccess.IsAccessible";
    }
}
