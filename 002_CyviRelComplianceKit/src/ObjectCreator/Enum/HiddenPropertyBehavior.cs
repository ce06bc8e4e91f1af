/*
 * Choices for a hidden property: shown as hidden, or showing its original value.
 */
using CyviRel.VAF.Configuration;

namespace CyviRel.ComplianceKit.ObjectCreator.Enum
{
  public enum HiddenPropertyBehavior
  {
    [JsonConfEditor(Label = "Show As Hidden")]
    ShowHidden,
    [JsonConfEditor(Label = "Show Original Value")]
    ShowOriginal
  }
}
