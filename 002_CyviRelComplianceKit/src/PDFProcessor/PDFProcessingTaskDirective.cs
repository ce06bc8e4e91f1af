/*
 * Holds three string values, Type, ObjVerEx and UserID, that a PDF processing directive carries
 * beyond its base directive.
 */
namespace CyviRel.ComplianceKit.PDFProcessor
{
    using CyviRel.ComplianceKit.Common;

    public class PDFProcessingTaskDirective : RequeueableDirective
    {
        public string Type { get; set; }
        public string ObjVerEx { get; set; }
        public string UserID { get; set; }

        public PDFProcessingTaskDirective()
        {
        }
    }
}
