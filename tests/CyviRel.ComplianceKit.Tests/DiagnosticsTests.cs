using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyviRel.ComplianceKit.Tests
{
	public class DiagnosticsTests
	{
		[Fact]
		public void AdministratorSavesTheLoggingConfigurationAndSeesTheServerLogs()
		{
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
				Assert.DoesNotContain("%DATA%", (string)dashboard["Content"]);
			}
			finally
			{
				Environment.SetEnvironmentVariable("MFAPPLOGDIRROOT", null);
				Directory.Delete(logRoot, true);
			}
		}

		private static string Request(TestApplication test, params string[] input)
		{
			var args = new string[input.Length + 1];
			args[0] = "Diagnostics.Logging";
			input.CopyTo(args, 1);
			return QMSCoreTests.AsAdmin(test, "DiagnosticsConfigurationRequest", args);
		}
	}
}
