// Stand-in for the application framework (CyviRel.VAF): the configuration editor attributes. They are plain data that
// the configuration editor (the schema generator) reads; the framework itself only keeps them.
using System;

namespace CyviRel.VAF.Configuration
{
	/// <summary>
	/// Describes how a configuration member is shown in the configuration editor.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class | AttributeTargets.Enum | AttributeTargets.Struct, AllowMultiple = false, Inherited = true)]
	public class JsonConfEditorAttribute : Attribute
	{
		public string Label { get; set; }
		public string HelpText { get; set; }
		public string HelpTextResourceId { get; set; }
		public bool IsRequired { get; set; }
		public bool Hidden { get; set; }
		public string ShowWhen { get; set; }
		public string HideWhen { get; set; }
		public object DefaultValue { get; set; }
		public string TypeEditor { get; set; }
		public string ChildName { get; set; }
		public string ChildTypeEditor { get; set; }
		public bool ForceChildLeafBehavior { get; set; }
		public bool ForceLeafBehavior { get; set; }
		public string NameMember { get; set; }
		public string ValueMember { get; set; }
		public string Options { get; set; }
		public string RegExMask { get; set; }
		public bool ClearOnCopy { get; set; }
		public bool UsesAdapter { get; set; }
	}

	/// <summary>
	/// Editor for an integer member.
	/// </summary>
	public class JsonConfIntegerEditorAttribute : JsonConfEditorAttribute
	{
		public JsonConfIntegerEditorAttribute()
		{
			TypeEditor = "number";
		}

		public int Min { get; set; } = int.MinValue;
		public int Max { get; set; } = int.MaxValue;
	}

	/// <summary>
	/// Editor for a search conditions member (SearchConditionsJA).
	/// </summary>
	public class JsonConfSearchConditionsJAEditorAttribute : JsonConfEditorAttribute
	{
		public JsonConfSearchConditionsJAEditorAttribute()
		{
			TypeEditor = "searchConditionsJA";
		}

		public bool IsFilter { get; set; }
	}

	/// <summary>
	/// Editor for a multi-line text member.
	/// </summary>
	public class MultilineTextEditorAttribute : JsonConfEditorAttribute
	{
		public MultilineTextEditorAttribute()
		{
			TypeEditor = "multilineText";
		}
	}

	/// <summary>
	/// Editor that shows a preview text composed of child values.
	/// </summary>
	public class PreviewableTextEditorAttribute : JsonConfEditorAttribute
	{
		public string PreviewTemplate { get; set; }
		public string[] PreviewSources { get; set; }
		public string[] PreviewValueFormats { get; set; }
		public string[] PreviewUnsetTexts { get; set; }
	}

	/// <summary>
	/// The modes of a value setter.
	/// </summary>
	public enum TypedValueSettingMode
	{
		DoNotSet = 0,
		NoAction = DoNotSet,
		Value = 1,
		LiteralValue = Value,
		Expression = 2,
		Macro = 3,
		DynamicValue = 4,
		Placeholder = 5,
		UsePattern = DynamicValue,
		StaticValue = Value,
		Clear = 6,
	}

	/// <summary>
	/// Editor for a typed value setter member.
	/// </summary>
	public class ValueSetterAttribute : JsonConfEditorAttribute
	{
		public ValueSetterAttribute()
		{
			TypeEditor = "valueSetter";
		}

		public TypedValueSettingMode[] AllowedModes { get; set; }
		public string PropertyDefReferencePath { get; set; }
	}

	/// <summary>
	/// A reference to a structure element chosen from a sibling member (e.g. a class of the chosen object type).
	/// </summary>
	public class MFSubstructureReferenceAttribute : JsonConfEditorAttribute
	{
		public string FilterReferencePath { get; set; }
		public string ChildFilterReferencePath { get; set; }
	}

	/// <summary>
	/// Provides the selectable options of a member through <see cref="AdminConfigurations.IStableValueOptionsProvider"/>.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class ValueOptionsAttribute : Attribute
	{
		public ValueOptionsAttribute(Type optionsProvider)
		{
			OptionsProvider = optionsProvider;
		}

		public Type OptionsProvider { get; }
	}

	/// <summary>
	/// Marks a member, class or structure identifier as deprecated.
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	public class MFDeprecatedAttribute : Attribute
	{
		public bool IsError { get; set; }
		public string Message { get; set; }
		public string MessageResourceId { get; set; }
		public string Replacement { get; set; }
	}

	/// <summary>
	/// Excludes a member from metadata structure validation and resolution.
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	public class MFSkipAttribute : Attribute
	{
	}
}

namespace CyviRel.VAF.Configuration.DynamicList
{
	/// <summary>
	/// Root of the dynamic lists named in <see cref="ListNames"/>.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field)]
	public class DynamicListRootAttribute : Attribute
	{
		public string[] ListNames { get; set; }
	}

	/// <summary>
	/// The member's values are members of the dynamic list.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class)]
	public class DynamicListMemberAttribute : Attribute
	{
		public string ListName { get; set; }
	}

	/// <summary>
	/// The member chooses its value from the dynamic list.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class)]
	public class DynamicListSubscriberAttribute : Attribute
	{
		public string ListName { get; set; }
	}
}
