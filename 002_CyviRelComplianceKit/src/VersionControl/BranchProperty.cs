/*
 * A configuration entry that a JSON configuration editor can show, made of a name, a description,
 * a required translatable action, a property definition, an empty-value flag, an initial value
 * with an optional source property, and a workflow. DataMember orders fix the serialized field
 * order, and each JsonConfEditor attribute supplies help text and, for some fields, a label.
 */
using CyviRel.VAF.Configuration;
using CyviRel.ComplianceKit.Resources;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.VersionControl
{
    [DataContract(Namespace = "")]
    [JsonConfEditor(HelpTextResourceId = nameof(TextResources.VersionControl_cBranchProperty))]
    public class BranchProperty
    {
        public BranchProperty()
        {
            // New instances start with empty values not allowed, so a fresh entry has this set to
            // false until configuration sets it otherwise.
            this.AllowEmpty = false;
        }

        [DataMember(Order = 1)]
        [JsonConfEditor(HelpTextResourceId = nameof(TextResources.VersionControl_cBranchProperty_pName))]
        public string Name { get; set; }

        [DataMember(Order = 2)]
        [JsonConfEditor(HelpTextResourceId = nameof(TextResources.VersionControl_cBranchProperty_pDescription))]
        public string Description { get; set; }

        [DataMember(Order = 3)]
        [JsonConfEditor(IsRequired = true, HelpTextResourceId = nameof(TextResources.VersionControl_cBranchProperty_pAction))]
        public TranslatableContent Action { get; set; }

        [DataMember(Order = 4)]
        [MFPropertyDef]
        [JsonConfEditor(HelpTextResourceId = nameof(TextResources.VersionControl_cBranchProperty_pAction))]
        public MFIdentifier PropertyDef { get; set; }

        [DataMember(Order = 5)]
        [JsonConfEditor(HelpTextResourceId = nameof(TextResources.VersionControl_cBranchProperty_pAction), Label = "Allow Empty")]
        public bool AllowEmpty { get; set; }

        /// <summary>
        /// Typed as object but edited as a plain string through the TypeEditor setting.
        /// </summary>
        [DataMember(Order = 6)]
        [JsonConfEditor(TypeEditor = "string", HelpTextResourceId = nameof(TextResources.VersionControl_cBranchProperty_pInitialValue), Label = "Initial Value")]
        public object InitialValue { get; set; }

        /// <summary>
        /// Order 8 puts Workflow after InitialValueSource (Order 7) in serialized output, even
        /// though it is declared first.
        /// </summary>
        [DataMember(Order = 8)]
        [JsonConfEditor(HelpTextResourceId = nameof(TextResources.VersionControl_cBranchProperty_pWorkflow))]
        [MFWorkflow]
        public MFIdentifier Workflow { get; set; }

        /// <summary>
        /// EmitDefaultValue false leaves this out of the output when it is null, and the attribute
        /// marks the property reference as optional and allowed to be empty.
        /// </summary>
        [DataMember(Order = 7, EmitDefaultValue = false)]
        [MFPropertyDef(Required = false, AllowEmpty = true)]
        [JsonConfEditor(HelpTextResourceId = nameof(TextResources.VersionControl_cBranchProperty_pInitialValueSource), Label = "Initial Value Source")]
        public MFIdentifier InitialValueSource { get; set; }
    }
}
