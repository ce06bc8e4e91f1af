// Stand-in for the application framework (CyviRel.VAF): extension methods on server API types (property values,
// lookups, search conditions) and JSON. They sit in the API's namespace because the application calls them wherever
// it uses the API types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using Newtonsoft.Json.Linq;

namespace CyviRelAPI
{
	/// <summary>
	/// The framework's extension methods on API types.
	/// </summary>
	public static class FrameworkApiExtensions
	{
		/// <summary>
		/// The property value, or null.
		/// </summary>
		public static PropertyValue GetProperty(this PropertyValues values, MFIdentifier propertyDef)
		{
			if (values == null || propertyDef == null || propertyDef.ID < 0)
				return null;
			int index = values.IndexOf(propertyDef.ID);
			return index < 1 ? null : values[index];
		}

		public static bool Exists(this PropertyValues values, MFIdentifier propertyDef)
		{
			return GetProperty(values, propertyDef) != null;
		}

		/// <summary>
		/// True if the property is there with a value.
		/// </summary>
		public static bool HasValue(this PropertyValues values, MFIdentifier propertyDef)
		{
			var pv = GetProperty(values, propertyDef);
			return pv != null && !pv.TypedValue.IsNULL() && !string.IsNullOrEmpty(pv.TypedValue.DisplayValue);
		}

		/// <summary>
		/// Sets (adds or replaces) a property value.
		/// </summary>
		public static void SetProperty(this PropertyValues values, PropertyValue propertyValue)
		{
			int index = values.IndexOf(propertyValue.PropertyDef);
			if (index >= 1)
				values.Remove(index);
			values.Add(-1, propertyValue);
		}

		public static void SetProperty(this PropertyValues values, MFIdentifier propertyDef, MFDataType dataType, object value)
		{
			var pv = new PropertyValue();
			pv.PropertyDef = propertyDef.ID;
			ObjVerEx.SetTypedValue(pv.TypedValue, dataType, value);
			SetProperty(values, pv);
		}

		/// <summary>
		/// Removes the properties the server maintains (IDs below 100 except class, name, workflow and state).
		/// </summary>
		public static void RemoveSystemProperties(this PropertyValues values)
		{
			for (int i = values.Count; i >= 1; i--)
			{
				int id = values[i].PropertyDef;
				if (id >= 0 && id < 100 && !MFUtils.DefaultClassPropertyDefs.Contains(id))
					values.Remove(i);
			}
		}

		public static bool TryGetProperty(this PropertyValues values, MFIdentifier propertyDef, out PropertyValue propertyValue)
		{
			propertyValue = GetProperty(values, propertyDef);
			return propertyValue != null;
		}

		/// <summary>
		/// Removes a property (if there).
		/// </summary>
		public static bool RemoveProperty(this PropertyValues values, MFIdentifier propertyDef)
		{
			if (values == null || propertyDef == null)
				return false;
			int index = values.IndexOf(propertyDef.ID);
			if (index < 1)
				return false;
			values.Remove(index);
			return true;
		}

		/// <summary>
		/// The value of a boolean property (false if missing or empty).
		/// </summary>
		public static bool HasFlag(this PropertyValues values, MFIdentifier propertyDef)
		{
			var pv = GetProperty(values, propertyDef);
			return pv != null && !pv.TypedValue.IsNULL() && pv.TypedValue.Value is bool b && b;
		}

