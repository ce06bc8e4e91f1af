/*
 * Persists work-shift history in vault named-value storage. Each saved shift is written as
 * indented JSON into one shared namespace, keyed by its UTC save time in round-trip format. Its
 * trace log, when present, goes into a separate per-shift namespace under a single key.
 * CleanHistory reads the shared namespace back, parses each key as a time to pick entries older
 * than the cutoff, and removes those entries along with their trace logs.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using System;
using System.Dynamic;
using System.Linq;

namespace CyviRel.ComplianceKit.Training
{
    public class TrainingHistoryHelper
    {
        public const CyviRelAPI.MFNamedValueType HistoryNvsType = CyviRelAPI.MFNamedValueType.MFNamedValueTypeExtendedJson;
        public const string HistoryNvsNs = "M-Files.ComplianceKit.Training.History";
        public const string TraceNvsKey = "trace";

        public virtual string GetTraceNvsNs(Guid shiftId)
        {
            // Builds a per-shift namespace by appending ".Trace." and the shift GUID to the
            // history namespace, so each trace log is stored and removed apart from the others.
            return $"{HistoryNvsNs}.Trace.{shiftId}";
        }

        public virtual void SaveShift(CyviRelAPI.Vault vault, TrainingWorkShift shift)
        {
            CyviRelAPI.NamedValues namedValues = new CyviRelAPI.NamedValuesClass();
            // The "O" format records the UTC kind, which CleanHistory parses back with
            // RoundtripKind so its age comparison stays in UTC.
            namedValues.set_Value(
                DateTime.UtcNow.ToString("O"),
                Newtonsoft.Json.JsonConvert.SerializeObject(shift, Newtonsoft.Json.Formatting.Indented)
                );
            vault.NamedValueStorageOperations.SetNamedValues(HistoryNvsType, HistoryNvsNs, namedValues);
            // Trace saving runs after the shift entry and returns without writing when there is no
            // trace log.
            SaveTraceLog(vault, shift);
        }

        public virtual void SaveTraceLog(CyviRelAPI.Vault vault, TrainingWorkShift shift)
        {
            if (!shift.HasTraceLog)
            {
                return;
            }
            TrainingTraceContext log = shift.GetTraceLog();
            if (log == null)
            {
                return;
            }
            // ExpandoObject bundles the shift and its log so both serialize together as WorkShift
            // and Log properties of one JSON object.
            dynamic allLogs = new ExpandoObject();
            allLogs.WorkShift = shift;
            allLogs.Log = log;
            CyviRelAPI.NamedValues namedValues = new CyviRelAPI.NamedValuesClass();
            namedValues.set_Value(
                TraceNvsKey,
                Newtonsoft.Json.JsonConvert.SerializeObject(allLogs, Newtonsoft.Json.Formatting.Indented)
                );
            vault.NamedValueStorageOperations.SetNamedValues(HistoryNvsType, this.GetTraceNvsNs(shift.Id), namedValues);
        }

        public virtual CyviRelAPI.NamedValues GetAllShiftHistory(CyviRelAPI.Vault vault)
        {
            return vault.NamedValueStorageOperations.GetNamedValues(HistoryNvsType, HistoryNvsNs);
        }

        public virtual string GetTraceLog(CyviRelAPI.Vault vault, Guid shiftId)
        {
            CyviRelAPI.NamedValues namedValues = vault.NamedValueStorageOperations.GetNamedValues(HistoryNvsType, this.GetTraceNvsNs(shiftId));
            // Returns the stored JSON text, or null when no trace was saved for that shift.
            if (namedValues.Contains(TraceNvsKey))
            {
                return namedValues.get_Value(TraceNvsKey) as string;
            }
            return null;

        }

        public virtual void CleanHistory(CyviRelAPI.Vault vault, int maxAgeMinutes = 0)
        {
            // A maxAgeMinutes of zero or less leaves the cut at MaxValue, so every entry is older
            // and all history is removed. For example, 60 removes entries saved more than an hour
            // ago.
            DateTime cut = DateTime.MaxValue;
            if (maxAgeMinutes > 0)
            {
                cut = DateTime.UtcNow.AddMinutes(maxAgeMinutes * -1);
            }
            CyviRelAPI.NamedValues allHistory = this.GetAllShiftHistory(vault);
            CyviRelAPI.Strings toRemove = new CyviRelAPI.StringsClass();
            foreach (string name in allHistory.Names)
            {
                // Every key in the history namespace must be a round-trip timestamp; any other
                // name makes Parse throw and stops the cleanup.
                DateTime t = DateTime.Parse(name, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
                if (t < cut)
                {
                    toRemove.Add(-1, name);

                    // The stored shift JSON is read back as TrainingWorkShiftDetails, which is
                    // enough to get Id and HasTraceLog for locating the trace namespace.
                    TrainingWorkShiftDetails shiftObj = JsonConvert.DeserializeObject<TrainingWorkShiftDetails>((string)allHistory.get_Value(name));
                    if (shiftObj.HasTraceLog)
                    {
                        CyviRelAPI.Strings traceKeys = new CyviRelAPI.StringsClass();
                        traceKeys.Add(-1, TraceNvsKey);
                        vault.NamedValueStorageOperations.RemoveNamedValues(HistoryNvsType, this.GetTraceNvsNs(shiftObj.Id), traceKeys);
                    }
                }
            }
            // Expired history entries are removed in one batch after the scan, and the call is
            // skipped when nothing expired.
            if (toRemove.Count > 0)
            {
                vault.NamedValueStorageOperations.RemoveNamedValues(HistoryNvsType, HistoryNvsNs, toRemove);
            }
        }
    }
}
