using CyviRel.VAF.Configuration;

namespace CyviRel.ComplianceKit.ObjectCreator.Enum
{
  //Using the underscores because in the built in we also use the underscores in the object names so if we changed in here we can keep it in sync
  public enum ComplianceIcon
  {
    /// <summary>
    /// Member names use lowercase and underscores to stay in sync with the built-in object names,
    /// so renaming one can break that pairing.
    /// </summary>
    action,
    approval,
    approved,
    asset,
    assignment,
    audit,
    back,
    capa,
    change_request,
    company,
    conditional,
    conflict,
    deviation,
    document,
    document_collection,
    document_type,
    electronic_signature,
    equipment_model,
    group_member,
    mandatory_rule,
    overlay,
    pdf_processing_instruction,
    person,
    progress,
    project,
    quiz,
    rejected,
    reviewtask,
    start,
    status_yellow,
    training,
    training_record,
    vault_green,
    workflow
  }

}