		/// <summary>
		/// The value converted to T (default if empty).
		/// </summary>
		public static T GetValue<T>(this PropertyValue propertyValue)
		{
			if (propertyValue == null || propertyValue.TypedValue.IsNULL() || propertyValue.TypedValue.Value == null)
				return default(T);
			var value = propertyValue.TypedValue.Value;
			if (value is T t)
				return t;
			return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// True if both hold the same value (lookups compared by item, in any order when asked).
		/// </summary>
		public static bool IsEqual(this PropertyValue propertyValue, PropertyValue other, EqualityCompareOptions options = EqualityCompareOptions.Default)
		{
			if (propertyValue == null || other == null)
				return ReferenceEquals(propertyValue, other);
			var a = propertyValue.TypedValue;
			var b = other.TypedValue;
			if (a.IsNULL() || b.IsNULL())
				return a.IsNULL() && b.IsNULL();
			if (a.DataType == MFDataType.MFDatatypeLookup || a.DataType == MFDataType.MFDatatypeMultiSelectLookup)
			{
				var ia = Items(a);
				var ib = Items(b);
				if ((options & EqualityCompareOptions.OrderIndependent) != 0)
				{
					ia.Sort();
					ib.Sort();
				}
				return ia.SequenceEqual(ib);
			}
			if (a.Value is DateTime da && b.Value is DateTime db)
			{
				if ((options & EqualityCompareOptions.LocalTimesAsUTC) != 0)
					return DateTime.SpecifyKind(da, DateTimeKind.Utc) == DateTime.SpecifyKind(db, DateTimeKind.Utc);
				return da == db;
			}
			return string.Equals(a.DisplayValue, b.DisplayValue, (options & EqualityCompareOptions.TextValuesAsVaultSensitiveStrings) != 0 ? StringComparison.Ordinal : StringComparison.Ordinal);
		}

		private static List<int> Items(TypedValue value)
		{
			if (value.DataType == MFDataType.MFDatatypeLookup)
				return new List<int> { value.GetValueAsLookup().Item };
			return value.GetValueAsLookups().Cast<Lookup>().Select(l => l.Item).ToList();
		}

		/// <summary>
		/// Adds the item to a (multi-select) lookup value unless there already.
		/// </summary>
		/// <returns>True if the value changed.</returns>
		public static bool AddLookup(this PropertyValue propertyValue, int item, int version = -1)
		{
			var lookups = propertyValue.TypedValue.IsNULL() ? new Lookups()
				: propertyValue.TypedValue.DataType == MFDataType.MFDatatypeLookup ? Single(propertyValue.TypedValue.GetValueAsLookup())
				: propertyValue.TypedValue.GetValueAsLookups();
			if (lookups.Cast<Lookup>().Any(l => l.Item == item))
				return false;
			lookups.Add(-1, new Lookup { Item = item, Version = version });
			propertyValue.TypedValue.SetValueToMultiSelectLookup(lookups);
			return true;
		}

		/// <summary>
		/// Removes the item from a (multi-select) lookup value.
		/// </summary>
		/// <returns>True if the value changed.</returns>
		public static bool RemoveLookup(this PropertyValue propertyValue, int item)
		{
			if (propertyValue.TypedValue.IsNULL())
				return false;
			var dataType = propertyValue.TypedValue.DataType;
			var lookups = dataType == MFDataType.MFDatatypeLookup ? Single(propertyValue.TypedValue.GetValueAsLookup()) : propertyValue.TypedValue.GetValueAsLookups();
			var kept = new Lookups();
			bool removed = false;
			foreach (Lookup l in lookups)
			{
				if (l.Item == item)
					removed = true;
				else
					kept.Add(-1, l);
			}
			if (!removed)
				return false;
			if (dataType == MFDataType.MFDatatypeLookup && kept.Count == 0)
				propertyValue.TypedValue.SetValueToNULL(MFDataType.MFDatatypeLookup);
			else
				propertyValue.TypedValue.SetValueToMultiSelectLookup(kept);
			return true;
		}

		private static Lookups Single(Lookup lookup)
		{
			var lookups = new Lookups();
			lookups.Add(-1, lookup);
			return lookups;
		}

		/// <summary>
		/// True if the value is not empty.
		/// </summary>
		public static bool HasValue(this PropertyValue propertyValue)
		{
			return propertyValue != null && !propertyValue.TypedValue.IsNULL() && !propertyValue.TypedValue.IsUninitialized();
		}

		/// <summary>
		/// True if the value is not empty.
		/// </summary>
		public static bool HasValue(this TypedValue typedValue)
		{
			return typedValue != null && !typedValue.IsNULL() && !typedValue.IsUninitialized();
		}

		/// <summary>
		/// The (first) item of a lookup value, or -1.
		/// </summary>
		public static int GetLookupID(this PropertyValue propertyValue)
		{
			if (!HasValue(propertyValue))
				return -1;
			var tv = propertyValue.TypedValue;
			if (tv.DataType == MFDataType.MFDatatypeLookup)
				return tv.GetValueAsLookup().Item;
			if (tv.DataType == MFDataType.MFDatatypeMultiSelectLookup)
				return tv.GetValueAsLookups().Cast<Lookup>().Select(l => l.Item).DefaultIfEmpty(-1).First();
			return -1;
		}

		/// <summary>
		/// Adds the object (of the given version when exactVersion) to a multi-select lookup property (created when missing).
		/// </summary>
		/// <returns>True if the value changed.</returns>
		public static bool AddLookup(this PropertyValues values, MFIdentifier propertyDef, ObjVer objVer, bool exactVersion = false)
		{
			var pv = GetProperty(values, propertyDef);
			if (pv == null)
			{
				pv = new PropertyValue();
				pv.PropertyDef = propertyDef.ID;
				pv.TypedValue.SetValueToNULL(MFDataType.MFDatatypeMultiSelectLookup);
				values.Add(-1, pv);
				pv = GetProperty(values, propertyDef);
			}
			return pv.AddLookup(objVer.ID, exactVersion ? objVer.Version : -1);
		}

		/// <summary>
		/// The value of a boolean property, or the default when missing or empty.
		/// </summary>
		public static bool HasFlag(this PropertyValues values, MFIdentifier propertyDef, bool defaultValue)
		{
			var pv = GetProperty(values, propertyDef);
			if (pv == null || pv.TypedValue.IsNULL() || !(pv.TypedValue.Value is bool b))
				return defaultValue;
			return b;
		}

		/// <summary>
		/// The object of the lookup.
		/// </summary>
		public static ObjVerEx ToObjVerEx(this Lookup lookup, Vault vault)
		{
			return new ObjVerEx(vault, lookup);
		}

		/// <summary>
		/// "type-id-version" (with includeVersion false: "type-id").
		/// </summary>
		public static string ToString(this ObjVer objVer, bool includeVersion)
		{
			return includeVersion ? MFUtils.ObjVerString(objVer) : MFUtils.ObjIDString(objVer.ObjID);
		}

		/// <summary>
		/// True if the lookups share an item.
		/// </summary>
		public static bool Intersects(this Lookups lookups, Lookups other)
		{
			if (lookups == null || other == null)
				return false;
			var items = new HashSet<int>(lookups.Cast<Lookup>().Select(l => l.Item));
			return other.Cast<Lookup>().Any(l => items.Contains(l.Item));
		}

		/// <summary>
		/// The objects of the lookups (latest versions unless a lookup names a version).
		/// </summary>
		public static List<ObjVerEx> ToObjVerExs(this Lookups lookups, Vault vault)
		{
			return (lookups ?? new Lookups()).Cast<Lookup>().Select(l => new ObjVerEx(vault, l)).ToList();
		}

		/// <summary>
		/// Adds a property value condition.
		/// </summary>
		public static void AddPropertyCondition(this SearchConditions conditions, MFIdentifier propertyDef, MFConditionType conditionType, MFDataType dataType, object value)
		{
			var expression = new Expression();
			expression.SetPropertyValueExpression(propertyDef.ID, MFParentChildBehavior.MFParentChildBehaviorNone);
			var typedValue = new TypedValue();
			ObjVerEx.SetTypedValue(typedValue, dataType, value);
			var condition = new SearchCondition();
			condition.Set(expression, conditionType, typedValue);
			conditions.Add(-1, condition);
		}

		/// <summary>
		/// Adds a status value condition (a multi-select lookup value of objects: any of them).
		/// </summary>
		public static void AddStatusCondition(this SearchConditions conditions, MFStatusType statusType, MFConditionType conditionType, MFDataType dataType, object value)
		{
			var expression = new Expression();
			expression.SetStatusValueExpression(statusType);
			var typedValue = new TypedValue();
			if (value is IEnumerable<ObjVerEx> objects)
				value = objects.Select(o => o.ID).ToArray();
			ObjVerEx.SetTypedValue(typedValue, dataType, value);
			var condition = new SearchCondition();
			condition.Set(expression, conditionType, typedValue);
			conditions.Add(-1, condition);
		}

		/// <summary>
		/// Runs the search and returns the results (up to the limit; 0: no limit).
		/// </summary>
		public static IEnumerable<ObjVerEx> SearchForObjectsByConditionsSegmented(this SearchConditions conditions, Vault vault, int SearchLimit = 0)
		{
			var results = vault.ObjectSearchOperations.SearchForObjectsByConditionsEx(conditions, MFSearchFlags.MFSearchFlagNone, false, SearchLimit, 60);
			return new SearchResultsPager(vault, results, 500).GetAllObjects();
		}

		/// <summary>
		/// True for null, empty values, empty objects and arrays.
		/// </summary>
		public static bool IsEmpty(this JToken token)
		{
			return token == null
				|| token.Type == JTokenType.Null
				|| token.Type == JTokenType.Undefined
				|| (token.Type == JTokenType.String && string.IsNullOrEmpty((string)token))
				|| (token.Type == JTokenType.Object && !token.HasValues)
				|| (token.Type == JTokenType.Array && !token.HasValues);
		}

		/// <summary>
		/// Removes the null-valued properties (at every depth).
		/// </summary>
		public static JObject RemoveNulls(this JObject obj)
		{
			if (obj == null)
				return null;
			foreach (var property in obj.Properties().ToList())
			{
				if (property.Value.Type == JTokenType.Null)
					property.Remove();
				else if (property.Value is JObject child)
					child.RemoveNulls();
				else if (property.Value is JArray array)
					foreach (var element in array.OfType<JObject>())
						element.RemoveNulls();
			}
			return obj;
		}
	}
}
