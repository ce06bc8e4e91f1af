using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonAdaptor;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.PeriodicTask
{
    /// <summary>
    /// Initial task creation rule decribes the creation conditions for the first periodic task that triggers the periodic task cycle.
    /// </summary>
    [DataContract(Namespace = "")]
    [MFWorkflow(RefMember = nameof(Workflow), AllowEmpty = true)]
    [JsonConfEditor(NameMember = nameof(InitialTaskCreationRule.RuleName))]
    public class InitialTaskCreationRule
    {
        /// <summary>
        /// Rule name, this is shown in the configurator GUI, no functional impact.
        /// </summary>
        [DataMember(Order = 1), JsonConfEditor(IsRequired = true, HelpTextResourceId = nameof(TextResources.PeriodicTask_cInitialTaskCreationRule_pRuleName), Label = "Rule Name")]
        public string RuleName { get; set; }

        /// <summary>
        /// This creation is run if one of the objects in the target vault fullfills this filter criteria.
        /// </summary>
        [DataMember(Order = 2), JsonConfSearchConditionsJAEditor(IsRequired = true, HelpTextResourceId = nameof(TextResources.PeriodicTask_cInitialTaskCreationRule_pTriggeringFilterConditions), Label = "Triggering Conditions")]
        public SearchConditionsJA TriggeringFilterConditions { get; set; }

        /// <summary>
        /// Object class of the periodic task
        /// </summary>
        [DataMember(Order = 3), MFClass(), JsonConfEditor(HelpTextResourceId = nameof(TextResources.PeriodicTask_cInitialTaskCreationRule_pClass))]
        public MFIdentifier Class { get; set; }

        /// <summary>
        /// Workflow of the periodic task
        /// </summary>
        [DataMember(Order = 4), MFWorkflow(Required = false, AllowEmpty = true), JsonConfEditor(HelpTextResourceId = nameof(TextResources.PeriodicTask_cInitialTaskCreationRule_pWorkflow))]
        public MFIdentifier Workflow { get; set; }

        /// <summary>
        /// Initial workflow state of the periodic task
        /// </summary>
        [DataMember(Order = 5), MFState(Required = false, AllowEmpty = true), JsonConfEditor(HelpTextResourceId = nameof(TextResources.PeriodicTask_cInitialTaskCreationRule_pInitialState), Label = "Initial State")]
        public MFIdentifier InitialState { get; set; }

        /// <summary>
        /// This property from the triggering object will be used as the reference when creating the initial periodic task (not mandatory).
        /// </summary>
        [DataMember(Order = 6), MFPropertyDef(Required = false, AllowEmpty = true, Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeLookup, CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup }), JsonConfEditor(HelpTextResourceId = nameof(TextResources.PeriodicTask_cInitialTaskCreationRule_pReferenceProperty), Label = "Reference Property")]
        public MFIdentifier ReferenceProperty { get; set; }

        /// <summary>
        /// Name format of the periodic task
        /// </summary>
        [DataMember(Order = 7), JsonConfEditor(IsRequired = true, HelpTextResourceId = nameof(TextResources.PeriodicTask_cInitialTaskCreationRule_pNameFormat), Label = "Name Format")]
        public string NameFormat { get; set; }

        /// <summary>
        /// Time between frequencies
        /// </summary>
        [DataMember(Order = 8), JsonConfEditor(IsRequired = true, HelpTextResourceId = nameof(TextResources.PeriodicTask_cInitialTaskCreationRule_pInterval))]
        public int Interval { get; set; }

        /// <summary>
        /// Time unit of the interval
        /// </summary>
        [DataMember(Order = 9), MFValueListItem(ValueList = "M-Files.ComplianceKit.TimeUnits"), JsonConfEditor(HelpTextResourceId = nameof(TextResources.PeriodicTask_cInitialTaskCreationRule_pTimeUnit), Label = "Time Unit")]
        public MFIdentifier TimeUnit { get; set; }

        /// <summary>
        /// In how much time the task should be completed - activation date is this many time units before the end-of-period date.
        /// </summary>
        [DataMember(Order = 10), JsonConfEditor(HelpTextResourceId = nameof(TextResources.PeriodicTask_cInitialTaskCreationRule_pTimeToComplete), Label = "Time to Complete")]
        public int TimeToComplete { get; set; }

        /// <summary>
        /// Time unit for the "time to complete".
        /// </summary>
        [DataMember(Order = 11), MFValueListItem(Required = false, AllowEmpty = true, ValueList = "M-Files.ComplianceKit.TimeUnits"), JsonConfEditor(HelpTextResourceId = nameof(TextResources.PeriodicTask_cInitialTaskCreationRule_pActivationTimeUnit), Label = "Activation Time Unit")]
        public MFIdentifier ActivationTimeUnit { get; set; }

        /// <summary>
        /// Interval and TimeToComplete start at -1 so that a rule saved without these values fails
        /// validation instead of silently using zero.
        /// </summary>
        public InitialTaskCreationRule()
        {
            // Members start as empty objects so that Resolve and the emptiness checks in
            // validation never meet null on a new rule. Validation treats an empty workflow as
            // absent and fills it from the class.
            this.TriggeringFilterConditions = new SearchConditionsJA();
            this.Class = new MFIdentifier();
            this.Workflow = new MFIdentifier();
            this.InitialState = new MFIdentifier();
            this.ReferenceProperty = new MFIdentifier();
            // Must be at least 1 for the rule to validate.
            this.Interval = -1;
            this.TimeUnit = new MFIdentifier();
            // Negative values are only rejected when ActivationTimeUnit resolves, so the -1
            // default passes while no activation unit is set.
            this.TimeToComplete = -1;
            this.ActivationTimeUnit = new MFIdentifier();
        }
    }
}
