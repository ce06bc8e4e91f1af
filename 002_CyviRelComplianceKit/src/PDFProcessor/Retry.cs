/*
 * Retry flag; DontRetry is 0, so the default value means no retry.
 */
namespace CyviRel.ComplianceKit.PDFProcessor
{
    public enum Retry
    {
        DontRetry,
        CanRetry
    }
}
