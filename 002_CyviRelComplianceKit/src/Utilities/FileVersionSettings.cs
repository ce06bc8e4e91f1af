/*
 * Configuration types for file versions: an on/off switch plus a list of filters, each naming an
 * object type and optionally a class. The class picker lists only classes under the object type
 * chosen in the same filter, and each filter is labelled in the editor by its class and object
 * type.
 */
using CyviRel.VAF.Configuration;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.Utilities
{
    public class FileVersionSettings
    {
        [DataMember(Order = 1)]
        [JsonConfEditor(HelpTextResourceId = "Utilities_cFileVersionSettings_pEnabled")]
        public bool Enabled { get; set; }

        [DataMember(Order = 2)]
        [JsonConfEditor(HelpTextResourceId = "Utilities_cFileVersionSettings_pFilters")]
        public Filter[] Filters { get; set; }
    }

    [JsonConfEditor(NameMember ="Class;ObjType")]
    public class Filter
    {
        [DataMember(Order = 1)]
        [JsonConfEditor(HelpTextResourceId = "Utilities_cFilter_pObjType")]
        [MFObjType]
        public MFIdentifier ObjType { get; set; }

        [DataMember(Order = 2)]
        [MFClass(AllowEmpty = true)]
        [MFSubstructureReference(HelpTextResourceId = "Utilities_cFilter_pClass", FilterReferencePath = ".parent._children{.key == 'ObjType'}")]
        public MFIdentifier Class { get; set; }
    }
}
