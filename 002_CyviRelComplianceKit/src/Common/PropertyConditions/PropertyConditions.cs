using System;
using System.Collections.Generic;
using CyviRelAPI;
using System.Linq;
using CyviRel.VAF.Configuration;
using Newtonsoft.Json.Linq;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRel.VAF.Common;

namespace CyviRel.ComplianceKit.Common.PropertyConditions
{
	/// <summary>
	/// Static helpers for the legacy PropertyCondition model, covering matching, validation and
	/// conversion to SearchConditionsJA, including upgrades of stored JSON settings.
	/// </summary>
	public static class PropertyConditions
	{
		[Obsolete("Use CyviRel.VAF.Configuration.JsonAdaptor.SearchConditionsJA.IsMatch() instead.")]
		public static bool Check (ObjVerEx targetObjVerEx, List<PropertyCondition> conditions)
		{
			PropertyCondition failed;
			return Check (targetObjVerEx, conditions, out failed);
		}

		/// <summary>
		/// Checks whether the given object matches the conditions given
		/// </summary>
		/// <returns>True if the properties matched, false if something was missing.</returns>
		[Obsolete("Use CyviRel.VAF.Configuration.JsonAdaptor.SearchConditionsJA.IsMatch() instead.")]
		public static bool Check (ObjVerEx targetObjVerEx, List<PropertyCondition> conditions, out PropertyCondition failed)
		{
			failed = null;

			// An empty or null condition list never matches, so an object with no conditions
			// configured is treated as failing rather than passing.
			if (conditions == null || conditions.Count == 0)
				return false;

			foreach (var searchCondition in conditions)
			{
				var valueActual = new TypedValue ();
				bool? matched;

				switch (searchCondition.Check) {
				case ConditionCheck.Filename:
					{
						var files = targetObjVerEx.Vault.ObjectFileOperations.GetFiles (targetObjVerEx.ObjVer);
						// File name and extension checks only apply to single-file objects; zero
						// or several files fail the condition outright.
						if (files.Count != 1) {
							failed = searchCondition;
							return false;
						}
						// M-Files COM collections are one-based, so files[1] is the only file
						// here.
						valueActual.SetValue (MFDataType.MFDatatypeText, files [1].Title);
					}
					break;

				case ConditionCheck.Extension:
					{
						var files = targetObjVerEx.Vault.ObjectFileOperations.GetFiles (targetObjVerEx.ObjVer);
						if (files.Count != 1) {
							failed = searchCondition;
							return false;
						}
						valueActual.SetValue (MFDataType.MFDatatypeText, files [1].Extension);
					}
					break;

				case ConditionCheck.FileCount:
					{
						var files = targetObjVerEx.Vault.ObjectFileOperations.GetFiles (targetObjVerEx.ObjVer);
						valueActual.SetValue (MFDataType.MFDatatypeInteger, files.Count);
					}
					break;

				case ConditionCheck.Version:
					valueActual.SetValue (MFDataType.MFDatatypeInteger, targetObjVerEx.Version);
					break;

				case ConditionCheck.Property:
					{
						var prop = targetObjVerEx.GetProperty (searchCondition.Property);

						// IsMissing and IsNotMissing are settled here without looking at Values,
						// so they never reach DefaultReturnOfCheck, which throws for them.
						if (searchCondition.Type == ConditionType.IsMissing) {
							if (prop == null || prop.TypedValue.IsNULL ()) {
								continue;
							}

							failed = searchCondition;
							return false;
						}

						if (searchCondition.Type == ConditionType.IsNotMissing) {
							if (prop == null) {
								failed = searchCondition;
								return false;
							}

							if (!prop.TypedValue.IsNULL ()) {
								continue;
							}

							failed = searchCondition;
							return false;
						}

						if (prop == null) {
							failed = searchCondition;
							return false;
						}

						valueActual = prop.TypedValue;
					}
					break;

				default:
					throw new ApplicationException (Resources.TextResources.UnhandledCheck);
				}

				// Null Values ends the whole check as false without setting failed, so the caller
				// cannot tell which condition caused it.
				if (searchCondition.Values == null)
					return false;

				// Values act as alternatives: the first value that gives a definite true satisfies
				// the condition, and any definite false fails it straight away.
				bool oneValueMatched = false;
				foreach (object expected in searchCondition.Values) {
					var valueFilter = new TypedValue ();

					if (valueActual.DataType == MFDataType.MFDatatypeMultiSelectLookup
					    || valueActual.DataType == MFDataType.MFDatatypeLookup) {

						var lookup = new Lookup ();
						// Lookup values may be configured as numeric IDs or as strings holding
						// either an ID or a GUID; other types throw.
						if (expected is int || expected is long)
							lookup.Item = Convert.ToInt32 (expected);
						else if (expected is string) {
							var parsedInt = 0;
							if (int.TryParse (expected as string, out parsedInt))
								lookup.Item = parsedInt;
							else if (MFUtils.IsValidGuid (expected as string))
								lookup.ItemGUID = expected as string;
							else
								throw new Exception (string.Format (Resources.TextResources.UnsupportedValue, (expected as string)));
						} else
							throw new Exception (string.Format (Resources.TextResources.UnsupportedType));

						valueFilter.SetValueToLookup (lookup);
					} else {
						valueFilter.SetValue (valueActual.DataType, expected);
					}

					// ConditionCompare returns null when the values neither match nor contradict,
					// such as Equal on differing values, so the loop goes on to the next expected
					// value.
					matched = ConditionCompare (valueActual, valueFilter, searchCondition.Type);

					if (matched == false) {
						failed = searchCondition;
						return false;
					}

					if (matched == true) {
						oneValueMatched = true;
						break;
					}
				}

				// When no value gave a definite answer, the condition type decides. Equal and
				// Contains fail, and NotEqual and DoesNotContain pass.
				if (!oneValueMatched && !DefaultReturnOfCheck (searchCondition.Type)) {
					failed = searchCondition;
					return false;
				}
			}

			return true;
		}
		
