using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;


namespace CyviRel.ComplianceKit.ChangeRequest
{
    /// <summary>
    /// Version Control Class Configuration
    /// </summary>
    [JsonConfEditor(NameMember = "Class", ValueMember = "Class", HelpTextResourceId = "ChangeRequestHelpTextClass" )]
    [DataContract(Namespace = "")]
    public class VersionControlClassControlled
    {
        /// <summary>
        /// Is the configuration valid
        /// </summary>
        /// <param name="config"></param>
        /// <param name="validationResult"></param>
        /// <returns></returns>
        public bool IsValid(IConfiguration config, ValidationResultBase validationResult)
        {
            // Only a null Class is reported. Whether the class exists in the vault is not checked
            // here.
            bool isValid = true;

            if(Class == null)
            {
                // The missing value is reported against the whole configuration object that was
                // passed in, not against this entry.
                validationResult.MissingValue(config, "Class", true, true);
                isValid = false;
            }           
            return isValid;
        }

        /// <summary>
        /// Class in N-Files
        /// </summary>
        [DataMember(Order = 1)]
        [MFClass]
        [JsonConfEditor( HelpTextResourceId = "ChangeRequest_cVersionControlClassControlled_pClass")]
        public MFIdentifier Class { get; set; }

        /// <summary>
        /// Whether or not to prevent the creation of a new document without a CR in this selected class
        /// </summary>
        [DataMember(Order = 2)]
        [JsonConfEditor(DefaultValue = true, HelpTextResourceId = "ChangeRequest_cVersionControlClassControlled_pPreventNewDocumentCreationWithoutCR", Label = "Prevent New Document Creation Without CR")]
        public bool PreventNewDocumentCreationWithoutCR { get; set; }

        /// <summary>
        /// Constructors to allow easy initialization
        /// </summary>
        /// <param name="classID"></param>
        private VersionControlClassControlled()
        {
            PreventNewDocumentCreationWithoutCR = true;
        }
        public static implicit operator VersionControlClassControlled(long classID)
        {
            return new VersionControlClassControlled { Class = classID, PreventNewDocumentCreationWithoutCR = true};
        }
        public static implicit operator VersionControlClassControlled(int classID)
        {
            return new VersionControlClassControlled { Class = classID, PreventNewDocumentCreationWithoutCR = true };
        }
        public static implicit operator VersionControlClassControlled(string classAlias)
        {
            return new VersionControlClassControlled { Class = classAlias, PreventNewDocumentCreationWithoutCR = true };
        }
    }

    /// <summary>
    /// Change Request Class Configuration
    /// </summary>
    [DataContract(Namespace = "")]
    public class ChangeRequestConfiguration : ComplianceKitBasicConfiguration
    {
        /// <summary>
        /// Delegate For Status Change Events
        /// </summary>
        /// <param name="cr"></param>
        /// <param name="newStatus"></param>
        public delegate void ChangeRequestStatusDelegate(ChangeRequest cr, ChangeRequestStatus newStatus);

        /// <summary>
        /// Before Change Request Status Change Event
        /// </summary>
        public event ChangeRequestStatusDelegate BeforeChangeRequestStatusChanged;

        /// <summary>
        /// After Change Request Status Change Event
        /// </summary>
        public event ChangeRequestStatusDelegate AfterChangeRequestStatusChanged;

        /// <summary>
        /// Fires the Before Status Change Event
        /// </summary>
        public void BeforeChangeRequestStatusChange(ChangeRequest cr,ChangeRequestStatus newStatus)
        {
            // Handlers are optional. With none attached, raising the event does nothing. A handler
            // that throws stops the check-in at that point.
            if (this.BeforeChangeRequestStatusChanged != null)
            {
                this.BeforeChangeRequestStatusChanged(cr, newStatus);
            }
        }

        /// <summary>
        /// Fires the After Status Change Event
        /// </summary>
        public void AfterChangeRequestStatusChange(ChangeRequest cr, ChangeRequestStatus newStatus)
        {
            if (this.AfterChangeRequestStatusChanged != null)
            {
                this.AfterChangeRequestStatusChanged(cr, newStatus);
            }
        }
         
        /// <summary>
        /// Getter For Classes Dictionary (for extensibility)
        /// </summary>
        [DataMember(Order = 2)]
        public ChangeRequestClassCollection Classes { get; set; }

        /// <summary>
        /// Whether or not auto-completing CRs should auto-complete child CRs
        /// </summary>
        [JsonConfEditor(DefaultValue = false, HelpTextResourceId = "ChangeRequest_pAutoCompleteChildCRs", Label = "Auto Complete Child CRs")]
        [DataMember(Order = 3)]
        public bool AutoCompleteChildCRs { get; set; }

        /// <summary>
        /// Whether or not auto-completing CRs should auto-approve child CRs
        /// </summary>
        [JsonConfEditor(DefaultValue = false, HelpTextResourceId = "ChangeRequest_pAutoApproveChildCRs", Label = "Auto Approve Child CRs")]
        [DataMember(Order = 5)]
        public bool AutoApproveChildCRs { get; set; }

        /// <summary>
        /// Property value mapping for specific termenologies
        /// </summary>
        [JsonConfEditor(Label= "Value List Mappings", ChildName = "Value List Mapping")]
        [DataMember(Order = 6)]
        public List<ValueListMapping> ValueLists { get; set; }

        /// <summary>
        /// Delay before auto-complete attempts in versioning events
        /// </summary>
        [JsonConfEditor(DefaultValue = 3, HelpTextResourceId = "ChangeRequest_pAutoCompleteDelayIndex", Label = "Auto Complete Delay Index")]
        [DataMember(Order = 4)]
        public int AutoCompleteDelayIndex { get; set; }


        /// <summary>
        /// Mappings between VC branches and specific object types
        /// </summary>
        [JsonConfEditor(Label = "Version Control Branch Mappings", ChildName = "Branch Mapping")]
        [DataMember(Order = 7)]
        public List<BranchMappings> VersionControlBranchMappings { get; set; }

        /// <summary>
        /// Classes placed under version control
        /// </summary>
        [JsonConfEditor(Label = "Version Controlled Classes", ChildName = "Version Controlled Class")]
        [DataMember(Order = 8)]
        public List<VersionControlClassControlled> VersionControlledClasses { get; set; }

        /// <summary>
        /// Constructor for a new Change Request Configuration
        /// </summary>
        public ChangeRequestConfiguration()
        {
            AutoCompleteDelayIndex = 3;
            // Collections start empty rather than null, so callers and IsValid can enumerate them
            // without a null check. A deserialized null would replace them.
            this.Classes = new ChangeRequestClassCollection();
            this.ValueLists = new List<ValueListMapping>();
            this.VersionControlBranchMappings = new List<BranchMappings>();
            this.VersionControlledClasses = new List<VersionControlClassControlled>();
        }

        /// <summary>
        /// Checks is the configuration is valid
        /// </summary>
        /// <param name="validationResult"></param>
        /// <returns></returns>
        public bool IsValid(ValidationResultBase validationResult)
        {
            bool isValid = true;

            foreach (var curVcClass in VersionControlledClasses)
            {
                // A null entry makes the configuration invalid but adds no message to
                // validationResult.
                if (curVcClass != null)
                {
                    // Every entry is checked, even after a failure, so all missing classes are
                    // reported in one pass.
                    if (!curVcClass.IsValid(this, validationResult))
                    {
                        isValid = false;
                    }
                }
                else
                {
                    isValid = false;
                }
            }
            return isValid;
        }
    }
}
