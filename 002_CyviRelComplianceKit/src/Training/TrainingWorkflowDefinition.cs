using System;
using CyviRel.VAF.Configuration;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration.JsonAdaptor;

namespace CyviRel.ComplianceKit.Training
{
    /// <summary>
    /// Training workflow configuration.
    /// </summary>
    [DataContract(Namespace = "")]
    [MFWorkflow]
    [JsonConfEditor(NameMember = "Workflow")]
    public class TrainingWorkflowDefinition
    {
        /// <summary>
        /// An <see cref="MFIdentifier"/> for the training record workflow in the vault.
        /// </summary>
        [DataMember(Order = 7)]
        [JsonConfEditor(HelpTextResourceId = "Training_cTrainingWorkflowDefinition_pWorkflow")]
        public virtual MFIdentifier Workflow { get; set; }

        /// <summary>
        /// Array of <see cref="MFIdentifier"/>s for the workflow states.
        /// </summary>
        [DataMember(Order = 8)]
        [MFState]
        [JsonConfEditor(HelpTextResourceId = "Training_cTrainingWorkflowDefinition_pNotRequiredStates", Label = "Not Required States")]
        public virtual MFIdentifier[] NotRequiredStates { get; set; }

        /// <summary>
        /// Array of <see cref="MFIdentifier"/>s for the Pending States.
        /// </summary>
        [DataMember(Order = 9)]
        [MFState]
        [JsonConfEditor(HelpTextResourceId = "Training_cTrainingWorkflowDefinition_pPendingStates", Label = "Pending States")]
        public virtual MFIdentifier[] PendingStates { get; set; }
        
        /// <summary>
        /// Array of <see cref="MFIdentifier"/>s for the valid states.
        /// </summary>
        [DataMember(Order = 10)]
        [MFState]
        [JsonConfEditor(HelpTextResourceId = "Training_cTrainingWorkflowDefinition_pValidStates", Label = "Valid States")]
        public virtual MFIdentifier[] ValidStates { get; set; }

        /// <summary>
        /// Array of <see cref="MFIdentifier"/>s for the ExpirationPending states.
        /// </summary>
        [DataMember(Order = 11)]
        [MFState(AllowEmpty = true)]
        [JsonConfEditor(HelpTextResourceId = "Training_cTrainingWorkflowDefinition_pExpirationPendingStates", Label = "Expiration Pending States")]
        public virtual MFIdentifier[] ExpirationPendingStates { get; set; }

        /// <summary>
        /// Array of <see cref="MFIdentifier"/>s for the ExpiredStates.
        /// </summary>
        [DataMember(Order = 12)]
        [MFState]
        [JsonConfEditor(HelpTextResourceId = "Training_cTrainingWorkflowDefinition_pExpiredStates", Label = "Expired States")]
        public virtual MFIdentifier[] ExpiredStates { get; set; }

        /// <summary>
        /// Array of <see cref="MFIdentifier"/>s for the NeverLearnedStates.
        /// </summary>
        [DataMember(Order = 13)]
        [MFState]
        [JsonConfEditor(HelpTextResourceId = "Training_cTrainingWorkflowDefinition_pNeverLearnedStates", Label = "Never Learned States")]
        public virtual MFIdentifier[] NeverLearnedStates { get; set; }
    }
}
