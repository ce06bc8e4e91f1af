// Stand-in for the application framework (CyviRel.VAF): the configuration editor's schema, generated from a
// configuration type's members and their editor attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.DynamicList;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyviRel.VAF.Configuration.JsonEditor
{
	/// <summary>
	/// An editor schema (a JSON schema with editor hints).
	/// </summary>
	public class Schema
	{
		public Schema(JObject root)
		{
			Root = root ?? new JObject();
		}

		/// <summary>
		/// The schema document.
		/// </summary>
		public JObject Root { get; }

		/// <summary>
		/// Editor options sent with the schema.
		/// </summary>
		public Dictionary<string, object> Options { get; } = new Dictionary<string, object>();

		public string ToJson()
		{
			var copy = (JObject)Root.DeepClone();
			if (Options.Count > 0)
				copy["options"] = JObject.FromObject(Options);
			return copy.ToString(Formatting.None);
		}

		public override string ToString()
		{
			return ToJson();
		}
	}

	/// <summary>
	/// Placeholder editor options.
	/// </summary>
	public class GlobalPlaceholderEditorSettings
	{
		[JsonProperty("urlFriendlyPlaceholderMatching")]
		public bool UrlFriendlyPlaceholderMatching { get; set; } = true;
	}

	/// <summary>
	/// A selectable option of a member.
	/// </summary>
	public class ValueOption
	{
		[JsonProperty("label")]
		public string Label { get; set; }

		[JsonProperty("value")]
		public object Value { get; set; }
	}

	/// <summary>
	/// Provides a member's selectable options (see <see cref="ValueOptionsAttribute"/>).
	/// </summary>
	public interface IStableValueOptionsProvider
	{
		IEnumerable<ValueOption> GetOptions(IConfigurationRequestContext context);
	}

	/// <summary>
	/// Generates the editor schema of a configuration type.
	/// </summary>
	public class SchemaGenerator
	{
		/// <summary>
		/// Where help texts and labels given by resource ID ("$$ID" labels) are looked up.
		/// </summary>
		public ResourceManager ResourceManager { get; set; }

		/// <summary>
		/// The request: members the user may not view are left out, option providers get it.
		/// </summary>
		public IConfigurationRequestContext ConfigurationRequestContext { get; set; }

		public Schema GenerateSchema(Type configurationType)
		{
			var definitions = new JObject();
			var root = Describe(configurationType, definitions, 0);
			root["$schema"] = "http://json-schema.org/draft-04/schema#";
			if (definitions.Count > 0)
				root["definitions"] = definitions;
			return new Schema(root);
		}

		private JObject Describe(Type type, JObject definitions, int depth)
		{
			var underlying = Nullable.GetUnderlyingType(type) ?? type;
			if (underlying == typeof(string) || underlying == typeof(MFIdentifier) || underlying == typeof(Guid) || underlying == typeof(TimeSpan))
				return new JObject { ["type"] = "string" };
			if (underlying == typeof(bool))
				return new JObject { ["type"] = "boolean" };
			if (underlying == typeof(int) || underlying == typeof(long) || underlying == typeof(uint) || underlying == typeof(short) || underlying == typeof(byte))
				return new JObject { ["type"] = "integer" };
			if (underlying == typeof(double) || underlying == typeof(float) || underlying == typeof(decimal))
				return new JObject { ["type"] = "number" };
			if (underlying == typeof(DateTime))
				return new JObject { ["type"] = "string", ["format"] = "date-time" };
			if (underlying.IsEnum)
				return new JObject { ["type"] = "string", ["enum"] = new JArray(Enum.GetNames(underlying)) };
			if (underlying != typeof(string) && typeof(IEnumerable).IsAssignableFrom(underlying))
			{
				var element = underlying.IsArray ? underlying.GetElementType() : underlying.GetGenericArguments().LastOrDefault() ?? typeof(object);
				return new JObject { ["type"] = "array", ["items"] = depth > 12 ? new JObject() : Describe(element, definitions, depth + 1) };
			}
			if (underlying == typeof(object) || underlying.Namespace == "Newtonsoft.Json.Linq")
				return new JObject();

			string name = underlying.FullName ?? underlying.Name;
			if (definitions[name] == null && depth <= 12)
			{
				definitions[name] = new JObject();
				definitions[name] = DescribeObject(underlying, definitions, depth);
			}
			return new JObject { ["$ref"] = "#/definitions/" + name };
		}

		private JObject DescribeObject(Type type, JObject definitions, int depth)
		{
			var properties = new JObject();
			var required = new JArray();
			var level = SecurityAttribute.ResolveUserLevel(ConfigurationRequestContext);
			bool isContract = type.IsDefined(typeof(DataContractAttribute), true);
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
			var members = type.GetProperties(flags).Where(p => p.GetIndexParameters().Length == 0).Cast<MemberInfo>().Concat(type.GetFields(flags))
				.Where(m => !m.IsDefined(typeof(JsonIgnoreAttribute), true) && !m.IsDefined(typeof(IgnoreDataMemberAttribute), true))
				.Where(m => !isContract || m.IsDefined(typeof(DataMemberAttribute), true) || m.IsDefined(typeof(JsonPropertyAttribute), true))
				.OrderBy(m => m.GetCustomAttribute<DataMemberAttribute>(true)?.Order ?? int.MaxValue);

			foreach (var member in members)
			{
				var security = member.GetCustomAttribute<SecurityAttribute>(true);
				if (security != null && security.ViewBy > level)
					continue;
				var memberType = member is PropertyInfo p ? p.PropertyType : ((FieldInfo)member).FieldType;
				var schema = Describe(memberType, definitions, depth + 1);
				var editor = member.GetCustomAttribute<JsonConfEditorAttribute>(true);
				if (editor != null)
				{
					Set(schema, "title", Text(editor.Label) ?? member.Name);
					Set(schema, "description", Text(editor.HelpText) ?? Resource(editor.HelpTextResourceId));
					Set(schema, "default", editor.DefaultValue);
					Set(schema, "typeEditor", editor.TypeEditor);
					Set(schema, "showWhen", editor.ShowWhen);
					Set(schema, "hideWhen", editor.HideWhen);
					Set(schema, "nameMember", editor.NameMember);
					Set(schema, "valueMember", editor.ValueMember);
					Set(schema, "childName", editor.ChildName);
					Set(schema, "pattern", editor.RegExMask);
					if (editor.Hidden)
						schema["hidden"] = true;
					if (editor.IsRequired)
						required.Add(JsonName(member));
					if (editor is JsonConfIntegerEditorAttribute integer)
					{
						if (integer.Min != int.MinValue) schema["minimum"] = integer.Min;
						if (integer.Max != int.MaxValue) schema["maximum"] = integer.Max;
					}
				}
				else
				{
					schema["title"] = member.Name;
				}

				var reference = member.GetCustomAttribute<MFStructureReferenceAttribute>(true);
				if (reference != null)
				{
					schema["structureReference"] = reference.StructureItem.ToString();
					if (reference.AllowEmpty) schema["allowEmpty"] = true;
				}
				if (security != null)
				{
					if (security.IsPassword) schema["format"] = "password";
					if (security.ChangeBy > level) schema["readOnly"] = true;
				}
				var deprecated = member.GetCustomAttribute<MFDeprecatedAttribute>(true);
				if (deprecated != null)
					schema["deprecated"] = Text(deprecated.Message) ?? Resource(deprecated.MessageResourceId) ?? "";
				var options = member.GetCustomAttribute<ValueOptionsAttribute>(true);
				if (options != null && typeof(IStableValueOptionsProvider).IsAssignableFrom(options.OptionsProvider))
				{
					var provider = (IStableValueOptionsProvider)Activator.CreateInstance(options.OptionsProvider);
					schema["options"] = JArray.FromObject(provider.GetOptions(ConfigurationRequestContext).ToList());
				}
				var listMember = member.GetCustomAttribute<DynamicListMemberAttribute>(true);
				if (listMember != null)
					schema["dynamicListMember"] = listMember.ListName;
				var listSubscriber = member.GetCustomAttribute<DynamicListSubscriberAttribute>(true);
				if (listSubscriber != null)
					schema["dynamicListSubscriber"] = listSubscriber.ListName;

				properties[JsonName(member)] = schema;
			}

			var result = new JObject { ["type"] = "object", ["properties"] = properties };
			if (required.Count > 0)
				result["required"] = required;
			var classEditor = type.GetCustomAttribute<JsonConfEditorAttribute>(true);
			if (classEditor?.NameMember != null)
				result["nameMember"] = classEditor.NameMember;
			return result;
		}

		private static void Set(JObject schema, string key, object value)
		{
			if (value != null && !(value is string s && s.Length == 0))
				schema[key] = JToken.FromObject(value);
		}

		private static string JsonName(MemberInfo member)
		{
			return SecurityWalker.JsonName(member);
		}

		/// <summary>
		/// A label: "$$ResourceId" is looked up, other text is used as is.
		/// </summary>
		private string Text(string text)
		{
			if (string.IsNullOrEmpty(text))
				return null;
			if (text.StartsWith("$$", StringComparison.Ordinal))
				return Resource(text.Substring(2)) ?? text.Substring(2);
			return text;
		}

		private string Resource(string id)
		{
			if (string.IsNullOrEmpty(id) || ResourceManager == null)
				return null;
			try
			{
				return ResourceManager.GetString(id);
			}
			catch (MissingManifestResourceException)
			{
				return null;
			}
		}
	}
}
