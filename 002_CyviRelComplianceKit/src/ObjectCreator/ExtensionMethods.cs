using System.Collections.Generic;
using System.Linq;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Placeholders;
using CyviRel.VAF.Placeholders.Commands;
using CyviRelAPI;
using CyviRel.VAF.Common;

namespace CyviRel.ComplianceKit.ObjectCreator
{
    /// <summary>
    /// MFIdentifier resolve extension methods
    /// </summary>
	public static class ExtensionMethods
	{
		public static MFIdentifier ResolveP(this MFIdentifier mfi, Vault vault)
		{
			return mfi.Resolve(vault, typeof(PropertyDef), false);
		}

		public static MFIdentifier ResolveC(this MFIdentifier mfi, Vault vault)
		{
			return mfi.Resolve(vault, typeof(ObjectClass), false);
		}

		public static MFIdentifier ResolveO(this MFIdentifier mfi, Vault vault)
		{
			return mfi.Resolve(vault, typeof(ObjType), false);
		}

		public static MFIdentifier ResolveW(this MFIdentifier mfi, Vault vault)
		{
			return mfi.Resolve(vault, typeof(Workflow), false);
		}

		public static MFIdentifier ResolveS(this MFIdentifier mfi, Vault vault)
		{
			return mfi.Resolve(vault, typeof(State), false);
		}

		public static MFIdentifier ResolveU(this MFIdentifier mfi, Vault vault)
		{
			return mfi.Resolve(vault, typeof(UserGroup), false);
		}

        /// <summary>
        /// If the value already exists in PropertyValues this method will merge the values instead of adding them.
        /// </summary>
        /// <param name="propValues"></param>
        /// <param name="value"></param>
        public static void AddOrMerge(this PropertyValues propValues, PropertyValue value)
        {
            // IndexOf returns -1 when the property is absent, in which case the value is added as
            // a new entry.
            int index = propValues.IndexOf( value.PropertyDef );

            if ( index != -1 )
            {
                // For any other data type the incoming value replaces the existing one; only
                // multi-select lookups are merged.
                if (value.TypedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup)
                {
                    // Existing items are kept and only new item IDs are appended, so merging never
                    // drops values already on the object and never duplicates an item ID.
                    var items = propValues[index].TypedValue.GetValueAsLookups();

                    foreach (Lookup item in value.TypedValue.GetValueAsLookups())
                        if ( items.GetLookupIndexByItem(item.Item) == -1 )
                            items.Add( -1, item );

                    // The merged list must be written back to the stored value, otherwise the
                    // property would keep only its original items.
                    propValues[index].TypedValue.SetValueToMultiSelectLookup(items);
                }
                else
                    propValues.SetProperty( value );
            }
            else
                propValues.Add( -1, value );
        } 

		public static ObjVerEx ToObjVerEx(this Lookup lookup, Vault vault)
		{
			// The lookup's version is passed through, so the result refers to that specific
			// version rather than always the latest one.
			return new ObjVerEx(vault, lookup.ObjectType, lookup.Item, lookup.Version);
		}

		public static Lookup ToLookup(this ObjVerEx objVerEx)
		{
			// Only type and ID are set, so the lookup refers to the object without pinning it to
			// the version held by the ObjVerEx.
			var lookup = new LookupClass();
			lookup.ObjectType = objVerEx.Type;
			lookup.Item = objVerEx.ID;
			return lookup;
		}    

        /// <summary>
        /// Given a template like "<PROPERTY(1028)>", resolve it to a value.
        /// </summary>
        /// <returns>The value or null if not resolved.</returns>
        public static PropertyValue GetPlaceholderProperty( this ObjVerEx objVerEx, string format )
        {
            // Create an expanded placeholder template.
            var expTemplate = objVerEx.ExpandPlaceholders(
                format,
                new PlaceholderTemplateSettings()
                {
                    CommandProviders = new CommandProviders()
                    {
                        new PlaceholderCommandProvider<PropertyPlaceholder>( "PROPERTY" ),
                        new PlaceholderCommandProvider<DefaultObjTypePropertyPlaceholder>( "OBJTYPE" ),
                    }
                }
            );

			// Return based on the results.
            return GetPlaceholderProperty( expTemplate );
		}

