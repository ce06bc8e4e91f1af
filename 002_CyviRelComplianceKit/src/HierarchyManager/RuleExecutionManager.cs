/*
 * Records hierarchy-rule failures in the vault's named value storage, reads them back in several
 * shapes, and runs the transition jobs that move target objects through workflow transitions. Each
 * failure record is a HierarchyRuleErrorInfo stored as JSON under a key built from the triggering
 * object's ID string and the hierarchy rule name; it groups failed transition rules and, under
 * each rule, the failed target objects. ProcessTransitionJob gets targets from the transition rule
 * and passes them to ProcessTransitionRule. That call stores failures through InsertFailureToNvs
 * and removes them through ClearFailureFromNvs when a target succeeds, and the triggering object
 * is checked in only when no record for it remains. ResolveSource, GetFailuresAsJson and
 * RemoveFailedTransitionsTriggeredBy follow records from failed targets to the records those
 * targets triggered in turn. Initialize has to run first, because the vault and config fields stay
 * null until it does.
 */
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonAdaptor;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CyviRelAPI;
using AddWorkflowStateTransition = CyviRel.VAF.Configuration.AddWorkflowStateTransition;

namespace CyviRel.ComplianceKit.HierarchyManager
{
    /// <summary>
    /// Holds one vault and one configuration, both set by Initialize, plus a lock that orders this
    /// instance's named value storage calls.
    /// </summary>
    public class RuleExecutionManager
    {
        /// <summary>
        /// Guards each individual storage read, write and remove made through this instance. A
        /// read-modify-write sequence such as InsertFailureToNvs does not hold it across the whole
        /// sequence, and other instances have their own lock.
        /// </summary>
        private object nvsLock = new object();
        /// <summary>
        /// Every failure record is kept in this one namespace. Reads, writes and removals all use
        /// it, so renaming it hides records that were already stored.
        /// </summary>
        private const string NamedValueNamespaceForErrors = "M-Files.ComplianceKit.HierarchyManager.FailedTransitions";
        /// <summary>
        /// Storage type used by most calls. RemoveFailedTransitionsFromNvs and
        /// IsKeyInFailedCollection pass the same enum value directly.
        /// </summary>
        private const MFNamedValueType NamedValueType = MFNamedValueType.MFNamedValueTypeNoncontentDriven;
        /// <summary>
        /// User ID that ProcessTransitionRule compares against: for it, failures are written to
        /// storage and not rethrown.
        /// </summary>
        private const int ServerUserId = -102;
        private CyviRelAPI.Vault vault = null;
        private HierarchyManagerConfiguration config;
        /// <summary>
        /// Only stores the references without checking them. The members that use vault or config
        /// fail if this has not run.
        /// </summary>
        public void Initialize(CyviRelAPI.Vault v, HierarchyManagerConfiguration conf)
        {
            vault = v;
            config = conf;
        }

        /// <summary>
        /// Inserts a failure information to the named value storage.
        /// </summary>
        /// <param name="triggeringObj">The object that was checked out and triggered the action in the Hierarchy Manager.</param>
        /// <param name="triggeringTransitionId">The workflow state transition that was executed (this may be invoked by other transition rules).</param>
        /// <param name="hierarchyRule">Rule that the failure occurred in..</param>
        /// <param name="transitionRule">Transition rule that the failure occurred in.</param>
        /// <param name="targetObj">The object that was being processed, really..</param>
        /// <param name="transition">Transition that that caused the failure.</param>
        /// <param name="message">Failure message to log in the named value storage.</param>
        public void InsertFailureToNvs(ObjVerEx triggeringObj, int triggeringTransitionId, HierarchyRule hierarchyRule, TransitionRule transitionRule, ObjVerEx targetObj, MFIdentifier transition, string message)
        {
            // targetObj and transition may be null. A null target means the failure belongs to the
            // transition rule as a whole rather than to one object.
            if (triggeringObj == null)
                throw new ArgumentNullException("triggeringObj");
            if (hierarchyRule == null)
                throw new ArgumentNullException("hierarchyRule");
            if (transitionRule == null)
                throw new ArgumentNullException("transitionRule");

            // The boolean result is ignored because a null out value already means no record
            // exists. The record that is found is changed and then written back whole.
            IsKeyInFailedCollection(GetErrorNvsKey(triggeringObj, hierarchyRule), out var hierarchyRuleErrorInfo);
            if (hierarchyRuleErrorInfo == null)
            {
                // Identity fields are set only when the record is first created. A later failure
                // under the same key keeps the TriggeringTransitionId that was stored first, even
                // if a different transition is passed in.
                hierarchyRuleErrorInfo = new HierarchyRuleErrorInfo
                {
                    HierarchyRuleName = hierarchyRule.RuleName,
                    TriggeringObject = MFUtils.ObjIDString(triggeringObj.ObjID),
                    TriggeringObjectName = triggeringObj.Title,
                    TriggeringTransitionId = triggeringTransitionId
                };
            }
            // Records read back from JSON may lack their lists, so these guards let the code below
            // append to them.
            if (hierarchyRuleErrorInfo.TransitionRules == null)
                hierarchyRuleErrorInfo.TransitionRules = new List<FailedTransitionRule>();

            // Rule entries are matched by TransitionRuleId, so a record holds at most one entry
            // for each transition rule.
            var failedTransitionRule = hierarchyRuleErrorInfo.TransitionRules.Find(t => t.TransitionRuleId == transitionRule.TransitionRuleId);
            if (failedTransitionRule == null)
            {
                failedTransitionRule = new FailedTransitionRule
                {
                    TransitionRuleId = transitionRule.TransitionRuleId,
                    TransitionRuleName = transitionRule.TransitionRuleName
                };
                hierarchyRuleErrorInfo.TransitionRules.Add(failedTransitionRule);
            }
            if (failedTransitionRule.TransitionFailures == null)
                failedTransitionRule.TransitionFailures = new List<TransitionFailure>();

            // A rule-level failure, such as the ones from ProcessTransitionJob's catch blocks,
            // only overwrites the rule entry's message, without trimming it. Its
            // TransitionFailures list may stay empty.
            if (targetObj == null)
            {
                failedTransitionRule.FailureMessage = message;
            }
            else
            {
                // Target entries are matched by ID string. A repeated failure for the same target
                // updates the existing entry, so the most recent transition and message are the
                // ones kept.
                var transitionFailure = failedTransitionRule.TransitionFailures.Find(t => t.TriggeredObject == MFUtils.ObjIDString(targetObj.ObjID));
                if (transitionFailure == null)
                {
                    transitionFailure = new TransitionFailure
                    {
                        TriggeredObject = MFUtils.ObjIDString(targetObj.ObjID),
                        TriggeredObjectName = targetObj.Title
                    };
                    failedTransitionRule.TransitionFailures.Add(transitionFailure);
                }
                transitionFailure.TriggeredTransition = transition;
                // ResolveStateTransitionName throws ArgumentException when the transition cannot
                // be resolved or found. In that case the exception leaves this method and nothing
                // is stored.
                transitionFailure.TriggeredTransitionName = ResolveStateTransitionName(vault, transition);
                // Keeps only the part of the message before the line that holds a "(0x" code; see
                // TrimErrorMessage.
                transitionFailure.FailureMessage = TrimErrorMessage(message);
            }

            // Write failures are logged to the event log and not thrown, so callers get no sign
            // that the record was not saved.
            StoreFailedTransitionToNvs(hierarchyRuleErrorInfo);
        }

