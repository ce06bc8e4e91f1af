/*
 * Turns the distance between a time and now, or a given reference time, into a rounded phrase such
 * as so many units ago or in, using localized unit names and formats. Units are tried from year
 * down to second. Each unit applies once the distance exceeds a fraction of it, so 55 seconds
 * already reads as one minute, and the HTML variant wraps the phrase with the exact time as a
 * tooltip.
 */
using CyviRel.ComplianceKit.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;

namespace CyviRel.ComplianceKit.Common
{
    public static class FuzzyTime
    {
        private class UnitDef
        {
            public string NameSingular { get; }
            public string NamePlural { get; }
            public int ValueInSeconds { get; }
            public double MinSizeSeconds { get; }

            public UnitDef(string nameSingular, string namePlural, int valueInSeconds, double minSizeRatio)
            {
                NameSingular = nameSingular;
                NamePlural = namePlural;
                ValueInSeconds = valueInSeconds;
                MinSizeSeconds = Math.Floor(valueInSeconds * minSizeRatio);
            }
        }

        /// <summary>
        /// Ordered largest first because the first unit whose threshold is passed wins; the
        /// thresholds are about 355 days, 28 days, 5 days, 18 hours, 50 minutes, 50 seconds and 1
        /// second.
        /// </summary>
        private static List<UnitDef> units = new List<UnitDef>()
        {
            new UnitDef(TextResources.FuzzyTime_Year, TextResources.FuzzyTime_Years, 60 * 60 * 24 * 365, 355f / 365f),
            new UnitDef(TextResources.FuzzyTime_Month, TextResources.FuzzyTime_Months, 60 * 60 * 24 * 30, 28f / 30f),
            new UnitDef(TextResources.FuzzyTime_Week, TextResources.FuzzyTime_Weeks, 60 * 60 * 24 * 7, 5f / 7f),
            new UnitDef(TextResources.FuzzyTime_Day, TextResources.FuzzyTime_Days, 60 * 60 * 24, 18f / 24f),
            new UnitDef(TextResources.FuzzyTime_Hour, TextResources.FuzzyTime_Hours, 60 * 60, 50f / 60f),
            new UnitDef(TextResources.FuzzyTime_Minute, TextResources.FuzzyTime_Minutes, 60, 50f / 60f),
            new UnitDef(TextResources.FuzzyTime_Second, TextResources.FuzzyTime_Seconds, 1, 1.0),
        };

        public static string ToFuzzyTimeString(this DateTime dateTime, DateTime? calculateFrom = null)
        {
            DateTime utcTime = dateTime.ToUniversalTime();
            DateTime utcNow = calculateFrom?.ToUniversalTime() ?? DateTime.UtcNow;

            bool past = utcTime < utcNow;

            double secondsFromNow = Math.Abs((utcNow - utcTime).TotalSeconds);

            UnitDef unit = units.FirstOrDefault(u => secondsFromNow > u.MinSizeSeconds);

            // Only reached when the distance is at most about one second, below every threshold.
            if (unit == null)
            {
                if (past)
                    return TextResources.FuzzyTime_JustNow;
                else
                    return TextResources.FuzzyTime_RightNow;
            }

            double value = Math.Floor(secondsFromNow / unit.ValueInSeconds);

            // Rounds up when the remainder passes the unit threshold: 20 days is 1728000 s, which
            // passes the week threshold and floors to 2 weeks, but it exceeds about 2 × 604800 +
            // 432000, so it becomes 3 weeks; 90 minutes floors to 1 hour and stays there.
            if (secondsFromNow > (value * unit.ValueInSeconds) + unit.MinSizeSeconds) value++;

            return string.Format(past ? TextResources.FuzzyTime_FormatAgo : TextResources.FuzzyTime_FormatIn, value, value == 1 ? unit.NameSingular : unit.NamePlural);
        }

        public static string ToFuzzyTimeHtml(this DateTime dateTime, DateTime? calculateFrom = null)
        {
            string exactTime = dateTime.ToString("MMM dd, yyyy HH:mm:ss zzz");
            string fuzzyTime = dateTime.ToFuzzyTimeString(calculateFrom);
            return $"<span title=\"{exactTime}\" style=\"font-weight:600;\">{SecurityElement.Escape(fuzzyTime)}</span>";
        }
    }
}
