using System.IO;
using System.Xml;
using CyviRel.VAF.Common;

namespace CyviRel.ComplianceKit.PDFProcessor
{
	/// <summary>
	/// A report processor is capable of supporting either direct or non-direct reporting, based on
	/// the user definitions loaded into the customer's vault.
	/// </summary>
	public abstract class ReportProcessor : PDFProcessorBase
	{
        public bool UsePdfTronForConcatenation { get; private set; }

        public ReportProcessor(PDFProcessorModule pdfProcessor) : base(pdfProcessor)
        {
            // Compatibility is set up on the module before any report is processed.
            pdfProcessor.CreateCompatibility();
        }

        /// <summary>
        /// Transforms an input XML file into a PDF, storing the result into a temporary file.
        /// </summary>
        /// <param name="xmlSource"></param>
        /// <param name="xsltSource"></param>
        /// <param name="tempFolder"></param>
        /// <returns></returns>
        public AutoTempFile TransformIntoPdf(XmlDocument xmlSource, XmlDocument xsltSource, AutoTempFolder tempFolder)
        {
            // A folder is created only when the caller gives none, and only that one is disposed
            // here; a caller's folder is left in place.
            var folder = tempFolder ?? AutoTempFolder.Create();
            AutoTempFile xmlPath = null;
            AutoTempFile xsltPath = null;
            try
            {
                // Fixed names mean two calls sharing one folder overwrite each other's inputs.
                string xmlFileName = "MFCKPDFxmlsource.xml";
                string xsltFileName = "MFCKPDFxsltsource.xml";

                xmlPath = AutoTempFile.Attach(Path.Combine(folder.Path, xmlFileName));
                xsltPath = AutoTempFile.Attach(Path.Combine(folder.Path, xsltFileName));

                xmlSource.Save(xmlPath.Path);
                xsltSource.Save(xsltPath.Path);

                var result = AutoTempFile.Create("pdf");

                PdfProcessor.MetadataGenerator.XmlToPdf(xmlPath.Path, xsltPath.Path, result.Path);

                // Only the result survives the finally block; the caller must dispose it.
                return result;
            }
            finally
            {
                if (tempFolder == null)
                    folder.Dispose();
                xmlPath?.Dispose();
                xsltPath?.Dispose();
            }
        }

        public override XMLProcessConfig GetXmlProcessConfig(ObjVerEx processingInstruction)
        {
            // The concatenation flag is copied from this processor before the instruction's own
            // values are assigned.
            XMLProcessConfig result = new XMLProcessConfig
            {
                UsePdfTronForConcatenation = UsePdfTronForConcatenation
            };

            result.AssignFromObject(processingInstruction);

            return result;
        }
    }
}
