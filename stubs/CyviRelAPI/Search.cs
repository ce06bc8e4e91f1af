// Stand-in for the document server's API (CyviRelAPI): search conditions and their expressions
// (property value, status value, file value, typed value of a value list item), evaluated by the
// in-memory server (ServerSearch.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyviRelAPI
{
	/// <summary>One step of an indirect expression: a property (lookup) or an object type.</summary>
	public class PropertyDefOrObjectType
	{
		/// <summary>True when <see cref="ID"/> is a property definition, false for an object type.</summary>
		public bool PropertyDef { get; set; }
		public int ID { get; set; }

		public PropertyDefOrObjectType Clone() => (PropertyDefOrObjectType)this.MemberwiseClone();
	}

	public class PropertyDefOrObjectTypeClass : PropertyDefOrObjectType
	{
	}

	public class PropertyDefOrObjectTypes : ApiCollection<PropertyDefOrObjectType>
	{
		public PropertyDefOrObjectTypes Clone()
		{
			var copy = new PropertyDefOrObjectTypes();
			foreach (var item in this)
				copy.Add(-1, item.Clone());
			return copy;
		}
	}

	public class Expression
	{
		public MFExpressionType Type { get; set; } = MFExpressionType.MFExpressionTypeNull;
		public int DataPropertyValuePropertyDef { get; set; } = -1;
		public MFParentChildBehavior DataPropertyValueParentChildBehavior { get; set; }
		public MFStatusType DataStatusValueType { get; set; } = MFStatusType.MFStatusTypeNone;
		public MFFileValueType DataFileValueType { get; set; } = MFFileValueType.MFFileValueTypeNone;
		public int DataTypedValueValueList { get; set; } = -1;
		public MFValueListItemPropertyDef DataTypedValueValueListItemPropertyDef { get; set; } = MFValueListItemPropertyDef.MFValueListItemPropertyDefID;
		public MFDataType DataTypedValueDataType { get; set; } = MFDataType.MFDatatypeUninitialized;
		public PropertyDefOrObjectTypes IndirectionLevels { get; set; } = new PropertyDefOrObjectTypes();

		public void SetPropertyValueExpression(int propertyDef, MFParentChildBehavior parentChildBehavior, PropertyDefOrObjectTypes indirectionLevels = null)
		{
			this.Type = MFExpressionType.MFExpressionTypePropertyValue;
			this.DataPropertyValuePropertyDef = propertyDef;
			this.DataPropertyValueParentChildBehavior = parentChildBehavior;
			this.IndirectionLevels = indirectionLevels?.Clone() ?? new PropertyDefOrObjectTypes();
		}

		public void SetStatusValueExpression(MFStatusType statusType, PropertyDefOrObjectTypes indirectionLevels = null)
		{
			this.Type = MFExpressionType.MFExpressionTypeStatusValue;
			this.DataStatusValueType = statusType;
			this.IndirectionLevels = indirectionLevels?.Clone() ?? new PropertyDefOrObjectTypes();
		}

		public void SetFileValueExpression(MFFileValueType fileValueType)
		{
			this.Type = MFExpressionType.MFExpressionTypeFileValue;
			this.DataFileValueType = fileValueType;
			this.IndirectionLevels = new PropertyDefOrObjectTypes();
		}

		/// <summary>An expression on a field of value list items (used by value list item searches).</summary>
		public void SetValueListItemExpression(MFValueListItemPropertyDef valueListItemPropertyDef, MFParentChildBehavior parentChildBehavior, PropertyDefOrObjectTypes indirectionLevels = null)
		{
			this.Type = MFExpressionType.MFExpressionTypeTypedValue;
			this.DataTypedValueValueListItemPropertyDef = valueListItemPropertyDef;
			this.DataPropertyValueParentChildBehavior = parentChildBehavior;
			this.IndirectionLevels = indirectionLevels?.Clone() ?? new PropertyDefOrObjectTypes();
		}

		public void SetTypedValueExpression(MFDataType dataType, int valueList, MFParentChildBehavior parentChildBehavior, PropertyDefOrObjectTypes indirectionLevels = null)
		{
			this.Type = MFExpressionType.MFExpressionTypeTypedValue;
			this.DataTypedValueDataType = dataType;
			this.DataTypedValueValueList = valueList;
			this.DataPropertyValueParentChildBehavior = parentChildBehavior;
			this.IndirectionLevels = indirectionLevels?.Clone() ?? new PropertyDefOrObjectTypes();
		}

		public Expression Clone()
		{
			var copy = (Expression)this.MemberwiseClone();
			copy.IndirectionLevels = this.IndirectionLevels.Clone();
			return copy;
		}
	}

	public class ExpressionClass : Expression
	{
	}

	public class SearchCondition
	{
		public MFConditionType ConditionType { get; set; } = MFConditionType.MFConditionTypeEqual;
		public Expression Expression { get; set; } = new ExpressionClass();
		public TypedValue TypedValue { get; set; } = new TypedValueClass();

		public void Set(Expression expression, MFConditionType conditionType, TypedValue typedValue)
		{
			this.Expression = expression.Clone();
			this.ConditionType = conditionType;
			this.TypedValue = typedValue.Clone();
		}

		public SearchCondition Clone() => new SearchConditionClass { ConditionType = this.ConditionType, Expression = this.Expression.Clone(), TypedValue = this.TypedValue.Clone() };
	}

	public class SearchConditionClass : SearchCondition
	{
	}

	/// <summary>Search conditions; all of them must hold.</summary>
	public class SearchConditions : ApiCollection<SearchCondition>
	{
		public SearchConditions()
		{
		}

		internal SearchConditions(IEnumerable<SearchCondition> items) : base(items)
		{
		}

		/// <summary>Adds a copy of the condition, as the server's collections do (the caller may reuse it).</summary>
		public override void Add(int index, SearchCondition item) => base.Add(index, item?.Clone());

		public SearchConditions Clone() => new SearchConditionsClass(this.Select(c => c.Clone()));

		/// <summary>The conditions as text (the stand-in's JSON form, see the README).</summary>
		public string GetAsExportedSearchString() => SearchConditionsText.Write(this);

		/// <summary>The conditions as text (the flags are not part of the text).</summary>
		public string GetAsExportedSearchString(MFSearchFlags searchFlags) => SearchConditionsText.Write(this);

		/// <summary>Adds the conditions written by <see cref="GetAsExportedSearchString"/>.</summary>
		public void AppendFromExportedSearchString(string searchString)
		{
			foreach (var c in SearchConditionsText.Read(searchString))
				this.Add(-1, c);
		}
	}

	public class SearchConditionsClass : SearchConditions
	{
		public SearchConditionsClass()
		{
		}

		internal SearchConditionsClass(IEnumerable<SearchCondition> items) : base(items)
		{
		}
	}

	public class ObjectSearchResults : ObjectVersions
	{
		internal ObjectSearchResults(IEnumerable<ObjectVersion> items) : base(items)
		{
		}

		public bool MoreResults { get; set; }
	}

	/// <summary>Search conditions as text: a JSON array of
	/// {"expression": {"type": "PropertyValue"|"StatusValue"|"FileValue"|"TypedValue"|"AnyField", "propertyDef": n, "status": "ObjectTypeID"...,
	/// "fileValue": "FileName", "valueListItem": "ID", "indirection": [{"propertyDef": true, "id": n}]}, "condition": "Equal", "dataType": "Lookup", "value": ...}.</summary>
	internal static class SearchConditionsText
	{
		public static string Write(SearchConditions conditions)
		{
			var array = new JArray();
			foreach (SearchCondition c in conditions)
			{
				var e = c.Expression;
				var expr = new JObject { ["type"] = e.Type.ToString().Replace("MFExpressionType", "") };
				switch (e.Type)
				{
					case MFExpressionType.MFExpressionTypePropertyValue:
						expr["propertyDef"] = e.DataPropertyValuePropertyDef;
						break;
					case MFExpressionType.MFExpressionTypeStatusValue:
						expr["status"] = e.DataStatusValueType.ToString().Replace("MFStatusType", "");
						break;
					case MFExpressionType.MFExpressionTypeFileValue:
						expr["fileValue"] = e.DataFileValueType.ToString().Replace("MFFileValueType", "");
						break;
					case MFExpressionType.MFExpressionTypeTypedValue:
						expr["valueListItem"] = e.DataTypedValueValueListItemPropertyDef.ToString().Replace("MFValueListItemPropertyDef", "");
						expr["valueList"] = e.DataTypedValueValueList;
						break;
				}
				if (e.IndirectionLevels.Count > 0)
					expr["indirection"] = new JArray(e.IndirectionLevels.Select(l => new JObject { ["propertyDef"] = l.PropertyDef, ["id"] = l.ID }));
				var tv = c.TypedValue ?? new TypedValue();
				JToken value;
				switch (tv.RawValue)
				{
					case null:
						value = JValue.CreateNull();
						break;
					case Lookup l:
						value = l.Item;
						break;
					case Lookups ls:
						value = new JArray(ls.Select(x => x.Item));
						break;
					case DateTime d:
						value = d.ToString("o");
						break;
					case Timestamp t:
						value = t.Value.ToString("o");
						break;
					default:
						value = JToken.FromObject(tv.RawValue);
						break;
				}
				array.Add(new JObject
				{
					["expression"] = expr,
					["condition"] = c.ConditionType.ToString().Replace("MFConditionType", ""),
					["dataType"] = tv.DataType.ToString().Replace("MFDatatype", ""),
					["value"] = value
				});
			}
			return array.ToString(Formatting.None);
		}

		public static IEnumerable<SearchCondition> Read(string text)
		{
			if (string.IsNullOrWhiteSpace(text))
				yield break;
			var token = JToken.Parse(text);
			var array = token as JArray ?? new JArray(token);
			foreach (JObject o in array)
			{
				var c = new SearchConditionClass();
				var expr = (JObject)o["expression"] ?? new JObject();
				var levels = new PropertyDefOrObjectTypes();
				foreach (JObject l in Server.Array(expr, "indirection"))
					levels.Add(-1, new PropertyDefOrObjectTypeClass { PropertyDef = (bool?)l["propertyDef"] ?? true, ID = (int)l["id"] });
				var type = Server.ParseEnum<MFExpressionType>(expr["type"] ?? "PropertyValue");
				switch (type)
				{
					case MFExpressionType.MFExpressionTypePropertyValue:
						c.Expression.SetPropertyValueExpression((int)expr["propertyDef"], MFParentChildBehavior.MFParentChildBehaviorNone, levels);
						break;
					case MFExpressionType.MFExpressionTypeStatusValue:
						c.Expression.SetStatusValueExpression(Server.ParseEnum<MFStatusType>(expr["status"]), levels);
						break;
					case MFExpressionType.MFExpressionTypeFileValue:
						c.Expression.SetFileValueExpression(Server.ParseEnum<MFFileValueType>(expr["fileValue"]));
						break;
					case MFExpressionType.MFExpressionTypeTypedValue:
						c.Expression.SetValueListItemExpression(Server.ParseEnum<MFValueListItemPropertyDef>(expr["valueListItem"] ?? "ID"), MFParentChildBehavior.MFParentChildBehaviorNone, levels);
						c.Expression.DataTypedValueValueList = (int?)expr["valueList"] ?? -1;
						break;
					default:
						c.Expression.Type = type;
						break;
				}
				c.ConditionType = Server.ParseEnum<MFConditionType>(o["condition"] ?? "Equal");
				var dataType = Server.ParseEnum<MFDataType>(o["dataType"] ?? "Uninitialized");
				var value = o["value"];
				object v = value == null || value.Type == JTokenType.Null ? null
					: value is JArray a ? (object)a.Select(x => (int)x).ToArray()
					: ((JValue)value).Value;
				c.TypedValue = new TypedValueClass();
				c.TypedValue.SetValue(dataType, v);
				yield return c;
			}
		}
	}
}
