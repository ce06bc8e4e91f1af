using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyviRel.ComplianceKit.Tests
{
	/// <summary>
	/// Both log tests set the process-wide MFAPPLOGDIRROOT variable. xUnit runs the tests of one
	/// class one after another, so they cannot see each other's log folder.
	/// </summary>
	public class DiagnosticsTests
	{
		[Fact]
		public void AdministratorSavesTheLoggingConfigurationAndSeesTheServerLogs()
		{
			// Each test uses a fresh folder, and the finally block clears the variable and deletes
			// the folder.
			var logRoot = Path.Combine(Path.GetTempPath(), "core-logs-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(logRoot);
			File.WriteAllText(Path.Combine(logRoot, "kit.log"), "started");
			Environment.SetEnvironmentVariable("MFAPPLOGDIRROOT", logRoot);
			try
			{
				var test = TestApplication.Start("QMSCore.json");
				Assert.Contains("Disabled", Request(test, "status"));

				Request(test, "save", JsonConvert.SerializeObject(new { Enabled = true }));
				Assert.True((bool)JObject.Parse(Request(test, "configuration"))["Enabled"]);
				Assert.Contains("Enabled", Request(test, "status"));

				var dashboard = JObject.Parse(Request(test, "command", "__ShowSelectLogDownloadDashboard"))["Directives"][0];
				Assert.Equal("ShowModalDashboard", (string)dashboard["Type"]);
				Assert.Contains("kit.log", (string)dashboard["Content"]);
				// The data folder placeholder must be replaced in the dashboard before it is
				// shown.
				Assert.DoesNotContain("%DATA%", (string)dashboard["Content"]);
			}
			finally
			{
				Environment.SetEnvironmentVariable("MFAPPLOGDIRROOT", null);
				Directory.Delete(logRoot, true);
			}
		}

		[Fact]
		public void AdministratorDownloadsTheSelectedServerLogsAsAZip()
		{
			var logRoot = Path.Combine(Path.GetTempPath(), "core-logs-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(logRoot);
			File.WriteAllText(Path.Combine(logRoot, "kit.log"), "started");
			File.WriteAllText(Path.Combine(logRoot, "tasks.log"), "queued");
			// This file is not selected, so it must not end up in the zip.
			File.WriteAllText(Path.Combine(logRoot, "other.log"), "not selected");
			Environment.SetEnvironmentVariable("MFAPPLOGDIRROOT", logRoot);
			try
			{
				var test = TestApplication.Start("QMSCore.json");

				var download = JObject.Parse(Request(test, "command", "__DownloadSelectedLogs", "kit.log", "tasks.log"))["Directives"][0];

				// The directive carries the zip archive as Base64 in its Content.
				using (var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String((string)download["Content"]))))
				{
					Assert.Equal(new[] { "kit.log", "tasks.log" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
					Assert.Equal("queued", new StreamReader(zip.GetEntry("tasks.log").Open()).ReadToEnd());
				}
			}
			finally
			{
				Environment.SetEnvironmentVariable("MFAPPLOGDIRROOT", null);
				Directory.Delete(logRoot, true);
			}
		}

		[Fact]
		public void LoggingDashboardRefreshesThroughItsUpdateCommand()
		{
			var test = TestApplication.Start("QMSCore.json");
			Assert.Contains("data-update-command=\"RefreshAll\"", Request(test, "dashboard"));

			var refreshed = JObject.Parse(Request(test, "command", "RefreshAll"))["Directives"];

			Assert.Contains(refreshed, d => (string)d["Type"] == "UpdateDashboardContent");
		}

		private static string Request(TestApplication test, params string[] input)
		{
			// The module name always goes first, followed by the caller's arguments.
			var args = new string[input.Length + 1];
			args[0] = "Diagnostics.Logging";
			input.CopyTo(args, 1);
			return QMSCoreTests.AsAdmin(test, "DiagnosticsConfigurationRequest", args);
		}
	}
}
