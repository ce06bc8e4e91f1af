/*
 * Holds the serialized settings for managed properties and auto-calculated properties, and checks
 * them against a vault. Validate first walks each managed property binding, resolving its property
 * definition and matching properties in the vault and reporting configuration failures to the
 * supplied result. It then either warns that nothing is configured or hands each auto-calculated
 * property to that property's own Validate, passing this configuration along. Every problem found
 * sets a shared error flag rather than stopping the walk, so one call reports every failure it
 * reaches, and any exception thrown along the way also makes the result false.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;
using CyviRel.ComplianceKit.Common;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.ManagedProperties
{
    using TextResources = CyviRel.ComplianceKit.Resources.TextResources;
    /// <summary>
    /// With an empty namespace the serialized elements carry no XML namespace, and each DataMember
    /// Order fixes where its member appears when written.
    /// </summary>
    [DataContract(Namespace = "")]
    public class ManagedPropertiesConfiguration : ComplianceKitBasicConfiguration
    {
        /// <summary>
        /// Properties to be auto populated
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        [JsonConfEditor(ChildName = "Managed Property Binding")]
        public List<ManagedPropertyBinding> Properties { get; set; }

		/// <summary>
        /// Properties to be auto calculated
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        [JsonConfEditor(HelpTextResourceId = nameof(TextResources.AutoCalculatedProperties),
                        Label = "Auto Calculated Properties",
                        ChildName = "Auto Calculated Property",
                        Options = "{\"childOptions\": {\"previewTemplate\": \"{0}\",\"previewSources\": [\"._children{.key == 'Description' }\"],\"previewUnsetTexts\": [ \"\" ],\"loadDepth\": 2}}")]
        public AutoCalculatedProperty[] AutoCalculatedProperties { get; set; }

        /// <summary>
        /// Only calculates automatic values on check in
        /// </summary>
        [DataMember(Order = 4, EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Only Calculate on Check-in",
                        DefaultValue = false)]
        public bool OnlyCalculateOnCheckIn { get; set; }

        /// <summary>
        /// Hides object titles from error messages
        /// </summary>
        [DataMember(Order = 5, EmitDefaultValue = false)]
        [JsonConfEditor(HelpTextResourceId = nameof(TextResources.AutoCalculatedPropertyHideTitle), DefaultValue = null, Label = "Hide Object Title from Error Messages")]
        [Security(ViewBy = SecurityAttribute.UserLevel.SystemAdmin, ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public bool? HideObjectTitleFromError { get; set; }

        /// <summary>
        /// Optimizes filter conditions
        /// </summary>
        [DataMember(Order = 6, EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Optimize Filters",
                        DefaultValue = true,
                        Hidden = true,
                        ShowWhen = ".parent._children{.key == 'OptimizeFilters' && ( .value || .value === '' || .value === false || .value === 0 || .value.length === 0 ) }",
                        HelpText = "When enabled, filter conditions are pre-optimized for faster evaluation when object are checked in.\n\nThis should only be disabled if issues are encountered with the optimizations.")]
        public bool? OptimizeFilters { get; set; }

		/// <summary>
        /// Performs debugging of the configuration. Not intended for production use.
        /// </summary>
        [DataMember(Order = 99)]
        [JsonConfEditor(DefaultValue = false,
                        Label = "Debug",
                        Hidden = true)]
        public bool Debug { get; set; }

        /// <summary>
        /// Determines whether the configuration content is valid.
        /// </summary>
        /// <param name="vault">The vault against which the configuration is validated.</param>
        /// <param name="validationResult">A result object to which to report validation failure or warning indications.</param>
        /// <returns><code>true</code> if the configuration file was found valid, <code>false</code> if the validation failed.</returns>
        public bool Validate(Vault vault, ValidationResultBase validationResult)
        {
            // Set by every error branch below and never cleared, so a single failure anywhere
            // makes Validate return false while later checks still run and report.
            var hasErrors = false;

            // Vault lookups inside this block can throw; the catch below turns any exception into
            // a failed validation instead of letting it escape.
            try
            {
                // A null Properties list is treated as having no bindings.
                if (Properties != null && Properties.Any())
				{
                    // Each binding runs three independent checks: its own property definition, the
                    // need for a reference or matching property, and the data type of every
                    // matching property.
                    for (var i = 0; i < Properties.Count; i++)
                    {
                        var propertyBinding = Properties[i];

                        // PropertyDefinition 
                        if (!MFIdentifier.IsNullOrEmpty(propertyBinding.PropertyDef))
                        {
                            // The definition is only looked up after IsResolved is true, so a
                            // binding whose identifier cannot be resolved produces no report from
                            // this check.
                            propertyBinding.PropertyDef.Resolve(vault, typeof(PropertyDef), false);
                            if (propertyBinding.PropertyDef.IsResolved)
                            {
                                var propertyDefinition = vault.PropertyDefOperations.GetPropertyDef(propertyBinding.PropertyDef.ID);
                                // The property's value list is looked up as an object type; a
                                // binding whose property points at a plain value list rather than
                                // a real object type is reported as invalid.
                                if (!vault.ObjectTypeOperations.GetObjectType(propertyDefinition.ValueList).RealObjectType)
                                {
                                    hasErrors = true;
                                    validationResult.ReportCustomFailure(
                                        this,
                                        TextResources.CustomFailureTypeMatchingProperties,
                                        propertyBinding.PropertyDef,
                                        string.Format(TextResources.ManagedProperties_Error_InvalidManagedProperty, propertyDefinition.ID),
                                        isConfigurationFailure: true);
                                }
                            }
                        }
                        // Casting to object makes this a reference null test. A binding must
                        // supply a reference property or at least one matching property; for
                        // example, a null reference property with a zero-length MatchingProperties
                        // array fails here.
                        if (((object)propertyBinding.ReferenceProperty == null) || (propertyBinding.ReferenceProperty.IsEmpty))
                        {
                            if ((propertyBinding.MatchingProperties == null) || (propertyBinding.MatchingProperties.Length == 0))
                            {
                                hasErrors = true;

                                validationResult.ReportCustomFailure(
                                    this,
                                    TextResources.CustomFailureTypeConfiguration,
                                    propertyBinding.PropertyDef,
                                    TextResources.ReferenceOrMatchingPropertyNeedsToBeSpecified,
                                    isConfigurationFailure: true
                                );
                            }
                        }
                        // Matching properties are checked even when a reference property is also
                        // set.
                        if (propertyBinding.MatchingProperties != null)
                        {
                            foreach (var matchingProperty in propertyBinding.MatchingProperties)
                            {
                                // Null entries in the array are skipped rather than reported.
                                if ((object)matchingProperty.PropertyDef != null)
                                {
                                    matchingProperty.PropertyDef.Resolve(vault, typeof(PropertyDef), false);
                                    // The && short-circuits, so GetPropertyDef is only called for
                                    // a resolved identifier. A matching property whose data type
                                    // is multi-line text is rejected.
                                    if (matchingProperty.PropertyDef.IsResolved && vault.PropertyDefOperations.GetPropertyDef((int)matchingProperty.PropertyDef).DataType == MFDataType.MFDatatypeMultiLineText)
                                    {
                                        hasErrors = true;
                                        validationResult.ReportCustomFailure(
                                            this,
                                            TextResources.CustomFailureTypeMatchingProperties,
                                            propertyBinding.PropertyDef,
                                            string.Format(TextResources.InvalidDataTypeForManagedProperty, matchingProperty.PropertyDef.ID),
                                            isConfigurationFailure: true);
                                    }
                                }
                            }
                        }
						
                    }
                }

                // Auto-calculated properties are only checked when present; otherwise the code
                // falls through to the "nothing configured" check below.
                if (AutoCalculatedProperties.IsNullOrEmpty())
                {
                    // When there are neither managed nor auto-calculated properties, a warning is
                    // reported with isConfigurationFailure false and hasErrors stays unchanged, so
                    // the configuration is still returned as valid.
                    if (!Properties.Any())
                    {
                        // The resource text is cast to an identifier so that it can stand as the
                        // item the warning is attached to.
                        validationResult.ReportCustomFailure(
                            this,
                            TextResources.CustomFailureTypeConfiguration,
                            (MFIdentifier)TextResources.CustomFailureTypeProperties,
                            TextResources.NoManagedPropertiesConfigured,
                            isConfigurationFailure: false);
                    }
                }
                else
                {
                    // Every entry is validated even after one fails, so each reports its own
                    // failures into the same result.
                    foreach (var prop in AutoCalculatedProperties)
                    {
                        if (!prop.Validate(vault, this, validationResult))
                        {
                            hasErrors = true;
                        }
                    }
                }
				
            }
            catch
            {
                // Failures reported before the exception remain in validationResult, but the
                // method now returns false whatever else was found.
                hasErrors = true;
            }

            // True only when no check set the flag and no exception was caught; warnings alone do
            // not make it false.
            return !hasErrors;
        }
    }
}
