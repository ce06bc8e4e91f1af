using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CyviRel.ComplianceKit.PDFProcessor;
using CyviRel.VAF.Common;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using Xunit;
using ZXing;

namespace CyviRel.ComplianceKit.Tests
{
	public class PDFProcessorTests
	{
		/// <summary>
		/// Object type of the specifications made by CreateSpecification.
		/// </summary>
		private const int Specification = 102;
		private const int PdfStatus = 1101;
		/// <summary>
		/// Lookup item IDs of the PdfStatus property; Status returns 0 when it is unset, which none
		/// of these uses.
		/// </summary>
		private const int Pending = 1;
		private const int Failed = 3;
		private const int Completed = 5;

		[Fact]
		public void CheckInCreatesTheReportFromTheRenditionInstruction()
		{
			var test = Start();
			var spec = CreateSpecification(test.Vault, "Pump P-100");

			// A check-out and check-in queues the rendition; the status stays Pending until the
			// queue runs.
			var checkedOut = test.Vault.ObjectOperations.CheckOut(spec);
			test.Vault.ObjectOperations.CheckIn(checkedOut.ObjVer);
			Assert.Equal(Pending, Status(test.Vault, spec));

			// Tasks run only when the queue is run here, so the Pending check above sees the state
			// before processing.
			RunPdfTasks(test);

			Assert.False(test.Vault.ObjectOperations.IsObjectCheckedOut(spec));
			Assert.Equal(Completed, Status(test.Vault, spec));
			var report = Reports(test.Vault).Single();
			Assert.Equal("Spec sheet: Pump P-100", report.Title);
			Assert.Contains("Specification sheet: Pump P-100", PdfText(test.Vault, report.ObjVer));
		}

		[Fact]
		public void AVaultWithoutTheValidWorkflowsPropertyStillRendersNewObjects()
		{
			// The vault definition is edited in memory and written to a temporary file because
			// TestApplication.Start takes a path.
			var vault = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Vaults", "PDFProcessor.json")));
			// Removes property definitions 1109 and 1110; rendering must still work without them.
			vault["propertyDefs"].Where(p => (int)p["id"] == 1109 || (int)p["id"] == 1110).ToList().ForEach(p => p.Remove());
			string path = Path.GetTempFileName();
			File.WriteAllText(path, vault.ToString());
			var test = TestApplication.Start(path).Configure(PDFProcessorModule.ConfigKey, new { Enabled = true });
			// Deleted right after Start, which has already read it.
			File.Delete(path);
			var spec = CreateSpecification(test.Vault, "Pump P-100");

			RunPdfTasks(test);

			Assert.Equal(Completed, Status(test.Vault, spec));
			Assert.Equal("Spec sheet: Pump P-100", Reports(test.Vault).Single().Title);
		}

		[Fact]
		public void RetryPendingTargetsQueuesStuckObjectsOnce()
		{
			var test = Start();
			// Left checked out with status Pending and never queued by a check-in;
			// RetryPendingTargets must find it.
			var spec = CreateSpecification(test.Vault, "Valve V-7", Pending, checkIn: false);

			// The first call queues exactly one task; the second finds none, so an object is
			// queued only once.
			Assert.Contains(string.Format(Resources.TextResources.PdfRecreate_TasksAdded, 1), test.Execute("PDFProcessor.RetryPendingTargets"));
			// Escaped because the answer is JSON, in which the resource text appears with its
			// quotes and backslashes escaped.
			Assert.Contains(Escaped(Resources.TextResources.PdfRecreate_NoneFound), test.Execute("PDFProcessor.RetryPendingTargets"));
			RunPdfTasks(test);

			Assert.Equal(Completed, Status(test.Vault, spec));
			Assert.Equal("Spec sheet: Valve V-7", Reports(test.Vault).Single().Title);
		}

		[Fact]
		public void AFailedRenditionLeavesTheObjectFailedAndCheckedIn()
		{
			var test = Start();
			// A text file with an unknown extension under instruction 2 makes the rendition fail.
			var spec = CreateSpecification(test.Vault, "Gauge G-3", file: "not a document", extension: "xyz", instruction: 2);

			RunPdfTasks(test);

			// Even on failure the object must end checked in, with status Failed.
			Assert.False(test.Vault.ObjectOperations.IsObjectCheckedOut(spec));
			Assert.Equal(Failed, Status(test.Vault, spec));
		}