        /// <summary>
        /// Resolves the name of a state transition based on its ID. Transitions sometimes lack names, so as a fallback, the names of the from-state and to-state are used.
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="transition"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        private string ResolveStateTransitionName(Vault vault, MFIdentifier transition)
        {
            // Resolution fills in transition.ID, which is then compared against the transitions of
            // every workflow definition.
            transition.Resolve(vault, typeof(StateTransition), false);

            if (!transition.IsResolved)
                throw new ArgumentException($"The state transition '{transition}' was not resolved.");

            StateTransition transDef = null;
            WorkflowAdmin workflowAdmin = null;

            // break leaves only the inner loop. The outer loop carries on through the remaining
            // workflows, so the last matching definition is the one kept.
            foreach (WorkflowAdmin workflowAdminItem in vault.WorkflowOperations.GetWorkflowsAdmin())
            {
                foreach (StateTransition transitionItem in workflowAdminItem.StateTransitions)
                {
                    if (transitionItem.ID == transition.ID)
                    {
                        workflowAdmin = workflowAdminItem;
                        transDef = transitionItem;
                        break;
                    }
                }
            }

            if (transDef == null)
                throw new ArgumentException($"The state transition definition '{transition.ID}' was not found.");

            // A named transition returns its name as is. Otherwise the state names are joined:
            // from "Draft" to "Approved" gives "Draft ➔ Approved", and a state ID with no match
            // becomes "(no state)".
            if (!string.IsNullOrWhiteSpace(transDef.Name))
                return transDef.Name;

            var fromState = workflowAdmin.States.Cast<StateAdmin>().FirstOrDefault(s => s.ID == transDef.FromState)?.Name ?? "(no state)";
            var toState = workflowAdmin.States.Cast<StateAdmin>().FirstOrDefault(s => s.ID == transDef.ToState)?.Name ?? "(no state)";
            
            return $"{fromState} ➔ {toState}";
        }


        /// <summary>
        /// Removes all failed transitions where the given object is the source trigger.
        /// This method also abandones the checkout of said trigger..
        /// </summary>
        /// <param name="triggeringObj"></param>
        public void RemoveFailedTransitionsTriggeredBy(ObjVer triggeringObj)
        {
            // Collects the ID strings whose records will be deleted, starting with the given
            // object itself.
            var abandonedTasks = new List<string>();
            var triggeringObjIdStr = MFUtils.ObjIDString(triggeringObj.ObjID);
            abandonedTasks.Add(triggeringObjIdStr);

            // Remove candidate NVS listings with this object as the triggering object, 
            // and find any and all triggering objects in distinct task chains with this object as their target
            // for pruning.
            var allFailedTransitions = GetAllFailedTransitionsFromNvs();
            // For each record, the code checks whether its triggering object can be reached from
            // any record triggered by the given object. Example: A's record lists B as a failed
            // target, and B has its own record, so B is collected and B's checkout is undone. The
            // given object's own records match at once, because the search returns true when the
            // IDs are equal.
            if (!allFailedTransitions.IsNullOrEmpty())
            {
                foreach (var candidate in allFailedTransitions)
                {
                    // failures triggered directly by the given object
                    var matches = allFailedTransitions.Where(t => t.TriggeringObject == triggeringObjIdStr);

                    foreach (var match in matches)
                    {
                        if (IsObjFoundInRuleExecutionHierarchy(candidate.TriggeringObject, match, allFailedTransitions))
                        {
                            abandonedTasks.Add(candidate.TriggeringObject);

                            // Parsing and undoing the checkout happen outside any try block here,
                            // so a failure stops the method before any records are removed.
                            var obj = ObjVerEx.Parse(vault, candidate.TriggeringObject);
                            if (obj.Info.ObjectCheckedOutToThisUserOnAnyComputer)
                            {
                                obj.ForceUndoCheckout();
                            }
                            // One matching path is enough to collect this candidate, so the
                            // remaining matches are not checked.
                            break;
                        }
                    }
                }

                // Each collected ID removes every record it triggered, whatever the hierarchy
                // rule. The filter runs over the list read before any deletion, and an ID
                // collected twice is removed twice.
                foreach (var abandonedObjIDStr in abandonedTasks)
                    RemoveFailedTransitionsFromNvs(allFailedTransitions.Where(x => x.TriggeringObject == abandonedObjIDStr).ToList());
            }

            // Last, the given object is reloaded at its latest version, its checkout is undone if
            // it is checked out to this user, and a version comment is saved. Errors here are
            // logged, not rethrown.
            try
            {
                var obj = ObjVerEx.Latest(vault, triggeringObj.ObjID);

                if (obj.Info.ObjectCheckedOutToThisUserOnAnyComputer)
                    obj.ForceUndoCheckout();
                obj.VersionComment = TextResources.HierarchyManager_Info_RuleExecutionAbandoned;
                obj.SaveProperties();
            }
            catch (Exception e)
            {
                SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, $"Failed to undo-the checkout for object \"{triggeringObjIdStr}\" while removing failed Hierarchy Manager transitions.", e);
            }
        }