		[Obsolete("Use CyviRel.VAF.Configuration.JsonAdaptor.SearchConditionsJA.Validate() instead.")]
		public static bool Validate (
			Vault vault,
			List<PropertyCondition> conditions,
			ValidationResultBase validationResult,
			CyviRel.VAF.Module.IModuleConfiguration configuration,
			string itemType,
			string item)
		{
			if (conditions == null || conditions.Count < 1)
				return true;

			// Zero-based position of the condition, used in error messages.
			int i = 0;
			bool success = true;
			
			foreach (var condition in conditions)
			{
				// IsMissing and IsNotMissing only applied to Property types
				if (condition.Type == ConditionType.IsMissing || condition.Type == ConditionType.IsNotMissing) {
					if (condition.Check != ConditionCheck.Property) {
						success = false;
						if (validationResult != null) {

							if (condition.Type == ConditionType.IsMissing) {
								validationResult.ReportCustomFailure (
									configuration,
									itemType, 
									item, 
									FormulateValidationErrorString (i, Resources.TextResources.IsMissingOnlyForProperty));
								
							} else {
								validationResult.ReportCustomFailure (
									configuration,
									itemType, 
									item, 
									FormulateValidationErrorString (i, Resources.TextResources.IsNotMissingOnlyForProperty));
								
							}
						}
					}
				}

				// Contains and DoesNotContain are only meaningful on lookup and text properties,
				// so the property's data type is read from the vault.
				if (MFIdentifier.IsNullOrEmpty (condition.Property) == false) {
					// Final check - we have no ability to expression in DoesNotContain/Contains
					if (condition.Type == ConditionType.DoesNotContain || condition.Type == ConditionType.Contains) {
						MFDataType dt = vault.PropertyDefOperations.GetPropertyDef ((int)condition.Property.Resolve (vault, typeof (PropertyDef), false)).DataType;
						if (dt != MFDataType.MFDatatypeMultiSelectLookup &&
						    dt != MFDataType.MFDatatypeLookup &&
						    dt != MFDataType.MFDatatypeText &&
						    dt != MFDataType.MFDatatypeMultiLineText) {
							
							success = false;
							
							if (validationResult != null) {

								if (condition.Type == ConditionType.Contains) {
									validationResult.ReportCustomFailure (
										configuration,
										itemType, 
										item, 
										FormulateValidationErrorString(i, Resources.TextResources.ContainsOnlyForText));

								} else {
									validationResult.ReportCustomFailure (
										configuration,
										itemType, 
										item, 
										FormulateValidationErrorString(i, Resources.TextResources.DoesNotContainOnlyForText));
									
								}
							}
						}
					}
				}

				// A Property check cannot run without a property identifier.
				if (condition.Check == ConditionCheck.Property && MFIdentifier.IsNullOrEmpty (condition.Property)) {
					success = false;
					if (validationResult != null) {
						validationResult.ReportCustomFailure (
							configuration,
							itemType, 
							item, 
							FormulateValidationErrorString (i, Resources.TextResources.PropertyMissing));
					}
				}

				i++;
			}

			return success;
		}

