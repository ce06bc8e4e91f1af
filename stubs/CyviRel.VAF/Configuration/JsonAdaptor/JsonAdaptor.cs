// Stand-in for the application framework (CyviRel.VAF): JSON forms of search conditions and typed values as they
// appear in configurations, turned into CyviRelAPI objects against a vault (aliases resolved) and matched against
// objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyviRel.VAF.Common;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyviRel.VAF.Configuration.JsonAdaptor
{
	/// <summary>
	/// A typed value in JSON: a data type and a value (for lookups: item IDs, aliases or GUIDs).
	/// </summary>
	public class TypedValueJA
	{
		public MFDataType DataType { get; set; } = MFDataType.MFDatatypeUninitialized;

		public object Value { get; set; }

		/// <summary>
		/// The typed value (lookup items given by alias or GUID resolved in the vault).
		/// </summary>
		public TypedValue ToApiObject(Vault vault, int valueList = -1)
		{
			var typedValue = new TypedValue();
			var value = Value is JToken token ? token.ToObject<object>() : Value;
			if (value == null || (value is string s && s.Length == 0))
			{
				typedValue.SetValueToNULL(DataType);
				return typedValue;
			}
			switch (DataType)
			{
				case MFDataType.MFDatatypeLookup:
					typedValue.SetValue(DataType, ResolveItem(vault, FirstOf(value), valueList));
					break;
				case MFDataType.MFDatatypeMultiSelectLookup:
					var items = value is IEnumerable enumerable && !(value is string) ? enumerable.Cast<object>() : new[] { value };
					typedValue.SetValue(DataType, items.Select(i => ResolveItem(vault, i, valueList)).ToArray());
					break;
				case MFDataType.MFDatatypeInteger:
					typedValue.SetValue(DataType, Convert.ToInt32(value, CultureInfo.InvariantCulture));
					break;
				case MFDataType.MFDatatypeInteger64:
					typedValue.SetValue(DataType, Convert.ToInt64(value, CultureInfo.InvariantCulture));
					break;
				case MFDataType.MFDatatypeFloating:
					typedValue.SetValue(DataType, Convert.ToDouble(value, CultureInfo.InvariantCulture));
					break;
				case MFDataType.MFDatatypeBoolean:
					typedValue.SetValue(DataType, value is string b ? bool.Parse(b) : Convert.ToBoolean(value, CultureInfo.InvariantCulture));
					break;
				case MFDataType.MFDatatypeDate:
				case MFDataType.MFDatatypeTimestamp:
					typedValue.SetValue(DataType, value is DateTime d ? d : DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
					break;
				default:
					typedValue.SetValue(DataType, Convert.ToString(value, CultureInfo.InvariantCulture));
					break;
			}
			return typedValue;
		}

		private static object FirstOf(object value)
		{
			if (value is IEnumerable enumerable && !(value is string))
				return enumerable.Cast<object>().FirstOrDefault();
			return value;
		}

		private static int ResolveItem(Vault vault, object item, int valueList)
		{
			switch (item)
			{
				case null:
					return -1;
				case int i:
					return i;
				case long l:
					return (int)l;
				case MFIdentifier identifier:
					return Resolve(vault, identifier);
				default:
					return Resolve(vault, new MFIdentifier(Convert.ToString(item, CultureInfo.InvariantCulture)));
			}
		}

		private static int Resolve(Vault vault, MFIdentifier identifier)
		{
			if (identifier.IsID || identifier.IsResolved)
				return identifier.ID;
			identifier.Resolve(vault);
			return identifier.ID;
		}
	}

	/// <summary>
	/// An expression in JSON.
	/// </summary>
	public class ExpressionJA
	{
		public MFExpressionType Type { get; set; } = MFExpressionType.MFExpressionTypePropertyValue;

		/// <summary>
		/// For property value expressions.
		/// </summary>
		public MFIdentifier PropertyDef { get; set; }

		public MFStatusType StatusType { get; set; } = MFStatusType.MFStatusTypeNone;

		public MFFileValueType FileType { get; set; } = MFFileValueType.MFFileValueTypeNone;

		/// <summary>
		/// Lookup properties followed before the expression (indirect conditions).
		/// </summary>
		public List<MFIdentifier> IndirectionLevels { get; set; }

		public Expression ToApiObject(Vault vault)
		{
			var expression = new Expression();
			PropertyDefOrObjectTypes levels = null;
			if (IndirectionLevels != null && IndirectionLevels.Count > 0)
			{
				levels = new PropertyDefOrObjectTypes();
				foreach (var level in IndirectionLevels)
				{
					if (!level.IsResolved && !level.IsID)
						level.Resolve(vault, typeof(PropertyDef), true);
					levels.Add(-1, new PropertyDefOrObjectType { PropertyDef = true, ID = level.ID });
				}
			}
			switch (Type)
			{
				case MFExpressionType.MFExpressionTypePropertyValue:
					if (PropertyDef == null)
						throw new InvalidOperationException("A property value expression needs a property definition.");
					if (!PropertyDef.IsResolved && !PropertyDef.IsID)
						PropertyDef.Resolve(vault, typeof(PropertyDef), true);
					expression.SetPropertyValueExpression(PropertyDef.ID, MFParentChildBehavior.MFParentChildBehaviorNone, levels);
					break;
				case MFExpressionType.MFExpressionTypeStatusValue:
					expression.SetStatusValueExpression(StatusType, levels);
					break;
				case MFExpressionType.MFExpressionTypeFileValue:
					expression.SetFileValueExpression(FileType);
					break;
				default:
					expression.Type = Type;
					break;
			}
			return expression;
		}
	}

	/// <summary>
	/// A search condition in JSON.
	/// </summary>
	public class SearchConditionJA
	{
		public MFConditionType ConditionType { get; set; } = MFConditionType.MFConditionTypeEqual;

		public ExpressionJA Expression { get; set; } = new ExpressionJA();

		public TypedValueJA TypedValue { get; set; } = new TypedValueJA();

		public SearchCondition ToApiObject(Vault vault)
		{
			var expression = Expression.ToApiObject(vault);
			int valueList = -1;
			if (expression.Type == MFExpressionType.MFExpressionTypePropertyValue && expression.DataPropertyValuePropertyDef >= 0)
			{
				var def = vault.PropertyDefOperations.GetPropertyDef(expression.DataPropertyValuePropertyDef);
				if (def.BasedOnValueList)
					valueList = def.ValueList;
			}
			var condition = new SearchCondition();
			condition.Set(expression, ConditionType, TypedValue.ToApiObject(vault, valueList));
			return condition;
		}
	}

	/// <summary>
	/// Search conditions in JSON (all must hold).
	/// </summary>
	public class SearchConditionsJA : List<SearchConditionJA>
	{
		public SearchConditionsJA()
		{
		}

		/// <summary>
		/// The JSON form of API conditions.
		/// </summary>
		public SearchConditionsJA(SearchConditions conditions)
		{
			foreach (SearchCondition c in conditions)
			{
				object value = c.TypedValue.IsNULL() ? null : c.TypedValue.Value;
				if (value != null && c.TypedValue.DataType == MFDataType.MFDatatypeLookup)
					value = c.TypedValue.GetValueAsLookup().Item;
				else if (value != null && c.TypedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup)
					value = c.TypedValue.GetValueAsLookups().Cast<Lookup>().Select(l => l.Item).ToArray();
				Add(new SearchConditionJA
				{
					ConditionType = c.ConditionType,
					Expression = new ExpressionJA
					{
						Type = c.Expression.Type,
						PropertyDef = c.Expression.DataPropertyValuePropertyDef >= 0 ? new MFIdentifier(c.Expression.DataPropertyValuePropertyDef) : null,
						StatusType = c.Expression.DataStatusValueType,
						FileType = c.Expression.DataFileValueType,
						IndirectionLevels = c.Expression.IndirectionLevels.Cast<PropertyDefOrObjectType>().Select(l => new MFIdentifier(l.ID)).ToList(),
					},
					TypedValue = new TypedValueJA { DataType = c.TypedValue.DataType, Value = value },
				});
			}
		}

		/// <summary>
		/// The conditions as JSON.
		/// </summary>
		public string ToJson()
		{
			return JsonConvert.SerializeObject(this);
		}

		public SearchConditions ToApiObject(Vault vault)
		{
			var conditions = new SearchConditions();
			foreach (var c in this.Where(c => c != null))
				conditions.Add(-1, c.ToApiObject(vault));
			return conditions;
		}

		/// <summary>
		/// True if the object version matches every condition (no conditions: true).
		/// </summary>
		/// <param name="throwException">Throw when the conditions cannot be evaluated (otherwise: no match).</param>
		/// <param name="userID">The user the conditions are evaluated for (not used by the in-memory server).</param>
		public bool IsMatch(ObjVerEx objVerEx, bool throwException = false, int userID = -1)
		{
			if (objVerEx == null || Count == 0)
				return Count == 0;
			try
			{
				var conditions = ToApiObject(objVerEx.Vault);
				return objVerEx.Vault.ObjectOperations.MatchesSearchConditionsEx(objVerEx.Info, conditions, objVerEx.Properties);
			}
			catch (Exception)
			{
				if (throwException)
					throw;
				return false;
			}
		}

		/// <summary>
		/// True if the object version matches every condition, evaluated at the given time.
		/// </summary>
		public bool IsMatch(ObjVerEx objVerEx, bool throwException, DateTime currentTime)
		{
			return IsMatch(objVerEx, throwException, -1);
		}

		/// <summary>
		/// Checks that the conditions can be turned into API conditions in the vault.
		/// </summary>
		public bool Validate(Vault vault, ValidationResultBase validationResult, IConfiguration configuration, string settingName)
		{
			try
			{
				ToApiObject(vault);
				return true;
			}
			catch (Exception ex)
			{
				validationResult?.ReportCustomFailure(configuration, "SearchConditions", settingName, ex.Message, true);
				return false;
			}
		}
	}
}

namespace CyviRel.VAF.Configuration
{
	using CyviRel.VAF.Configuration.JsonAdaptor;

	/// <summary>
	/// How a property value is set: not at all, a literal value, or a value computed from placeholders.
	/// </summary>
	public class TypedValueSetter
	{
		public TypedValueSettingMode Mode { get; set; }

		/// <summary>
		/// The literal value (Mode Value).
		/// </summary>
		public TypedValueJA TypedValue { get; set; }

		/// <summary>
		/// The placeholder template (Mode DynamicValue / UsePattern).
		/// </summary>
		public string DynamicValue { get; set; }
	}

	/// <summary>
	/// A property and how its value is set.
	/// </summary>
	public class PropertyValueSetter
	{
		[MFPropertyDef(AllowEmpty = true)]
		public MFIdentifier Property { get; set; }

		public TypedValueSetter Value { get; set; }
	}
}
