using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using CyviRel.ComplianceKit.Common;
using CyviRel.VAF.Configuration;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
    /// <summary>
    /// Data structure for the configuration of the advanced notifications
    /// vault application.
    /// </summary>
    [DataContract(Namespace = "")]
    [JsonConfEditor(HelpTextResourceId = "AdvancedNotifications_cAdvancedNotificationsConfiguration_HelpText")]
    public class AdvancedNotificationsConfiguration : ComplianceKitBasicConfiguration
    {
        /// <summary>
        /// The TaskpaneCommandButtonCaption
        /// </summary>
        [DataMember(Order = 2)]
        [JsonConfEditor(
            IsRequired = true,
            HelpTextResourceId = "AdvancedNotifications_cAdvancedNotificationsConfiguration_pTaskpaneCommandButtonCaption_HelpText",
            Label = "$$AdvancedNotifications_cAdvancedNotificationsConfiguration_pTaskpaneCommandButtonCaption_Label")]
        public TranslatableContent TaskpaneCommandButtonCaption { get; set; }

        /// <summary>
        /// The process asynchronous
        /// </summary>
        [DataMember(Order = 3)]
        [JsonConfEditor(
            HelpTextResourceId = "AdvancedNotifications_cAdvancedNotificationsConfiguration_pProcessAsync_HelpText",
            Label = "$$AdvancedNotifications_cAdvancedNotificationsConfiguration_pProcessAsync_Label",
            DefaultValue = false
        )]
        public bool ProcessAsync { get; set; }

        /// <summary>
        /// The DebugMode on/off switch. If true, recipients will be logged during a batch processing.
        /// </summary>
        [DataMember(Order = 4)]
        [JsonConfEditor(
            HelpTextResourceId = "AdvancedNotifications_cAdvancedNotificationsConfiguration_pDebugMode_HelpText",
            Label = "$$AdvancedNotifications_cAdvancedNotificationsConfiguration_pDebugMode_Label",
            DefaultValue = false
        )]
        public bool DebugMode { get; set; }

        /// <summary>
        /// The on/off switch to enable logic logging.
        /// </summary>
        [DataMember(Order = 5)]
        [JsonConfEditor(
            HelpTextResourceId = "AdvancedNotifications_cAdvancedNotificationsConfiguration_pEnableLogging_HelpText",
            Label = "$$AdvancedNotifications_cAdvancedNotificationsConfiguration_pEnableLogging_Label",
            DefaultValue = false
        )]
        public bool EnableLogging { get; set; }

        /// <summary>
        /// The on/off switch to enable & disable caching.
        /// </summary>
        [DataMember(Order = 6)]
        [JsonConfEditor(
            HelpTextResourceId = "AdvancedNotifications_cAdvancedNotificationsConfiguration_pCachingEnabled_HelpText",
            Label = "$$AdvancedNotifications_cAdvancedNotificationsConfiguration_pCachingEnabled_Label",
            DefaultValue = false
        )]
        public bool CachingEnabled { get; set; }

        /// <summary>
        /// Gets the "daily check date time" property.
        /// </summary>
        internal DateTime DailyCheckDateTime
        {
            get
            {
                DateTime result;
                // TryParseExact with "H:mm:ss" takes one- or two-digit hours, matching
                // DailyCheckFormat, which accepts both "7:30:00" and "07:30:00".
                if (
                    !string.IsNullOrEmpty(DailyCheckTime) &&
                    DateTime.TryParseExact(
                        DailyCheckTime,
                        "H:mm:ss",
                        CultureInfo.CurrentUICulture,
                        DateTimeStyles.None,
                        out result))
                {
                    // The parsed time is placed on today's date, so a time already passed rolls to
                    // tomorrow. With the clock at 14:00, "09:00:00" gives tomorrow 09:00 and
                    // "18:00:00" gives today 18:00.
                    return
                        DateTime.Now <= result ?
                        result :
                        result.AddDays(1);
                }
                // An unparsable or empty value is cleared here, so reading this property can
                // change DailyCheckTime as a side effect and later reads keep returning today's
                // midnight.
                DailyCheckTime = string.Empty;
                // Today's date has a zero time of day, so the fallback yields midnight.
                return DateTime.Today;
            }
        }

        /// <summary>
        /// The format to which the daily check time must belong.
        /// </summary>
        internal const string DailyCheckFormat = "^([01][0-9]|[0-9]|2[0-3]):[0-5][0-9]:[0-5][0-9]$";

        /// <summary>
        /// The daily check time.
        /// </summary>
        [DataMember(Order = 7)]
        [JsonConfEditor(
            TypeEditor = "time",
            RegExMask = DailyCheckFormat,
            DefaultValue = "00:00:00",
            HelpTextResourceId = "AdvancedNotifications_cAdvancedNotificationsConfiguration_pDailyCheckTime_HelpText",
            Label = "$$AdvancedNotifications_cAdvancedNotificationsConfiguration_pDailyCheckTime_Label")]
        public string DailyCheckTime { get; set; } = "00:00:00";

        /// <summary>
        /// Time zone to be used to calculate daily check time.
        /// </summary>
        [DataMember(Order = 8)]
        [JsonConfEditor(
            TypeEditor = "options",
            HelpTextResourceId = "AdvancedNotifications_Configuration_TimeZone_HelpText",
            Label = "$$AdvancedNotifications_Configuration_TimeZone_Label")
        ]
        [ValueOptions(typeof(TimeZoneOptions))]
        public string TimeZone { get; set; }


        /// <summary>
        /// Gets daily check time span to be used for batch processing. 
        /// </summary>
        public TimeSpan GetDailyCheckTimeSpan()
        {
            // Only the time of day is kept, so the one-day roll-over above does not change the
            // result: "09:00:00" gives 09:00:00 whether it lands today or tomorrow.
            var dateTime = DailyCheckDateTime;
            return dateTime - dateTime.Date;
        }

        /// <summary>
        /// Gets time zone info object that corresponds to the configured value.
        /// </summary>
        public TimeZoneInfo GetTimeZoneInfo()
        {
            // Blank or whitespace values skip the lookup and use the server's local zone.
            if (!string.IsNullOrWhiteSpace(TimeZone))
            {
                try
                {
                    // The value must be a system time zone identifier; an unknown or malformed id
                    // throws, and the catch turns that into the local-zone fallback.
                    return TimeZoneInfo.FindSystemTimeZoneById(TimeZone);
                }
                catch (Exception)
                {
                    // timezone not found
                }
            }

            // Reached both when no zone is set and when the configured id is not found, so callers
            // always get a non-null zone.
            return TimeZoneInfo.Local;
        }

        /// <summary>
        /// The max seconds that the VAF keeps waiting before checking a condition.
        /// </summary>
        [DataMember(Order = 10)]
        [JsonConfIntegerEditor(
            Min = 5,
            DefaultValue = 15,
            HelpTextResourceId = "MaxPollingIntervalInSeconds_HelpText",
            Label = "$$MaxPollingIntervalInSeconds_Label")]
        public int MaxPollingIntervalInSeconds { get; set; } = 15;

        /// <summary>
        /// The MaxConcurrentBatches property. This property is no longer used and is obsolete.
        /// </summary>
        [DataMember(Order = 11)]
        [JsonConfIntegerEditor(
            Min = 1,
            Max = 100,
            DefaultValue = 5,
            Hidden = true,
            HelpTextResourceId = "MaxConcurrentBatches_HelpText",
            Label = "$$MaxConcurrentBatches_Label")]
        [Obsolete("New Task Manager does not process tasks in batches.")]
        public int MaxConcurrentBatches { get; set; } = 5;

        /// <summary>
        /// The maximum concurrent jobs.
        /// </summary>
        [DataMember(Order = 12)]
        [JsonConfIntegerEditor(
            Min = 5,
            Max = 100,
            DefaultValue = 5,
            HelpTextResourceId = "MaxConcurrentJobs_HelpText",
            Label = "$$MaxConcurrentJobs_Label")]
        public int MaxConcurrentJobs { get; set; } = 5;

        /// <summary>
        /// Include footer in email?
        /// </summary>
        [DataMember(Order = 8)]
        [JsonConfEditor(
            HelpTextResourceId = "AdvancedNotifications_cAdvancedNotificationsConfiguration_pIncludeFooter_HelpText",
            Label = "$$AdvancedNotifications_cAdvancedNotificationsConfiguration_pIncludeFooter_Label",
            DefaultValue = false
        )]
        public bool IncludeFooter { get; set; }

        /// <summary>
        /// Footer text.
        /// </summary>
        [DataMember(Order = 9)]
        [JsonConfEditor(
            TypeEditor = "placeholderText",
            HelpTextResourceId = "AdvancedNotifications_cAdvancedNotificationsConfiguration_pFooterText_HelpText",
            Label = "$$AdvancedNotifications_cAdvancedNotificationsConfiguration_pFooterText_Label",
            Options = "{ \"environment\": \"advancedNotifications\" }"
        )]
        public string FooterText { get; set; }


        /// <summary>
        /// Hidden from the editor and defaults to false, so it only takes effect when set directly
        /// in the stored configuration.
        /// </summary>
        [DataMember(Order = 13)]
        [JsonConfEditor(DefaultValue = false, Hidden = true)]
        public bool SimulateSending { get; set; }

        /// <summary>
        /// Extension methods registered for advanced Notifications
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 99)]
        [JsonConfEditor(Hidden = true)]
        public List<string> ExtensionMethods { get; set; }
    }
}
