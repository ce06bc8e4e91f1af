// Stand-in for the document library (CyviRel.DocUtils): MFDocument and its converters (WordDocument,
// ExcelDocument, ImageDocument, SlideshowDocument, DiagramDocument, EmailDocument), which turn a
// vault file into a PDF. Rendering office formats is a renderer's work; this stand-in is a plain
// renderer: a PDF passes through, an image is placed on a page, text is laid out on pages (PDFsharp),
// and any other content is refused as not supported.
using System;
using System.IO;
using System.Text;
using CyviRelAPI;

namespace CyviRel.DocUtils
{
	/// <summary>
	/// A vault file to convert: <see cref="Initialize"/>, <see cref="Open"/>, set options,
	/// <see cref="SaveToFile"/>.
	/// </summary>
	public abstract class MFDocument
	{
		private string downloadedPath;

		/// <summary>
		/// The file's content, read by <see cref="Open"/>.
		/// </summary>
		protected byte[] Content { get; private set; }

		/// <summary>
		/// The file name the document goes by; its name without extension becomes the PDF's title.
		/// </summary>
		protected string FileName { get; private set; }

		/// <summary>
		/// The vault properties given for filling in property fields. The plain renderer's formats
		/// have no property fields, so they are kept only.
		/// </summary>
		protected PropertyValues Properties { get; private set; }

		/// <summary>
		/// PDF/A conformance of the result, when it is rendered here (a PDF passes through as it is).
		/// </summary>
		public PdfCompliance PdfComplianceMode { get; set; }

		/// <summary>
		/// Downloads the file from the vault.
		/// </summary>
		public void Initialize(Vault vault, ObjVer objVer, ObjectFile file)
		{
			this.downloadedPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "." + file.Extension);
			vault.ObjectFileOperations.DownloadFile(file.ID, file.Version, this.downloadedPath);
			this.FileName = file.Title + "." + file.Extension;
		}

		/// <summary>
		/// Reads the downloaded file.
		/// </summary>
		public void Open()
		{
			try
			{
				this.Content = File.ReadAllBytes(this.downloadedPath);
			}
			finally
			{
				File.Delete(this.downloadedPath);
			}
		}

		public void SetFilename(string fileName)
		{
			this.FileName = fileName;
		}

		public void UpdateProperties(PropertyValues properties)
		{
			this.Properties = properties;
		}

		/// <summary>
		/// Writes the document as a PDF file.
		/// </summary>
		public void SaveToFile(string path)
		{
			if (IsPdf(this.Content))
			{
				File.WriteAllBytes(path, this.Content);
				return;
			}
			using (var pages = new PageWriter())
			{
				this.Render(pages);
				pages.Document.Info.Title = Path.GetFileNameWithoutExtension(this.FileName ?? "");
				if (this.PdfComplianceMode != PdfCompliance.NONE)
				{
					pages.Document.SetPdfA();
				}
				pages.Save(path);
			}
		}

		/// <summary>
		/// Lays out the content; by default as text.
		/// </summary>
		internal virtual void Render(PageWriter pages)
		{
			pages.WriteParagraph(this.ReadText(), "Courier New", 10);
		}

		/// <summary>
		/// The content as text. Binary content (office packages and other non-text files) is not
		/// supported by the plain renderer.
		/// </summary>
		protected string ReadText()
		{
			byte[] content = this.Content;
			int probe = Math.Min(content.Length, 8192);
			if (Array.IndexOf(content, (byte)0, 0, probe) >= 0)
			{
				throw new InvalidOperationException(
					string.Format("'{0}' cannot be converted to PDF.", this.FileName),
					new NotSupportedException("The plain renderer converts PDF, image and text files only."));
			}
			using (var reader = new StreamReader(new MemoryStream(content), Encoding.UTF8, true))
			{
				return reader.ReadToEnd();
			}
		}

		private static bool IsPdf(byte[] content)
		{
			return content.Length >= 5 && content[0] == '%' && content[1] == 'P' && content[2] == 'D' && content[3] == 'F' && content[4] == '-';
		}
	}

	/// <summary>
	/// A word-processing document (doc, docx, odt, rtf, txt, xml ...).
	/// </summary>
	public class WordDocument : MFDocument
	{
		/// <summary>
		/// How tracked changes are shown.
		/// </summary>
		public enum MarkupDisplay
		{
			NoMarkup,
			SimpleMarkup,
			AllMarkup,
			Original
		}

		// The options below concern structure that plain text does not have (tracked changes,
		// headings, bookmarks, comments, OpenType features); they are kept only.
		private MarkupDisplay revisionDisplay;
		private int headingsOutlineLevel;
		private int bookmarksOutlineLevel;
		private bool commentsRemoved;

		/// <summary>
		/// Whether inserted property fields refer to properties by ID rather than by alias.
		/// </summary>
		public bool AlwaysUseInternalId { get; set; }

		public bool OpenTypeSupport { get; set; }

		public void SetRevisionOptions(MarkupDisplay display)
		{
			this.revisionDisplay = display;
		}

		public void SetHeadingsOutlineLevel(int level)
		{
			this.headingsOutlineLevel = level;
		}

		public void SetBookmarksOutlineLevel(int level)
		{
			this.bookmarksOutlineLevel = level;
		}

		public void RemoveComments()
		{
			this.commentsRemoved = true;
		}
	}

	/// <summary>
	/// A spreadsheet (ods, xls, xlsx, xlsm; a csv-like text lays out as text).
	/// </summary>
	public class ExcelDocument : MFDocument
	{
		/// <summary>
		/// Whether inserted property fields refer to properties by ID rather than by alias.
		/// </summary>
		public bool AlwaysUseInternalId { get; set; }
	}

	/// <summary>
	/// An image (png, jpg, bmp, gif, tif ...), placed on a page.
	/// </summary>
	public class ImageDocument : MFDocument
	{
		internal override void Render(PageWriter pages)
		{
			pages.WriteImage(this.Content);
		}
	}

	/// <summary>
	/// A presentation (odp, ppt, pptx).
	/// </summary>
	public class SlideshowDocument : MFDocument
	{
	}

	/// <summary>
	/// A diagram (vsd, vsdx).
	/// </summary>
	public class DiagramDocument : MFDocument
	{
	}

	/// <summary>
	/// An e-mail message (eml, emlx, msg); a MIME message is text and lays out as text.
	/// </summary>
	public class EmailDocument : MFDocument
	{
	}
}
