namespace CyviRel.ComplianceKit.LogExporter
{
	/// <summary>
	/// Class for non-localized texts.
	/// </summary>
	public static class Texts
	{

        #region Module keys

        /// <summary>
        /// Key under which the log exporter module is registered.
        /// </summary>
        public const string ExportModuleKey = "M-Files.ComplianceKit.LogExporter";

        #endregion


        /// <summary>
        /// Extension names for access plugin client
        /// </summary>
        /// 
        public const string ExtensionGetIDRange = "M-Files.LogExportAccess.GetIDRange";
        /// <summary>
        /// These names must match the extension methods registered by the access plugin, or calls
        /// fail to resolve.
        /// </summary>
        public const string ExtensionGetDateRange = "M-Files.LogExportAccess.GetDateRange";
        public const string ExtensionGetList = "M-Files.LogExportAccess.GetList";
        public const string ExtensionGetEventLogEntry = "M-Files.LogExportAccess.GetEventLogEntry";


        /// <summary>
        /// Extension names for LogExporter module.
        /// </summary>
        /// 
        public const string ExtensionRestart = "LogExporter.Restart";
        /// <summary>
        /// Unlike the access names above, these carry no "M-Files." prefix.
        /// </summary>
        public const string ExtensionGetStatus = "LogExporter.GetStatus";
    }
}