        /// <summary>
        /// See if the given hierarchy chain of objects (although it's not really a chain) links to an object that can be found in the list of failed transitions.
        /// </summary>
        /// <param name="objIdToFind"></param>
        /// <param name="errorInfo"></param>
        /// <param name="failedTransitions"></param>
        /// <returns></returns>
        private bool IsObjFoundInRuleExecutionHierarchy(string objIdToFind, HierarchyRuleErrorInfo errorInfo, List<HierarchyRuleErrorInfo> failedTransitions)
        {

            // Depth-first search. A record matches when it was triggered by the wanted object;
            // otherwise each of its failed targets is followed to the records that target
            // triggered.
            if (errorInfo.TriggeringObject == objIdToFind)
                return true;

            foreach (var transitionRule in errorInfo.TransitionRules)
                foreach (var transitionFailure in transitionRule.TransitionFailures)
                    foreach (var nextErrorInfo in failedTransitions.Where(t => t.TriggeringObject == transitionFailure.TriggeredObject))
                        if (IsObjFoundInRuleExecutionHierarchy(objIdToFind, nextErrorInfo, failedTransitions))
                        {
                            return true;
                        }
            return false;
        }

        /// <summary>
        /// Removes all the entries related to failed Hierarchy Manager transitions from the named value storage.
        /// </summary>
        public void ClearAllFailedTransitionsFromNvs()
        {
            // Reads every record and deletes all their keys in one call. Any exception, including
            // one from the read, is logged and not thrown.
            try
            {
                var errorInfos = GetAllFailedTransitionsFromNvs();
                RemoveFailedTransitionsFromNvs(errorInfos);
            }
            catch (Exception ex)
            {
                SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
            }
        }

        /// <summary>
        /// Removes all or selected rule and related failed transitions from the named value storage.
        /// If the last selected transition rule is found from the errorInfoKey, it will be removed from the collection.
        /// </summary>
        /// <param name="triggeringObj"></param>
        /// <param name="hierarchyRule"></param>
        /// <param name="transitionRule"></param>
        /// <param name="targetObj">Optional parameter</param>
        public void ClearFailureFromNvs(ObjVerEx triggeringObj, HierarchyRule hierarchyRule, TransitionRule transitionRule, ObjVerEx targetObj)
        {
            // With targetObj, only that target's entry is removed. Without it, every target entry
            // of the rule is cleared. An empty rule entry is then dropped, and a record left with
            // no rule entries is deleted from storage.
            if (triggeringObj == null)
                throw new ArgumentNullException("triggeringObj");
            if (hierarchyRule == null)
                throw new ArgumentNullException("hierarchyRule");
            if (transitionRule == null)
                throw new ArgumentNullException("transitionRule");

            var errorInfoKey = GetErrorNvsKey(triggeringObj, hierarchyRule);
            // Nothing is stored for this object and rule, so there is nothing to clear.
            if (!IsKeyInFailedCollection(errorInfoKey, out var errorInfo)) 
                return;

            // Guards against a stored value that deserializes to null.
            if (errorInfo != null)
            {
                var storedTransitionRule = errorInfo.TransitionRules.Find(t => t.TransitionRuleId == transitionRule.TransitionRuleId);
                if (storedTransitionRule != null)
                {
                    if (targetObj != null)
                    {
                        var failure = storedTransitionRule.TransitionFailures.Find(t => t.TriggeredObject == MFUtils.ObjIDString(targetObj.ObjID));
                        if (failure != null)
                        {
                            storedTransitionRule.TransitionFailures.Remove(failure);
                            StoreFailedTransitionToNvs(errorInfo);
                        }
                    }
                    else
                    {
                        storedTransitionRule.TransitionFailures.Clear();
                        StoreFailedTransitionToNvs(errorInfo);
                    }

                    // A rule-level failure stored with no targets is dropped here by any clear for
                    // that rule, because its TransitionFailures list is already empty.
                    if (storedTransitionRule.TransitionFailures.IsNullOrEmpty())
                    {
                        errorInfo.TransitionRules.Remove(storedTransitionRule);
                        StoreFailedTransitionToNvs(errorInfo);
                    }

                    // The record may already have been written back empty by the calls above. This
                    // call then deletes its key.
                    if (errorInfo.TransitionRules.IsNullOrEmpty())
                        RemoveFailedTransitionsFromNvs(new List<HierarchyRuleErrorInfo>() { errorInfo});
                }
            }
        }

        /// <summary>
        /// Returns the records whose triggering object is the given object, matched by ID string.
        /// </summary>
        public List<HierarchyRuleErrorInfo> GetChildFailures(ObjVerEx triggeringEx, List<HierarchyRuleErrorInfo> failedTransitions)
        {
            return failedTransitions.Where(x => x.TriggeringObject == MFUtils.ObjIDString(triggeringEx.ObjID)).ToList();
        }

