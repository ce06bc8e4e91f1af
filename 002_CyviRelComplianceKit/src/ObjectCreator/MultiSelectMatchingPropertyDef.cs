/*
 * Configuration contract naming a lookup or multi-select lookup property, with an empty-value
 * flag, serialized in member order and edited through the JSON configuration editor.
 */
using CyviRel.VAF.Configuration;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.ObjectCreator
{
    [DataContract]
    public class MultiSelectMatchingPropertyDef
    {
        [DataMember(Order = 1)]
        [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeLookup, CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup })]
        [JsonConfEditor(HelpTextResourceId = nameof(Resources.TextResources.ObjectCreator_cObjectFilter_pMatchingProperty), Label = "Property")]
        public MFIdentifier Property { get; set; }

        [DataMember(Order = 2)]
        [JsonConfEditor(HelpTextResourceId = nameof(Resources.TextResources.ObjectCreator_cObjectFilter_pAllowEmptyValue), Label = "Allow Empty Value", DefaultValue = false)]
        public bool AllowEmptyValue { get; set; }

    }
}
