// Stand-in for the application framework (CyviRel.VAF): placeholder templates. A template is text with placeholders
// such as %PROPERTY_1028% or %PROPERTY_{Some.Alias}.PROPERTY_0%; each placeholder is a chain of levels
// (COMMAND_parameter) that a command handler expands, starting from an object and following lookups. The expanded
// values are the object's stored properties, formatted as display text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Placeholders;
using CyviRel.VAF.Placeholders.Commands;
using CyviRel.VAF.Placeholders.Issues;
using CyviRelAPI;

namespace CyviRel.VAF.Configuration.Placeholders
{
	/// <summary>
	/// What an expansion context holds.
	/// </summary>
	public enum ExpansionContextType
	{
		None = 0,
		Object = 1,
		Value = 2,
		CLIENT = 3,
		ObjectCreationModel = 4,
	}

	/// <summary>
	/// How a level's parameter was written.
	/// </summary>
	public enum PlaceholderLevelType
	{
		/// <summary>No parameter (COMMAND).</summary>
		None = 0,
		/// <summary>A plain parameter (COMMAND_1028 or COMMAND_Alias).</summary>
		Alias = 1,
		/// <summary>A parameter in braces (COMMAND_{any text}).</summary>
		Text = 2,
		/// <summary>A level that supplies a context of its own.</summary>
		Context = 3,
	}

	/// <summary>
	/// Severity of a template issue.
	/// </summary>
	public enum PlaceholderIssueType
	{
		Warning = 0,
		Error = 1,
	}

	/// <summary>
	/// The objects or values a level is expanded in (or to).
	/// </summary>
	public interface IExpansionContext : IEnumerable
	{
		ExpansionContextType ContextType { get; }

		int Count { get; }

		/// <summary>
		/// The elements that are of type T.
		/// </summary>
		IEnumerable<T> SafeCast<T>();
	}

	/// <summary>
	/// Lookup values handed to the formatter.
	/// </summary>
	public class ValueListItemContext : List<TypedValue>
	{
		public ValueListItemContext()
		{
		}

		public ValueListItemContext(IEnumerable<TypedValue> values)
			: base(values)
		{
		}
	}
}

namespace CyviRel.VAF.Placeholders
{
	/// <summary>
	/// A context of objects.
	/// </summary>
	public class ObjectContext : List<ObjVerEx>, IExpansionContext
	{
		public ObjectContext()
		{
		}

		public ObjectContext(IEnumerable<ObjVerEx> objects)
			: base(objects.Where(o => o != null))
		{
		}

		public virtual ExpansionContextType ContextType => ExpansionContextType.Object;

		public IEnumerable<T> SafeCast<T>()
		{
			return this.OfType<T>();
		}
	}

	/// <summary>
	/// A context of values.
	/// </summary>
	public class ValueContext : List<TypedValue>, IExpansionContext
	{
		public ValueContext()
		{
		}

		public ValueContext(IEnumerable<TypedValue> values)
			: base(values.Where(v => v != null))
		{
		}

		public ExpansionContextType ContextType => ExpansionContextType.Value;

		public IEnumerable<T> SafeCast<T>()
		{
			return this.OfType<T>();
		}
	}

	/// <summary>
	/// Read objects kept for one expansion run (so that an object is read from the vault once).
	/// </summary>
	public class ObjVerExReadCache
	{
		private readonly Dictionary<string, ObjVerEx> cache = new Dictionary<string, ObjVerEx>();

		public ObjVerExReadCache(Vault vault, IEnumerable<ObjVerEx> objects = null)
		{
			Vault = vault;
			foreach (var o in objects ?? Enumerable.Empty<ObjVerEx>())
				Add(o);
		}

		public Vault Vault { get; }

		public void Add(ObjVerEx objVerEx)
		{
			if (objVerEx == null)
				return;
			lock (cache)
				cache[Key(objVerEx.Type, objVerEx.ID, objVerEx.ObjVer.Version)] = objVerEx;
		}

		/// <summary>
		/// The object version (latest when version is -1), read once.
		/// </summary>
		public ObjVerEx Get(int type, int id, int version = -1)
		{
			string key = Key(type, id, version);
			lock (cache)
			{
				if (cache.TryGetValue(key, out var found))
					return found;
			}
			var obj = new ObjVerEx(Vault, type, id, version);
			obj.EnsureLoaded();
			lock (cache)
				cache[key] = obj;
			return obj;
		}

		private static string Key(int type, int id, int version)
		{
			return type + "-" + id + "-" + version;
		}
	}

	/// <summary>
	/// The kinds of template node.
	/// </summary>
	public enum PlaceholderNodeType
	{
		Template = 0,
		StaticText = 1,
		Placeholder = 2,
		Level = 3,
	}

