/*
 * Drives the log exporter end to end with the local file provider. Each test starts a test
 * application from LogExporter.json and configures the module through Start. It then creates
 * records so the vault logs events, and runs the exporter's task queue. Finally it checks the
 * written files, the saved status, the cleared log, the error mail, and the read-back through
 * ExportedLogAccess or the extension methods. The internal static helpers are also the setup and
 * assertions used by the Azure file tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CyviRel.ComplianceKit.LogExporter;
using CyviRel.ComplianceKit.LogExporter.Common;
using CyviRel.ComplianceKit.LogExporter.Plugins.LocalFileExport;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ObjFilter = CyviRel.AuditLogView.ObjFilter;

namespace CyviRel.ComplianceKit.Tests
{
	/// <summary>
	/// The log exporter with the local file provider; the setup shared by the other LogExporter test classes.
	/// </summary>
	public class LogExporterTests : IDisposable
	{
		/// <summary>
		/// Exported files are expected under a folder named by this GUID, braces included.
		/// </summary>
		internal const string VaultGuid = "{5E1A7C3B-2D4F-4B6A-9C8E-7F1D2A3B4C5D}";

		/// <summary>
		/// The path gets a new name per test instance, so no two tests share an export location.
		/// </summary>
		private readonly string logPath = Path.Combine(Path.GetTempPath(), "le-test-" + Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			// One test creates logPath as a plain file instead of a folder, so both cases are
			// removed.
			if (Directory.Exists(logPath))
				Directory.Delete(logPath, true);
			if (File.Exists(logPath))
				File.Delete(logPath);
		}

		[Fact]
		public void EventsAreExportedToDatedFilesAndClearedFromTheLog()
		{
			var test = Start(LocalProvider(logPath));
			var ids = CreateRecords(test.Vault, "First", "Second");
			var events = XElement.Parse(test.Vault.EventLogOperations.ExportAll()).Elements("event").ToList();

			// The events are captured before this run because the export clears them from the
			// vault's log.
			test.RunTasks(LogExporterModule.QueueId);

			var files = Directory.GetFiles(Path.Combine(logPath, VaultGuid), "*.xml", SearchOption.AllDirectories);
			Assert.Equal(events.Count, files.Length);
			var created = events.First(e => (string)e.Element("type") == "NewObject");
			// Day folders come from the event's UTC date, not the local one, and are nested as
			// year, month and day.
			string day = DateTime.Parse((string)created.Element("timestamp")).ToUniversalTime().ToString("yyyy/MM/dd");
			// With MaxPerFolder 0 the expected path has no ID subfolder, unlike the id / 1000
			// level in the Azure test. The ID is padded to seven digits, so 42 becomes ID-0000042.
			string expected = Path.Combine(logPath, VaultGuid, day, $"ID-{(long)created.Element("id"):0000000}.C-3.T-3.O-0-{ids[0]}.U1-admin.xml");
			Assert.Contains(expected, files);
			Assert.Equal(created.ToString(SaveOptions.DisableFormatting), XElement.Parse(File.ReadAllText(expected)).ToString(SaveOptions.DisableFormatting));

			// The saved position is the ID of the last exported event.
			Assert.Equal((long)events.Last().Element("id"), (long)Status(test)["Position"]);
			// With every keep and clear threshold set to zero in Start, the vault's log is
			// expected to be empty after the export.
			Assert.Empty(XElement.Parse(test.Vault.EventLogOperations.ExportAll()).Elements());
			// MountWaitSeconds 30 from LocalProvider must survive the configuration load as an
			// unsigned value.
			Assert.Equal(30u, ((LogExporterConfiguration)test.Application.GetModule(LogExporterModule.ConfigKey).Configuration).ExportProviders[0].LocalFileExport.MountWaitSeconds);
		}

		[Fact]
		public void ExportedFilesAreReadBackWithFilters()
		{
			var test = Start(LocalProvider(logPath));
			var ids = CreateRecords(test.Vault, "First", "Second");
			Edit(test.Vault, ids[1]);
			var events = XElement.Parse(test.Vault.EventLogOperations.ExportAll()).Elements("event").ToList();
			test.RunTasks(LogExporterModule.QueueId);

			// A second plugin over the same folder reads the files back, apart from the exporter's
			// own instance.
			var plugin = (LocalFileExportPlugin)new LocalFileExportConfig { LogPath = logPath }.CreatePlugin(test.Vault);
			var access = new ExportedLogAccess(plugin.CreateLogAccess());
			Assert.Equal(Tuple.Create((long)events.First().Element("id"), (long)events.Last().Element("id")), access.GetIdRange());
			AssertFilters(access, events, ids[1]);
		}

		[Fact]
		public void ExportedFilesAreReadBackForSeveralUsers()
		{
			var test = Start(LocalProvider(logPath));
			var events = CreateRecordsOfThreeUsers(test);
			test.RunTasks(LogExporterModule.QueueId);

			var plugin = (LocalFileExportPlugin)new LocalFileExportConfig { LogPath = logPath }.CreatePlugin(test.Vault);
			AssertUserFilter(new ExportedLogAccess(plugin.CreateLogAccess()), events);
		}

		[Fact]
		public void AFailedExportKeepsThePositionAndMailsTheGroupOnce()
		{
			// A file at logPath means no folder can be created or written there, so the export
			// fails.
			File.WriteAllText(logPath, "a file, not a folder");
			var test = Start(LocalProvider(logPath));
			CreateRecords(test.Vault, "First");
			long first = test.Vault.EventLogOperations.GetIDRange().MinID;

			// Two runs with a restart in between must still count the error once and send only one
			// mail.
			test.RunTasks(LogExporterModule.QueueId);
			test.Execute("LogExporter.Restart");
			test.RunTasks(LogExporterModule.QueueId);

			var status = Status(test);
			// The position stays 0 because nothing was exported.
			Assert.Equal(0, (long)status["Position"]);
			var error = status["Status"]["Errors"].Single();
			Assert.Equal("LocalFileExportPlugin", (string)error["plugin"]);
			// The error names the first event ID that could not be exported.
			Assert.Equal(first, (long)error["id"]);
			Assert.Equal(1, (int)error["count"]);
			var mail = Assert.Single(test.Vault.SentNotifications);
			// The mail goes to the members of FailureMailUserGroup from Start; the names are
			// sorted because their order is not fixed.
			Assert.Equal(new[] { "admin@example.com", "auditor@example.com" }, mail.ToUsers.OrderBy(u => u));
			// The failed events stay in the vault's log.
			Assert.Equal(first, test.Vault.EventLogOperations.GetIDRange().MinID);
		}

		[Fact]
		public void ExportedEventsAreReadBackThroughTheExtensionMethodsAndThePositionReset()
		{
			var test = Start(LocalProvider(logPath));
			// Nothing exported yet, first without the vault's folder, then with it empty: the range is empty.
			Assert.Equal(0, (long)JObject.Parse(test.Execute(Texts.ExtensionGetIDRange))["Item2"]);
			Directory.CreateDirectory(Path.Combine(logPath, VaultGuid));
			Assert.Equal(0, (long)JObject.Parse(test.Execute(Texts.ExtensionGetIDRange))["Item2"]);
			CreateRecords(test.Vault, "First");
			// User 3 appears as clerk in the events.
			CreateRecords(test.Vault, 3, "Second");
			var events = XElement.Parse(test.Vault.EventLogOperations.ExportAll()).Elements("event").ToList();
			test.RunTasks(LogExporterModule.QueueId);

			var range = JObject.Parse(test.Execute(Texts.ExtensionGetIDRange));
			Assert.Equal((long)events.First().Element("id"), (long)range["Item1"]);
			Assert.Equal((long)events.Last().Element("id"), (long)range["Item2"]);
			// Category id 3 is the category that the NewObject filter below selects.
			var created = events.Single(e => (string)e.Element("causedbyuser") == "clerk" && (int)e.Element("category").Attribute("id") == 3);
			Assert.Equal(new[] { (long)created.Element("id") }, List(test, new EventFilters { UserNames = { "clerk" }, Categories = new List<EventCategory> { EventCategory.NewObject } }));
			// The entry method returns the event's XML unchanged, so it is compared unformatted.
			Assert.Equal(created.ToString(SaveOptions.DisableFormatting), test.Execute(Texts.ExtensionGetEventLogEntry, (string)created.Element("id")));

			// The next export skips the events up to the reset position.
			CreateRecords(test.Vault, "Third");
			// The log was emptied by the last export, so these are only the events of the record
			// Third.
			var skipped = Ids(XElement.Parse(test.Vault.EventLogOperations.ExportAll()).Elements("event"));
			CreateRecords(test.Vault, "Fourth");
			var exported = Ids(XElement.Parse(test.Vault.EventLogOperations.ExportAll()).Elements("event")).Except(skipped).ToList();
			// Setting the position to the last skipped ID and restarting makes the next run export
			// only the later events, those of Fourth.
			test.Execute(Texts.ExtensionPositionReset, skipped.Last().ToString());
			test.Execute("LogExporter.Restart");
			test.RunTasks(LogExporterModule.QueueId);
			// Listing from the first skipped ID returns only the events of Fourth, so none of the
			// skipped events were written.
			Assert.Equal(exported, List(test, new EventFilters { IDFrom = skipped.First() }));
		}

		internal static TestApplication Start(object provider)
		{
			// Every clearing threshold is zero, and the one given provider is the only one; the
			// configured application is returned so the tests can chain on it.
			return TestApplication.Start("LogExporter.json").Configure(LogExporterModule.ConfigKey, new
			{
				Enabled = true,
				ConfigVersion = "2.0",
				IsMsmCompatible = true,
				IntervalSeconds = 60,
				FailureMailUserGroup = "Test.UserGroup.LogAdmins",
				ExportProviders = new[] { provider },
				MinCountToClear = 0,
				EventCountToKeep = 0,
				EventAgeToKeep = 0,
				MinToClearAtOnce = 0
			});
		}

		internal static object LocalProvider(string path)
		{
			// This has the same shape as the configuration JSON; the first test reads
			// MountWaitSeconds 30 back.
			return new { Enabled = true, ProviderType = "LocalFileExport", LocalFileExport = new { LogPath = path, MaxPerFolder = 0, MountWaitSeconds = 30 } };
		}

		/// <summary>
		/// Creates one record per title as the administrator (user 1); returns their IDs.
		/// </summary>
		internal static List<int> CreateRecords(Vault vault, params string[] titles)
		{
			// User 1 is the admin, whose name shows up as U1-admin in the file names.
			return CreateRecords(vault, 1, titles);
		}

		/// <summary>
		/// Creates one record per title as the given user; returns their IDs.
		/// </summary>
		internal static List<int> CreateRecords(Vault vault, int userId, params string[] titles)
		{
			var ids = new List<int>();
			foreach (string title in titles)
			{
				var properties = new PropertyValues();
				properties.Add(-1, Property(100, MFDataType.MFDatatypeLookup, 1));
				properties.Add(-1, Property(0, MFDataType.MFDatatypeText, title));
				ids.Add(vault.AsUser(userId).ObjectOperations.CreateNewObjectEx(0, properties, null, false, true).ObjVer.ID);
			}
			return ids;
		}

		/// <summary>
		/// Creates a record as each of admin, auditor and clerk; returns the vault's events.
		/// </summary>
		internal static List<XElement> CreateRecordsOfThreeUsers(TestApplication test)
		{
			CreateRecords(test.Vault, "First");
			// Users 2 and 3 are auditor and clerk, the two users AssertUserFilter selects.
			CreateRecords(test.Vault, 2, "Second");
			CreateRecords(test.Vault, 3, "Third");
			return XElement.Parse(test.Vault.EventLogOperations.ExportAll()).Elements("event").ToList();
		}

		/// <summary>
		/// Checks the object out and in again as the administrator.
		/// </summary>
		internal static void Edit(Vault vault, int id)
		{
			var admin = vault.AsUser(1);
			// The check-out and check-in give events of type 5 and 6, which AssertFilters selects
			// with Checkout and Checkin.
			admin.ObjectOperations.CheckIn(admin.ObjectOperations.CheckOut(new ObjID { Type = 0, ID = id }).ObjVer);
		}

		/// <summary>
		/// Reads the exported events back with a category, a type and an object filter.
		/// </summary>
		internal static void AssertFilters(ExportedLogAccess access, List<XElement> events, int objectId)
		{
			// The expected IDs come from the captured XML by category or type attribute id and are
			// compared in ascending order with what each filter reads back.
			Assert.Equal(Ids(events.Where(e => (int)e.Element("category").Attribute("id") == 3)),
				Read(access, new EventFilters { Categories = new List<EventCategory> { EventCategory.NewObject } }));
			Assert.Equal(Ids(events.Where(e => (int)e.Element("type").Attribute("id") == 5 || (int)e.Element("type").Attribute("id") == 6)),
				Read(access, new EventFilters { Types = new List<EventType> { EventType.Checkout, EventType.Checkin } }));
			// Events without object version data give null here and so never match the object
			// filter.
			Assert.Equal(Ids(events.Where(e => (int?)e.Element("data")?.Element("objectversion")?.Element("objver")?.Element("objid") == objectId)),
				Read(access, new EventFilters { Objects = new List<ObjFilter> { new ObjFilter(0, objectId) } }));
		}

		/// <summary>
		/// Reads the exported events back with a filter on two users, one given by name and one by ID.
		/// </summary>
		internal static void AssertUserFilter(ExportedLogAccess access, List<XElement> events)
		{
			// "Clerk (ID 3)" names user 3 in a display form with the ID, and "auditor" is a plain
			// name; both forms must select that user's events.
			Assert.Equal(Ids(events.Where(e => (string)e.Element("causedbyuser") == "auditor" || (string)e.Element("causedbyuser") == "clerk")),
				Read(access, new EventFilters { UserNames = { "auditor", "Clerk (ID 3)" } }));
		}

		private static List<long> Read(ExportedLogAccess access, EventFilters filters)
		{
			// The window runs one day either side of now, so every event just created falls inside
			// it.
			filters.DateStart = DateTime.UtcNow.AddDays(-1);
			filters.DateEnd = DateTime.UtcNow.AddDays(1);
			return Ids(access.Events(filters, false));
		}

		/// <summary>
		/// The IDs of the exported events that the filters select, through the extension method.
		/// </summary>
		private static List<long> List(TestApplication test, EventFilters filters)
		{
			filters.DateStart = DateTime.UtcNow.AddDays(-1);
			filters.DateEnd = DateTime.UtcNow.AddDays(1);
			// The filters travel to the extension method as JSON, and the reply is an XML list of
			// events.
			return Ids(XElement.Parse(test.Execute(Texts.ExtensionGetList, JsonConvert.SerializeObject(filters))).Elements("event"));
		}

		private static List<long> Ids(IEnumerable<XElement> events)
		{
			// The IDs are sorted so the lists compare the same whatever order they were read in.
			return events.Select(e => (long)e.Element("id")).OrderBy(id => id).ToList();
		}

		internal static JObject Status(TestApplication test)
		{
			return JObject.Parse(test.Execute("LogExporter.GetStatus"));
		}

		private static PropertyValue Property(int id, MFDataType type, object value)
		{
			var property = new PropertyValue { PropertyDef = id };
			property.TypedValue.SetValue(type, value);
			return property;
		}
	}
}
