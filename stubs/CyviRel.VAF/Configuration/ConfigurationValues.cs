// Stand-in for the application framework (CyviRel.VAF): configuration value types (translatable texts) and the
// "required when" rules of the configuration editor.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyviRel.VAF.Configuration
{
	/// <summary>
	/// A text with translations: in JSON a plain string, or { "Default": "...", "Translations": { "fi": "..." } }.
	/// </summary>
	[JsonConverter(typeof(TranslatableContentJsonConverter))]
	public class TranslatableContent
	{
		public string Default { get; set; }

		/// <summary>
		/// Texts by culture name ("fi", "fi-FI").
		/// </summary>
		public Dictionary<string, string> Translations { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// The text for the current UI culture (its full name, then its language), else the default.
		/// </summary>
		public string GetTranslatedText()
		{
			return GetTranslatedText(CultureInfo.CurrentUICulture);
		}

		public string GetTranslatedText(CultureInfo culture)
		{
			if (Translations != null && culture != null)
			{
				if (Translations.TryGetValue(culture.Name, out var full) && !string.IsNullOrEmpty(full))
					return full;
				if (Translations.TryGetValue(culture.TwoLetterISOLanguageName, out var language) && !string.IsNullOrEmpty(language))
					return language;
			}
			return Default;
		}

		public override string ToString()
		{
			return GetTranslatedText() ?? "";
		}
	}

	/// <summary>
	/// Validation of translatable texts.
	/// </summary>
	public static class TranslatableContentExtender
	{
		/// <summary>
		/// Reports a missing text when one is required.
		/// </summary>
		/// <returns>True if the text is valid.</returns>
		public static bool Validate(this TranslatableContent content, ValidationResultBase validationResult, IConfiguration configuration, string failureType, string settingName, bool required = true)
		{
			bool empty = content == null || (string.IsNullOrWhiteSpace(content.Default) && (content.Translations == null || content.Translations.Values.All(string.IsNullOrWhiteSpace)));
			if (empty && required)
			{
				validationResult?.ReportCustomFailure(configuration, failureType, settingName, "A text is required.", true);
				return false;
			}
			return true;
		}
	}

	/// <summary>
	/// Reads a TranslatableContent from a string or an object.
	/// </summary>
	public class TranslatableContentJsonConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(TranslatableContent);
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
				return null;
			if (reader.TokenType == JsonToken.String)
				return new TranslatableContent { Default = (string)reader.Value };
			var obj = JObject.Load(reader);
			var content = new TranslatableContent { Default = (string)(obj["Default"] ?? obj["default"]) };
			if ((obj["Translations"] ?? obj["translations"]) is JObject translations)
				foreach (var p in translations.Properties())
					content.Translations[p.Name] = (string)p.Value;
			return content;
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var content = (TranslatableContent)value;
			if (content.Translations == null || content.Translations.Count == 0)
			{
				writer.WriteValue(content.Default);
				return;
			}
			var obj = new JObject { ["Default"] = content.Default, ["Translations"] = JObject.FromObject(content.Translations) };
			obj.WriteTo(writer);
		}
	}

	/// <summary>
	/// A configured action: move an object along a workflow state transition.
	/// </summary>
	[System.Runtime.Serialization.DataContract]
	public class AddWorkflowStateTransition
	{
		[System.Runtime.Serialization.DataMember]
		[MFWorkflow(Required = false)]
		public MFIdentifier Workflow { get; set; }

		[System.Runtime.Serialization.DataMember]
		[MFStateTransition(Required = false)]
		public MFIdentifier StateTransition { get; set; }

		/// <summary>
		/// Moves the object along the transition (when both are set and resolved).
		/// </summary>
		public void Execute(CyviRel.VAF.Common.ObjVerEx objVerEx)
		{
			if (objVerEx == null || Workflow == null || StateTransition == null)
				return;
			if (!Workflow.IsResolved)
				Workflow.Resolve(objVerEx.Vault, typeof(CyviRelAPI.Workflow));
			if (!StateTransition.IsResolved)
				StateTransition.Resolve(objVerEx.Vault, typeof(CyviRelAPI.StateTransition));
			objVerEx.Vault.ObjectPropertyOperations.SetWorkflowStateTransition(objVerEx.ObjVer, Workflow.ID, StateTransition.ID);
			objVerEx.Refresh();
		}
	}
}

namespace CyviRel.VAF.Configuration.Validation
{
	/// <summary>
	/// A condition under which a member is required.
	/// </summary>
	public interface IConditionalRequirement
	{
		/// <summary>
		/// Describes the condition (for messages).
		/// </summary>
		string Description { get; }

		/// <summary>
		/// The condition for the editor (a path expression over the configuration).
		/// </summary>
		string JsPath { get; }

		/// <summary>
		/// True if the member is required in the configuration object.
		/// </summary>
		bool IsRequired(object conf);
	}

	/// <summary>
	/// The member is required when the condition holds.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
	public class RequireWhenAttribute : Attribute
	{
		public RequireWhenAttribute(Type condition)
			: this(false, condition)
		{
		}

		/// <param name="validate">Also check the requirement when the configuration is validated.</param>
		public RequireWhenAttribute(bool validate, Type condition)
		{
			Validate = validate;
			Condition = condition;
		}

		public bool Validate { get; }

		/// <summary>
		/// A type implementing <see cref="IConditionalRequirement"/>.
		/// </summary>
		public Type Condition { get; }

		public IConditionalRequirement CreateCondition()
		{
			return (IConditionalRequirement)Activator.CreateInstance(Condition, true);
		}
	}
}

namespace CyviRel.VAF.Configuration.Interfaces
{
	/// <summary>
	/// A data source of the admin console (a vault extension method or a named value).
	/// </summary>
	public abstract class Source
	{
	}
}