	/// <summary>
	/// A node of a parsed template.
	/// </summary>
	public abstract class PlaceholderTemplateNode
	{
		protected PlaceholderTemplateNode(PlaceholderTemplateNode parent)
		{
			Parent = parent;
		}

		public PlaceholderTemplateNode Parent { get; }

		public List<PlaceholderTemplateNode> Children { get; } = new List<PlaceholderTemplateNode>();

		public abstract PlaceholderNodeType Type { get; }

		public virtual Vault Vault => Parent?.Vault;

		public virtual PlaceholderTemplateSettings Settings => Parent?.Settings;

		public void AppendChild(PlaceholderTemplateNode child)
		{
			Children.Add(child);
		}
	}

	/// <summary>
	/// Text outside placeholders.
	/// </summary>
	public class StaticPlaceholderText : PlaceholderTemplateNode
	{
		public StaticPlaceholderText(PlaceholderTemplateNode parent, string text)
			: base(parent)
		{
			Text = text ?? "";
		}

		public string Text { get; }

		public override PlaceholderNodeType Type => PlaceholderNodeType.StaticText;
	}

	/// <summary>
	/// A placeholder: its levels are its children.
	/// </summary>
	public class Placeholder : PlaceholderTemplateNode
	{
		public Placeholder(PlaceholderTemplateNode parent)
			: base(parent)
		{
		}

		public override PlaceholderNodeType Type => PlaceholderNodeType.Placeholder;

		public IEnumerable<PlaceholderLevel> Levels => Children.OfType<PlaceholderLevel>();

		/// <summary>
		/// The placeholder as written (without the % signs).
		/// </summary>
		public string Source => string.Join(".", Levels.Select(l => l.ToString()));
	}

	/// <summary>
	/// One level of a placeholder (COMMAND_parameter).
	/// </summary>
	public class PlaceholderLevel : PlaceholderTemplateNode
	{
		public PlaceholderLevel(PlaceholderTemplateNode parent, PlaceholderCommandHandler handler, PlaceholderLevelType levelType, string command, string parameter)
			: base(parent)
		{
			Handler = handler;
			LevelType = levelType;
			Command = command;
			Parameter = parameter;
		}

		public PlaceholderCommandHandler Handler { get; }

		public PlaceholderLevelType LevelType { get; }

		public string Command { get; }

		public string Parameter { get; }

		public override PlaceholderNodeType Type => PlaceholderNodeType.Level;

		public override string ToString()
		{
			if (string.IsNullOrEmpty(Parameter))
				return Command;
			return LevelType == PlaceholderLevelType.Text || LevelType == PlaceholderLevelType.Context && Parameter.Any(c => !char.IsLetterOrDigit(c))
				? Command + "_{" + Parameter + "}"
				: Command + "_" + Parameter;
		}
	}

	/// <summary>
	/// A problem found in a template.
	/// </summary>
	public class PlaceholderTemplateIssue
	{
		public PlaceholderTemplateIssue(PlaceholderTemplateNode level, string message, PlaceholderIssueType issueType = PlaceholderIssueType.Error)
		{
			Level = level;
			Message = message;
			IssueType = issueType;
		}

		public PlaceholderTemplateNode Level { get; }

		public string Message { get; }

		public PlaceholderIssueType IssueType { get; }

		public override string ToString()
		{
			return Message;
		}
	}

	/// <summary>
	/// A problem met while expanding.
	/// </summary>
	public class PlaceholderExpansionIssue
	{
		public PlaceholderExpansionIssue(PlaceholderLevel level, string message)
		{
			Level = level;
			Message = message;
		}

		public PlaceholderLevel Level { get; }

		public string Message { get; }

		public override string ToString()
		{
			return Message;
		}
	}

	/// <summary>
	/// Turns expanded values into text.
	/// </summary>
	public class PlaceholderFormatter
	{
		/// <summary>
		/// Separator between several values.
		/// </summary>
		public string Separator { get; set; } = "; ";

		/// <summary>
		/// Group the digits of numbers (1,234).
		/// </summary>
		public bool GroupNumbers { get; set; }

		public virtual string Format(IEnumerable<TypedValue> values)
		{
			var list = values.Where(v => v != null).ToList();
			var lookups = new ValueListItemContext(list.Where(v => v.DataType == MFDataType.MFDatatypeLookup || v.DataType == MFDataType.MFDatatypeMultiSelectLookup));
			var texts = new List<string>();
			if (lookups.Count > 0)
				texts.Add(FormatValueListItems(lookups));
			texts.AddRange(list.Where(v => v.DataType != MFDataType.MFDatatypeLookup && v.DataType != MFDataType.MFDatatypeMultiSelectLookup).Select(FormatValue));
			return string.Join(Separator, texts.Where(t => !string.IsNullOrEmpty(t)));
		}

