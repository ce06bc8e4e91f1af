// Stand-in helper shared by the document library stand-ins (CyviRel.DocUtils and, linked into it,
// CyviRel.MetadataRendition): transforms an XML file with an XSLT (System.Xml.Xsl) and lays out the
// result as PDF pages.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Xsl;

namespace CyviRel.DocUtils
{
	/// <summary>
	/// A plain layout of the transform's result: every element holding text becomes a paragraph (font
	/// from the FontName and FontSize attributes on it or its ancestors), an Image element shows its
	/// File, a Section after content starts a new page. A result that is not XML is laid out as text.
	/// </summary>
	internal static class XmlPdfRenderer
	{
		internal static void Render(string xmlPath, string xsltPath, string outputPdfPath)
		{
			var transform = new XslCompiledTransform();
			transform.Load(xsltPath, new XsltSettings(true, false), new XmlUrlResolver());

			string result;
			using (var writer = new StringWriter(CultureInfo.InvariantCulture))
			{
				transform.Transform(xmlPath, null, writer);
				result = writer.ToString();
			}

			XmlDocument output = new XmlDocument();
			try
			{
				output.LoadXml(result);
			}
			catch (XmlException)
			{
				output = null;
			}

			using (var pages = new PageWriter())
			{
				if (output?.DocumentElement != null)
				{
					WriteElement(pages, output.DocumentElement, null, 0);
				}
				else if (!string.IsNullOrWhiteSpace(result))
				{
					pages.WriteParagraph(result);
				}
				pages.Save(outputPdfPath);
			}
		}

		private static void WriteElement(PageWriter pages, XmlElement element, string fontName, double fontSize)
		{
			fontName = Attribute(element, "FontName") ?? fontName;
			double size;
			if (double.TryParse(Attribute(element, "FontSize"), NumberStyles.Float, CultureInfo.InvariantCulture, out size) && size > 0)
			{
				fontSize = size;
			}

			if (string.Equals(element.LocalName, "Image", StringComparison.OrdinalIgnoreCase))
			{
				string file = Attribute(element, "File");
				if (!string.IsNullOrEmpty(file))
				{
					pages.WriteImage(File.ReadAllBytes(file));
				}
				return;
			}

			if (string.Equals(element.LocalName, "Section", StringComparison.OrdinalIgnoreCase) && pages.PageHasContent)
			{
				pages.NewPage();
			}

			bool holdsText = element.ChildNodes.Cast<XmlNode>().Any(n => (n is XmlText || n is XmlCDataSection) && !string.IsNullOrWhiteSpace(n.Value));
			if (holdsText)
			{
				pages.WriteParagraph(Regex.Replace(element.InnerText, @"\s+", " ").Trim(), fontName, fontSize);
				return;
			}

			foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
			{
				WriteElement(pages, child, fontName, fontSize);
			}
		}

		private static string Attribute(XmlElement element, string name)
		{
			return element.Attributes.Cast<XmlAttribute>().FirstOrDefault(a => string.Equals(a.LocalName, name, StringComparison.OrdinalIgnoreCase))?.Value;
		}
	}
}
