/*
 * Decides, for each rule in a list of MatchCriteria, whether a selection of object versions
 * satisfies it, returning one MatchResult per rule in the same order. Requests arrive as JSON or
 * objects. Their object version strings are parsed and loaded, then four stages run in fixed
 * order: type, class, workflow and state checks, equal lookup values across the selection, search
 * filter conditions, and placeholder-based meta roles. Every stage skips rules that have already
 * failed, so a result records only its first failure. Filter results are shared across rules
 * within one call, and the substitute-user list is kept for the life of the instance.
 */
using CyviRel.VAF.Common;
using CyviRel.VAF.Placeholders;
using CyviRel.ComplianceKit.Common;
using CyviRelAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ComplianceKit.ObjectCreator
{
    internal class UiRuleMatcher
	{
        /// <summary>
        /// Pseudo user IDs that may appear in Users value-list conditions. -100 is replaced by
        /// currentUserId, and -103 by the current user plus the users returned by
        /// GetUsersBySubstituteUser.
        /// </summary>
        private const int CurrentUserPseudoUserID = -100;
        private const int CurrentUserAndUsersTheySubstituteForPseudoUserID = -103;

        private readonly Vault vault;
        private readonly int currentUserId;
        /// <summary>
        /// Filled on first use by GetUserAndUsersTheySubstituteFor and reused afterwards.
        /// </summary>
        private UserOrUserGroupIDs userAndUsersTheySubstituteFor = null;
        private readonly PlaceholderTemplateSettings placeholderSettings;
        private readonly SimpleTracer trace;
        /// <summary>
        /// Vault and placeholder settings are required. Every trace call uses ?., so a null trace
        /// turns tracing off.
        /// </summary>
        public UiRuleMatcher(Vault vault, int currentUserId, PlaceholderTemplateSettings metaPlaceholderSettings, SimpleTracer trace = null)
        {
            if (vault == null)
                throw new ArgumentNullException(nameof(vault));

            if (metaPlaceholderSettings == null)
                throw new ArgumentNullException(nameof(metaPlaceholderSettings));

            this.vault = vault;
            this.currentUserId = currentUserId;
            this.placeholderSettings = metaPlaceholderSettings;
            this.trace = trace;
        }

        /// <summary>
        /// JSON round trip: the output is a JSON array of MatchResult in the same order as
        /// request.MatchCriteria.
        /// </summary>
        public string MatchRules(string requestJson)
        {
            var request = JsonConvert.DeserializeObject<MatchCriteriaRequest>(requestJson);
            return JsonConvert.SerializeObject(MatchRules(request));
        }

        /// <summary>
        /// request.ObjVers must be non-null. Each string is parsed against this vault.
        /// </summary>
        public List<MatchResult> MatchRules(MatchCriteriaRequest request)
        {
            var targets = new List<ObjVerEx>(request.ObjVers.Length);
            foreach(var objVer in request.ObjVers)
            {
                targets.Add(ObjVerEx.Parse(vault, objVer));
            }

            return MatchRules(targets, request.MatchCriteria);
        }

        /// <summary>
        /// results is prefilled with one passing MatchResult per rule and kept index-aligned with
        /// criteria, which every stage relies on. With no targets, every stage passes and each rule
        /// matches. With no criteria, the list is empty.
        /// </summary>
        public List<MatchResult> MatchRules(List<ObjVerEx> targets, List<MatchCriteria> criteria)
        {
			ObjVerEx.EnsureAllLoaded(targets, false);
            var results = new List<MatchResult>();
            for (int r = 0; r < criteria.Count; r++)
            {
                results.Add(new MatchResult());
            }

            using (this.trace?.StartDisposable($"MatchRules - Rules:{results.Count} Targets:{targets.Count}"))
            {
                EvaluateAllPrimaryCriteriaAgainstAllObjects(targets, criteria, results);

                EvaluateAllMultiSelectMatchingProperties(targets, criteria, results);

                EvaluateAllFilterCriteria(targets, criteria, results);

                EvaluateAllMetaCriteria(targets, criteria, results);
            }
            return results;
        }

        private void EvaluateAllPrimaryCriteriaAgainstAllObjects(List<ObjVerEx> targets, List<MatchCriteria> criteriaSets, List<MatchResult> results)
        {
            using (this.trace?.StartDisposable($"PrimaryCriteria"))
            {
                for (var i = 0; i < criteriaSets.Count; i++)
                {
                    var result = results[i];
                    var criteria = criteriaSets[i];
                    EvaluatePrimaryCriteriaAgainstAllObjects(targets, criteria, result);
                }
            }
        }
        /// <summary>
        /// The bool is ignored by the caller; the outcome is carried in result. A selection of more
        /// than one object requires MultiSelect. Example: 3 targets with MultiSelect false give
        /// "MultiSelect - Not allowed. 3 objects selected."
        /// </summary>
        private bool EvaluatePrimaryCriteriaAgainstAllObjects(List<ObjVerEx> targets, MatchCriteria criteria, MatchResult result)
        {
            if (!result.IsMatch) return false;

            if (targets.Count > 1 && !criteria.MultiSelect)
            {
                result.IsMatch = false;
                result.Failure = $"MultiSelect - Not allowed. {targets.Count} objects selected.";
                return false;
            }

            using (this.trace?.StartDisposable($"PrimaryCriteria - Rule:{criteria.Id}"))
            {
                foreach(var target in targets)
                {
                    if(!EvaluatePrimaryCriteriaAgainstObject(target, criteria, result))
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Checks type, then class, workflow and state, stopping at the first mismatch. A null or
        /// empty array places no restriction. Example: Classes [1,2] with target class 3 gives
        /// "Class - Allowed:[1,2] Found:3".
        /// </summary>
        private bool EvaluatePrimaryCriteriaAgainstObject(ObjVerEx target, MatchCriteria criteria, MatchResult result)
        {
            if (!result.IsMatch) return false;

            using (this.trace?.StartDisposable($"PrimaryCriteria - Rule:{criteria.Id} Target:{target}"))
            {

                if (criteria.ObjType != target.Type)
                {
                    result.IsMatch = false;
                    result.Failure = "ObjType - " +
                                     $"Allowed:{criteria.ObjType} " +
                                     $"Found:{target.Type}";
                    return false;
                }

                if (criteria.Classes != null && criteria.Classes.Length > 0 && !criteria.Classes.Contains(target.Class))
                {
                    result.IsMatch = false;
                    result.Failure = $"Class - " +
                                     $"Allowed:[{string.Join(",", criteria.Classes)}] " +
                                     $"Found:{target.Class}";
                    return false;
                }

                if (criteria.Workflows != null && criteria.Workflows.Length > 0 && !criteria.Workflows.Contains(target.Workflow))
                {
                    result.IsMatch = false;
                    result.Failure = $"Workflow - " +
                                     $"Allowed:[{string.Join(",", criteria.Workflows)}] " +
                                     $"Found:{target.Workflow}";
                    return false;
                }

                if (criteria.States != null && criteria.States.Length > 0 && !criteria.States.Contains(target.State))
                {
                    result.IsMatch = false;
                    result.Failure = $"State - " +
                                     $"Allowed:[{string.Join(",", criteria.States)}] " +
                                     $"Found:{target.State}";
                    return false;
                }
                return true;
            }
        }

        private void EvaluateAllMultiSelectMatchingProperties(List<ObjVerEx> targets, List<MatchCriteria> criteriaSets, List<MatchResult> results)
        {
            // With one target or none, there is nothing to compare across objects.
            if (targets.Count <= 1) return;

            using (this.trace?.StartDisposable($"MatchingProperties"))
            {
                for (var i = 0; i < criteriaSets.Count; i++)
                {
                    EvaluateMultiSelectMatchingProperties(targets, criteriaSets[i], results[i]);
                }
            }
        }

        private bool EvaluateMultiSelectMatchingProperties(List<ObjVerEx> targets, MatchCriteria criteria, MatchResult result)
        {
            if (!result.IsMatch) return false;

            var matchingProperties = criteria.MatchingProperties;
            if (matchingProperties == null || matchingProperties.Count == 0 || !criteria.MultiSelect)
            {
                return true;
            }

            using (this.trace?.StartDisposable($"MultiSelectMatchingProperties - Rule: {criteria.Id}"))
            {
                // Per rule, this holds the reference value set for each property, seeded from the
                // first target and compared against by every later target.
                var seen = new Dictionary<int, HashSet<int>>();
                foreach (var target in targets)
                {
                    if (!EvaluateMultiSelectMatchingProperties(target, criteria, result, seen)){
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// For each matching property, only the lookup item IDs are compared as a set, so order and
        /// duplicates are ignored, and two empty values count as equal. Example: A {4,7} and B
        /// {7,4} match; a later C {4} fails, with C as FailedTarget.
        /// </summary>
        private bool EvaluateMultiSelectMatchingProperties(ObjVerEx target, MatchCriteria criteria, MatchResult result, Dictionary<int,HashSet<int>> valuesByProp)
        {
            if (!result.IsMatch) return false;

            var matchingProperties = criteria.MatchingProperties;
            if (matchingProperties == null || matchingProperties.Count == 0 || !criteria.MultiSelect)
            {
                return true;
            }

            using (this.trace?.StartDisposable($"MultiSelectMatchingProperties - Rule:{criteria.Id} Target:{target}"))
            {
                foreach (var prop in matchingProperties)
                {
                    var lookups = target.GetLookups(prop).Cast<Lookup>().Select(l => l.Item).ToArray();
                    if (!valuesByProp.ContainsKey(prop))
                    {
                        valuesByProp[prop] = lookups.ToHashSet();
                    }
                    else if (!valuesByProp[prop].SetEquals(lookups))
                    {
                        result.IsMatch = false;
                        result.FailedTarget = target.ToString();
                        result.Failure = $"MatchingProperty - {prop} values do not match";
                        return false;
                    }
                }
                return true;
            }
        }

        private void EvaluateAllFilterCriteria(List<ObjVerEx> targets, List<MatchCriteria> criteriaSets, List<MatchResult> results)
        {
            using (this.trace?.StartDisposable($"Filter"))
            {
                // Keyed by a single condition's exported search string. It lives for this call
                // only, so an identical condition in several rules is evaluated once against the
                // same target list. The target lookups for the search path are also built once
                // here.
                var conditionResultCache = new Dictionary<string, MatchResult>();
                var targetsAsLookups = GetTargetsAsLookups(targets);
                for (var i = 0; i < criteriaSets.Count; i++)
                {
                    EvaluateFilterCriteria(targets, criteriaSets[i], results[i], conditionResultCache, targetsAsLookups);
                }
            }
        }
        private bool EvaluateFilterCriteria(List<ObjVerEx> targets, MatchCriteria criteria, MatchResult result, Dictionary<string, MatchResult> conditionResultCache, Lookups targetsAsLookups)
        {
            if (!result.IsMatch) return false;

            string filter = criteria.Filter;
            // A rule without a filter passes this stage.
            if (String.IsNullOrEmpty(filter)) return true;

            using (this.trace?.StartDisposable($"Filter - Rule:{criteria.Id}"))
            {
                var conditions = new SearchConditions();
                conditions.AppendFromExportedSearchString(filter);
                return DoFilterConditionsMatchAllTargets(targets, conditions, result, conditionResultCache, targetsAsLookups);
            }
        }

        private bool DoFilterConditionsMatchAllTargets(List<ObjVerEx> targets, SearchConditions conditions, MatchResult result, Dictionary<string, MatchResult> conditionResultCache, Lookups targetsAsLookups)
        {
            // try to use the condition matching functions as much as possible. they are faster
            // since we need the search processing queue in memory to call them with the target list,
            // we can't search for all in a single batch. so save up the conditions that should
            // use the search processing queue so we can process them all in a single pass at the end
            var conditionsToSearch = new List<(int index, string condString, SearchConditions cond)>();
            // The search conditions collection is indexed from 1. That index also appears in the
            // failure text.
            for (var i = 1; i <= conditions.Count; i++)
            {
                using (this.trace?.StartDisposable($"Condition {i}"))
                {
                    var condition = conditions[i];

                    //ensure no value list entries have pseudo user IDs in them
                    ReplacePseudoUserValuesWithRealValues(condition);

                    var singleConditionSearch = new SearchConditions();
                    //copy just this single condition - used for the cache string and in matching operations
                    singleConditionSearch.Add(-1, condition);
                    // This key is taken after pseudo-user replacement, so conditions that differ
                    // only by pseudo IDs resolved to the same users share a cache entry.
                    var conditionString = singleConditionSearch.GetAsExportedSearchString();

                    MatchResult conditionResult;

                    // grab from the cache if already processed
                    if (!conditionResultCache.TryGetValue(conditionString, out conditionResult))
                    {
                        if (ConditionShouldUseSearchForMatching(condition))
                        {
                            conditionsToSearch.Add((index: i, condString: conditionString, cond: singleConditionSearch));
                            // A deferred condition has no result yet, so the failure check below
                            // is skipped. It is evaluated in the second loop.
                            continue;
                        }
                        else if (IsMissingOrEmptyPropertyCondition(condition))
                        {
                            // A property-equals-empty condition without indirection is decided by
                            // checking whether each target has a value. It does not go through the
                            // vault matcher.
                            conditionResult = EvaluateIsMissingOrEmptyPropertyCondition(targets, condition);
                        }
                        else
                        {
                            conditionResult = EvaluateConditionLocal(targets, singleConditionSearch);
                        }
                        conditionResultCache.Add(conditionString, conditionResult);
                    }

                    if (!conditionResult.IsMatch)
                    {
                        result.IsMatch = false;
                        result.Failure = $"Filter - Condition [{i}] failed";
                        result.FailedTarget = conditionResult.FailedTarget;
                        return false;
                    }
                }
            }

            foreach (var c in conditionsToSearch)
            {
                var index = c.index;
                var conditionString = c.condString;
                var singleConditionSearch = c.cond;
                using (this.trace?.StartDisposable($"Condition {index}"))
                {
                    MatchResult conditionResult;
                    // The cache is checked again because the same condition may appear twice in
                    // one filter. The first occurrence caches its result, and without this check
                    // the second Add would throw.
                    if (!conditionResultCache.TryGetValue(conditionString, out conditionResult))
                    {
                        // A search result only carries a count, so no FailedTarget is set on this
                        // path.
                        conditionResult = EvaluateConditionWithSearch(targetsAsLookups, singleConditionSearch);
                        conditionResultCache.Add(conditionString, conditionResult);
                    }

                    if (!conditionResult.IsMatch)
                    {
                        result.IsMatch = false;
                        result.Failure = $"Filter - Condition [{index}] failed";
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Checks each target in memory, using its loaded info and properties. The first target
        /// that does not match stops the loop and is reported as FailedTarget.
        /// </summary>
        private MatchResult EvaluateConditionLocal(List<ObjVerEx> targets, SearchConditions search)
        {

            foreach (var target in targets)
            {
                var matches = this.vault.ObjectOperations.MatchesSearchConditionsEx(target.Info, search, target.Properties, null);
                if (!matches)
                {
                    return new MatchResult
                    {
                        IsMatch = false,
                        FailedTarget = target.ToString()
                    };
                }
            }
            return new MatchResult
            {
                IsMatch = true
            };
        }

        /// <summary>
        /// Recognizes "property equals nothing": an Equal condition on a direct property value
        /// whose typed value is null. Any indirection level excludes it.
        /// </summary>
        private bool IsMissingOrEmptyPropertyCondition(SearchCondition condition)
        {
            var missingOrEmptyCondition = condition.ConditionType == MFConditionType.MFConditionTypeEqual
                && condition.Expression.Type == MFExpressionType.MFExpressionTypePropertyValue;
            if (!missingOrEmptyCondition) return false;

            missingOrEmptyCondition = condition.TypedValue.IsNULL() || condition.TypedValue.Value is null;
            if (!missingOrEmptyCondition) return false;

            var hasIndirection = (condition.Expression.IndirectionLevels?.Count ?? 0) > 0;
            return !hasIndirection;
        }
        /// <summary>
        /// Passes only when no target has a value for the property. The first target that has one
        /// fails the condition.
        /// </summary>
        private MatchResult EvaluateIsMissingOrEmptyPropertyCondition(List<ObjVerEx> targets, SearchCondition condition)
        {
            foreach (var target in targets)
            {
                if(target.Properties.HasValue(condition.Expression.DataPropertyValuePropertyDef))
                {
                    return new MatchResult
                    {
                        IsMatch = false,
                        FailedTarget = target.ToString()
                    };
                }
            }
            return new MatchResult
            {
                IsMatch = true
            };
        }
        private MatchResult EvaluateConditionWithSearch(Lookups targets, SearchConditions search)
        {

            // Restricts the search to the selected objects through an ObjectID status condition.
            // This mutates the SearchConditions passed in.
            search.AddStatusCondition(MFStatusType.MFStatusTypeObjectID, MFConditionType.MFConditionTypeEqual, MFDataType.MFDatatypeMultiSelectLookup, targets);
            var countInSearch = vault.ObjectSearchOperations.GetObjectCountInSearch(search);

            // Every target must be found by the search. Example: 3 targets, of which 2 meet the
            // condition, give a count of 2, and the condition fails.
            return new MatchResult
            {
                IsMatch = countInSearch >= targets.Count
            };
        }
        /// <summary>
        /// Acts only on lookup or multi-select lookup values whose underlying value list is the
        /// built-in Users list. Pseudo IDs are swapped for real user IDs in a set, which drops
        /// duplicates. Example: {-100, 12} with current user 12 becomes {12} and is written back as
        /// a single lookup.
        /// </summary>
        private void ReplacePseudoUserValuesWithRealValues(SearchCondition condition)
        {
            var searchTv = condition.TypedValue;
            
            if (searchTv.IsNULL() || 
                    !(searchTv.DataType == MFDataType.MFDatatypeLookup || searchTv.DataType == MFDataType.MFDatatypeMultiSelectLookup) ||
                    !SearchConditionsExtender.TryGetUnderlyingValueList(condition, this.vault, out var valueList) ||
                    valueList != (int)MFBuiltInValueList.MFBuiltInValueListUsers) {
                return;
            }

            var modified = false;
            var ids = searchTv.GetValueAsLookups().Cast<Lookup>().Select(l => l.Item).ToHashSet();
            if(ids.Contains(CurrentUserPseudoUserID))
            {
                ids.Remove(CurrentUserPseudoUserID);
                ids.Add(this.currentUserId);
                modified = true;
            }
            if (ids.Contains(CurrentUserAndUsersTheySubstituteForPseudoUserID))
            {
                ids.Remove(CurrentUserAndUsersTheySubstituteForPseudoUserID);
                foreach (UserOrUserGroupID user in GetUserAndUsersTheySubstituteFor())
                {
                    ids.Add(user.UserOrGroupID);
                }
                modified = true;
            }

            // Each replacement adds at least the current user, so a modified set is never empty.
            // One ID is written as a single lookup, more as a multi-select lookup.
            if (modified)
            {
                if(ids.Count == 1)
                {
                    searchTv.SetValue(MFDataType.MFDatatypeLookup, ids.First());
                }
                else
                {
                    searchTv.SetValue(MFDataType.MFDatatypeMultiSelectLookup, ids.ToArray());
                }
            }

        }

        /// <summary>
        /// The first call asks the vault for the users the current user substitutes for and appends
        /// the current user as a user entry. Later calls return that same collection without
        /// querying again.
        /// </summary>
        private UserOrUserGroupIDs GetUserAndUsersTheySubstituteFor()
        {
            if (this.userAndUsersTheySubstituteFor != null)
            {
                return this.userAndUsersTheySubstituteFor;
            }

            this.userAndUsersTheySubstituteFor = this.vault.UserSettingOperations.GetUsersBySubstituteUser(this.currentUserId);
            var current = new UserOrUserGroupID
            {
                UserOrGroupID = this.currentUserId,
                UserOrGroupType = MFUserOrUserGroupType.MFUserOrUserGroupTypeUser
            };
            this.userAndUsersTheySubstituteFor.Add(-1, current);

            return this.userAndUsersTheySubstituteFor;
        }
        private bool ConditionShouldUseSearchForMatching(SearchCondition condition)
        {
            // traversals do NOT work for direct property matching
            var indirection = condition.Expression.IndirectionLevels;
            // Any indirection level sends the condition to the deferred vault search path instead
            // of local matching.
            return indirection != null && indirection.Count > 0;
        }
        /// <summary>
        /// Only object type and ID are carried, not the version. The search therefore tests the
        /// objects themselves.
        /// </summary>
        private Lookups GetTargetsAsLookups(List<ObjVerEx> targets)
        {
            var lookups = new Lookups();
            foreach(var target in targets)
            {
                lookups.Add(-1, new Lookup { ObjectType = target.Type, Item = target.ID});
            }
            return lookups;
        }



        private void EvaluateAllMetaCriteria(List<ObjVerEx> targets, List<MatchCriteria> criteriaSets, List<MatchResult> results, ObjVerExReadCache cache = null)
        {
            using (this.trace?.StartDisposable($"MetaCriteria"))
            {
                // One read cache is built over all targets and shared by every rule's placeholder
                // expansion.
                cache = cache ?? new ObjVerExReadCache(this.vault, targets);
                for (var i = 0; i < criteriaSets.Count; i++)
                {
                    EvaluateMetaCriteria(targets, criteriaSets[i], results[i], cache);
                }
            }
        }

        private bool EvaluateMetaCriteria(List<ObjVerEx> targets, MatchCriteria criteria, MatchResult result, ObjVerExReadCache cache = null)
        {
            if (!result.IsMatch) return false;

            // A rule without a meta property passes this stage.
            if (String.IsNullOrEmpty(criteria.MetaProp)) return true;

            using (this.trace?.StartDisposable($"MetaCriteria - Rule:{criteria.Id}"))
            {
                cache = cache ?? new ObjVerExReadCache(this.vault, targets);
                // The template is built once per rule and expanded for each target.
                var template = new PlaceholderTemplate(this.vault, criteria.MetaProp, this.placeholderSettings);
                foreach (var target in targets)
                {
                    if (!EvaluateMetaCriteria(target, criteria, result, template, cache))
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Expands the template for the target and collects the IDs of the resulting lookups. The
        /// target passes when any of them is in MetaRoles, so MetaRoles must be non-null when
        /// MetaProp is set. Example: expanded {5,9} passes for MetaRoles [9] but fails for [3] with
        /// "Found:[5,9] Allowed:[3]".
        /// </summary>
        private bool EvaluateMetaCriteria(ObjVerEx target, MatchCriteria criteria, MatchResult result, PlaceholderTemplate template, ObjVerExReadCache cache = null)
        {
            if (!result.IsMatch) return false;

            using (this.trace?.StartDisposable($"MetaCriteria - Rule:{criteria.Id} Target:{target}"))
            {
                cache = cache ?? new ObjVerExReadCache(this.vault, new ObjVerEx[] { target });
                var metaRoles = template
                    .Expand(target, cache)
                    .GetExpandedValues<CyviRelAPI.Lookup>()
                    .Select(l => l.Item)
                    .ToHashSet();
                if (!metaRoles.Overlaps(criteria.MetaRoles))
                {
                    result.IsMatch = false;
                    result.FailedTarget = target.ToString();
                    result.Failure = "MetaProperty - " +
                                     $"{criteria.MetaProp} " +
                                     $"Found:[{string.Join(",", metaRoles)}] " +
                                     $"Allowed:[{string.Join(",", criteria.MetaRoles)}]";
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Input shape for the JSON entry point: object version strings to parse, plus the rules to
        /// test against them.
        /// </summary>
        public class MatchCriteriaRequest
        {
            public string[] ObjVers { get; set; }
            public List<MatchCriteria> MatchCriteria { get; set; }
        }
        /// <summary>
        /// One rule. Id appears only in trace text. Null or empty Classes, Workflows and States
        /// place no restriction, and MatchingProperties is only used when MultiSelect is set.
        /// </summary>
        public class MatchCriteria
        {
            public string Id { get; set; }
            public bool MultiSelect { get; set; } = false;
            public int ObjType { get; set; }
            public int[] Classes { get; set; }
            public int[] Workflows { get; set; }
            public int[] States { get; set; }
            public string Filter { get; set; }
            public int[] MetaRoles { get; set; }
            public string MetaProp { get; set; }
            public List<int> MatchingProperties { get; set; }
        }
        /// <summary>
        /// IsMatch starts true, and stages only ever clear it. Failure describes the first failed
        /// check, and FailedTarget is set where a single object can be named.
        /// </summary>
        public class MatchResult
        {
            public bool IsMatch { get; set; } = true;
            public string FailedTarget { get; set; }
            public string Failure { get; set; } = null;
        }

    }
}
