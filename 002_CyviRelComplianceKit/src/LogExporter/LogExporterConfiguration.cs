using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Validation;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.LogExporter
{
    /// <summary>
    /// Provides configuration settings for the log exporter.
    /// </summary>
    [DataContract(Namespace = "")]
    public class LogExporterConfiguration
        : ComplianceKitBasicConfiguration
    {
        /// <summary>
        /// Enable logging for status.
        /// </summary>
        [DataMember(Order = 0)]
        [JsonConfEditor(
            Label = "Enable Status Logging",
            Hidden = true,
            DefaultValue = false)]
        public bool EnableStatusLog { get; set; } = false;

        /// <summary>
        /// Maximum number of rows to keep for status log.
        /// </summary>
        [DataMember(Order = 0)]
        [JsonConfEditor(
            Label = "Status log entry limit",
            Hidden = true,
            DefaultValue = 1000)]
        public int MaxStatusLogRows { get; set; } = 1000;

        /// <summary>
        /// Whether to sleep in between import attempts (in seconds).
        /// Set to zero to eliminate sleeps in between logs.
        /// </summary>
        /// <remarks>
        /// The sleeps are calculated using the times the events occurred inside M-Files.
        /// Therefore importing old logs will have very little sleep, while importing latest logs
        /// will have longer sleeps. The logs from the future will have no sleep.
        /// </remarks>
        [DataMember(Order = 2)]
        [JsonConfIntegerEditor(
            Min = 0,
            HelpTextResourceId = "LEConfigTextIntervalSeconds",
            Label = "Interval Seconds",
            DefaultValue = 10
        )]
        public uint IntervalSeconds { get; set; } = 10;

        /// <summary>
        /// Maximum number of logs to fetch from M-Files.
        /// </summary>
        [DataMember(Order = 3)]
        [JsonConfIntegerEditor(
            Min = 0,
            DefaultValue = 2000,
            HelpTextResourceId = "LEConfigTextMaxToExportAtOnce",
            Label = "Max to Export at Once"
        )]
        public uint MaxToExportAtOnce { get; set; } = 2000;

        /// <summary>
        /// Number of logs that must reside on the queue before clearing occurs.
        /// </summary>
        [DataMember(Order = 4)]
        [JsonConfIntegerEditor(
            Min = 0,
            DefaultValue = 2000,
            HelpTextResourceId = "LEConfigTextMinCountToClear",
            Label = "Min Count to Clear"
        )]
        public uint MinCountToClear { get; set; } = 2000;

        /// <summary>
        /// Number of event logs that may be kept in the M-Files log.
        /// </summary>
        [DataMember(Order = 5)]
        [JsonConfIntegerEditor(
            Min = 0,
            DefaultValue = 1000,
            HelpTextResourceId = "LEConfigTextEventCountToKeep",
            Label = "Event Count to Keep"
        )]
        public uint EventCountToKeep { get; set; } = 1000;

        /// <summary>
        /// Age, in minutes, of events to keep in the M-Files log.
        /// </summary>
        [DataMember(Order = 6)]
        [JsonConfIntegerEditor(
            Min = 0,
            DefaultValue = 1440,
            HelpTextResourceId = "LEConfigTextEventAgeToKeep",
            Label = "Event Age to Keep"
        )]
        public uint EventAgeToKeep { get; set; } = 1 * 24 * 60; // 1440

        /// <summary>
        /// Minimum number of records to clear at once from the M-Files log.
        /// </summary>
        [DataMember(Order = 7)]
        [JsonConfEditor(
            DefaultValue = 500,
            HelpTextResourceId = "LEConfigTextMinToClearAtOnce",
            Label = "Min to Clear at Once"
        )]
        public uint MinToClearAtOnce { get; set; } = 500;

        /// <summary>
        /// Maximum number of records to clear at once from the M-Files log.
        /// </summary>
        [DataMember(Order = 8)]
        [JsonConfIntegerEditor(
            Min = 0,
            DefaultValue = 2000,
            HelpTextResourceId = "LEConfigTextMaxToClearAtOne",
            Label = "Max to Clear at Once"
        )]
        public uint MaxToClearAtOnce { get; set; } = 2000;

        /// <summary>
        /// How big a block of IDs should be fetched from M-Files at once.
        /// </summary>
        [DataMember(Order = 9)]
        [JsonConfIntegerEditor(
            Min = 0,
            DefaultValue = 100,
            Hidden = true)]
        public uint BlockSize { get; set; } = 100;

        /// <summary>
        /// Whether to log skipped IDs that do not have a matching event.
        /// </summary>
        [DataMember(Order = 13, EmitDefaultValue = true)]
        [JsonConfEditor(
            DefaultValue = true,
            Label = "$$cLogExporterConfiguration_pLogSkippedIds_Label",
            HelpTextResourceId = nameof(TextResources.cLogExporterConfiguration_pLogSkippedIds_HelpText)
            )]
        public bool LogSkippedIds { get; set; } = true;

        /// <summary>
        /// A user group to which log export failure notifications should be sent.
        /// </summary>
        [DataMember(Order = 10)]
        [MFUserGroup(
            Required = false,
            AllowEmpty = true)]
        [JsonConfEditor(
            HelpTextResourceId = "LEConfigTextFailureMailUserGroup",
            Label = "Failure Mail User Group"
        )]
        public MFIdentifier FailureMailUserGroup { get; set; }

        /// <summary>
        /// How long it takes for an entry to be considered un-sure to be exported at this point or not.
        /// </summary>
        [DataMember(Order = 12)]
        [JsonConfIntegerEditor(
            Min = 0,
            DefaultValue = 600,
            HelpTextResourceId = "LEConfigTextUnsureSeconds",
            Label = "Unsure Seconds"
        )]
        public uint UnsureSeconds { get; set; } = 600;

        /// <summary>
        /// Maximum number of seconds during which to repeat trying to export some logs when all providers fail to export. Backoff is used between retries.
        /// </summary>
        /// <remarks>
        /// This only applies to persistent (i.e. durable) providers, since errors on non-persistent providers cannot be recovered from.
        /// </remarks>
        [DataMember(Order = 14)]
        [JsonConfIntegerEditor(
            Min = 0,
            DefaultValue = 0,
            HelpTextResourceId = "LEConfigTextPersistentRetrySeconds",
            Label = "Persistent Retry Seconds"
        )]
        public uint PersistentRetrySeconds { get; set; } = 0;

        /// <summary>
        /// A list of log export providers.
        /// </summary>
        [DataMember(Order = 15)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin, ViewBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [RequireWhen(false, typeof(RequireWhenModuleEnabledCondition))]
        [JsonConfEditor(
            Label = "$$cLogExporterConfiguration_pExportProviders_Label",
            HelpTextResourceId = nameof(TextResources.cLogExporterConfiguration_pExportProviders_HelpText)
            )]
        public List<LogExportProvider> ExportProviders { get; set; } = new List<LogExportProvider>();

        /// <summary>
        /// Makes ExportProviders required only while the exporter is enabled. RequireWhen is given
        /// false as its base requirement, so this condition alone decides. Because the class is
        /// private, only members of LogExporterConfiguration can name it in an attribute.
        /// </summary>
        private class RequireWhenModuleEnabledCondition : IConditionalRequirement
        {
            /// <summary>
            /// Comes from the text resources so the reason shown for the requirement is localized
            /// with the rest of the editor labels.
            /// </summary>
            public string Description => TextResources.cRequireWhenEnabledCondition_Description;

            /// <summary>
            /// Path form of the same rule that IsRequired checks in code, so the two must stay in
            /// step. It looks among the parent's children for the key 'Enabled' with the value
            /// true. That key is the serialized member name of the inherited Enabled property: the
            /// data contract sets no Name, so renaming that property or giving its DataMember a
            /// Name would stop this path from matching while IsRequired still compiles.
            /// </summary>
            public string JsPath => ".parent{ ._children{ .key == 'Enabled' && .value == true } }";

            /// <summary>
            /// Reads the Enabled flag inherited from the base configuration: true makes the
            /// provider list required, false leaves it optional. The cast assumes the object passed
            /// in is this configuration type. Any other object throws InvalidCastException, and
            /// null throws NullReferenceException when Enabled is read.
            /// </summary>
            public bool IsRequired(object conf)
                => ((LogExporterConfiguration) conf).Enabled;
        }

        /// <summary>
        /// Maximum number of items to return.
        /// </summary>
        [DataMember(Order = 16)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin, ViewBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfIntegerEditor(
            Label = "$$cLogExporterConfiguration_pMaxReturnCount_Label",
            HelpTextResourceId = nameof(TextResources.cLogExporterConfiguration_pMaxReturnCount_HelpText),
            ShowWhen = ".parent._children{ .key == 'MaxReturnCount' && .value }",
            Min = 0,
            DefaultValue = 3000
        )]
        public uint MaxReturnCount { get; set; } = 3000;

        /// <summary>
        /// Whether the configuration is MSM compatible.
        /// </summary>
        [DataMember]
        [JsonConfEditor(Hidden = true)]
        public bool IsMsmCompatible { get; set; } = false;

        /// <summary>
        /// ComplianceKit configuration version.
        /// </summary>
        [DataMember]
        [JsonConfEditor(Hidden = true)]
        public string ConfigVersion { get; set; } = null;
    }
}