		/// <summary>
		/// The display names of lookup values.
		/// </summary>
		protected virtual string FormatValueListItems(ValueListItemContext context)
		{
			var names = new List<string>();
			foreach (var value in context)
			{
				if (value.IsNULL())
					continue;
				if (value.DataType == MFDataType.MFDatatypeLookup)
					names.Add(value.GetValueAsLookup().DisplayValue);
				else
					names.AddRange(value.GetValueAsLookups().Cast<Lookup>().Select(l => l.DisplayValue));
			}
			return string.Join(Separator, names.Where(n => !string.IsNullOrEmpty(n)));
		}

		protected virtual string FormatValue(TypedValue value)
		{
			if (value == null || value.IsNULL())
				return "";
			if (GroupNumbers && (value.DataType == MFDataType.MFDatatypeInteger || value.DataType == MFDataType.MFDatatypeInteger64 || value.DataType == MFDataType.MFDatatypeFloating))
			{
				var number = Convert.ToDouble(value.Value, CultureInfo.InvariantCulture);
				return value.DataType == MFDataType.MFDatatypeFloating ? number.ToString("N", CultureInfo.CurrentCulture) : number.ToString("N0", CultureInfo.CurrentCulture);
			}
			return value.DisplayValue ?? "";
		}

		/// <summary>
		/// An object as text (its title).
		/// </summary>
		public virtual string FormatObject(ObjVerEx objVerEx)
		{
			return objVerEx?.Title ?? "";
		}
	}

	/// <summary>
	/// Encodes expanded text (e.g. for HTML).
	/// </summary>
	public interface IPlaceholderEncoder
	{
		string Encode(string text);
	}

	/// <summary>
	/// How templates are parsed and expanded.
	/// </summary>
	public class PlaceholderTemplateSettings
	{
		/// <summary>
		/// The commands known (default: <see cref="CommandProviders.GetDefaultProviders"/>).
		/// </summary>
		public CommandProviders CommandProviders { get; set; } = CommandProviders.GetDefaultProviders();

		public PlaceholderFormatter Formatter { get; set; } = new PlaceholderFormatter();

		/// <summary>
		/// Applied to expanded values (not to static text); null: none.
		/// </summary>
		public IPlaceholderEncoder DefaultEncoder { get; set; }
	}

	/// <summary>
	/// Makes the handler of a command.
	/// </summary>
	public interface IPlaceholderCommandProvider
	{
		string Command { get; }

		PlaceholderCommandHandler GetHandler();
	}

	/// <summary>
	/// The known commands.
	/// </summary>
	public class CommandProviders : List<IPlaceholderCommandProvider>
	{
		/// <summary>
		/// PROPERTY.
		/// </summary>
		public static CommandProviders GetDefaultProviders()
		{
			return new CommandProviders
			{
				new PlaceholderCommandProvider<PropertyPlaceholder>("PROPERTY"),
			};
		}

		public bool TryGetValue(string command, out IPlaceholderCommandProvider provider)
		{
			provider = this.LastOrDefault(p => string.Equals(p.Command, command, StringComparison.OrdinalIgnoreCase));
			return provider != null;
		}
	}

	/// <summary>
	/// Makes a new T for each level.
	/// </summary>
	public class PlaceholderCommandProvider<T> : IPlaceholderCommandProvider where T : PlaceholderCommandHandler, new()
	{
		public PlaceholderCommandProvider(string command, object options = null)
		{
			Command = command;
			Options = options;
		}

		public string Command { get; }

		/// <summary>
		/// Handed to the handler as <see cref="PlaceholderCommandHandler.Options"/>.
		/// </summary>
		public object Options { get; }

		public PlaceholderCommandHandler GetHandler()
		{
			var handler = new T();
			handler.Options = Options;
			return handler;
		}
	}

	/// <summary>
	/// Makes each level's handler as a clone of a prototype.
	/// </summary>
	public class CloningCommandHandlerProvider : IPlaceholderCommandProvider
	{
		private readonly IClonablePlaceholderCommandHandler prototype;

		public CloningCommandHandlerProvider(string command, IClonablePlaceholderCommandHandler prototype)
		{
			Command = command;
			this.prototype = prototype;
		}

		public string Command { get; }

		public PlaceholderCommandHandler GetHandler()
		{
			return prototype.Clone();
		}
	}

	/// <summary>
	/// A command whose level expands to a fixed context (e.g. RULE: the rule object).
	/// </summary>
	public class StaticContextPlaceholderProvider : IPlaceholderCommandProvider
	{
		private readonly IExpansionContext context;

		public StaticContextPlaceholderProvider(string command, IExpansionContext context)
		{
			Command = command;
			this.context = context;
		}

		public string Command { get; }

