// Stand-in for the document library (CyviRel.DocUtils): MFDocumentLocal and PdfDocumentLocal, a PDF
// file opened for editing: text, page-number and image stamps at anchors, permissions, version,
// opening view and a digital signature, handing on to PDFsharp.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Aspose.Pdf.Annotations;
using Aspose.Pdf.Facades;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Signatures;

namespace CyviRel.DocUtils
{
	/// <summary>
	/// The certificate (a .pfx file) and the details a document is signed with when it is saved.
	/// </summary>
	public class DigitalSignature
	{
		public string Certificate { get; set; }

		public string Password { get; set; }

		public string Location { get; set; }

		public string Reason { get; set; }
	}

	/// <summary>
	/// A PDF document open for stamping. Anchors are "Left", "Center" or "Right" and "Top", "Center" or
	/// "Bottom"; a location is the distance in points from the anchored page edge (from the centre
	/// for "Center", to the right and down). Rotation is in degrees, counter-clockwise, about the stamp's
	/// centre. Pages are "all" or a comma-separated list of 1-based page numbers. Opacity is 0 to 100.
	/// </summary>
	public abstract class MFDocumentLocal
	{
		private readonly DigitalSignature digitalSignature = new DigitalSignature();

		/// <summary>
		/// The open document; null until opened.
		/// </summary>
		internal PdfDocument Document { get; set; }

		public DigitalSignature DigitalSignature
		{
			get { return this.digitalSignature; }
		}

		/// <summary>
		/// Stamps a text (its line breaks kept) on the selected pages.
		/// </summary>
		public void AddStampWithAnchors(string text, string horizontalAnchor, float horizontalLocation, string verticalAnchor, float verticalLocation, float rotation, string fontName, int fontSize, string fontColor, string pages, bool onBackground, int opacity, bool embedFont)
		{
			XFont font = CreateFont(fontName, fontSize, embedFont);
			XBrush brush = CreateBrush(fontColor, opacity);
			foreach (int index in this.SelectPages(pages))
			{
				this.DrawText(index, text, font, brush, horizontalAnchor, horizontalLocation, verticalAnchor, verticalLocation, rotation, onBackground);
			}
		}

		/// <summary>
		/// Stamps the page number on the selected pages: <paramref name="format"/> with {0} the page
		/// number and {1} the page count.
		/// </summary>
		public void AddPageNumberWithAnchors(string format, string horizontalAnchor, float horizontalLocation, string verticalAnchor, float verticalLocation, float rotation, string fontName, int fontSize, string fontColor, string pages, bool onBackground, int opacity, bool embedFont)
		{
			XFont font = CreateFont(fontName, fontSize, embedFont);
			XBrush brush = CreateBrush(fontColor, opacity);
			int count = this.Document.PageCount;
			foreach (int index in this.SelectPages(pages))
			{
				string text = string.Format(CultureInfo.CurrentCulture, format, index + 1, count);
				this.DrawText(index, text, font, brush, horizontalAnchor, horizontalLocation, verticalAnchor, verticalLocation, rotation, onBackground);
			}
		}

		/// <summary>
		/// Stamps an image file on the selected pages, <paramref name="printWidth"/> by
		/// <paramref name="printHeight"/> points (0: from the image's own size, keeping its proportions).
		/// </summary>
		public void AddImageStampWithAnchors(string imagePath, string horizontalAnchor, float horizontalLocation, string verticalAnchor, float verticalLocation, float rotation, string pages, bool onBackground, int opacity, float printWidth, float printHeight)
		{
			using (XImage image = ImageFiles.Load(imagePath, opacity))
			{
				double width = printWidth > 0 ? printWidth : printHeight > 0 ? image.PointWidth * printHeight / image.PointHeight : image.PointWidth;
				double height = printHeight > 0 ? printHeight : printWidth > 0 ? image.PointHeight * printWidth / image.PointWidth : image.PointHeight;
				foreach (int index in this.SelectPages(pages))
				{
					this.Draw(index, g => new XSize(width, height), horizontalAnchor, horizontalLocation, verticalAnchor, verticalLocation, rotation, onBackground, (g, area) => g.DrawImage(image, area));
				}
			}
		}

		/// <summary>
		/// Signs the open document when it is saved, if a certificate has been given.
		/// </summary>
		internal void PrepareSignature()
		{
			if (string.IsNullOrEmpty(this.DigitalSignature.Certificate))
			{
				return;
			}
			var certificate = new X509Certificate2(this.DigitalSignature.Certificate, this.DigitalSignature.Password, X509KeyStorageFlags.Exportable);
			var options = new DigitalSignatureOptions
			{
				Reason = this.DigitalSignature.Reason,
				Location = this.DigitalSignature.Location
			};
			DigitalSignatureHandler.ForDocument(this.Document, new PdfSharpDefaultSigner(certificate, PdfMessageDigestType.SHA256, null), options);
		}

