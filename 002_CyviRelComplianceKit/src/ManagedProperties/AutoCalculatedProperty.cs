/*
 * Computes and writes one configured property on a vault object. A pre-filter gates the work
 * first; it uses the optimized filter when Initialize built one, and otherwise evaluates the
 * filter directly. The first rule in ascending Priority order that targets the object is then
 * chosen, and its value is written only when it differs from the current value. Initialize builds
 * the optimized filter and the ordered rule array up front; OrderedRules otherwise builds the
 * array on first read. A static helper rewrites JSON configuration so that rules holding a
 * TemplateString get a pattern-mode Value object instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRel.VAF.Configuration.Logging;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace CyviRel.ComplianceKit.ManagedProperties
{
	[DataContract(Namespace = "")]
	[PreviewableTextEditor(NameMember = nameof(Property), HelpTextResourceId = "AutoCalculatedPropertyClass", ForceLeafBehavior = true)]
	public class AutoCalculatedProperty
	{
		[DataMember(Order = 1)]
		[MFPropertyDef]
		[ValueSetter(HelpTextResourceId = "AutoCalculatedPropertyProperty")]
		public MFIdentifier Property { get; set; }

		/// <summary>
		/// The ShowWhen expression on this member and the next two keeps them hidden in the editor
		/// until Property has a non-empty value.
		/// </summary>
		[DataMember(Order = 2)]
		[JsonConfEditor(Label = nameof(ComplianceKit.Resources.TextResources.Description), HelpText = "Optional description of the auto-calculated property and its rules.", IsRequired = false, Hidden = true, ShowWhen = ".parent._children{.key == 'Property' && .value != '' }")]
		public string Description { get; set; }
		
		[DataMember(Order = 3)]
		[JsonConfEditor(Label = "Filter", HelpText = "Optional filter, which objects must match before the defined rules are applied.\n\nIf enabled, object check-in speed is improved as defined objects are excluded from rule filter checks. Use if there are many rules or rules with slow-to-evaluate filters (containing indirect conditions) that only apply to a specific set of objects.", IsRequired = false, Hidden = true, ShowWhen = ".parent._children{.key == 'Property' && .value != '' }")]
		public SearchConditionsJA Filter { get; set; }

		/// <summary>
		/// Each rule's editor preview is filled from that rule's Value child.
		/// </summary>
		[DataMember(Order = 4)]
		[JsonConfEditor(Label = "Calculation Rules", ChildName = "Calculation Rule", HelpTextResourceId = "AutoCalculatedPropertyCalculationRules", IsRequired = true, Hidden = true, ShowWhen = ".parent._children{.key == 'Property' && .value != '' }", Options = "{ \"childOptions\": { \"previewTemplate\": \"{0}\", \"previewSources\": [\"._children{.key == 'Value' }\"], \"loadDepth\": 2 } }")]
		public CalculationRule[] CalculationRules { get; set; }

		private CyviRel.VAF.Configuration.Logging.ILogger log = LogManager.GetLogger(typeof(AutoCalculatedProperty));
		/// <summary>
		/// Stays null unless Initialize was called with optimization on and a non-empty Filter;
		/// MatchesPreFilter then falls back to Filter.IsMatch.
		/// </summary>
		private OptimizedFilter optimizedFilter = null;
		/// <summary>
		/// Cache shared by OrderedRules and Initialize; assigning CalculationRules after the cache
		/// is built does not refresh it.
		/// </summary>
		private CalculationRule[] preOrderedRules = null;

		public CalculationRule[] OrderedRules
		{
			get
			{
				if (this.preOrderedRules == null)
				{
					// OrderBy is stable, so rules with equal priority keep their configured order:
					// priorities A=2, B=1, C=1 give B, C, A.
					this.preOrderedRules = this.CalculationRules.OrderBy(r => r.Priority).ToArray();
				}
				return this.preOrderedRules;
			}
		}

		public void Initialize(Vault vault, bool optimizeFilters = true)
		{
			if (optimizeFilters && this.Filter != null && this.Filter.Count > 0)
			{
				// Create the optimized filter upfront.
				this.optimizedFilter = new CyviRel.ComplianceKit.Common.OptimizedFilter(vault, this.Filter.ToApiObject(vault), true, 5);
			}

			// Built eagerly here, so Calculate does not pay for sorting on its first call.
			this.preOrderedRules = this.CalculationRules.OrderBy(r => r.Priority).ToArray();

			foreach (var r in CalculationRules)
			{
				r.Initialize(vault, optimizeFilters);
			}
		}

		/// <summary>
		/// Returns true only when the property was set on targetEx; a failed pre-filter, no
		/// targeting rule, or an unchanged value all return false.
		/// </summary>
		public bool Calculate(ObjVerEx targetEx, int currentUserId, SimpleTracer tracer = null)
		{
			// Check the list filter
			if (MatchesPreFilter(targetEx, currentUserId, tracer) == false)
			{
				log.Trace($"Object does not match pre-filter.");
				return false;
			}
			log.Trace($"Caclulating property value. PropertyDef: {this.Property.ID}");
			var rule = this.FindApplicableRule(targetEx, currentUserId, tracer);
			if (rule != null)
			{
				log.Debug($"Calculating. Rule: {rule.Name} PropertyDef: {this.Property.ID}");
				var ret = this.Calculate(rule, targetEx, tracer);
				log.Debug($"Calculation complete. Modified: {ret}");
				return ret;
			}
			log.Trace($"No applicable rule found.");
			return false;
		}

		public bool Calculate(CalculationRule rule, ObjVerEx targetEx, SimpleTracer tracer = null)
		{
			// Check the current value
			var currentValue = targetEx.GetProperty(this.Property);

			// A null current value means the object lacks the property; it can be added only if
			// the rule allows it and the property definition can attach to this object's type.
			if (currentValue == null) // May it be added?
			{
				if ((rule.CanAddProperty == false) || (this.PropertyCanAttachToObject(targetEx) == false))
				{
					log.Debug($"Property is not set, and cannot be added. Skipping calculation.");
					return false;
				}
			}

			// Compares against the enum's ordering, so DoNotSet and any mode below it count as
			// having no value.
			if (rule.Value == null || rule.Value.Mode <= TypedValueSettingMode.DoNotSet)
			{
				log.Debug($"No value defined. Skipping calculation.");
				return false; ;
			}

			PropertyValue calculatedValue;
			// The tracer is optional; a using block over a null resource simply skips disposal.
			using (tracer?.StartDisposable($"Calculating value. Rule: {rule.Name}"))
			{
				calculatedValue = rule.Calculate(targetEx, this.Property);
			}

			// A newly added property is written without any comparison.
			if (currentValue == null)
			{
				targetEx.SetProperty(calculatedValue);
				return true;
			}
			else if (currentValue.IsEqual(calculatedValue, EqualityCompareOptions.LocalTimesAsUTC | EqualityCompareOptions.TextValuesAsVaultSensitiveStrings) == false)
			{
				// Special handling for text properties to avoid trivial changes due to whitespace depending on M-Files version.
				var currentTypedValue = currentValue?.Value;
				var calculatedTypedValue = calculatedValue?.Value;
				
				if (currentTypedValue != null && calculatedTypedValue != null)
				{
					// Check if both are text types (MFDataType.Text = 1, MFDataType.MultiLineText = 13)
					if (currentTypedValue.DataType == MFDataType.MFDatatypeText || 
					    currentTypedValue.DataType == MFDataType.MFDatatypeMultiLineText)
					{
						// Normalise both values by trimming whitespace for comparison
						var currentText = currentTypedValue.DisplayValue?.Trim() ?? "";
						var calculatedText = calculatedTypedValue.DisplayValue?.Trim() ?? "";
						
						log.Debug($"Comparing normalized text property values: current='{currentText}', calculated='{calculatedText}'");
						
						if (String.Equals(currentText, calculatedText, StringComparison.Ordinal))
						{
							// Text values are equal after normalization, treat as unchanged
							return false;
						}
					}
				}
				
				// Reached for non-text differences, or for text that still differs after trimming.
				targetEx.SetProperty(calculatedValue);
				return true;
			}
			return false;
		}

		public CalculationRule FindApplicableRule(ObjVerEx targetEx, int currentUserId, SimpleTracer tracer = null)
		{
			using (tracer?.StartDisposable("Finding applicable rule for property."))
			{
				// Rules after the first one that matches are never evaluated; the result is null
				// when no rule targets the object.
				return this.OrderedRules.FirstOrDefault(r => r.TargetsObject(targetEx, currentUserId, tracer));
			}
		}

		public bool Validate(Vault v, ManagedPropertiesConfiguration config, ValidationResultBase validationResult)
		{
			bool ret = true;
			this.Property.Resolve(v, typeof(PropertyDef), false);
			// The result is false only when the property definition could not be resolved; both
			// outcomes are reported to validationResult.
			if (Property.IsResolved)
				validationResult.PropertyDefFound(config, this.Property, true, true);
			else
			{
				ret = false;
				validationResult.PropertyDefMissing(config, this.Property, true, true);
			}
			return ret;

		}
		private bool PropertyCanAttachToObject(ObjVerEx targetEx)
		{
			var propDef = targetEx.Vault.PropertyDefOperations.GetPropertyDef(this.Property);
			// The property can attach when its definition is not bound to one object type, or when
			// it is bound to the target's type.
			return propDef.AllObjectTypes || propDef.ObjectType == targetEx.Type;
		}

		private bool MatchesPreFilter(ObjVerEx target, int currentUserId, SimpleTracer tracer = null)
		{
			// Without a filter, every object passes.
			if (this.Filter == null)
				return true;

			using (tracer?.StartDisposable("Evaluating pre-filter match."))
			{
				if (this.optimizedFilter != null)
				{
					return optimizedFilter.IsMatch(target, currentUserId);
				}

				return this.Filter.IsMatch(target, true, currentUserId);
			}
		}
		
		/// <summary>
		/// Upgrades any TemplateString properties in the CalculationRules to 
		/// TypedValueSetter properties. The TemplateString property is deprecated, and 
		/// it's often more flexible to use the TypedValueSetter property instead.
		/// </summary>
		/// <param name="acpToken"></param>
		/// <returns>True if upgrade needed, false otherwise.</returns>
		public static bool UpgradeTemplateStringToTypedValueSetter(JToken acpToken)
		{
			bool didUpgrade = false;
			var failedRulesList = new List<JToken>();
			var upgradedRulesList = new List<JToken>();
			
			// With this serializer, null members are left out and enums are written as names, so
			// the new Value object carries Mode as its name, "UsePattern".
			var serializerSettings = new JsonSerializerSettings
			{
				NullValueHandling = NullValueHandling.Ignore,
				Converters = new List<JsonConverter> { new StringEnumConverter() }
			};

			var serializer = JsonSerializer.Create(serializerSettings);

			foreach (var rule in acpToken.SelectTokens("$.CalculationRules[*]"))
			{
				// Non-object entries are collected here so they can be moved to
				// LegacyCalculationRules.
				if (rule.Type == JTokenType.Object)
				{
					try
					{
						var typedValueSetter = new TypedValueSetter()
						{
							Mode = TypedValueSettingMode.UsePattern,
						};
						var templateString = rule.SelectToken("$.TemplateString");
						typedValueSetter.DynamicValue = (string)templateString;
						if (templateString != null)
						{
							// Parent is the TemplateString property itself, so removing it drops
							// the key; any existing Value on the rule is overwritten.
							templateString.Parent.Remove();
							rule["Value"] = JObject.FromObject(typedValueSetter, serializer);
							upgradedRulesList.Add(rule);
							didUpgrade = true;
						}
						else
							upgradedRulesList.Add(rule);
					}
					catch(Exception)
					{
						// Rules that cannot be upgraded are skipped.
					}
				}
				else
					failedRulesList.Add(rule);
			}
			
			// Nothing is rewritten unless at least one rule had a TemplateString. Example: rules
			// [A with TemplateString, B without, 5] become CalculationRules [converted A, B] and
			// LegacyCalculationRules [5].
			if (didUpgrade)
			{
				// After an upgrade CalculationRules holds the converted rules and the rules without
				// a TemplateString; rules whose conversion threw are not included.
				acpToken["CalculationRules"] = JToken.FromObject(upgradedRulesList);
				if (failedRulesList.Count > 0)
					acpToken["LegacyCalculationRules"] = JToken.FromObject(failedRulesList);
				else
				{
					// When every entry was an object, any LegacyCalculationRules left from earlier
					// is removed.
					var legacyRules = acpToken["LegacyCalculationRules"];
					if (legacyRules != null)
						legacyRules.Parent.Remove();
				}
			}
			
			return didUpgrade;
		}

	}
}
