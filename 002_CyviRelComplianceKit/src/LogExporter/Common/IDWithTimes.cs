/*
 * Pairs an event ID range with its matching time range; the constructor's values replace the field
 * initializers, which run first.
 */
using System;

namespace CyviRel.ComplianceKit.LogExporter.Common
{
    public class IDWithTimes
    {
        public IDWithTimes(long minID, long maxID, DateTime min, DateTime max)
        {
            MinID = minID;
            MaxID = maxID;
            MinTime = min;
            MaxTime = max;
        }
        public long MinID = 0;
        public long MaxID = 0;
        public DateTime MinTime = DateTime.MinValue;
        public DateTime MaxTime = DateTime.MaxValue;
    }
}
