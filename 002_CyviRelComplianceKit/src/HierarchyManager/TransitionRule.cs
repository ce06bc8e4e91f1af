/*
 * Holds one configurable rule for moving objects related to a triggering object through a workflow
 * transition, and checks whether it can fire. CheckTransitionRule finds the related objects
 * through Util.GetRelatedObjectList, filters them, and picks the first listed transition that is
 * available from each target's current state. The caller passes in objTransitionRules, a map
 * shared by all rules evaluated together, so that two rules pushing the same object toward
 * different transitions are caught. With throwOnError false, problems are written through
 * RuleExecutionManager as failure records and the method returns false. With it true, problems are
 * thrown as exceptions. Problem lists are capped at MaxConflictingObjectReportCount entries.
 */
using CyviRel.ComplianceKit.HierarchyManager.UpgradeActions;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRel.VAF.Core;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.HierarchyManager
{
    [DataContract]
    [MFWorkflow(RefMember = "TriggeredObjectWorkflow")]
	[JsonConfEditor(NameMember = "TransitionRuleName")]
	public class TransitionRule
    {
		/// <summary>
		/// The cap on objects named in one problem message; reaching it appends "\n.." and stops
		/// the target loop.
		/// </summary>
		private const int MaxConflictingObjectReportCount = 10;

        /// <summary>
        /// Tells which side holds the relationship lookup. With TriggeringObject the targets are
        /// read from the triggering object's own property value. With TriggeredObject a search
        /// finds the objects whose property points at it.
        /// </summary>
        public enum RelationshipPropertyPlacement
        {
			[JsonConfEditor(Label = "Triggering Object")]
            TriggeringObject = 1,

			[JsonConfEditor(Label = "Triggered Object")]
            TriggeredObject = 2
        }

		[DataMember(Order = 1)]
		[JsonConfEditor(HelpTextResourceId = "HierarchyManager_cTransitionRule_pTransitionRuleName", Label = "Transition Rule Name", IsRequired = true)]
		public string TransitionRuleName
		{
			get;
			set;
		}

		[DataMember(Order = 2)]
		[JsonConfEditor(HelpTextResourceId = "HierarchyManager_cTransitionRule_pRelationshipPropertyLocation", DefaultValue = RelationshipPropertyPlacement.TriggeringObject, Label = "Relationship Property Location")]
		public RelationshipPropertyPlacement RelationshipPropertyLocation
		{
			get;
			set;
		}

		[DataMember(Order = 3)]
		[MFPropertyDef(Datatypes = new MFDataType[] { MFDataType.MFDatatypeMultiSelectLookup, MFDataType.MFDatatypeLookup })]
		[JsonConfEditor(HelpTextResourceId = "HierarchyManager_cTransitionRule_pRelationshipProperty", Label = "Relationship Property")]
		public MFIdentifier RelationshipProperty
		{
			get;
			set;
		}

		[DataMember(Order = 4)]
		[JsonConfEditor(HelpTextResourceId = "HierarchyManager_cTransitionRule_pProcessSpecificVersionLinks", DefaultValue = true, Label = "Process Specific Version Links")]
		public bool ProcessSpecificVersionLinks
		{
			get;
			set;
		}

		[DataMember(Order = 5)]
		[JsonConfSearchConditionsJAEditor(HelpTextResourceId = "HierarchyManager_cTransitionRule_pTriggeredObjectFilters", Label = "Triggered Object Filters")]
		public SearchConditionsJA TriggeredObjectFilters
		{
			get;
			set;
		}

		[DataMember(Order = 6)]
		[MFWorkflow]
		[JsonConfEditor(HelpTextResourceId = "HierarchyManager_cTransitionRule_pTriggeredObjectWorkflow", Label = "Triggered Object Workflow")]
		public MFIdentifier TriggeredObjectWorkflow
		{
			get;
			set;
		}

		[DataMember(Order = 7)]
		[MFStateTransition]
		[JsonConfEditor(HelpTextResourceId = "HierarchyManager_cTransitionRule_pTriggeredTransitions", Label = "Triggered Transitions")]
		public List<MFIdentifier> TriggeredTransitions
		{
			get;
			set;
		}

		[DataMember(Order = 8)]
		[JsonConfEditor(HelpTextResourceId = "HierarchyManager_cTransitionRule_pRequireAllSiblingsInAcceptableState", DefaultValue = false, Label = "Require All Siblings in Acceptable State")]
		public bool RequireAllSiblingsInAcceptableState
		{
			get;
			set;
		}

		[DataMember(Order = 9)]
		[JsonConfEditor(HelpTextResourceId = "HierarchyManager_cTransitionRule_pProcessAsync", DefaultValue = false, Label = "Process Async")]
		public bool ProcessAsync
		{
			get;
			set;
		}

        /// <summary>
        /// Has no DataMember attribute, so it is not part of the serialized configuration;
        /// CheckTransitionRule uses it to tell rules apart in transitionsWithinTransaction.
        /// </summary>
        public int TransitionRuleId
        {
            get;
            set;
        }

		/// <summary>
		/// These defaults match the DefaultValue settings in the editor attributes above, so a rule
		/// built in code behaves like a newly added rule in the editor.
		/// </summary>
		public TransitionRule()
		{
			ProcessAsync = false;
			ProcessSpecificVersionLinks = true;
			RelationshipPropertyLocation = RelationshipPropertyPlacement.TriggeringObject;
			RequireAllSiblingsInAcceptableState = false;
		}

		/// <summary>
		/// Returns true when every related target can take this rule's transition without a
		/// conflict. On return, targetObjStrList holds the IDs of the targets this call added to
		/// objTransitionRules; it is empty when the lookup fails.
		/// </summary>
		internal bool CheckTransitionRule(Vault vault, ObjVerEx sourceObj, int userId, int triggeringTransitionId, HierarchyRule hierarchyRule, Dictionary<string, TransitionRule> objTransitionRules, RuleExecutionManager ruleExecutor, out List<string> targetObjStrList, bool throwOnError = false, Dictionary<int, Tuple<int, StateTransition, string>> transitionsWithinTransaction = null)
		{
            if (vault == null)
            {
                throw new ArgumentNullException(nameof(vault));
            }

			if (sourceObj == null)
			{
				throw new ArgumentNullException(nameof(sourceObj));
			}

			if (hierarchyRule == null)
			{
				throw new ArgumentNullException(nameof(hierarchyRule));
			}

			if (objTransitionRules == null)
			{
				throw new ArgumentNullException(nameof(objTransitionRules));
			}

			if (ruleExecutor == null)
			{
				throw new ArgumentNullException(nameof(ruleExecutor));
			}

            bool result = true;
			targetObjStrList = new List<string>();

			List<ObjVerEx> targetObjInfoList = null;

            // Clears any failure record left by an earlier run for this source and rule, so only
            // failures from this pass stay stored.
            ruleExecutor.ClearFailureFromNvs(sourceObj, hierarchyRule, this, null);

			try
			{
				int count;
				// Passing relaxed as true means a relationship property that points at another
				// object type gives an empty list instead of an exception.
				targetObjInfoList = Util.GetRelatedObjectList(vault, sourceObj, RelationshipProperty, RelationshipPropertyLocation == RelationshipPropertyPlacement.TriggeringObject, hierarchyRule.RuleName, this.TransitionRuleName, out count, ProcessSpecificVersionLinks, false, true);
			}
			catch (Exception ex)
			{
				if (throwOnError)
				{
					throw;
				}
                // A failed lookup is stored as one failure record with no target or transition,
                // and no targets are checked.
                ruleExecutor.InsertFailureToNvs(sourceObj, triggeringTransitionId, hierarchyRule, this, null, null, ex.Message);
                return false;
			}

			string targetObjWorkflowProblems = "";
            string targetObjCheckedOutProblems = "";
			int workflowIssueCount = 0;
			int checkedOutIssueCount = 0;

            foreach (var targetObjInfo in targetObjInfoList)
            {
                if (targetObjInfo.IsDestroyed || targetObjInfo.IsDeleted)
                    continue;

                // Targets linked as an older version are skipped unless specific version links are
                // processed; in that case the object is refreshed before its state and workflow
                // are read.
                if (!targetObjInfo.IsLatestVersion)
                {
                    if (!ProcessSpecificVersionLinks)
                        continue;

                    targetObjInfo.Refresh();
                }

                string targetObjIdString = targetObjInfo.ObjID.ObjIDString();

                if (TriggeredObjectFilters != null && TriggeredObjectFilters.Count > 0)
				{
					if (!TriggeredObjectFilters.IsMatch(targetObjInfo, true, userId))
						continue;
				}

				if (RequireAllSiblingsInAcceptableState)
				{
					if (!Util.AreSourceSiblingsInAcceptableState(vault, targetObjInfo, hierarchyRule, this))
						continue;
				}

				// Workflow details are fetched again for every target that passed the filters,
				// using the rule's configured workflow and not the target's own.
				var workflowAdmin = vault.WorkflowOperations.GetWorkflowAdmin(TriggeredObjectWorkflow.ID);

            	StateTransition targetStateTransition = null;

            	// A target with no state (-1) is matched against transitions whose FromState is 0.
            	int currentState = targetObjInfo.State != -1 ? targetObjInfo.State : 0;

            	// The first listed transition that is available wins. A target in another workflow
            	// leaves targetStateTransition null, so that target is passed over without any
            	// problem being recorded.
            	foreach (var triggeredTransition in TriggeredTransitions)
            	{
            		if (targetObjInfo.Workflow != TriggeredObjectWorkflow.ID)
            		{
            			break;
            		}

            		if (Util.IsTransitionAvailable(workflowAdmin.StateTransitions, triggeredTransition.ID, currentState, out targetStateTransition))
            		{
						// Post-conditions of the current state are checked only when throwOnError
						// is true; otherwise an available transition is accepted at once.
						if (!throwOnError || Util.IsPostConditionsOk(targetObjInfo, workflowAdmin.States))
						{
							break;
						}
						else
						{
							// Clearing the transition keeps this target out of the claim and
							// conflict checks below.
							targetStateTransition = null;

							// A failure record is written only when the code runs as the server
							// user; for other users the problem is reported through the exception
							// thrown after the loop.
							if (vault.CurrentLoggedInUserID == Constants.MFServerUserID)
							{
								string msg = string.Format(Resources.TextResources.HierarchyManager_Error_WorkflowPostconditions, this.TransitionRuleName, targetObjInfo.ToString(true));
								ruleExecutor.InsertFailureToNvs(sourceObj, triggeringTransitionId, hierarchyRule, this, targetObjInfo, triggeredTransition, msg);
							}

							// Entries are joined by a newline after the first one and each ends
							// with ", ", which is trimmed off before the message is built. Two
							// problems give "A, \nB, ", shown as "A, \nB".
							targetObjWorkflowProblems += targetObjWorkflowProblems != "" ? "\n" : "";
							targetObjWorkflowProblems = targetObjWorkflowProblems + targetObjInfo.ToString(true) + ", ";
							workflowIssueCount++;

							if (workflowIssueCount >= MaxConflictingObjectReportCount)
							{
								targetObjWorkflowProblems += "\n..";
							}

							break;
						}
				    }
            	}

				if (targetStateTransition != null)
				{
					// A checked-out target counts as a problem only when throwOnError is true. The
					// object still goes on to the loop and claim checks below.
					if (targetObjInfo.Info.ObjectCheckedOut && throwOnError)
					{
                        result = false;

						if (vault.CurrentLoggedInUserID == Constants.MFServerUserID)
						{
                            string msg = string.Format(Resources.TextResources.HierarchyManager_Error_TargetCheckedOut, this.TransitionRuleName, targetObjInfo.Title);
                            ruleExecutor.InsertFailureToNvs(sourceObj, triggeringTransitionId, hierarchyRule, this, targetObjInfo, targetStateTransition.ID, msg);
                        }

                        targetObjCheckedOutProblems += targetObjCheckedOutProblems != "" ? "\n" : "";
                        targetObjCheckedOutProblems = targetObjCheckedOutProblems + targetObjInfo.ToString(true) + ", ";
						checkedOutIssueCount++;

                        if (checkedOutIssueCount >= MaxConflictingObjectReportCount)
                        {
                            targetObjCheckedOutProblems += "\n..";
                        }

                    }

					if (checkedOutIssueCount >= MaxConflictingObjectReportCount)
					{
						break;
					}


                    // The workflow-problem limit is tested only here, inside the branch for a
                    // target that got a transition. The loop therefore ends at the next such
                    // target after the tenth workflow problem.
                    if (workflowIssueCount >= MaxConflictingObjectReportCount)
                    {
                        break;
                    }

                    // Catches the case where this rule has already applied the same transition to
                    // the same object within this transaction, for another version of the source
                    // (both before-check-in events of one check-in pass here with the same source
                    // version). When throwOnError is false, the repeat passes silently.
                    if (transitionsWithinTransaction != null)
                    {
                        // The key is the target's object ID. A match needs the same rule ID and
                        // the same transition, with a different source version string.
                        if (transitionsWithinTransaction.ContainsKey(targetObjInfo.ID) && transitionsWithinTransaction[targetObjInfo.ID].Item1 == TransitionRuleId && transitionsWithinTransaction[targetObjInfo.ID].Item2 != null && transitionsWithinTransaction[targetObjInfo.ID].Item2.ID == targetStateTransition.ID && transitionsWithinTransaction[targetObjInfo.ID].Item3 != MFUtils.ObjVerString(sourceObj.ObjVer))
                        {
                            if (throwOnError)
                                throw new Exception(string.Format(Resources.TextResources.HierarchyManager_Error_TransitionLoopDetected, TransitionRuleName, targetObjInfo.Info.Title));
                        }
                        else
                            transitionsWithinTransaction[targetObjInfo.ID] = new Tuple<int, StateTransition, string>(TransitionRuleId, targetStateTransition, MFUtils.ObjVerString(sourceObj.ObjVer));
                    }

					// objTransitionRules maps a target ID string to the first rule that claimed it
					// in this evaluation. A later rule conflicts if one of the first rule's
					// transitions is also available from the target's state with a different ID.
					if (objTransitionRules.ContainsKey(targetObjIdString))
					{
                        TransitionRule existingTransitionRule = objTransitionRules[targetObjIdString];

						foreach (var existingTargetTransition in existingTransitionRule.TriggeredTransitions)
						{
							StateTransition conflictingStateTransition;

							if (targetObjInfo.Workflow == existingTransitionRule.TriggeredObjectWorkflow.ID && 
                                Util.IsTransitionAvailable(workflowAdmin.StateTransitions, existingTargetTransition.ID, targetObjInfo.State, out conflictingStateTransition) && 
                                targetStateTransition.ID != conflictingStateTransition.ID)
							{
                                result = false;

								string ruleName = existingTransitionRule.TransitionRuleName;
								string msg = string.Format(Resources.TextResources.HierarchyManager_Error_TargetTransitionConflict, hierarchyRule.RuleName, TransitionRuleName, targetObjIdString, ruleName);

								// With throwOnError the first conflict ends the whole check;
								// otherwise it is recorded and the remaining transitions of the
								// earlier rule are not examined.
								if (throwOnError)
									throw new Exception(msg);

								ruleExecutor.InsertFailureToNvs(sourceObj, triggeringTransitionId, hierarchyRule, this, targetObjInfo, targetStateTransition.ID, msg);

								break;
							}
						}
                    }
					else
					{
						// Only the first rule to reach a target claims it; the target's ID is also
						// returned to the caller in targetObjStrList.
						objTransitionRules.Add(targetObjIdString, this);
						targetObjStrList.Add(targetObjIdString);
					}
				}
			}

            // Workflow and checked-out problems are gathered across all targets and raised as one
            // message each, after the loop, so one failing target does not hide the others.
            if (targetObjWorkflowProblems.Length > 0)
            {
                result = false;
                if (throwOnError)
                    throw new Exception(string.Format(Resources.TextResources.HierarchyManager_Error_WorkflowPostconditions, this.TransitionRuleName, targetObjWorkflowProblems.TrimEnd(',', ' ')));
            }

            if (targetObjCheckedOutProblems.Length > 0)
            {
                result = false;
                if (throwOnError)
                    throw new Exception(string.Format(Resources.TextResources.HierarchyManager_Error_TargetsCheckedOut, this.TransitionRuleName, targetObjCheckedOutProblems.TrimEnd(',', ' ')));
            }

            return result;
		}
    }
}
