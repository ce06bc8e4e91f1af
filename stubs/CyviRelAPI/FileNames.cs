// Stand-in for the document server's API (CyviRelAPI): the namespace CyviRelAPI.File, which the
// application names in a using alias (PDFProcessor), holding the stand-in's file-name helper.
namespace CyviRelAPI.File
{
	internal static class FileNames
	{
		/// <summary>The name of a file on disk: title, and the extension after a dot when there is one.</summary>
		public static string Of(string title, string extension) => string.IsNullOrEmpty(extension) ? title ?? "" : (title ?? "") + "." + extension;
	}
}