		/// <summary>
		/// Converts <see cref="System.Collections.Generic.List{T}" /> of <see cref="PropertyCondition" /> with <see cref="MFIdentifier" /> fields to <see cref="SearchConditionsJA" />
		/// (JSON adaptor) with those fields resolved to strings.
		/// </summary>
		/// <param name="propertyConditions">The conditions to convert to a JSON adaptor.</param>
		/// <param name="vault">The vault. The property definitions in the <see cref="PropertyCondition" />s will be resolved using this vault,
		/// if they themselves are not resolved.
		/// Depending on the context, this parameter might not be needed - for example, if the property definitions are no longer in the returned
		/// <see cref="SearchConditionsJA" />, this parameter is not needed. When the latter is the case, but conversion with resolving is attempted, then
		/// an exception will be thrown.</param>
		/// <returns>The JSON adaptor created from <see cref="PropertyCondition" />s.</returns>
		/// <seealso cref="PropertyCondition.Property" />
		public static SearchConditionsJA ConvertConditions(
			this IEnumerable<PropertyCondition> propertyConditions,
			Vault vault = null)
		{
			if (propertyConditions == null)
				throw new ArgumentNullException(nameof(propertyConditions));

			var ja = new SearchConditionsJA();

			foreach (PropertyCondition pc in propertyConditions)
			{
				var ssja = pc.ConvertCondition(vault: vault);
				ja.Add(ssja);
			}
			return ja;
		}

