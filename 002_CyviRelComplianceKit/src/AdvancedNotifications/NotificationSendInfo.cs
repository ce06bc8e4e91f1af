/*
 * Records the outcome of one notification send: its time, duration, any error and whether it was
 * skipped; null or false members are left out when serialized.
 */
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
	[DataContract]
	public class NotificationSendInfo
	{
		[DataMember]
		public System.DateTime SendTime { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public long? SendDurationMs { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string Error { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public bool Skipped { get; set; }
	}
}