		public PlaceholderCommandHandler GetHandler()
		{
			return new StaticContextPlaceholder(context);
		}
	}

	/// <summary>
	/// A handler that can be cloned.
	/// </summary>
	public interface IClonablePlaceholderCommandHandler
	{
		PlaceholderCommandHandler Clone();
	}

	/// <summary>
	/// The handler of one level.
	/// </summary>
	public abstract class PlaceholderCommandHandler
	{
		public PlaceholderLevel Level { get; private set; }

		public string Parameter => Level?.Parameter;

		public Vault Vault => Level?.Vault;

		public PlaceholderTemplateSettings Settings => Level?.Settings;

		/// <summary>
		/// The provider's options.
		/// </summary>
		public object Options { get; set; }

		/// <summary>
		/// Issues found by <see cref="Initialize"/>.
		/// </summary>
		public List<PlaceholderTemplateIssue> Issues { get; private set; } = new List<PlaceholderTemplateIssue>();

		/// <summary>
		/// What the level expands to.
		/// </summary>
		public virtual ExpansionContextType ContextType => ExpansionContextType.Value;

		/// <summary>
		/// The contexts the level can be expanded in.
		/// </summary>
		public virtual ExpansionContextType[] AcceptsContextTypes => new[] { ExpansionContextType.Object };

		/// <summary>
		/// The parameter forms the command takes.
		/// </summary>
		protected virtual PlaceholderLevelType[] SupportedTypes => new[] { PlaceholderLevelType.Alias, PlaceholderLevelType.Text };

		/// <summary>
		/// The level type the parser gives a parameter.
		/// </summary>
		internal PlaceholderLevelType ChooseLevelType(bool hasParameter, bool braces)
		{
			if (SupportedTypes.Contains(PlaceholderLevelType.Context))
				return PlaceholderLevelType.Context;
			if (!hasParameter)
				return PlaceholderLevelType.None;
			return braces ? PlaceholderLevelType.Text : PlaceholderLevelType.Alias;
		}

		/// <summary>
		/// Attaches the handler to its level and checks the level.
		/// </summary>
		public void Init(PlaceholderLevel level)
		{
			Level = level;
			Issues = Initialize() ?? new List<PlaceholderTemplateIssue>();
		}

		/// <summary>
		/// Checks the parameter (and resolves what it names).
		/// </summary>
		protected virtual List<PlaceholderTemplateIssue> Initialize()
		{
			return new List<PlaceholderTemplateIssue>();
		}

		/// <summary>
		/// The structure elements the level refers to.
		/// </summary>
		public virtual IEnumerable<MFIdentifier> GetResolvedStructureReferences()
		{
			yield break;
		}

