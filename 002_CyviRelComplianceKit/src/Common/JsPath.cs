/*
 * Holds a JavaScript condition fragment that tests an expression's .value member.
 */
namespace CyviRel.ComplianceKit.Common
{
    public static class JsPath
    {
        public const string NotEmpty = "( .value || .value === '' || .value === false || .value === 0 || .value.length === 0 )";
    }
}
