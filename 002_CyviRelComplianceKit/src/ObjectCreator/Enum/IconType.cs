/*
 * Icon source kinds; None is 0, and it is the only member without a label attribute.
 */
using CyviRel.VAF.Configuration;

namespace CyviRel.ComplianceKit.ObjectCreator.Enum
{
  public enum IconType
  {
    None,
    [JsonConfEditor(Label = "Compliance Kit Icon")]
    Compliance,
    [JsonConfEditor(Label = "Custom Icon")]
    Custom,
    [JsonConfEditor(Label = "Default Icon")]
    DefaultIcon
  }

}
