/*
 * Collects extension helpers for collections, identifiers, lookups and vault search conditions.
 * IsMatch tests one object against conditions by matching its current properties, while
 * TestMatchBySearch runs a vault search narrowed to that object's ID. The pseudo-user helpers rely
 * on TryGetUnderlyingValueListEx to confirm that a condition targets the users value list. They
 * also share a lazily built substitute resolver, so the server is asked for substitute users at
 * most once per resolver. IsMatch, TestMatchBySearch and GetConditionWithPseudoUserValuesReplaced
 * clone their input before changing it.
 */
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ComplianceKit.Common
{
    public static class Extensions
    {
        public static List<T> RemoveNulls<T>(this List<T> collection)
        {
            collection.RemoveAll(x => x == null);
            return collection;
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> enumerable)
        {
            if (enumerable == null)
            {
                return true;
            }

            // A string is an IEnumerable<char>, so it is checked with string.IsNullOrEmpty.
            // Collections answer from Count without enumerating, and only other sequences fall
            // back to Any, which starts enumerating them.
            if (enumerable is string)
            {
                return string.IsNullOrEmpty(enumerable as string);
            }

            if (enumerable is ICollection<T>)
            {
                return (enumerable as ICollection<T>).Count < 1;
            }

            return !enumerable.Any();
        }

        public static bool IsNullOrEmpty<T>(this ICollection<T> collection)
        {
            if (collection == null)
            {
                return true;
            }

            return collection.Count < 1;
        }

        /// <summary>
        /// Checks if the passed <see cref="MFIdentifier"/> is null, empty or is not resolved identifier.
        /// </summary>
        public static bool IsNullOrUnresolved(this MFIdentifier mfi)
        {
            return mfi == null || mfi.IsEmpty || !mfi.IsResolved;
        }

        /// <summary>
        /// With equalsNullIsMissing set, an "equals NULL" test on a direct property is read as "the
        /// property is absent". The object fails at once if Properties.HasValue reports a value for
        /// that property. Otherwise the condition is dropped, and MatchesSearchConditionsEx
        /// evaluates the rest against the object's info and properties.
        /// </summary>
        public static bool IsMatch(this SearchConditions searchConditions, ObjVerEx objVerEx, bool equalsNullIsMissing = false)
        {
            if (objVerEx is null) throw new ArgumentNullException(nameof(objVerEx));

            // The clone lets the loop below remove conditions without changing the caller's
            // collection.
            var c = searchConditions.Clone();

            if (equalsNullIsMissing)
            {
                // Indices run from Count down to 1, so removing index i never shifts a condition
                // that has not been visited yet.
                for (var i = c.Count; i > 0; --i)
                {
                    var condition = c[i];
                    if (condition.ConditionType != MFConditionType.MFConditionTypeEqual)
                        continue;

                    if (condition.Expression.Type != MFExpressionType.MFExpressionTypePropertyValue)
                        continue;

                    if (!condition.TypedValue.IsNULL())
                        continue;

                    if ((condition.Expression.IndirectionLevels?.Count ?? 0) > 0)
                        continue;

                    if (objVerEx.Properties.HasValue(condition.Expression.DataPropertyValuePropertyDef))
                        return false;

                    c.Remove(i);
                }
            }

            return objVerEx.Vault.ObjectOperations.MatchesSearchConditionsEx(objVerEx.Info, c, objVerEx.Properties);
        }


        /// <summary>
        /// A clone of the conditions gets an extra "object ID equals this object" status condition,
        /// and any nonzero result count means a match. The vault defaults to the object's own
        /// vault.
        /// </summary>
        public static bool TestMatchBySearch(this SearchConditions conditions, ObjVerEx objVerEx, Vault vault = null)
        {
            conditions = conditions.Clone();
            conditions.AddStatusCondition(MFStatusType.MFStatusTypeObjectID, MFConditionType.MFConditionTypeEqual, MFDataType.MFDatatypeLookup, objVerEx.ToLookup());
            vault = vault ?? objVerEx.Vault;
            return vault.ObjectSearchOperations.GetObjectCountInSearch(conditions) > 0;
        }

        /// <summary>
        /// Checks every indirection level that is a property definition, then the final property
        /// when the expression is a property value. Each check fetches the definition from the
        /// vault. The first definition without ObjectsSearchableByThisProperty returns false.
        /// </summary>
        public static bool ReferencesOnlySearchableProperties(this SearchCondition condition, Vault vault)
        {
            foreach (PropertyDefOrObjectType pdot in condition.Expression.IndirectionLevels)
            {
                if (pdot.PropertyDef)
                {
                    PropertyDef indirPropDef = vault.PropertyDefOperations.GetPropertyDef(pdot.ID);
                    if (!indirPropDef.ObjectsSearchableByThisProperty)
                        return false;
                }
            }
            if (condition.Expression.Type == MFExpressionType.MFExpressionTypePropertyValue)
            {
                PropertyDef propDef = vault.PropertyDefOperations.GetPropertyDef(condition.Expression.DataPropertyValuePropertyDef);
                if (!propDef.ObjectsSearchableByThisProperty)
                    return false;
            }
            return true;
        }

        public static bool IsIndirect(this SearchCondition condition)
        {
            return (condition?.Expression?.IndirectionLevels?.Count ?? 0) > 0;
        }

        /// <summary>
        /// Recognises the shape IsMatch treats as "property is missing": an Equal, property-value,
        /// non-indirect condition with a NULL value. It also accepts a typed value whose Value is
        /// null. propertyId stays -1 whenever the method returns false.
        /// </summary>
        public static bool IsMissingOrEmptyPropertyCondition(this SearchCondition condition, out int propertyId)
        {
            propertyId = -1;
            if (condition.ConditionType == MFConditionType.MFConditionTypeEqual)
            {
                if (condition.Expression.Type == MFExpressionType.MFExpressionTypePropertyValue)
                {
                    if (condition.TypedValue.IsNULL()
                        || condition.TypedValue.Value is null)
                    {
                        if ((condition.Expression.IndirectionLevels?.Count ?? 0) == 0)
                        {
                            propertyId = condition.Expression.DataPropertyValuePropertyDef;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The Lazy delays GetUsersBySubstituteUser until Value is first read. A resolver that is
        /// never read costs no server call, and a shared one makes the call once.
        /// </summary>
        public static Lazy<UserOrUserGroupIDs> GetSubstituteResolver(this Vault vault, int userId)
        {
            return new Lazy<UserOrUserGroupIDs>(() => vault.UserSettingOperations.GetUsersBySubstituteUser(userId));
        }

        /// <summary>
        /// One resolver is built here and handed to every condition, so the substitute lookup is
        /// shared. Every condition is processed, and the result is true if any of them was changed.
        /// </summary>
        public static bool ReplacePseudoUserValuesWithRealValues(this SearchConditions conditions, Vault vault, int userId, Lazy<UserOrUserGroupIDs> substitueResolver = null)
        {
            substitueResolver = substitueResolver ?? vault.GetSubstituteResolver(userId);

            var modified = false;
            foreach (SearchCondition condition in conditions)
            {
                var subModified = condition.ReplacePseudoUserValuesWithRealValues(vault, userId, substitueResolver);
                if (subModified)
                    modified = true;
            }

            return modified;
        }

        /// <summary>
        /// True only for a non-NULL value whose underlying list is the users value list and that
        /// holds a lookup item of -100 or -103.
        /// </summary>
        public static bool HasPseudoUserReferences(this SearchCondition condition, Vault vault)
        {
            if (condition.TypedValue.IsNULL() ||
                !condition.TryGetUnderlyingValueListEx(vault, out int valueList) ||
                valueList != (int)MFBuiltInValueList.MFBuiltInValueListUsers)
            {
                return false;
            }

            return condition.TypedValue.GetValueAsLookups().Cast<Lookup>().Any(l => l.Item == -100 || l.Item == -103);
        }

        /// <summary>
        /// Only user-list lookups are rewritten. The logged-in-user pseudo ID becomes userId, and
        /// the substitute pseudo ID becomes userId plus every ID the resolver returns. The HashSet
        /// drops duplicates: items {logged-in user, 7} with userId 7 collapse to {7}, which is
        /// stored as a single lookup rather than a multi-select. If neither pseudo ID is present,
        /// the value is left as it was.
        /// </summary>
        public static bool ReplacePseudoUserValuesWithRealValues(this SearchCondition condition, Vault vault, int userId, Lazy<UserOrUserGroupIDs> substituteResolver = null)
        {
            var tv = condition.TypedValue;
            if (tv.IsNULL() ||
                !condition.TryGetUnderlyingValueListEx(vault, out int valueList) ||
                valueList != (int)MFBuiltInValueList.MFBuiltInValueListUsers)
            {
                return false;
            }

            var modified = false;

            var source = tv.GetValueAsLookups().Cast<Lookup>().Select(l => l.Item);
            var lookupSet = source.ToHashSet();
            if (lookupSet.Contains((int)MFBuiltInPseudoUser.MFBuiltInPseudoUserLoggedInUser))
            {
                lookupSet.Remove((int)MFBuiltInPseudoUser.MFBuiltInPseudoUserLoggedInUser);
                lookupSet.Add(userId);
                modified = true;
            }

            if (lookupSet.Contains((int)MFBuiltInPseudoUser.MFBuiltInPseudoUserLoggedInUsersSubstituteUser))
            {
                lookupSet.Remove((int)MFBuiltInPseudoUser.MFBuiltInPseudoUserLoggedInUsersSubstituteUser);
                lookupSet.Add(userId);

                substituteResolver = substituteResolver ?? vault.GetSubstituteResolver(userId);
                foreach (var substituteId in substituteResolver.Value)
                    lookupSet.Add(substituteId.UserOrGroupID);

                modified = true;
            }

            if (!modified)
                return false;

            if (lookupSet.Count == 1)
                tv.SetValue(MFDataType.MFDatatypeLookup, lookupSet.First());
            else
                tv.SetValue(MFDataType.MFDatatypeMultiSelectLookup, lookupSet.ToArray());

            return true;
        }

        /// <summary>
        /// Works on a clone and leaves the given condition alone. Unlike
        /// ReplacePseudoUserValuesWithRealValues, it skips the NULL and users-list checks and
        /// always rewrites the value. So a multi-select holding one item comes back as a single
        /// lookup, and an empty set comes back as an empty multi-select.
        /// </summary>
        public static SearchCondition GetConditionWithPseudoUserValuesReplaced(this SearchCondition condition, Vault vault, int userId, Lazy<UserOrUserGroupIDs> substituteResolver)
        {
            var c = condition.Clone();
            var tv = c.TypedValue;

            var source = tv.GetValueAsLookups().Cast<Lookup>().Select(l => l.Item);
            var lookupSet = source.ToHashSet();
            if (lookupSet.Contains((int)MFBuiltInPseudoUser.MFBuiltInPseudoUserLoggedInUser))
            {
                lookupSet.Remove((int)MFBuiltInPseudoUser.MFBuiltInPseudoUserLoggedInUser);
                lookupSet.Add(userId);
            }

            if (lookupSet.Contains((int)MFBuiltInPseudoUser.MFBuiltInPseudoUserLoggedInUsersSubstituteUser))
            {
                lookupSet.Remove((int)MFBuiltInPseudoUser.MFBuiltInPseudoUserLoggedInUsersSubstituteUser);
                lookupSet.Add(userId);

                substituteResolver = substituteResolver ?? vault.GetSubstituteResolver(userId);
                foreach (var substituteId in substituteResolver.Value)
                    lookupSet.Add(substituteId.UserOrGroupID);
            }

            if (lookupSet.Count == 1)
                tv.SetValue(MFDataType.MFDatatypeLookup, lookupSet.First());
            else
                tv.SetValue(MFDataType.MFDatatypeMultiSelectLookup, lookupSet.ToArray());

            return c;
        }

        /// <summary>
        /// Tries these sources in order: the first lookup's ObjectType when the value is non-NULL
        /// and that type is 0 or more, the users list for "checked out to" status conditions, the
        /// typed-value expression's list, then the property definition's value list. Non-lookup
        /// data types and other expressions return false with -1.
        /// </summary>
        public static bool TryGetUnderlyingValueListEx(this SearchCondition condition, Vault vault, out int valueList)
        {
            valueList = -1;

            if (condition.TypedValue.DataType != MFDataType.MFDatatypeLookup && condition.TypedValue.DataType != MFDataType.MFDatatypeMultiSelectLookup)
                return false;

            if (!condition.TypedValue.IsNULL())
            {
                var lookups = condition.TypedValue.GetValueAsLookups();
                if (lookups[1].ObjectType >= 0)
                {
                    valueList = lookups[1].ObjectType;
                    return true;
                }
            }

            if (condition.Expression.Type == MFExpressionType.MFExpressionTypeStatusValue && condition.Expression.DataStatusValueType == MFStatusType.MFStatusTypeCheckedOutTo)
            {
                valueList = (int)MFBuiltInValueList.MFBuiltInValueListUsers;
                return true;
            }

            if (condition.Expression.Type == MFExpressionType.MFExpressionTypeTypedValue)
            {
                valueList = condition.Expression.DataTypedValueValueList;
                return true;
            }

            if (condition.Expression.Type == MFExpressionType.MFExpressionTypePropertyValue)
            {
                // Any exception while fetching the property definition is swallowed, and the
                // method falls through to return false.
                try
                {
                    var propDefId = condition.Expression.DataPropertyValuePropertyDef;
                    PropertyDef propDef = vault.PropertyDefOperations.GetPropertyDef(propDefId);
                    valueList = propDef.ValueList;
                    return true;
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false instead of calling HasValue when the object is null or the identifier is
        /// null, empty or unresolved.
        /// </summary>
        public static bool HasResolvedValue(this ObjVerEx objVerEx, MFIdentifier mfi)
        {
            if (objVerEx is null)
                return false;

            if (mfi.IsNullOrUnresolved())
                return false;

            return objVerEx.HasValue(mfi);
        }

        /// <summary>
        /// Different counts fail first. Order-dependent mode compares items by position. The
        /// default order-independent mode copies both sides into 0-based arrays, sorts them by Item
        /// and compares them pairwise. Versions are compared too unless VersionIndependent is set,
        /// so by default [5 v1, 3 v2] equals [3 v2, 5 v1] but not [5 v2, 3 v2].
        /// </summary>
        public static bool IsEqualEx(this Lookups lookups, Lookups otherLookups, EqualityCompareOptions options = EqualityCompareOptions.OrderIndependent)
        {
            if (lookups.Count != otherLookups.Count)
                return false;

            var orderDependent = !options.HasFlag(EqualityCompareOptions.OrderIndependent);
            var versionDependent = !options.HasFlag(EqualityCompareOptions.VersionIndependent);

            if (orderDependent)
            {
                for (int i = 1; i <= otherLookups.Count; i++)
                {
                    if (lookups[i].Item != otherLookups[i].Item)
                        return false;

                    if (versionDependent && lookups[i].Version != otherLookups[i].Version)
                        return false;
                }

                return true;
            }
            else
            {
                var a = new Lookup[lookups.Count];
                var b = new Lookup[lookups.Count];
                for (int i = 1; i <= lookups.Count; i++)
                {
                    a[i - 1] = lookups[i];
                    b[i - 1] = otherLookups[i];
                }

                Array.Sort(a, (x, y) => x.Item.CompareTo(y.Item));
                Array.Sort(b, (x, y) => x.Item.CompareTo(y.Item));

                for (int i = 0; i < a.Length; i++)
                {
                    if (a[i].Item != b[i].Item)
                        return false;

                    if (versionDependent && a[i].Version != b[i].Version)
                        return false;
                }
            }

            return true;
        }
    }
}
