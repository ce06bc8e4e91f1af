/*
 * One configured property assignment: the property definition, plus a required value setter. The
 * setter is limited to value, expression or macro modes, stays hidden until a property is chosen,
 * and is resolved against that property.
 */
using System;
using System.Runtime.Serialization;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;

namespace CyviRel.ComplianceKit.ObjectCreator.Model
{
	[DataContract]
	[JsonConfEditor(
		NameMember = nameof(Property)
	)]
	[Serializable]
	public class OCValueSetter
	{
		[DataMember(Order = 1)]
		[MFPropertyDef]
		public MFIdentifier Property { get; set; }

		[DataMember(Order = 2)]
		[ValueSetter(AllowedModes = new [] { TypedValueSettingMode.Value, TypedValueSettingMode.Expression, TypedValueSettingMode.Macro }, PropertyDefReferencePath = ".parent._children{.key == 'Property' }", Options = "{ \"childOptions\":{ \"environment\": \"objectCreator_DefaultAndRules\" } }", Hidden = true, ShowWhen = ".parent._children{.key == 'Property' && .value != '' }", IsRequired = true)]
		public TypedValueSetter Value { get; set; }
	}
}
