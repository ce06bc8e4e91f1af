// Stand-in for the document server's API (CyviRelAPI): the in-memory server's search, evaluating
// search conditions (property values with indirection, status values, file names, value list item
// fields, any field) on the stored objects and value list items.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyviRelAPI
{
	internal partial class Server
	{
		/// <summary>The version of the object that a search by the user sees.</summary>
		public SVersion VisibleVersion(SObject obj, int user)
		{
			if (obj.CheckedOut && obj.Latest.CheckedOutTo != user && user != -102)
				return obj.LatestCheckedIn ?? obj.Latest;
			return obj.Latest;
		}

		public List<(SObject obj, SVersion version)> Search(SearchConditions conditions, int user, MFSearchFlags flags)
		{
			var list = conditions?.ToList() ?? new List<SearchCondition>();
			bool deletedAsked = list.Any(c => c.Expression.Type == MFExpressionType.MFExpressionTypeStatusValue && c.Expression.DataStatusValueType == MFStatusType.MFStatusTypeDeleted);
			var result = new List<(SObject, SVersion)>();
			foreach (var obj in this.Objects.Values.OrderBy(o => o.Type).ThenBy(o => o.ID).ToList())
			{
				if (obj.Deleted && !deletedAsked)
					continue;
				var version = this.VisibleVersion(obj, user);
				if (list.All(c => this.Matches(c, obj, version, null, user)))
					result.Add((obj, version));
			}
			return result;
		}

		/// <summary>Whether the object (with the given properties, when given) meets every condition.</summary>
		public bool MatchesAll(SearchConditions conditions, SObject obj, SVersion version, PropertyValues properties, int user)
		{
			return conditions == null || conditions.All(c => this.Matches(c, obj, version, properties, user));
		}

		private bool Matches(SearchCondition condition, SObject obj, SVersion version, PropertyValues properties, int user)
		{
			var expr = condition.Expression;
			var wanted = this.ResolvePseudoUsers(condition.TypedValue, user);
			var targets = this.FollowIndirection(expr.IndirectionLevels, obj, version, properties, user);
			bool negative = condition.ConditionType == MFConditionType.MFConditionTypeNotEqual
				|| condition.ConditionType == MFConditionType.MFConditionTypeDoesNotContain
				|| condition.ConditionType == MFConditionType.MFConditionTypeDoesNotStartWith
				|| condition.ConditionType == MFConditionType.MFConditionTypeDoesNotMatchWildcardPattern;
			if (targets.Count == 0)
				return negative || (condition.ConditionType == MFConditionType.MFConditionTypeEqual && wanted.IsNULL());
			foreach (var (o, v, props) in targets)
			{
				bool match;
				switch (expr.Type)
				{
					case MFExpressionType.MFExpressionTypePropertyValue:
						var pv = props != null ? props.SearchForProperty(expr.DataPropertyValuePropertyDef) : v.Get(expr.DataPropertyValuePropertyDef);
						match = Compare(pv?.TypedValue, condition.ConditionType, wanted);
						break;
					case MFExpressionType.MFExpressionTypeStatusValue:
						match = Compare(this.StatusValue(expr.DataStatusValueType, o, v), condition.ConditionType, wanted);
						break;
					case MFExpressionType.MFExpressionTypeFileValue:
						if (expr.DataFileValueType == MFFileValueType.MFFileValueTypeHasFiles)
							match = Compare(new TypedValue(MFDataType.MFDatatypeBoolean, v.Files.Count > 0), condition.ConditionType, wanted);
						else
							match = negative
								? v.Files.All(f => Compare(new TypedValue(MFDataType.MFDatatypeText, File.FileNames.Of(f.Title, f.Extension)), condition.ConditionType, wanted))
								: v.Files.Any(f => Compare(new TypedValue(MFDataType.MFDatatypeText, File.FileNames.Of(f.Title, f.Extension)), condition.ConditionType, wanted));
						break;
					case MFExpressionType.MFExpressionTypeAnyField:
						var all = (props?.ToList() ?? v.Properties).Select(p => p.TypedValue.DisplayValue).Concat(v.Files.Select(f => f.Title));
						match = all.Any(t => t.IndexOf(wanted.DisplayValue ?? "", StringComparison.OrdinalIgnoreCase) >= 0) != negative;
						break;
					default:
						match = false;
						break;
				}
				if (match)
					return true;
			}
			return false;
		}

		private List<(SObject, SVersion, PropertyValues)> FollowIndirection(PropertyDefOrObjectTypes levels, SObject obj, SVersion version, PropertyValues properties, int user)
		{
			var current = new List<(SObject, SVersion, PropertyValues)> { (obj, version, properties) };
			foreach (PropertyDefOrObjectType level in levels ?? new PropertyDefOrObjectTypes())
			{
				var next = new List<(SObject, SVersion, PropertyValues)>();
				foreach (var (o, v, props) in current)
				{
					IEnumerable<PropertyValue> candidates = props?.ToList() ?? v.Properties;
					if (level.PropertyDef)
						candidates = candidates.Where(p => p.PropertyDef == level.ID);
					else
						candidates = candidates.Where(p => this.PropertyDefs.TryGetValue(p.PropertyDef, out var pd) && pd.ValueList == level.ID);
					foreach (var pv in candidates)
					{
						if (pv.TypedValue.IsNULL() || (pv.TypedValue.DataType != MFDataType.MFDatatypeLookup && pv.TypedValue.DataType != MFDataType.MFDatatypeMultiSelectLookup))
							continue;
						int valueList = this.PropertyDefs.TryGetValue(pv.PropertyDef, out var pdef) ? pdef.ValueList : -1;
						foreach (Lookup l in pv.TypedValue.GetValueAsLookups())
						{
							var target = this.FindObject(valueList >= 0 ? valueList : l.ObjectType, l.Item);
							if (target != null)
								next.Add((target, this.VisibleVersion(target, user), null));
						}
					}
				}
				current = next;
			}
			return current;
		}

		private TypedValue StatusValue(MFStatusType status, SObject obj, SVersion version)
		{
			switch (status)
			{
				case MFStatusType.MFStatusTypeObjectTypeID:
					return new TypedValue(MFDataType.MFDatatypeLookup, obj.Type);
				case MFStatusType.MFStatusTypeObjectID:
					return new TypedValue(MFDataType.MFDatatypeInteger, obj.ID);
				case MFStatusType.MFStatusTypeObjectVersionID:
					return new TypedValue(MFDataType.MFDatatypeInteger, version.Version);
				case MFStatusType.MFStatusTypeDeleted:
					return new TypedValue(MFDataType.MFDatatypeBoolean, obj.Deleted);
				case MFStatusType.MFStatusTypeCheckedOut:
					return new TypedValue(MFDataType.MFDatatypeBoolean, obj.CheckedOut);
				case MFStatusType.MFStatusTypeCheckedOutTo:
					return obj.CheckedOut ? new TypedValue(MFDataType.MFDatatypeLookup, obj.Latest.CheckedOutTo) : new TypedValue(MFDataType.MFDatatypeLookup, null);
				case MFStatusType.MFStatusTypeIsLatestCheckedInVersion:
					return new TypedValue(MFDataType.MFDatatypeBoolean, obj.LatestCheckedIn == version);
				default:
					return new TypedValue();
			}
		}

		private TypedValue ResolvePseudoUsers(TypedValue value, int user)
		{
			if (value == null)
				return new TypedValue();
			if (value.RawValue is Lookup || value.RawValue is Lookups)
			{
				var lookups = value.GetValueAsLookups();
				bool changed = false;
				var result = new Lookups();
				foreach (Lookup l in lookups)
				{
					if (l.Item == (int)MFBuiltInPseudoUser.MFBuiltInPseudoUserLoggedInUser)
					{
						result.Add(-1, new Lookup { ObjectType = l.ObjectType, Item = user });
						changed = true;
					}
					else if (l.Item == (int)MFBuiltInPseudoUser.MFBuiltInPseudoUserLoggedInUsersSubstituteUser)
					{
						foreach (int id in this.Users.TryGetValue(user, out var me) ? me.SubstituteFor : new List<int>())
							result.Add(-1, new Lookup { ObjectType = l.ObjectType, Item = id });
						changed = true;
					}
					else
						result.Add(-1, l);
				}
				if (changed)
					return new TypedValue(MFDataType.MFDatatypeMultiSelectLookup, result);
			}
			return value;
		}

		/// <summary>Compares an object's value with the value of a condition.</summary>
		internal static bool Compare(TypedValue actual, MFConditionType type, TypedValue wanted)
		{
			bool actualNull = actual == null || actual.IsNULL();
			bool wantedNull = wanted == null || wanted.IsNULL();
			switch (type)
			{
				case MFConditionType.MFConditionTypeEqual:
					if (wantedNull)
						return actualNull;
					if (actualNull)
						return false;
					if (IsLookup(actual) || IsLookup(wanted))
						return LookupIDs(actual).Intersect(LookupIDs(wanted)).Any();
					return actual.CompareTo(wanted) == 0;
				case MFConditionType.MFConditionTypeNotEqual:
					return !Compare(actual, MFConditionType.MFConditionTypeEqual, wanted);
				case MFConditionType.MFConditionTypeGreaterThan:
					return !actualNull && !wantedNull && Scalar(actual).CompareTo(Scalar(wanted)) > 0;
				case MFConditionType.MFConditionTypeLessThan:
					return !actualNull && !wantedNull && Scalar(actual).CompareTo(Scalar(wanted)) < 0;
				case MFConditionType.MFConditionTypeGreaterThanOrEqual:
					return !actualNull && !wantedNull && Scalar(actual).CompareTo(Scalar(wanted)) >= 0;
				case MFConditionType.MFConditionTypeLessThanOrEqual:
					return !actualNull && !wantedNull && Scalar(actual).CompareTo(Scalar(wanted)) <= 0;
				case MFConditionType.MFConditionTypeContains:
					if (IsLookup(actual) && IsLookup(wanted))
						return LookupIDs(wanted).All(id => LookupIDs(actual).Contains(id));
					return !actualNull && actual.DisplayValue.IndexOf(wanted?.DisplayValue ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
				case MFConditionType.MFConditionTypeDoesNotContain:
					return !Compare(actual, MFConditionType.MFConditionTypeContains, wanted);
				case MFConditionType.MFConditionTypeStartsWith:
					return !actualNull && actual.DisplayValue.StartsWith(wanted?.DisplayValue ?? "", StringComparison.OrdinalIgnoreCase);
				case MFConditionType.MFConditionTypeDoesNotStartWith:
					return !Compare(actual, MFConditionType.MFConditionTypeStartsWith, wanted);
				case MFConditionType.MFConditionTypeMatchesWildcardPattern:
					string pattern = "^" + Regex.Escape(wanted?.DisplayValue ?? "").Replace("\\*", ".*").Replace("\\?", ".") + "$";
					return !actualNull && Regex.IsMatch(actual.DisplayValue, pattern, RegexOptions.IgnoreCase);
				case MFConditionType.MFConditionTypeDoesNotMatchWildcardPattern:
					return !Compare(actual, MFConditionType.MFConditionTypeMatchesWildcardPattern, wanted);
				case MFConditionType.MFConditionTypeContainsAnyBitwise:
					return !actualNull && !wantedNull && (Convert.ToInt64(actual.Value) & Convert.ToInt64(wanted.Value)) != 0;
				case MFConditionType.MFConditionTypeDoesNotContainAnyBitwise:
					return !Compare(actual, MFConditionType.MFConditionTypeContainsAnyBitwise, wanted);
				default:
					return false;
			}
		}

		private static bool IsLookup(TypedValue tv) => tv != null && (tv.DataType == MFDataType.MFDatatypeLookup || tv.DataType == MFDataType.MFDatatypeMultiSelectLookup || tv.RawValue is Lookup || tv.RawValue is Lookups);

		private static IEnumerable<int> LookupIDs(TypedValue tv)
		{
			if (tv == null || tv.IsNULL())
				return Enumerable.Empty<int>();
			if (tv.RawValue is Lookup || tv.RawValue is Lookups)
				return tv.GetValueAsLookups().Select(l => l.Item).ToList();
			return new[] { Convert.ToInt32(tv.Value, CultureInfo.InvariantCulture) };
		}

		private static IComparable Scalar(TypedValue tv)
		{
			var v = tv.ComparableValue();
			switch (v)
			{
				case int i:
					return (decimal)i;
				case long l:
					return (decimal)l;
				case double d:
					return (decimal)d;
				case IComparable c:
					return c;
				default:
					return v?.ToString() ?? "";
			}
		}

		/// <summary>Whether a value list item meets the conditions (on its ID, name, owner or deleted flag).</summary>
		public bool MatchesItem(SearchConditions conditions, int id, string name, bool deleted, int owner)
		{
			foreach (SearchCondition c in conditions ?? new SearchConditions())
			{
				TypedValue actual;
				switch (c.Expression.DataTypedValueValueListItemPropertyDef)
				{
					case MFValueListItemPropertyDef.MFValueListItemPropertyDefName:
						actual = new TypedValue(MFDataType.MFDatatypeText, name);
						break;
					case MFValueListItemPropertyDef.MFValueListItemPropertyDefDeleted:
						actual = new TypedValue(MFDataType.MFDatatypeBoolean, deleted);
						break;
					case MFValueListItemPropertyDef.MFValueListItemPropertyDefOwner:
						actual = new TypedValue(MFDataType.MFDatatypeInteger, owner);
						break;
					default:
						actual = new TypedValue(MFDataType.MFDatatypeInteger, id);
						break;
				}
				if (c.Expression.Type == MFExpressionType.MFExpressionTypeStatusValue && c.Expression.DataStatusValueType == MFStatusType.MFStatusTypeDeleted)
					actual = new TypedValue(MFDataType.MFDatatypeBoolean, deleted);
				if (!Compare(actual, c.ConditionType, c.TypedValue))
					return false;
			}
			return true;
		}
	}
}
