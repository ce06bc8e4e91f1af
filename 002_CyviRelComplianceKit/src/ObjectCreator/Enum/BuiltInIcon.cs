/*
 * Built-in icon choices for the ObjectCreator settings, each carrying the display label given by
 * its JsonConfEditor attribute.
 */
using CyviRel.VAF.Configuration;

namespace CyviRel.ComplianceKit.ObjectCreator.Enum
{
  /// <summary>
  /// No member sets a number, so each takes its position counted from zero: CheckOut is 0, MakeCopy
  /// 3, Bubble 22 and Delete 23. Inserting, removing or reordering a member changes the number
  /// behind every later one.
  /// </summary>
  public enum BuiltInIcon
  {
    [JsonConfEditor(Label = "Check Out")]
    CheckOut,
    [JsonConfEditor(Label = "Check In")]
    CheckIn,
    [JsonConfEditor(Label = "History")]
    History,
    [JsonConfEditor(Label = "Make Copy")]
    MakeCopy,
    [JsonConfEditor(Label = "View")]
    View,
    [JsonConfEditor(Label = "Workflow")]
    Workflow,
    [JsonConfEditor(Label = "Assignment")]
    Assignment,
    [JsonConfEditor(Label = "Mark Complete")]
    MarkComplete,
    [JsonConfEditor(Label = "Traditional Folder")]
    TraditionalFolder,
    [JsonConfEditor(Label = "Change State")]
    ChangeState,
    [JsonConfEditor(Label = "Document Collection")]
    DocumentCollection,
    [JsonConfEditor(Label = "Default File")]
    DefaultFile,
    [JsonConfEditor(Label = "Property")]
    Property,
    [JsonConfEditor(Label = "Undo")]
    Undo,
    [JsonConfEditor(Label = "User")]
    User,
    [JsonConfEditor(Label = "Group")]
    Group,
    [JsonConfEditor(Label = "New Item")]
    NewItem,
    [JsonConfEditor(Label = "Contact Person")]
    ContactPerson,
    [JsonConfEditor(Label = "Status Blue")]
    StatusBlue,
    [JsonConfEditor(Label = "Circle Blue")]
    CircleBlue,
    [JsonConfEditor(Label = "Favorite")]
    Favorite,
    [JsonConfEditor(Label = "Idea")]
    Idea,
    [JsonConfEditor(Label = "Bubble")]
    Bubble,
    /// <summary>
    /// The trailing comma after Delete is allowed in C# and adds no member.
    /// </summary>
    [JsonConfEditor(Label = "Delete")]
    Delete,
  }

}
