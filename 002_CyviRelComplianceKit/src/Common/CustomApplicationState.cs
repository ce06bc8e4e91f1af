/*
 * Four states a custom application can be in, from not installed to enabled.
 */
namespace CyviRel.ComplianceKit.Common
{
    public enum CustomApplicationState
    {
        NotInstalled,
        Installed,
        Disabled,
        Enabled,
    }
}
