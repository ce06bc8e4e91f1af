/*
 * Builds notification messages for a target object and a rule, and records built notifications as
 * log objects in the vault. NotificationBuilder.Build first resolves recipients: six fixed group
 * and recipient placeholders are expanded against the rule, and any semicolon-separated custom
 * templates against the target. It then takes the subject, body and footer templates, passes them
 * through the configured vault extension methods in order, and expands them with the rule's
 * placeholder settings, writing timings to BuildInfo. The builder's object read cache is shared by
 * every expansion until ClearCache replaces it. NotificationLogger.Log turns a built notification
 * into a notification log object, and NotificationPlaceholders supplies placeholder settings with
 * a RULE provider bound to a rule object.
 */
using Microsoft.Azure.Storage.Blob.Protocol;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.Logging.NLog;
using CyviRel.VAF.Configuration.AdminConfigurations.ConfigurationTool;
using CyviRel.VAF.Configuration.Domain.AdminConfigurations;
using CyviRel.VAF.Configuration.Domain.Dashboards;
using CyviRel.VAF.Configuration.JsonEditor;
using CyviRelAPI;
using CyviRel.ComplianceKit.AdvancedNotifications.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.VAF.Common;
using CyviRel.VAF.Placeholders;
using CyviRel.VAF.Placeholders.Commands;
using System.Diagnostics;
using CyviRel.VAF.Configuration.Domain.ConfigurationStorage;
using CyviRel.VAF.Configuration.Domain.Views;
using Microsoft.Experimental.IO;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
	public class RuleFilterCachePatch
	{
		public string Rule { get; set; }

		public string Filters { get; set; }
	}




	/// <summary>
	/// Every call to Build, GetRecipientList, Expand and ExpandText passes the same ObjVerCache
	/// instance, so the cache is reused across many builds until ClearCache swaps it.
	/// </summary>
	public class NotificationBuilder
	{
		public CyviRelAPI.Vault Vault { get; }

		public RecipientCache RecipientCache { get; }
		/// <summary>
		/// The setter is protected so that ClearCache, or a derived class, can replace the cache
		/// without rebuilding the builder.
		/// </summary>
		protected ObjVerExReadCache ObjVerCache { get; set; }

		/// <summary>
		/// Never null after either constructor runs; Build expands it separately and appends it
		/// directly after the body.
		/// </summary>
		protected string FooterTemplate { get; set; }

		/// <summary>
		/// May be null or empty, and in both cases PreProcessTemplates does nothing; otherwise it
		/// holds the names of the vault extension methods, which run in list order.
		/// </summary>
		protected List<string> ExtensionMethods { get; set; }

		public NotificationBuilder(
			CyviRelAPI.Vault vault,
			RecipientCache recipientCache,
			AdvancedNotificationsConfiguration config,
			CyviRel.VAF.Placeholders.ObjVerExReadCache objVerCache = null)
			: this(
				vault,
				recipientCache, 
				"",//note we now post-process the body so should not use this feature - but leave the mechanism for compatibility
				config?.ExtensionMethods,
				objVerCache
				)
		{

			// The comparison with true covers both a null config and a false or missing flag, and
			// in those cases the footer stays the empty string passed above; a null FooterText
			// also becomes "".
			if(config?.IncludeFooter == true)
			{
				this.FooterTemplate = config.FooterText ?? "";
			}
		}



		/// <summary>
		/// consructor that takes explicitly the footer text 
		/// </summary>
		/// <param name="vault"></param>
		/// <param name="recipientCache"></param>
		/// <param name="footerTemplate"></param>
		/// <param name="extensionMethods"></param>
		/// <param name="objVerCache"></param>
		public NotificationBuilder(
			CyviRelAPI.Vault vault,
			RecipientCache recipientCache,
			string footerTemplate = "",
			List<string> extensionMethods = null,
			CyviRel.VAF.Placeholders.ObjVerExReadCache objVerCache = null)
		{
			// Both are required, and the vault is also used below to create a fresh read cache
			// when the caller supplies none.
			if (vault == null) throw new ArgumentNullException("vault");
			if (recipientCache == null) throw new ArgumentNullException("recipientCache");

			this.Vault = vault;
			this.RecipientCache = recipientCache;
			this.FooterTemplate = footerTemplate ?? "";
			this.ExtensionMethods = extensionMethods;
			this.ObjVerCache = objVerCache ?? new ObjVerExReadCache(vault);
		}

		public Notification Build(
			NotificationTarget target,
			NotificationRule rule,
			DateTime? eventTime = null,
			bool dailyTrigger = false)
		{
			// BuildInfo is attached before any work starts, so the timings recorded below are
			// available from the returned notification.
			var notification = new Notification(target, rule, eventTime, dailyTrigger);
			var liveNotification = new NotificationBuildInfo()
			{
				GeneratedAt = DateTime.UtcNow
			};
			notification.BuildInfo = liveNotification;
			var stopwatch = new Stopwatch();
			stopwatch.Start();


			var recipientList = GetRecipientList(target, rule);
			notification.Recipients = recipientList.ResolveEmailAddresses();

			// This time covers the recipient lookup and the email resolution. The Restart makes
			// ResolveContentMs measure only template resolution, extension methods and expansion.
			liveNotification.ResolveRecipientsMs = stopwatch.ElapsedMilliseconds;
			stopwatch.Restart();
			var text = ResolveNotificationTemplates(target, rule);
			// The templates are changed in place, so the extension methods see the raw placeholder
			// text before any expansion happens.
			PreProcessTemplates(text);



			var settings = rule.GetPlaceholderSettings();

			// The subject is expanded before the HTML encoder is set, so values placed into the
			// subject are not HTML-encoded.
			notification.Subject = target.ExpandText(Vault, text.Subject, settings, ObjVerCache);



			// Changing the shared settings object at this point affects only the body and footer
			// expansions that follow, and moving this line above the subject would HTML-encode the
			// subject too.
			settings.DefaultEncoder = new EncodeHtmlPlaceholder();

			// The footer is expanded on its own and concatenated to the body with no separator
			// between them.
			notification.Body = target.ExpandText(Vault, text.Body, settings, ObjVerCache) 
									+ target.ExpandText(Vault, text.Footer, settings, ObjVerCache);

			liveNotification.ResolveContentMs = stopwatch.ElapsedMilliseconds;


			return notification;
		}
		/// <summary>
		/// Builds a property path placeholder from the identifiers' IDs joined by dots; for
		/// example, IDs 1020 and 1021 give "%PROPERTY_1020.PROPERTY_1021%".
		/// </summary>
		private string CreatePlaceholder(params MFIdentifier[] mfis)
		{
			return $"%{string.Join(".", mfis.Select(mfi => $"PROPERTY_{mfi.ID}"))}%";
		}
		/// <summary>
		/// Returns six fixed templates: the individual recipients and external addresses held
		/// directly, then the individual recipients, external addresses, user accounts and user
		/// groups reached through the notification groups property. GetRecipientList expands them
		/// against the rule, not the target.
		/// </summary>
		private List<PlaceholderTemplate> ResolveDefaultRecipients()
		{
			var recipientsAll = new PlaceholderTemplate(Vault, CreatePlaceholder(AdvancedNotificationsStructure.Properties.IndividualRecipients));
			var externalAll = new PlaceholderTemplate(Vault, CreatePlaceholder(AdvancedNotificationsStructure.Properties.ExternalEmailAddresses));
			var groupRecipients = new PlaceholderTemplate(Vault, CreatePlaceholder(AdvancedNotificationsStructure.Properties.NotificationGroups, AdvancedNotificationsStructure.Properties.IndividualRecipients));
			var groupExternal = new PlaceholderTemplate(Vault, CreatePlaceholder(AdvancedNotificationsStructure.Properties.NotificationGroups, AdvancedNotificationsStructure.Properties.ExternalEmailAddresses));
			var groupUsers = new PlaceholderTemplate(Vault, CreatePlaceholder(AdvancedNotificationsStructure.Properties.NotificationGroups, AdvancedNotificationsStructure.Properties.UserAccounts));
			var groupUAGroups = new PlaceholderTemplate(Vault, CreatePlaceholder(AdvancedNotificationsStructure.Properties.NotificationGroups, AdvancedNotificationsStructure.Properties.UserGroups));
			return new List<PlaceholderTemplate> { recipientsAll, externalAll, groupRecipients, groupExternal, groupUsers, groupUAGroups };
		}
		/// <summary>
		/// The default templates are expanded against the rule and the custom templates against the
		/// target. All results go into one array, defaults first, and a single Load call receives
		/// them.
		/// </summary>
		public RecipientList GetRecipientList(NotificationTarget target, NotificationRule rule)
		{
			if (target == null) throw new ArgumentNullException("target");
			if (rule == null) throw new ArgumentNullException("rule");

			var tpls = new List<PlaceholderTemplate>();
			var defaultRecipients = ResolveDefaultRecipients();
			var recipientsTemplate = rule.GetRecipientPlaceholderTemplate();
			if (!string.IsNullOrWhiteSpace(recipientsTemplate))
			{
				// RemoveEmptyEntries drops empty pieces, so "%A%;;%B%;" yields two templates, but
				// a piece made only of spaces is kept and becomes its own template.
				var custom_tpls = recipientsTemplate.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
				tpls.AddRange(custom_tpls.Select(customTpl => new PlaceholderTemplate(Vault, customTpl)));
			}
			// The list is told which object type represents a person, and which properties hold
			// that person's email address and user account.
			var recipientList = new RecipientList(RecipientCache,
				AdvancedNotificationsStructure.Objects.Person,
				AdvancedNotificationsStructure.Properties.EmailAddress,
				AdvancedNotificationsStructure.Properties.UserAccount);

			// The array is sized to hold exactly the default and custom expansions, and i runs
			// across both loops so the two sets sit back to back.
			var recipientExpands = new ExpandedPlaceholderTemplate[tpls.Count + defaultRecipients.Count];
			var i = 0;
			foreach (var tpl in defaultRecipients)
			{
				recipientExpands[i++] = rule.Expand(tpl, ObjVerCache);
			}

			foreach (var tpl in tpls)
			{
				recipientExpands[i++] = target.Expand(tpl, ObjVerCache);
			}



			recipientList.Load(Vault, recipientExpands);
			return recipientList;
		}

		/// <summary>
		/// Target and Rule carry the version strings, so extension methods can tell which objects
		/// the templates belong to. The footer comes from the builder, while the subject and body
		/// come from the rule.
		/// </summary>
		public virtual NotificationTemplates ResolveNotificationTemplates(NotificationTarget target, NotificationRule rule)
		{
			if (target == null) throw new ArgumentNullException("target");
			if (rule == null) throw new ArgumentNullException("rule");

			return new NotificationTemplates()
			{
				Target = target.ObjVerString(),
				Rule = rule.ObjVerString(),
				Subject = rule.GetSubjectTemplate(),
				Body = rule.GetBodyTemplate(),
				Footer = FooterTemplate

			};
		}

		public ExpandedPlaceholderTemplate Expand(string text, ObjVerEx context, PlaceholderTemplateSettings settings)
		{
			return new PlaceholderTemplate(Vault, text, settings).Expand(context, ObjVerCache);
		}

		/// <summary>
		/// Null or whitespace text returns "" without creating a template, and otherwise the text
		/// of the expansion against the given context is returned.
		/// </summary>
		public string ExpandText(string text, ObjVerEx context, PlaceholderTemplateSettings settings)
		{
			if (string.IsNullOrWhiteSpace(text)) return "";
			return Expand(text, context, settings).Text;
		}

		/// <summary>
		/// Each extension method receives the current templates as JSON and may return JSON whose
		/// non-null Subject, Body or Footer replace the current ones; any returned Target and Rule
		/// values are ignored. A failing method is reported as a warning and the loop moves on to
		/// the next one.
		/// </summary>
		public virtual void PreProcessTemplates(NotificationTemplates templates)
		{
			if (this.ExtensionMethods == null || this.ExtensionMethods.Count == 0)
				return;
			foreach (var extensionMethod in this.ExtensionMethods)
			{
				try
				{
					// The templates are serialized inside the loop, so each method sees the
					// changes made by the ones before it.
					var templatesJson = JsonConvert.SerializeObject(templates);
					var result = Vault.ExtensionMethodOperations.ExecuteVaultExtensionMethod(extensionMethod, templatesJson);
					// A null or empty reply means no change. A reply that fails to deserialize, or
					// that deserializes to null, throws before any assignment, so the templates
					// stay as they were.
					if (!string.IsNullOrEmpty(result))
					{
						var config = JsonConvert.DeserializeObject<NotificationTemplates>(result);
						if (config.Subject != null) templates.Subject = config.Subject;
						if (config.Body != null) templates.Body = config.Body;
						if (config.Footer != null) templates.Footer = config.Footer;
					}
				}
				catch (Exception ex)
				{
					SysUtils.ReportWarningToEventLog(SysUtils.DefaultEventSourceIdentifier, $"Advanced notification template pre-processing extension method \"{extensionMethod}\" failed.", ex);
				}
			}
		}

		/// <summary>
		/// Later expansions use a new, empty cache created for the same vault; a cache passed in to
		/// the constructor is simply no longer referenced.
		/// </summary>
		public virtual void ClearCache()
		{
			this.ObjVerCache = new ObjVerExReadCache(Vault);
		}
	}

	public class NotificationLogger
	{
		public CyviRelAPI.Vault Vault { get; }
		public AdvancedNotificationsConfiguration Config { get; }

		public NotificationLogger(CyviRelAPI.Vault vault, AdvancedNotificationsConfiguration config)
		{
			if (vault == null) throw new ArgumentNullException("vault");
			if (config == null) throw new ArgumentNullException("config");

			this.Vault = vault;
			this.Config = config;
		}

		/// <summary>
		/// Returns the created log object, or null when logging is skipped or creation fails. In
		/// both cases notification.LogInfo records what happened, and the failure path does not
		/// rethrow.
		/// </summary>
		public virtual ObjectVersionAndProperties Log(Notification notification)
		{
			if (notification == null) throw new ArgumentNullException("notification");
			if (!notification.IsValid()) throw new ArgumentException("notification");
			var liveLog = new NotificationLogInfo();
			notification.LogInfo = liveLog;

			// In debug mode every valid notification is logged, even when logging is disabled or
			// there are no recipients.
			if (!Config.DebugMode)
			{
				// If the configuration specifies that notifications should not be logged
				// or the notification has no recipients, don't log the notification.
				if (!Config.EnableLogging || notification.Recipients.Count == 0)
				{
					// The early return comes before the stopwatch starts, so LogDurationMs keeps
					// its default value for skipped logs.
					liveLog.Skipped = true;
					return null;
				}
			}
			var stopwatch = new Stopwatch();
			stopwatch.Start();

			ObjectVersionAndProperties createdNotification = null;


			try
			{
				var builder = new MFPropertyValuesBuilder(Vault);
				builder.SetClass(AdvancedNotificationsStructure.Classes.NotificationLog.ID);
				builder.SetSFD(false);
				builder.Add(
					AdvancedNotificationsStructure.Properties.NotificationLogName,
					MFDataType.MFDatatypeText,
					"Auto-Calculated");
				// Recipients are stored one per line, and "---" stands in when the joined text is
				// blank, which can happen in debug mode with zero recipients.
				string recipients = string.Join("\n", notification.Recipients);
				if (string.IsNullOrWhiteSpace(recipients))
					recipients = "---";
				builder.Add(
					AdvancedNotificationsStructure.Properties.LoggedRecipients,
					MFDataType.MFDatatypeMultiLineText,
					recipients);
				builder.Add(
					AdvancedNotificationsStructure.Properties.LoggedSubject,
					MFDataType.MFDatatypeMultiLineText,
					notification.Subject);
				// The body was built with HTML-encoded placeholder values, and it is decoded here
				// before being stored as multi-line text.
				builder.Add(
					AdvancedNotificationsStructure.Properties.LoggedMessage,
					MFDataType.MFDatatypeMultiLineText,
					System.Net.WebUtility.HtmlDecode(notification.Body));
				builder.Add(
					AdvancedNotificationsStructure.Properties.TriggeringObject,
					MFDataType.MFDatatypeText,
					notification.Target.ToString(true));
				builder.Add(
					AdvancedNotificationsStructure.Properties.TriggeredRule,
					MFDataType.MFDatatypeText,
					notification.Rule.ToString(true));

				// if in debug mode then set the log version comment to the full JSON serialisation
				// of the notification object (accessible after retrieving the log object).
				if (Config.DebugMode)
				{
					var info = new NotificationInfo(notification);
					builder.Add(MFBuiltInPropertyDef.MFBuiltInPropertyDefVersionComment,
						MFDataType.MFDatatypeMultiLineText,
						JsonConvert.SerializeObject(info, Formatting.Indented));

				}
				else if (!string.IsNullOrWhiteSpace(notification.SendInfo?.Error))
				{
					builder.Add(MFBuiltInPropertyDef.MFBuiltInPropertyDefVersionComment,
						MFDataType.MFDatatypeMultiLineText,
						$"Sending the notification failed:\n\n{notification.SendInfo.Error}");
				}

				createdNotification = Vault.ObjectOperations.CreateNewObjectEx(
					AdvancedNotificationsStructure.Objects.NotificationLog.ID,
					builder.Values,
					null,
					false,
					true,
					null);

				// Store info about the created log object to the notification
				liveLog.ObjVer = MFUtils.ObjVerString(createdNotification.ObjVer);
			}
			catch (Exception ex)
			{
				// Only the message is kept on LogInfo, while the full exception goes to the event
				// log warning; createdNotification stays null.
				liveLog.Error = ex.Message;
				SysUtils.ReportWarningToEventLog(
					QMSCore.EventSourceId,
					"Unable to create notification log for " +
					$"Target:{notification.Target}, Rule:{notification.Rule}.",
					ex
				);
			}
			// The duration is recorded for both successful and failed attempts.
			liveLog.LogDurationMs = stopwatch.ElapsedMilliseconds;
			return createdNotification;
		}
	}




	public static class NotificationPlaceholders
	{
		/// <summary>
		/// The settings combine the default command providers with a static provider named RULE
		/// whose context holds ruleEx, so templates can refer to the rule object under that name. A
		/// null ruleEx is still added to the context.
		/// </summary>
		public static PlaceholderTemplateSettings GetSettings(ObjVerEx ruleEx = null)
		{
			var settings = new PlaceholderTemplateSettings() { CommandProviders = CommandProviders.GetDefaultProviders() };

			var providerName = "RULE";
			var context = new ObjectContext();
			context.Add(ruleEx);
			var ruleProvider = new StaticContextPlaceholderProvider(providerName, context);
			settings.CommandProviders.Add(ruleProvider);
			return settings;
		}
	}

}
