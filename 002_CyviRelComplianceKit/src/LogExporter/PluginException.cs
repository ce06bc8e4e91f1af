/*
 * Wraps a failure raised by a log export plugin and keeps the plugin and event ID. The message
 * comes from a resource format and uses "Unknown" when the plugin or its name is null.
 */
using CyviRel.ComplianceKit.Resources;
using CyviRel.ComplianceKit.LogExporter.Plugins.Common;
using System;

namespace CyviRel.ComplianceKit.LogExporter
{
    public class PluginException : Exception
    {
        public ILogExportPlugin Plugin { get; protected set; }

        public long EventID { get; protected set; }

        public PluginException(ILogExportPlugin plugin, long eventID, Exception innerException)
            : base( string.Format(TextResources.PluginExceptionMessage, plugin?.Name ?? "Unknown", eventID), innerException)
        {
            this.Plugin = plugin;
            this.EventID = eventID;
        }
    }
}
