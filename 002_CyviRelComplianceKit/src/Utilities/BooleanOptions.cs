/*
 * Yes/No choice that StringEnumConverter writes to JSON as the names No and Yes, not as 0 and 1.
 */
using CyviRel.VAF.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyviRel.ComplianceKit.Utilities
{
    [JsonConverter(typeof(StringEnumConverter))]
    [JsonConfEditor()]
    public enum BooleanOptions
    {
        [JsonConfEditor(Label = "No")]
        No,
        [JsonConfEditor(Label = "Yes")]
        Yes
    }
}
