// Stand-in for the paid PDF library's document classes (Aspose.Pdf: Document, its page collection,
// DocumentInfo, InvalidPasswordException), handing on to PDFsharp. Only what the application calls.
using System;
using PdfSharp.Pdf;

namespace Aspose.Pdf
{
	/// <summary>
	/// A PDF document, new or read from a file, that can be changed and saved.
	/// </summary>
	public class Document : IDisposable
	{
		internal PdfDocument Inner { get; private set; }

		/// <summary>
		/// A new document without pages.
		/// </summary>
		public Document()
		{
			this.Inner = new PdfDocument();
			this.Pages = new PageCollection(this);
		}

		/// <summary>
		/// Reads the PDF file at the path. A file that needs a password throws
		/// <see cref="InvalidPasswordException"/>.
		/// </summary>
		public Document(string path)
		{
			this.Inner = PdfFiles.OpenForChange(path);
			this.Pages = new PageCollection(this);
		}

		public PageCollection Pages { get; private set; }

		/// <summary>
		/// The action the viewer runs when the document is opened; written when the document is saved.
		/// </summary>
		public Annotations.NamedAction OpenAction { get; set; }

		public void Save(string path)
		{
			if (this.OpenAction != null)
			{
				var action = new PdfDictionary(this.Inner);
				action.Elements["/S"] = new PdfName("/Named");
				action.Elements["/N"] = new PdfName("/" + this.OpenAction.Action);
				this.Inner.Internals.Catalog.Elements["/OpenAction"] = action;
			}
			this.Inner.Save(path);
		}

		public void Dispose()
		{
			this.Inner?.Dispose();
			this.Inner = null;
		}
	}

	/// <summary>
	/// The pages of a document.
	/// </summary>
	public class PageCollection
	{
		private readonly Document document;

		internal PageCollection(Document document)
		{
			this.document = document;
		}

		public int Count
		{
			get { return this.document.Inner.PageCount; }
		}

		/// <summary>
		/// Adds a blank page at the end.
		/// </summary>
		public void Add()
		{
			this.document.Inner.AddPage();
		}
	}

	/// <summary>
	/// The document information (title, author, subject, keywords and custom entries) of a document;
	/// changes are kept when the document is saved.
	/// </summary>
	public class DocumentInfo
	{
		private readonly PdfDocumentInformation info;

		public DocumentInfo(Document document)
		{
			this.info = document.Inner.Info;
		}

		public string Title
		{
			get { return this.info.Title; }
			set { this.info.Title = value; }
		}

		public string Author
		{
			get { return this.info.Author; }
			set { this.info.Author = value; }
		}

		public string Subject
		{
			get { return this.info.Subject; }
			set { this.info.Subject = value; }
		}

		public string Keywords
		{
			get { return this.info.Keywords; }
			set { this.info.Keywords = value; }
		}

		/// <summary>
		/// Adds a custom entry under the given name.
		/// </summary>
		public void Add(string key, string value)
		{
			this.info.Elements.SetString("/" + key, value);
		}
	}

	/// <summary>
	/// Thrown when a document needs a password that was not given, or was wrong.
	/// </summary>
	public class InvalidPasswordException : Exception
	{
		public InvalidPasswordException(string message)
			: base(message)
		{
		}
	}
}
