/*
 * Outcome flag; OK is 0, so a default value reads as success.
 */
namespace CyviRel.ComplianceKit.PDFProcessor
{
    public enum Success
    {
        OK,
        Failed
    }
}
