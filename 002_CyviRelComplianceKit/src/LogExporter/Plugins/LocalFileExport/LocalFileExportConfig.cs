/*
 * Holds the settings for exporting audit entries as files under a local or mounted path. The
 * settings are serialized as a data contract in DataMember order and shown in the configuration
 * editor, with a security level for viewing and changing each field. LocalFileExportPlugin reads
 * these values: the path and mount fields drive drive mounting and validation, while the folder,
 * line-feed and wait values shape how each event is written. CreatePlugin binds the configuration
 * to one vault by its GUID.
 */
using CyviRel.ComplianceKit.LogExporter.Common;
using CyviRel.ComplianceKit.LogExporter.Plugins.Common;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.LogExporter.Plugins.LocalFileExport
{
    [JsonConfEditor( Label = "$$LogExporter_cLocalFileExportConfig_Label"
        , HelpTextResourceId = "LogExporter_cLocalFileExportConfig_HelpText" )]
    [DataContract]
    public class LocalFileExportConfig : ILogExportPluginConfiguration
    {
        /// <summary>
        /// This is the root folder; the plugin appends the vault GUID as a subfolder, and
        /// validation requires a non-blank path that is rooted once combined.
        /// </summary>
        [DataMember(Order = 1)]
        [JsonConfEditor( Label = "$$cFileExport_pLogPath_Label"
            , HelpTextResourceId = "cFileExport_pLogPath_HelpText" )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin, ViewBy = SecurityAttribute.UserLevel.M365Owner)]
        public string LogPath { get; set; } = string.Empty;

        /// <summary>
        /// Serialized under the name MountUNC while the property is MountUnc, so stored
        /// configurations use that spelling; when set, the plugin maps the drive letter of LogPath
        /// to this share.
        /// </summary>
        [DataMember (Order = 2, Name = "MountUNC")]
        [JsonConfEditor( Label = "$$cFileExport_pMountUNC_Label"
            , HelpTextResourceId = "cFileExport_pMountUNC_HelpText" )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin, ViewBy = SecurityAttribute.UserLevel.M365Owner)]
        public string MountUnc { get; set; }

        [DataMember (Order = 3)]
        [JsonConfEditor( Label = "$$cFileExport_pMountUser_Label"
            , HelpTextResourceId = "cFileExport_pMountUser_HelpText" )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.M365Owner, ViewBy = SecurityAttribute.UserLevel.M365Owner)]
        public string MountUser { get; set; }

        /// <summary>
        /// The plugin rejects the masked value **** and any double quote here, since the value is
        /// wrapped in quotes on the net use command line.
        /// </summary>
        [DataMember (Order = 4)]
        [Security(IsPassword = true, ChangeBy = SecurityAttribute.UserLevel.M365Owner, ViewBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor( Label = "$$cFileExport_pMountPassword_Label"
            , HelpTextResourceId = "cFileExport_pMountPassword_HelpText" )]
        public string MountPassword { get; set;  }

        /// <summary>
        /// The mount wait is this value times 1000 plus 10 ms, so the default waits 10,010 ms and 0
        /// waits only 10 ms before mounting goes on in the background.
        /// </summary>
        [DataMember (Order = 5)]
        [JsonConfIntegerEditor(Label = "$$cFileExport_pMountWaitSeconds_Label"
            , HelpTextResourceId = "cFileExport_pMountWaitSeconds_HelpText"
            , DefaultValue = 10
            , Min = 0)]
        public uint MountWaitSeconds { get; set; } = 10;

        /// <summary>
        /// Converted to int and passed to LogExporterUtil.GetPathSegmentsForEvent to shape the
        /// folder segments of each event file.
        /// </summary>
        [DataMember (Order = 6)]
        [JsonConfIntegerEditor( Label = "$$cFileExport_pMaxPerFolder_Label"
            , HelpTextResourceId = "cFileExport_pMaxPerFolder_HelpText"
            , DefaultValue = 0
            , Min = 0 )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin, ViewBy = SecurityAttribute.UserLevel.M365Owner)]
        public uint MaxPerFolder { get; set; } = 0;

        /// <summary>
        /// When true, StoreEvent appends a newline after the XML text of each event file.
        /// </summary>
        [DataMember (Order = 7)]
        [JsonConfEditor( Label = "$$cFileExport_pAddLineFeed_Label"
            , HelpTextResourceId = "cFileExport_pAddLineFeed_HelpText"
            , DefaultValue = false )]
        public bool AddLineFeed { get; set; } = false;

        [DataMember (Order = 8)]
        [JsonConfIntegerEditor(Min = 0, Hidden = true )]
        public uint MaxReturnCount { get; set; } = 3000;

        public ExportPluginType PluginType => ExportPluginType.LocalFileExport;

        public ILogExportPlugin CreatePlugin(Vault vault)
        {
            return new LocalFileExportPlugin(this, vault.GetGUID());
        }
    }
}
