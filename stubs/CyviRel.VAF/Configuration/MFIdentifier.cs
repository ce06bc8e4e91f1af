// Stand-in for the application framework (CyviRel.VAF): MFIdentifier, a reference to a metadata structure element by
// alias, GUID or ID that is resolved against a vault's structure.
using System;
using System.Globalization;
using CyviRelAPI;
using Newtonsoft.Json;

namespace CyviRel.VAF.Configuration
{
	/// <summary>
	/// A reference to a structure element (property definition, class, object type, value list (item), workflow,
	/// state, state transition, user group, named ACL, view ...) given by alias, GUID or ID. <see cref="Resolve"/>
	/// finds the element in a vault and sets <see cref="ID"/>.
	/// </summary>
	[JsonConverter(typeof(MFIdentifierJsonConverter))]
	public class MFIdentifier : IEquatable<MFIdentifier>
	{
		private int id = -1;

		public MFIdentifier()
		{
		}

		public MFIdentifier(string identifier)
		{
			Original = identifier;
			if (identifier != null && int.TryParse(identifier.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
				id = parsed;
		}

		public MFIdentifier(int id)
		{
			this.id = id;
			Original = id.ToString(CultureInfo.InvariantCulture);
			IsOriginalNumber = true;
		}

		/// <summary>
		/// An object (or value list item) given by its ObjID.
		/// </summary>
		public MFIdentifier(ObjID objID)
		{
			if (objID == null)
				return;
			ObjID = objID;
			id = objID.ID;
			Original = "(" + objID.Type.ToString(CultureInfo.InvariantCulture) + "-" + objID.ID.ToString(CultureInfo.InvariantCulture) + ")";
			IsResolved = true;
		}

		/// <summary>
		/// An identifier from any value (MFIdentifier, string, number, enum, ObjID).
		/// </summary>
		public MFIdentifier(object value)
			: this(From(value))
		{
		}

		/// <summary>
		/// The identifier of a value: MFIdentifier as is, string, number, enum, ObjID.
		/// </summary>
		public static MFIdentifier From(object value)
		{
			switch (value)
			{
				case null:
					return null;
				case MFIdentifier identifier:
					return identifier;
				case string s:
					return new MFIdentifier(s);
				case ObjID objID:
					return new MFIdentifier(objID);
				case Enum e:
					return new MFIdentifier(Convert.ToInt32(e, CultureInfo.InvariantCulture));
				case int i:
					return new MFIdentifier(i);
				case long l:
					return new MFIdentifier((int)l);
				default:
					return new MFIdentifier(Convert.ToString(value, CultureInfo.InvariantCulture));
			}
		}

		public MFIdentifier(MFIdentifier other)
		{
			if (other == null)
				return;
			Original = other.Original;
			IsOriginalNumber = other.IsOriginalNumber;
			id = other.id;
			IsResolved = other.IsResolved;
			ResolvedType = other.ResolvedType;
			ObjID = other.ObjID;
		}

		/// <summary>
		/// The identifier as given (alias, GUID or ID).
		/// </summary>
		public string Original { get; private set; }

		internal bool IsOriginalNumber { get; private set; }

		/// <summary>
		/// The ID: the resolved ID, or the given ID while unresolved; -1 when unknown.
		/// </summary>
		public int ID
		{
			get { return id; }
			set { id = value; }
		}

		/// <summary>
		/// True after a successful <see cref="Resolve"/>.
		/// </summary>
		public bool IsResolved { get; private set; }

		/// <summary>
		/// The structure type that the identifier was resolved as.
		/// </summary>
		public Type ResolvedType { get; private set; }

		/// <summary>
		/// For a resolved value list item or object: its ObjID (Type = value list / object type, ID = item).
		/// </summary>
		public ObjID ObjID { get; private set; }

		/// <summary>
		/// True if nothing was given.
		/// </summary>
		public bool IsEmpty => string.IsNullOrWhiteSpace(Original);

		/// <summary>
		/// Same as <see cref="IsEmpty"/>.
		/// </summary>
		public bool Empty => IsEmpty;

		/// <summary>
		/// Same as <see cref="IsResolved"/>.
		/// </summary>
		public bool Resolved => IsResolved;

		/// <summary>
		/// True if the identifier is a GUID.
		/// </summary>
		public bool IsGuid => !IsEmpty && System.Guid.TryParse(Original.Trim(), out _);

		/// <summary>
		/// True if the identifier is a numeric ID.
		/// </summary>
		public bool IsID => !IsEmpty && int.TryParse(Original.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _);

		/// <summary>
		/// True if the identifier is an alias (neither GUID nor ID).
		/// </summary>
		public bool IsAlias => !IsEmpty && !IsGuid && !IsID;

		/// <summary>
		/// The GUID given (in braces, upper case), or "".
		/// </summary>
		public string Guid => IsGuid ? System.Guid.Parse(Original.Trim()).ToString("B").ToUpperInvariant() : string.Empty;

		/// <summary>
		/// The alias given, or "".
		/// </summary>
		public string Alias => IsAlias ? Original.Trim() : string.Empty;

		/// <summary>
		/// Resolves the identifier as a structure element of the given type (a CyviRelAPI type such as
		/// typeof(PropertyDef), typeof(ObjectClass), typeof(ObjType), typeof(ValueListItem) ...). Not found: unresolved
		/// (callers test IsResolved), or an exception when asked to throw.
		/// </summary>
		/// <returns>This identifier.</returns>
		public MFIdentifier Resolve(Vault vault, Type type, bool throwIfNotFound = false)
		{
			IsResolved = false;
			ObjID = null;
			ResolvedType = type;
			if (vault == null)
				throw new ArgumentNullException(nameof(vault));
			if (IsEmpty)
			{
				// Nothing given: stays unresolved (ID -1) without an error; callers read IsResolved / ID.
				id = -1;
				return this;
			}

			int found = -1;
			try
			{
				found = StructureResolver.Find(vault, type, this, out ObjID objID);
				ObjID = objID;
			}
			catch (Exception)
			{
				found = -1;
			}

			if (found < 0 && IsID)
				id = int.Parse(Original.Trim(), CultureInfo.InvariantCulture);
			else
				id = found;

			IsResolved = found >= 0;
			if (!IsResolved && throwIfNotFound)
				throw new InvalidOperationException("The " + (type?.Name ?? "structure element") + " \"" + Original + "\" was not found in the vault.");
			return this;
		}

		/// <summary>
		/// Resolves the identifier without a known type: value list item or object by GUID, otherwise property
		/// definition, class, object type, workflow, state in this order.
		/// </summary>
		public MFIdentifier Resolve(Vault vault)
		{
			if (IsGuid)
			{
				Resolve(vault, typeof(ValueListItem), false);
				if (IsResolved)
					return this;
			}

			foreach (var t in new[] { typeof(PropertyDef), typeof(ObjectClass), typeof(ObjType), typeof(Workflow), typeof(State), typeof(StateTransition), typeof(UserGroup), typeof(NamedACL) })
			{
				Resolve(vault, t, false);
				if (IsResolved)
					return this;
			}

			return this;
		}

		public static bool IsNullOrEmpty(MFIdentifier identifier)
		{
			return identifier == null || identifier.IsEmpty;
		}

		public static bool IsNullOrUnresolved(MFIdentifier identifier)
		{
			return identifier == null || !identifier.IsResolved;
		}

		public static implicit operator MFIdentifier(string identifier)
		{
			return identifier == null ? null : new MFIdentifier(identifier);
		}

		public static implicit operator MFIdentifier(int id)
		{
			return new MFIdentifier(id);
		}

		public static implicit operator MFIdentifier(long id)
		{
			return new MFIdentifier((int)id);
		}

		public static implicit operator MFIdentifier(MFBuiltInPropertyDef propertyDef)
		{
			return new MFIdentifier((int)propertyDef);
		}

		public static implicit operator MFIdentifier(MFBuiltInObjectType objectType)
		{
			return new MFIdentifier((int)objectType);
		}

		public static implicit operator MFIdentifier(MFBuiltInValueList valueList)
		{
			return new MFIdentifier((int)valueList);
		}

		/// <summary>
		/// True if the identifier stands for the built-in object type (by ID).
		/// </summary>
		public static bool operator ==(MFIdentifier identifier, MFBuiltInObjectType objectType)
		{
			return !ReferenceEquals(identifier, null) && identifier.ID == (int)objectType;
		}

		public static bool operator !=(MFIdentifier identifier, MFBuiltInObjectType objectType)
		{
			return !(identifier == objectType);
		}

		public static implicit operator int(MFIdentifier identifier)
		{
			return identifier == null ? -1 : identifier.ID;
		}

		public override string ToString()
		{
			return Original ?? string.Empty;
		}

		public bool Equals(MFIdentifier other)
		{
			if (ReferenceEquals(other, null))
				return false;
			if (IsResolved && other.IsResolved)
				return id == other.id && ResolvedType == other.ResolvedType;
			return string.Equals(Original?.Trim(), other.Original?.Trim(), StringComparison.OrdinalIgnoreCase);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as MFIdentifier);
		}

		public override int GetHashCode()
		{
			return (Original?.Trim().ToUpperInvariant() ?? string.Empty).GetHashCode();
		}
	}

