/*
 * Defines the assignment permission settings kept in the configuration and shown in its editor.
 * AssignmentPermissions holds one nullable BooleanOptions per permission, and
 * AssignmentClassPermissions ties such a set to one assignment class. The upgrade action in this
 * document fills these objects by reflection from registry values whose names match the property
 * names. It then writes them back as JSON under AssignmentClassPermissions.
 */
using System;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Common;
using System.Runtime.Serialization;
using CyviRel.ComplianceKit.Resources;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.Utilities
{
    /// <summary>
    /// Every public property here is picked up by reflection in the upgrade action and matched
    /// against a registry value of the same name. A renamed property therefore loses its registry
    /// mapping, and an added one gets matched too.
    /// </summary>
    [DataContract]
    [JsonConfEditor(Label = "Assignment Permissions")]
    public class AssignmentPermissions
    {
        /// <summary>
        /// Nullable with EmitDefaultValue false: null means not set and is left out of the
        /// serialized data, while the editor offers Yes as the default. During upgrade, a null here
        /// with a matching registry value makes IsUpgradeRequired return true.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(DefaultValue = BooleanOptions.Yes, HelpTextResourceId = nameof(TextResources.Utilities_cAssignmentPermissions_pCanAddNewAssignees), Label = "Can Add New Assignees")]
        public BooleanOptions? CanAddNewAssignees { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(DefaultValue = BooleanOptions.Yes, HelpTextResourceId = nameof(TextResources.Utilities_cAssignmentPermissions_pCanChangeAssignees), Label = "Can Change Assignees")]
        public BooleanOptions? CanChangeAssignees { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(DefaultValue = BooleanOptions.Yes, HelpTextResourceId = nameof(TextResources.Utilities_cAssignmentPermissions_pCanDelegateSelf), Label = "Can Delegate Self")]
        public BooleanOptions? CanDelegateSelf { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(DefaultValue = BooleanOptions.Yes, HelpTextResourceId = nameof(TextResources.Utilities_cAssignmentPermissions_pCanDelegateSubstitutedBy), Label = "Can Delegate Substituted By")]
        public BooleanOptions? CanDelegateSubstitutedBy { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(DefaultValue = BooleanOptions.Yes, HelpTextResourceId = nameof(TextResources.Utilities_cAssignmentPermissions_pCanRemoveAssignees), Label = "Can Remove Assignees")]
        public BooleanOptions? CanRemoveAssignees { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(DefaultValue = BooleanOptions.Yes, HelpTextResourceId = nameof(TextResources.Utilities_cAssignmentPermissions_pCanRemoveSelf), Label = "Can Remove Self")]
        public BooleanOptions? CanRemoveSelf { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(DefaultValue = BooleanOptions.Yes, HelpTextResourceId = nameof(TextResources.Utilities_cAssignmentPermissions_pCanRemoveSubstitutedBy), Label = "Can Remove Substituted By")]
        public BooleanOptions? CanRemoveSubstitutedBy { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(DefaultValue = BooleanOptions.Yes, HelpTextResourceId = nameof(TextResources.Utilities_cAssignmentPermissions_pCanCompleteOnBehalfOfAssignee), Label = "Can Complete On Behalf Of Assignee")]
        public BooleanOptions? CanCompleteOnBehalfOfAssignee { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(DefaultValue = BooleanOptions.Yes, HelpTextResourceId = nameof(TextResources.Utilities_cAssignmentPermissions_pCanCompleteSubstitutedBy), Label = "Can Complete Substituted By")]
        public BooleanOptions? CanCompleteSubstitutedBy { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(DefaultValue = BooleanOptions.Yes, HelpTextResourceId = nameof(TextResources.Utilities_cAssignmentPermissions_pCanRevertAssigneeCompletion), Label = "Can Revert Assignee Completion")]
        public BooleanOptions? CanRevertAssigneeCompletion { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(DefaultValue = BooleanOptions.Yes, HelpTextResourceId = nameof(TextResources.Utilities_cAssignmentPermissions_pCanRevertSelf), Label = "Can Revert Self")]
        public BooleanOptions? CanRevertSelf { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(DefaultValue = BooleanOptions.Yes, HelpTextResourceId = nameof(TextResources.Utilities_cAssignmentPermissions_pCanRevertSubstitutedBy), Label = "Can Revert Substituted By")]
        public BooleanOptions? CanRevertSubstitutedBy { get; set; }

        /// <summary>
        /// The CreatedByUser properties follow the same nullable, omitted-when-null pattern and
        /// take part in the same name-based registry upgrade as the rest.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(DefaultValue = BooleanOptions.Yes, HelpTextResourceId = nameof(TextResources.Utilities_cAssignmentPermissions_pCreatedByUserCanAddNewAssignees), Label = "Created By User Can Add New Assignees")]
        public BooleanOptions? CreatedByUserCanAddNewAssignees { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(DefaultValue = BooleanOptions.Yes, HelpTextResourceId = nameof(TextResources.Utilities_cAssignmentPermissions_pCreatedByUserCanChangeAssignees), Label = "Created By User Can Change Assignees")]
        public BooleanOptions? CreatedByUserCanChangeAssignees { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(DefaultValue = BooleanOptions.Yes, HelpTextResourceId = nameof(TextResources.Utilities_cAssignmentPermissions_pCreatedByUserCanRemoveAssignees), Label = "Created By User Can Remove Assignees")]
        public BooleanOptions? CreatedByUserCanRemoveAssignees { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(DefaultValue = BooleanOptions.Yes, HelpTextResourceId = nameof(TextResources.Utilities_cAssignmentPermissions_pCreatedByUserCanCompleteOnBehalfOfAssignee), Label = "Created By User Can Complete On Behalf Of Assignee")]
        public BooleanOptions? CreatedByUserCanCompleteOnBehalfOfAssignee { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(DefaultValue = BooleanOptions.Yes, HelpTextResourceId = nameof(TextResources.Utilities_cAssignmentPermissions_pCreatedByUserCanRevertAssigneeCompletion), Label = "Created By User Can Revert Assignee Completion")]
        public BooleanOptions? CreatedByUserCanRevertAssigneeCompletion { get; set; }
    }

    /// <summary>
    /// One configured entry per assignment class, which the editor labels by its Class value
    /// through NameMember. The upgrade action finds the entries for a class by comparing Class.ID
    /// with the vault class ID.
    /// </summary>
    [DataContract]
    [JsonConfEditor(Label = "Assignment Class Permissions", NameMember = nameof(Class))]
    public class AssignmentClassPermissions
    {
        /// <summary>
        /// MFClass restricts this to classes of the built-in assignment object type; the upgrade
        /// builds it from the class ID and resolves it against the vault.
        /// </summary>
        [DataMember(Order = 1)]
        [MFClass(ObjectType = (int)MFBuiltInObjectType.MFBuiltInObjectTypeAssignment)]
        public MFIdentifier Class { get; set; }

        /// <summary>
        /// An entry whose permissions object is absent does not count as configuring its class
        /// during upgrade, so registry values are still copied into a separate new entry.
        /// </summary>
        [DataMember(Order = 2)]
        [JsonConfEditor(IsRequired = true, Label = "Assignment Permissions")]
        public AssignmentPermissions AssignmentPermissions { get; set; }
    }
}
