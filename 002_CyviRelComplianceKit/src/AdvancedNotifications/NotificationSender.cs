/*
 * Delivers a Notification through the vault's notification operations and records the outcome on
 * the notification's SendInfo. Send rejects null or invalid notifications and stamps the send
 * time. It skips delivery when sending is simulated or there are no recipients. Otherwise it times
 * the vault call. A failure is either rethrown or written to the event log as two warnings: one
 * with the message, one with the stack trace and delivery details.
 */
using CyviRel.ComplianceKit.AdvancedNotifications.Models;
using CyviRelAPI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using EventLog = System.Diagnostics.EventLog;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
	public class NotificationSender
	{
		#region Properties
		public Vault Vault { get; }

		public AdvancedNotificationsConfiguration Config { get; }
		#endregion Properties
		#region Constructors
		public NotificationSender(Vault vault, AdvancedNotificationsConfiguration config)
		{
			if (vault == null)
				throw new ArgumentNullException(paramName: nameof(vault));

			if (config == null)
				throw new ArgumentNullException(paramName: nameof(config));

			this.Vault = vault;
			this.Config = config;
		}
		#endregion Constructors
		#region Methods
		public virtual bool Send(Notification notification, bool throwOnFailure = false)
		{
			if (notification == null)
				throw new ArgumentNullException(nameof(notification));

			if (!notification.IsValid())
				throw new ArgumentException(nameof(notification));

			bool success = false;
			var info = new NotificationSendInfo();
			info.SendTime = DateTime.UtcNow;
			// SendInfo is attached before any early return, so callers can read Skipped or Error
			// even when Send returns false.
			notification.SendInfo = info;

			// A skipped send returns false without timing, so SendDurationMs stays unset for
			// simulated or recipient-less notifications.
			if (this.Config.SimulateSending || notification.Recipients.Count == 0)
			{
				info.Skipped = true;
				return false;
			}

			var sw = new Stopwatch();
			sw.Start();
			try
			{
#pragma warning disable CS0618
				// CS0618 is the obsolete-member warning, suppressed only around this call;
				// recipients go in as the normalized addresses, and addUsersByName is true.
				this.Vault.NotificationOperations.SendCustomNotification(
					fromUser: new UserOrUserGroupIDsClass(),
					fromInvokingUser: false,
					toUsers: notification.GetRecipientsAsStrings(),
					addUsersByName: true,
					subject: notification.Subject,
					notes: notification.Body
				);
#pragma warning restore CS0618
				success = true;
			}
			catch (Exception e)
			{
				// The error text is stored before the rethrow decision, so it is kept on SendInfo
				// in both branches.
				info.Error = e.Message;

				if (throwOnFailure)
				{ 
					throw;
				}
				else
				{
					CyviRel.VAF.Common.SysUtils.ReportToEventLog(
						eventLogSource: QMSCore.EventSourceId,
						message: e.Message,
						type: EventLogEntryType.Warning);

					CyviRel.VAF.Common.SysUtils.ReportToEventLog(
						eventLogSource: QMSCore.EventSourceId,
						message: 
							"Source\n" + e.Source + "\n\n" +
							"Stack Trace:\n" + e.StackTrace + "\n\n" +
							$"Inner Exception:\n{e.InnerException}\n\n" +
							"Delivery Information:\n" +
							$"Target: {notification.Target}\n\n" +
							$"Rule: {notification.Rule}\n\n" +
							"Recipients: " + string.Join("; ", notification.Recipients) + "\n\n" +
							"Subject: " +  notification.Subject + "\n\n" +
							"Body: " + notification.Body, 
						type: EventLogEntryType.Warning);
				}
			}
			finally
			{
				// The finally block also runs when the exception is rethrown, so the duration is
				// recorded for every attempt that reaches the vault call.
				info.SendDurationMs = sw.ElapsedMilliseconds;
			}
			return success;
		}
		#endregion Methods
	}
}
