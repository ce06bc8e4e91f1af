// Stand-in for the XML-to-PDF rendering assembly (CyviRel.MetadataRendition.dll), which the PDF
// processor module loads by file name into its own application domain: IPdfGenerator and
// MetadataProcessor. The XSLT runs through System.Xml.Xsl and its result is laid out as PDF pages
// with PDFsharp (the layout is shared with the CyviRel.DocUtils stand-in).
using System;
using CyviRel.DocUtils;

namespace CyviRel.MetadataRendition
{
	/// <summary>
	/// Renders XML through an XSLT into a PDF; reached across application domains.
	/// </summary>
	public interface IPdfGenerator
	{
		/// <summary>
		/// Returns if the generator is alive; throws (from the remoting proxy) once its domain is gone.
		/// </summary>
		void Ping();

		/// <summary>
		/// Transforms the XML file with the XSLT file and writes the result as a PDF file.
		/// </summary>
		void XmlToPdf(string xml, string xslt, string outPdf);
	}

	public class MetadataProcessor : MarshalByRefObject, IPdfGenerator
	{
		public void Ping()
		{
		}

		public void XmlToPdf(string xml, string xslt, string outPdf)
		{
			XmlPdfRenderer.Render(xml, xslt, outPdf);
		}
	}
}
