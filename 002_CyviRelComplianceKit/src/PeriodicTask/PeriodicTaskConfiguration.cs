/*
 * Checks a periodic-task configuration against a vault and returns whether it passed, reporting
 * each problem it finds to the given validation result. Validate first walks the task processing
 * rules: it resolves their object types, classes, workflows and states, and flags classes of the
 * wrong object type and pairs of rules that would handle the same objects. It then walks the
 * initial task creation rules. For each one it fills in a workflow from the class and a first
 * state from that workflow when these are unset, then requires at least one processing rule to
 * match it via DoesTaskProcessingRuleMatch. Resolution and defaulting happen in place, so Validate
 * changes the configuration objects it inspects.
 */
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.PeriodicTask
{
    /// <summary>
    /// Periodic task configuration class.
    /// </summary>
    [DataContract(Namespace = "")]
    public class PeriodicTaskConfiguration : ComplianceKitBasicConfiguration
    {
        /// <summary>
        /// Task completion processing rules
        /// </summary>
        [DataMember(Order = 2), JsonConfEditor(HelpTextResourceId = nameof(TextResources.PeriodicTask_pTaskProcessingRules), Label = "Task Processing Rules", ChildName = "Task Processing Rule")]
        public List<TaskProcessingRule> TaskProcessingRules { get; set; }

        /// <summary>
        /// Periodic task properties
        /// </summary>
        [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeInteger})]
        internal MFIdentifier IntervalPropertyDef = "M-Files.PeriodicTask.Interval";

        /// <summary>
        /// Like the other property-definition fields here, this is not a DataMember, so it stays
        /// out of the serialized configuration and keeps its alias default; the attribute restricts
        /// it to lookup properties over the time-units list.
        /// </summary>
        [MFPropertyDef(ValueList = "M-Files.PeriodicTask.TimeUnits", Datatypes = new[] { MFDataType.MFDatatypeLookup })]
        internal MFIdentifier TimeUnitPropertyDef = "M-Files.PeriodicTask.TimeUnit";

        /// <summary>
        /// Period start and end dates must be date properties and, unlike the activation-related
        /// definitions below, are not marked optional.
        /// </summary>
        [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeDate })]
        internal MFIdentifier PeriodStartDatePropertyDef = "M-Files.PeriodicTask.PeriodStartDate";

        [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeDate })]
        internal MFIdentifier PeriodEndDatePropertyDef = "M-Files.PeriodicTask.PeriodEndDate";

        /// <summary>
        /// The three activation-related definitions are marked Required = false, so a vault may
        /// lack them.
        /// </summary>
        [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeDate })]
        internal MFIdentifier ActivationDatePropertyDef = "M-Files.PeriodicTask.ActivationDate";

        [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeInteger })]
        internal MFIdentifier TimeToCompletePropertyDef = "M-Files.PeriodicTask.TimeToComplete";

        [MFPropertyDef(Required = false, ValueList = "M-Files.PeriodicTask.TimeUnits", Datatypes = new[] { MFDataType.MFDatatypeLookup })]
        internal MFIdentifier ActivationTimeUnitPropertyDef = "M-Files.PeriodicTask.ActivationTimeUnit";

        /// <summary>
        /// Periodic task creation rules
        /// </summary>
        [DataMember(Order = 4), JsonConfEditor(HelpTextResourceId = nameof(TextResources.PeriodicTask_pInitialTaskCreationRules), Label = "Initial Task Creation Rules", ChildName = "Creation Rule")]
        public List<InitialTaskCreationRule> InitialTaskCreationRules { get; set; }

        /// <summary>
        /// Both rule lists start empty rather than null, so a newly built configuration can be
        /// validated without null checks on the lists themselves.
        /// </summary>
        public PeriodicTaskConfiguration()
        {
            this.TaskProcessingRules = new List<TaskProcessingRule>();
            this.InitialTaskCreationRules = new List<InitialTaskCreationRule>();
        }

        /// <summary>
        /// Validates the data in this configuration.
        /// </summary>
        /// <param name="vault">Vault.</param>
        /// <param name="validationResult">The status of the result.</param>
        /// <returns>True if validates ok, otherwise false.</returns>
        public bool Validate(CyviRelAPI.Vault vault, ValidationResultBase validationResult)
        {
            // Starts true and is only ever set to false. Checking continues after a failure, so
            // every problem is reported in one pass.
            var validateResult = true;
            // Any exception from the vault calls below ends validation and is turned into a single
            // internal-error failure by the catch block.
            try
            {
                // Validate Task Processing rules
                if (TaskProcessingRules.IsNullOrEmpty())
                {
                    // No task processing rules defined
                    validationResult.ReportCustomFailure(this, TextResources.CustomFailureTypeConfiguration, "TaskProcessingRules", TextResources.PeriodicTask_ConfigMissing);
                }

                // Validate Task Processing rules
                else
                {
                    // Null entries are skipped here and in the nested loops below.
                    foreach (var task in TaskProcessingRules)
                    {
                        if (task != null)
                        {
                            // Resolve the objtype and object-class
                            task.ObjType.Resolve(vault, typeof(CyviRelAPI.ObjType));
                            if (!task.Classes.IsNullOrEmpty())
                            {
                                foreach (var classId in task.Classes)
                                {
                                    if (classId != null)
                                    {
                                        // Only a class that resolves is compared with the rule's
                                        // object type, so an unresolvable class raises no mismatch
                                        // here.
                                        classId.Resolve(vault, typeof(CyviRelAPI.ObjectClass));

                                        // Check objtype match
                                        if (classId.IsResolved && vault.ClassOperations.GetObjectClass(classId.ID).ObjectType != task.ObjType.ID)
                                        {
                                            // Example: a class of object type 5 listed in a rule
                                            // whose object type is 7 is reported here and fails
                                            // validation.
                                            validationResult.ClassWrongObjType(this, classId, task.ObjType, true, true);
                                            validateResult = false;
                                        }
                                    }
                                }
                            }

                            // Resolve the workflow and states
                            if (task.Workflow != null)
                            {
                                // The new-task state is resolved before the workflow, so its
                                // resolved status is known when the check below looks at it.
                                if (task.NewTaskInitialState != null)
                                {
                                    task.NewTaskInitialState.Resolve(vault, typeof(CyviRelAPI.State));
                                }

                                task.Workflow.Resolve(vault, typeof(CyviRelAPI.Workflow));
                                if (task.Workflow.IsResolved == false)
                                {
                                    // An unresolved workflow is only an error when the rule also
                                    // uses states or transitions that depend on it.
                                    if (!task.RecalculateStates.IsNullOrEmpty() || !task.ForcedRecalculateTransitions.IsNullOrEmpty() ||
                                        !task.CreateNewTaskTransitions.IsNullOrEmpty() || !task.NewTaskInitialState.IsNullOrUnresolved())
                                    {
                                        validationResult.ReportCustomFailure(this, TextResources.CustomFailureTypeConfiguration, task.Workflow,
                                            TextResources.PeriodicTask_WorkflowMustBeSetIfStatesOrTransitionsSet, false);
                                        validateResult = false;
                                    }
                                }
                            }

                            // Recalculate states are resolved whether or not the workflow
                            // resolved.
                            if (!task.RecalculateStates.IsNullOrEmpty())
                            {
                                foreach (var stateId in task.RecalculateStates.Where(x => x != null))
                                {
                                    stateId.Resolve(vault, typeof(CyviRelAPI.State));
                                }
                            }
                            

                            // Check that no two rules would apply for a single object/class combination
                            if (!TaskProcessingRules.IsNullOrEmpty())
                            {
                                // Each other rule is resolved again here, so this check also works
                                // for rules later in the list than the current one. Two rules
                                // conflict when object type and workflow match and their classes
                                // overlap, where an empty class list overlaps everything. A null
                                // workflow counts as an empty one. A conflicting pair is reported
                                // once for each of its two rules.
                                if (TaskProcessingRules.Any(pt => pt != null && pt.ObjType.Resolve(vault, typeof(CyviRelAPI.ObjType)).ID == task.ObjType.ID &&
                                        pt != task && // We found a different configuration...
                                        (pt.Workflow?.Resolve(vault, typeof(CyviRelAPI.Workflow)).ID ?? -1) == (task.Workflow?.ID ?? -1) &&
                                        this.DoClassConflict(pt, task)))
                                {
                                    // The failure is reported against the rule's object type; the
                                    // other rule in a conflicting pair reports it again on its own
                                    // pass.
                                    validationResult.ReportCustomFailure(this, TextResources.CustomFailureTypeConfiguration, task.ObjType,
                                        TextResources.PeriodicTask_TaskProcessingRulesConflict);
                                    validateResult = false;
                                }
                            }
                        }
                    }
                }

                // Validate Initial task creation rules
                if (this.InitialTaskCreationRules.IsNullOrEmpty() == false)
                {
                    // From here on, rules are changed in place: Workflow and InitialState may be
                    // replaced, and identifiers are resolved.
                    foreach (var initialCreationRule in InitialTaskCreationRules)
                    {
                        if (initialCreationRule != null)
                        {
                            // Missing triggering conditions are reported but do not set the result
                            // to false.
                            if (initialCreationRule.TriggeringFilterConditions.IsNullOrEmpty())
                            {
                                validationResult.ReportCustomFailure(this, TextResources.CustomFailureTypeConfiguration, initialCreationRule.RuleName, TextResources.PeriodicTask_NoTriggeringFilterConditionsDefinedWarning);
                            }

                            // The class is resolved first because the workflow default and the
                            // processing-rule match below both need its resolved ID.
                            initialCreationRule.Class.Resolve(vault, typeof(CyviRelAPI.ObjectClass));

                            // Resolve workflow and workflow state
                            if (MFIdentifier.IsNullOrEmpty(initialCreationRule.Workflow))
                            {
                                // A state without a workflow is reported without failing
                                // validation, and the workflow is then taken from the class when
                                // it has one.
                                if (MFIdentifier.IsNullOrEmpty(initialCreationRule.InitialState) == false)
                                {
                                    validationResult.ReportCustomFailure(this, MFMetadataStructureItem.MFMetadataStructureItemState, initialCreationRule.InitialState,
                                        TextResources.PeriodicTask_StateWithoutWorkflow);
                                }

                                // Null from here on means the rule has no workflow. It stays null
                                // when the class is unresolved or has no workflow.
                                initialCreationRule.Workflow = null;

                                if (initialCreationRule.Class.IsResolved)
                                {
                                    var objectClass = vault.ClassOperations.GetObjectClass((int)initialCreationRule.Class.ID);
                                    // A nonzero workflow value on the class is taken as its
                                    // workflow and becomes the rule's workflow.
                                    if (objectClass.Workflow != 0)
                                    {
                                        initialCreationRule.Workflow = new MFIdentifier(objectClass.Workflow);
                                        // The configured state is cleared because it belongs to no
                                        // workflow, so the step below can pick the class
                                        // workflow's first state.
                                        initialCreationRule.InitialState = null;
                                    }
                                }
                            }
                            if (initialCreationRule.Workflow != null)
                            {
                                initialCreationRule.Workflow.Resolve(vault, typeof(CyviRelAPI.Workflow));
                            }

                            // Only when a workflow resolved and no state is configured is the
                            // state set to the workflow's first state. Example: a rule with
                            // workflow 101 and no state gets the first state of workflow 101.
                            if (MFIdentifier.IsNullOrEmpty(initialCreationRule.InitialState)
                                && !initialCreationRule.Workflow.IsNullOrUnresolved())
                            {
                                initialCreationRule.InitialState = null;
                                initialCreationRule.InitialState =
                                    new MFIdentifier(CyviRel.VAF.Common.MFUtils.GetFirstWorkflowState(vault, initialCreationRule.Workflow.ID));
                            }

                            if (initialCreationRule.InitialState != null)
                            {
                                initialCreationRule.InitialState.Resolve(vault, typeof(CyviRelAPI.State));
                            }

                            // The match check below only runs for a resolved class, so an
                            // unresolved class skips it without failing.
                            if (initialCreationRule.Class.IsResolved)
                            {
                                var taskClass = vault.ClassOperations.GetObjectClass((int)initialCreationRule.Class.ID);

                                // Check that the rule is consistent with regards to Task Processing rules
                                var matchingRule = this.TaskProcessingRules.Find(task => this.DoesTaskProcessingRuleMatch(task, initialCreationRule, taskClass));

                                // No processing rule would handle tasks created by this rule, so
                                // the creation rule fails validation.
                                if (matchingRule == null)
                                {
                                    validationResult.ReportCustomFailure(this, TextResources.CustomFailureTypeConfiguration, initialCreationRule.RuleName,
                                        TextResources.PeriodicTask_AmbiguousInitialCreationRule);
                                    validateResult = false;
                                }
                            }

                            // A null unit is skipped here and counts as unresolved in the
                            // time-to-complete check below.
                            if (initialCreationRule.ActivationTimeUnit != null)
                            {
                                initialCreationRule.ActivationTimeUnit.Resolve(vault, typeof(CyviRelAPI.ValueListItem));
                            }

                            // An unset ActivationTimeUnit is treated as not resolved. The
                            // default TimeToComplete of -1 fails only when an activation unit is
                            // set.
                            if (!initialCreationRule.ActivationTimeUnit.IsNullOrUnresolved() && initialCreationRule.TimeToComplete < 0)
                            {
                                validationResult.ReportCustomFailure(this, TextResources.CustomFailureTypeConfiguration, initialCreationRule.RuleName,
                                    TextResources.PeriodicTask_InvalidTimeToCompleteInConfiguration);
                                validateResult = false;
                            }

                            // The constructor default of -1 fails here, so an interval of at least
                            // 1 must be configured; 0 fails as well.
                            if (initialCreationRule.Interval < 1)
                            {
                                validationResult.ReportCustomFailure(this, TextResources.CustomFailureTypeConfiguration, initialCreationRule.RuleName,
                                    TextResources.PeriodicTask_InvalidIntervalInConfiguration);
                                validateResult = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                validateResult = false;
                // The exception message becomes the detail of the failure, and the validation
                // result object gets no other trace of the exception.
                validationResult.ReportCustomFailure(this, TextResources.CustomFailureTypeConfiguration, TextResources.InternalValidationError, ex.Message);
            }

            // False if any check failed or an exception was caught. Missing processing rules,
            // missing triggering conditions and a state without a workflow are reported but leave
            // this value true.
            return validateResult;
        }


        /// <summary>
        /// Checks if two rules would conflict
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        /// <returns></returns>
        private bool DoClassConflict(TaskProcessingRule left, TaskProcessingRule right)
        {
            // An empty or null class list on either side overlaps everything; otherwise the lists
            // conflict if they share an entry under MFIdentifier's own equality. Example: {A, B}
            // and {B, C} conflict through B, {A} and {} conflict, and {A} and {C} do not.
            return (left.Classes.IsNullOrEmpty() || right.Classes.IsNullOrEmpty() ||
                    left.Classes.Intersect(right.Classes).Any());
        }


        /// <summary>
        /// Check if a task processing rule matches to an initial creation rule
        /// </summary>
        /// <param name="processingRule">Task processing rule</param>
        /// <param name="creationRule">Creation rule</param>
        /// <param name="initialTaskClass">Class id for the initial task</param>
        /// <returns>true if task processing rule matches to the initial creation rule</returns>
        private bool DoesTaskProcessingRuleMatch(TaskProcessingRule processingRule, InitialTaskCreationRule creationRule, CyviRelAPI.ObjectClass initialTaskClass)
        {
            // Example: a task class with ID 5 and object type 10 matches a rule whose object type
            // is 10 and whose class list is empty or contains 5. The rule's workflow must be
            // unset, or equal the creation rule's resolved workflow. A creation rule without a
            // resolved workflow compares as -1, so a rule with a workflow set never matches it.
            if (processingRule.ObjType == initialTaskClass.ObjectType 
                && (processingRule.Classes.IsNullOrEmpty() || processingRule.Classes.Exists(c => c.ID == initialTaskClass.ID))
                && (processingRule.Workflow.IsNullOrUnresolved() || processingRule.Workflow.ID == (!creationRule.Workflow.IsNullOrUnresolved() ? creationRule.Workflow.ID : -1)))
            {
                return true;
            }
            return false;
        }
    }
}