		/// <summary>
		/// Extracts the first property from an expanded placeholder and returns it to the caller.
		/// </summary>
		public static PropertyValue GetPlaceholderProperty( ExpandedPlaceholderTemplate expTemplate )
		{
            // Shortcut the easy case of no children.
            if (expTemplate == null || expTemplate.Children == null)
                return null;

			// Find the first expanded placeholder in the template.
			// Note that there may be many top-level objects in the template, which will be itemized in expTemplate.Children.
			// We're just going to worry about the first one.
			var expPlaceholder = expTemplate.Children.FirstOrDefault(c => c is ExpandedPlaceholder);
			if (expPlaceholder == null)
				return null;

			// Return a value for the handler.
			var expPlaceholderValue = expPlaceholder as ExpandedPlaceholder;
			// Only the first expanded value of the deepest level is used; any further values are
			// ignored except for multi-select lookups below.
			var typedValue = expPlaceholderValue.LastLevel.GetExpandedValues<TypedValue>().FirstOrDefault();

			// We may not have found a value, but have an object context.
			if (typedValue == null)
			{
				// Try getting it from the placeholder context.
				if (expPlaceholderValue.LastLevel.Context.ContextType == CyviRel.VAF.Configuration.Placeholders.ExpansionContextType.Object && expPlaceholderValue.LastLevel.Context.Count > 0)
				{
					// See if we can get the property 
					var handler = expPlaceholderValue.LastLevel.Level.Handler as PropertyPlaceholder;
					if (handler != null)
					{
						PropertyValue value;
						// With no expanded value, the property is read directly from the first
						// object in the context, using the property definition of a plain PROPERTY
						// placeholder.
						if (expPlaceholderValue.LastLevel.Context.SafeCast<ObjVerEx>().First().TryGetProperty(handler.PropertyDef.ID, out value))
							return value;
					}
				}

				// No luck.  Get out now.
				return null;
			}

			// Create a PropertyValue for the handler to return.
			var handlerWithPropDef = expPlaceholderValue.LastLevel.Level.Handler;
			PropertyDef propertyDef;
			// Only these two handler types carry a property definition; any other placeholder type
			// yields null.
			if (handlerWithPropDef is PropertyPlaceholder)
				propertyDef = (handlerWithPropDef as PropertyPlaceholder).PropertyDef;
			else if (handlerWithPropDef is DefaultObjTypePropertyPlaceholder)
				propertyDef = (handlerWithPropDef as DefaultObjTypePropertyPlaceholder).PropertyDef;
			else
				return null;
			// The single typed value holds only one item, so for a multi-select property it is
			// rebuilt from every expanded lookup to keep all selected items.
			if (propertyDef.DataType == MFDataType.MFDatatypeMultiSelectLookup)
			{
				var lookups = new Lookups();
				foreach (var item in expPlaceholderValue.LastLevel.GetExpandedValues<Lookup>())
					lookups.Add(-1, item);
				typedValue.SetValueToMultiSelectLookup(lookups);
			}
            var result = new PropertyValue();
			result.TypedValue = typedValue;
			result.PropertyDef = propertyDef.ID;
			return result;
		}

    }

    /// <summary>
    /// Resolves an object type from the parameter and exposes that type's default property as the
    /// placeholder's property, for use by the OBJTYPE command.
    /// </summary>
    public class DefaultObjTypePropertyPlaceholder : PropertyPlaceholder
    {
        // Reference to the object type.
        protected MFIdentifier ObjTypeRef;

        public CyviRelAPI.ObjType ObjType { get; protected set; }

        /// <summary>
        /// Returns the referneces that have been resolved by the configuration.
        /// </summary>
        public override IEnumerable<MFIdentifier> GetResolvedStructureReferences()
        {
            // Nothing is returned until the reference has been resolved against a vault, so an
            // unknown object type reports no structure references.
            if (ObjTypeRef != null && ObjTypeRef.IsResolved)
                yield return ObjTypeRef;
            
            yield break;
        }

        protected override List<PlaceholderTemplateIssue> Initialize()
        {
            // Validate state.
            var issues = new List<PlaceholderTemplateIssue>();

            // We expect a parameter like "1". Do basic validation (that we have it at least), and parse it.
            ObjTypeRef = new MFIdentifier(this.Parameter);
            // Without a vault the reference stays unresolved, which is then reported as an issue
            // below.
            if (this.Vault != null)
                ObjTypeRef.Resolve(this.Vault, typeof(CyviRelAPI.ObjType), false);

            // Validate the name.
            if (ObjTypeRef.Resolved == false)
                issues.Add(new PlaceholderTemplateIssue(this.Level, string.Format(Resources.TextResources.PlaceholderIssueObjTypeNotFound, this.Parameter)));
            else
            {
                // Use the resolved object type's default property.
                ObjType = Vault.ObjectTypeOperations.GetObjectType(ObjTypeRef.ID);
                // Both lookups run only on a resolved reference, so the vault calls always receive
                // a valid object type ID.
                PropertyDef = Vault.PropertyDefOperations.GetPropertyDef(ObjType.DefaultPropertyDef);
            }

            // Return the issues found.
            return issues;
        }
    }
}
