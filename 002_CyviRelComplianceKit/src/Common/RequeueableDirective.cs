/*
 * Gives queued task directives a RequeueCount that is serialized with them as a data member.
 */
using System.Runtime.Serialization;
using CyviRel.VAF.MultiserverMode;

namespace CyviRel.ComplianceKit.Common
{
	public abstract class RequeueableDirective : TaskQueueDirective
	{
		[DataMember]
		public int RequeueCount { get; set; }
	}
}
