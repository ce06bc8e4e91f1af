/*
 * Supplies configuration value options, one for each time zone installed on the system. Each
 * option shows the zone's display name and stores its Id; the request context is not used.
 */
using System;
using System.Collections.Generic;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.JsonEditor;

namespace CyviRel.ComplianceKit.Common
{
	public class TimeZoneOptions : IStableValueOptionsProvider
	{
		public IEnumerable<ValueOption> GetOptions(IConfigurationRequestContext context)
		{
			IEnumerable<TimeZoneInfo> systemTimeZones = TimeZoneInfo.GetSystemTimeZones();
			foreach (TimeZoneInfo timeZoneInfo in systemTimeZones)
			{
				yield return new ValueOption
				{
					Label = timeZoneInfo.DisplayName,
					Value = timeZoneInfo.Id
				};
			}
		}
	}
}
