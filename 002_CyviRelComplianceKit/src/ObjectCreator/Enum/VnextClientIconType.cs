/*
 * Icon kinds; Undefined is 0, the default value, and its JsonConfEditor attribute marks it Hidden.
 */
using CyviRel.VAF.Configuration;

namespace CyviRel.ComplianceKit.ObjectCreator.Enum
{
  public enum VnextClientIconType
  {
    [JsonConfEditor(Hidden = true)]
    Undefined,
    [JsonConfEditor(Label = "Built-in Icon")]
    BuiltIn,
    [JsonConfEditor(Label = "Custom Icon")]
    Custom
  }

}
