using CyviRel.VAF.Configuration;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.LogExporter.Plugins.Common
{
    /// <summary>
    /// An M-Files Compliance Kit LogExporter plugin configuration used to create
    /// LogExportPlugin objects.
    /// </summary>
    public interface ILogExportPluginConfiguration
    {
        /// <summary>
        /// The type of plugin -- whether it is single-item, batch, or both.
        /// </summary>
        CyviRel.ComplianceKit.LogExporter.Common.ExportPluginType PluginType { get; }

        /// <summary>
        /// Create a new plugin using our configured settings.
        /// </summary>
        /// <param name="vault">An active vault reference.</param>
        /// <returns>A new ILogExportPlugin object.</returns>
        CyviRel.ComplianceKit.LogExporter.Plugins.Common.ILogExportPlugin CreatePlugin(CyviRelAPI.Vault vault);
    }
}