        /// <summary>
        /// Deletes the key of each given record. An exception is logged, so the caller cannot tell
        /// whether the deletion happened.
        /// </summary>
        private void RemoveFailedTransitionsFromNvs(List<HierarchyRuleErrorInfo> errorInfos)
        {
            try
            {
                var names = new StringsClass();
                foreach (var errorInfo in errorInfos)
                    names.Add(-1, GetErrorNvsKey(errorInfo));
                lock (nvsLock)
                {
                    vault.NamedValueStorageOperations.RemoveNamedValues(MFNamedValueType.MFNamedValueTypeNoncontentDriven, NamedValueNamespaceForErrors, names);
                }
            }
            catch (Exception ex)
            {
                SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
            }
        }

        /// <summary>
        /// Key format is "&lt;triggering object ID string&gt;_&lt;rule name&gt;". A rule named
        /// Review gives "&lt;ID string&gt;_Review". This overload and the one below must build the
        /// same string for the same record, or a deletion misses the stored value.
        /// </summary>
        private string GetErrorNvsKey(HierarchyRuleErrorInfo errorInfo)
        {
            return $"{errorInfo.TriggeringObject}_{errorInfo.HierarchyRuleName}";
        }

        /// <summary>
        /// Builds the key from live objects when a record is written or looked up; it must match
        /// the overload above.
        /// </summary>
        private string GetErrorNvsKey(ObjVerEx triggeringObj, HierarchyRule hierarchyRule)
        {
            return $"{MFUtils.ObjIDString(triggeringObj.ObjID)}_{hierarchyRule.RuleName}";
        }

        private void StoreFailedTransitionToNvs(HierarchyRuleErrorInfo errorInfo)
        {
            try
            {
                // The whole record is serialized and written under its key, replacing any earlier
                // value.
                var json = JsonConvert.SerializeObject(errorInfo, Newtonsoft.Json.Formatting.Indented);
                var info = new NamedValuesClass();
                info.set_Value(GetErrorNvsKey(errorInfo), json);
                lock (nvsLock)
                    vault.NamedValueStorageOperations.SetNamedValues(NamedValueType, NamedValueNamespaceForErrors, info);
            }
            catch (Exception ex)
            {
                SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
            }
        }

        /// <summary>
        /// If the first read throws, it is retried once after 500 ms, and a second failure is
        /// thrown to the caller. The lock is held during the wait, so other storage calls through
        /// this instance wait as well.
        /// </summary>
        internal List<HierarchyRuleErrorInfo> GetAllFailedTransitionsFromNvs()
        {
            NamedValues errors;

            lock (nvsLock)
            {
                try
                {
                    errors = vault.NamedValueStorageOperations.GetNamedValues(NamedValueType, NamedValueNamespaceForErrors);
                }
                catch
                {
                    Thread.Sleep(500);
                    errors = vault.NamedValueStorageOperations.GetNamedValues(NamedValueType, NamedValueNamespaceForErrors);
                }
            }

            List<HierarchyRuleErrorInfo> failedTransitions = new List<HierarchyRuleErrorInfo>();
            foreach (var name in errors.Names)
            {
                // A value that does not deserialize is skipped without notice, so the list may be
                // shorter than the number of stored keys.
                if (JsonHelper.TryDeserialize(errors.get_Value(name.ToString()).ToString(), out HierarchyRuleErrorInfo errorInfo))
                    failedTransitions.Add(errorInfo);
            }
            return failedTransitions;
        }

        /// <summary>
        /// Re-reads the whole namespace and looks for the exact key. Unlike
        /// GetAllFailedTransitionsFromNvs it does not retry, and a value that fails to deserialize
        /// throws.
        /// </summary>
        internal bool IsKeyInFailedCollection(string errorInfoKey, out HierarchyRuleErrorInfo foundErrorInfo)
        {
            NamedValues errors;
            lock (nvsLock)
                errors = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFNamedValueTypeNoncontentDriven, NamedValueNamespaceForErrors);

