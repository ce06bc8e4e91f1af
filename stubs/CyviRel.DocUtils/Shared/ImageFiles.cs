// Stand-in helper shared by the document library stand-ins (CyviRel.DocUtils and, linked into it,
// CyviRel.MetadataRendition): reads an image file for PDFsharp, applying an opacity.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using PdfSharp.Drawing;

namespace CyviRel.DocUtils
{
	internal static class ImageFiles
	{
		/// <summary>
		/// Reads an image. PNG and JPEG at full opacity go to PDFsharp as they are; other formats
		/// (BMP, GIF, TIFF ...) and reduced opacity (0 to 100) pass through System.Drawing as PNG.
		/// </summary>
		internal static XImage Load(byte[] data, int opacity = 100)
		{
			bool png = data.Length > 4 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G';
			bool jpeg = data.Length > 2 && data[0] == 0xFF && data[1] == 0xD8;
			if (opacity >= 100 && (png || jpeg))
			{
				return XImage.FromStream(new MemoryStream(data));
			}

			var result = new MemoryStream();
			using (var source = Image.FromStream(new MemoryStream(data)))
			using (var bitmap = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb))
			{
				bitmap.SetResolution(source.HorizontalResolution, source.VerticalResolution);
				using (var graphics = Graphics.FromImage(bitmap))
				using (var attributes = new ImageAttributes())
				{
					attributes.SetColorMatrix(new ColorMatrix { Matrix33 = Math.Max(0, Math.Min(100, opacity)) / 100f });
					graphics.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
				}
				bitmap.Save(result, ImageFormat.Png);
			}
			result.Position = 0;
			return XImage.FromStream(result);
		}

		internal static XImage Load(string path, int opacity = 100)
		{
			return Load(File.ReadAllBytes(path), opacity);
		}
	}
}
