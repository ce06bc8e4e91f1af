/*
 * Holds the settings for writing exported log output to files: the target path, a network share to
 * mount with its user, password and wait time, a cap on files per folder, a cap on returned items
 * and whether a line feed is added. The DataMember and editor attributes decide how each setting
 * is serialized and shown in the configuration editor. The constructor sets the starting values.
 */
using CyviRel.VAF.Configuration;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.LogExporter
{
    [DataContract]
    public class FileExportConfig
    {
        [DataMember(Order = 0)]
        [JsonConfEditor(Label = "Enable Trace", Hidden = true, DefaultValue = false)]
        public bool EnableTrace { get; set; }

        /// <summary>
        /// Shares Order 0 with EnableTrace. The initializer supplies the 1000 default, since the
        /// constructor does not set this property.
        /// </summary>
        [DataMember(Order = 0)]
        [JsonConfEditor(Label = "Trace entry limit", Hidden = true, DefaultValue = 1000)]
        public int MaxTraceRows { get; set; } = 1000;

        [DataMember(Order = 1)]
        [JsonConfEditor(Label = "$$$cFileExport_pLogPath_Label", HelpTextResourceId = "cFileExport_pLogPath_HelpText")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin, ViewBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string LogPath { get; set; }

        [DataMember]
        [JsonConfEditor(Hidden = true)]
        public string LogPathForVault { get; set; }

        [DataMember(Order = 3)]
        [JsonConfEditor(Label = "$$$cFileExport_pMountUNC_Label", HelpTextResourceId = "cFileExport_pMountUNC_HelpText")]
        public string MountUNC { get; set; }

        [DataMember(Order = 4)]
        [JsonConfEditor(Label = "$$$cFileExport_pMountUser_Label", HelpTextResourceId = "cFileExport_pMountUser_HelpText")]
        public string MountUser { get; set; }

        /// <summary>
        /// Marked as a password. Changing it is limited to the SystemAdmin level and viewing it to
        /// the VaultOwner level.
        /// </summary>
        [DataMember(Order = 5)]
        [Security(IsPassword = true, ChangeBy = SecurityAttribute.UserLevel.SystemAdmin, ViewBy = SecurityAttribute.UserLevel.VaultOwner)]
        [JsonConfEditor(Label = "$$$cFileExport_pMountPassword_Label", HelpTextResourceId = "cFileExport_pMountPassword_HelpText")]
        public string MountPassword { get; set; }

        /// <summary>
        /// Newtonsoft.Json skips this property, so with that serializer it keeps the constructor's
        /// 10 seconds, while the DataContract serializer still writes it.
        /// </summary>
        [DataMember(Order = 6)]
        [Newtonsoft.Json.JsonIgnore]
        [JsonConfEditor(Label = "$$$cFileExport_pMountWaitSeconds_Label", HelpTextResourceId = "cFileExport_pMountWaitSeconds_HelpText")]
        public uint MountWaitSeconds { get; set; }

        [DataMember(Order = 7)]
        [JsonConfEditor(Label = "$$$cFileExport_pMaxPerFolder_Label", HelpTextResourceId = "cFileExport_pMaxPerFolder_HelpText")]
        public uint MaxPerFolder { get; set; }

        /// <summary>
        /// Hidden from the editor with a minimum of 0. The constructor sets it to 3000.
        /// </summary>
        [DataMember]
        [JsonConfIntegerEditor(Min = 0, Hidden = true)]
        public uint MaxReturnCount { get; set; }

        [DataMember(Order = 10)]
        [JsonConfEditor(Label = "$$$cFileExport_pAddLineFeed_Label", HelpTextResourceId = "cFileExport_pAddLineFeed_HelpText", DefaultValue = false)]
        public bool AddLineFeed { get; set; }


        public FileExportConfig()
        {
            // Both paths start as empty strings rather than null.
            LogPath = string.Empty;
            LogPathForVault = string.Empty;
            MaxPerFolder = 10000;
            MountWaitSeconds = 10;
            MaxReturnCount = 3000;
            AddLineFeed = false;
        }
    }
}