        /// <summary>
        /// Converts a single <see cref="PropertyCondition" /> with <see cref="MFIdentifier" /> fields to <see cref="SearchConditionJA" />
        /// (JSON adaptor with resolved string representation).
        /// </summary>
        /// <param name="propertyCondition">This PropertyCondition.</param>
        /// <param name="vault">The vault. The property definitions in the <see cref="PropertyCondition" />s will be resolved using this vault,
        /// if they themselves are not resolved.
        /// Depending on the context, this parameter might not be needed - for example, if the property definitions are no longer in the returned
        /// <see cref="SearchConditionJA" />, this parameter is not needed. When the latter is the case, but conversion with resolving is attempted, then
        /// an exception will be thrown.</param>
        /// <param name="dataType">The typed value's data type. This is rarely needed, specify 0 (<see cref="MFDataType.MFDatatypeUninitialized" />) to
        /// let function determine the data appropriate data type from property.</param>
        /// <returns>The single <see cref="SearchConditionJA" /> with original <see cref="PropertyCondition" /> data as fields are resolved.</returns>
        public static SearchConditionJA ConvertCondition(
            this PropertyCondition propertyCondition,
            Vault vault = null,
            MFDataType dataType = MFDataType.MFDatatypeUninitialized)
        {
            if (propertyCondition == null)
                throw new ArgumentNullException(nameof(propertyCondition));

            var ssja = new SearchConditionJA();

            // This cast relies on ConditionType values lining up with MFConditionType. The
            // Extension, IsMissing and IsNotMissing branches overwrite it below.
            ssja.ConditionType = (MFConditionType)propertyCondition.Type;

            switch (propertyCondition.Check)
            {
                case ConditionCheck.Filename:
                    AssertOneValue(propertyCondition);
                    AssertValueType(propertyCondition, typeof(string));
                    string filename = propertyCondition.Values[0] as string;

                    ssja.Expression.Type = MFExpressionType.MFExpressionTypeFileValue;
                    ssja.Expression.FileType = MFFileValueType.MFFileValueTypeFileName;
                    ssja.TypedValue.DataType = MFDataType.MFDatatypeText;
                    ssja.TypedValue.Value = filename;
                    break;

                case ConditionCheck.Extension:
                    AssertOneValue(propertyCondition);
                    AssertConditionType(propertyCondition, ConditionType.Equal);
                    AssertValueType(propertyCondition, typeof(string));
                    string extension = propertyCondition.Values[0] as string;

                    ssja.Expression.Type = MFExpressionType.MFExpressionTypeFileValue;
                    ssja.Expression.FileType = MFFileValueType.MFFileValueTypeFileName;
                    // An extension Equal becomes a wildcard match on the file name. For example,
                    // "pdf" becomes "*.pdf".
                    ssja.ConditionType = MFConditionType.MFConditionTypeMatchesWildcardPattern;
                    ssja.TypedValue.DataType = MFDataType.MFDatatypeText;
                    ssja.TypedValue.Value = "*." + extension;
                    break;

                case ConditionCheck.FileCount:
                    // this can't actually be converted, since FileCount is not a property of a result set
                    throw new NotSupportedException(string.Format(Resources.TextResources.UnsupportedConversionType, GetName(ConditionCheck.FileCount)));

                case ConditionCheck.Version:
                    // this can't actually be converted, since version is not a property of a result set
                    throw new NotSupportedException(string.Format(Resources.TextResources.UnsupportedConversionType, GetName(ConditionCheck.Version)));

                case ConditionCheck.Property:

                    if (propertyCondition.Property == null)
                        throw new ApplicationException(Resources.TextResources.PropertyMissing);

                    ssja.Expression.Type = MFExpressionType.MFExpressionTypePropertyValue;
                    ssja.Expression.PropertyDef = propertyCondition.Property;


                    // The data type is looked up only when the caller did not give one, and that
                    // lookup is the only path that needs the vault.
                    if (dataType == MFDataType.MFDatatypeUninitialized)
                    {
                        if (vault == null)
                            throw new ArgumentNullException(nameof(vault));

                        propertyCondition.Property.Resolve(vault, typeof(PropertyDef), throwIfNotFound: false);
                        if (!propertyCondition.Property.IsResolved)
                            throw new ApplicationException(string.Format(Resources.TextResources.PropertyUnresolved, propertyCondition.Property));

                        dataType = vault.PropertyDefOperations.GetPropertyDef(propertyCondition.Property.ID).DataType;
                    }

                    if ((dataType == MFDataType.MFDatatypeMultiSelectLookup || dataType == MFDataType.MFDatatypeLookup)
                        && propertyCondition.Type != ConditionType.IsMissing
                        && propertyCondition.Type != ConditionType.IsNotMissing)
                    {
                        AssertAtLeastOneValue(propertyCondition);
                        // A single lookup value is stored as a Lookup, and several values as a
                        // MultiSelectLookup holding the whole list.
                        if (propertyCondition.Values.Count == 1)
                        {
                            ssja.TypedValue.DataType = MFDataType.MFDatatypeLookup;
                            ssja.TypedValue.Value = propertyCondition.Values[0];
                        }
                        else
                        {
                            ssja.TypedValue.DataType = MFDataType.MFDatatypeMultiSelectLookup;
                            ssja.TypedValue.Value = propertyCondition.Values;
                        }
                    }
                    else
                    {
                        ssja.TypedValue.DataType = dataType;

                        // Missing and not-missing become Equal and NotEqual against a null value,
                        // and they must have no configured values.
                        if (propertyCondition.Type == ConditionType.IsMissing)
                        {
                            AssertNoValues(propertyCondition);
                            ssja.ConditionType = MFConditionType.MFConditionTypeEqual;
                            ssja.TypedValue.Value = null;
                        }
                        else if (propertyCondition.Type == ConditionType.IsNotMissing)
                        {
                            AssertNoValues(propertyCondition);
                            ssja.ConditionType = MFConditionType.MFConditionTypeNotEqual;
                            ssja.TypedValue.Value = null;
                        }
                        else
                        {
                            AssertOneValue(propertyCondition);
                            ssja.TypedValue.Value = propertyCondition.Values[0];
                        }
                    }
                    break;

                default:
                    throw new ApplicationException(Resources.TextResources.UnhandledCheck);
            }

            return ssja; 
        }

