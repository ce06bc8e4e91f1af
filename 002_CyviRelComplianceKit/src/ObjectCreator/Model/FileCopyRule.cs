using System;
using System.Runtime.Serialization;
using CyviRelAPI;
using CyviRel.VAF;
using CyviRel.VAF.Configuration;
using CyviRel.ComplianceKit.ObjectCreator.Enum;

namespace CyviRel.ComplianceKit.ObjectCreator.Model
{
    /// <summary>
    /// FileCopyRule class
    /// </summary>
    [DataContract]
    [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cFileCopyRule" )]
    public class FileCopyRule
    {
        /// <summary>
        /// Copy by Filter
        /// </summary>
        [DataMember( Order = 1 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cFileCopyRule_pCopyByFilter", Label = "Filter", ClearOnCopy = true, IsRequired = true )]
        public ObjectFilter CopyByFilter { get; set; }

        /// <summary>
        /// MetadataOnlyRule
        /// </summary>
        [DataMember( Order = 2 )]
        [MFSkip]
        internal bool MetadataOnlyRule { get; set; }

        /// <summary>
        /// FileType
        /// </summary>
        [DataMember( Order = 3 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cFileCopyRule_pFileType" )]
        public FileCopyType FileType { get; set; }

        /// <summary>
        /// Search Metadata Property Parameter
        /// </summary>
        [DataMember( Order = 4 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cFileCopyRule_pSearchMetadataPropertyParameter", Label = "Metadata Property Parameter", Hidden = true, ShowWhen = ".parent._children{.key == 'FileType' && .value == 'SearchMetadataProperty'}" )]
        [MFPropertyDef( Datatypes = new MFDataType[] { MFDataType.MFDatatypeMultiLineText, MFDataType.MFDatatypeText }, AllowEmpty = true )]
        public MFIdentifier CopyByMetadataParameter { get; set; }

        /// <summary>
        /// Fetch FileVersion History
        /// </summary>
        [DataMember( Order = 5 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cFileCopyRule_pFetchFileVersionHistory", Label = "Fetch File Version", Hidden = true, ShowWhen = "!.parent.parent.parent{ .key == 'CreateRules' }" )]
        public FileVersion? FetchFileVersionHistory { get; set; } = FileVersion.LatestOnly;

        /// <summary>
        /// Version to Create
        /// </summary>
        [DataMember( Order = 6 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cFileCopyRule_pVersionToCreate", Label = "File Version", Hidden = true, ShowWhen = "!.parent.parent.parent{ .key == 'CreateRules' }" )]
        public VersionToCreate? VersionToCreate { get; set; } = Enum.VersionToCreate.Latest;

        /// <summary>
        /// Title
        /// </summary>
        [DataMember( Order = 7 )]
        [JsonConfEditor( TypeEditor = "placeholderText", HelpTextResourceId = "ObjectCreator_cFileCopyRule_pTitle", Label = "Title", IsRequired = true, Options = "{ \"environment\": \"objectCreator_PropertyOnly\"}" )]
        public string Title { get; set; }

        /// <summary>
        /// Extensions
        /// </summary>
        [DataMember( Order = 8 )]
        [JsonConfEditor( TypeEditor = "placeholderText", HelpTextResourceId = "ObjectCreator_cFileCopyRule_pExtensions", Label = "Extension", Hidden = true, ShowWhen = "!.parent.parent.parent{ .key == 'CreateRules' }" )]
        public string Extensions { get; set; }


        /// <summary>
        /// Detect Multi Level Extension
        /// </summary>
        [DataMember( Order = 9 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cFileCopyRule_pDetectMultiLevelExtension", Label = "Detect Multi Level Extension", DefaultValue = true, Hidden = true, ShowWhen = "!.parent.parent.parent{ .key == 'CreateRules' }" )]
        public bool DetectMultiLevelExtension { get; set; } = true;


        /// <summary>
        /// Remove Original Extension
        /// </summary>
        [DataMember( Order = 10 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cFileCopyRule_pRemoveOriginalExtension", Label = "Remove Original Extension", DefaultValue = true, Hidden = true, ShowWhen = "!.parent.parent.parent{ .key == 'CreateRules' }" )]
        public bool RemoveOriginalExtension { get; set; } = true;

        /// <summary>
        /// Multi File Type
        /// </summary>
        [DataMember( Order = 11 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cFileCopyRule_pMultiFileType", Label = "Multi File Type", DefaultValue = "OneInMultiple", Hidden = true, ShowWhen = "!.parent.parent.parent{ .key == 'CreateRules' }" )]
        public MultiFileType MultiFileType { get; set; } = MultiFileType.OneInMultiple;

        /// <summary>
        /// Default Relation Type
        /// </summary>
        [DataMember( Order = 12 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cFileCopyRule_pDefaultRelationType", Label = "Relationship to Created Object", Hidden = true, ShowWhen = "!.parent.parent.parent{ .key == 'CreateRules' }" )]
        public ObjectRelationType? DefaultRelationType { get; set; } = ObjectRelationType.Document;
    }
}
