using System;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
    /// <summary>
    ///     Helper class for calculating a daily send schedule that also respects the CheckTime (set with
    ///     CheckTimeHour/CheckTimeMinute) and the TimeZone configuration.
    /// </summary>
    public class DailyNotificationScheduler
    {
        /// <summary>
        /// minInterval is the shortest allowed gap between two runs. maxDelay is how long after the
        /// scheduled time a run may still start.
        /// </summary>
        private readonly TimeSpan minInterval;
        private readonly TimeSpan maxDelay;

        /// <summary>
        ///     The time of day that the daily rules should be checked.
        /// </summary>
        public TimeSpan CheckTime { get; }

        public TimeZoneInfo TimeZone { get; }

        /// <summary>
        /// checkTime must lie in [0h, 24h). Both hour limits must lie in [0, 24); 24 itself is
        /// rejected.
        /// </summary>
        public DailyNotificationScheduler(TimeSpan checkTime, TimeZoneInfo timeZone, int minIntervalHours = 8, int maxDelayHours = 12)
        {
            if (checkTime < TimeSpan.Zero || checkTime >= TimeSpan.FromHours(24)) throw new ArgumentException("Must be between 0 and 24 hours.", nameof(checkTime));
            if (timeZone == null) throw new ArgumentNullException(nameof(timeZone));
            if (minIntervalHours < 0 || minIntervalHours >= 24) throw new ArgumentException("Must be between 0 and 24 hours.", nameof(minIntervalHours));
            if (maxDelayHours < 0 || maxDelayHours >= 24) throw new ArgumentException("Must be between 0 and 24 hours.", nameof(maxDelayHours));

            CheckTime = checkTime;
            TimeZone = timeZone;
            minInterval = TimeSpan.FromHours(minIntervalHours);
            maxDelay = TimeSpan.FromHours(maxDelayHours);
        }

        public DateTime UtcToLocalTime(DateTime dateTime)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(dateTime, TimeZone);
        }

        public DateTime LocalTimeToUtc(DateTime dateTime)
        {
            return TimeZoneInfo.ConvertTimeToUtc(dateTime, TimeZone);
        }

        public DateTime GetCurrentLocalTime(DateTime? utcNow = default)
        {
            return UtcToLocalTime(utcNow ?? DateTime.UtcNow);
        }

        public DateTime GetTodaysRunTimeLocal(DateTime? utcNow = default)
        {
            return GetCurrentLocalTime(utcNow).Date.Add(CheckTime);
        }

        public DateTime CalculateNextScheduledRunTimeLocal(DateTime lastRunUtc, DateTime? utcNow = default)
        {
            var lastRunLocal = UtcToLocalTime(lastRunUtc);
            var nowPlusOneMinuteLocal = GetCurrentLocalTime(utcNow).AddMinutes(1);
            var proposedRunTimeLocal = GetTodaysRunTimeLocal(utcNow);
            // Moves forward one day at a time until the run is at least one minute in the future
            // and minInterval after the last run. Example: check time 06:00, now 07:00, last run
            // today 06:00, minInterval 8h. Today's 06:00 is past, so the result is tomorrow 06:00
            // (24h gap).
            while (proposedRunTimeLocal < nowPlusOneMinuteLocal || proposedRunTimeLocal - lastRunLocal < minInterval)
            {
                proposedRunTimeLocal = proposedRunTimeLocal.AddDays(1);
            }
            return proposedRunTimeLocal;
        }

        public DateTime CalculateNextScheduledRunTimeUtc(DateTime lastRunUtc, DateTime? utcNow = null)
        {
            var localRunTime = CalculateNextScheduledRunTimeLocal(lastRunUtc, utcNow);
            // The day steps are done on local wall-clock time, so the run keeps its local time of
            // day across daylight-saving changes. An ambiguous local time is resolved by
            // ConvertTimeToUtc; an invalid local time is converted with the standard offset.
            if (TimeZone.IsInvalidTime(localRunTime))
            {
                return DateTime.SpecifyKind(localRunTime - TimeZone.GetUtcOffset(localRunTime), DateTimeKind.Utc);
            }
            return LocalTimeToUtc(localRunTime);
        }

        public bool CanRunScheduledDailySendNow(DateTime lastRunUtc, DateTime scheduledTimeUtc, DateTime? utcNow = default)
        {
            var lastRunTimeLocal = UtcToLocalTime(lastRunUtc);
            var now = GetCurrentLocalTime(utcNow);
            var scheduledTimeLocal = UtcToLocalTime(scheduledTimeUtc);

            var hasValidTime = IsValidRuntime(scheduledTimeUtc);

            // We can only run a scheduled daily send task when these conditions are met:
            // - The runtime is valid (ie. it's the correct time of day)
            // - We're not at the scheduled time yet
            // - Time has passed since last runtime (prevent overlapping runtimes)
            // - We're not at the end of the "check time window" yet
            var notAtScheduledTimeYet = scheduledTimeLocal > now;
            var lastDailyRunIsTooRecent = lastRunTimeLocal.Add(minInterval) > now;
            // Example: with a 12h maxDelay, a task scheduled for 06:00 may still run until 18:00
            // local. After that it is skipped.
            var scheduledTimeWindowIsOver = scheduledTimeLocal.Add(maxDelay) < now;
            return hasValidTime && !notAtScheduledTimeYet && !lastDailyRunIsTooRecent && !scheduledTimeWindowIsOver;
        }

        public bool IsValidRuntime(DateTime runTimeUtc)
        {
            var runTimeLocal = UtcToLocalTime(runTimeUtc);
            // Compares exact time of day, including seconds and ticks. A run time off by even one
            // second is invalid.
            var timeOfDay = runTimeLocal - runTimeLocal.Date;
            // A check time in the hour skipped by a daylight-saving change is valid at the time
            // that CalculateNextScheduledRunTimeUtc resolves it to.
            var checkTimeLocal = runTimeLocal.Date.Add(CheckTime);
            if (TimeZone.IsInvalidTime(checkTimeLocal))
                return runTimeUtc == checkTimeLocal - TimeZone.GetUtcOffset(checkTimeLocal);
            return CheckTime == timeOfDay;
        }
    }
}
