// Stand-in helper shared by the PDF library stand-ins (Aspose.Pdf and, linked into it,
// CyviRel.DocUtils): opens a PDF file with PDFsharp for changing.
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Aspose.Pdf
{
	internal static class PdfFiles
	{
		/// <summary>
		/// Opens a PDF file to change and save. A file that needs a password to be read throws
		/// <see cref="InvalidPasswordException"/>. A file whose permissions are locked by an owner
		/// password only (PDFsharp changes such a file only with that password) is read page by page
		/// into a new document that keeps the same permissions.
		/// </summary>
		internal static PdfDocument OpenForChange(string path)
		{
			try
			{
				return PdfReader.Open(path, PdfDocumentOpenMode.Modify);
			}
			catch (PdfReaderException)
			{
				// Read below with a password prompt that refuses, or fail with the reader's error.
			}

			using (PdfDocument source = PdfReader.Open(path, PdfDocumentOpenMode.Import, args =>
			{
				throw new InvalidPasswordException(string.Format("The document '{0}' is protected by a password.", path));
			}))
			{
				var result = new PdfDocument();
				foreach (PdfPage page in source.Pages)
				{
					result.AddPage(page);
				}
				result.Info.Title = source.Info.Title;
				result.Info.Author = source.Info.Author;
				result.Info.Subject = source.Info.Subject;
				result.Info.Keywords = source.Info.Keywords;

				var from = source.SecuritySettings;
				var to = result.SecuritySettings;
				to.OwnerPassword = System.Guid.NewGuid().ToString("N");
				to.PermitAnnotations = from.PermitAnnotations;
				to.PermitAssembleDocument = from.PermitAssembleDocument;
				to.PermitExtractContent = from.PermitExtractContent;
				to.PermitFormsFill = from.PermitFormsFill;
				to.PermitFullQualityPrint = from.PermitFullQualityPrint;
				to.PermitModifyDocument = from.PermitModifyDocument;
				to.PermitPrint = from.PermitPrint;
				return result;
			}
		}
	}
}
