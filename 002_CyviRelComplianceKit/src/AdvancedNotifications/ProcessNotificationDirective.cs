/*
 * Serializable task directive naming one target object version and its matching rules as version
 * strings, so a queued task can process the notification later. The typed constructor also sets
 * the user id on the base directive.
 */
using CyviRel.VAF.AppTasks;
using System;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
	[DataContract]
	public class ProcessNotificationDirective
		: TaskDirective
	{
		[DataMember]
		public string ObjVerEx { get; set; }

		[DataMember]
		public string[] MatchingRules { get; set; }


		public ProcessNotificationDirective() : base()
		{
		}

		public ProcessNotificationDirective(NotificationTarget target, NotificationRule rule, int userId = 0)
		{
			if (target == null)
				throw new ArgumentNullException(nameof(target));

			if (rule == null)
				throw new ArgumentNullException(nameof(rule));

			// The target and rule are stored as version strings, which are simple values for the
			// data contract.
			this.ObjVerEx = target.ObjVerString();
			string[] list = new string[] { rule.ObjVerString() };
			string[] items = list;
			// Both assignments use the same one-element array, so MatchingRules ends with the
			// single rule string.
			this.MatchingRules = list;
			this.MatchingRules = items;
			base.UserId = userId;
		}
	}
}