		/// <summary>
		/// Expands the level in the context.
		/// </summary>
		public abstract ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache);
	}

	/// <summary>
	/// PROPERTY_x: the property's values of the objects in the context; lookups to objects also give the objects.
	/// </summary>
	public class PropertyPlaceholder : PlaceholderCommandHandler
	{
		private MFIdentifier reference;

		public PropertyDef PropertyDef { get; protected set; }

		public override ExpansionContextType ContextType => ExpansionContextType.Object;

		public override IEnumerable<MFIdentifier> GetResolvedStructureReferences()
		{
			if (reference != null && reference.IsResolved)
				yield return reference;
		}

		protected override List<PlaceholderTemplateIssue> Initialize()
		{
			var issues = new List<PlaceholderTemplateIssue>();
			if (string.IsNullOrWhiteSpace(Parameter))
			{
				issues.Add(new PlaceholderTemplateIssue(Level, "The PROPERTY placeholder needs a property definition."));
				return issues;
			}
			reference = new MFIdentifier(Parameter);
			if (Vault != null)
				reference.Resolve(Vault, typeof(PropertyDef), false);
			if (!reference.IsResolved)
			{
				issues.Add(new PlaceholderTemplateIssue(Level, $"The property definition \"{Parameter}\" was not found."));
				return issues;
			}
			PropertyDef = Vault.PropertyDefOperations.GetPropertyDef(reference.ID);
			return issues;
		}

		public override ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache)
		{
			var values = new List<TypedValue>();
			var objects = new List<ObjVerEx>();
			if (PropertyDef != null)
			{
				bool toObjects = PropertyDef.BasedOnValueList
					&& (PropertyDef.DataType == MFDataType.MFDatatypeLookup || PropertyDef.DataType == MFDataType.MFDatatypeMultiSelectLookup)
					&& IsRealObjectType(PropertyDef.ValueList);
				foreach (var source in context.SafeCast<ObjVerEx>())
				{
					var pv = source.GetProperty(PropertyDef.ID);
					if (pv == null || pv.TypedValue.IsNULL())
						continue;
					values.Add(pv.TypedValue);
					if (toObjects)
					{
						var lookups = pv.TypedValue.DataType == MFDataType.MFDatatypeLookup
							? new[] { pv.TypedValue.GetValueAsLookup() }
							: pv.TypedValue.GetValueAsLookups().Cast<Lookup>().ToArray();
						foreach (var lookup in lookups)
						{
							try
							{
								objects.Add(cache != null ? cache.Get(PropertyDef.ValueList, lookup.Item, lookup.Version) : new ObjVerEx(source.Vault, PropertyDef.ValueList, lookup.Item, lookup.Version));
							}
							catch (Exception)
							{
								// A referenced object that cannot be read is left out.
							}
						}
					}
				}
			}
			IExpansionContext results = objects.Count > 0 ? (IExpansionContext)new ObjectContext(objects) : new ValueContext(values);
			return new ExpandedLevel(Level, context, results, values);
		}

		private bool IsRealObjectType(int valueList)
		{
			try
			{
				return Vault.ObjectTypeOperations.GetObjectType(valueList).RealObjectType;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}

	/// <summary>
	/// A level that expands to a fixed context.
	/// </summary>
	public class StaticContextPlaceholder : PlaceholderCommandHandler
	{
		private readonly IExpansionContext context;

		public StaticContextPlaceholder()
		{
		}

		public StaticContextPlaceholder(IExpansionContext context)
		{
			this.context = context;
		}

		public override ExpansionContextType ContextType => context?.ContextType ?? ExpansionContextType.Object;

		protected override PlaceholderLevelType[] SupportedTypes => new[] { PlaceholderLevelType.Context };

		public override ExpandedLevel Expand(IExpansionContext input, ObjVerExReadCache cache)
		{
			return new ExpandedLevel(Level, input, context ?? new ObjectContext());
		}
	}

	/// <summary>
	/// A parsed template.
	/// </summary>
	public class PlaceholderTemplate : PlaceholderTemplateNode
	{
		private readonly Vault vault;
		private readonly PlaceholderTemplateSettings settings;

		public PlaceholderTemplate(Vault vault, string text, PlaceholderTemplateSettings settings = null)
			: base(null)
		{
			this.vault = vault;
			this.settings = settings ?? new PlaceholderTemplateSettings();
			Source = text ?? "";
			PlaceholderParser.Parse(this, Source);
		}

		public string Source { get; }

		/// <summary>
		/// The template as text (rebuilt from its nodes).
		/// </summary>
		public string Text => string.Concat(Children.Select(c => c is StaticPlaceholderText t ? t.Text : c is Placeholder p ? "%" + p.Source + "%" : ""));

		public override Vault Vault => vault;

		public override PlaceholderTemplateSettings Settings => settings;

		public override PlaceholderNodeType Type => PlaceholderNodeType.Template;

		/// <summary>
		/// The issues of every level (unknown commands, unresolved references ...).
		/// </summary>
		public IEnumerable<PlaceholderTemplateIssue> Validate()
		{
			var issues = new List<PlaceholderTemplateIssue>();
			foreach (var placeholder in Children.OfType<Placeholder>())
				foreach (var level in placeholder.Levels)
					issues.AddRange(level.Handler?.Issues ?? new List<PlaceholderTemplateIssue>());
			issues.AddRange(ParseIssues);
			return issues;
		}

		internal List<PlaceholderTemplateIssue> ParseIssues { get; } = new List<PlaceholderTemplateIssue>();

		/// <summary>
		/// Expands the template from the object.
		/// </summary>
		public ExpandedPlaceholderTemplate Expand(ObjVerEx objVerEx, ObjVerExReadCache cache = null)
		{
			var context = new ObjectContext();
			if (objVerEx != null)
				context.Add(objVerEx);
			return Expand(context, cache);
		}

		/// <summary>
		/// Expands the template in a context.
		/// </summary>
		public ExpandedPlaceholderTemplate Expand(IExpansionContext context, ObjVerExReadCache cache = null)
		{
			cache = cache ?? new ObjVerExReadCache(Vault, context.SafeCast<ObjVerEx>());
			var result = new ExpandedPlaceholderTemplate(this);
			foreach (var child in Children)
			{
				if (child is StaticPlaceholderText text)
				{
					result.Children.Add(new ExpandedStaticText(text));
					continue;
				}
				var placeholder = (Placeholder)child;
				var expanded = new ExpandedPlaceholder(placeholder, Settings);
				IExpansionContext current = context;
				foreach (var level in placeholder.Levels)
				{
					if (level.Handler == null || level.Handler is UnknownPlaceholder)
					{
						result.Issues.Add(new PlaceholderExpansionIssue(level, $"Unknown placeholder command \"{level.Command}\"."));
						expanded.Levels.Clear();
						break;
					}
					var expandedLevel = level.Handler.Expand(current, cache);
					expanded.Levels.Add(expandedLevel);
					current = expandedLevel.Results;
					if (current == null || current.Count == 0)
					{
						result.Issues.Add(new EmptyContextIssue(level, $"The placeholder %{placeholder.Source}% has no value."));
						break;
					}
				}
				result.Children.Add(expanded);
			}
			return result;
		}

		public override string ToString()
		{
			return Source;
		}
	}

	/// <summary>
	/// Parses template text.
	/// </summary>
	internal static class PlaceholderParser
	{
		public static void Parse(PlaceholderTemplate template, string text)
		{
			var builder = new StringBuilder();
			int i = 0;
			while (i < text.Length)
			{
				if (text[i] == '%')
				{
					int end = FindEnd(text, i + 1);
					if (end > i + 1)
					{
						string body = text.Substring(i + 1, end - i - 1);
						var placeholder = TryParsePlaceholder(template, body);
						if (placeholder != null)
						{
							if (builder.Length > 0)
							{
								template.AppendChild(new StaticPlaceholderText(template, builder.ToString()));
								builder.Clear();
							}
							template.AppendChild(placeholder);
							i = end + 1;
							continue;
						}
					}
				}
				builder.Append(text[i]);
				i++;
			}
			if (builder.Length > 0)
				template.AppendChild(new StaticPlaceholderText(template, builder.ToString()));
		}

		private static int FindEnd(string text, int start)
		{
			int depth = 0;
			for (int j = start; j < text.Length; j++)
			{
				if (text[j] == '{') depth++;
				else if (text[j] == '}') depth = Math.Max(0, depth - 1);
				else if (text[j] == '%' && depth == 0) return j;
				else if ((text[j] == '\n' || text[j] == '\r') && depth == 0) return -1;
			}
			return -1;
		}

		private static Placeholder TryParsePlaceholder(PlaceholderTemplate template, string body)
		{
			var parts = SplitLevels(body);
			if (parts.Count == 0 || parts.Any(p => p.Length == 0 || !char.IsLetter(p[0])))
				return null;
			var placeholder = new Placeholder(template);
			foreach (var part in parts)
			{
				string command = part;
				string parameter = null;
				bool braces = false;
				int underscore = IndexOfParameter(part);
				if (underscore >= 0)
				{
					command = part.Substring(0, underscore);
					parameter = part.Substring(underscore + 1);
					if (parameter.StartsWith("{") && parameter.EndsWith("}"))
					{
						parameter = parameter.Substring(1, parameter.Length - 2);
						braces = true;
					}
				}
				if (command.Length == 0 || !command.All(c => char.IsLetterOrDigit(c)))
					return null;
				command = command.ToUpperInvariant();

				PlaceholderCommandHandler handler;
				if (template.Settings.CommandProviders != null && template.Settings.CommandProviders.TryGetValue(command, out var provider))
					handler = provider.GetHandler();
				else
					handler = new UnknownPlaceholder();
				var level = new PlaceholderLevel(placeholder, handler, handler.ChooseLevelType(parameter != null, braces), command, parameter);
				placeholder.AppendChild(level);
				handler.Init(level);
			}
			return placeholder;
		}

		/// <summary>
		/// The position of the "_" between a command and its parameter (commands are letters and digits).
		/// </summary>
		private static int IndexOfParameter(string part)
		{
			for (int k = 0; k < part.Length; k++)
			{
				if (part[k] == '_')
					return k;
				if (!char.IsLetterOrDigit(part[k]))
					return -1;
			}
			return -1;
		}

		private static List<string> SplitLevels(string body)
		{
			var parts = new List<string>();
			var current = new StringBuilder();
			int depth = 0;
			foreach (char c in body)
			{
				if (c == '{') depth++;
				if (c == '}') depth = Math.Max(0, depth - 1);
				if (c == '.' && depth == 0)
				{
					parts.Add(current.ToString());
					current.Clear();
					continue;
				}
				current.Append(c);
			}
			parts.Add(current.ToString());
			return parts;
		}
	}

	/// <summary>
	/// A node of an expanded template.
	/// </summary>
	public abstract class ExpandedNode
	{
		/// <summary>
		/// The node's text.
		/// </summary>
		public abstract string Text { get; }

		/// <summary>
		/// The node's values of type T (ObjVerEx, TypedValue, Lookup, or the values' .NET types: string, int, double,
		/// bool, DateTime).
		/// </summary>
		public virtual IEnumerable<T> GetExpandedValues<T>()
		{
			return Enumerable.Empty<T>();
		}

		public override string ToString()
		{
			return Text;
		}
	}

	/// <summary>
	/// Static text, unchanged.
	/// </summary>
	public class ExpandedStaticText : ExpandedNode
	{
		public ExpandedStaticText(StaticPlaceholderText node)
		{
			Node = node;
		}

		public StaticPlaceholderText Node { get; }

		public override string Text => Node.Text;
	}

	/// <summary>
	/// An expanded placeholder.
	/// </summary>
	public class ExpandedPlaceholder : ExpandedNode
	{
		private readonly PlaceholderTemplateSettings settings;

		public ExpandedPlaceholder(Placeholder placeholder, PlaceholderTemplateSettings settings)
		{
			Placeholder = placeholder;
			this.settings = settings;
		}

		public Placeholder Placeholder { get; }

		public List<ExpandedLevel> Levels { get; } = new List<ExpandedLevel>();

		/// <summary>
		/// The last level expanded (null if none).
		/// </summary>
		public ExpandedLevel LastLevel => Levels.LastOrDefault();

		public override string Text
		{
			get
			{
				var last = LastLevel;
				if (last == null || Levels.Count < Placeholder.Levels.Count())
					return "";
				var formatter = settings?.Formatter ?? new PlaceholderFormatter();
				string text = last.Values.Count > 0
					? formatter.Format(last.Values)
					: string.Join(formatter.Separator, last.Results.SafeCast<ObjVerEx>().Select(formatter.FormatObject));
				return settings?.DefaultEncoder != null ? settings.DefaultEncoder.Encode(text) : text;
			}
		}

		public override IEnumerable<T> GetExpandedValues<T>()
		{
			return LastLevel == null || Levels.Count < Placeholder.Levels.Count() ? Enumerable.Empty<T>() : LastLevel.GetExpandedValues<T>();
		}
	}

	/// <summary>
	/// An expanded level: the context it was expanded in and its results.
	/// </summary>
	public class ExpandedLevel
	{
		public ExpandedLevel(PlaceholderLevel level, IExpansionContext context, IExpansionContext results)
			: this(level, context, results, results?.SafeCast<TypedValue>())
		{
		}

		public ExpandedLevel(PlaceholderLevel level, IExpansionContext context, IExpansionContext results, IEnumerable<TypedValue> values)
		{
			Level = level;
			Context = context;
			Results = results ?? new ValueContext();
			Values = (values ?? Enumerable.Empty<TypedValue>()).ToList();
		}

		public PlaceholderLevel Level { get; }

		/// <summary>
		/// The context the level was expanded in.
		/// </summary>
		public IExpansionContext Context { get; }

		/// <summary>
		/// What the level expanded to (the next level's context).
		/// </summary>
		public IExpansionContext Results { get; }

		/// <summary>
		/// The property values found.
		/// </summary>
		public List<TypedValue> Values { get; }

		public IEnumerable<T> GetExpandedValues<T>()
		{
			var result = new List<T>();
			if (typeof(T) == typeof(ObjVerEx))
				return Results.SafeCast<T>().ToList();
			foreach (var value in Values)
			{
				if (value == null || value.IsNULL())
					continue;
				if (value is T typed)
				{
					result.Add(typed);
					continue;
				}
				if (typeof(T) == typeof(Lookup))
				{
					if (value.DataType == MFDataType.MFDatatypeLookup)
						result.Add((T)(object)value.GetValueAsLookup());
					else if (value.DataType == MFDataType.MFDatatypeMultiSelectLookup)
						result.AddRange(value.GetValueAsLookups().Cast<Lookup>().Cast<T>());
					continue;
				}
				if (typeof(T) == typeof(string))
				{
					result.Add((T)(object)value.DisplayValue);
					continue;
				}
				if (value.Value is T raw)
				{
					result.Add(raw);
					continue;
				}
				try
				{
					result.Add((T)Convert.ChangeType(value.Value, typeof(T), CultureInfo.InvariantCulture));
				}
				catch (Exception)
				{
					// A value that is not a T is left out.
				}
			}
			if (result.Count == 0 && Results.ContextType == ExpansionContextType.Object && typeof(T) == typeof(Lookup))
			{
				foreach (var obj in Results.SafeCast<ObjVerEx>())
					result.Add((T)(object)new Lookup { ObjectType = obj.Type, Item = obj.ID, DisplayValue = obj.Title });
			}
			return result;
		}
	}

	/// <summary>
	/// An expanded template.
	/// </summary>
	public class ExpandedPlaceholderTemplate
	{
		public ExpandedPlaceholderTemplate(PlaceholderTemplate template)
		{
			Template = template;
		}

		public PlaceholderTemplate Template { get; }

		public List<ExpandedNode> Children { get; } = new List<ExpandedNode>();

		public List<PlaceholderExpansionIssue> Issues { get; } = new List<PlaceholderExpansionIssue>();

		/// <summary>
		/// The text with the placeholders replaced by their values.
		/// </summary>
		public string Text => string.Concat(Children.Select(c => c.Text));

		/// <summary>
		/// The values of every placeholder.
		/// </summary>
		public IEnumerable<T> GetExpandedValues<T>()
		{
			return Children.SelectMany(c => c.GetExpandedValues<T>()).ToList();
		}

		public override string ToString()
		{
			return Text;
		}
	}

	/// <summary>
	/// Validates templates in configurations and reports the issues.
	/// </summary>
	public class PlaceholderValidator
	{
		private readonly Vault vault;
		private readonly IConfiguration moduleConfiguration;
		private readonly ValidationResultBase validationResults;
		private readonly PlaceholderTemplateSettings templateSettings;

		public PlaceholderValidator(Vault vault, IConfiguration moduleConfiguration, ValidationResultBase validationResults, PlaceholderTemplateSettings templateSettings = null)
		{
			this.vault = vault;
			this.moduleConfiguration = moduleConfiguration;
			this.validationResults = validationResults;
			this.templateSettings = templateSettings;
		}

		/// <summary>
		/// Validates a template; reports each issue.
		/// </summary>
		/// <returns>True if the template has no issues (and a value when required).</returns>
		public bool ValidatePlaceholderTemplate(string template, string settingName, bool requireValue = false, bool reportIssues = true)
		{
			if (string.IsNullOrWhiteSpace(template))
			{
				if (requireValue && reportIssues)
					validationResults?.MissingValue(moduleConfiguration, settingName, true, true);
				return !requireValue;
			}
			var issues = new PlaceholderTemplate(vault, template, templateSettings).Validate().ToList();
			if (reportIssues)
				foreach (var issue in issues)
					validationResults?.ReportCustomFailure(moduleConfiguration, "Placeholder", settingName, issue.Message, issue.IssueType == PlaceholderIssueType.Error);
			return !issues.Any(i => i.IssueType == PlaceholderIssueType.Error);
		}

		/// <summary>
		/// Validates one placeholder (a template holding one placeholder); with types, its last level must be a
		/// property based on one of the value lists.
		/// </summary>
		public bool ValidatePlaceholder(string placeholder, string settingName, bool requireValue = false, bool fromClient = false, ExpansionContextType[] contexts = null, int[] types = null)
		{
			if (!ValidatePlaceholderTemplate(placeholder, settingName, requireValue, true))
				return false;
			if (string.IsNullOrWhiteSpace(placeholder))
				return true;
			var template = new PlaceholderTemplate(vault, placeholder, templateSettings);
			var placeholders = template.Children.OfType<Placeholder>().ToList();
			if (placeholders.Count != 1)
			{
				validationResults?.ReportCustomFailure(moduleConfiguration, "Placeholder", settingName, "Exactly one placeholder is expected.", true);
				return false;
			}
			if (types != null && types.Length > 0)
			{
				var last = placeholders[0].Levels.LastOrDefault()?.Handler as PropertyPlaceholder;
				if (last?.PropertyDef == null || !last.PropertyDef.BasedOnValueList || !types.Contains(last.PropertyDef.ValueList))
				{
					validationResults?.ReportCustomFailure(moduleConfiguration, "Placeholder", settingName, "The placeholder does not refer to a property of the expected value list.", true);
					return false;
				}
			}
			return true;
		}
	}
}

