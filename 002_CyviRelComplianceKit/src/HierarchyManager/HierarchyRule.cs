/*
 * Defines a hierarchy rule bound to one workflow, and two plain holders for reporting failed
 * rules. IsTriggering and IsInAcceptableState test an object version against the rule's workflow
 * and its configured state or transition lists. GetTransitionEndStates reads the workflow
 * definition from the vault and maps the configured transitions to their target states.
 * HierarchyRuleErrorInfo records one triggering object together with its failed transition rules.
 * HierarchySource groups one such record with the records for its children.
 */
using System;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRelAPI;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration.Domain.Updates;
using CyviRel.ComplianceKit.Common;

namespace CyviRel.ComplianceKit.HierarchyManager
{
    [DataContract(Namespace = "")]
    [MFWorkflow(RefMember = "TriggeringWorkflow"), JsonConfEditor(NameMember = "RuleName")]
    public class HierarchyRule
    {
        [DataMember(Order = 1), JsonConfEditor(HelpTextResourceId = "HierarchyManager_cHierarchyRule_pRuleName", Label = "Rule Name", IsRequired = true)]
        public string RuleName { get; set; }

        [DataMember(Order = 3), MFWorkflow, JsonConfEditor(HelpTextResourceId = "HierarchyManager_cHierarchyRule_pTriggeringWorkflow", Label = "Triggering Workflow")]
        public MFIdentifier TriggeringWorkflow { get; set; }

        [DataMember(Order = 4), MFStateTransition(AllowEmpty = true), JsonConfEditor(HelpTextResourceId = "HierarchyManager_cHierarchyRule_pTriggeringStateTransitions", Label = "Triggering State Transitions")]
        public List<MFIdentifier> TriggeringStateTransitions { get; set; }

        [DataMember(Order = 5), MFState(AllowEmpty = true), JsonConfEditor(HelpTextResourceId = "HierarchyManager_cHierarchyRule_pTriggeringStates", Label = "Triggering States")]
        public List<MFIdentifier> TriggeringStates { get; set; }

        [DataMember(Order = 6), MFState(AllowEmpty = true), JsonConfEditor(HelpTextResourceId = "HierarchyManager_cHierarchyRule_pAcceptableSiblingStates", Label = "Acceptable Sibling States")]
        public List<MFIdentifier> AcceptableSiblingStates { get; set; }

        [DataMember(Order = 7), JsonConfEditor(HelpTextResourceId = "HierarchyManager_cHierarchyRule_pPreventionRules", Label = "Preventions Rules", ChildName = "Prevention Rule")]
        public List<PreventionRule> PreventionRules { get; set; }

        [DataMember(Order = 8), JsonConfEditor(HelpTextResourceId = "HierarchyManager_cHierarchyRule_pTransitionRules", Label = "Transition Rules", ChildName = "Transition Rule")]
        public List<TransitionRule> TransitionRules { get; set; }


        #region Methods
        /// <summary>
        /// For any non-null object this reads TriggeringWorkflow.ID, so the rule needs its workflow
        /// set. States are checked before transitions. For example, an object in state 12 that
        /// arrived via transition 40 returns true when TriggeringStates is empty and
        /// TriggeringStateTransitions contains 40.
        /// </summary>
        public bool IsTriggering(ObjVerEx sourceObj)
        {
            if (sourceObj != null && sourceObj.Workflow == TriggeringWorkflow.ID)
            {
                var transitionProp = sourceObj.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStateTransition);

                // An object with no recorded state transition never triggers, even when its
                // current state is listed in TriggeringStates.
                if (transitionProp == null || transitionProp.Value == null || transitionProp.Value.IsNULL())
                    return false;

                if (TriggeringStates.IsNullOrEmpty() == false && TriggeringStates.Exists(t => t.ID == sourceObj.State) == true)
                    return true;

                if (TriggeringStateTransitions.IsNullOrEmpty() == false && TriggeringStateTransitions.Exists(t => t.ID == transitionProp.Value.GetLookupID()) == true)
                    return true;
            }
                
            return false;
        }

        /// <summary>
        /// True only when the object is in the rule's workflow and its current state is listed. A
        /// null or empty AcceptableSiblingStates list makes every object unacceptable.
        /// </summary>
        public bool IsInAcceptableState(ObjVerEx sourceObj)
        {
            if (sourceObj != null
                && sourceObj.Workflow == TriggeringWorkflow.ID
                && AcceptableSiblingStates.IsNullOrEmpty() == false
                && AcceptableSiblingStates.Exists(t => t.ID == sourceObj.State) == true)
                return true;

            return false;
        }

        /// <summary>
        /// Collects the ToState of each workflow transition whose id appears in
        /// TriggeringStateTransitions, following the workflow's own transition order. When no
        /// transitions are configured, it returns an empty list without querying the vault.
        /// </summary>
        private List<int> GetTransitionEndStates(Vault vault)
        {
            List<int> toStates = new List<int>();

            if (TriggeringStateTransitions.IsNullOrEmpty() == false)
            {
                var workflow = vault.WorkflowOperations.GetWorkflowAdmin(TriggeringWorkflow.ID);

                foreach (StateTransition transition in workflow.StateTransitions)
                    if (TriggeringStateTransitions.Exists(t => t.ID == transition.ID) == true)
                        toStates.Add(transition.ToState);
            }

            return toStates;
        }
        #endregion

    }

    public class HierarchyRuleErrorInfo
    {
        public string TriggeringObject { get; set; }
        public string TriggeringObjectName { get; set; }
        public int TriggeringTransitionId { get; set; }
        public string HierarchyRuleName { get; set; }
        public List<FailedTransitionRule> TransitionRules { get; set; }
        /// <summary>
        /// Set to local time at the moment the instance is created.
        /// </summary>
        public DateTime CreatedTimeStamp { get; set; } = DateTime.Now;
    }

    public class HierarchySource
    {
        public HierarchyRuleErrorInfo Source { get; set; }
        public List<HierarchyRuleErrorInfo> Children { get; set; }
        
        /// <summary>
        /// Children starts as an empty list, so callers can add records without a null check.
        /// </summary>
        public HierarchySource()
        {
            Children = new List<HierarchyRuleErrorInfo>();
        }
    }
}
