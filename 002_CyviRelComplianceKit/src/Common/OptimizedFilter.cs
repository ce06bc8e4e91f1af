using CyviRel.VAF.Common;
using CyviRelAPI;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ComplianceKit.Common
{
    /// <summary>
    /// This is an optimized filter which ensures that when checking concrete ObjVerExes, the fastest possible operations are used.
    /// This is specifically useful for cases where a number of generic conditions are checked separately for ObjectVersions, such as:
    /// - when checking if a property change applies to an object--filter directly;
    /// - when checking documents against an object view, port or from a custom query.
    /// A sequence of N conditions that are checked separately for ObjectVersions is usually MUCH slower than checking them directly upfront or by their combination (remote call versus local search condition matching).
    /// In addition, this will check empty-property-definition conditions locally, taking full account of the object type (M-Files does not consider an implicitly-included property to be explicitly included for class "equals empty" conditions...including the object type property).
    /// </summary>
    public class OptimizedFilter
    {
        protected CyviRelAPI.Vault Vault { get; set; }
        /// <summary>
        /// Each restriction set below is null when no condition constrains it. Null lets any value
        /// pass, while an empty set rejects every object.
        /// </summary>
        protected HashSet<int> ObjTypes { get; set; }
        protected HashSet<int> Classes { get; set; }
        protected HashSet<int> Workflows { get; set; }
        protected HashSet<int> States { get; set; }
        protected List<int> EmptyOrMissing { get; set; }
        /// <summary>
        /// Keyed by property definition ID. An object passes when its lookups on that property
        /// share at least one item with the set.
        /// </summary>
        protected Dictionary<int, HashSet<int>> OneOfs { get; set; }
        protected SearchConditions DirectConditions { get; set; }
        /// <summary>
        /// These flags let IsMatch skip cloning and pseudo-user replacement for condition groups
        /// that reference no pseudo-user.
        /// </summary>
        protected bool DirectConditionsHasPseudoUserReferences { get; set; }
        protected SearchConditions SearchableIndirectConditions { get; set; }
        protected bool IndirectSearchableConditionsHasPseudoUserReferences { get; set; }
        protected SearchConditions NonSearchableIndirectConditions { get; set; }
        protected bool IndirectNonSearchableConditionsHasPseudoUserReferences { get; set; }

        /// <summary>
        /// When true, "equals empty" property conditions are checked locally as "has no value"
        /// instead of being passed to M-Files.
        /// </summary>
        protected bool EqualsNullIsMissing { get; set; }

        /// <summary>
        /// An equals lookup condition becomes a local one-of check only when it has more values
        /// than minLookupsForOneOfOptimization. With the default of 5, that means six or more. Null
        /// conditions leave every restriction unset, so IsMatch then accepts every object.
        /// </summary>
        public OptimizedFilter(CyviRelAPI.Vault vault, CyviRelAPI.SearchConditions conditions, bool equalsNullIsMissing = true, int minLookupsForOneOfOptimization = 5)
        {
            this.Vault = vault;
            this.EqualsNullIsMissing = equalsNullIsMissing;
            if (conditions == null)
                return;
            foreach (CyviRelAPI.SearchCondition sc in conditions)
            {
                // Indirect conditions are never applied locally
                if (sc.IsIndirect())
                {
                    AddIndirectCondition(sc);
                    continue;
                }

                // Only "equals" conditions can be optimized; everything else is included directly.
                if (sc.ConditionType != MFConditionType.MFConditionTypeEqual)
                {
                    AddDirectCondition(sc);
                    continue;
                }

                // Object type conditions are narrowed down locally.
                if (sc.Expression.Type == MFExpressionType.MFExpressionTypeStatusValue)
                {
                    // Only the object type status value is narrowed locally. Other status values
                    // fall through to the direct conditions.
                    if (sc.Expression.DataStatusValueType == MFStatusType.MFStatusTypeObjectTypeID)
                    {
                        IntersectObjTypes(this.ToLookupHashSet(sc.TypedValue));
                        continue;
                    }
                }

                // Check conditions which can handle class, single lookup, and multi-lookup checks efficiently.
                // For everything else, we need to call M-Files to perform a full search operation.
                if (sc.Expression.Type == MFExpressionType.MFExpressionTypePropertyValue)
                {
                    int propId = sc.Expression.DataPropertyValuePropertyDef;

                    // CLASS "EQUALS EMPTY/CLASS "NOT EQUAL TO NON-EMPTY" ARE MORE STRICT THAN M-FILES...M-FILES ALWAYS CONSIDERES THOSE CONDITIONS TO INCLUDE THE IMPLICITLY INCLUDED PROPERTIES.
                    // HERE, WE IMPROVE THIS BY LOCALLY CHECKING THE OBJECT TYPE PROPERTY IN THAT CASE.
                    if (sc.TypedValue.IsNULL())
                    {
                        if (this.EqualsNullIsMissing == false)
                        {
                            AddDirectCondition(sc);
                            continue;
                        }
                        if (this.EmptyOrMissing == null)
                            this.EmptyOrMissing = new List<int>();
                        // Every listed property must have no value for the object to match.
                        this.EmptyOrMissing.Add(propId);
                        continue;
                    }

                    // Every non-empty equals condition also narrows object types to the property's
                    // own type, even when the condition itself ends up direct.
                    this.RestrictObjTypesByProperty(propId);

                    // CHECK THE CLASS PROPERTY
                    if (propId == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass)
                    {
                        this.Classes = this.ToLookupHashSet(sc.TypedValue);
                        // Class IDs are resolved to their object types, so the cheap type check in
                        // IsMatch rejects objects of other types early.
                        this.RestrictObjTypesByClasses(this.Classes);
                        continue;
                    }

                    // CHECK THE WORKFLOW 
                    if (propId == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow)
                    {
                        this.Workflows = this.ToLookupHashSet(sc.TypedValue);
                        continue;
                    }

                    // CHECK THE STATE
                    if (propId == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState)
                    {
                        this.States = this.ToLookupHashSet(sc.TypedValue);
                        continue;
                    }

                    // IN SOME CASES, WE CAN OPTIMIZE ONE-OF CHECKS...
                    if (sc.TypedValue.DataType == MFDataType.MFDatatypeLookup || sc.TypedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup)
                    {
                        // With the default threshold, a condition with six lookups is checked
                        // here, while one with five or fewer stays direct for M-Files to evaluate.
                        HashSet<int> lookups = this.ToLookupHashSet(sc.TypedValue);

                        // WHEN WE HAVE MULTIPLE INTEGER VALUES IN THE EXPRESSION, WE CAN OPTIMIZE THIS INTO A 'ONE-OF' CHECK FOR THE EXPRESSION
                        if (lookups.Count > minLookupsForOneOfOptimization)
                        {
                            if (this.OneOfs == null)
                                this.OneOfs = new Dictionary<int, HashSet<int>>();
                            if (this.OneOfs.ContainsKey(propId) == false)
                            {
                                this.OneOfs.Add(propId, lookups);
                                continue;
                            }
                        }
                    }
                }

                // WE COULD NOT OPTIMIZE THIS--JUST INCLUDE IT DIRECTLY!
                AddDirectCondition(sc);
            }
        }

        private void AddDirectCondition(CyviRelAPI.SearchCondition sc)
        {
            if (DirectConditions == null)
                DirectConditions = new SearchConditions();
            // Index -1 appends the condition.
            DirectConditions.Add(-1, sc);
            // The flag is set once per group, so pseudo-user substitution runs only where it is
            // needed.
            if (sc.HasPseudoUserReferences(Vault))
                DirectConditionsHasPseudoUserReferences = true;
        }

        private void AddIndirectCondition(CyviRelAPI.SearchCondition sc)
        {
            // Indirect property conditions that touch only searchable properties are verified by a
            // remote search. All others go to the local matcher.
            if (sc.Expression.Type == MFExpressionType.MFExpressionTypePropertyValue && sc.ReferencesOnlySearchableProperties(Vault))
            {
                if (SearchableIndirectConditions == null)
                    SearchableIndirectConditions = new SearchConditions();
                SearchableIndirectConditions.Add(-1, sc);
                if (sc.HasPseudoUserReferences(Vault))
                    IndirectSearchableConditionsHasPseudoUserReferences = true;
                return;
            }

            // OTHER CONDITIONS CAN NEVER BE CONSTRAINED IN A REMOTE SEARCH, OR THEY INVOLVE SEARCHABLE PROPERTIES THAT DO NOT ALLOW FOR CONSTRAINED SEARCHES, SO WE AVOID THOSE BECAUSE WE CAN EMULATE THE SEARCH LOCALLY.
            if (NonSearchableIndirectConditions == null)
                NonSearchableIndirectConditions = new SearchConditions();
            NonSearchableIndirectConditions.Add(-1, sc);
            if (sc.HasPseudoUserReferences(Vault))
                IndirectNonSearchableConditionsHasPseudoUserReferences = true;
        }

        /// <summary>
        /// PERFORMS INTERSECTION OF CURRENT OBJECT TYPES AND NARROWED-DOWN CLASSES
        /// </summary>
        /// <param name="classes"></param>
        private void RestrictObjTypesByClasses(HashSet<int> classes)
        {
            HashSet<int> objTypes = new HashSet<int>();
            foreach (int cl in classes)
            {
                ObjectClass objectClass = this.Vault.ClassOperations.GetObjectClass(cl);
                objTypes.Add(objectClass.ObjectType);
                // A document class also admits document collections, so both are kept.
                if (objectClass.ObjectType == (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument)
                    objTypes.Add((int)MFBuiltInObjectType.MFBuiltInObjectTypeDocumentCollection);
            }
            IntersectObjTypes(objTypes);
        }

        /// <summary>
        /// PERFORMS INERSECTION OF CURRENT OBJECT TYPES AND NARROWED-DOWN OBJECT TYPES BY PROPERTY
        /// </summary>
        /// <param name="propId"></param>
        private void RestrictObjTypesByProperty(int propId)
        {
            PropertyDef propertyDef = this.Vault.PropertyDefOperations.GetPropertyDef(propId);
            // A property available to all object types restricts nothing.
            if (!propertyDef.AllObjectTypes)
            {
                HashSet<int> objTypes = new HashSet<int>();
                objTypes.Add(propertyDef.ObjectType);
                if (propertyDef.ObjectType == (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument)
                    objTypes.Add((int)MFBuiltInObjectType.MFBuiltInObjectTypeDocumentCollection);
                IntersectObjTypes(objTypes);
            }
        }

        private void IntersectObjTypes(HashSet<int> objTypes)
        {
            if (this.ObjTypes == null)
            {
                // The first set is adopted as is, and later sets intersect it in place. An empty
                // result makes every IsMatch return false.
                this.ObjTypes = objTypes;
                return;
            }
            this.ObjTypes.IntersectWith(objTypes);
        }

        /// <summary>
        /// CHECKS LOCALLY TO SEE IF AN OBJVERX MATCHES THE CONDITIONS WE CAN LOCALLY CHECK
        /// </summary>
        /// <param name="objVerEx"></param>
        /// <param name="userId"></param>
        public bool IsMatch(ObjVerEx objVerEx, int userId = -100)
        {
            // Local set checks run first, so the remote matching and searches below are reached
            // only by objects that already pass them.
            if (this.ObjTypes != null && this.ObjTypes.Contains(objVerEx.Type) == false)
                return false;

            if (this.Classes != null && this.Classes.Contains(objVerEx.Class) == false)
                return false;

            if (this.Workflows != null && this.Workflows.Contains(objVerEx.Workflow) == false)
                return false;

            if (this.States != null && this.States.Contains(objVerEx.State) == false)
                return false;

            if (this.EmptyOrMissing != null)
            {
                foreach (int propId in this.EmptyOrMissing)
                {
                    // Any value on a listed property fails the local "equals empty" check.
                    if (objVerEx.HasValue(propId))
                        return false;
                }
            }

            if (this.OneOfs != null)
            {
                foreach (KeyValuePair<int, HashSet<int>> kv in this.OneOfs)
                {
                    CyviRelAPI.Lookups l = objVerEx.GetLookups(kv.Key);
                    // An object with no lookups on the property can never overlap the set.
                    if (l.Count == 0)
                        return false;
                    if (kv.Value.Overlaps(l.Cast<CyviRelAPI.Lookup>().Select(x => x.Item)) == false)
                        return false;
                }
            }

            // -100 is the default and means no user was given, so pseudo-user values stay as they
            // are.
            bool usePseudoUserReplacement = userId != -100;
            if (this.DirectConditions != null)
            {
                CyviRelAPI.SearchConditions directConditions = this.DirectConditions;
                if (usePseudoUserReplacement && this.DirectConditionsHasPseudoUserReferences)
                    directConditions = ReplacePseudoUsers(directConditions, userId);

                // Matching uses the properties held in objVerEx, so the direct conditions see that
                // loaded version.
                if (Match(directConditions, objVerEx) == false)
                    return false;
            }

            if (this.SearchableIndirectConditions != null)
            {
                CyviRelAPI.SearchConditions indirectConditions = this.SearchableIndirectConditions;
                if (usePseudoUserReplacement && this.IndirectSearchableConditionsHasPseudoUserReferences)
                    indirectConditions = ReplacePseudoUsers(indirectConditions, userId);

                foreach (CyviRelAPI.SearchCondition sc in indirectConditions)
                {
                    // If the property at indirection index 1 is empty on the object, the indirect
                    // condition cannot hold, so the remote search is skipped.
                    CyviRelAPI.PropertyDefOrObjectType propertyDefOrObjectType = sc.Expression.IndirectionLevels[1];
                    if (propertyDefOrObjectType.PropertyDef && objVerEx.HasValue(propertyDefOrObjectType.ID) == false)
                        return false;
                }

                // This is a remote search, the most expensive step, so it comes after every local
                // check.
                if (indirectConditions.TestMatchBySearch(objVerEx) == false)
                    return false;
            }

            if (this.NonSearchableIndirectConditions != null)
            {
                CyviRelAPI.SearchConditions indirectConditions = this.NonSearchableIndirectConditions;
                if (usePseudoUserReplacement && this.IndirectNonSearchableConditionsHasPseudoUserReferences)
                    indirectConditions = ReplacePseudoUsers(indirectConditions, userId);
                if (Match(indirectConditions, objVerEx) == false)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// This runs the same checks in the same order as the ObjVerEx overload. Local checks read
        /// the cached data, and only the remote checks use data.Target and data.UserId.
        /// </summary>
        public bool IsMatch(CachedObjVerFilterData data)
        {
            if (this.ObjTypes != null && this.ObjTypes.Contains(data.ObjType) == false)
                return false;

            if (this.Classes != null && this.Classes.Contains(data.Class) == false)
                return false;

            if (this.Workflows != null && this.Workflows.Contains(data.Workflow) == false)
                return false;

            if (this.States != null && this.States.Contains(data.State) == false)
                return false;

            if (this.EmptyOrMissing != null)
            {
                foreach (int propId in this.EmptyOrMissing)
                {
                    if (data.HasValue(propId))
                        return false;
                }
            }

            if (this.OneOfs != null)
            {
                foreach (KeyValuePair<int, HashSet<int>> kv in this.OneOfs)
                {
                    if (kv.Value.Overlaps(data.GetLookups(kv.Key)) == false)
                        return false;
                }
            }

            ObjVerEx objVerEx = data.Target;
            int userId = data.UserId;
            bool usePseudoUserReplacement = userId != -100;
            if (this.DirectConditions != null)
            {
                CyviRelAPI.SearchConditions directConditions = this.DirectConditions;
                if (usePseudoUserReplacement && this.DirectConditionsHasPseudoUserReferences)
                    directConditions = ReplacePseudoUsers(directConditions, userId);

                if (Match(directConditions, objVerEx) == false)
                    return false;
            }

            if (this.SearchableIndirectConditions != null)
            {
                CyviRelAPI.SearchConditions indirectConditions = this.SearchableIndirectConditions;
                if (usePseudoUserReplacement && this.IndirectSearchableConditionsHasPseudoUserReferences)
                    indirectConditions = ReplacePseudoUsers(indirectConditions, userId);

                foreach (CyviRelAPI.SearchCondition sc in indirectConditions)
                {
                    CyviRelAPI.PropertyDefOrObjectType propertyDefOrObjectType = sc.Expression.IndirectionLevels[1];
                    if (propertyDefOrObjectType.PropertyDef && data.HasValue(propertyDefOrObjectType.ID) == false)
                        return false;
                }

                if (indirectConditions.TestMatchBySearch(objVerEx) == false)
                    return false;
            }

            if (this.NonSearchableIndirectConditions != null)
            {
                CyviRelAPI.SearchConditions indirectConditions = this.NonSearchableIndirectConditions;
                if (usePseudoUserReplacement && this.IndirectNonSearchableConditionsHasPseudoUserReferences)
                    indirectConditions = ReplacePseudoUsers(indirectConditions, userId);
                if (Match(indirectConditions, objVerEx) == false)
                    return false;
            }

            return true;
        }

        private bool Match(CyviRelAPI.SearchConditions conditions, ObjVerEx objVerEx)
        {
            return objVerEx.Vault.ObjectOperations.MatchesSearchConditionsEx(objVerEx.Info, conditions, objVerEx.Properties, null);
        }

        private HashSet<int> ToLookupHashSet(CyviRelAPI.TypedValue tv)
        {
            // Duplicate lookup items collapse into one entry.
            return tv.GetValueAsLookups().Cast<CyviRelAPI.Lookup>().Select(x => x.Item).ToHashSet();
        }

        private SearchConditions ReplacePseudoUsers(CyviRelAPI.SearchConditions conditions, int userId)
        {
            // This works on a clone, so the stored conditions keep their pseudo-user values for
            // later calls with other users.
            CyviRelAPI.SearchConditions converted = conditions.Clone();
            converted.ReplacePseudoUserValuesWithRealValues(this.Vault, userId, null);
            return converted;
        }
    }
}
