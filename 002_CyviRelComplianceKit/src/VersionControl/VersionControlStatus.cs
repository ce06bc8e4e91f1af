/*
 * Version control states; Undefined is 0, the default for an unset value.
 */
namespace CyviRel.ComplianceKit.VersionControl
{
    public enum VersionControlStatus
    {
        Undefined,
        InProgress,
        Approved,
        Retired,
        Released,
        Discarded,
        Effective
    }
}
