// Stand-in for the paid barcode library's image builder (Aspose.BarCode: BarCodeBuilder,
// BarCodeImageFormat): encodes the code text with ZXing.Net and saves the symbol as an image
// (System.Drawing). Only what the application calls.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Aspose.BarCode.Generation;
using ZXing;
using ZXing.Common;

namespace Aspose.BarCode
{
	/// <summary>
	/// Image file formats a barcode can be saved in.
	/// </summary>
	public enum BarCodeImageFormat
	{
		Png
	}

	/// <summary>
	/// Builds a barcode image from a code text and a symbology (Code 128 unless set).
	/// </summary>
	public class BarCodeBuilder
	{
		// Size of one module (bar or cell) in pixels, and the height of a linear symbol.
		private const int LinearModuleWidth = 2;
		private const int LinearHeight = 80;
		private const int MatrixModuleSize = 4;

		public BarCodeBuilder()
		{
			this.EncodeType = EncodeTypes.Code128;
			this.DatamatrixEcc = DataMatrixEccType.EccAuto;
		}

		public string CodeText { get; set; }

		public BaseEncodeType EncodeType { get; set; }

		/// <summary>
		/// DataMatrix error correction; ZXing.Net writes ECC 200 symbols, which both values give.
		/// </summary>
		public DataMatrixEccType DatamatrixEcc { get; set; }

		/// <summary>
		/// Whether a code text the symbology cannot hold throws. The encoder here never alters a code
		/// text, so such a text always throws from <see cref="Save"/>.
		/// </summary>
		public bool ThrowExceptionWhenCodeTextIncorrect { get; set; }

		/// <summary>
		/// Encodes <see cref="CodeText"/> and saves the symbol as an image file.
		/// </summary>
		public void Save(string path, BarCodeImageFormat format)
		{
			if (string.IsNullOrEmpty(this.CodeText))
			{
				throw new InvalidOperationException("The barcode has no code text.");
			}

			BaseEncodeType type = this.EncodeType ?? EncodeTypes.Code128;
			var writer = new BarcodeWriter
			{
				Format = type.Format,
				Options = new EncodingOptions { Width = 0, Height = 0 }
			};

			BitMatrix matrix;
			try
			{
				matrix = writer.Encode(this.CodeText);
			}
			catch (Exception ex) when (ex is ArgumentException || ex is WriterException)
			{
				throw new ArgumentException(string.Format("The code text '{0}' cannot be encoded as {1}: {2}", this.CodeText, type.TypeName, ex.Message), ex);
			}

			if (type.TwoDimensional)
			{
				writer.Options.Width = matrix.Width * MatrixModuleSize;
				writer.Options.Height = matrix.Height * MatrixModuleSize;
			}
			else
			{
				writer.Options.Width = matrix.Width * LinearModuleWidth;
				writer.Options.Height = LinearHeight;
			}

			using (Bitmap bitmap = writer.Write(this.CodeText))
			{
				bitmap.Save(path, ImageFormat.Png);
			}
		}
	}
}
