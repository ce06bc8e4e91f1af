/*
 * Holds one outgoing notification: the target and rule it came from, when the event happened, the
 * recipients, subject and body, and build, send and log details attached later. The constructor
 * requires a target and a rule. IsValid decides whether a notification may be sent.
 * GetRecipientsAsStrings turns the recipient set into the normalized address list used for
 * delivery.
 */
using CyviRelAPI;
using System;
using System.Collections.Generic;
namespace CyviRel.ComplianceKit.AdvancedNotifications.Models
{
	public class Notification
	{
		#region Properties
		public NotificationTarget Target { get; }

		public NotificationRule Rule { get; }

		public DateTime? EventTime { get; set; } = null;

		public bool Daily { get; set; } = false;

		public HashSet<string> Recipients { get; set; }

		public string Subject { get; set; }

		public string Body { get; set; }

		public NotificationBuildInfo BuildInfo { get; set; }

		public NotificationSendInfo SendInfo { get; set; }

		public NotificationLogInfo LogInfo { get; set; }
		#endregion Properties
		#region Constructors
		public Notification(NotificationTarget target, NotificationRule rule, DateTime? eventTime = null, bool dailyTrigger = false)
		{
			if (target == null)
				throw new ArgumentNullException(paramName: nameof(target));

			if (rule == null)
				throw new ArgumentNullException(paramName: nameof(rule));

			this.Target = target;
			this.Rule = rule;
			// A missing event time becomes the current UTC time, so EventTime is only null here if
			// it is set to null later.
			this.EventTime = eventTime ?? DateTime.UtcNow;
			this.Daily = dailyTrigger;
		}
		#endregion Constructors
		#region Methods
		/// <summary>
		/// Only a null Recipients set counts as missing, so an empty set still passes, while an
		/// empty Subject or Body does not.
		/// </summary>
		public List<string> ResolveMissingProperties()
		{
			var missingList = new List<string>();
			if (this.Target == null)
				missingList.Add(nameof(Target));

			if (this.Rule == null)
				missingList.Add(nameof(Rule));

			if (this.Recipients == null)
				missingList.Add(nameof(Recipients));

			if (string.IsNullOrEmpty(this.Subject))
				missingList.Add(nameof(Subject));

			if (string.IsNullOrEmpty(this.Body))
				missingList.Add(nameof(Body));

			return missingList;
		}

		public bool IsValid()
		{
			return this.ResolveMissingProperties().Count == 0;
		}

		public virtual Strings GetRecipientsAsStrings()
		{
			var strings = new StringsClass();
			if (this.Recipients != null)
			{
				foreach (var r in this.Recipients)
				{
					var normalized = r.Trim().ToLower();
					if (CyviRel.VAF.Common.MFUtils.IsValidEmail(normalized))
						strings.Add(-1, normalized);
				}
			}

			return strings;
		}
		#endregion Methods
	}
}
