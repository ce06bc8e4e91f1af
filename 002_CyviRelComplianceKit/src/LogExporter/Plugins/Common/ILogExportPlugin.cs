using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using System.Xml.Linq;

namespace CyviRel.ComplianceKit.LogExporter.Plugins.Common
{
    /// <summary>
    /// An M-Files Compliance Kit LogExporter plugin used to save log entries to external
    /// long-term storage.
    /// </summary>
    public interface ILogExportPlugin
    {
        /// <summary>
        /// A display name for this plugin
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The type of plugin -- whether it is single-item, batch, or both.
        /// </summary>
        CyviRel.ComplianceKit.LogExporter.Common.ExportPluginType PluginType { get; }

        /// <summary>
        /// Validate the configuration of our plugin.
        /// </summary>
        /// <param name="vault">Active vault reference</param>
        /// <param name="moduleConfig">ID of our module</param>
        /// <param name="validationResult">The validation result object</param>
        /// <returns>True on success, false if something failed.</returns>
        bool ValidateConfiguration(CyviRelAPI.Vault vault, IConfiguration moduleConfig, ValidationResultBase validationResult);

        // Starting and Stopping should cause connections to be made and closed.
        void LoggingStart();
        /// <summary>
        /// LoggingStop is the counterpart of LoggingStart, so any connection opened there is
        /// expected to be closed here.
        /// </summary>
        void LoggingStop();

        /// <summary>
        /// Retrieve the names of all exported log entries.
        /// </summary>
        /// <param name="lowerId">The ID on which to begin searching (inclusive).
        ///                       Specify "0" to include all items from beginning.
        /// </param>
        /// <param name="upperId"> The ID on which to stop searching (inclusive).
        ///                        Specify long.MaxValue to include all items to end.
        /// </param>
        /// <returns>All IDs within the provided range, if found.</returns>
        /// <remarks>
        /// Since search could be expensive and hence cause timeouts on HTTP this
        /// method should not be exposed for direct HTTP access.
        /// </remarks>
        IEnumerable<string> GetExportedNames(long lowerId, long upperId);

        /// <summary>
        /// Retrieve the names of all exported log entries.
        /// </summary>
        /// <param name="fromDate">The date on which to begin searching (inclusive).
        /// </param>
        /// <param name="toDate"> The date on which to stop searching (inclusive).
        /// </param>
        /// <returns>All IDs within the provided range, if found.</returns>
        /// <remarks>
        /// Since search could be expensive and hence cause timeouts on HTTP this
        /// method should not be exposed for direct HTTP access.
        /// </remarks>
        IEnumerable<string> GetExportedNames(DateTime fromDate, DateTime toDate);

        /// <summary>
        /// Obtain the filename for a specified log entry.
        /// </summary>
        /// <param name="node">The XML node to store.</param>
        /// <param name="eventId">The ID of the audit trail event to store (SessionID/EventID).</param>
        /// <param name="userId">The ID of the user who caused the event.</param>
        string GetFilename(XElement node, long eventId, int userId);

        /// <summary>
        /// Returns an array of the nessesary path segments to store a single event.
        /// </summary>
        /// <param name="eventTime">The time the event occurred.</param>
        /// <param name="eventId">The ID of the audit trail event to store (SessionID/EventID).</param>
        /// <returns>An array of the required path segments to store the single event.</returns>
        String[] GetPathSegmentsForEvent(DateTime eventTime, long eventId);

        /// <summary>
        /// Store a single log entry.
        /// </summary>
        /// <param name="node">The XML node to store.</param>
        /// <param name="eventId">The ID of the audit trail event to store (SessionID/EventID).</param>
        /// <param name="eventTime">The time the event occurred.</param>
        /// <param name="userId">The ID of the user who caused the event.</param>
        /// <returns>Nothing.</returns>
        /// <remarks>
        /// <para>
        /// A failure will be thrown as an exception.
        /// </para>
        /// </remarks>
        void StoreEvent(XElement node, long eventId, DateTime eventTime, int userId);
    }
}
