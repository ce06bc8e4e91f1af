using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Configuration;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.PeriodicTask
{
    /// <summary>
    /// Class processing rule - used to check task resolution, update periodic date, move to next workflow state...
    /// </summary>
    [DataContract(Namespace = "")]
    [MFWorkflow(RefMember = nameof(Workflow), AllowEmpty = true)]
    [JsonConfEditor(NameMember = nameof(TaskProcessingRule.RuleName))]
    public class TaskProcessingRule
    {
        /// <summary>
        /// Rule's name, shown in the configurator GUI. No functional impact.
        /// </summary>
        [DataMember(Order = 1), JsonConfEditor(IsRequired = true, HelpTextResourceId = nameof(TextResources.PeriodicTask_cTaskProcessingRule_pRuleName), Label = "Rule Name")]
        public string RuleName { get; set; }
        
        /// <summary>
        /// The object type the rule applies.
        /// </summary>
        [DataMember(Order = 2), MFObjType(), JsonConfEditor(HelpTextResourceId = nameof(TextResources.PeriodicTask_cTaskProcessingRule_pObjType), Label = "Object Type")]
        public MFIdentifier ObjType { get; set; }

        /// <summary>
        /// The object classes the rule applies to.
        /// </summary>
        [DataMember(Order = 3), MFClass(AllowEmpty = true), JsonConfEditor(HelpTextResourceId = nameof(TextResources.PeriodicTask_cTaskProcessingRule_pClasses))]
        public List<MFIdentifier> Classes { get; set; }

        /// <summary>
        /// The workflow that must match for the rule to be activated.
        /// If not set, any workflow applies.
        /// </summary>
        [DataMember(Order = 4), MFWorkflow(Required = false, AllowEmpty = true), JsonConfEditor(HelpTextResourceId = nameof(TextResources.PeriodicTask_cTaskProcessingRule_pWorkflow))]
        public MFIdentifier Workflow { get; set; }

        /// <summary>
        /// If true, period is calculated by incrementing the interval to the activation date and is not completion date dependent.
        /// Otherwise period starts from completion date.
        /// </summary>
        [DataMember(Order = 5), JsonConfEditor(HelpTextResourceId = nameof(TextResources.PeriodicTask_cTaskProcessingRule_pFixedPeriod), Label = "Fixed Period", DefaultValue = false)]
        public bool FixedPeriod { get; set; }

        /// <summary>
        /// When this state is entered, the task is resolved and processing rules are applied.
        /// </summary>
        [DataMember(Order = 6), MFState(AllowEmpty = true), JsonConfEditor(HelpTextResourceId = nameof(TextResources.PeriodicTask_cTaskProcessingRule_pRecalculateStates), Label = "Recalculate States")]
        public List<MFIdentifier> RecalculateStates { get; set; }

        /// <summary>
        /// When this transition is done, the task is resolved and processing rules are applied.
        /// </summary>
        [DataMember(Order = 8), MFStateTransition(AllowEmpty = true), JsonConfEditor(HelpTextResourceId = nameof(TextResources.PeriodicTask_cTaskProcessingRule_pForcedRecalculateTransitions), Label = "Forced Recalculate Transitions")]
        public List<MFIdentifier> ForcedRecalculateTransitions { get; set; }

        /// <summary>
        /// If these transitions are done, a new periodic task is created and processing rules are applied.
        /// </summary>
        [DataMember(Order = 9), MFStateTransition(AllowEmpty = true), JsonConfEditor(HelpTextResourceId = nameof(TextResources.PeriodicTask_cTaskProcessingRule_pCreateNewTaskTransitions), Label = "Create New Task Transitions")]
        public List<MFIdentifier> CreateNewTaskTransitions { get; set; }

        /// <summary>
        /// New task will have the same property values for these properties as the old task.
        /// </summary>
        [DataMember(Order = 10), MFPropertyDef(Required = false, AllowEmpty = true), JsonConfEditor(HelpTextResourceId = nameof(TextResources.PeriodicTask_cTaskProcessingRule_pNewTaskPreservedProperties), Label = "New Task Preserved Properties")]
        public List<MFIdentifier> NewTaskPreservedProperties { get; set; }

        /// <summary>
        /// New task will be moved to this state after it is created.
        /// </summary>
        [DataMember(Order = 11), MFState(AllowEmpty = true), JsonConfEditor(HelpTextResourceId = nameof(TextResources.PeriodicTask_cTaskProcessingRule_pNewTaskInitialState), Label = "New Task Initial State")]
        public MFIdentifier NewTaskInitialState { get; set; }

        /// <summary>
        /// Every identifier and list starts non-null so that validation can call Resolve and
        /// IsNullOrEmpty without a null check on a newly created rule.
        /// </summary>
        public TaskProcessingRule()
        {
            this.ObjType = new MFIdentifier();
            this.Workflow = new MFIdentifier();
            this.NewTaskInitialState = new MFIdentifier();
            // With FixedPeriod false, the next period starts from the completion date, so the
            // schedule drifts by however late each task is completed.
            this.FixedPeriod = false;
            this.Classes = new List<MFIdentifier>();
            this.RecalculateStates = new List<MFIdentifier>();
            this.ForcedRecalculateTransitions = new List<MFIdentifier>();
            this.CreateNewTaskTransitions = new List<MFIdentifier>();
            this.NewTaskPreservedProperties = new List<MFIdentifier>();
        }
    }
}
