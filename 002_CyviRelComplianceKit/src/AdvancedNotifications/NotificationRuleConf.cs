/*
 * Holds the editable configuration of one notification rule and its recipients, serialized by data
 * contract and described to the configuration editor through attributes. It round-trips with the
 * rule object: NotificationRule.AsRuleConf reads a vault object into this form, and
 * AsNewPropertyValues turns it back into property values, with ToLookups converting recipient
 * identifiers into lookups. Initialize checks the required texts and resolves recipient
 * identifiers against the vault. Equals compares two configurations field by field and hands
 * recipients to NotificationRuleRecipientsConf.Equals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Validation;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRelAPI;
using CyviRel.ComplianceKit.Resources;
using Newtonsoft.Json;
using System.Resources;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
	[DataContract]
	[JsonConfEditor(NameMember = nameof(Name))]
    public class NotificationRuleConf : IEquatable<NotificationRuleConf>, IConfiguration
    {
		[DataMember(Order = 1, EmitDefaultValue = false)]
		[JsonConfEditor(IsRequired = true, ClearOnCopy = true, Label = "Rule Name")]
		public string Name { get; set; }

		/// <summary>
		/// With EmitDefaultValue false, an ObjectId of 0 is left out of the serialized form; the
		/// editor hides it and marks it to be cleared when a rule is copied.
		/// </summary>
		[DataMember(Order = 2, EmitDefaultValue = false)]
		[JsonConfEditor(ClearOnCopy = true, Hidden = true)]
		public int ObjectId { get; set; }

		[DataMember(Order = 2)]
		[JsonConfEditor(HelpTextResourceId = nameof(TextResources.AdvancedNotifications_cNotificationRuleConf_pEnabled_HelpText), Label = "Enabled", DefaultValue = false)]
		public bool Enabled { get; set; }

		[DataMember(Order = 3, EmitDefaultValue = false)]
		[JsonConfEditor(HelpTextResourceId = nameof(TextResources.AdvancedNotifications_cNotificationRuleConf_pSubject_HelpText), Label = "Message Subject", IsRequired = true, TypeEditor = "placeholderText", UsesAdapter = true)]
		public string Subject { get; set; }

		[DataMember(Order = 4, EmitDefaultValue = false)]
		[JsonConfEditor(HelpTextResourceId = nameof(TextResources.AdvancedNotifications_cNotificationRuleConf_pBody_HelpText), Label = "Message Body", IsRequired = true, TypeEditor = "placeholderText", UsesAdapter = true)]
		public string Body { get; set; }

		[DataMember(Order = 5)]
		[JsonConfEditor(HelpTextResourceId = nameof(TextResources.AdvancedNotifications_cNotificationRuleConf_pRecipients_HelpText), Label = "Message Recipients", IsRequired = true)]
		public NotificationRuleRecipientsConf Recipients { get; set; }

		[DataMember(Order = 6)]
		[JsonConfEditor(HelpTextResourceId = nameof(TextResources.AdvancedNotifications_cNotificationRuleConf_pRequireStateChange_HelpText), Label = "Require State Change", DefaultValue = false)]
		public bool RequireStateChange { get; set; }

		/// <summary>
		/// Required only while the rule is enabled, through RequireWhenRuleEnabledCondition below;
		/// a disabled rule may leave it empty.
		/// </summary>
		[DataMember(Order = 7, EmitDefaultValue = false)]
		[JsonConfSearchConditionsJAEditor(HelpTextResourceId = nameof(TextResources.AdvancedNotifications_cNotificationRuleConf_pFilterConditions_HelpText), Label = "Filter Conditions")]
		[RequireWhen(typeof(RequireWhenRuleEnabledCondition))]
		public SearchConditionsJA FilterConditions { get; set; }

		[DataMember(Order = 8)]
		[JsonConfEditor(HelpTextResourceId = nameof(TextResources.AdvancedNotifications_cNotificationRuleConf_pProcessAsync_HelpText), Label = "Process Async", DefaultValue = false)]
		public bool ProcessAsync { get; set; }

		[DataMember(Order = 9)]
		[JsonConfEditor(HelpTextResourceId = nameof(TextResources.AdvancedNotifications_cNotificationRuleConf_pDailyCheck_HelpText), Label = "Daily Check", DefaultValue = false)]
		public bool DailyCheck { get; set; }


		/// <summary>
		/// Formats the rule's identifier as "(type-id)", e.g. an ObjectId of 5 gives "(T-5)" where
		/// T is the notification rule object type ID; it is excluded from serialization.
		/// </summary>
		[IgnoreDataMember]
		public string ObjIdStr => $"({AdvancedNotificationsStructure.Objects.NotificationRule.ID}-{ObjectId})";




        /// <summary>
        /// States the same rule twice: JsPath has the editor require the field when its sibling
        /// Enabled entry is true, and IsRequired checks Enabled on the configuration object itself,
        /// which must be a NotificationRuleConf or the cast throws.
        /// </summary>
        private class RequireWhenRuleEnabledCondition : IConditionalRequirement
        {
            public string Description => TextResources.cRequireWhenEnabledCondition_Description;

            public string JsPath => ".parent{ ._children{ .key == 'Enabled' && .value == true } }";

            public bool IsRequired(object conf)
            {
                return ((NotificationRuleConf)conf).Enabled;
            }
        }

        /// <summary>
        /// Throws ArgumentException on the first missing Name, Subject or Body, in that order,
        /// before any vault call is made. Recipient identifiers are then resolved as value list
        /// items; null entries are skipped, and a null Recipients or null list is passed over
        /// because the lifted comparison with 0 is false.
        /// </summary>
        public void Initialize(Vault vault)
        {
            if (String.IsNullOrWhiteSpace(Name))
                throw new ArgumentException("Name is required for a notification rule.");

            if (String.IsNullOrWhiteSpace(Subject))
                throw new ArgumentException("Subject is required for a notification rule.");

            if (String.IsNullOrWhiteSpace(Body))
                throw new ArgumentException("Body is required for a notification rule.");

            if (Recipients?.NoticationGroups?.Count > 0)
            {
                foreach (var id in Recipients.NoticationGroups)
                    id?.Resolve(vault, typeof(ValueListItem), false);
            }

            if (Recipients?.IndividualUsers?.Count > 0)
            {
                foreach (var id in Recipients?.IndividualUsers)
                    id?.Resolve(vault, typeof(ValueListItem), false);
            }
        }

        /// <summary>
        /// Returns false at the first differing field. Filter conditions are compared by their JSON
        /// text, so two null filters compare equal because both sides yield null.
        /// </summary>
        public bool Equals(NotificationRuleConf other)
		{
			if (other == null)
				return false;

            if (this.Enabled != other.Enabled)
                return false;

			if (this.ObjectId != other.ObjectId)
				return false;

			if (this.Name != other.Name)
				return false;

			if (this.Subject != other.Subject)
				return false;

			if (this.Body != other.Body)
				return false;

            if (this.RequireStateChange != other.RequireStateChange)
                return false;

            if (this.ProcessAsync != other.ProcessAsync)
                return false;

            if (this.DailyCheck != other.DailyCheck)
                return false;

            if (this.FilterConditions?.ToJson() != other.FilterConditions?.ToJson())
                return false;

            // A null Recipients equals only another null; otherwise the comparison goes to
            // NotificationRuleRecipientsConf.Equals, which returns false for a null argument.
            if (this.Recipients == null ? other.Recipients != null : !this.Recipients.Equals(other.Recipients))
                return false;

            return true;
		}

        /// <summary>
        /// Mirrors the reads in NotificationRule.AsRuleConf, writing the title, flags, templates,
        /// recipients and filter JSON; ObjectId is not written. A null Recipients still sets each
        /// recipient property, with a null value.
        /// </summary>
        public PropertyValues AsNewPropertyValues()
        {
            var pvs = new PropertyValues();
            
            pvs.SetProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle, MFDataType.MFDatatypeText, Name);

            pvs.SetProperty(AdvancedNotificationsStructure.Properties.Enabled, MFDataType.MFDatatypeBoolean, Enabled);

            pvs.SetProperty(AdvancedNotificationsStructure.Properties.SubjectTemplate, MFDataType.MFDatatypeMultiLineText, Subject);

            pvs.SetProperty(AdvancedNotificationsStructure.Properties.BodyTemplate, MFDataType.MFDatatypeMultiLineText, Body);

            pvs.SetProperty(AdvancedNotificationsStructure.Properties.ReferenceTree, MFDataType.MFDatatypeMultiLineText, Recipients?.Metadata);

            pvs.SetProperty(AdvancedNotificationsStructure.Properties.IndividualRecipients, MFDataType.MFDatatypeMultiSelectLookup, ToLookups(Recipients?.IndividualUsers));
            
            pvs.SetProperty(AdvancedNotificationsStructure.Properties.NotificationGroups, MFDataType.MFDatatypeMultiSelectLookup, ToLookups(Recipients?.NoticationGroups));

            pvs.SetProperty(AdvancedNotificationsStructure.Properties.ExternalEmailAddresses, MFDataType.MFDatatypeMultiLineText, Recipients?.Externals);

            pvs.SetProperty(AdvancedNotificationsStructure.Properties.RequireStateChange, MFDataType.MFDatatypeBoolean, RequireStateChange);

            pvs.SetProperty(AdvancedNotificationsStructure.Properties.ProcessAsync, MFDataType.MFDatatypeBoolean, ProcessAsync);

            pvs.SetProperty(AdvancedNotificationsStructure.Properties.DailyCheck, MFDataType.MFDatatypeBoolean, DailyCheck);

            // Null filter conditions store a null value, which NotificationRule.GetFilters reads
            // back as no filters.
            var fc = FilterConditions != null ? JsonConvert.SerializeObject(FilterConditions) : null;
            pvs.SetProperty(AdvancedNotificationsStructure.Properties.FilterConditions, MFDataType.MFDatatypeMultiLineText, fc);

            return pvs;
        }

        /// <summary>
        /// Returns null for a null input; null entries are skipped, and an empty input gives an
        /// empty Lookups. Each lookup takes its object type from ObjID.Type and its item from ID.
        /// </summary>
        public Lookups ToLookups(IEnumerable<MFIdentifier> identifiers)
        {
            if (identifiers == null)
                return null;

            Lookups lkps = new Lookups();

            foreach(var id in identifiers)
            {
                if (id == null)
                    continue;
                Lookup lkp = new Lookup();
                lkp.ObjectType = id.ObjID.Type;
                lkp.Item = id.ID;
                lkps.Add(-1, lkp);
            }

            return lkps;
        }


        ResourceManager IConfiguration.ResourceManager => TextResources.ResourceManager;

        string IConfiguration.ConfigurationId { get; set; }

        /// <summary>
        /// Always reports valid; the checks here live in Initialize and in the editor attributes
        /// such as IsRequired and RequireWhen.
        /// </summary>
        bool IConfiguration.Valid()
        {
            return true;
        }
    }

	/// <summary>
	/// Groups the recipient sources of a rule: placeholder-based metadata text, value list
	/// identifiers for groups and users, and free-text external addresses.
	/// </summary>
	[DataContract]
	public class NotificationRuleRecipientsConf : IEquatable<NotificationRuleRecipientsConf>
	{
		[DataMember(Order = 1, EmitDefaultValue = false)]
		[JsonConfEditor(HelpTextResourceId = nameof(TextResources.AdvancedNotifications_cNotificationRuleRecipientsConf_pMetadata), Label = "Metadata-based", TypeEditor = "placeholderText", UsesAdapter = true)]
		public string Metadata { get; set; }

		[DataMember(Order = 2, EmitDefaultValue = false)]
		[JsonConfEditor(HelpTextResourceId = nameof(TextResources.AdvancedNotifications_cNotificationRuleRecipientsConf_pNotificationGroups), Label = "Notification Groups")]
		[MFValueListItem(ValueList = "M-Files.AdvancedNotifications.NotificationGroup", AllowEmpty = true)]
		public List<MFIdentifier> NoticationGroups { get; set; }

		[DataMember(Order = 3, EmitDefaultValue = false)]
		[JsonConfEditor(HelpTextResourceId = nameof(TextResources.AdvancedNotifications_cNotificationRuleRecipientsConf_pIndividualUsers), Label = "Individual Users")]
		[MFValueListItem(ValueList = "M-Files.AdvancedNotifications.Person", AllowEmpty = true)]
		public List<MFIdentifier> IndividualUsers { get; set; }

		[DataMember(Order = 3, EmitDefaultValue = false)]
		[JsonConfEditor(HelpTextResourceId = nameof(TextResources.AdvancedNotifications_cNotificationRuleRecipientsConf_pExternals), Label = "Externals")]
		public string Externals { get; set; }




		/// <summary>
		/// Lists are compared in order and by ID only, so the same users in a different order count
		/// as different. A null list and an empty list differ: null?.Count is null while the empty
		/// list's Count is 0. Two null lists pass because both counts are null and the loop runs
		/// zero times.
		/// </summary>
		public bool Equals(NotificationRuleRecipientsConf other)
		{
			if (other == null)
				return false;

			if (this.Metadata != other.Metadata)
				return false;

			if (this.Externals != other.Externals)
				return false;

			if (this.IndividualUsers?.Count != other.IndividualUsers?.Count)
			{
				return false;
			}
			else
			{
				for (int i = 0; i < (IndividualUsers?.Count ?? 0); i++)
				{
					if (this.IndividualUsers[i]?.ID != other.IndividualUsers[i]?.ID)
						return false;
				}
			}

			if (this.NoticationGroups?.Count != other.NoticationGroups?.Count)
			{
				return false;
			}
			else
			{
				for (int i = 0; i < (NoticationGroups?.Count ?? 0); i++)
				{
					if (this.NoticationGroups[i]?.ID != other.NoticationGroups[i]?.ID)
						return false;
				}
			}

			return true;
		}
	}
}
