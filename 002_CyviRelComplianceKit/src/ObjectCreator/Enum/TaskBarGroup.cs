using CyviRel.VAF.Configuration;

namespace CyviRel.ComplianceKit.ObjectCreator.Enum
{
  public enum TaskBarGroup
  {
    /// <summary>
    /// A value of -1 stands outside the Web group numbers, which begin at 0.
    /// </summary>
    None = -1,

    /// <summary>
    /// Group 'Custom' when running in M-Files Web
    /// </summary>
    Custom = 0,

    /// <summary>
    /// Group 'Workspace' when running in M-Files Web
    /// </summary>
    Workspace = 205,

    /// <summary>
    /// Group 'General' when running in M-Files Web
    /// </summary>
    General = 210,

    /// <summary>
    /// Group 'Asssignments' when running in M-Files Web
    /// </summary>
    Assignments = 220,

    /// <summary>
    /// The attribute is placed above the doc comment. It still applies to WorkflowActions, but the
    /// XML summary may then not attach to the member.
    /// </summary>
    [JsonConfEditor(Label = "Workflow Actions")]
    /// <summary>
    /// Group 'Workflow Actions' when running in M-Files Web
    /// </summary>
    WorkflowActions = 230,

    [JsonConfEditor(Label = "Document Collections")]
    /// <summary>
    /// Group 'Document Collections' when running in M-Files Web
    /// </summary>
    DocumentCollections = 240,

    [JsonConfEditor(Label = "Workflow States")]
    /// <summary>
    /// Group 'Workflow States' when running in M-Files Web
    /// </summary>
    WorkflowStates = 250,

    [JsonConfEditor(Label = "Conflict Resolution")]
    /// <summary>
    /// Group 'Conflict Resolution' when running in M-Files Web
    /// </summary>
    ConflictResolution = 260
  }

  /// <summary>
  /// First (200) and Last (399) bracket the named groups, whose values match the TaskBarGroup
  /// numbers from 205 to 260.
  /// </summary>
  public enum TaskBarGroupLocation
  {
    First = 200,
    Workspace = 205,
    General = 210,
    Assignments = 220,
    WorkflowActions = 230,
    DocumentCollections = 240,
    WorkflowStates = 250,
    ConflictResolution = 260,
    Last = 399
  }

}
