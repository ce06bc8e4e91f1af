using System;
using System.IO;
using System.Linq;
using CyviRel.ComplianceKit.PDFProcessor;
using CyviRel.VAF.Common;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf.IO;
using Xunit;

namespace CyviRel.ComplianceKit.Tests
{
	/// <summary>
	/// These tests call the controlled printing extension methods as a client would, with object
	/// versions passed as strings.
	/// </summary>
	public class ControlledPrintingTests
	{
		private const string ModuleKey = "M-Files.ComplianceKit.ControlledPrinting";
		private const string Sop = "0-1-1";
		private const int AvailableForPrinting = 12, Printed = 13, PrintFailed = 14;

		[Fact]
		public void ClientGetsTheRulesThatMatchItsSelection()
		{
			var test = Start();

			var configuration = JObject.Parse(Call(test, "ControlledPrinting.GetConfigurations"));
			Assert.Equal("Print SOP", (string)configuration["Rules"][0]["RuleDisplayName"]);
			Assert.Single(JArray.Parse(Call(test, "ControlledPrinting.GetRulesMatchingSelection", Sop, "SOP")));
			// 0-2-1 is an object that the rule's condition on property 100 does not select, so no
			// rule is returned for it.
			Assert.Empty(JArray.Parse(Call(test, "ControlledPrinting.GetRulesMatchingSelection", "0-2-1", "SOP")));
		}

