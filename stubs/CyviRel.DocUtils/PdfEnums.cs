// Stand-in for the document library (CyviRel.DocUtils): the PDF version and PDF/A conformance
// settings the application passes to it.
namespace CyviRel.DocUtils
{
	/// <summary>
	/// The PDF version or standard a saved document is written for.
	/// </summary>
	public enum PdfFormat
	{
		v_1_3,
		v_1_4,
		v_1_5,
		v_1_6,
		v_1_7,
		PDF_A_1A,
		PDF_A_1B,
		PDF_A_2A,
		PDF_A_2B,
		PDF_A_3A,
		PDF_A_3B,
		PDF_X_1A,
		PDF_X_3
	}

	/// <summary>
	/// The PDF/A conformance of a converted document: none, level A or level B.
	/// </summary>
	public enum PdfCompliance
	{
		NONE,
		NoCompliance = NONE,
		PDFA,
		PDFB
	}
}
