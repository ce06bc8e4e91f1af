/*
 * Deserializes JSON without throwing: on success it returns true with the result, and on any
 * exception it logs the error with the raw input to the event log and returns false with obj left
 * at default.
 */
using CyviRel.VAF.Common;
using System;

namespace CyviRel.ComplianceKit.Common
{
    public static class JsonHelper
    {
        public static bool TryDeserialize<T>(String jsonStr, out T obj)
        {
            obj = default;
            try
            {
                obj = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(jsonStr);
                return true;
            }
            catch (Exception e)
            {
                SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, new Exception("Failed to parse:\n" + jsonStr, e));
            }
            return false;
        }
    }
}
