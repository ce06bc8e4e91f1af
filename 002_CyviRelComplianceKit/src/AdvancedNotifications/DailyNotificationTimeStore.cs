/*
 * Stores the time of the last daily notification run in the vault's named value storage and reads
 * it back as UTC. Reads prefer the Timestamp key and fall back to a tick count under the Date key.
 * Writes only ever store the Timestamp key. A lock per instance serializes access to the storage.
 */
using CyviRel.ComplianceKit.AdvancedNotifications;
using CyviRelAPI;
using System;
using System.Linq;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
    public class DailyNotificationTimeStore
    {
        protected const MFNamedValueType NvsType = MFNamedValueType.MFNamedValueTypeRemote;
        protected const string NvsNs = "M-Files.ComplianceKit.AdvancedNotifications.DailyCheck";
        protected const string NvsDateKey = "Date";
        protected const string NvsTimestampKey = "Timestamp";

        protected readonly Vault vault;
        protected readonly object lockObj = new object();
        /// <summary>
        /// Leaves vault null, so the base GetLastRunTimeUtc cannot reach storage, and
        /// SetLastRunTimeUtc works only when a vault is passed in.
        /// </summary>
        protected DailyNotificationTimeStore()
        {
        }

        public DailyNotificationTimeStore(Vault vault)
        {
            if (vault == null) throw new ArgumentNullException(nameof(vault));
            this.vault = vault;
        }

        public virtual DateTime GetLastRunTimeUtc()
        {
            NamedValues nvs = null;
            lock (lockObj)
            {
                nvs = vault.NamedValueStorageOperations.GetNamedValues(NvsType, NvsNs);
            }

            // First read timestamp because it includes seconds.
            // Legacy compatibility: If timestamp is missing read date.
            if (nvs.Contains(NvsTimestampKey) && DateTime.TryParse(nvs[NvsTimestampKey] as string, out var timestampDateTime))
            {
                // The stored text ends in Z, which DateTime.TryParse turns into a local-kind time,
                // and ToUniversalTime converts it back to UTC.
                return timestampDateTime.ToUniversalTime();
            }
            else if (nvs.Contains(NvsDateKey) && long.TryParse(nvs[NvsDateKey] as string, out var ticks))
            {
                return new DateTime(ticks, DateTimeKind.Utc);
            }
            else
            {
                // If nothing is stored, or neither value parses, the result is DateTime.MinValue.
                return DateTime.MinValue;
            }
        }

        public virtual void SetLastRunTimeUtc(Vault vault = null, DateTime? dateTime = default)
        {
            vault = vault ?? this.vault;
            // ToUniversalTime treats an Unspecified-kind value as local. The universal sortable
            // pattern keeps whole seconds and drops any fraction.
            var dt = dateTime.HasValue ? dateTime.Value.ToUniversalTime() : DateTime.UtcNow;
            var nvs = new NamedValues
            {
                [NvsTimestampKey] = dt.ToString(System.Globalization.DateTimeFormatInfo.InvariantInfo.UniversalSortableDateTimePattern),
            };
            lock (lockObj)
            {
                vault.NamedValueStorageOperations.SetNamedValues(NvsType, NvsNs, nvs);
            }
        }
    }
}