		[Fact]
		public void GenerateReportCreatesTheReportObject()
		{
			var test = Start();
			var spec = CreateSpecification(test.Vault, "Pump P-100");

			var result = JObject.Parse(AsUser(test, "PDFProcessor.GenerateReport", "102-" + spec.ID + "-1", "101-1-1"));

			var report = Reports(test.Vault).Single();
			Assert.Equal(report.ObjVer.ID, (int)result["OutputObject"]["ID"]);
			Assert.Contains("Specification sheet: Pump P-100", PdfText(test.Vault, report.ObjVer));
		}

		[Fact]
		public void CustomRenditionIsListedAndCreatedFromTheObjectsFiles()
		{
			// NameFormat "{0} - {1}" yields "DataSheet - Pump P-100": the rendition key, then the
			// object title.
			var test = Start(new
			{
				Enabled = true,
				Renditions = new[] { new { Key = "DataSheet", Name = "Data sheet", OutputClass = "2", NameFormat = "{0} - {1}", Parts = new[] { new { Mode = "Convert" } } } }
			});
			var spec = CreateSpecification(test.Vault, "Pump P-100", file: "Flow rate 40 l/min");
			string objVer = "102-" + spec.ID + "-1";

			Assert.Equal("DataSheet", (string)JObject.Parse(AsUser(test, "ComboRendition.ListRenditions", objVer))["List"][0]["Key"]);
			AsUser(test, "ComboRendition.CreateRendition", objVer, "DataSheet");

			var rendition = Reports(test.Vault).Single();
			Assert.Equal("DataSheet - Pump P-100", rendition.Title);
			Assert.Contains("Flow rate 40 l/min", PdfText(test.Vault, rendition.ObjVer));
			// An unknown rendition key throws.
			Assert.ThrowsAny<Exception>(() => AsUser(test, "ComboRendition.CreateRendition", objVer, "Unknown"));
		}

		[Fact]
		public void AReportPartReportsTheReferencedObjects()
		{
			// The Report part takes the XSLT as a file path; the stylesheet prints the display
			// name of the referenced object.
			string xslt = Path.GetTempFileName();
			File.WriteAllText(xslt, "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:template match=\"/\"><Pdf><Section><Text>Object: <xsl:value-of select=\"/object/@display-name\"/></Text></Section></Pdf></xsl:template></xsl:stylesheet>");
			var test = Start(new
			{
				Enabled = true,
				Renditions = new[] { new { Key = "Instructions", Name = "Instructions", OutputClass = "2", NameFormat = "{0} - {1}", Parts = new[] { new { Mode = "Report", Xslt = xslt, Reference = new[] { new { Property = "1100" } } } } } }
			});
			var spec = CreateSpecification(test.Vault, "Pump P-100");

			AsUser(test, "ComboRendition.CreateRendition", "102-" + spec.ID + "-1", "Instructions");
			File.Delete(xslt);

			var text = PdfText(test.Vault, Reports(test.Vault).Single().ObjVer);
			// The part follows property 1100 to the instruction, so the text shows "Spec sheet"
			// and not the specification's own title.
			Assert.Contains("Object: Spec sheet", text);
			Assert.DoesNotContain("Pump P-100", text);
		}

