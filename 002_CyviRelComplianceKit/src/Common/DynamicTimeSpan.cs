/*
 * Describes a span as a count of days, weeks, months, years or weekdays, whose length in calendar
 * days depends on where it starts. Add and Subtract both go through CalculateDate, and Subtract
 * does so by negating the count. MinimumDays and MaximumDays give the shortest and longest length
 * in calendar days. IsAlwaysShorterThan compares those bounds when the two spans use different
 * units.
 */
using CyviRel.VAF.Common;
using System;

namespace CyviRel.ComplianceKit.Common
{
    public class DynamicTimeSpan
    {
        /// <summary>
        /// Months and years vary in length, so MinimumDays uses 28 and 365 while MaximumDays uses
        /// 31 and 366; a week is a fixed 7 in both.
        /// </summary>
        const int MINIMUM_DAYS_IN_MONTH = 28;
        const int MINIMUM_DAYS_IN_YEAR = 365;
        const int DAYS_IN_WEEK = 7;
        const int MAXIMUM_DAYS_IN_MONTH = 31;
        const int MAXIMUM_DAYS_IN_YEAR = 366;

        public static DateTime Add(DateTime dateTime, DynamicTimeSpan timeSpan)
        {
            return CalculateDate(dateTime, timeSpan.Unit, timeSpan.Value);
        }

        public static DateTime Subtract(DateTime dateTime, DynamicTimeSpan timeSpan)
        {
            return CalculateDate(dateTime, timeSpan.Unit, -1 * timeSpan.Value);
        }

        private static DateTime CalculateDate(DateTime dateTime, TimeUnit unit, int difference)
        {
            var result = dateTime;
            switch (unit)
            {
                case TimeUnit.Days:
                    result = result.AddDays(difference);
                    break;
                case TimeUnit.Months:
                    // AddMonths clamps to the end of the target month, so January 31 plus 1 month
                    // lands on the last day of February.
                    result = result.AddMonths(difference);
                    break;
                case TimeUnit.Weeks:
                    {
                        result = result.AddDays(difference * DAYS_IN_WEEK);
                        break;
                    }
                case TimeUnit.Years:
                    {
                        result = result.AddYears(difference);
                        break;
                    }
                case TimeUnit.Weekdays:
                    result = MFUtils.AddWeekDays(result, difference);
                    break;
                // Weeks become 7 days each and Weekdays are handed to MFUtils.AddWeekDays. A unit
                // not listed throws here, whereas MinimumDays and MaximumDays return 0 for it.
                default:
                    throw new System.ArgumentException("unit");
            }

            return result;
        }

        public int Value { get; set; }

        public TimeUnit Unit { get; set; }

        /// <summary>
        /// Upper bound in calendar days. For Weekdays, each started block of five weekdays is
        /// allowed a two-day weekend.
        /// </summary>
        public int MaximumDays
        {
            get
            {
                var maximumDays = 0;
                switch (Unit)
                {
                    case TimeUnit.Days:
                        maximumDays = Value;
                        break;
                    case TimeUnit.Months:
                        {
                            maximumDays = Value * MAXIMUM_DAYS_IN_MONTH;
                            break;
                        }
                    case TimeUnit.Weeks:
                        {
                            maximumDays = Value * DAYS_IN_WEEK;
                            break;
                        }
                    case TimeUnit.Years:
                        {
                            maximumDays = Value * MAXIMUM_DAYS_IN_YEAR;
                            break;
                        }
                    case TimeUnit.Weekdays:
                        int maxCalendarDays = 0;
                        // Lets see how many weeks we need to have that many weekdays.
                        if (Value > 0)
                        {
                            // w is Value/5 rounded up: Value 5 gives 5 + 2 = 7 days and Value 6
                            // gives 6 + 4 = 10. A Value of 0 or less skips this block and leaves
                            // 0.
                            var w = ((Value - 1) / 5) + 1;

                            // Bear in mind that business weeks have 5 business days.
                            maxCalendarDays = Value + (2 * w);
                        }
                        maximumDays = maxCalendarDays;
                        break;
                }

                return maximumDays;
            }
        }

        public int MinimumDays
        {
            get
            {
                var minimumDays = 0;
                switch (Unit)
                {
                    case TimeUnit.Days:
                        minimumDays = Value;
                        break;
                    case TimeUnit.Months:
                        {
                            minimumDays = Value * MINIMUM_DAYS_IN_MONTH;
                            break;
                        }
                    case TimeUnit.Weeks:
                        {
                            minimumDays = Value * DAYS_IN_WEEK;
                            break;
                        }
                    case TimeUnit.Years:
                        {
                            minimumDays = Value * MINIMUM_DAYS_IN_YEAR;
                            break;
                        }
                    case TimeUnit.Weekdays:
                        int minCalendarDays;

                        // Minimum amount of full business weeks
                        var weeks = Value / 5;

                        // Bear in mind that business weeks have 5 business days.
                        minCalendarDays = Value + (2 * weeks);

                        minimumDays = minCalendarDays;
                        break;
                }

                return minimumDays;
            }
        }

        public DynamicTimeSpan(int interval, TimeUnit timeUnit)
        {
            Unit = timeUnit;
            Value = interval;
        }

        /// <summary>
        /// Spans with the same unit compare their counts directly. Otherwise this span's longest
        /// length must be below the other's shortest, so 3 Weeks (21) is shorter than 1 Month (28)
        /// but 4 Weeks (28) is not. A null argument throws.
        /// </summary>
        public bool IsAlwaysShorterThan(DynamicTimeSpan otherPeriod)
        {
            if (otherPeriod == null)
                throw new ArgumentNullException("otherPeriod");

            if (Unit == otherPeriod.Unit)
                return Value < otherPeriod.Value;
            else
                return MaximumDays < otherPeriod.MinimumDays;
        }
    }
}
