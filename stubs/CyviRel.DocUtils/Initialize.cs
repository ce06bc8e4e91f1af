// Stand-in for the document library (CyviRel.DocUtils): its start-up call, Initialize.LoadLicenses.
namespace CyviRel.DocUtils
{
	public static class Initialize
	{
		/// <summary>
		/// Prepares the document library. The libraries behind this stand-in (PDFsharp, ZXing.Net)
		/// need no licence; what they need is a font lookup, which is set up here.
		/// </summary>
		public static void LoadLicenses()
		{
			InstalledFontResolver.Install();
		}
	}
}