		[Fact]
		public void ReportAndConcatenationAreWrittenToTheGivenPaths()
		{
			var test = Start();
			var spec = CreateSpecification(test.Vault, "Pump P-100");
			// A unique folder per run, removed with everything in it at the end.
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			try
			{
				string report = Path.Combine(folder, "report.pdf"), both = Path.Combine(folder, "both.pdf");
				AsUser(test, "PDFProcessor.GenerateToTempFile", "102-" + spec.ID + "-1", "101-1-1", report);
				Assert.Contains("Specification sheet: Pump P-100", PdfFileText(report));

				// report.pdf given twice gives two pages, one per input here, and the inputs are
				// kept.
				test.Execute("PDFProcessor.ConcatenateToTempFile", both, report, report);
				Assert.Equal(2, PdfReader.Open(both, PdfDocumentOpenMode.Import).PageCount);
				Assert.True(File.Exists(report));

				// Concatenating into the now existing both.pdf throws.
				Assert.ThrowsAny<Exception>(() => test.Execute("PDFProcessor.ConcatenateToTempFile", both, report, report));
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void SynchronousProcessingPutsTheReportIntoTheObject()
		{
			var test = Start();
			var spec = CreateSpecification(test.Vault, "Pump P-100");

			// Returns the ObjVer string of the version that holds the PDF, so the version is above
			// 1.
			var objVer = MFUtils.ParseObjVerString(test.Execute("PDFProcessor.StartSynchronousPdfProcessing", "102-" + spec.ID + "-1"));

			Assert.True(objVer.Version > 1);
			var files = test.Vault.ObjectFileOperations.GetFiles(objVer);
			Assert.Equal("pdf", files[1].Extension);
			Assert.Contains("Specification sheet: Pump P-100", PdfText(test.Vault, objVer));
		}

		[Fact]
		public void BarcodeImageEncodesTheTextAndBadBarcodeFormatsAreRefused()
		{
			var test = Start();

			var result = JObject.Parse(test.Execute("PDFProcessor.GenerateBarcodeImage", "P-100"));

			// The image is decoded back with ZXing to check the text round-trips.
			using (var image = new Bitmap(new MemoryStream(Convert.FromBase64String((string)result["Data"]))))
				Assert.Equal("P-100", new BarcodeReader().Decode(image).Text);

			var properties = new PropertyValues();
			properties.Add(-1, Property(100, MFDataType.MFDatatypeLookup, 13));
			properties.Add(-1, Property(0, MFDataType.MFDatatypeText, "Stamp"));
			// Made with check-in, then checked out so property 1106 can be set to malformed JSON.
			var stamp = test.Vault.ObjectOperations.CreateNewObjectEx(103, properties, null, false, true).ObjVer.ObjID;
			var checkedOut = test.Vault.ObjectOperations.CheckOut(stamp);
			test.Vault.ObjectPropertyOperations.SetProperty(checkedOut.ObjVer, Property(1106, MFDataType.MFDatatypeMultiLineText, "{ not json"));
			// Check-in with malformed barcode settings in property 1106 is refused.
			Assert.ThrowsAny<Exception>(() => test.Vault.ObjectOperations.CheckIn(checkedOut.ObjVer));
		}

		private static TestApplication Start(object configuration = null)
		{
			return TestApplication.Start("PDFProcessor.json").Configure(PDFProcessorModule.ConfigKey, configuration ?? new { Enabled = true });
		}

		private static void RunPdfTasks(TestApplication test)
		{
			test.Application.TaskManager.RunTaskQueues(PDFProcessorModule.QueueId, true);
		}

		/// <summary>
		/// A specification that refers to the "Spec sheet" metadata rendition instruction, with an optional PDF status and text file.
		/// </summary>
		private static ObjID CreateSpecification(Vault vault, string title, int status = 0, string file = null, bool checkIn = true, string extension = "txt", int instruction = 1)
		{
			var properties = new PropertyValues();
			properties.Add(-1, Property(100, MFDataType.MFDatatypeLookup, 1));
			properties.Add(-1, Property(0, MFDataType.MFDatatypeText, title));
			// The instruction lookup; 1 by default, 2 for a rendition meant to fail.
			properties.Add(-1, Property(1100, MFDataType.MFDatatypeMultiSelectLookup, new[] { instruction }));
			// Status 0 leaves PdfStatus unset, which Status reads back as 0.
			if (status != 0)
				properties.Add(-1, Property(PdfStatus, MFDataType.MFDatatypeLookup, status));
			SourceObjectFiles files = null;
			if (file != null)
			{
				string path = Path.GetTempFileName();
				File.WriteAllText(path, file);
				files = new SourceObjectFiles();
				files.AddFile("Data", extension, path);
			}
			return vault.ObjectOperations.CreateNewObjectEx(Specification, properties, files, false, checkIn).ObjVer.ObjID;
		}

		/// <summary>
		/// Calls an extension method as the vault's user 1 (a person with a login account).
		/// </summary>
		private static string AsUser(TestApplication test, string method, params string[] input)
		{
			// Input is a JSON array of strings, the form these extension methods read.
			return test.Vault.AsUser(1).ExtensionMethodOperations.ExecuteVaultExtensionMethod(method, JsonConvert.SerializeObject(input));
		}

		private static string Escaped(string text)
		{
			// Serializing applies JSON escaping and Trim drops the outer quotes: a"b becomes a\"b.
			return JsonConvert.SerializeObject(text).Trim('"');
		}

		private static PropertyValue Property(int id, MFDataType type, object value)
		{
			var property = new PropertyValue { PropertyDef = id };
			property.TypedValue.SetValue(type, value);
			return property;
		}

		private static int Status(Vault vault, ObjID objID)
		{
			var latest = vault.ObjectOperations.GetLatestObjVer(objID, false, false);
			var value = vault.ObjectPropertyOperations.GetProperty(latest, PdfStatus).TypedValue;
			return value.IsNULL() ? 0 : value.GetLookupID();
		}

		private static ObjectVersion[] Reports(Vault vault)
		{
			var conditions = new SearchConditions();
			var condition = new SearchCondition();
			condition.ConditionType = MFConditionType.MFConditionTypeEqual;
			condition.Expression.SetPropertyValueExpression(100, MFParentChildBehavior.MFParentChildBehaviorNone);
			condition.TypedValue.SetValue(MFDataType.MFDatatypeLookup, 2);
			conditions.Add(-1, condition);
			// Reports and renditions are found as objects whose property 100 is 2.
			return vault.ObjectSearchOperations.SearchForObjectsByConditions(conditions, MFSearchFlags.MFSearchFlagNone, false).Cast<ObjectVersion>().ToArray();
		}

		private static string PdfText(Vault vault, ObjVer objVer)
		{
			// Downloaded to a temporary file that is deleted in finally.
			var file = vault.ObjectFileOperations.GetFiles(objVer)[1];
			string path = Path.GetTempFileName();
			try
			{
				vault.ObjectFileOperations.DownloadFile(file.ID, file.Version, path);
				return PdfFileText(path);
			}
			finally
			{
				File.Delete(path);
			}
		}

		/// <summary>
		/// The text drawn on the pages of a PDF file, read back through the fonts' ToUnicode maps.
		/// </summary>
		internal static string PdfFileText(string path)
		{
			var text = new StringBuilder();
			using (var document = PdfReader.Open(path, PdfDocumentOpenMode.Import))
			{
				foreach (var page in document.Pages)
				{
					// The glyph map is rebuilt per page because each page has its own font
					// resources.
					var map = new Dictionary<int, char>();
					// Font entries may be indirect references, resolved before reading; a page
					// without /Font adds nothing.
					foreach (var font in page.Resources.Elements.GetDictionary("/Font")?.Elements.Values.Select(v => (v as PdfReference)?.Value ?? v).OfType<PdfDictionary>() ?? Enumerable.Empty<PdfDictionary>())
					{
						// A font without a ToUnicode stream adds no entries, so its glyphs read as
						// '?'.
						string cmap = Encoding.ASCII.GetString(font.Elements.GetDictionary("/ToUnicode")?.Stream.UnfilteredValue ?? new byte[0]);
						// Matches bfrange entries (three hex values) and bfchar entries (two). The
						// three-value branch comes first; otherwise the first pair of a range
						// would be read as a single mapping.
						foreach (Match m in Regex.Matches(cmap, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>|<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>"))
						{
							if (m.Groups[1].Success)
								for (int g = Convert.ToInt32(m.Groups[1].Value, 16), u = Convert.ToInt32(m.Groups[3].Value, 16); g <= Convert.ToInt32(m.Groups[2].Value, 16); g++, u++)
									map[g] = (char)u;
							else
								map[Convert.ToInt32(m.Groups[4].Value, 16)] = (char)Convert.ToInt32(m.Groups[5].Value, 16);
						}
					}
					// Strings are read as two-byte glyph codes, high byte first: bytes 0x00 0x03
					// give code 3. An odd trailing byte is dropped.
					foreach (var s in Flatten(ContentReader.ReadContent(page)).OfType<CString>())
						for (int i = 0; i + 1 < s.Value.Length; i += 2)
							text.Append(map.TryGetValue(s.Value[i] * 256 + s.Value[i + 1], out char c) ? c : '?');
				}
			}
			return text.ToString();
		}

		/// <summary>
		/// Walks operators and their operands depth-first, so strings inside arrays, as in TJ, are
		/// found too.
		/// </summary>
		private static IEnumerable<CObject> Flatten(CObject item)
		{
			yield return item;
			var children = item is COperator op ? op.Operands : item as CSequence;
			// Objects that are neither operators nor sequences have no children, which ends the
			// recursion.
			foreach (var child in children ?? new CSequence())
				foreach (var inner in Flatten(child))
					yield return inner;
		}
	}
}