		private static XFont CreateFont(string fontName, int fontSize, bool embedFont)
		{
			InstalledFontResolver.Install();
			var options = new XPdfFontOptions(PdfFontEncoding.Unicode, embedFont ? PdfFontEmbedding.EmbedCompleteFontFile : PdfFontEmbedding.TryComputeSubset);
			return new XFont(string.IsNullOrEmpty(fontName) ? "Arial" : fontName, fontSize > 0 ? fontSize : 12, XFontStyleEx.Regular, options);
		}

		private static XBrush CreateBrush(string color, int opacity)
		{
			System.Drawing.Color c = System.Drawing.ColorTranslator.FromHtml(string.IsNullOrWhiteSpace(color) ? "#000000" : color.Trim());
			int alpha = (int)Math.Round(Math.Max(0, Math.Min(100, opacity)) * 2.55);
			return new XSolidBrush(XColor.FromArgb(alpha, c.R, c.G, c.B));
		}

		private IEnumerable<int> SelectPages(string pages)
		{
			int count = this.Document.PageCount;
			if (string.IsNullOrWhiteSpace(pages) || string.Equals(pages.Trim(), "all", StringComparison.OrdinalIgnoreCase))
			{
				return Enumerable.Range(0, count);
			}
			return pages.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(p => int.Parse(p.Trim(), CultureInfo.InvariantCulture))
				.Where(p => p >= 1 && p <= count)
				.Distinct()
				.OrderBy(p => p)
				.Select(p => p - 1)
				.ToList();
		}

		private void DrawText(int pageIndex, string text, XFont font, XBrush brush, string horizontalAnchor, float horizontalLocation, string verticalAnchor, float verticalLocation, float rotation, bool onBackground)
		{
			string[] lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
			double lineHeight = font.GetHeight();
			XStringFormat format = IsAnchor(horizontalAnchor, "Left") ? XStringFormats.TopLeft : IsAnchor(horizontalAnchor, "Right") ? XStringFormats.TopRight : XStringFormats.TopCenter;
			this.Draw(
				pageIndex,
				g => new XSize(lines.Max(l => g.MeasureString(l, font).Width), lineHeight * lines.Length),
				horizontalAnchor, horizontalLocation, verticalAnchor, verticalLocation, rotation, onBackground,
				(g, area) =>
				{
					for (int i = 0; i < lines.Length; i++)
					{
						g.DrawString(lines[i], font, brush, new XRect(area.X, area.Y + i * lineHeight, area.Width, lineHeight), format);
					}
				});
		}

		private void Draw(int pageIndex, Func<XGraphics, XSize> measure, string horizontalAnchor, float horizontalLocation, string verticalAnchor, float verticalLocation, float rotation, bool onBackground, Action<XGraphics, XRect> paint)
		{
			PdfPage page = this.Document.Pages[pageIndex];
			using (XGraphics g = XGraphics.FromPdfPage(page, onBackground ? XGraphicsPdfPageOptions.Prepend : XGraphicsPdfPageOptions.Append))
			{
				XSize size = measure(g);
				double x = Position(horizontalAnchor, "Left", "Right", g.PageSize.Width, size.Width, horizontalLocation);
				double y = Position(verticalAnchor, "Top", "Bottom", g.PageSize.Height, size.Height, verticalLocation);
				if (rotation != 0)
				{
					g.RotateAtTransform(-rotation, new XPoint(x + size.Width / 2, y + size.Height / 2));
				}
				paint(g, new XRect(x, y, size.Width, size.Height));
			}
		}

		private static double Position(string anchor, string start, string end, double total, double size, double offset)
		{
			if (IsAnchor(anchor, start))
			{
				return offset;
			}
			if (IsAnchor(anchor, end))
			{
				return total - size - offset;
			}
			return (total - size) / 2 + offset;
		}

		private static bool IsAnchor(string anchor, string name)
		{
			return string.Equals(anchor?.Trim(), name, StringComparison.OrdinalIgnoreCase);
		}
	}

	/// <summary>
	/// A PDF file opened for editing: <see cref="Open"/>, change, <see cref="SaveToFile"/>, <see cref="Close"/>.
	/// </summary>
	public class PdfDocumentLocal : MFDocumentLocal
	{
		private readonly string path;
		private PdfFormat? pdfFormat;
		private int? openToPage;
		private double? openToZoomLevel;
		private ExplicitDestinationType? openToZoomMode;

		public PdfDocumentLocal(string path)
		{
			this.path = path;
		}

