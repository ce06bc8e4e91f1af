/*
 * Configuration entry that pairs a lookup property with an ordered array of value list items. Data
 * contract order puts the property first and the items second, and the configuration editor shows
 * the entry under the property's name.
 */
using CyviRelAPI;
using CyviRel.VAF.Configuration;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace CyviRel.ComplianceKit.ChangeRequest
{
	[DataContract(Namespace = "")]
	[MFPropertyDef(RefMember = nameof(ValueListProperty), Datatypes = new[] { MFDataType.MFDatatypeLookup })]
	[JsonConfEditor(NameMember = nameof(ValueListProperty))]
	public class ValueListMapping
	{
		[DataMember(Order = 1)]
		[JsonConfEditor(Label = "Value List Property", IsRequired = true, HelpTextResourceId = "ChangeRequest_cValueListMapping_pValueListProperty")]
		public MFIdentifier ValueListProperty { get; set; }

		[DataMember(Order = 2)]
		[MFValueListItem]
		[JsonConfEditor(HelpTextResourceId = "ChangeRequest_cValueListMapping_pLevels")]
		public MFIdentifier[] Levels { get; set; }
	}
}