        /// <summary>
        /// Upgrades <see cref="PropertyCondition"/> items found via dot-notation strings inside <paramref name="parent"/> to <see cref="SearchConditionJA"/> items
        /// found under <paramref name="key" />.
        /// For PropertyConditions that fail conversion, put under <paramref name="legacyKey" />, and add or append "this-Comment" explanation.
        /// note: Will not work with JObject alone, as we need "root", just "new JObject(jObject)" - "new JToken(token)" doesn't work twice as it would not have a "root".
        /// </summary>
        /// <param name="vault">The vault.</param>
        /// <param name="parent">The parent.</param>
        /// <param name="key">The key.</param>
        /// <param name="legacyKey">The legacy key.</param>
        /// <param name="inPlace">if set to <c>true</c> [in place]. If true, "from" and "to" are the same thing, so during conversion "from" must be read before the "to" is written</param>
        public static bool UpgradeToSearchConditionsInJson(
            Vault vault,
            JToken parent,
            string key,
            string legacyKey,
            bool inPlace = true)
        {
            bool converted = false;

            List<JToken> failed = new List<JToken>();
            var conditions = new SearchConditionsJA();

            // When inPlace is true, old items are read from the same key that gets overwritten
            // below; otherwise they are read from legacyKey.
            var selectKey = $@"$.{(inPlace ? key : legacyKey)}[*]";
            IEnumerable<JToken> jSearchConditions = parent.SelectTokens(selectKey);

            foreach (JToken jSearchCondition in jSearchConditions)
            {
                // Non-object entries cannot be conditions. They are kept as failed, but they do
                // not mark the JSON as converted on their own.
                if (jSearchCondition.Type != JTokenType.Object)
                {
                    failed.Add(jSearchCondition);
                    continue;
                }

                // If it passes deserialization directly, it means that the JSON deserializer handles it - let it
                try
                {
                    // Entries already in the new format are kept unchanged and do not mark the
                    // JSON as converted.
                    var ssja = jSearchCondition.ToObject<SearchConditionJA>();
                    conditions.Add(ssja);
                    continue;
                }
                catch (Exception)
                {
                    // just continue, as we didn't manage to deserialize
                }

                try
                {
                    // Possible old element; lets try old deserialization
                    // This also converts from string notation to proper MFIDentifier objects.
                    var pc = ConvertCondition(jSearchCondition.ToObject<PropertyCondition>(), vault);

                    // Add it to conditions
                    conditions.Add(pc);
                    converted = true;
                }
                catch (Exception e)
                {
                    // it's not possible to convert this - add to old section
                    jSearchCondition["this-Comment"] = string.Format(Resources.TextResources.FailedToConvertMsg, e.Message);
                    failed.Add(jSearchCondition);
                    converted = true;
                }
            }

            // The JSON is rewritten only when at least one old-style entry was met, so current
            // settings are left untouched.
            if (converted)
            {
                // Add conditions
                parent[key] = JToken.FromObject(conditions);

                if (failed.Count > 0)
                {
                    parent[legacyKey] = JToken.FromObject(failed);
                }
                else
                {
                    // remove empty legacy array
                    var arrayRoot = parent[legacyKey];
                    if (arrayRoot != null)
                    {
                        // arrayRoot.Parent is the JProperty, so removing it drops the legacyKey
                        // entry itself and not just its value.
                        arrayRoot.Parent.Remove();
                    }
                }
            }

            return converted;
        }

        private static void AssertNoValues(PropertyCondition propertyCondition)
        {
            if (propertyCondition.Values == null || propertyCondition.Values.Count == 0)
                return;

            throw new ApplicationException(Resources.TextResources.FailedAssertNoValues);
        }

        private static void AssertAtLeastOneValue(PropertyCondition propertyCondition)
        {
            if (propertyCondition.Values == null || propertyCondition.Values.Count == 0)
                throw new ApplicationException(Resources.TextResources.FailedAssertHasValue);
        }

        private static void AssertOneValue(PropertyCondition propertyCondition)
        {
            if (propertyCondition.Values == null || propertyCondition.Values.Count != 1)
                throw new ApplicationException(Resources.TextResources.FailedAssertOneValue);
        }

        private static void AssertValueType(PropertyCondition propertyCondition, params Type[] validTypes)
        {
            // The match is on the exact runtime type, not assignability. A null value would throw
            // here.
            foreach (var val in propertyCondition.Values)
                if (!validTypes.Any(t => t == val.GetType()))
                    throw new ApplicationException(string.Format(Resources.TextResources.FailedAssertType, val.GetType().Name, string.Join(", ", validTypes.Select(t => t.Name).ToArray())));
        }

        private static void AssertConditionType(PropertyCondition propertyCondition, params ConditionType[] validTypes)
        {
            if (!validTypes.Any(t => t == propertyCondition.Type))
                throw new ApplicationException(string.Format(Resources.TextResources.FailedAssertType, GetName(propertyCondition.Type), string.Join(", ", validTypes.Select(t => GetName(t)).ToArray())));
        }

        private static string GetName(Enum enumVal)
        {
            return Enum.GetName(enumVal.GetType(), enumVal);
        }

        

