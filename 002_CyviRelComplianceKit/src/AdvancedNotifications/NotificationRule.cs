/*
 * Wraps a vault object version that defines a notification rule and answers questions about it by
 * reading its properties: whether it is usable at all, whether it suits daily or triggered
 * processing, and whether a given target may be processed under it. IsValid is the shared gate
 * that IsValidDailyRule and IsValidTriggerRule build on. The template, recipient and filter
 * getters read raw property text, and AsRuleConf gathers them into a NotificationRuleConf, the
 * editable configuration form of the same rule.
 */
using System;
using System.Linq;
using CyviRelAPI;
using CyviRel.VAF.Common;
using Newtonsoft.Json;
using CyviRel.VAF.Core;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRel.VAF.Placeholders;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
    public class NotificationRule : NotificationObjectWrapper
    {
		public NotificationRule(ObjVerEx objVerEx) : base(objVerEx)
		{
		}

		protected NotificationRule()
		{
		}

		public virtual bool IsDeleted()
		{
			return ObjVerEx.IsDeleted;
		}

		public virtual bool HasCorrectObjTypeAndClass()
		{
			return ObjVerEx.Type == AdvancedNotificationsStructure.Objects.NotificationRule.ID && ObjVerEx.Class == AdvancedNotificationsStructure.Classes.NotificationRule.ID;
		}

		public virtual bool IsEnabled()
		{
			return ObjVerEx.HasPropertyFlag(AdvancedNotificationsStructure.Properties.Enabled);
		}

		public virtual bool ThisVersionCheckedOut()
		{
			return ObjVerEx.Info.ThisVersionCheckedOut;
		}

		/// <summary>
		/// Unlike ThisVersionCheckedOut, this reports whether the object is checked out at all;
		/// IsValid does not consult it, so a rule with another version checked out can still count
		/// as valid.
		/// </summary>
		public virtual bool IsCheckedOut()
		{
			return ObjVerEx.Info.ObjectCheckedOut;
		}

		/// <summary>
		/// The type and class check runs first and short-circuits, so an object of another kind is
		/// rejected before its flags are read.
		/// </summary>
		public virtual bool IsValid()
		{
			return HasCorrectObjTypeAndClass() && !IsDeleted() && !ThisVersionCheckedOut() && IsEnabled();
		}


		public virtual bool IsDailyCheck()
		{
			return ObjVerEx.HasPropertyFlag(AdvancedNotificationsStructure.Properties.DailyCheck);
		}


		/// <summary>
		/// A rule flagged for both daily check and state change is excluded here, because
		/// RequiresStateChange makes the result false whatever the other flags say.
		/// </summary>
		public virtual bool IsValidDailyRule()
		{
			return IsDailyCheck() && IsValid() && !RequiresStateChange();
		}

		public virtual bool IsValidTriggerRule()
		{
			return IsValid();
		}

		public virtual bool RequiresStateChange()
		{
			return ObjVerEx.HasPropertyFlag(AdvancedNotificationsStructure.Properties.RequireStateChange);
		}

		public virtual bool ProcessAsync()
		{
			return ObjVerEx.HasPropertyFlag(AdvancedNotificationsStructure.Properties.ProcessAsync);
		}

		/// <summary>
		/// Returns null when the filter property is empty or whitespace, so callers must handle a
		/// rule with no filters; malformed JSON makes DeserializeObject throw instead.
		/// </summary>
		public virtual SearchConditionsJA GetFilters()
		{
			var json = GetFilterConditionsJson();

			if (!String.IsNullOrWhiteSpace(json))
			{
				return JsonConvert.DeserializeObject<SearchConditionsJA>(json);
			}

			return null;
		}


    
		public virtual bool TargetCanBeProcessedForRule(NotificationTarget target, bool isDeletionEvent)
		{
			//If the rule targets the target, then return false
			if (target.Type == Type && target.Id == Id)
				return false;

			// With the state-change flag set, only a target that is entering a state during a
			// non-deletion event passes; without it, every target other than the rule object
			// itself passes.
			if (RequiresStateChange())
			{
				if (isDeletionEvent || !target.IsEnteringState())
				{
					return false;
				}
			}

			return true;
		}

		public virtual string GetFilterConditionsJson()
		{
			return ObjVerEx.GetPropertyText(AdvancedNotificationsStructure.Properties.FilterConditions);
		}

		public virtual string GetRecipientPlaceholderTemplate()
		{
			return ObjVerEx.GetPropertyText(AdvancedNotificationsStructure.Properties.ReferenceTree);
		}

		public virtual string GetSubjectTemplate()
		{
			return ObjVerEx.GetPropertyText(AdvancedNotificationsStructure.Properties.SubjectTemplate);
		}

		public virtual string GetBodyTemplate()
		{
			return ObjVerEx.GetPropertyText(AdvancedNotificationsStructure.Properties.BodyTemplate);
		}

		public virtual PlaceholderTemplateSettings GetPlaceholderSettings()
		{
			return NotificationPlaceholders.GetSettings(ObjVerEx);
		}

		/// <summary>
		/// Lookups become identifiers in the "(type-item)" form, e.g. object type 7 and item 12
		/// give "(7-12)"; NotificationRuleConf.Initialize later resolves them against the vault.
		/// </summary>
		public NotificationRuleConf AsRuleConf()
		{
			return new NotificationRuleConf
			{
				ObjectId = ObjVerEx.ID,
				Name = Title,
				Enabled = IsEnabled(),
				Subject = GetSubjectTemplate(),
				Body = GetBodyTemplate(),
				Recipients = new NotificationRuleRecipientsConf
				{
					Metadata = GetRecipientPlaceholderTemplate(),
					Externals = ObjVerEx.GetPropertyText(AdvancedNotificationsStructure.Properties.ExternalEmailAddresses),
					IndividualUsers = ObjVerEx.GetLookupsFromProperty(AdvancedNotificationsStructure.Properties.IndividualRecipients)
						.Select(l => new MFIdentifier($"({l.ObjectType}-{l.Item})")).ToList(),
					NoticationGroups = ObjVerEx.GetLookupsFromProperty(AdvancedNotificationsStructure.Properties.NotificationGroups)
						.Select(l => new MFIdentifier($"({l.ObjectType}-{l.Item})")).ToList(),
				},
				RequireStateChange = RequiresStateChange(),
				DailyCheck = IsDailyCheck(),
				ProcessAsync = ProcessAsync(),
				FilterConditions = GetFilters()
			};
		}
    }
}
