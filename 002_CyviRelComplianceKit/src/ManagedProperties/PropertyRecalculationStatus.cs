/*
 * States of a property recalculation; Queued is first, so it is value 0 and the default.
 */
using CyviRel.VAF.Configuration;
using Newtonsoft.Json;

namespace CyviRel.ComplianceKit.ManagedProperties
{
    public enum PropertyRecalculationStatus
    {
        Queued,
        Running,
        Failed,
        Canceled,
        Completed,
        Aborted
    }
}
