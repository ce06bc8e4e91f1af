/*
 * Configuration for an icon that is either built in or custom, with the custom one chosen from a
 * dynamic list; the editor shows only the field that matches the selected type.
 */
using System.Runtime.Serialization;
using CyviRel.ComplianceKit.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.DynamicList;

namespace CyviRel.ComplianceKit.ObjectCreator.Enum
{
	[DataContract]
	public class IconReference
	{
		[DataMember(Order = 1)]
		[JsonConfEditor(Label = "Icon Type")]
		public VnextClientIconType Type { get; set; }

		[DataMember(Order = 2)]
		[JsonConfEditor(Label = "Built-in Icon", Hidden = true, ShowWhen = ".parent._children{ .key == 'Type' && .value == 'BuiltIn' }")]
		public BuiltInIcon BuiltIn { get; set; }
		
		[DataMember(Order = 2)]
		[DynamicListSubscriber(ListName = "oc_svgIcons")]
		[JsonConfEditor(TypeEditor = "options", Label = "Custom Icon", Hidden = true, ShowWhen = ".parent._children{ .key == 'Type' && .value == 'Custom' }")]
		public string Custom { get; set; }

		/// <summary>
		/// Built-in yields the enum's integer value, and Custom yields the string only when it is
		/// not blank; every other case, including Custom set to spaces, yields null.
		/// </summary>
		public object Value
		{
			get
			{
				if (Type == VnextClientIconType.BuiltIn)
					return (int)BuiltIn;
				if (Type == VnextClientIconType.Custom && !string.IsNullOrWhiteSpace(Custom))
					return Custom;

				return null;
			}
		}
	}
}
