using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.ComplianceKit.ObjectCreator.Model;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRel.VAF.Core;
using CyviRel.VAF.Extensions;
using CyviRel.VAF.Placeholders;
using CyviRelAPI;
using Newtonsoft.Json;

namespace CyviRel.ComplianceKit.ObjectCreator
{
	public partial class ObjectCreatorModule
	{
		/// <summary>
		/// Input of the Action, Create and Copy extension methods.
		/// </summary>
		private class ObjectCreatorRequest
		{
			/// <summary>
			/// The rule key (the command or menu item chosen).
			/// </summary>
			public string Key { get; set; }

			/// <summary>
			/// The selected objects, as object version strings.
			/// </summary>
			public string[] ObjVers { get; set; }

			/// <summary>
			/// Copy only: the answer to an interactive copy (true keeps the copies, false removes them).
			/// </summary>
			public bool? Confirm { get; set; }

			public List<ObjVerEx> Sources(Vault vault)
			{
				return (ObjVers ?? new string[0]).Select(o => ObjVerEx.Parse(vault, o)).ToList();
			}
		}

		/// <summary>
		/// The create rule's button was pressed: returns what the client needs to show the new object's card
		/// (object type, class and property values, the files to take, template and file options).
		/// </summary>
		[VaultExtensionMethod(ObjectCreator.EventHandlers.Action, RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string OnAction(EventHandlerEnvironment env)
		{
			var vault = env.Vault;
			var rule = CreateRuleFor(env, out var sources);
			var settings = Settings(sources.Select(s => new CopyElement { Key = rule.Key, Original = s, Rule = rule }).ToList());
			var values = BuildProperties(vault, rule, sources[0], settings, out int objType);

			var takeFiles = new List<FileSource>();
			foreach (var group in FileRules(rule, sources[0], settings))
			{
				var obj = group.First().Obj;
				foreach (ObjectFile file in vault.ObjectFileOperations.GetFiles(obj.ObjVer))
				{
					if (TakeFile(group.Select(g => g.Rule), file.Extension))
						takeFiles.Add(new FileSource { ObjType = obj.Type, ObjID = obj.ID, ObjVer = obj.Version, FileID = file.ID, FileVer = file.Version, Ext = file.Extension, Title = file.Title });
				}
			}

			var acl = Id(rule.Create?.Acl, vault, typeof(NamedACL));
			return JsonConvert.SerializeObject(new ActionResponse
			{
				Key = rule.Key,
				ObjectType = objType,
				EnableTemplate = rule.Create?.EnableTemplateSelection,
				SingleFile = IsSingleFile(rule, objType, takeFiles.Count),
				Acl = acl >= 0 ? acl : (int?)null,
				OpenFile = rule.OpenFile,
				CanRefreshSelectedObjects = rule.AfterCreateRefreshSelectedObjects,
				CanRefreshCreatedObject = rule.AfterCreateRefreshCreatedObject,
				TakeFiles = takeFiles,
				SetProps = values.Cast<PropertyValue>().Select(pv => new PropertySetForUI { Property = pv.PropertyDef, Value = ToJA(pv.TypedValue) }).ToList()
			});
		}

		/// <summary>
		/// Creates the object of a create rule from the selected objects, on the server.
		/// </summary>
		[VaultExtensionMethod(ObjectCreator.EventHandlers.Create, RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string OnCreate(EventHandlerEnvironment env)
		{
			var rule = CreateRuleFor(env, out var sources);
			var creationSet = sources.Select(s => new CopyElement { Key = rule.Key, Original = s, Rule = rule }).ToList();
			var created = CreateFrom(env.Vault, rule, sources[0], Settings(creationSet));

			return JsonConvert.SerializeObject(new ActionResponse
			{
				Key = rule.Key,
				NewObject = created.ToString(),
				OpenFile = rule.OpenFile,
				CanRefreshSelectedObjects = rule.AfterCreateRefreshSelectedObjects,
				CanRefreshCreatedObject = rule.AfterCreateRefreshCreatedObject
			});
		}

		/// <summary>
		/// The create rule of the request's key, refused unless it applies to the user and the selected objects.
		/// </summary>
		private AnyCreateRule CreateRuleFor(EventHandlerEnvironment env, out List<ObjVerEx> sources)
		{
			var request = JsonConvert.DeserializeObject<ObjectCreatorRequest>(Input(env));
			sources = request.Sources(env.Vault);
			var rule = Config.CreateRules.FirstOrDefault(r => r != null && r.Key == request.Key);
			if (rule == null || !Applies(env.Vault, env.CurrentUserID, rule, sources))
				throw new ObjectCopyException(string.Format(TextResources.ObjectCreator_NotAllowedToCreate, request.Key), sources.FirstOrDefault());
			return rule;
		}

		/// <summary>
		/// Creates and checks in the object of a rule from its source, with the files its file rules take.
		/// </summary>
		private static ObjVerEx CreateFrom(Vault vault, AnyCreateRule rule, ObjVerEx source, PlaceholderTemplateSettings settings)
		{
			var downloaded = new List<SourceObjectFiles>();
			try
			{
				var files = new SourceObjectFiles();
				foreach (var group in FileRules(rule, source, settings))
				{
					var sourceFiles = MFFileHelper.ObjectFilesToSourceFiles(vault, group.First().Obj);
					downloaded.Add(sourceFiles);
					foreach (SourceObjectFile file in sourceFiles)
					{
						if (TakeFile(group.Select(g => g.Rule), file.Extension))
							files.AddFile(file.Title, file.Extension, file.SourceFilePath);
					}
				}

				var values = BuildProperties(vault, rule, source, settings, out int objType);
				var singleFile = IsSingleFile(rule, objType, files.Count);
				values.SetProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFileObject, MFDataType.MFDatatypeBoolean, singleFile);

				var acl = Id(rule.Create?.Acl, vault, typeof(NamedACL));
				return new ObjVerEx(vault, vault.ObjectOperations.CreateNewObjectEx(objType, values, files, singleFile, true,
					acl >= 0 ? vault.NamedACLOperations.GetNamedACL(acl).AccessControlList : null));
			}
			finally
			{
				downloaded.ForEach(MFFileHelper.DeleteSourceFiles);
			}
		}

		/// <summary>
		/// Single-file only for a document with exactly one file, unless the rule turns it off.
		/// </summary>
		private static bool IsSingleFile(AnyCreateRule rule, int objType, int fileCount)
		{
			return rule.Create?.SingleFile != false && fileCount == 1 && objType == (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument;
		}

		/// <summary>
		/// The properties of the new object: copied from the source as the rule says, then class, workflow and the set values.
		/// </summary>
		private static PropertyValues BuildProperties(Vault vault, AnyCreateRule rule, ObjVerEx source, PlaceholderTemplateSettings settings, out int objType)
		{
			var create = rule.Create ?? new CreateObject();
			objType = Id(create.ObjType, vault, typeof(ObjType));
			if (objType < 0)
				objType = source.Type;
			var classId = Id(create.Class, vault, typeof(ObjectClass));
			if (classId < 0)
				classId = source.Class;

			var builder = new MFPropertyValuesBuilder(vault, create.DefaultPropertyActionIsCopy == true ? source.Properties.Clone() : null);
			builder.RemoveSystemProperties();
			foreach (var property in create.CopyProperties ?? new List<MFIdentifier>())
				builder.CopyFrom(source, property);
			foreach (var property in create.DropProperties ?? new List<MFIdentifier>())
				builder.Remove(property);
			// Cleared properties stay on the object without a value; added ones are added empty when missing.
			foreach (var property in (create.ClearProperties ?? new List<MFIdentifier>()).Select(p => (p, true)).Concat((create.AddProperties ?? new List<MFIdentifier>()).Select(p => (p, false))))
			{
				var id = Id(property.Item1, vault, typeof(PropertyDef));
				if (id >= 0 && (property.Item2 || builder.Values.IndexOf(id) == -1))
					builder.Add(id, vault.PropertyDefOperations.GetPropertyDef(id).DataType, null);
			}
			builder.SetClass(classId);

			var workflowMode = create.WorkflowSetting ?? CreateObject.WorkflowMode.DefinedOrEmpty;
			if (workflowMode != CreateObject.WorkflowMode.NoOverride)
			{
				var workflow = workflowMode == CreateObject.WorkflowMode.DefinedOrEmpty ? Id(create.Workflow, vault, typeof(Workflow)) : vault.ClassOperations.GetObjectClass(classId).Workflow;
				var state = workflowMode == CreateObject.WorkflowMode.DefinedOrEmpty ? Id(create.State, vault, typeof(State)) : -1;
				if (workflow > 0 && state > 0)
					builder.SetWorkflowState(workflow, state);
				else if (workflow > 0)
					builder.SetWorkflowState(workflow);
				else
				{
					builder.Remove(MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow);
					builder.Remove(MFBuiltInPropertyDef.MFBuiltInPropertyDefState);
				}
			}

			// Set values replace the copied ones; several setters of one property merge their lookups.
			var values = builder.Values;
			var setValues = (create.SetProperties ?? new List<OCValueSetter>()).Select(s => Evaluate(vault, s, source, settings)).ToList();
			foreach (var value in setValues)
				values.RemoveProperty(value.PropertyDef);
			foreach (var value in setValues)
				values.AddOrMerge(value);
			return values;
		}

		/// <summary>
		/// The value of a value setter: its literal value, or its placeholder text expanded on the context object.
		/// </summary>
		private static PropertyValue Evaluate(Vault vault, OCValueSetter setter, ObjVerEx context, PlaceholderTemplateSettings settings)
		{
			var propertyDef = vault.PropertyDefOperations.GetPropertyDef(Id(setter.Property, vault, typeof(PropertyDef)));
			var dataType = propertyDef.DataType;
			var value = new PropertyValue { PropertyDef = propertyDef.ID };
			value.TypedValue.SetValueToNULL(dataType);

			bool isLookup = dataType == MFDataType.MFDatatypeLookup || dataType == MFDataType.MFDatatypeMultiSelectLookup;
			var lookups = new Lookups();
			var mode = setter.Value?.Mode;
			if (mode == TypedValueSettingMode.Value || mode == TypedValueSettingMode.LiteralValue)
			{
				var typedValue = setter.Value.TypedValue?.ToApiObject(vault);
				if (typedValue == null || typedValue.Value == null)
					return value;
				if (!isLookup)
				{
					value.TypedValue.SetValue(dataType, typedValue.Value);
					return value;
				}
				lookups = typedValue.GetValueAsLookups();
			}
			else if (!string.IsNullOrEmpty(setter.Value?.DynamicValue))
			{
				var expanded = context.ExpandPlaceholders(setter.Value.DynamicValue, settings);
				if (!isLookup)
				{
					if (!string.IsNullOrEmpty(expanded.Text))
						value.TypedValue.SetValue(dataType, expanded.Text);
					return value;
				}
				foreach (var lookup in expanded.GetExpandedValues<Lookup>().Where(l => l != null))
					lookups.Add(-1, lookup);
			}

			if (dataType == MFDataType.MFDatatypeMultiSelectLookup)
				value.TypedValue.SetValueToMultiSelectLookup(lookups);
			else if (lookups.Count > 0)
				value.TypedValue.SetValueToLookup(lookups[1]);
			return value;
		}

		/// <summary>
		/// The file rules that apply to each object files are taken from (the source, or the objects a rule's
		/// FileSource expands to), grouped by object in rule order.
		/// </summary>
		private static List<IGrouping<string, (ObjVerEx Obj, FileCopyRule Rule)>> FileRules(AnyCreateRule rule, ObjVerEx source, PlaceholderTemplateSettings settings)
		{
			var pairs = new List<(ObjVerEx Obj, FileCopyRule Rule)>();
			foreach (var fileRule in (rule.FileCopy ?? new List<FileCopyRule>()).Where(f => f != null))
			{
				var objects = string.IsNullOrWhiteSpace(fileRule.FileSource)
					? new List<ObjVerEx> { source }
					: source.ExpandPlaceholders(fileRule.FileSource, settings).GetExpandedValues<ObjVerEx>().Where(o => o != null).ToList();
				pairs.AddRange(objects.Select(o => (o, fileRule)));
			}
			return pairs.GroupBy(p => p.Obj.ToString()).ToList();
		}

		/// <summary>
		/// The first rule whose extensions hold the file's extension (or that lists none) decides; no rule drops the file.
		/// </summary>
		private static bool TakeFile(IEnumerable<FileCopyRule> fileRules, string extension)
		{
			var fileRule = fileRules.FirstOrDefault(r => r.Extensions == null || r.Extensions.Count == 0 ||
				r.Extensions.Any(e => string.Equals(e?.Trim().TrimStart('.'), extension, StringComparison.OrdinalIgnoreCase)));
			return fileRule != null && fileRule.Mode == CreateObject.FileCopyMode.Copy;
		}

		/// <summary>
		/// A value for the client's metadata card; lookups are sent as their item IDs.
		/// </summary>
		private static TypedValueJA ToJA(TypedValue typedValue)
		{
			object value = typedValue.IsNULL() ? null : typedValue.Value;
			if (value != null && typedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup)
				value = typedValue.GetValueAsLookups().Cast<Lookup>().Select(l => l.Item).ToArray();
			else if (value != null && typedValue.DataType == MFDataType.MFDatatypeLookup)
				value = typedValue.GetValueAsLookup().Item;
			return new TypedValueJA { DataType = typedValue.DataType, Value = value };
		}
	}
}
