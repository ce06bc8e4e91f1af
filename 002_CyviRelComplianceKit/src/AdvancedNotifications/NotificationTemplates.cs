/*
 * Serializable container for the target and rule version strings and the subject, body and footer
 * templates that extension methods receive and return.
 */
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Placeholders;
using CyviRelAPI;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using CyviRel.VAF.Common;
using Newtonsoft.Json;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
	[DataContract]
	public class NotificationTemplates
	{
		[DataMember]
		public string Target { get; set; }
		[DataMember]
		public string Rule { get; set; }
		[DataMember]
		public string Subject { get; set; }
		[DataMember]
		public string Body { get; set; }
		[DataMember]
		public string Footer { get; set; }

	}
}
