using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using CyviRel.ComplianceKit.LogExporter;
using CyviRel.ComplianceKit.LogExporter.Plugins.AzureFileShare;
using FileShareEndpoint;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.File;
using Xunit;

namespace CyviRel.ComplianceKit.Tests
{
	/// <summary>
	/// The Azure file share provider and AzureFileAccess against the file-share endpoint (stubs/FileShareEndpoint) on 127.0.0.1.
	/// </summary>
	public class LogExporterAzureFileTests : IDisposable
	{
		/// <summary>
		/// The account name here is the same one Config puts in the connection string as
		/// AccountName.
		/// </summary>
		private readonly FileShareService service = new FileShareService("devstoreaccount1", LogExporterAzureBlobTests.FreePort());

		public void Dispose()
		{
			service.Dispose();
		}

		[Fact]
		public void EventsAreWrittenToTheShareAndReadBackWithFilters()
		{
			var config = Config();
			var test = LogExporterTests.Start(new { Enabled = true, ProviderType = "AzureFileService", AzureFileExport = config });
			var ids = LogExporterTests.CreateRecords(test.Vault, "First", "Second");
			LogExporterTests.Edit(test.Vault, ids[1]);
			var events = XElement.Parse(test.Vault.EventLogOperations.ExportAll()).Elements("event").ToList();

			// The events were captured before this run, because the local-file test shows that an
			// export empties the vault's event log.
			test.RunTasks(LogExporterModule.QueueId);

			var created = events.First(e => (string)e.Element("type") == "NewObject");
			long id = (long)created.Element("id");
			var time = DateTime.Parse((string)created.Element("timestamp")).ToUniversalTime();
			// The expected path is share auditlog, LogDirectory exports, the vault GUID, the
			// event's UTC year, month and day, and then id / 1000, which matches MaxPerFolder
			// 1000. For example, event 1234 lands in folder 1 as
			// ID-0001234.C-3.T-3.O-0-<record>.U1-admin.xml, because the ID is padded to seven
			// digits.
			var file = CloudStorageAccount.Parse(config.ConnectionString).CreateCloudFileClient().GetShareReference("auditlog").GetRootDirectoryReference()
				.GetDirectoryReference("exports").GetDirectoryReference(LogExporterTests.VaultGuid)
				.GetDirectoryReference(time.ToString("yyyy")).GetDirectoryReference(time.ToString("MM")).GetDirectoryReference(time.ToString("dd"))
				.GetDirectoryReference((id / 1000).ToString()).GetFileReference($"ID-{id:0000000}.C-3.T-3.O-0-{ids[0]}.U1-admin.xml");
			// FetchAttributes loads the file's metadata, and only then does Metadata hold EventID.
			file.FetchAttributes();
			Assert.Equal(id.ToString(), file.Metadata["EventID"]);
			Assert.Equal(created.ToString(SaveOptions.DisableFormatting), XElement.Parse(file.DownloadText()).ToString(SaveOptions.DisableFormatting));
			// Status is JSON, so the saved position is compared as text with the last captured
			// event's ID.
			Assert.Equal(events.Last().Element("id").Value, LogExporterTests.Status(test)["Position"].ToString());

			// A file stored as UTF-8 with a byte-order mark reads back as well.
			var content = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(file.DownloadText())).ToArray();
			// This overwrites the exported file with BOM-prefixed bytes, so the read-back below
			// takes that path.
			file.UploadFromByteArray(content, 0, content.Length);
			var access = new ExportedLogAccess(new AzureFileAccess(config, LogExporterTests.VaultGuid));
			// The readable ID range spans exactly the first and the last events captured before
			// the export.
			Assert.Equal(Tuple.Create((long)events.First().Element("id"), (long)events.Last().Element("id")), access.GetIdRange());
			LogExporterTests.AssertFilters(access, events, ids[1]);
		}

		[Fact]
		public void EventsOfSeveralUsersAndTheExportedNamesAreReadBack()
		{
			var config = Config();
			var test = LogExporterTests.Start(new { Enabled = true, ProviderType = "AzureFileService", AzureFileExport = config });
			var events = LogExporterTests.CreateRecordsOfThreeUsers(test);
			test.RunTasks(LogExporterModule.QueueId);

			LogExporterTests.AssertUserFilter(new ExportedLogAccess(new AzureFileAccess(config, LogExporterTests.VaultGuid)), events);
			// A separate plugin built from the same configuration lists the exported file names.
			var plugin = (AzureFileServicePlugin)config.CreatePlugin(test.Vault);
			plugin.LoggingStart();
			// Listing by ID range and listing by a window of a day either side of now must both
			// yield one name per event.
			Assert.Equal(events.Count, plugin.GetExportedNames((long)events.First().Element("id"), (long)events.Last().Element("id")).Count());
			Assert.Equal(events.Count, plugin.GetExportedNames(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1)).Count());
		}

		private AzureFileServicePluginConfiguration Config()
		{
			// The connection string uses the development account key from the blob tests and
			// points FileEndpoint at this instance's service.
			return new AzureFileServicePluginConfiguration
			{
				ConnectionString = $"DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey={LogExporterAzureBlobTests.DevAccountKey};FileEndpoint={service.Endpoint};",
				ShareName = "auditlog",
				LogDirectory = "exports",
				MaxPerFolder = 1000
			};
		}
	}
}
