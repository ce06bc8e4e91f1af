using System.Runtime.Serialization;
using CyviRel.VAF.AppTasks;

namespace CyviRel.ComplianceKit.ManagedProperties
{
	/// <summary>
	/// Directive naming the property to recalculate and, optionally, a subset of its rules by name.
	/// </summary>
	[DataContract]
	public class RecalculatePropertyTaskDirective : TaskDirective
	{
		/// <summary>
		/// Identifier for the ACP whose rules should be applied
		/// </summary>
		[DataMember]
		public string PropertyDef { get; set; }

		/// <summary>
		/// Identifiers for the rules we should consider
		/// </summary>
		[DataMember]
		public string[] Rules { get; set; }
	}
}
