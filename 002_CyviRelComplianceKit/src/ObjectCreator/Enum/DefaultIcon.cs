using CyviRel.VAF.Configuration;
using System;

namespace CyviRel.ComplianceKit.ObjectCreator.Enum
{
  //Underscores are added to keep it in sync with build_ins (which we use underscores)
  //Also update Context_BuiltInIconName converter before modifying
  public enum DefaultIcon
  {
    /// <summary>
    /// Values count up from 0, so CheckOut through MakeCopy take 0 to 5. View is fixed at 8, which
    /// leaves 6 and 7 unused, and Root through PropertyFolder then follow as 9 to 16.
    /// </summary>
    DefaultIcon_CheckOut,
    DefaultIcon_CheckIn,
    DefaultIcon_UndoCheckOut,
    DefaultIcon_History,
    DefaultIcon_Properties,
    DefaultIcon_MakeCopy,
    DefaultIcon_View = 8,
    DefaultIcon_Root,
    DefaultIcon_Workflow,
    DefaultIcon_LogOut,
    DefaultIcon_GoOnline, //Deprecated in M16
    DefaultIcon_GoOffline, //Deprecated in M16
    DefaultIcon_MarkComplete,
    DefaultIcon_TraditionalFolder,
    DefaultIcon_PropertyFolder,
    /// <summary>
    /// File is set to 19 and MFD to 18, listed out of order. Collection is 20, ChangeState is 22,
    /// RelationShips follows as 23, and SelectedState is 25, so 17, 21 and 24 are unused.
    /// </summary>
    DefaultIcon_File = 19,
    DefaultIcon_MFD = 18,
    DefaultIcon_Collection = 20,
    DefaultIcon_ChangeState = 22,
    DefaultIcon_RelationShips,
    DefaultIcon_SelectedState = 25
  }

}
