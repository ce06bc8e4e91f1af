/*
 * Context menu positions, each with a fixed number and an editor label, except None, which is 0
 * and has no label.
 */
using CyviRel.VAF.Configuration;

namespace CyviRel.ComplianceKit.ObjectCreator.Enum
{
  public enum VnextContextMenuLocation
  {
    None = 0,
    /// <summary>
    /// ObjectOperations 26, Edit 37, DocumentConversions 41 and Bottom 43 use the same numbers as
    /// the same-named members of ContextMenuLocation; the members after them use 51 to 60, and then
    /// 99.
    /// </summary>
    [JsonConfEditor(Label = "Object operations")]
    ObjectOperations = 26,
    [JsonConfEditor(Label = "Edit")]
    Edit = 37,
    [JsonConfEditor(Label = "Document conversions")]
    DocumentConversions = 41,
    [JsonConfEditor(Label = "Bottom")]
    Bottom = 43,
    [JsonConfEditor(Label = "Open")]
    Open = 51,
    [JsonConfEditor(Label = "Checkout")]
    Checkout = 52,
    [JsonConfEditor(Label = "Share")]
    Share = 53,
    [JsonConfEditor(Label = "Workflow Actions")]
    WorkflowActions = 54,
    [JsonConfEditor(Label = "Organize")]
    Organize = 55,
    [JsonConfEditor(Label = "Version Control")]
    VersionControl = 56,
    [JsonConfEditor(Label = "Create")]
    Create = 57,
    [JsonConfEditor(Label = "View options")]
    ViewOptions = 58,
    [JsonConfEditor(Label = "Group")]
    Group = 59,
    [JsonConfEditor(Label = "Display options")]
    DisplayOptions = 60,
    [JsonConfEditor(Label = "More...")]
    More = 99
  }

}
