// Stand-in for the document library (CyviRel.DocUtils): Pdf (concatenation of PDF files, XML-to-PDF
// through an XSLT) and PDFDocumentsOrPaths, handing on to PDFsharp and System.Xml.Xsl.
using System.Collections.Generic;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace CyviRel.DocUtils
{
	/// <summary>
	/// The PDF files to concatenate, in order.
	/// </summary>
	public class PDFDocumentsOrPaths : List<string>
	{
	}

	/// <summary>
	/// PDF operations on files.
	/// </summary>
	public class Pdf
	{
		private bool useAlternativeConcatenation;

		/// <summary>
		/// Chooses the alternative concatenation engine. This stand-in has one engine, PDFsharp,
		/// which serves both modes.
		/// </summary>
		public void SetConcatenationMode(bool useAlternative)
		{
			this.useAlternativeConcatenation = useAlternative;
		}

		/// <summary>
		/// Writes the pages of every listed PDF, in order, into one PDF at <paramref name="outputPath"/>.
		/// </summary>
		/// <param name="firstPdfPath">A PDF to put before the listed ones; null for none.</param>
		/// <param name="documents">The PDF files.</param>
		/// <param name="outputPath">The result file.</param>
		/// <param name="mainPdfIndex">The index in <paramref name="documents"/> of the main document, whose
		/// title, author, subject and keywords the result takes; -1 for none.</param>
		public void ConcatenatePdfs(string firstPdfPath, PDFDocumentsOrPaths documents, string outputPath, int mainPdfIndex)
		{
			var paths = new List<string>();
			if (firstPdfPath != null)
			{
				paths.Add(firstPdfPath);
			}
			paths.AddRange(documents);
			int mainIndex = mainPdfIndex < 0 ? -1 : mainPdfIndex + (firstPdfPath != null ? 1 : 0);

			using (var result = new PdfDocument())
			{
				for (int i = 0; i < paths.Count; i++)
				{
					using (PdfDocument input = PdfReader.Open(paths[i], PdfDocumentOpenMode.Import))
					{
						foreach (PdfPage page in input.Pages)
						{
							result.AddPage(page);
						}
						if (i == mainIndex)
						{
							result.Info.Title = input.Info.Title;
							result.Info.Author = input.Info.Author;
							result.Info.Subject = input.Info.Subject;
							result.Info.Keywords = input.Info.Keywords;
						}
					}
				}
				if (result.PageCount == 0)
				{
					result.AddPage();
				}
				result.Save(outputPath);
			}
		}

		/// <summary>
		/// Transforms the XML file with the XSLT file and writes the result as a PDF.
		/// </summary>
		public void GeneratePDFFromXML(string xmlPath, string xsltPath, string outputPdfPath)
		{
			XmlPdfRenderer.Render(xmlPath, xsltPath, outputPdfPath);
		}
	}
}
