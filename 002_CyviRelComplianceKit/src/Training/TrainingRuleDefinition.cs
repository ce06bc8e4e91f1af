using System.Linq;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonAdaptor;

namespace CyviRel.ComplianceKit.Training
{
    /// <summary>
    /// Describes a Training Rule object.
    /// </summary>
    [DataContract(Namespace = "")]
    public class TrainingRuleDefinition
        : TrainingObjectDefinition
    {
        /// <summary>
        /// Property definition for the grace period.
        /// </summary>
        /// <remarks>
        /// Grace period allows the user to postpone taking the training from the date that they 
        /// have been assigned to a rule.
        /// </remarks>
        [MFPropertyDef(Required = false, Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeInteger })]
        public static MFIdentifier GracePeriod = "M-Files.Training.GracePeriod";

        /// <summary>
        /// Proeprty definition specifying the time uinit tot he grace period. 
        /// </summary>

        [MFPropertyDef(Required = false, ValueList = "M-Files.ComplianceKit.TimeUnits", Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeLookup })]
        public static MFIdentifier GracePeriodTimeUnit = "M-Files.Training.GracePeriodTimeUnit";
        
        /// <summary>
        /// Property definition for the compliance period.
        /// </summary>
        /// <remarks>
        /// Compliance period specifies how soon a user should take re-learn when assigned to a rule.
        /// </remarks>
        [MFPropertyDef(Required = false, Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeInteger })]
        public static MFIdentifier ValidityPeriod = "M-Files.Training.ValidityPeriod";

        /// <summary>
        /// Property definition specifying the time unit for the compliance period.
        /// </summary>
        [MFPropertyDef(Required = false, ValueList = "M-Files.ComplianceKit.TimeUnits", Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeLookup })]
        public static MFIdentifier ValidityPeriodTimeUnit = "M-Files.Training.ValidityPeriodTimeUnit";
        
    }
}
