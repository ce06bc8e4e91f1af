/*
 * Configuration entry pairing a property definition with a MultiSelectMode; the editor shows
 * PropertyDef as the entry's value. The implicit conversions let a long, int or string identifier
 * stand in for a whole entry. That entry takes PropertyDef from the identifier and uses
 * MultiSelectMode AnyFound.
 */
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using System.Runtime.Serialization;
using CyviRel.VAF;

namespace CyviRel.ComplianceKit.ManagedProperties
{
    [DataContract(Namespace = "")]
    [JsonConfEditor(ValueMember = nameof(PropertyDef))]
    public class MatchingProperty
    {
        [DataMember(Order = 1)]
        [MFPropertyDef]
        [JsonConfEditor(HelpTextResourceId = nameof(Resources.TextResources.ManagedProperties_cMatchingProperty_pPropertyDef))]
        public MFIdentifier PropertyDef { get; set; }

        [DataMember(Order = 2)]
        [JsonConfEditor(DefaultValue = MultiSelectMode.AnyFound, HelpTextResourceId = nameof(Resources.TextResources.ManagedProperties_cMatchingProperty_pMultiSelectMode))]
        public MultiSelectMode MultiSelectMode { get; set; }

        /// <summary>
        /// Example: assigning 5 where a MatchingProperty is expected yields PropertyDef cast from 5
        /// with AnyFound, the same mode the editor uses as default.
        /// </summary>
        public static implicit operator MatchingProperty(long classID)
        {
            return new MatchingProperty { PropertyDef = (MFIdentifier)classID, MultiSelectMode = MultiSelectMode.AnyFound };
        }

        public static implicit operator MatchingProperty(int classID)
        {
            return new MatchingProperty { PropertyDef = (MFIdentifier)classID, MultiSelectMode = MultiSelectMode.AnyFound };
        }

        public static implicit operator MatchingProperty(string classID)
        {
            return new MatchingProperty { PropertyDef = (MFIdentifier)classID, MultiSelectMode = MultiSelectMode.AnyFound };
        }
    }
}
