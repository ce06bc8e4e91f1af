// Stand-in for the document server's API (CyviRelAPI): object and version identities, typed values,
// lookups, property values and the small value lists (Strings, IDRange, user or group IDs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyviRelAPI
{
	public class ObjID
	{
		public int Type { get; set; }
		public int ID { get; set; }

		public ObjID()
		{
		}

		public ObjID(int type, int id)
		{
			this.Type = type;
			this.ID = id;
		}

		public void SetIDs(int objType, int id)
		{
			this.Type = objType;
			this.ID = id;
		}

		public ObjID Clone() => new ObjID(this.Type, this.ID);

		public override bool Equals(object obj) => obj is ObjID o && o.Type == this.Type && o.ID == this.ID;

		public override int GetHashCode() => this.Type * 397 ^ this.ID;

		public override string ToString() => $"({this.Type}-{this.ID})";
	}

	public class ObjIDClass : ObjID
	{
	}

	public class ObjVer
	{
		public int Type { get; set; }
		public int ID { get; set; }
		/// <summary>The version number; -1 means the latest version.</summary>
		public int Version { get; set; } = -1;

		public ObjVer()
		{
		}

		public ObjVer(int type, int id, int version)
		{
			this.Type = type;
			this.ID = id;
			this.Version = version;
		}

		public ObjID ObjID
		{
			get => new ObjID(this.Type, this.ID);
			set
			{
				this.Type = value.Type;
				this.ID = value.ID;
			}
		}

		public void SetIDs(int objType, int id, int version)
		{
			this.Type = objType;
			this.ID = id;
			this.Version = version;
		}

		public void SetObjIDAndVersion(ObjID objID, int version)
		{
			this.Type = objID.Type;
			this.ID = objID.ID;
			this.Version = version;
		}

		public ObjVer Clone() => new ObjVer(this.Type, this.ID, this.Version);

		public override bool Equals(object obj) => obj is ObjVer o && o.Type == this.Type && o.ID == this.ID && o.Version == this.Version;

		public override int GetHashCode() => (this.Type * 397 ^ this.ID) * 397 ^ this.Version;

		public override string ToString() => $"({this.Type}-{this.ID}-{this.Version})";
	}

	public class ObjVerClass : ObjVer
	{
	}

	public class ObjVers : ApiCollection<ObjVer>
	{
		public ObjVers()
		{
		}

		internal ObjVers(IEnumerable<ObjVer> items) : base(items)
		{
		}
	}

	public class ObjIDs : ApiCollection<ObjID>
	{
	}

	public class FileVer
	{
		public int ID { get; set; }
		public int Version { get; set; } = -1;

		public FileVer()
		{
		}

		public FileVer(int id, int version)
		{
			this.ID = id;
			this.Version = version;
		}

		public FileVer Clone() => new FileVer(this.ID, this.Version);

		public override string ToString() => $"{this.ID}-{this.Version}";
	}

	public class FileVerClass : FileVer
	{
	}

	/// <summary>A point in time; the server keeps it in UTC.</summary>
	public interface ITimestamp
	{
		DateTime ToDateTime(DateTimeKind kind);
		ITimestamp UtcToLocalTime();
		ITimestamp LocalTimeToUtc();
	}

	public class Timestamp : ITimestamp
	{
		public DateTime Value { get; set; }

		public Timestamp()
		{
		}

		public Timestamp(DateTime value)
		{
			this.Value = value;
		}

		public DateTime ToDateTime(DateTimeKind kind) => DateTime.SpecifyKind(this.Value, kind);

		public int Year => this.Value.Year;
		public int Month => this.Value.Month;
		public int Day => this.Value.Day;
		public int Hour => this.Value.Hour;
		public int Minute => this.Value.Minute;
		public int Second => this.Value.Second;

		public void SetValue(DateTime value) => this.Value = value;

		public ITimestamp UtcToLocalTime() => new Timestamp(DateTime.SpecifyKind(this.Value, DateTimeKind.Utc).ToLocalTime());

		public ITimestamp LocalTimeToUtc() => new Timestamp(DateTime.SpecifyKind(this.Value, DateTimeKind.Local).ToUniversalTime());

		public override string ToString() => this.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
	}

	public class TimestampClass : Timestamp
	{
	}

	public class Lookup
	{
		public int ObjectType { get; set; }
		public int Item { get; set; }
		/// <summary>The version the lookup points to; -1 follows the latest version.</summary>
		public int Version { get; set; } = -1;
		public string DisplayValue { get; set; } = "";
		public bool Deleted { get; set; }
		public bool Hidden { get; set; }
		public string ItemGUID { get; set; } = "";
		public string DisplayID { get; set; } = "";

		public Lookup Clone() => new Lookup { ObjectType = this.ObjectType, Item = this.Item, Version = this.Version, DisplayValue = this.DisplayValue, Deleted = this.Deleted, Hidden = this.Hidden, ItemGUID = this.ItemGUID, DisplayID = this.DisplayID };

		public override string ToString() => string.IsNullOrEmpty(this.DisplayValue) ? this.Item.ToString(CultureInfo.InvariantCulture) : this.DisplayValue;
	}

	public class LookupClass : Lookup
	{
	}

	public class Lookups : ApiCollection<Lookup>
	{
		public Lookups()
		{
		}

		internal Lookups(IEnumerable<Lookup> items) : base(items)
		{
		}

		/// <summary>Adds a copy of the lookup, as the server's collections do (the caller may reuse it).</summary>
		public override void Add(int index, Lookup item) => base.Add(index, item?.Clone());

		/// <summary>The 1-based index of the lookup that points to the item, or -1.</summary>
		public int GetLookupIndexByItem(int item)
		{
			int index = this.Items.FindIndex(l => l.Item == item);
			return index < 0 ? -1 : index + 1;
		}

		public Lookup GetLookupByItem(int item) => this.Items.FirstOrDefault(l => l.Item == item);

		public Lookups Clone() => new Lookups(this.Items.Select(l => l.Clone()));
	}

	public class LookupsClass : Lookups
	{
	}

	/// <summary>A value of one data type (text, number, date, lookup(s) ...).</summary>
	public class TypedValue
	{
		private object value;

		public MFDataType DataType { get; private set; } = MFDataType.MFDatatypeUninitialized;

		/// <summary>The plain value: string, int, long, double, DateTime, bool; a lookup gives its item ID,
		/// a multi-select lookup an int array of item IDs.</summary>
		public object Value
		{
			get
			{
				switch (this.value)
				{
					case Lookup l:
						return l.Item;
					case Lookups ls:
						return ls.Select(l => (object)l.Item).ToArray();
					case Timestamp t:
						return t.Value;
					default:
						return this.value;
				}
			}
			set => this.SetValue(this.DataType, value);
		}

		public TypedValue()
		{
		}

		public TypedValue(MFDataType dataType, object value)
		{
			this.SetValue(dataType, value);
		}

		public string DisplayValue
		{
			get
			{
				switch (this.value)
				{
					case null:
						return "";
					case Lookup l:
						return l.ToString();
					case Lookups ls:
						return string.Join("; ", ls.Select(l => l.ToString()));
					default:
						return this.GetValueAsLocalizedText();
				}
			}
		}

		public void SetValue(MFDataType dataType, object newValue)
		{
			this.DataType = dataType;
			this.value = Convert(dataType, newValue);
		}

		public void SetValueToNULL(MFDataType dataType)
		{
			this.DataType = dataType;
			this.value = null;
		}

		public void SetValueToLookup(Lookup lookup)
		{
			this.DataType = MFDataType.MFDatatypeLookup;
			this.value = lookup?.Clone();
		}

		public void SetValueToMultiSelectLookup(Lookups lookups)
		{
			this.DataType = MFDataType.MFDatatypeMultiSelectLookup;
			this.value = lookups?.Clone() ?? new Lookups();
		}

		public bool IsNULL()
		{
			switch (this.value)
			{
				case null:
					return true;
				case string s:
					return s.Length == 0;
				case Lookups ls:
					return ls.Count == 0;
				default:
					return false;
			}
		}

		public bool IsUninitialized() => this.DataType == MFDataType.MFDatatypeUninitialized;

		public Lookup GetValueAsLookup()
		{
			if (this.value is Lookup l)
				return l.Clone();
			if (this.value is Lookups ls && ls.Count > 0)
				return ls[1].Clone();
			if (this.value == null && (this.DataType == MFDataType.MFDatatypeLookup || this.DataType == MFDataType.MFDatatypeMultiSelectLookup))
				return null;
			throw new InvalidOperationException($"The typed value is not a lookup (data type {this.DataType}).");
		}

		public Lookups GetValueAsLookups()
		{
			if (this.value is Lookups ls)
				return ls.Clone();
			var result = new Lookups();
			if (this.value is Lookup l)
				result.Add(-1, l.Clone());
			else if (this.value != null || (this.DataType != MFDataType.MFDatatypeLookup && this.DataType != MFDataType.MFDatatypeMultiSelectLookup))
				throw new InvalidOperationException($"The typed value is not a lookup (data type {this.DataType}).");
			return result;
		}

		/// <summary>The item ID of a single lookup (the first of a multi-select lookup); -1 when empty.</summary>
		public int GetLookupID()
		{
			if (this.value is Lookup l)
				return l.Item;
			if (this.value is Lookups ls)
				return ls.Count > 0 ? ls[1].Item : -1;
			if (this.value == null)
				return -1;
			throw new InvalidOperationException($"The typed value is not a lookup (data type {this.DataType}).");
		}

		public Timestamp GetValueAsTimestamp()
		{
			if (this.value is Timestamp t)
				return new Timestamp(t.Value);
			if (this.value is DateTime d)
				return new Timestamp(d);
			return null;
		}

		public string GetValueAsUnlocalizedText() => this.ToText(CultureInfo.InvariantCulture);

		public string GetValueAsLocalizedText() => this.ToText(CultureInfo.CurrentCulture);

		private string ToText(CultureInfo culture)
		{
			switch (this.value)
			{
				case null:
					return "";
				case Lookup l:
					return l.Item.ToString(culture);
				case Lookups ls:
					return string.Join(";", ls.Select(x => x.Item.ToString(culture)));
				case Timestamp t:
					return t.Value.ToString("yyyy-MM-dd HH:mm:ss", culture);
				case DateTime d:
					return this.DataType == MFDataType.MFDatatypeDate ? d.ToString("yyyy-MM-dd", culture) : this.DataType == MFDataType.MFDatatypeTime ? d.ToString("HH:mm:ss", culture) : d.ToString("yyyy-MM-dd HH:mm:ss", culture);
				case bool b:
					return b ? "Yes" : "No";
				case IFormattable f:
					return f.ToString(null, culture);
				default:
					return this.value.ToString();
			}
		}

		/// <summary>Compares the values: negative, zero or positive.</summary>
		public int CompareTo(TypedValue other)
		{
			object a = this.ComparableValue(), b = other?.ComparableValue();
			if (a == null || b == null)
				return a == null ? (b == null ? 0 : -1) : 1;
			if (a is string sa && b is string sb)
				return string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
			if (a is string || b is string)
				return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
			if (IsNumber(a) && IsNumber(b))
				return System.Convert.ToDecimal(a).CompareTo(System.Convert.ToDecimal(b));
			if (a is IComparable ca && a.GetType() == b.GetType())
				return ca.CompareTo(b);
			return string.Compare(a.ToString(), b.ToString(), StringComparison.Ordinal);
		}

		internal object ComparableValue()
		{
			switch (this.value)
			{
				case string s:
					return s.Length == 0 ? null : s;
				case Lookup l:
					return l.Item;
				case Lookups ls:
					return ls.Count == 0 ? null : string.Join(",", ls.Select(x => x.Item).OrderBy(x => x));
				case Timestamp t:
					return t.Value;
				default:
					return this.value;
			}
		}

		private static bool IsNumber(object o) => o is int || o is long || o is double || o is float || o is decimal || o is short || o is byte;

		public TypedValue Clone()
		{
			var copy = new TypedValue();
			copy.CloneFrom(this);
			return copy;
		}

		public void CloneFrom(TypedValue source)
		{
			this.DataType = source.DataType;
			switch (source.value)
			{
				case Lookup l:
					this.value = l.Clone();
					break;
				case Lookups ls:
					this.value = ls.Clone();
					break;
				case Timestamp t:
					this.value = new Timestamp(t.Value);
					break;
				default:
					this.value = source.value;
					break;
			}
		}

		internal object RawValue => this.value;

		public override string ToString() => this.DisplayValue;

		private static object Convert(MFDataType dataType, object v)
		{
			if (v == null || v is DBNull)
				return null;
			if (v is TypedValue tv)
				return Convert(dataType, tv.value);
			var inv = CultureInfo.InvariantCulture;
			switch (dataType)
			{
				case MFDataType.MFDatatypeUninitialized:
					return v;
				case MFDataType.MFDatatypeText:
				case MFDataType.MFDatatypeMultiLineText:
					return v is string s ? s : System.Convert.ToString(v, inv);
				case MFDataType.MFDatatypeInteger:
					return v is string si ? int.Parse(si, inv) : System.Convert.ToInt32(v, inv);
				case MFDataType.MFDatatypeInteger64:
					return v is string sl ? long.Parse(sl, inv) : System.Convert.ToInt64(v, inv);
				case MFDataType.MFDatatypeFloating:
					return v is string sf ? double.Parse(sf, inv) : System.Convert.ToDouble(v, inv);
				case MFDataType.MFDatatypeBoolean:
					if (v is string sb)
						return sb == "1" || sb.Equals("true", StringComparison.OrdinalIgnoreCase) || sb.Equals("yes", StringComparison.OrdinalIgnoreCase);
					return System.Convert.ToBoolean(v, inv);
				case MFDataType.MFDatatypeDate:
				case MFDataType.MFDatatypeTime:
				case MFDataType.MFDatatypeTimestamp:
				case MFDataType.MFDatatypeFILETIME:
					DateTime d;
					if (v is Timestamp t)
						d = t.Value;
					else if (v is ITimestamp it)
						d = it.ToDateTime(DateTimeKind.Unspecified);
					else if (v is string sd)
						d = DateTime.Parse(sd, inv);
					else
						d = System.Convert.ToDateTime(v, inv);
					return dataType == MFDataType.MFDatatypeDate ? d.Date : d;
				case MFDataType.MFDatatypeLookup:
					if (v is Lookup l)
						return l.Clone();
					if (v is Lookups ls1)
						return ls1.Count > 0 ? ls1[1].Clone() : null;
					if (v is ObjVer ov)
						return new Lookup { ObjectType = ov.Type, Item = ov.ID };
					if (v is string sls && sls.Length == 0)
						return null;
					return new Lookup { Item = System.Convert.ToInt32(v, inv) };
				case MFDataType.MFDatatypeMultiSelectLookup:
					var result = new Lookups();
					if (v is Lookups ls2)
						return ls2.Clone();
					if (v is Lookup l2)
						result.Add(-1, l2.Clone());
					else if (v is string str)
					{
						foreach (var part in str.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
							result.Add(-1, new Lookup { Item = int.Parse(part.Trim(), inv) });
					}
					else if (v is IEnumerable e)
					{
						foreach (var item in e)
						{
							if (item is Lookup li)
								result.Add(-1, li.Clone());
							else if (item != null)
								result.Add(-1, new Lookup { Item = System.Convert.ToInt32(item, inv) });
						}
					}
					else
						result.Add(-1, new Lookup { Item = System.Convert.ToInt32(v, inv) });
					return result;
				default:
					return v;
			}
		}
	}

	public class TypedValueClass : TypedValue
	{
	}

	public class TypedValues : ApiCollection<TypedValue>
	{
	}

	public class PropertyValue
	{
		public int PropertyDef { get; set; }
		public TypedValue TypedValue { get; set; } = new TypedValue();

		/// <summary>The same as <see cref="TypedValue"/>.</summary>
		public TypedValue Value
		{
			get => this.TypedValue;
			set => this.TypedValue = value ?? new TypedValue();
		}

		public string GetValueAsLocalizedText() => this.TypedValue.GetValueAsLocalizedText();

		public string GetValueAsUnlocalizedText() => this.TypedValue.GetValueAsUnlocalizedText();

		public PropertyValue Clone() => new PropertyValue { PropertyDef = this.PropertyDef, TypedValue = this.TypedValue.Clone() };

		public override string ToString() => $"{this.PropertyDef}: {this.TypedValue.DisplayValue}";
	}

	public class PropertyValueClass : PropertyValue
	{
	}

	public class PropertyValues : ApiCollection<PropertyValue>
	{
		public PropertyValues()
		{
		}

		internal PropertyValues(IEnumerable<PropertyValue> items) : base(items)
		{
		}

		/// <summary>Adds a copy of the property value, as the server's collections do (the caller may reuse it).</summary>
		public override void Add(int index, PropertyValue item) => base.Add(index, item?.Clone());

		/// <summary>The 1-based index of the property, or -1.</summary>
		public int IndexOf(int propertyDef)
		{
			int index = this.Items.FindIndex(p => p.PropertyDef == propertyDef);
			return index < 0 ? -1 : index + 1;
		}

		/// <summary>The property value, or null when the collection has no value for the property.</summary>
		public PropertyValue SearchForProperty(int propertyDef) => this.Items.FirstOrDefault(p => p.PropertyDef == propertyDef);

		public PropertyValue SearchForPropertyEx(int propertyDef, bool mustExist)
		{
			var pv = this.SearchForProperty(propertyDef);
			if (pv == null && mustExist)
				throw new KeyNotFoundException($"The property {propertyDef} does not exist in the collection.");
			return pv;
		}

		public PropertyValue SearchForPropertyByAlias(Vault vault, string alias, bool mustExist)
		{
			int id = vault.PropertyDefOperations.GetPropertyDefIDByAlias(alias);
			return id < 0 ? (mustExist ? throw new KeyNotFoundException(alias) : (PropertyValue)null) : this.SearchForPropertyEx(id, mustExist);
		}

		/// <summary>Sets the value of the property: replaces an existing value or appends.</summary>
		public void SetProperty(PropertyValue propertyValue)
		{
			int index = this.IndexOf(propertyValue.PropertyDef);
			if (index > 0)
				this[index] = propertyValue;
			else
				this.Add(-1, propertyValue);
		}

		public PropertyValues Clone() => new PropertyValues(this.Items.Select(p => p.Clone()));

		public void CloneFrom(PropertyValues source)
		{
			this.Items.Clear();
			this.Items.AddRange(source.Select(p => p.Clone()));
		}
	}

	public class PropertyValuesClass : PropertyValues
	{
	}

	public class Strings : ApiCollection<string>
	{
		public Strings()
		{
		}

		internal Strings(IEnumerable<string> items) : base(items)
		{
		}

		public int IndexOf(string value)
		{
			int index = this.Items.IndexOf(value);
			return index < 0 ? -1 : index + 1;
		}
	}

	public class StringsClass : Strings
	{
	}

	/// <summary>A range of IDs (event IDs of the event log).</summary>
	public class IDRange
	{
		public long MinID { get; set; }
		public long MaxID { get; set; }
	}

	public class IDRangeClass : IDRange
	{
	}

	public class UserOrUserGroupID
	{
		public int UserOrGroupID { get; set; }
		public MFUserOrUserGroupType UserOrGroupType { get; set; } = MFUserOrUserGroupType.MFUserOrUserGroupTypeUserAccount;
	}

	public class UserOrUserGroupIDClass : UserOrUserGroupID
	{
	}

	public class UserOrUserGroupIDs : ApiCollection<UserOrUserGroupID>
	{
	}

	public class UserOrUserGroupIDsClass : UserOrUserGroupIDs
	{
	}

	public class IDs : ApiCollection<int>
	{
		public IDs()
		{
		}

		internal IDs(IEnumerable<int> items) : base(items)
		{
		}
	}
}
