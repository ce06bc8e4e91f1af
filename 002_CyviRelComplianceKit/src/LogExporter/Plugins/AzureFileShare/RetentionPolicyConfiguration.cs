/*
 * Holds a named expiry period, set as separate minute, hour, day, month and year counts that
 * default to zero and are serialized as data contract members in a fixed order for the
 * configuration editor. GetExpiryDate turns these counts into a concrete time by adding each one
 * to a given base date. The shared access policy configuration types derive from this class and
 * override its Name.
 */
namespace CyviRel.ComplianceKit.LogExporter.Plugins.AzureFileShare
{
	using System;
	using System.Runtime.Serialization;
	
	using CyviRel.ComplianceKit.Resources;
	using CyviRel.VAF.Configuration;
	using CyviRel.VAF.Configuration.Logging.NLog.ConfigurationTemplate;
	using CyviRel.VAF.Configuration.Logging.NLog.ConfigurationTemplate.TestMessageSenders;
	using CyviRel.VAF.Configuration.Validation;

	/// <summary>
	/// A retention policy configuration block.
	/// </summary>
	[DataContract]
	[JsonConfEditor(
		Label = "$$LogExporter_cRetentionPolicyConfiguration_Label",
		HelpTextResourceId = "LogExporter_cRetentionPolicyConfiguration_HelpText",
		NameMember = nameof(Name))]
	public class RetentionPolicyConfiguration
	{
		/// <summary>
		/// The name of the shared access policy that is created or removed on SharedAccessPolicyName service.
		/// </summary>
		[JsonConfEditor(
			Label = "$$LogExporter_cRetentionPolicyConfiguration_pName_Label",
			HelpTextResourceId = "LogExporter_cRetentionPolicyConfiguration_pName_HelpText")]
		[DataMember(Order = 0)]
		public virtual string Name { get; set; }

		/// <summary>
		/// Optional minutes for expiration
		/// </summary>
		[JsonConfEditor(
			Label = "$$LogExporter_cRetentionPolicyConfiguration_pMinutes_Label",
			HelpTextResourceId = "LogExporter_cRetentionPolicyConfiguration_ExpiresAfter_HelpText",
			DefaultValue = 0)]
		[DataMember(Order = 2)]
		public int Minutes { get; set; }

		/// <summary>
		/// Optional hours for expiration
		/// </summary>
		[JsonConfEditor(
			Label = "$$LogExporter_cRetentionPolicyConfiguration_pHours_Label",
			HelpTextResourceId = "LogExporter_cRetentionPolicyConfiguration_ExpiresAfter_HelpText",
			DefaultValue = 0)]
		[DataMember(Order = 3)]
		public int Hours { get; set; }

		/// <summary>
		/// Optional days for expiration
		/// </summary>
		[JsonConfEditor(
			Label = "$$LogExporter_cRetentionPolicyConfiguration_pDays_Label",
			HelpTextResourceId = "LogExporter_cRetentionPolicyConfiguration_ExpiresAfter_HelpText",
			DefaultValue = 0)]
		[DataMember(Order = 4)]
		public int Days { get; set; }

		/// <summary>
		/// Optional months for expiration
		/// </summary>
		[JsonConfEditor(
			Label = "$$LogExporter_cRetentionPolicyConfiguration_pMonths_Label",
			HelpTextResourceId = "LogExporter_cRetentionPolicyConfiguration_ExpiresAfter_HelpText",
			DefaultValue = 0)]
		[DataMember(Order = 5)]
		public int Months { get; set; }

		/// <summary>
		/// Optional years for expiration
		/// </summary>
		[JsonConfEditor(
			Label = "$$LogExporter_cRetentionPolicyConfiguration_pYears_Label",
			HelpTextResourceId = "LogExporter_cRetentionPolicyConfiguration_ExpiresAfter_HelpText",
			DefaultValue = 0)]
		[DataMember(Order = 6)]
		public int Years { get; set; }

		
		/// <summary>
		/// Adds the counts in the order minutes, hours, days, months, years; if all are zero it
		/// returns baseDate unchanged, and negative counts move the result earlier.
		/// </summary>
		public DateTime GetExpiryDate(DateTime baseDate)
		{
			var retVal = baseDate;
			retVal = retVal.AddMinutes(Minutes);
			retVal = retVal.AddHours(Hours);
			// Days are added before months, and the order matters near month ends: from day 30 of
			// a 30-day month, Days = 1 and Months = 1 give day 1 two months on, while adding
			// months first would give day 31 of the next month if it has 31 days.
			retVal = retVal.AddDays(Days);
			retVal = retVal.AddMonths(Months);
			retVal = retVal.AddYears(Years);

			// If any step's result falls outside the DateTime range, that step throws
			// ArgumentOutOfRangeException, and the exception is not caught here.
			return retVal;
		}
	}
}
