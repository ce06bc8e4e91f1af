/*
 * Fills in missing display names on lookup values before the base formatter renders value-list
 * items.
 */
using CyviRel.VAF;
using CyviRel.VAF.Configuration.Placeholders;
using CyviRel.VAF.Placeholders;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.ManagedProperties
{
	public class PlaceholderFormatterForManagedProperties : CyviRel.VAF.Placeholders.PlaceholderFormatter
	{
		public Vault Vault { get; }

		public PlaceholderFormatterForManagedProperties(Vault vault)
		{
			this.Vault = vault;
		}

		protected override string FormatValueListItems(ValueListItemContext context)
		{
			foreach (var item in context)
			{
				if (item.DataType == MFDataType.MFDatatypeLookup)
				{
					var lookup = item.GetValueAsLookup();
					// A lookup is resolved only when it has no display value, a non-negative
					// object type and a vault to query; the item's name is then written back into
					// the context item.
					if (string.IsNullOrEmpty(lookup.DisplayValue) && lookup.ObjectType >= 0 && Vault != null)
					{
						var v = Vault.ValueListItemOperations.GetValueListItemByID(lookup.ObjectType, lookup.Item);
						lookup.DisplayValue = v.Name;
						item.SetValueToLookup(lookup);
					}
				}
			}

			return base.FormatValueListItems(context);
		}

	}
}