		/// <summary>
		/// The permissions written when the document is saved; null leaves the document unprotected.
		/// </summary>
		public DocumentPrivilege Privilege { get; set; }

		/// <summary>
		/// Whether a linearised ("fast web view") file was asked for. PDFsharp writes no linearised
		/// files, so the saved file is a plain one either way.
		/// </summary>
		public bool FastWebView { get; set; }

		public PdfFormat PdfFormat
		{
			get { return this.pdfFormat ?? PdfFormat.v_1_4; }
			set { this.pdfFormat = value; }
		}

		/// <summary>
		/// The 1-based page the viewer opens at.
		/// </summary>
		public int OpenToPage
		{
			get { return this.openToPage ?? 1; }
			set { this.openToPage = value; }
		}

		/// <summary>
		/// The zoom factor the viewer opens at (1 = 100 %).
		/// </summary>
		public double OpenToZoomLevel
		{
			get { return this.openToZoomLevel ?? 1; }
			set { this.openToZoomLevel = value; }
		}

		public ExplicitDestinationType OpenToZoomMode
		{
			get { return this.openToZoomMode ?? ExplicitDestinationType.XYZ; }
			set { this.openToZoomMode = value; }
		}

		public void Open()
		{
			this.Document = Aspose.Pdf.PdfFiles.OpenForChange(this.path);
		}

		/// <summary>
		/// Writes the document with its settings (version, opening view, permissions, signature) to a file.
		/// </summary>
		public void SaveToFile(string outputPath)
		{
			this.ApplyFormat();
			this.ApplyOpenView();
			this.ApplyPrivilege();
			this.PrepareSignature();
			this.Document.Save(outputPath);
		}

		public void Close()
		{
			this.Document?.Dispose();
			this.Document = null;
		}

		private void ApplyFormat()
		{
			if (!this.pdfFormat.HasValue)
			{
				return;
			}
			switch (this.pdfFormat.Value)
			{
				case PdfFormat.v_1_3:
				case PdfFormat.PDF_X_1A:
				case PdfFormat.PDF_X_3:
					this.Document.Version = 13;
					break;
				case PdfFormat.v_1_4:
					this.Document.Version = 14;
					break;
				case PdfFormat.v_1_5:
					this.Document.Version = 15;
					break;
				case PdfFormat.v_1_6:
					this.Document.Version = 16;
					break;
				case PdfFormat.v_1_7:
					this.Document.Version = 17;
					break;
				default:
					this.Document.SetPdfA();
					break;
			}
		}

		private void ApplyOpenView()
		{
			if (!this.openToPage.HasValue && !this.openToZoomLevel.HasValue && !this.openToZoomMode.HasValue)
			{
				return;
			}
			int index = Math.Max(1, Math.Min(this.OpenToPage, this.Document.PageCount)) - 1;
			var destination = new PdfArray(this.Document);
			destination.Elements.Add(this.Document.Pages[index].Reference);
			switch (this.OpenToZoomMode)
			{
				case ExplicitDestinationType.Fit:
					destination.Elements.Add(new PdfName("/Fit"));
					break;
				case ExplicitDestinationType.FitH:
					destination.Elements.Add(new PdfName("/FitH"));
					destination.Elements.Add(PdfNull.Value);
					break;
				case ExplicitDestinationType.FitV:
					destination.Elements.Add(new PdfName("/FitV"));
					destination.Elements.Add(PdfNull.Value);
					break;
				default:
					destination.Elements.Add(new PdfName("/XYZ"));
					destination.Elements.Add(PdfNull.Value);
					destination.Elements.Add(PdfNull.Value);
					destination.Elements.Add(this.openToZoomLevel.HasValue ? (PdfItem)new PdfReal(this.openToZoomLevel.Value) : PdfNull.Value);
					break;
			}
			this.Document.Internals.Catalog.Elements["/OpenAction"] = destination;
		}

		private void ApplyPrivilege()
		{
			DocumentPrivilege privilege = this.Privilege;
			if (privilege == null)
			{
				return;
			}
			var security = this.Document.SecuritySettings;
			// Permissions only bind with an owner password; nobody needs to know this one.
			security.OwnerPassword = Guid.NewGuid().ToString("N");
			security.PermitAssembleDocument = privilege.AllowAssembly;
			// PDFsharp has no switch of its own for screen readers; extraction follows AllowCopy.
			security.PermitExtractContent = privilege.AllowCopy;
			security.PermitFullQualityPrint = privilege.AllowDegradedPrinting;
			security.PermitFormsFill = privilege.AllowFillIn;
			security.PermitAnnotations = privilege.AllowModifyAnnotations;
			security.PermitModifyDocument = privilege.AllowModifyContents;
			security.PermitPrint = privilege.AllowPrint;
		}
	}
}
