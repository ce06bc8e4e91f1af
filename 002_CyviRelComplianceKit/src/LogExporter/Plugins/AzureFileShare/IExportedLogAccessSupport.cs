namespace CyviRel.ComplianceKit.LogExporter.Plugins.AzureFileShare
{
    /// <summary>
    /// Marks export targets whose URL may carry shared access signature parameters.
    /// </summary>
    internal interface IUsesSharedAccessPolicy
    {
        // <summary>
        // Defines if any sharedaccesssig -parameters are included in the azure URL
        // As an example, if "sp=racwdlt" is included in the URL, this value should
        // be true
        // </summary>
        bool UsesSharedAccessPolicy { get; }
    }
}

namespace CyviRel.ComplianceKit.LogExporter.Plugins.Common
{
    using CyviRel.ComplianceKit.LogExporter;


    /// <summary>
    /// Implemented by export plugins that can read back what they wrote.
    /// </summary>
    internal interface IExportedLogAccessSupport
    {
        /// <summary>
        /// Returns a new reader for this plugin's exported logs.
        /// </summary>
        IExportedLogAccess CreateLogAccess();
    }
}
