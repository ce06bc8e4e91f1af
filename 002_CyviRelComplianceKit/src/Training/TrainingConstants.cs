using CyviRelAPI;

namespace CyviRel.ComplianceKit.Training
{
    /// <summary>
    /// Shared constants
    /// </summary>
    public static class TrainingConstants
    {
        /// <summary>
        /// Global, well-known dynamic namespace that stores all pending record updates for every training object [since CyviRel.ComplianceKit.Training v5.6.2].
        /// </summary>
	    public const string PendingRecordUpdateNamespace = "M-Files.Training.PendingRecordUpdates";

        /// <summary>
        /// Internal data type for dynamic namespaces and values for storing pending record updates [since CyviRel.ComplianceKit.Training v5.6.2]
        /// </summary>
        public const MFNamedValueType PendingRecordStorageType = MFNamedValueType.MFSystemAdminConfiguration;
    }
}
