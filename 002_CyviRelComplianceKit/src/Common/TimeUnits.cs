/*
 * Declares the time units value list by alias, with each item identified by a GUID string.
 */
namespace CyviRel.ComplianceKit.Common
{
    using CyviRel.VAF.Configuration;

    /// <summary>
    /// RefMember gives the Alias constant by name. The item order here differs from the TimeUnit
    /// enum, which lists Weeks second.
    /// </summary>
    [MFValueList(RefMember = nameof(Alias))]
    public static class TimeUnits
    {
        public const string Alias = "M-Files.ComplianceKit.TimeUnits";

        [MFValueListItem]
        public const string Days = "{0D07D3DA-C65F-40CB-949C-73B047347D40}";

        [MFValueListItem]
        public const string Months = "{119FD6F3-5294-471F-8FB5-C5D6E88C4FD7}";

        [MFValueListItem]
        public const string Years = "{E0A5B295-4E02-455B-97F9-ECA43043D5DE}";

        [MFValueListItem]
        public const string Weeks = "{FA1E2373-C4B0-4A0F-B519-8C79C3042244}";

        [MFValueListItem]
        public const string Weekdays = "{AF4B78F5-E074-456B-B4DA-77E9E6FD7020}";
    }
}
