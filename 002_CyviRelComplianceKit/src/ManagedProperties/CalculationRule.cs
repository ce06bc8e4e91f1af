namespace CyviRel.ComplianceKit.ManagedProperties
{
    using CyviRel.VAF.Configuration;
    using CyviRelAPI;
    using System;
    using System.Linq;
    using System.Runtime.Serialization;
    using CyviRel.VAF.Common;
    using CyviRel.VAF.Configuration.JsonAdaptor;
    using CyviRel.VAF.Extensions;
    using CyviRel.VAF.Placeholders;
    using CyviRel.VAF.Configuration.Validation;
    using CyviRel.ComplianceKit.Common;
    using CyviRel.ComplianceKit.Resources;

    [DataContract(Namespace = "")]
    [PreviewableTextEditor(ValueMember = "Class", HelpTextResourceId = "AutoCalculatedPropertyCalculationRulesClass")]
    public class CalculationRule
    {
        // Default priority of a calculation rule
        private const int DefaultPriority = 99;
        /// <summary>
        /// Set only by Initialize; stays null until Initialize runs with filters present and
        /// optimizeFilters true.
        /// </summary>
        private OptimizedFilter optimizedFilter;

        [DataMember(Order = 1)]
        [JsonConfEditor(IsRequired = true, HelpTextResourceId = "AutoCalculatedPropertyCalculationRuleName")]
        public string Name { get; set; }

        [DataMember(Order = 2)]
        [RequireWhen(false, typeof(RequireWhenValidModeInUse))]
        [ValueSetter(AllowedModes = new TypedValueSettingMode[] { TypedValueSettingMode.DynamicValue, TypedValueSettingMode.Value, TypedValueSettingMode.NoAction }, HelpTextResourceId = "AutoCalculatedPropertyCalculationRuleTypedValue", PropertyDefReferencePath = ".parent.parent.parent._children{.key == 'Property' }")]
        public TypedValueSetter Value { get; set; }

        [DataMember(Order = 3)]
        [JsonConfSearchConditionsJAEditor(HelpTextResourceId = "AutoCalculatedPropertyCalculationRuleFilters", IsFilter = true)]
        public SearchConditionsJA Filters { get; set; }
        
        [DataMember(Order = 4)]
        [JsonConfIntegerEditor(DefaultValue = DefaultPriority, Min = 1, HelpTextResourceId = "AutoCalculatedPropertyCalculationRulePriority")]
        public int Priority { get; set; }

        [DataMember(Order = 5)]
        [JsonConfEditor(Label = "Can Add Property", DefaultValue = false, 
            HelpTextResourceId = "AutoCalculatedPropertyRuleCanAddPropertyHelpText")]
        public bool CanAddProperty { get; set; }

        #region Constructor
        public CalculationRule()
        {
            // The serializer does not run the constructor, so this default only covers rules built
            // in code or editors that honour DefaultValue.
            Priority = DefaultPriority;
        }
        #endregion

        /// <summary>
        /// Returns null when there are no filters or optimization is off; TargetsObject then falls
        /// back to evaluating Filters directly.
        /// </summary>
        public OptimizedFilter Initialize(Vault vault, bool optimizeFilters = true)
        {
            if (Filters != null && optimizeFilters)
            {
                // Filters are converted once per vault here, so later TargetsObject calls can
                // reuse the result instead of evaluating the search conditions again.
                optimizedFilter = new OptimizedFilter(vault, Filters.ToApiObject(vault), true, 5);
            }

            return optimizedFilter;
        }

        /// <summary>
        /// Checks whether this rule targets currently given object version.
        /// </summary>
        /// <param name="targetEx">Document/object version that we check against.</param>
        /// <param name="currentUserId">Current user id.</param>
        /// <param name="tracer">Tracer.</param>
        /// <returns><c>True</c> if the object version matches and thus this rule should apply, <c>false</c> if not.</returns>
        public bool TargetsObject(ObjVerEx targetEx, int currentUserId, SimpleTracer tracer = null)
        {
            // If no filters defined, this rule is applicable for all objects
            if (Filters.IsNullOrEmpty())
            {
                // Empty or absent filters match every object, so the tracer scope is never opened
                // for them.
                return true;
            }

            using (tracer?.StartDisposable($"Evaluating rule match: {this.Name}"))
            {
                // If we have an optimized filter then use it
                if (optimizedFilter != null)
                {
                    // Reached only when Initialize built an optimized filter; the optimized filter
                    // and the raw Filters are expected to give the same answer.
                    return optimizedFilter.IsMatch(targetEx, currentUserId);
                }
                else
                {
                    return Filters.IsMatch(targetEx, true, currentUserId);
                }
            }
        }

        /// <summary>
        /// Calculates the property value based on given settings.
        /// </summary>
        /// <param name="targetEx">Target document version.</param>
        /// <param name="property">Property to calculate.</param>
        /// <returns>Calculated value for property.</returns>
        public PropertyValue Calculate(ObjVerEx targetEx, MFIdentifier property)
        {
            var propertyDef = targetEx.Vault.PropertyDefOperations.GetPropertyDef(property);

            //Clear out the value
            if (Value.Mode == TypedValueSettingMode.NoAction)
            {
                // NoAction still returns a value rather than null: an explicit NULL of the
                // property's type, so applying it clears the property.
                var noActionValueToReturn = new PropertyValue { PropertyDef = propertyDef.ID };
                noActionValueToReturn.Value.SetValueToNULL(propertyDef.DataType);

                return noActionValueToReturn;
            }

            var valueToReturn = new PropertyValue();

            if (Value.Mode == TypedValueSettingMode.DynamicValue)
            {
                valueToReturn.PropertyDef = propertyDef.ID;
                // Starts as NULL of the right type so a data type outside the switch, or an
                // expansion yielding no usable value, still clears the property instead of leaving
                // it unset.
                valueToReturn.Value.SetValueToNULL(propertyDef.DataType);

                var placeholdersSettings = new PlaceholderTemplateSettings();

                placeholdersSettings.Formatter = new PlaceholderFormatterForManagedProperties(targetEx.Vault);

                var expandedPlaceholders = targetEx.ExpandPlaceholders(Value.DynamicValue, placeholdersSettings);

                switch (propertyDef.DataType)
                {
                    case MFDataType.MFDatatypeText:
                    case MFDataType.MFDatatypeMultiLineText:
                    case MFDataType.MFDatatypeFloating:
                    case MFDataType.MFDatatypeInteger:
                    case MFDataType.MFDatatypeInteger64:

                        // Text properties only supports using one value
                        valueToReturn.Value.SetValue(propertyDef.DataType, expandedPlaceholders.Text);
                        break;

                    case MFDataType.MFDatatypeDate:
                    case MFDataType.MFDatatypeTimestamp:
                    case MFDataType.MFDatatypeTime:

                        // Date properties only supports using once.
                        foreach (DateTime valueToset in expandedPlaceholders.GetExpandedValues<DateTime>().ToList())
                        {
                            // Only the first expanded value is used; the break leaves the loop
                            // after one assignment, and an empty expansion keeps the NULL.
                            valueToReturn.Value.SetValue(propertyDef.DataType, valueToset);
                            break;
                        }
                        break;

                    case MFDataType.MFDatatypeBoolean:

                        // Boolean properties only supports using once.
                        foreach (bool valueToset in expandedPlaceholders.GetExpandedValues<bool>().ToList())
                        {
                            // As with dates, only the first expanded boolean is taken; none leaves
                            // the value NULL.
                            valueToReturn.Value.SetValue(propertyDef.DataType, valueToset);
                            break;
                        }
                        break;

                    case MFDataType.MFDatatypeLookup:
                    case MFDataType.MFDatatypeMultiSelectLookup:

                        // Lookup and MultiselectLookup properties supports using lookup more than one time.
                        // Lookup properties does not support storing the same value more than once.
                        var lookupValues = targetEx.ExpandPlaceholders(Value.DynamicValue, null).GetExpandedValues<Lookup>().Where(l => l != null).GroupBy(l => l.Item).Select(g => g.First());

                        if (propertyDef.DataType == MFDataType.MFDatatypeLookup)
                        {
                            // Store only one lookup value.
                            foreach (Lookup valueToset in lookupValues.Where(lu => lu != null))
                            {
                                // A single-select lookup takes the first non-null lookup; later
                                // ones are ignored.
                                valueToReturn.Value.SetValueToLookup(valueToset);
                                break;
                            }
                        }
                        else
                        {
                            // Store multiple lookup value.
                            var lookupsToSet = new Lookups();
                            foreach (Lookup valueToset in lookupValues.Where(lu => lu != null))
                            {
                                // Index -1 appends at the end, so the lookups keep their expansion
                                // order.
                                lookupsToSet.Add(-1, valueToset);
                            }

                            // With no non-null lookups this sets an empty multi-select list rather
                            // than NULL.
                            valueToReturn.Value.SetValueToMultiSelectLookup(lookupsToSet);
                        }

                        break;
                }

                return valueToReturn;
            }
            else if (Value.Mode == TypedValueSettingMode.Value)
            {
                var typedValue = Value.TypedValue.ToApiObject(targetEx.Vault);
                // Uses property.ID directly, unlike the other branches which use the resolved
                // definition's ID.
                var returnValue = new PropertyValue { PropertyDef = property.ID };
                returnValue.Value.SetValueToNULL(propertyDef.DataType);

                // A configured value with nothing in it leaves the NULL set above, so the property
                // is cleared.
                if (typedValue.Value != null)
                {
                    // Convert to correct data type and reduce amount of lookups
                    switch (propertyDef.DataType)
                    {
                        case MFDataType.MFDatatypeLookup:
                            // Lookup types go through the lookup setters so a stored multi-select
                            // value can become a single lookup and vice versa.
                            returnValue.TypedValue.SetValueToLookup(typedValue.GetValueAsLookup());
                            return returnValue;

                        case MFDataType.MFDatatypeMultiSelectLookup:
                            returnValue.TypedValue.SetValueToMultiSelectLookup(typedValue.GetValueAsLookups());
                            return returnValue;

                        default:
                            returnValue.TypedValue.SetValue(propertyDef.DataType, typedValue.Value);
                            return returnValue;
                    }
                }

                return returnValue;
            }

            // Reached only for a mode other than NoAction, DynamicValue or Value.
            throw new Exception(string.Format(TextResources.AutoCalculatedPropertyErrorUnsupportedSettingMode, Name, Value.Mode));
        }

        #region Inner classes

        /// For "Require When"-case in JsonObjectEditor in order to define property required when mode is not "No Action".
        private class RequireWhenValidModeInUse : IConditionalRequirement
        {
            /// <summary>
            /// Description about the condition when is not met.
            /// </summary>
            public string Description
            {
                get
                {
                    return " the Mode is not set to \"No action\".";
                }
            }

            /// <summary>
            /// Condition to choose which is active to evaluate against the IsRequired method.
            /// </summary>
            public string JsPath
            {
                get
                {
                    // Mirrors IsRequired on the client: the requirement is active when the sibling
                    // Value has a non-empty Mode.
                    return ".parent{ ._children{ .key == 'Value' && .value && .value.Mode != '' } }";
                }
            }

            /// <summary>
            /// True if required, false if not.
            /// </summary>
            public bool IsRequired(object conf)
            {
                CalculationRule sConfig = (CalculationRule)conf;
                // Any mode above the enum's default counts as in use, so Value becomes required
                // once a non-default mode is chosen.
                return sConfig.Value != null && sConfig.Value.Mode > default(TypedValueSettingMode);
            }
        }
        #endregion Inner classes
    }
}
