// Stand-in for the application framework (CyviRel.VAF): validation results and findings that module validation and
// the metadata structure validator report into.
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.VAF.Module;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyviRel.VAF.Configuration
{
	/// <summary>
	/// The kinds of validation finding (ordered by severity for sorting).
	/// </summary>
	[JsonConverter(typeof(StringEnumConverter))]
	public enum ValidationFindingType
	{
		None = 0,
		Information = 1,
		ActionRequired = 2,
		Conflict = 3,
		Warning = 4,
		Error = 5,
	}

	/// <summary>
	/// One finding as the configuration tools show it.
	/// </summary>
	public class ValidationFinding
	{
		public ValidationFinding()
		{
		}

		public ValidationFinding(ValidationFindingType type, string category, string message)
			: this(type, "", "", category, message)
		{
		}

		public ValidationFinding(ValidationFindingType type, string source, string reference, string category, string message, bool? required = null)
		{
			Type = type;
			Source = source;
			Reference = reference;
			Category = category;
			Message = message;
			Required = required;
		}

		public ValidationFindingType Type { get; set; }
		public string Source { get; set; }
		public string Reference { get; set; }
		public string Category { get; set; }
		public string Message { get; set; }
		public bool? Required { get; set; }
	}

	/// <summary>
	/// Collects validation failures and the structure elements referred to.
	/// </summary>
	public abstract class ValidationResultBase
	{
		/// <summary>
		/// Everything reported, in order.
		/// </summary>
		public List<ValidationResultForValidation.DetailItem> Reported { get; } = new List<ValidationResultForValidation.DetailItem>();

		/// <summary>
		/// True if an error has been reported.
		/// </summary>
		public bool HasErrors => Reported.Any(d => d.Error);

		/// <summary>
		/// Records a detail (subclasses also keep it their own way).
		/// </summary>
		protected virtual void Add(ValidationResultForValidation.DetailItem detail)
		{
			Reported.Add(detail);
		}

		/// <summary>
		/// Records a structure element that the validated item refers to (found or not).
		/// </summary>
		public virtual void StructureElement(object item, MFMetadataStructureItem itemType, MFIdentifier identifier, bool found, bool required)
		{
			if (!found)
			{
				Add(new ValidationResultForValidation.DetailItem
				{
					Configuration = ConfigurationName(item),
					Type = itemType.ToString().Replace("MFMetadataStructureItem", ""),
					Reference = identifier?.ToString(),
					Missing = true,
					Required = required,
					Error = required,
					Message = required ? "Not found" : "Not found (optional)",
				});
			}
		}

		/// <summary>
		/// A failure that is not about a missing structure element.
		/// </summary>
		public virtual void ReportCustomFailure(object item, string customFailureType, MFIdentifier relatedItem, string description,
			bool reportValueAsFailure = true, bool doValidationNow = false, bool warningOnly = false, bool isConfigurationFailure = true, bool informationOnly = false)
		{
			bool error = reportValueAsFailure && !warningOnly && !informationOnly;
			Add(new ValidationResultForValidation.DetailItem
			{
				Configuration = ConfigurationName(item),
				Type = customFailureType,
				Reference = relatedItem?.ToString(),
				Message = description,
				Error = error,
				Warning = warningOnly,
			});
		}

		/// <summary>
		/// A failure about a structure element.
		/// </summary>
		public virtual void ReportCustomFailure(object itemSource, MFMetadataStructureItem structureItemType, MFIdentifier itemIdentifier, string failureDetails, bool affectsStructure = true)
		{
			Add(new ValidationResultForValidation.DetailItem
			{
				Configuration = ConfigurationName(itemSource),
				Type = structureItemType.ToString().Replace("MFMetadataStructureItem", ""),
				Reference = itemIdentifier?.ToString(),
				Message = failureDetails,
				Error = affectsStructure,
			});
		}

		/// <summary>
		/// A value that must be given is missing.
		/// </summary>
		public virtual void MissingValue(object item, string valueName, bool required = true, bool error = true, string errorMessage = null)
		{
			Add(new ValidationResultForValidation.DetailItem
			{
				Configuration = ConfigurationName(item),
				Type = "Value",
				Reference = valueName,
				Message = string.IsNullOrEmpty(errorMessage) ? "A value is required." : errorMessage,
				Missing = true,
				Required = required,
				Error = required && error,
			});
		}

		public virtual void PropertyDefMissing(object item, MFIdentifier propertyDef, bool required, bool error = true)
		{
			StructureFailure(item, MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, propertyDef, "Not found", required, error, true);
		}

		public virtual void PropertyDefFound(object item, MFIdentifier propertyDef, bool required, bool error = true)
		{
			StructureFailure(item, MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, propertyDef, "The property definition must not be used here.", required, error, false);
		}

		public virtual void ObjTypeMissing(object item, MFIdentifier objType, bool required, bool error = true)
		{
			StructureFailure(item, MFMetadataStructureItem.MFMetadataStructureItemObjectType, objType, "Not found", required, error, true);
		}

		public virtual void PropertyDefWrongValueList(object item, MFIdentifier propertyDef, MFIdentifier valueList, bool required, bool error = true)
		{
			StructureFailure(item, MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, propertyDef, $"The property definition is not based on the value list {valueList}.", required, error, false);
		}

		public virtual void PropertyDefWrongObjType(object item, MFIdentifier propertyDef, MFIdentifier objType, bool required, bool error = true)
		{
			StructureFailure(item, MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, propertyDef, $"The property definition cannot be used with the object type {objType}.", required, error, false);
		}

		public virtual void PropertyDefWrongDataType(object item, MFIdentifier propertyDef, string dataTypes, bool required, bool error = true)
		{
			StructureFailure(item, MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, propertyDef, $"The property definition's data type is not one of {dataTypes}.", required, error, false);
		}

		public virtual void ClassWrongObjType(object item, MFIdentifier objectClass, MFIdentifier objType, bool required, bool error = true)
		{
			StructureFailure(item, MFMetadataStructureItem.MFMetadataStructureItemClass, objectClass, $"The class does not belong to the object type {objType}.", required, error, false);
		}

		public virtual void StateNotIn(object item, MFIdentifier state, MFIdentifier workflow, bool required, bool error = true)
		{
			StructureFailure(item, MFMetadataStructureItem.MFMetadataStructureItemState, state, $"The state is not in the workflow {workflow}.", required, error, false);
		}

		public virtual void StateTransitionNotIn(object item, MFIdentifier stateTransition, MFIdentifier workflow, bool required, bool error = true)
		{
			StructureFailure(item, MFMetadataStructureItem.MFMetadataStructureItemStateTransition, stateTransition, $"The state transition is not in the workflow {workflow}.", required, error, false);
		}

		private void StructureFailure(object item, MFMetadataStructureItem type, MFIdentifier identifier, string message, bool required, bool error, bool missing)
		{
			Add(new ValidationResultForValidation.DetailItem
			{
				Configuration = ConfigurationName(item),
				Type = type.ToString().Replace("MFMetadataStructureItem", ""),
				Reference = identifier?.ToString(),
				Message = message,
				Missing = missing,
				Required = required,
				Error = error && required,
			});
		}

		/// <summary>
		/// What was reported, as findings.
		/// </summary>
		/// <param name="errorsOnly">Only the errors.</param>
		public virtual List<ValidationFinding> GetAsValidationFindings(bool errorsOnly = false)
		{
			return Reported.Where(d => !errorsOnly || d.Error).Select(d => new ValidationFinding(
				d.Error ? ValidationFindingType.Error : d.Warning ? ValidationFindingType.Warning : ValidationFindingType.Information,
				d.Configuration, d.Reference, d.Type, d.Message, d.Required)).ToList();
		}

		/// <summary>
		/// The name under which a finding about the item is listed (a configuration's ID, else its type's name).
		/// </summary>
		protected static string ConfigurationName(object item)
		{
			switch (item)
			{
				case null:
					return "";
				case IConfiguration configuration when !string.IsNullOrEmpty(configuration.ConfigurationId):
					return configuration.ConfigurationId;
				case IModule module:
					return module.GetConfigKey();
				case string s:
					return s;
				default:
					return item.GetType().Name;
			}
		}
	}

	/// <summary>
	/// Results of a validation run (the configuration tools' "Validate").
	/// </summary>
	public class ValidationResultForValidation : ValidationResultBase
	{
		/// <summary>
		/// One reported item.
		/// </summary>
		public class DetailItem
		{
			public string Configuration { get; set; }
			public string Type { get; set; }
			public string Reference { get; set; }
			public string Message { get; set; }
			public int Id { get; set; }
			public bool Missing { get; set; }
			public bool Error { get; set; }
			public bool Warning { get; set; }
			public bool? Required { get; set; }
		}

		/// <summary>
		/// The module a group of details belongs to.
		/// </summary>
		public class SummaryModule
		{
			public string ConfigKey { get; set; }
			public string Name { get; set; }
		}

		/// <summary>
		/// The collected details and the modules in error.
		/// </summary>
		public class Results
		{
			public List<DetailItem> Details { get; } = new List<DetailItem>();
			public List<string> ErrorModules { get; } = new List<string>();
			public int Count => Details.Count;
		}

		public Results SearchResults { get; } = new Results();

		protected override void Add(DetailItem detail)
		{
			base.Add(detail);
			SearchResults.Details.Add(detail);
		}
	}

	/// <summary>
	/// Results of collecting the structure elements that an upgrade must import.
	/// </summary>
	public class ValidationResultForUpgrade : ValidationResultBase
	{
		/// <summary>
		/// A referred structure element.
		/// </summary>
		public class MetadataItemParams
		{
			public MFIdentifier identifier;
			public MFMetadataStructureItem itemType;
			public bool optional;
			public bool wasMissing;
			public string moduleConfigId;
		}

		/// <summary>
		/// Every referred element (once per kind and identifier), with whether it was missing.
		/// </summary>
		public List<MetadataItemParams> MetadataElements { get; } = new List<MetadataItemParams>();

		public override void StructureElement(object item, MFMetadataStructureItem itemType, MFIdentifier identifier, bool found, bool required)
		{
			base.StructureElement(item, itemType, identifier, found, required);
			Remember(item, itemType, identifier, !found, !required);
		}

		public override void PropertyDefMissing(object item, MFIdentifier propertyDef, bool required, bool error = true)
		{
			base.PropertyDefMissing(item, propertyDef, required, error);
			Remember(item, MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, propertyDef, true, !required);
		}

		public override void ObjTypeMissing(object item, MFIdentifier objType, bool required, bool error = true)
		{
			base.ObjTypeMissing(item, objType, required, error);
			Remember(item, MFMetadataStructureItem.MFMetadataStructureItemObjectType, objType, true, !required);
		}

		private void Remember(object item, MFMetadataStructureItem itemType, MFIdentifier identifier, bool missing, bool optional)
		{
			if (MFIdentifier.IsNullOrEmpty(identifier))
				return;
			var existing = MetadataElements.FirstOrDefault(e => e.itemType == itemType && e.identifier.Equals(identifier));
			if (existing != null)
			{
				existing.wasMissing |= missing;
				existing.optional &= optional;
				return;
			}
			MetadataElements.Add(new MetadataItemParams
			{
				identifier = new MFIdentifier(identifier),
				itemType = itemType,
				optional = optional,
				wasMissing = missing,
				moduleConfigId = ConfigurationName(item),
			});
		}
	}

	/// <summary>
	/// A module's configuration failed validation.
	/// </summary>
	public class ModuleValidationException : Exception
	{
		public ModuleValidationException(string message, IEnumerable<string> errorModules, ValidationResultBase results = null)
			: base(message)
		{
			ErrorModules = errorModules?.ToList() ?? new List<string>();
			Results = results;
		}

		public ModuleValidationException(Module.IModule module, ValidationResultBase results)
			: this(Describe(module, results), new[] { module.GetConfigKey() }, results)
		{
		}

		/// <summary>
		/// The configuration keys of the modules in error.
		/// </summary>
		public List<string> ErrorModules { get; }

		public ValidationResultBase Results { get; }

		private static string Describe(Module.IModule module, ValidationResultBase results)
		{
			var errors = results?.Reported.Where(d => d.Error).Select(d => $"{d.Type} {d.Reference}: {d.Message}") ?? Enumerable.Empty<string>();
			return $"The configuration of the module \"{module.GetModuleName()}\" ({module.GetConfigKey()}) is not valid." +
				(errors.Any() ? " " + string.Join("; ", errors) : "");
		}
	}
}
