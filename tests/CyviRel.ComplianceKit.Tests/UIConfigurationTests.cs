using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CyviRel.ComplianceKit.Common;
using CyviRelAPI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyviRel.ComplianceKit.Tests
{
	public class UIConfigurationTests
	{
		private const string Key = "M-Files.ComplianceKit.UIConfiguration";
		/// <summary>
		/// The packages written by Package carry these GUIDs. Kit is their master application GUID.
		/// </summary>
		private const string HomeScreen = "61BF8F88-9F27-4196-9E84-5072662E8D51";
		private const string QmsUi = "4DB617FA-688D-4D1F-AF31-313DEA59042F";
		private const string Kit = "58E4F21F-A933-417D-9C9D-DCC7EA170EE3";

		[Fact]
		public void LandingPageConfigurationGivesTheClientItsSettings()
		{
			var test = TestApplication.Start("UIConfiguration.json").Configure(Key, new
			{
				Enabled = true,
				NoCopyClasses = new[] { "Test.Class.Part" },
				NoCheckOutClasses = new[] { "Test.Class.Meeting" },
				CalendarEventTypes = new[] { new { Class = "Test.Class.Meeting", StartDate = "Test.Property.MeetingDate" } },
				RelatedObjectRules = new
				{
					HideSpecificRelationshipsFromMainObject = new[] { new { Name = "Parts", MainObjectType = new[] { "0" }, PropertyDef = new[] { "Test.Property.Parts" }, MatchToRelationships = false } }
				}
			});

			var page = JObject.Parse(test.Execute("GetLandingPageConfiguration"));

			Assert.True((bool)page["Enabled"]);
			Assert.Equal("Test.Class.Meeting", (string)page["CalendarEventTypes"][0]["Class"]);
			Assert.Equal("Test.Property.MeetingDate", (string)page["CalendarEventTypes"][0]["StartDate"]);
			Assert.Equal("Test.Class.Part", (string)page["NoCopyClasses"].Single());
			Assert.Equal("Test.Class.Meeting", (string)page["NoCheckOutClasses"].Single());
			// The rules go in the client's registry form: "hide" becomes CanShow 0, and the lists become ID lists.
			var rule = page["RelatedObjectRules"]["CanShowRelationshipAsRelatedObject"]["Parts"];
			Assert.Equal(0, (int)rule["CanShow"]);
			Assert.Equal("0", (string)rule["MainObjectType"]);
			// The alias Test.Property.Parts resolves to ID 1002 in this vault.
			Assert.Equal("1002", (string)rule["PropertyDef"]);
			// MatchFromRelationships is not configured and comes out as "1". The configured false
			// becomes "0".
			Assert.Equal("1", (string)rule["MatchFromRelationships"]);
			Assert.Equal("0", (string)rule["MatchToRelationships"]);
		}

		[Fact]
		public void UpdateUiAppInstallationInstallsAndUninstallsTheHomeScreen()
		{
			// The module is left disabled: the command stays available all the same.
			var test = TestApplication.Start("UIConfiguration.json");
			// Home Screen is recorded as not installed, so the flip to true can be seen.
			var settings = ComplianceKitConfiguration.Load(test.Vault);
			settings.Applications.Add(new ApplicationInstallSettings { Name = "Home Screen", Guid = HomeScreen, Install = false });
			settings.Save(test.Vault);

			// A unique folder keeps runs apart, and it is deleted in finally.
			string folder = Path.Combine(Path.GetTempPath(), "uiconf-" + Guid.NewGuid().ToString("N"));
			string current = Directory.GetCurrentDirectory();
			Directory.CreateDirectory(folder);
			try
			{
				Package(folder, "HomeScreen", HomeScreen);
				Package(folder, "QmsUi", QmsUi);
				// The command is given no folder, so the packages are found through the current
				// directory. That directory is restored before the folder is deleted.
				Directory.SetCurrentDirectory(folder);

				var installed = JObject.Parse(test.Execute("UpdateUiAppInstallation", "InstallHomeScreen2018"));
				// The reply offers the opposite action.
				Assert.Contains("UninstallHomeScreen2018", (string)installed["Directives"][0]["Content"]);
				// Both packages end up installed.
				Assert.Equal(new[] { Braced(HomeScreen), Braced(QmsUi) }, Applications(test.Vault));
				Assert.True(ComplianceKitConfiguration.Load(test.Vault).Applications.Single(a => a.Guid == HomeScreen).Install);

				var uninstalled = JObject.Parse(test.Execute("UpdateUiAppInstallation", "UninstallHomeScreen2018"));
				Assert.Contains("InstallHomeScreen2018", (string)uninstalled["Directives"][0]["Content"]);
				Assert.DoesNotContain("UninstallHomeScreen2018", (string)uninstalled["Directives"][0]["Content"]);
				// Uninstalling removes only Home Screen.
				Assert.Equal(new[] { Braced(QmsUi) }, Applications(test.Vault));
				Assert.False(ComplianceKitConfiguration.Load(test.Vault).Applications.Single(a => a.Guid == HomeScreen).Install);

				// An unknown action throws ArgumentException.
				Assert.ThrowsAny<ArgumentException>(() => test.Execute("UpdateUiAppInstallation", "Reinstall"));
			}
			finally
			{
				Directory.SetCurrentDirectory(current);
				Directory.Delete(folder, true);
			}
		}

		/// <summary>
		/// Application IDs come back wrapped in braces.
		/// </summary>
		private static string Braced(string guid) => "{" + guid + "}";

		private static string[] Applications(Vault vault)
		{
			// Sorting on the comparison puts QmsUi last (false sorts first), so the result does
			// not depend on the vault's order.
			return vault.CustomApplicationManagementOperations.GetCustomApplications().Cast<CustomApplication>().Select(a => a.ID).OrderBy(id => id == Braced(QmsUi)).ToArray();
		}

		/// <summary>
		/// An application package of the kit, as shipped beside the application.
		/// </summary>
		private static void Package(string folder, string name, string guid)
		{
			// A .mfappx is a zip holding appdef.xml. The master GUID ties each package to the kit.
			using (var zip = ZipFile.Open(Path.Combine(folder, name + ".mfappx"), ZipArchiveMode.Create))
			using (var writer = new StreamWriter(zip.CreateEntry("appdef.xml").Open()))
				writer.Write($"<application type=\"client-application\"><guid>{guid}</guid><name>{name}</name><master-application-guid>{Kit}</master-application-guid></application>");
		}
	}
}
