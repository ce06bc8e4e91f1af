/*
 * A broadcast directive that carries one RuleFilterCachePatch as its serialized payload.
 */
using CyviRel.VAF.AppTasks;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
	[DataContract]
	public class RefreshFiltersDirective
		: BroadcastDirective
	{
		[DataMember]
		public RuleFilterCachePatch Patch { get; set; }
	}
}
