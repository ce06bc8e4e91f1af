using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.DynamicList;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.ObjectCreator.Model
{
    /// <summary>
    /// User-defined reusable custom icon definition.
    /// </summary>
    [DataContract]
    [JsonConfEditor( NameMember = nameof( CustomIconDefinition.Key ) )]
    public class CustomIconDefinition
    {
        /// <summary>
        /// Unique key for referencing this custom icon.
        /// </summary>
        [JsonConfEditor( IsRequired = true, HelpText = "Unique name for the icon." )]
        [DataMember( EmitDefaultValue = false )]
        [DynamicListMember(ListName = "oc_svgIcons")]
        public string Key { get; set; }

        /// <summary>
        /// Icon source as SVG XML or base64 data.
        /// </summary>
        [MultilineTextEditor( IsRequired = true, HelpText = "Icon SVG source or base64 data." )]
        [DataMember( EmitDefaultValue = false )]
        public string Value { get; set; }
    }
}