		[Fact]
		public void ControlledPrintCreatesTheTrackingItemAndAnAutoPrintingPdf()
		{
			var test = Start();

			var result = JObject.Parse(Call(test, "ControlledPrinting.CreateControlledPrint", Sop, "SOP", "Audit"));

			var trackingItem = Latest(test.Vault, (string)result["originalObject"]);
			Assert.Equal(AvailableForPrinting, trackingItem.State);
			Assert.Equal("Audit", trackingItem.GetPropertyText(1136));
			Assert.Equal(1, trackingItem.GetLookupID(1131));
			var printout = Latest(test.Vault, (string)result["printoutObject"]);
			Assert.Equal(21, printout.Class);
			Assert.Equal(trackingItem.ID, printout.GetLookupID(1130));
			// The downloaded copy is a temp file and is deleted even when an assertion fails.
			string path = Download(test.Vault, printout);
			try
			{
				Assert.Contains("Clean the line every shift.", PDFProcessorTests.PdfFileText(path));
				// An OpenAction containing /Print makes the PDF start printing as soon as it is
				// opened.
				using (var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import))
					Assert.Contains("/Print", pdf.Internals.Catalog.Elements["/OpenAction"].ToString());
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void ConfirmedOrFailedPrintMovesTheTrackingItemAndDestroysThePrintout()
		{
			var test = Start();
			var first = JObject.Parse(Call(test, "ControlledPrinting.CreateControlledPrint", Sop, "SOP", "Audit"));
			var second = JObject.Parse(Call(test, "ControlledPrinting.CreateControlledPrint", Sop, "SOP", "Training"));
			// The server numbers the tracking items; the title shows the number.
			Assert.Equal("1", Latest(test.Vault, (string)first["originalObject"]).GetPropertyText(1135));
			Assert.Equal("2", Latest(test.Vault, (string)second["originalObject"]).GetPropertyText(1135));
			Assert.StartsWith("Tracking Item - [2] - ", Latest(test.Vault, (string)second["originalObject"]).Title);

			// "true" confirms the print and "false" reports it as failed. Either way the printout
			// object is destroyed, so reading it afterwards throws.
			Call(test, "ControlledPrinting.ConfirmPrint", (string)first["originalObject"], "true");
			Call(test, "ControlledPrinting.ConfirmPrint", (string)second["originalObject"], "false");

			Assert.Equal(Printed, Latest(test.Vault, (string)first["originalObject"]).State);
			Assert.Equal(PrintFailed, Latest(test.Vault, (string)second["originalObject"]).State);
			foreach (var printout in new[] { first, second })
				Assert.ThrowsAny<Exception>(() => Latest(test.Vault, (string)printout["printoutObject"]));
		}

		[Fact]
		public void UserSeesOnlyTheirOwnPrintoutsThatWaitForPrinting()
		{
			var test = Start();
			var result = JObject.Parse(Call(test, "ControlledPrinting.CreateControlledPrint", Sop, "SOP", "Audit"));
			string trackingItem = (string)result["originalObject"];

			var available = JArray.Parse(Call(test, "ControlledPrinting.GetAvailablePrintouts", Sop));
			Assert.Equal(Latest(test.Vault, trackingItem).ToString(), (string)available.Single());
			var details = JArray.Parse(Call(test, "ControlledPrinting.GetAvailablePrintoutDetails", Sop));
			Assert.Equal("Audit", (string)details.Single()["Reason"]);
			Assert.Equal("Print SOP", (string)details.Single()["Rule"]);
			Assert.Contains(Latest(test.Vault, (string)result["printoutObject"]).ID.ToString(), Call(test, "ControlledPrinting.ResolvePrintoutFromTrackingItem", trackingItem));
			// User 2 did not request this print and must see nothing.
			Assert.Empty(JArray.Parse(Call(test, 2, "ControlledPrinting.GetAvailablePrintouts", Sop)));

			Call(test, "ControlledPrinting.ConfirmPrint", trackingItem, "true");
			// A confirmed print no longer waits for printing, so it drops out of the list.
			Assert.Empty(JArray.Parse(Call(test, "ControlledPrinting.GetAvailablePrintouts", Sop)));
		}

		private static TestApplication Start()
		{
			// The PDF processor has to be enabled as well, otherwise the printout would not get
			// its PDF.
			return TestApplication.Start("ControlledPrinting.json")
				.Configure(PDFProcessorModule.ConfigKey, new { Enabled = true, CreatedFrom = new[] { "M-Files.ControlledPrinting.OriginalVersionSpecific" } })
				.Configure(ModuleKey, new
				{
					Enabled = true,
					ButtonGroupName = "Controlled printing",
					ButtonName = "Print",
					Workflows = new[]
					{
						new
						{
							Workflow = "M-Files.ComplianceKit.ControlledPrintTracking",
							InitialState = "Test.State.Requested",
							AvailableForPrintingStates = new[] { "M-Files.ComplianceKit.ControlledPrintTracking.AvailableForPrinting" },
							RequestPrintTransition = "Test.Transition.RequestPrint",
							PrintOkTransitions = new[] { "Test.Transition.Printed" },
							PrintFailedTransitions = new[] { "Test.Transition.PrintFailed" }
						}
					},
					ConfigurationRules = new[]
					{
						new
						{
							RuleName = "SOP",
							RuleDisplayName = "Print SOP",
							DocumentMatchingConditions = new[]
							{
								new { ConditionType = "MFConditionTypeEqual", Expression = new { Type = "MFExpressionTypePropertyValue", PropertyDef = "100" }, TypedValue = new { DataType = "MFDatatypeLookup", Value = 1 } }
							},
							TrackingItemWorkflow = "M-Files.ComplianceKit.ControlledPrintTracking",
							PDFRenditionInstruction = "{A7E5C3B1-9D2F-4E6A-8B4C-0F1E2D3C4B5A}"
						}
					}
				});
		}

		/// <summary>
		/// Calls as user 1, the user every test creates prints as.
		/// </summary>
		private static string Call(TestApplication test, string method, params string[] input)
		{
			return Call(test, 1, method, input);
		}

		/// <summary>
		/// Calls an extension method as a vault user, as the client does.
		/// </summary>
		private static string Call(TestApplication test, int user, string method, params string[] input)
		{
			// Arguments go to the server as a JSON array of strings.
			return test.Vault.AsUser(user).ExtensionMethodOperations.ExecuteVaultExtensionMethod(method, JsonConvert.SerializeObject(input));
		}

		private static ObjVerEx Latest(Vault vault, string objVer)
		{
			var parsed = MFUtils.ParseObjVerString(objVer);
			// Only the object ID from the string is used; the latest version is always read, so a
			// destroyed object makes this throw.
			return new ObjVerEx(vault, vault.ObjectOperations.GetLatestObjVer(parsed.ObjID, false, true));
		}

		private static string Download(Vault vault, ObjVerEx objVerEx)
		{
			var file = vault.ObjectFileOperations.GetFiles(objVerEx.ObjVer)[1];
			// GetTempFileName creates the file, and the caller must delete it.
			string path = Path.GetTempFileName();
			vault.ObjectFileOperations.DownloadFile(file.ID, file.Version, path);
			return path;
		}
	}
}
