// Stand-in for the paid barcode library's symbology types (Aspose.BarCode.Generation: BaseEncodeType,
// EncodeTypes, DataMatrixEccType). Each symbology is handed on to a ZXing.Net barcode format. Only
// what the application calls, plus the symbologies a barcode stamp's JSON settings can name.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using ZXing;

namespace Aspose.BarCode.Generation
{
	/// <summary>
	/// A barcode symbology. In JSON settings it is written as its name (for example "QR").
	/// </summary>
	[TypeConverter(typeof(EncodeTypeConverter))]
	public class BaseEncodeType
	{
		internal BaseEncodeType(string typeName, BarcodeFormat format, bool twoDimensional)
		{
			this.TypeName = typeName;
			this.Format = format;
			this.TwoDimensional = twoDimensional;
		}

		public string TypeName { get; private set; }

		internal BarcodeFormat Format { get; private set; }

		internal bool TwoDimensional { get; private set; }

		/// <summary>
		/// Finds a symbology by its name, ignoring case.
		/// </summary>
		public static bool TryParse(string parsingType, out BaseEncodeType result)
		{
			result = EncodeTypes.All.FirstOrDefault(t => string.Equals(t.TypeName, parsingType?.Trim(), StringComparison.OrdinalIgnoreCase));
			return result != null;
		}

		public override string ToString()
		{
			return this.TypeName;
		}
	}

	/// <summary>
	/// The symbologies that can be generated.
	/// </summary>
	public static class EncodeTypes
	{
		public static readonly BaseEncodeType QR = new BaseEncodeType("QR", BarcodeFormat.QR_CODE, true);
		public static readonly BaseEncodeType DataMatrix = new BaseEncodeType("DataMatrix", BarcodeFormat.DATA_MATRIX, true);
		public static readonly BaseEncodeType Pdf417 = new BaseEncodeType("Pdf417", BarcodeFormat.PDF_417, true);
		public static readonly BaseEncodeType Aztec = new BaseEncodeType("Aztec", BarcodeFormat.AZTEC, true);
		public static readonly BaseEncodeType Code128 = new BaseEncodeType("Code128", BarcodeFormat.CODE_128, false);
		public static readonly BaseEncodeType Code39Standard = new BaseEncodeType("Code39Standard", BarcodeFormat.CODE_39, false);
		public static readonly BaseEncodeType Code93Standard = new BaseEncodeType("Code93Standard", BarcodeFormat.CODE_93, false);
		public static readonly BaseEncodeType EAN13 = new BaseEncodeType("EAN13", BarcodeFormat.EAN_13, false);
		public static readonly BaseEncodeType EAN8 = new BaseEncodeType("EAN8", BarcodeFormat.EAN_8, false);
		public static readonly BaseEncodeType UPCA = new BaseEncodeType("UPCA", BarcodeFormat.UPC_A, false);
		public static readonly BaseEncodeType UPCE = new BaseEncodeType("UPCE", BarcodeFormat.UPC_E, false);
		public static readonly BaseEncodeType Codabar = new BaseEncodeType("Codabar", BarcodeFormat.CODABAR, false);
		public static readonly BaseEncodeType Interleaved2of5 = new BaseEncodeType("Interleaved2of5", BarcodeFormat.ITF, false);

		internal static readonly BaseEncodeType[] All =
		{
			QR, DataMatrix, Pdf417, Aztec, Code128, Code39Standard, Code93Standard, EAN13, EAN8, UPCA, UPCE, Codabar, Interleaved2of5
		};
	}

	/// <summary>
	/// Error correction of a DataMatrix symbol.
	/// </summary>
	public enum DataMatrixEccType
	{
		EccAuto,
		Ecc200
	}

	/// <summary>
	/// Reads and writes a symbology as its name, so JSON settings can hold it as a string.
	/// </summary>
	internal class EncodeTypeConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value is string name)
			{
				BaseEncodeType result;
				if (!BaseEncodeType.TryParse(name, out result))
				{
					throw new System.FormatException(string.Format("'{0}' is not a known barcode symbology.", name));
				}
				return result;
			}
			return base.ConvertFrom(context, culture, value);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string) && value is BaseEncodeType type)
			{
				return type.TypeName;
			}
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
