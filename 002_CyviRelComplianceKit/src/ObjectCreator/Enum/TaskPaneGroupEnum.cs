/*
 * Task pane groups; Undefined is 0, the default value, and its label marks it as the custom-group
 * choice.
 */
using CyviRel.VAF.Configuration;

namespace CyviRel.ComplianceKit.ObjectCreator.Enum
{
  public enum TaskPaneGroupEnum
  {
    [JsonConfEditor(Label = "- Custom Group -")]
    Undefined,
    [JsonConfEditor(Label = "New")]
    New,
    [JsonConfEditor(Label = "View and Modify")]
    ViewAndModify,
    [JsonConfEditor(Label = "Go To")]
    GoTo,
    [JsonConfEditor(Label = "Main")]
    Main
  }

}
