// Stand-in for the paid PDF library's document permissions (Aspose.Pdf.Facades.DocumentPrivilege):
// which operations a reader of a protected document may do. Only what the application calls.
namespace Aspose.Pdf.Facades
{
	/// <summary>
	/// The set of permissions for a document; each flag allows one kind of operation.
	/// </summary>
	public class DocumentPrivilege
	{
		private DocumentPrivilege(bool allowed)
		{
			this.AllowAssembly = allowed;
			this.AllowCopy = allowed;
			this.AllowDegradedPrinting = allowed;
			this.AllowFillIn = allowed;
			this.AllowModifyAnnotations = allowed;
			this.AllowModifyContents = allowed;
			this.AllowPrint = allowed;
			this.AllowScreenReaders = allowed;
		}

		/// <summary>
		/// A new set that allows everything.
		/// </summary>
		public static DocumentPrivilege AllowAll
		{
			get { return new DocumentPrivilege(true); }
		}

		/// <summary>
		/// A new set that allows nothing.
		/// </summary>
		public static DocumentPrivilege ForbidAll
		{
			get { return new DocumentPrivilege(false); }
		}

		/// <summary>Insert, rotate or delete pages.</summary>
		public bool AllowAssembly { get; set; }

		/// <summary>Copy or extract text and graphics.</summary>
		public bool AllowCopy { get; set; }

		/// <summary>Print at full quality; off leaves only low-resolution printing (the caller's "restrict high-resolution printing").</summary>
		public bool AllowDegradedPrinting { get; set; }

		/// <summary>Fill in form fields.</summary>
		public bool AllowFillIn { get; set; }

		/// <summary>Add or change annotations.</summary>
		public bool AllowModifyAnnotations { get; set; }

		/// <summary>Change the contents.</summary>
		public bool AllowModifyContents { get; set; }

		/// <summary>Print.</summary>
		public bool AllowPrint { get; set; }

		/// <summary>Extract content for accessibility.</summary>
		public bool AllowScreenReaders { get; set; }
	}
}
