using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using CyviRel.ComplianceKit.LogExporter;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Xunit;

namespace CyviRel.ComplianceKit.Tests
{
	/// <summary>
	/// The Azure Blob provider against Azurite (npm package azurite, `azurite-blob` on the PATH), started here on 127.0.0.1.
	/// </summary>
	public class LogExporterAzureBlobTests : IDisposable
	{
		/// <summary>
		/// Azurite's well-known development account.
		/// </summary>
		internal const string DevAccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

		/// <summary>
		/// A separate folder per test instance, so Azurite data never carries over between tests;
		/// Dispose deletes it.
		/// </summary>
		private readonly string location = Path.Combine(Path.GetTempPath(), "le-azurite-" + Guid.NewGuid().ToString("N"));
		private readonly Process azurite;
		private readonly string connectionString;

		public LogExporterAzureBlobTests()
		{
			// The operating system picks the port, so concurrent runs do not collide on a fixed
			// number.
			int port = FreePort();
			Directory.CreateDirectory(location);
			// Output is redirected so Azurite writes nothing into the test output; standard error
			// is read only if the process exits during startup.
			azurite = Process.Start(new ProcessStartInfo("azurite-blob", $"--blobHost 127.0.0.1 --blobPort {port} --location \"{location}\" --silent")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			});
			// Process.Start returns before Azurite listens, and the first storage call would fail
			// without this wait.
			WaitForPort(port);
			// The account name must be devstoreaccount1 to match the key, and the endpoint carries
			// it in the path because Azurite addresses accounts that way.
			connectionString = $"DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey={DevAccountKey};BlobEndpoint=http://127.0.0.1:{port}/devstoreaccount1;";
		}

		public void Dispose()
		{
			// Kill on a process that has already exited throws.
			if (!azurite.HasExited)
				azurite.Kill();
			azurite.WaitForExit(5000);
			azurite.Dispose();
			// Deleted only after Azurite has exited, because the running process keeps files open
			// in this folder.
			Directory.Delete(location, true);
		}

		[Fact]
		public void EachEventIsUploadedAsABlob()
		{
			var container = CloudStorageAccount.Parse(connectionString).CreateCloudBlobClient().GetContainerReference("auditlog");
			// The provider gets only the container name, so the container must exist before the
			// export runs.
			container.Create();
			var test = LogExporterTests.Start(new { Enabled = true, ProviderType = "AzureBlobStorage", AzureBlobExport = new { ContainerName = "auditlog", ConnectionString = connectionString } });
			LogExporterTests.CreateRecords(test.Vault, "First");
			var events = XElement.Parse(test.Vault.EventLogOperations.ExportAll()).Elements("event").ToList();

			test.RunTasks(LogExporterModule.QueueId);

			var blobs = container.ListBlobs(null, true, BlobListingDetails.Metadata).Cast<CloudBlockBlob>().ToList();
			Assert.Equal(events.Count, blobs.Count);
			var created = events.First(e => (string)e.Element("type") == "NewObject");
			string day = DateTime.Parse((string)created.Element("timestamp")).ToUniversalTime().ToString("yyyy.MM.dd");
			// Blobs are flat, so the UTC day is a name prefix (yyyy.MM.dd) instead of folders, and
			// the ID is padded to seven digits (event 42 gives ID-0000042).
			var blob = blobs.Single(b => b.Name == $"{day}.ID-{(long)created.Element("id"):0000000}.C-3.T-3.O-0-1.U1-admin.xml");
			Assert.Equal(created.Element("id").Value, blob.Metadata["EventID"]);
			Assert.Equal(created.ToString(SaveOptions.DisableFormatting), XElement.Parse(blob.DownloadText()).ToString(SaveOptions.DisableFormatting));
			// After a successful run, the position is the ID of the last exported event.
			Assert.Equal(events.Last().Element("id").Value, LogExporterTests.Status(test)["Position"].ToString());
		}

		internal static int FreePort()
		{
			// Port 0 lets the operating system choose a free port; the probe is stopped so the
			// caller can bind it.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		private void WaitForPort(int port)
		{
			// 200 tries of 50 ms each gives about 10 seconds before the timeout.
			for (int i = 0; i < 200; i++)
			{
				try
				{
					using (new TcpClient("127.0.0.1", port))
						return;
				}
				catch (SocketException)
				{
					// If the process has died, this fails at once with its error output instead of
					// waiting out the loop.
					if (azurite.HasExited)
						throw new InvalidOperationException("azurite-blob stopped: " + azurite.StandardError.ReadToEnd());
					Thread.Sleep(50);
				}
			}
			throw new TimeoutException("azurite-blob did not start on port " + port);
		}
	}
}