            if (!errors.Names.Contains(errorInfoKey))
            {
                foundErrorInfo = null;
                return false;
            }
            else
            {
                foundErrorInfo = JsonConvert.DeserializeObject<HierarchyRuleErrorInfo>(errors.get_Value(errorInfoKey).ToString());
                return true;
            }
        }

        /// <summary>
        /// Returns every record that lists the object as a failed target. Each record is added at
        /// most once because both loops stop at the first match.
        /// </summary>
        private bool IsInFailedCollection(ObjVerEx triggeredEx, List<HierarchyRuleErrorInfo> failedTransitions, out List<HierarchyRuleErrorInfo> errorInfo)
        {
            // The number of child failures is not certain so have to loop the failed transitions and figure out which are candidates.
            errorInfo = new List<HierarchyRuleErrorInfo>();
            foreach (var failedRuleInfo in failedTransitions)
            {
                bool transitionFound = false;

                foreach (var transitionRule in failedRuleInfo.TransitionRules)
                {
                    foreach (var transitionFailure in transitionRule.TransitionFailures)
                    {
                        if (transitionFailure.TriggeredObject == MFUtils.ObjIDString(triggeredEx.ObjID))
                        {
                            // A missing target name is looked up in the vault. This changes only
                            // the copy in memory; storage is not updated.
                            if (transitionFailure.TriggeredObjectName == null)
                                transitionFailure.TriggeredObjectName = ObjVerEx.Parse(triggeredEx.Vault, transitionFailure.TriggeredObject).Title;


                            errorInfo.Add(failedRuleInfo); // this is the failing action tree.
                            transitionFound = true;
                            break;
                        }
                    }
                    if (transitionFound)
                        break;
                }
            }
            if (errorInfo.Any())
                return true;
            return false;
        }

        /// <summary>
        /// Returns the records the object triggered itself. A missing trigger name is filled from
        /// the object's title, in memory only.
        /// </summary>
        private bool IsFailureSource(List<HierarchyRuleErrorInfo> failedTransitions, ObjVerEx triggeredEx, out List<HierarchyRuleErrorInfo> errorInfo)
        {
            // The number of child failures is not certain so have to loop the failed transitions and figure out which are candidates.
            errorInfo = new List<HierarchyRuleErrorInfo>();
            foreach (var failedRuleInfo in failedTransitions)
            {
                if (failedRuleInfo.TriggeringObject == MFUtils.ObjIDString(triggeredEx.ObjID))
                {
                    if (failedRuleInfo.TriggeringObjectName == null)
                        failedRuleInfo.TriggeringObjectName = triggeredEx.Title;

                    errorInfo.Add(failedRuleInfo); // this is the failing action
                }
            }

            if (errorInfo.Any())
                return true;
            return false;
        }

        /// <summary>
        /// If the object is a failed target, each record listing it is walked upward. Example: A
        /// failed on B and B failed on C. Resolving C starts from B's record, finds A's record
        /// listing B, moves B's record into Children and makes A's the Source. A has no parent, so
        /// the walk stops. If the object is only a trigger, each of its own records becomes a
        /// Source with no parents.
        /// </summary>
        public List<HierarchySource> ResolveSource(ObjVerEx triggeredEx, List<HierarchyRuleErrorInfo> failedTransitions)
        {
            // Parse the failed transitions to get the root object.
            if (failedTransitions == null)
                return null;

            var result = new List<HierarchySource>();
            // The walk continues until the current source's triggering object no longer exists, no
            // record lists it as a target, or a trigger repeats.
            if (IsInFailedCollection(triggeredEx, failedTransitions, out List<HierarchyRuleErrorInfo> errorInfo))
            {
                // parse until we don't find a match
                foreach (var failedInfo in errorInfo)
                {
                    var src = new HierarchySource();
                    src.Source = failedInfo;
                    List<HierarchyRuleErrorInfo> candidates = new List<HierarchyRuleErrorInfo>();
                    candidates.Add(src.Source); // initialize candidate
                    var visitedSources = new HashSet<string> { src.Source.TriggeringObject };
                    while (true) // parse up
                    {
                        var testObj = Util.GetExistingObject(triggeredEx.Vault, candidates.First().TriggeringObject);
                        if (testObj == null)
                        {
                            break;
                        }

                        // how many children do we have?                    
                        if (IsInFailedCollection(testObj, failedTransitions, out candidates) && visitedSources.Add(candidates.First().TriggeringObject))
                        {
                            src.Children.Add(src.Source); // add result to the mix
                            src.Source = candidates.First(); // promote candidate
                        }
                        else
                            break;
                    }

                    result.Add(src);
                }
            }
            else if (IsFailureSource(failedTransitions, triggeredEx, out errorInfo))
            {
                foreach (var failedInfo in errorInfo)
                {
                    var src = new HierarchySource();
                    src.Source = failedInfo;
                    result.Add(src);
                }
            }

            // Records the object triggered directly are added to each result's Children, except
            // the Source's own record. Missing names are then filled, each costing a vault lookup.
            foreach (var results in result)
            {
                if (results != null)
                {
                    foreach (var failed in GetChildFailures(triggeredEx, failedTransitions))
                    {
                        if (results.Source.TriggeringObject != failed.TriggeringObject)
                            results.Children.Add(failed);
                    }
                    FillMissingTitles(triggeredEx, results.Source);
                    foreach (var child in results.Children)
                        FillMissingTitles(triggeredEx, child);
                }
            }

            return result;
        }

        /// <summary>
        /// Fills missing trigger and target names by parsing the stored ID strings. A parse failure
        /// is thrown to the caller.
        /// </summary>
        private static void FillMissingTitles(ObjVerEx triggeredEx, HierarchyRuleErrorInfo info)
        {
            if (info.TriggeringObjectName == null)
                info.TriggeringObjectName = ObjVerEx.Parse(triggeredEx.Vault, info.TriggeringObject).Title;

            foreach (var transitionRule in info.TransitionRules)
            {
                foreach (var transitionFailure in transitionRule.TransitionFailures)
                {
                    if (transitionFailure.TriggeredObjectName == null)
                        transitionFailure.TriggeredObjectName = ObjVerEx.Parse(triggeredEx.Vault, transitionFailure.TriggeredObject).Title;
                }
            }
        }


        /// <summary>
        /// With no object, every record is returned as a JSON array, which is "[]" when storage is
        /// empty. An object that triggered a record is resolved directly. An object that is only a
        /// failed target is swapped for a triggering object of a record listing it. An unrelated
        /// object gives "".
        /// </summary>
        public string GetFailuresAsJson(ObjVerEx triggeringObj = null)
        {
            var failedTransitions = GetAllFailedTransitionsFromNvs();
            if (failedTransitions == null)
                return "";

            if (triggeringObj == null || !failedTransitions.Any())
            {
                // No source requested but there are failed transitions.
                // Just return everything and be done with it.
                return JsonConvert.SerializeObject(failedTransitions, Newtonsoft.Json.Formatting.Indented);
            }
            else
            {
                // This branch is taken when the object triggered no record, so the chain has to be
                // reached through a record that lists it as a target.
                if (failedTransitions.All(t => t.TriggeringObject != MFUtils.ObjIDString(triggeringObj.ObjID)))
                {
                    if (IsInFailedCollection(triggeringObj, failedTransitions, out List<HierarchyRuleErrorInfo> errorInfo))
                    {
                        if (errorInfo.Any())
                        {
                            // find the object triggering the whole chain
                            var objWithIssues = errorInfo.Select(info => info.TriggeringObject);
                            foreach (var objId in objWithIssues)
                            {
                                // Tries the triggering objects in order and keeps the first one
                                // that exists. A null return is treated as not existing, so after
                                // the loop triggeringObj is null when none were found.
                                triggeringObj = Util.GetExistingObject(vault, objId);
                                if (triggeringObj != null)
                                {
                                    break;
                                }
                            }

                            if (triggeringObj == null)
                            {
                                var objID = MFUtils.ParseObjIDString(errorInfo.First().TriggeringObject);
                                // If no triggering object exists, a reference to version 1 is
                                // built from the first record's ID so that ResolveSource still
                                // gets an object to work from.
                                triggeringObj = new ObjVerEx(vault, objID.Type, objID.ID, 1);
                            }
                        }
                        else
                        {
                            // there are 'issues' but none related to this object - return nothing
                            return "";
                        }
                    }
                    else
                    {
                        // there are 'issues' but none related to this object - return nothing
                        return "";
                    }
                }
                return JsonConvert.SerializeObject(ResolveSource(triggeringObj, failedTransitions), Newtonsoft.Json.Formatting.Indented);
            }
        }

        /// <summary>
        /// One row of the status JSON: the triggering object, the transition rule name and how many
        /// targets remain.
        /// </summary>
        internal class RuleExecutionStatus
        {
            public string TriggeringObj { get; set; }
            public string RuleName { get; set; }
            public int RemainingTargetsCount { get; set; }
        }

        /// <summary>
        /// Tasks whose transition rule is missing from config are left out. Remaining = the
        /// directive's target count minus the processed count, so 10 targets with 4 processed gives
        /// 6. Missing status data counts as a default JobStatusData.
        /// </summary>
        public string GetRuleExecutionStatusAsJson(List<TaskInfo<HierarchyManagerTaskDirective>> tasks)
        {
            var statusList = new List<RuleExecutionStatus>();
            foreach (var task in tasks)
            {
                var transitionRule = config.GetTransitionRule(task.Directive.TransitionRuleId);

                if (transitionRule != null)
                {
                    var jobStatus = task.Status?.Data?.ToObject<JobStatusData>() ?? new JobStatusData();

                    statusList.Add(new RuleExecutionStatus
                    {
                        TriggeringObj = task.Directive.TriggeringObjId,
                        RuleName = transitionRule.TransitionRuleName,
                        RemainingTargetsCount = task.Directive.TriggeredObjectCount - (int)jobStatus.Processed
                    });
                }
            }
            return JsonConvert.SerializeObject(statusList, Formatting.Indented);
        }

        /// <summary>
        /// Maps each transition rule ID to the failed target IDs found across all records this
        /// object triggered. When two hierarchy rules share a transition rule ID, their lists are
        /// merged and duplicates removed.
        /// </summary>
        public Dictionary<int, List<string>> GetFailedTransitions(ObjVerEx triggeringObj, List<HierarchyRuleErrorInfo> failedTransitions)
        {
            var result = new Dictionary<int, List<string>>();
            if (!failedTransitions.IsNullOrEmpty())
            {
                var triggeringObjStr = MFUtils.ObjIDString(triggeringObj.ObjID);
                var failures = failedTransitions.Where(t => t.TriggeringObject == triggeringObjStr);
                foreach (var failed in failures)
                {
                    foreach (var transitionRule in failed.TransitionRules)
                    {
                        List<string> failedTargetObjects = new List<string>();
                        foreach (var target in transitionRule.TransitionFailures)
                            failedTargetObjects.Add(target.TriggeredObject);

                        // The first list for a rule is stored as is; it is already free of
                        // duplicates because InsertFailureToNvs keeps one entry per target. Later
                        // lists are merged with Distinct.
                        if (result.TryGetValue(transitionRule.TransitionRuleId, out List<string> value))
                        {
                            failedTargetObjects.AddRange(value);
                            List<string> distinctObjects = failedTargetObjects.Distinct().ToList();
                            result[transitionRule.TransitionRuleId] = distinctObjects;
                        }
                        else
                            result.Add(transitionRule.TransitionRuleId, failedTargetObjects);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Distinct triggering object IDs in the order they were first seen; empty for null or
        /// empty input.
        /// </summary>
        public List<string> GetFailedTriggeringObjects(List<HierarchyRuleErrorInfo> failedTransitions)
        {
            var result = new List<string>();
            if (!failedTransitions.IsNullOrEmpty())
            {
                foreach (var transition in failedTransitions)
                    if (!result.Contains(transition.TriggeringObject))
                        result.Add(transition.TriggeringObject);
            }
            return result;
        }

        /// <summary>
        /// Returns the triggering transition of the first record the object triggered, or -1 when
        /// there is none.
        /// </summary>
        public int GetFailedTriggeringTransition(ObjID triggeringObjId, List<HierarchyRuleErrorInfo> failedTransitions)
        {
            if (!failedTransitions.IsNullOrEmpty())
            {
                var failedTransition = failedTransitions.Find(t => t.TriggeringObject == MFUtils.ObjIDString(triggeringObjId));

                if (failedTransition != null)
                    return failedTransition.TriggeringTransitionId;
            }
            return -1;
        }

        /// <summary>
        /// The hierarchy rule and the transition rule are both looked up by the directive's
        /// TransitionRuleId. A missing or deleted triggering object causes the job to be abandoned
        /// and logged, and the code after it tests Status.Abandoned through
        /// IsCancellationRequested.
        /// </summary>
        public void ProcessTransitionJob(ITaskProcessingJob<HierarchyManagerTaskDirective> job)
        {
            var jobItem = new JobItem(vault, job, config.GetHierarchyRule(job.Directive.TransitionRuleId), config.GetTransitionRule(job.Directive.TransitionRuleId));

            if (jobItem.TriggeringObj == null || jobItem.TriggeringObj.IsDestroyed || jobItem.TriggeringObj.IsDeleted)
            {
                jobItem.Abandon("Triggering object does not exist.");
                SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, $"The triggering object no longer exists {job.Directive.TriggeringObjId}");
            }

            try
            {
                // Passed to CheckTransitionRule; this method does not read it afterward.
                var dictUserDefVal = new Dictionary<string, TransitionRule>();
                var processInTransitionsAllSuccessfull = true;


                if (!IsCancellationRequested(jobItem))
                {
                    dictUserDefVal.Clear();
                    int workflowStateTransition = jobItem.TriggeringTransitionId;
                    if (jobItem.HierarchyRule != null && jobItem.TransitionRule != null && !IsCancellationRequested(jobItem))
                    {
                        if (jobItem.TriggeringObj != null)
                            jobItem.TriggeringObj.Refresh();

                        if (!jobItem.Status.Abandoned)
                        {
                            jobItem.Update(string.Format(TextResources.HierarchyManager_SearchingObjects, jobItem.TriggeringObj));

                            // The success flag is combined with &= and the targets come back as ID
                            // strings. Fewer targets than the directive expected are counted as
                            // skipped: 10 expected and 7 found gives 3 skipped.
                            processInTransitionsAllSuccessfull &= jobItem.TransitionRule.CheckTransitionRule(vault, jobItem.TriggeringObj, jobItem.UserId, workflowStateTransition, jobItem.HierarchyRule, dictUserDefVal, this, out List<string> objverexes);
                            
                            if (objverexes.Count < jobItem.Job.Directive.TriggeredObjectCount)
                                jobItem.TargetsSkipped(jobItem.Job.Directive.TriggeredObjectCount - objverexes.Count);
                            
                            if (!IsCancellationRequested(jobItem))
                            {
                                // No targets means nothing failed for this rule, so any stored
                                // failure for it is cleared.
                                if (objverexes.IsNullOrEmpty())
                                {
                                    jobItem.Update(string.Format(TextResources.HierarchyManager_FoundObjects, 0));
                                    ClearFailureFromNvs(jobItem.TriggeringObj, jobItem.HierarchyRule, jobItem.TransitionRule, null);
                                }
                                else
                                {
                                    jobItem.Update(string.Format(TextResources.HierarchyManager_FoundObjects, objverexes.Count));

                                    try
                                    {
                                        // The triggering object is checked out before its targets
                                        // are processed and stays checked out until the check
                                        // below finds no failure records for it. Passing
                                        // throwOnError false makes target failures go to storage
                                        // instead of being thrown.
                                        jobItem.TriggeringObj.StartRequireCheckedOut();
                                        processInTransitionsAllSuccessfull &= ProcessTransitionRule(jobItem, objverexes, false);
                                    }
                                    catch (AppTaskException ex)
                                    {
                                        processInTransitionsAllSuccessfull = false;
                                        // Checkout and processing errors are stored as rule-level
                                        // failures with no target, keeping the full message.
                                        InsertFailureToNvs(jobItem.TriggeringObj, workflowStateTransition, jobItem.HierarchyRule, jobItem.TransitionRule, null, null, ex.Message);
                                    }
                                    catch (Exception ex)
                                    {
                                        processInTransitionsAllSuccessfull = false;
                                        InsertFailureToNvs(jobItem.TriggeringObj, workflowStateTransition, jobItem.HierarchyRule, jobItem.TransitionRule, null, null, ex.Message);
                                    }
                                }
                            }
                        }
                    }
                }

                // The object is checked in only when every step succeeded and no record from any
                // hierarchy rule names it as the trigger. Otherwise the thrown exception carries
                // its records as JSON, and the catch below writes it to the job status.
                if (jobItem.TriggeringObj != null)
                {
                    jobItem.TriggeringObj.Refresh();

                    if (processInTransitionsAllSuccessfull && !IsCancellationRequested(jobItem))
                    {
                        var failedTransitions = GetAllFailedTransitionsFromNvs();

                        if (!AnyFailedTransitions(jobItem.TriggeringObj, failedTransitions))
                        {
                            // No failed transitions related to this object. Check it in if it's checked out.
                            if (jobItem.TriggeringObj.Info.ObjectCheckedOutToThisUserOnAnyComputer)
                                jobItem.TriggeringObj.CheckIn();
                        }
                        else
                        {
                            // Leave it checked out and notify the task processing job status.
                            var failuresString = JsonConvert.SerializeObject(
                                failedTransitions.Where(t => t.TriggeringObject == MFUtils.ObjIDString(jobItem.TriggeringObj.ObjID)));
                            throw new Exception(string.Format(TextResources.HierarchyManager_FailedToCheckInTriggeringObject, jobItem.TriggeringObj) + "\n" + failuresString);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and shown in the job status, not rethrown.
                SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
                jobItem.Update(ex.Message);
            }
        }

        /// <summary>
        /// Abandonment, task cancellation or job abort all count as cancellation. A null Job counts
        /// as no request.
        /// </summary>
        private bool IsCancellationRequested(JobItem jobItem)
        {
            return jobItem.Status.Abandoned || (jobItem.Job?.IsTaskCancellationRequested ?? false) || (jobItem.Job?.IsJobAbortRequested ?? false);
        }


        /// <summary>
        /// Entry point for callers outside the task queue. For any user other than the server user,
        /// throwOnError is true: the first failing target throws, its failure is not written to
        /// storage, and the remaining targets are not processed.
        /// </summary>
        internal bool ProcessTransitionRule(ObjVerEx triggeringObj, int triggeringTransitionId, HierarchyRule hierarchyRule, TransitionRule transitionRule,
            List<string> targetObjectStringList, int userId)
        {
            var jobItem = new JobItem(triggeringObj, triggeringTransitionId, hierarchyRule, transitionRule, userId);
            var throwOnError = userId != ServerUserId;

            return ProcessTransitionRule(jobItem, targetObjectStringList, throwOnError);
        }


        /// <summary>
        /// Loads the workflow definition of the rule's target workflow once for all targets. A
        /// cancellation returns false at once and skips the completion update.
        /// </summary>
        private bool ProcessTransitionRule(JobItem jobItem, List<string> targetObjectStringList, bool throwOnError)
        {
            if (jobItem == null)
                throw new ArgumentNullException("jobItem");
            if (targetObjectStringList == null)
                throw new ArgumentNullException("targetObjectStringList");

            bool success = true;
            
            var workflowAdmin = jobItem.Vault.WorkflowOperations.GetWorkflowAdmin(jobItem.TransitionRule.TriggeredObjectWorkflow.ID);

            foreach (var targetObjectString in targetObjectStringList)
            {
                if (IsCancellationRequested(jobItem))
                    return false;

                // Parse as early as possible so no checked out document will be left.
                ObjVerEx targetObj;
                try
                {
                    targetObj = ObjVerEx.Parse(jobItem.Vault, targetObjectString);
                }
                catch (Exception)
                {
                    // A target string that cannot be parsed is counted as skipped and the loop
                    // moves on.
                    jobItem.TargetSkipped();
                    continue;
                }

                // Refreshed so that the workflow and state checks below see current values.
                targetObj.Refresh();

                // This is the key part in the whole logic. For each target object, we'll first change the workflow state.
                // This is the actual thing that moves our process forward. Usually it means that an approver or creator
                // is notified about a document approval etc.

                // Get the workflow state. Returns -1 if state does not exist..

                var currentState = targetObj.State != -1 ? targetObj.State : 0; // Treat stateless objects as if they are at the initial state..
                
                // Transitions are tried in order, and the first one available from the current
                // state in the rule's workflow is applied. The break after success or failure
                // means at most one transition is attempted for each target. A target in another
                // workflow, or with no available transition, is neither processed, skipped nor
                // failed.
                foreach (var transition in jobItem.TransitionRule.TriggeredTransitions)
                {
                    if (targetObj.Workflow == jobItem.TransitionRule.TriggeredObjectWorkflow.ID &&
                        Util.IsTransitionAvailable(workflowAdmin.StateTransitions, transition.ID, currentState, out _))
                    {
                        jobItem.Update(string.Format(TextResources.HierarchyManager_UpdateTaskInProgress, targetObjectString, jobItem.TransitionRule.TransitionRuleName, transition.ID, jobItem.TriggeringObj));

                        // Records what StartRequireCheckedOut returned, so that after a failure
                        // the checkout is undone only when this code made it.
                        bool saveSuccess = false;
                        try
                        {
                            if (!IsCancellationRequested(jobItem))
                                saveSuccess = targetObj.StartRequireCheckedOut();

                            if (!IsCancellationRequested(jobItem))
                                jobItem.Vault.ObjectPropertyOperations.SetWorkflowStateTransition(targetObj.ObjVer, targetObj.Workflow, transition.ID);

                            // The target is checked in and counted as processed only while it is
                            // checked out to this user.
                            if (!IsCancellationRequested(jobItem) && targetObj.Info.ObjectCheckedOutToThisUserOnAnyComputer)
                            {
                                targetObj.CheckIn();
                                jobItem.TargetProcessed(targetObj.ToString());
                            }

                            // A success removes any failure stored earlier for this target under
                            // this rule.
                            if (!IsCancellationRequested(jobItem))
                            {
                                // Remove the entry if it exists since we're successful now.
                                ClearFailureFromNvs(jobItem.TriggeringObj, jobItem.HierarchyRule, jobItem.TransitionRule, targetObj);
                            }
                            break;
                        }
                        catch (Exception ex)
                        {
                            // Written to storage for queued jobs (throwOnError false) and for the
                            // server user. An interactive caller gets the exception instead.
                            if (!throwOnError || jobItem.UserId == ServerUserId)
                            {
                                InsertFailureToNvs(jobItem.TriggeringObj, jobItem.TriggeringTransitionId, jobItem.HierarchyRule, jobItem.TransitionRule, targetObj, transition.ID, ex.Message);
                            }

                            jobItem.TargetFailed($"{targetObj} > {transition.ID} > " + TrimErrorMessage(ex.Message));

                            // With throwOnError the exception leaves the method here, before the
                            // checkout undo and the completion update.
                            if (throwOnError)
                                throw;

                            // Try to undo any checkouts after failure.
                            if (!IsCancellationRequested(jobItem) && saveSuccess)
                                targetObj.ForceUndoCheckout();
                            success = false; // Continue with the remaining targets so that they are processed and logged as well.
                            break;
                        }
                    }
                }
            }

            // Reached only when the target loop finishes without a cancellation return or a
            // rethrow.
            jobItem.Update(string.Format(TextResources.HierarchyManager_UpdateTaskComplete, jobItem.TriggeringObj));
            return success;
        }

        /// <summary>
        /// True when any record, under any hierarchy rule, names this object as its trigger.
        /// </summary>
        private bool AnyFailedTransitions(ObjVerEx triggeringObj, List<HierarchyRuleErrorInfo> failedTransitions)
        {
            if (failedTransitions.IsNullOrEmpty() ||
                !failedTransitions.Any(t => t.TriggeringObject == MFUtils.ObjIDString(triggeringObj.ObjID)))
                return false;

            return true;
        }
        /// <summary>
        /// Finds the first "(0x" and cuts the message at the last line break before it. "Save
        /// failed.\r\nDetail (0x…)" becomes "Save failed.". Without "(0x", or without a line break
        /// before it, the message is returned unchanged.
        /// </summary>
        private string TrimErrorMessage(string message)
        {
            string trimmed = message;
            var index = message.IndexOf(@"(0x");
            if (index != -1)
            {
                var lastIndex = message.LastIndexOf("\r\n", index);
                if (lastIndex != -1)
                    trimmed = message.Substring(0, lastIndex);
            }
            return trimmed;
        }

    }
}
