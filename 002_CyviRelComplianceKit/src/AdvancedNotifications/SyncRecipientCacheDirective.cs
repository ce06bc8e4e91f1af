/*
 * A broadcast directive that carries one RecipientCachePatch as its serialized payload.
 */
using CyviRel.VAF.AppTasks;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
	[DataContract]
	public class SyncRecipientCacheDirective
		: BroadcastDirective
	{
		[DataMember]
		public RecipientCachePatch Patch { get; set; }
	}
}
