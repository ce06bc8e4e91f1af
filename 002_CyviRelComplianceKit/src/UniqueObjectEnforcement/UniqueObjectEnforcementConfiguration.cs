/*
 * Defines configurable uniqueness rules and the configuration that holds a list of them.
 * MatchesIndexCriteria decides whether a rule applies to an object, using its type, class,
 * workflow, state and extra search conditions. AddMissingIndexProperties can give the object empty
 * values for unique properties it lacks. FindDuplicates searches for another non-deleted object
 * that passes the same filters and has equal unique values. HandleDuplicates chains the criteria
 * check and that search, and throws when a match exists. Every failure goes through
 * ThrowIndexException, which appends the rule's name and description to the message.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRelAPI;
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonAdaptor;
namespace CyviRel.ComplianceKit.UniqueObjectEnforcement
{
    [DataContract(Namespace = "")]
    [JsonConfEditor(
        NameMember = nameof(Name))]
    public class UniqueIndex
	{
		/// <summary>
		/// Chooses what happens when the object has no value at all for a unique property;
		/// AddMissingIndexProperties adds values only for AppendProperty, and FindDuplicates reads
		/// the other choices.
		/// </summary>
		public enum MFMissingValueBehavior
		{
			[JsonConfEditor(Label = "Ignore Object")]
			IgnoreObject,
			[JsonConfEditor(Label = "Reject Object")]
			RejectObject,
			[JsonConfEditor(Label = "Append Property")]
			AppendProperty
		}
		/// <summary>
		/// Chooses what happens when a unique property exists but its value is empty; only
		/// FindDuplicates reads it.
		/// </summary>
		public enum MFNullValueBehavior
		{
			[JsonConfEditor(Label = "Ignore Object")]
			IgnoreObject,
			[JsonConfEditor(Label = "Reject Object")]
			RejectObject,
			[JsonConfEditor(Label = "Accept Value")]
			AcceptValue
		}
        [DataMember(Order = 1)]
        [JsonConfEditor(IsRequired = true, HelpTextResourceId = "UniqueObjectEnforcement_cUniqueIndex_pName" )]
        public string Name { get; set; }
        [DataMember(Order = 2)]
        [JsonConfEditor(HelpTextResourceId = "UniqueObjectEnforcement_cUniqueIndex_pDescription")]
        public string Description { get; set; }
        [DataMember(Order = 3)]
        [MFObjType(AllowEmpty = true)]
        [JsonConfEditor(HelpTextResourceId = "UniqueObjectEnforcement_cUniqueIndex_pObjType", Label = "Object Type")]
        public MFIdentifier ObjType { get; set; }
        [DataMember(Order = 4)]
        [MFClass(AllowEmpty = true)]
        [MFSubstructureReference(HelpTextResourceId = "UniqueObjectEnforcement_cUniqueIndex_pClass", FilterReferencePath = ".parent._children{.key == 'ObjType'}")]
        public MFIdentifier Class { get; set; }
        [DataMember(Order = 5)]
        [MFWorkflow(AllowEmpty = true)]
        [JsonConfEditor(HelpTextResourceId = "UniqueObjectEnforcement_cUniqueIndex_pWorkflow")]
        public MFIdentifier Workflow { get; set; }
        [DataMember(Order = 6)]
        [MFState(AllowEmpty = true)]
        [MFSubstructureReference(HelpTextResourceId = "UniqueObjectEnforcement_cUniqueIndex_pState", FilterReferencePath = ".parent._children{.key == 'Workflow'}")]
        public MFIdentifier State { get; set; }
        /// <summary>
        /// Legacy string criteria, consulted only when AdditionalSearchCriteria is null or empty,
        /// both when matching and when searching.
        /// </summary>
        [DataMember(Order=7)]
        [MFDeprecated( IsError = false)]
        [JsonConfEditor(HelpTextResourceId = "UOEConfigAdditionalCriteria")]
        public string AdditionalCriteria { get; set; }
        [DataMember(Order = 7)]
        [JsonConfSearchConditionsJAEditor(HelpTextResourceId = "UniqueObjectEnforcement_cUniqueIndex_pAdditionalSearchCriteria", Label = "Additional Search Criteria")]
        public SearchConditionsJA AdditionalSearchCriteria { get; set; }
        /// <summary>
        /// The current value of each listed property becomes an equality condition in the duplicate
        /// search; when null, any other object passing the filters counts as a duplicate.
        /// </summary>
        [DataMember(Order = 8)]
        [MFPropertyDef]
        [JsonConfEditor(HelpTextResourceId= "UniqueObjectEnforcement_cUniqueIndex_pUniqueProperties", Label = "Unique Properties")]
        public MFIdentifier[] UniqueProperties { get; set; }
        [DataMember(Order = 9)]
        [JsonConfEditor(HelpTextResourceId = "UniqueObjectEnforcement_cUniqueIndex_pCustomErrorMessage", Label = "Custom Error Message")]
        public TranslatableContent CustomErrorMessage { get; set; }
        [DataMember(Order = 10)]
        [JsonConfEditor(DefaultValue = MFMissingValueBehavior.RejectObject, HelpTextResourceId = "UniqueObjectEnforcement_cUniqueIndex_pMissingPropertyBehavior", Label = "Missing Property Behaviour")]
        public MFMissingValueBehavior MissingPropertyBehavior { get; set; }
        [DataMember(Order = 11)]
        [JsonConfEditor(DefaultValue = MFNullValueBehavior.AcceptValue, HelpTextResourceId = "UniqueObjectEnforcement_cUniqueIndex_pEmptyValueBehavior", Label = "Empty Value Behaviour")]
        public MFNullValueBehavior EmptyValueBehavior { get; set; }
		
        /// <summary>
        /// Sets the same defaults the editor declares: reject objects missing a unique property,
        /// accept empty values.
        /// </summary>
        public UniqueIndex()
        {
            MissingPropertyBehavior = MFMissingValueBehavior.RejectObject;
            EmptyValueBehavior = MFNullValueBehavior.AcceptValue;
        }

		/// <summary>
		/// Each filter that is set and resolved must pass, and unset filters are skipped, so a rule
		/// with no filters matches every object. Values are read from the in-memory object version.
		/// </summary>
		public bool MatchesIndexCriteria(ObjVerEx objVerEx)
		{
			// Check criteria
			if (!ObjType.IsNullOrUnresolved() && !objVerEx.IsType(ObjType))
				return false;

			if (!Class.IsNullOrUnresolved() && !objVerEx.HasClass(Class))
				return false;

			// An object whose Workflow is -1 never passes a configured workflow filter; the same
			// applies to State below.
			if (!Workflow.IsNullOrUnresolved() &&
				(objVerEx.Workflow == -1 || objVerEx.Workflow != objVerEx.Vault.ResolveID(typeof(CyviRelAPI.Workflow), Workflow)))
				return false;

			if (!State.IsNullOrUnresolved() &&
				(objVerEx.State == -1 || objVerEx.State != objVerEx.Vault.ResolveID(typeof(CyviRelAPI.State), State)))
				return false;

            // Structured criteria take precedence, so setting them makes the legacy string
            // criteria irrelevant.
            if (!AdditionalSearchCriteria.IsNullOrEmpty())
            {
                if (!AdditionalSearchCriteria.IsMatch(objVerEx))
                    return false;
            }
			else if (AdditionalCriteria != null)
			{
				// The string criteria are evaluated against objVerEx.Properties rather than by
				// searching, so unsaved property values count.
				var builder = new MFSearchBuilder(objVerEx.Vault, AdditionalCriteria);
				// Match index criteria using built-in property comparison.
				// This will likely be faster than additional Search.
				if (!objVerEx.Vault.ObjectOperations.MatchesSearchConditionsEx(objVerEx.Info, builder.Conditions, objVerEx.Properties))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Returns true only if at least one property was added. With commit false the added values
		/// stay unsaved, which lets the undelete handler probe before checking the object out.
		/// </summary>
		public bool AddMissingIndexProperties(ObjVerEx objVerEx, bool commit = true)
		{
			// Config setting don't want to add any missing properties dynamically
			if (MissingPropertyBehavior != MFMissingValueBehavior.AppendProperty)
				return false;

			// Make sure that object matches index criteria
			if (!MatchesIndexCriteria(objVerEx))
				return false;

			// Check unique properties
			if (UniqueProperties == null)
				return false;

			bool changes = false;

			foreach (var prop in UniqueProperties)
			{
				// Check if property exists, if not, add it
				var pv = objVerEx.GetProperty(prop);
				if (pv == null)
				{
					var propDef = objVerEx.Vault.PropertyDefOperations.GetPropertyDef(prop);
					// A property definition bound to a different object type cannot be placed on
					// this object, so this throws instead of adding it.
					if (!propDef.AllObjectTypes
						&& propDef.ObjectType != objVerEx.Type)
					{
						ThrowIndexException(String.Format(TextResources.UnableToAddProperty, propDef.Name));
					}
					// The added value is explicitly empty, typed by the definition's data type, so
					// FindDuplicates then treats it under EmptyValueBehavior.
					pv = new PropertyValue();
					pv.PropertyDef = prop.ID;
					pv.TypedValue.SetValueToNULL(propDef.DataType);
					objVerEx.SetProperty(pv);
					changes = true;
				}
			}

			// Saves only when something changed and the caller asked for it.
			if (changes && commit)
				objVerEx.SaveProperties();

			return changes;
		}

		/// <summary>
		/// Returns one other matching object, or null when there is none or when an Ignore
		/// behaviour is triggered.
		/// </summary>
		public ObjVerEx FindDuplicates(ObjVerEx objVerEx)
		{
			// Build a search based on unique properties
			MFSearchBuilder search;
			// The base conditions come from whichever criteria form is in use. The same precedence
			// applies as in MatchesIndexCriteria.
			if (AdditionalSearchCriteria.IsNullOrEmpty())
				search = new MFSearchBuilder(objVerEx.Vault, AdditionalCriteria);
			else
				search = new MFSearchBuilder(objVerEx.Vault, AdditionalSearchCriteria.ToApiObject(objVerEx.Vault));
			// Excluding the object's own ID keeps it from matching itself; deleted objects never
			// count as duplicates.
			search.NotObject(objVerEx.ID).Deleted(false);

			if (!ObjType.IsNullOrUnresolved())
				search.ObjType(ObjType);
			if (!Class.IsNullOrUnresolved())
				search.Class(Class);

			// Workflow and State become lookup conditions on the built-in properties, using the
			// IDs resolved in this vault.
			if (!Workflow.IsNullOrUnresolved())
				search.Property(MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow, MFDataType.MFDatatypeLookup,
					Workflow.Resolve(objVerEx.Vault, typeof(CyviRelAPI.Workflow)).ID);
			if (!State.IsNullOrUnresolved())
				search.Property(MFBuiltInPropertyDef.MFBuiltInPropertyDefState, MFDataType.MFDatatypeLookup,
					State.Resolve(objVerEx.Vault, typeof(CyviRelAPI.State)).ID);

			bool ignore = false;
			if (UniqueProperties != null)
			{
				foreach (var prop in UniqueProperties)
				{
					var pv = objVerEx.GetProperty(prop);
					// AppendProperty throws here just like RejectObject, because this search never
					// adds values; only AddMissingIndexProperties does.
					if (pv == null)
					{
						if (MissingPropertyBehavior == MFMissingValueBehavior.RejectObject ||
							MissingPropertyBehavior == MFMissingValueBehavior.AppendProperty)
						{
							var propDef = objVerEx.Vault.PropertyDefOperations.GetPropertyDef(prop);
							ThrowIndexException(String.Format(TextResources.UniquePropertyNotSet, objVerEx.Title, propDef.Name));
						}
						else if (MissingPropertyBehavior == MFMissingValueBehavior.IgnoreObject)
						{
							// Ignoring stops the loop and makes the method return null, so the
							// object passes regardless of its other unique values.
							ignore = true;
							break;
						}
						else
							ThrowIndexException(TextResources.UnknownBehaviorValue);
					}

					// An empty value throws under RejectObject and skips the check under
					// IgnoreObject. Under AcceptValue it is added as a search condition like any
					// other value.
					if (pv.TypedValue.IsNULL())
					{
						if (EmptyValueBehavior == MFNullValueBehavior.RejectObject)
						{
							var propDef = objVerEx.Vault.PropertyDefOperations.GetPropertyDef(prop);
							ThrowIndexException(String.Format(TextResources.UniquePropertyIsNull, objVerEx.Title, propDef.Name));
						}
						else if (EmptyValueBehavior == MFNullValueBehavior.IgnoreObject)
						{
							ignore = true;
							break;
						}
						else if (EmptyValueBehavior == MFNullValueBehavior.AcceptValue)
						{ /* Continue as usual in this case */ }
					}

					// Special handling for Date Time.
					if (pv.TypedValue.DataType == MFDataType.MFDatatypeTimestamp)
					{
						// Timestamps are converted from UTC to local time before being used as the
						// condition value; every other type is passed as-is.
						var timestamp = (ITimestamp)pv.TypedValue.GetValueAsTimestamp();
						search.Property(pv.PropertyDef, pv.TypedValue.DataType, timestamp.UtcToLocalTime());
					}
					else
					{ 
						// Otherwise do regular evaluation.
						search.Property(pv.PropertyDef, pv.Value);
					}

				}
			
			}

			if (ignore)
				return null;

			// HandleDuplicates treats a null result from this search as "no duplicate".
			var objVerForDuplicate = search.FindOneEx(MFSearchFlags.MFSearchFlagDisableRelevancyRanking);

			return objVerForDuplicate;
		}

		/// <summary>
		/// Does nothing when the object falls outside the rule or no duplicate exists. Otherwise it
		/// throws a message naming both objects, the object type's singular name and the
		/// duplicate's ID.
		/// </summary>
		public void HandleDuplicates(ObjVerEx objVerEx)
		{
            if (!MatchesIndexCriteria(objVerEx))
                return;

			var duplicate = FindDuplicates(objVerEx);
			if (duplicate == null)
				return;

			// Duplicate found based on configured criteria, compose a uniqueness failure message and throw an exception
			var objType = duplicate.Vault.ValueListOperations.GetValueList(duplicate.Type);
			var msg = string.Format(TextResources.DefaultErrorMessage,
					objVerEx.Title, duplicate.Title, objType.NameSingular, duplicate.ID);

			// A non-empty custom message is placed in front of the default one, separated by a
			// blank line; the default text is always kept.
			if (CustomErrorMessage != null &&
				!string.IsNullOrEmpty(CustomErrorMessage.GetTranslatedText()))
				msg = CustomErrorMessage.GetTranslatedText() + "\n\n" + msg;

			ThrowIndexException(msg);
		}

		/// <summary>
		/// For example, with Name "Invoices" and an empty Description, the message gets "\n" plus
		/// the name postfix formatted with "Invoices". With both empty it is thrown unchanged.
		/// </summary>
		protected void ThrowIndexException(string msg)
		{
			if (!string.IsNullOrEmpty(Name) ||
				!string.IsNullOrEmpty(Description))
				msg += "\n";

			if (!string.IsNullOrEmpty(Name))
				msg += string.Format(TextResources.IndexNameMessagePostfix, Name);

			if (!string.IsNullOrEmpty(Description))
				msg += string.Format(TextResources.IndexDescriptionMessagePostfix, Description);

			throw new Exception(msg);
		}

	}

    /// <summary>
    /// Holds the list of rules under UniqueObjects; the module enforces each rule in list order.
    /// </summary>
    [DataContract(Namespace = "")]
    public class UniqueObjectEnforcementConfiguration : ComplianceKitBasicConfiguration
    {
        /// <summary>
        /// Marked obsolete as an error, so code referencing it does not compile; UniqueObjects
        /// replaces it.
        /// </summary>
        [DataMember(Order = 2)]
        [MFDeprecated( Replacement = nameof(UniqueObjects))]
        [Obsolete("Deprecated. Use UniqueObjects instead.", true)]
        public List<UniqueIndex> Indices { get; set; }

        [DataMember(Order = 2)]
        [JsonConfEditor(
            Label = "Unique Objects",
            ChildName = "Unique Object",
            HelpTextResourceId = "UniqueObjectEnforcement_pUniqueObjects")]
        public List<UniqueIndex> UniqueObjects { get; set; }

        public UniqueObjectEnforcementConfiguration() : base()
        {
        }
    }
}