	/// <summary>
	/// Reads an MFIdentifier from a JSON string or number and writes it back in the form it was given.
	/// </summary>
	public class MFIdentifierJsonConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(MFIdentifier);
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			switch (reader.TokenType)
			{
				case JsonToken.Null:
				case JsonToken.Undefined:
					return null;
				case JsonToken.Integer:
					return new MFIdentifier(Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture));
				case JsonToken.String:
					return new MFIdentifier((string)reader.Value);
				case JsonToken.StartObject:
					// { "ID": .., "Alias": .., "Guid": .. } : the first of alias, GUID and ID that is set.
					var obj = Newtonsoft.Json.Linq.JObject.Load(reader);
					var alias = (string)(obj["Alias"] ?? obj["alias"]);
					var guid = (string)(obj["Guid"] ?? obj["GUID"] ?? obj["guid"]);
					var idToken = obj["ID"] ?? obj["Id"] ?? obj["id"];
					if (!string.IsNullOrEmpty(alias))
						return new MFIdentifier(alias);
					if (!string.IsNullOrEmpty(guid))
						return new MFIdentifier(guid);
					if (idToken != null && idToken.Type == Newtonsoft.Json.Linq.JTokenType.Integer)
						return new MFIdentifier((int)idToken);
					return new MFIdentifier((string)idToken);
				default:
					return new MFIdentifier(Convert.ToString(reader.Value, CultureInfo.InvariantCulture));
			}
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var identifier = value as MFIdentifier;
			if (identifier == null || identifier.Original == null)
				writer.WriteNull();
			else if (identifier.IsOriginalNumber)
				writer.WriteValue(identifier.ID);
			else
				writer.WriteValue(identifier.Original);
		}
	}
}
