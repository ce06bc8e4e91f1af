using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.Training
{
    /// <summary>
    /// Describes a Training Record object.
    /// </summary>
    [DataContract(Namespace = "")]
    public class TrainingRecordDefinition
        : TrainingObjectDefinition
    {
        /// <summary>
        /// The <see cref="MFIdentifier"/> for an unsharable property to store the assignment date.
        /// </summary>
        [MFPropertyDefAttribute(Required = false, Datatypes = new MFDataType[] { MFDataType.MFDatatypeDate })]
        public static MFIdentifier AssignmentDate = "M-Files.Training.AssignmentDate";

        /// <summary>
        /// The <see cref="MFIdentifier"/> for an unsharable property to store the due date.
        /// </summary>
        [MFPropertyDefAttribute(Required = false, Datatypes = new MFDataType[] { MFDataType.MFDatatypeDate })]
        public static MFIdentifier DueDate = "M-Files.Training.DueDate";

        /// <summary>
        /// The <see cref="MFIdentifier"/> for an unsharable property to store the start of validity.
        /// </summary>
        [MFPropertyDefAttribute(Required = false, Datatypes = new MFDataType[] { MFDataType.MFDatatypeDate })]
        public static MFIdentifier ValidFrom = "M-Files.Training.ValidFrom";

        /// <summary>
        /// The <see cref="MFIdentifier"/> for an unsharable property to store the end of validity.
        /// </summary>
        [MFPropertyDefAttribute(Required = false, Datatypes = new MFDataType[] { MFDataType.MFDatatypeDate })]
        public static MFIdentifier ValidUntil = "M-Files.Training.ValidUntil";

        /// <summary>
        /// The <see cref="MFIdentifier"/> for an unsharable property to store the relearning start date.
        /// </summary>
        [MFPropertyDefAttribute(Required = false, Datatypes = new MFDataType[] { MFDataType.MFDatatypeDate })]
        public static MFIdentifier RelearningStartDate = "M-Files.Training.RelearningStartDate";

        /// <summary>
        /// Hidden in the configuration editor and not validated, because a training record holds
        /// its own values rather than linking to a shared set.
        /// </summary>
        [DataMember(Order = 4)]
        [MFPropertyDef(AllowEmpty = true, Required = false, Validate = false, Datatypes = new MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeLookup, CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup })]
        [JsonConfEditor(ShowWhen = ".value", Hidden = true)]
        public override List<MFIdentifier> PropertyDef
        {
            // Overridden only to change the attributes; the value is stored exactly as in the base
            // definition.
            get;
            set;
        }

        /// <summary>
        /// An unshared property to store whether the training of user(s) is required.
        /// </summary>
        [DataMember(Order = 7)]
        [MFPropertyDef(Datatypes = new MFDataType[] { MFDataType.MFDatatypeBoolean })]
        [JsonConfEditor(HelpTextResourceId = "Training_cTrainingRecordDefinition_pRequired")]
        public MFIdentifier Required { get; set; }

        /// <summary>
        /// An unshared property to store whether the training of user(s) is complete.
        /// </summary>
        [DataMember(Order = 8)]
        [MFPropertyDef(Datatypes = new MFDataType[] { MFDataType.MFDatatypeBoolean })]
        [JsonConfEditor(HelpTextResourceId = "Training_cTrainingRecordDefinition_pComplete")]
        public MFIdentifier Complete { get; set; }
    }
}
