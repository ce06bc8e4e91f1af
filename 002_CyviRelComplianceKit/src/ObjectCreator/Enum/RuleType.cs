/*
 * Copy rules with editor labels: skip silently, prevent the copy, or allow it with or without a
 * command button.
 */
using CyviRel.VAF.Configuration;

namespace CyviRel.ComplianceKit.ObjectCreator.Enum
{
  public enum RuleType
  {
    [JsonConfEditor(Label = "Skip Silently")]
    SilentSkip,
    [JsonConfEditor(Label = "Prevent Copy")]
    PreventCopy,
    [JsonConfEditor(Label = "Allow Copy (No Command Button)")]
    AllowCopy,
    [JsonConfEditor(Label = "Allow Copy (Show Command Button)")]
    AllowAndShow,
  }

}