        /// <summary>
        /// Returns true or false when the result is definite, and null when this value settles
        /// nothing. Only GreaterThan and LessThan always return a definite answer.
        /// </summary>
        private static bool? ConditionCompare (TypedValue a, TypedValue b, ConditionType type)
		{
			switch (type) {
			case ConditionType.Equal:
				if (a.DataType == MFDataType.MFDatatypeLookup) {
					if (a.GetLookupID () == b.GetLookupID () ||
					    (a.IsNULL () == false && b.IsNULL () == false &&
					     a.GetValueAsLookup ().ItemGUID == b.GetValueAsLookup ().ItemGUID))
						return true;
				} else if (a.DataType == MFDataType.MFDatatypeMultiSelectLookup) {
					var lks = a.GetValueAsLookups ();
					// A multi-select value counts as equal only when it holds exactly one item
					// that matches the first item of b by ID or GUID.
					if (lks.Count == 1 && (lks[1].Item == b.GetValueAsLookups ()[1].Item || lks[1].ItemGUID == b.GetValueAsLookups ()[1].ItemGUID))
						return true;
				} else if (a.CompareTo (b) == 0) {
					return true;
				}
				break;

			case ConditionType.NotEqual:
				if (a.DataType == MFDataType.MFDatatypeLookup) {
					if (a.GetLookupID () == b.GetLookupID () ||
					    (a.IsNULL () == false && b.IsNULL () == false &&
					     a.GetValueAsLookup ().ItemGUID == b.GetValueAsLookup ().ItemGUID))
						return false;
				} else if (a.DataType == MFDataType.MFDatatypeMultiSelectLookup) {
					var lks = a.GetValueAsLookups ();
					if (lks.Count == 1 && (lks[1].Item == b.GetValueAsLookups ()[1].Item || lks[1].ItemGUID == b.GetValueAsLookups ()[1].ItemGUID))
						return false;
				} else if (a.CompareTo (b) == 0) {
					return false;
				}
				break;

			case ConditionType.Contains:
				if (a.DataType == MFDataType.MFDatatypeLookup || a.DataType == MFDataType.MFDatatypeMultiSelectLookup) {
					if (a.GetValueAsLookups ().GetLookupByItem (b.GetLookupID ()) != null)
						return true;
				} else if (a.DataType == MFDataType.MFDatatypeText || a.DataType == MFDataType.MFDatatypeMultiLineText ) {
					// Text containment uses a case-sensitive ordinal comparison on the display
					// values.
					if (a.DisplayValue.Contains (b.DisplayValue))
						return true;
				} else {
					throw new Exception (Resources.TextResources.ContainsOnlyForText);
				}
				break;

			case ConditionType.DoesNotContain:
				if (a.DataType == MFDataType.MFDatatypeLookup || a.DataType == MFDataType.MFDatatypeMultiSelectLookup) {
					if (a.GetValueAsLookups ().GetLookupByItem (b.GetLookupID ()) != null)
						return false;
				} else if (a.DataType == MFDataType.MFDatatypeText || a.DataType == MFDataType.MFDatatypeMultiLineText) {
					if (a.DisplayValue.Contains (b.DisplayValue))
						return false;
				} else {
					throw new Exception (Resources.TextResources.DoesNotContainOnlyForText);
				}
				break;

			case ConditionType.GreaterThan:
				return a.CompareTo (b) > 0;

			case ConditionType.LessThan:
				return a.CompareTo (b) < 0;

			default:
				throw new ApplicationException (Resources.TextResources.UnhandledCondition);
			}
			return null;
		}

		/// <summary>
		/// This is the result used when no expected value gave a definite answer. Types that always
		/// answer definitely, or never reach the value loop, throw.
		/// </summary>
		private static bool DefaultReturnOfCheck (ConditionType type)
		{
			switch (type) {
			case ConditionType.Equal:
			case ConditionType.Contains:
				return false;

			case ConditionType.NotEqual:
			case ConditionType.DoesNotContain:
				return true;

			case ConditionType.GreaterThan:
			case ConditionType.LessThan:
            case ConditionType.IsMissing:
            case ConditionType.IsNotMissing:
				throw new ApplicationException ("Implementation failure.");

			default:
				throw new ApplicationException ("Unhandled Condition type");
			}
		}

		private static string FormulateValidationErrorString (int propertyConditionIndex,  string errorString)
		{
			// The message is prefixed with the condition's zero-based index.
			return string.Format (Resources.TextResources.PropertyConditionError, propertyConditionIndex) + errorString;
		}
	}
}
