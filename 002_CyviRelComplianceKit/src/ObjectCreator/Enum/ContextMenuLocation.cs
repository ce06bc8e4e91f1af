/*
 * Context menu positions listed alphabetically rather than by number; each number from 20 to 44 is
 * used exactly once.
 */
using CyviRel.VAF.Configuration;

namespace CyviRel.ComplianceKit.ObjectCreator.Enum
{
  /// <summary>
  /// Every member sets its own number, so reordering the lines changes no value, but editing a
  /// number does.
  /// </summary>
  public enum ContextMenuLocation
  {
    AfterWindowsCommands = 23,
    BeforeProperties = 42,
    BeforeWindowsCommands = 22,
    Bottom = 43,
    CollectionMembersSpecific = 35,
    DefaultCommand = 20,
    Deletion = 36,
    DocumentConversions = 41,
    Edit = 37,
    FileCreation = 25,
    FolderSpecific = 27,
    HistorySpecific = 33,
    Misc1_Bottom = 32,
    Misc1_Middle = 31,
    Misc1_Top = 30,
    Misc2_Bottom = 40,
    Misc2_Middle = 39,
    Misc2_Top = 38,
    ObjectCreation = 24,
    ObjectOperations = 26,
    PropertyFolder = 44,
    RelationshipsSpecific = 34,
    SingleFolderSpecific = 28,
    Top = 21,
    ViewVisibility = 29
  }

}