namespace CyviRel.VAF.Placeholders.Issues
{
	/// <summary>
	/// A level expanded to nothing.
	/// </summary>
	public class EmptyContextIssue : PlaceholderExpansionIssue
	{
		public EmptyContextIssue(PlaceholderLevel level, string message)
			: base(level, message)
		{
		}
	}
}

namespace CyviRel.VAF.Placeholders.Commands
{
	/// <summary>
	/// The handler of a command that no provider knows.
	/// </summary>
	public class UnknownPlaceholder : PlaceholderCommandHandler
	{
		protected override List<PlaceholderTemplateIssue> Initialize()
		{
			return new List<PlaceholderTemplateIssue> { new PlaceholderTemplateIssue(Level, $"Unknown placeholder command \"{Level?.Command}\".") };
		}

		public override ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache)
		{
			return new ExpandedLevel(Level, context, new ValueContext());
		}
	}

	/// <summary>
	/// REQUIRE_x: like PROPERTY_x, but an empty value is an issue.
	/// </summary>
	public class RequirePlaceholder : PropertyPlaceholder
	{
		public override ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache)
		{
			return base.Expand(context, cache);
		}
	}

	/// <summary>
	/// Encodes expanded values for HTML.
	/// </summary>
	public class EncodeHtmlPlaceholder : IPlaceholderEncoder
	{
		public string Encode(string text)
		{
			return System.Net.WebUtility.HtmlEncode(text ?? "");
		}
	}
}
