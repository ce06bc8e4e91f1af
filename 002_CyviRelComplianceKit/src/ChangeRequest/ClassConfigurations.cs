using System.Runtime.Serialization;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Domain.Dashboards;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.ChangeRequest
{
    /// <summary>
    /// Retire Controlled Document CR Type Configuration
    /// </summary>
    [DataContract(Namespace = "")]
    public class RetireControlledDocumentClassConfiguration : IChangeRequestClassConfiguration
    {
        /// <summary>
        /// Getter for the CR class
        /// </summary>
        [DataMember(Order = 1)]
        [MFClass(AssociatedProperties = new object[] { "M-Files.ChangeRequest.ControlledDocument", "M-Files.ChangeRequest.AffectedWorkingCopies", "M-Files.ChangeRequest.AffectedReleasedVersions", "M-Files.ChangeRequest.ChangeRequestStatuses" })]
        [JsonConfEditor(HelpTextResourceId = "ChangeRequest_cRetireControlledDocumentClassConfiguration_pClass")]
        public MFIdentifier Class { get; set; }

        /// <summary>
        /// Getter for the CR type
        /// </summary>
        [MFSkip]
        public System.Type Type
        {
            get
            {
                return typeof(RetireControlledDocumentChangeRequest);
            }
        }

        /// <summary>
        /// Can CR be automatically completed (applicable when documents are not released)
        /// </summary>
        [DataMember(Order = 2)]
        [JsonConfEditor(HelpTextResourceId = "ChangeRequest_cRetireControlledDocumentClassConfiguration_pAutoComplete")]
        public bool AutoComplete { get; set; }

        /// <summary>
        /// Converters for different input data
        /// </summary>
        /// <param name="classID"></param>
        public static implicit operator RetireControlledDocumentClassConfiguration(long classID)
        {
            // The implicit conversions let a class ID or alias stand in for a full configuration.
            // AutoComplete then keeps its default of false.
            return new RetireControlledDocumentClassConfiguration { Class = classID };
        }
        public static implicit operator RetireControlledDocumentClassConfiguration(int classID)
        {
            return new RetireControlledDocumentClassConfiguration { Class = classID };
        }
        public static implicit operator RetireControlledDocumentClassConfiguration(string classID)
        {
            return new RetireControlledDocumentClassConfiguration { Class = classID };
        }
    }

    /// <summary>
    /// Retire Working Copy Object Configuration
    /// </summary>
    [DataContract(Namespace = "")]
    public class RetireWorkingCopyClassConfiguration : IChangeRequestClassConfiguration
    {
        /// <summary>
        /// Getter for the CR class
        /// </summary>
        [DataMember(Order = 1)]
        [MFClass(AssociatedProperties = new object[] { "M-Files.ChangeRequest.TargetWorkingCopy", "M-Files.ChangeRequest.AffectedWorkingCopies", "M-Files.ChangeRequest.AffectedReleasedVersions", "M-Files.ChangeRequest.ChangeRequestStatuses" })]
        [JsonConfEditor(HelpTextResourceId = "ChangeRequest_cRetireWorkingCopyClassConfiguration_pClass")]
        public MFIdentifier Class { get; set; }

        /// <summary>
        /// Getter for the CR type
        /// </summary>
        [MFSkip]
        public System.Type Type
        {
            get
            {
                return typeof(RetireWorkingCopyChangeRequest);
            }
        }

        /// <summary>
        /// Can CR be automatically completed (applicable when documents are not released)
        /// </summary>
        [DataMember(Order = 2)]
        [JsonConfEditor(HelpTextResourceId = "ChangeRequest_cRetireWorkingCopyClassConfiguration_pAutoComplete")]
        public bool AutoComplete { get; set; }

        /// <summary>
        /// Converters for different input data
        /// </summary>
        /// <param name="classID"></param>
        public static implicit operator RetireWorkingCopyClassConfiguration(long classID)
        {
            return new RetireWorkingCopyClassConfiguration { Class = classID };
        }
        public static implicit operator RetireWorkingCopyClassConfiguration(int classID)
        {
            return new RetireWorkingCopyClassConfiguration { Class = classID };
        }
        public static implicit operator RetireWorkingCopyClassConfiguration(string classID)
        {
            return new RetireWorkingCopyClassConfiguration { Class = classID };
        }
    }

    /// <summary>
    /// New Controlled Document Type Configuration
    /// </summary>
    [DataContract(Namespace = "")]
    [JsonConfEditor(NameMember = "Class")]
    public class NewControlledDocumentClassConfiguration : IChangeRequestClassConfiguration
    {
        /// <summary>
        /// Getter for the CR class
        /// </summary>
        [DataMember(Order = 1)]
        [MFClass(AssociatedProperties = new object[] { "M-Files.ChangeRequest.AffectedWorkingCopies", "M-Files.ChangeRequest.AffectedReleasedVersions", "M-Files.ChangeRequest.ChangeRequestStatuses" })]
        [JsonConfEditor(HelpTextResourceId = "ChangeRequest_cNewControlledDocumentClassConfiguration_pClass")]
        public MFIdentifier Class { get; set; }

        /// <summary>
        /// Getter for the CR type
        /// </summary>
        [MFSkip]
        public System.Type Type
        {
            get
            {
                return typeof(NewControlledDocumentChangeRequest);
            }
        }

        /// <summary>
        /// Can CR be automatically completed (applicable when documents are not released)
        /// </summary>
        [DataMember(Order = 2)]
        [JsonConfEditor(HelpTextResourceId = "ChangeRequest_cNewControlledDocumentClassConfiguration_pAutoComplete", Label = "Auto Complete")]
        public bool AutoComplete { get; set; }

        /// <summary>
        /// Converters for different input data
        /// </summary>
        /// <param name="classID"></param>
        public static implicit operator NewControlledDocumentClassConfiguration(long classID)
        {
            return new NewControlledDocumentClassConfiguration { Class = classID };
        }
        public static implicit operator NewControlledDocumentClassConfiguration(int classID)
        {
            return new NewControlledDocumentClassConfiguration { Class = classID };
        }
        public static implicit operator NewControlledDocumentClassConfiguration(string classID)
        {
            return new NewControlledDocumentClassConfiguration { Class = classID };
        }
    }

    /// <summary>
    /// Version Working Copy Object Configuration
    /// </summary>
    [DataContract(Namespace = "")]
    public class VersionWorkingCopyClassConfiguration : IChangeRequestClassConfiguration
    {
        /// <summary>
        /// Getter for the CR class
        /// </summary>
        [DataMember(Order = 1)]
        [MFClass(AssociatedProperties = new object[] { "M-Files.ChangeRequest.TargetWorkingCopy", "M-Files.ChangeRequest.AffectedWorkingCopies", "M-Files.ChangeRequest.AffectedReleasedVersions", "M-Files.ChangeRequest.ChangeRequestStatuses" })]
        [JsonConfEditor(HelpTextResourceId = "ChangeRequest_cVersionWorkingCopyClassConfiguration_pClass")]
        public MFIdentifier Class { get; set; }

        /// <summary>
        /// Getter for the CR type
        /// </summary>
        [MFSkip]
        public System.Type Type
        {
            get
            {
                return typeof(VersionWorkingCopyChangeRequest);
            }
        }

        /// <summary>
        /// Can CR be automatically completed (applicable when documents are not released)
        /// </summary>
        [DataMember(Order = 2)]
        [JsonConfEditor(HelpTextResourceId = "ChangeRequest_cVersionWorkingCopyClassConfiguration_pAutoComplete")]
        public bool AutoComplete { get; set; }

        /// <summary>
        /// Converters for different input data
        /// </summary>
        /// <param name="classID"></param>
        public static implicit operator VersionWorkingCopyClassConfiguration(long classID)
        {
            return new VersionWorkingCopyClassConfiguration { Class = classID };
        }
        public static implicit operator VersionWorkingCopyClassConfiguration(int classID)
        {
            return new VersionWorkingCopyClassConfiguration { Class = classID };
        }
        public static implicit operator VersionWorkingCopyClassConfiguration(string classID)
        {
            return new VersionWorkingCopyClassConfiguration { Class = classID };
        }
    }

    /// <summary>
    /// New Working Copy Object Configuration
    /// </summary>
    [DataContract(Namespace = "")]
    public class NewWorkingCopyClassConfiguration : IChangeRequestClassConfiguration
    {
        /// <summary>
        /// Getter for the CR class
        /// </summary>
        [DataMember(Order = 1)]
        [MFClass(AssociatedProperties = new object[] { "M-Files.ChangeRequest.TargetWorkingCopy", "M-Files.ChangeRequest.AffectedWorkingCopies", "M-Files.ChangeRequest.AffectedReleasedVersions", "M-Files.ChangeRequest.ChangeRequestStatuses" })]
        [JsonConfEditor(HelpTextResourceId = "ChangeRequest_cNewWorkingCopyClassConfiguration_pClass")]
        public MFIdentifier Class { get; set; }

        /// <summary>
        /// Getter for the CR type
        /// </summary>
        [MFSkip]
        public System.Type Type
        {
            get
            {
                return typeof(NewWorkingCopyChangeRequest);
            }
        }

        /// <summary>
        /// Can CR be automatically completed (applicable when documents are not released)
        /// </summary>
        [DataMember(Order = 2)]
        [JsonConfEditor(HelpTextResourceId = "ChangeRequest_cNewWorkingCopyClassConfiguration_pAutoComplete")]
        public bool AutoComplete { get; set; }

        /// <summary>
        /// Converters for different input data
        /// </summary>
        /// <param name="classID"></param>
        public static implicit operator NewWorkingCopyClassConfiguration(long classID)
        {
            return new NewWorkingCopyClassConfiguration { Class = classID };
        }
        public static implicit operator NewWorkingCopyClassConfiguration(int classID)
        {
            return new NewWorkingCopyClassConfiguration { Class = classID };
        }
        public static implicit operator NewWorkingCopyClassConfiguration(string classID)
        {
            return new NewWorkingCopyClassConfiguration { Class = classID };
        }
    }

    /// <summary>
    /// Modify Controlled Document Object Configuration
    /// </summary>
    [DataContract(Namespace = "")]
    public class ModifyControlledDocumentClassConfiguration : IChangeRequestClassConfiguration
    {
        /// <summary>
        /// Getter for the CR class
        /// </summary>
        [DataMember(Order = 1)]
        [MFClass(AssociatedProperties = new object[] { "M-Files.ChangeRequest.ControlledDocument", "M-Files.ChangeRequest.AffectedReleasedVersions", "M-Files.ChangeRequest.ChangeRequestStatuses" })]
        [JsonConfEditor(HelpTextResourceId = "ChangeRequest_cModifyControlledDocumentClassConfiguration_pClass")]
        public MFIdentifier Class { get; set; }

        /// <summary>
        /// Getter for the CR type
        /// </summary>
        [MFSkip]
        public System.Type Type
        {
            get
            {
                return typeof(ModifyControlledDocumentChangeRequest);
            }
        }

        /// <summary>
        /// Can CR be automatically completed (applicable when documents are not released)
        /// </summary>
        public bool AutoComplete
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Whether or not to use specific properties
        /// </summary>
        [DataMember(Order = 2)]
        [JsonConfEditor(HelpTextResourceId = "ChangeRequest_cModifyControlledDocumentClassConfiguration_pUseSpecificProperties")]
        public bool UseSpecificProperties { get; set; }
        
        /// <summary>
        /// Getter for specific properties stored on the CR to show as extra metadata on CRs
        /// </summary>
        [MFPropertyDef(Required = false, AllowEmpty = true)]
        [DataMember(Order = 3)]
        [JsonConfEditor(HelpTextResourceId = "ChangeRequest_cModifyControlledDocumentClassConfiguration_pSpecificProperties")]
        public MFIdentifier[] SpecificProperties { get; set; }

        /// <summary>
        /// Converters for different input data
        /// </summary>
        /// <param name="classID"></param>
        public static implicit operator ModifyControlledDocumentClassConfiguration(long classID)
        {
            // A configuration created by conversion has UseSpecificProperties false and
            // SpecificProperties null.
            return new ModifyControlledDocumentClassConfiguration { Class = classID };
        }
        public static implicit operator ModifyControlledDocumentClassConfiguration(int classID)
        {
            return new ModifyControlledDocumentClassConfiguration { Class = classID };
        }
        public static implicit operator ModifyControlledDocumentClassConfiguration(string classID)
        {
            return new ModifyControlledDocumentClassConfiguration { Class = classID };
        }
    }


    


}
