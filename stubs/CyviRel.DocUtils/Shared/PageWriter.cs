// Stand-in helper shared by the document library stand-ins (CyviRel.DocUtils and, linked into it,
// CyviRel.MetadataRendition): lays out paragraphs of text and images on A4 pages with PDFsharp.
using System;
using System.Collections.Generic;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace CyviRel.DocUtils
{
	/// <summary>
	/// Writes text and images top to bottom inside the page margins, wrapping words at the margin and
	/// starting a new page when the current one is full.
	/// </summary>
	internal sealed class PageWriter : IDisposable
	{
		private const double Margin = 56;
		private const string DefaultFont = "Arial";
		private const double DefaultFontSize = 10;

		private XGraphics graphics;
		private PdfPage page;
		private double y;

		internal PageWriter()
		{
			InstalledFontResolver.Install();
			this.Document = new PdfDocument();
		}

		internal PdfDocument Document { get; private set; }

		/// <summary>
		/// Whether anything has been written on the current page.
		/// </summary>
		internal bool PageHasContent
		{
			get { return this.page != null && this.y > Margin; }
		}

		private double ContentWidth
		{
			get { return this.page.Width.Point - 2 * Margin; }
		}

		private double Bottom
		{
			get { return this.page.Height.Point - Margin; }
		}

		internal void NewPage()
		{
			this.graphics?.Dispose();
			this.page = this.Document.AddPage();
			this.graphics = XGraphics.FromPdfPage(this.page);
			this.y = Margin;
		}

		/// <summary>
		/// Writes a paragraph; its line breaks are kept and long lines are wrapped.
		/// </summary>
		internal void WriteParagraph(string text, string fontName = null, double fontSize = 0)
		{
			if (this.page == null)
			{
				this.NewPage();
			}
			var font = new XFont(string.IsNullOrEmpty(fontName) ? DefaultFont : fontName, fontSize > 0 ? fontSize : DefaultFontSize, XFontStyleEx.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));
			double lineHeight = font.GetHeight();
			foreach (string line in this.Wrap(text ?? "", font))
			{
				if (this.y + lineHeight > this.Bottom && this.PageHasContent)
				{
					this.NewPage();
				}
				this.graphics.DrawString(line, font, XBrushes.Black, new XRect(Margin, this.y, this.ContentWidth, lineHeight), XStringFormats.TopLeft);
				this.y += lineHeight;
			}
			this.y += lineHeight / 2;
		}

		/// <summary>
		/// Writes an image at its own size, made smaller where it does not fit on a page.
		/// </summary>
		internal void WriteImage(byte[] data)
		{
			if (this.page == null)
			{
				this.NewPage();
			}
			using (XImage image = ImageFiles.Load(data))
			{
				double scale = Math.Min(1, Math.Min(this.ContentWidth / image.PointWidth, (this.Bottom - Margin) / image.PointHeight));
				double width = image.PointWidth * scale;
				double height = image.PointHeight * scale;
				if (this.y + height > this.Bottom && this.PageHasContent)
				{
					this.NewPage();
				}
				this.graphics.DrawImage(image, Margin, this.y, width, height);
				this.y += height + DefaultFontSize / 2;
			}
		}

		/// <summary>
		/// Saves the document; a document with nothing written gets one blank page.
		/// </summary>
		internal void Save(string path)
		{
			if (this.page == null)
			{
				this.NewPage();
			}
			this.graphics?.Dispose();
			this.graphics = null;
			this.Document.Save(path);
		}

		public void Dispose()
		{
			this.graphics?.Dispose();
			this.Document.Dispose();
		}

		private IEnumerable<string> Wrap(string text, XFont font)
		{
			foreach (string rawLine in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
			{
				string line = rawLine.Replace("\t", "    ");
				var current = new StringBuilder();
				foreach (string word in line.Split(' '))
				{
					string candidate = current.Length == 0 ? word : current + " " + word;
					if (this.graphics.MeasureString(candidate, font).Width <= this.ContentWidth)
					{
						current.Clear().Append(candidate);
						continue;
					}
					if (current.Length > 0)
					{
						yield return current.ToString();
						current.Clear();
					}
					// A word wider than the line is broken between characters.
					foreach (char c in word)
					{
						if (current.Length > 0 && this.graphics.MeasureString(current.ToString() + c, font).Width > this.ContentWidth)
						{
							yield return current.ToString();
							current.Clear();
						}
						current.Append(c);
					}
				}
				yield return current.ToString();
			}
		}
	}
}
