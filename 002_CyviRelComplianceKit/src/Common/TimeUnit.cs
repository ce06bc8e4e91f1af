/*
 * Units a time span can be measured in, including weekdays.
 */
namespace CyviRel.ComplianceKit.Common
{
    public enum TimeUnit
    {
        Days,
        Weeks,
        Months,
        Years,
        Weekdays
    }
}
