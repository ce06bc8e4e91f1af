using System;
using System.IO;
using System.Linq;
using System.Text;
using CyviRel.VAF.Module.ConfigurationUpgrader;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyviRel.ComplianceKit.Tests
{
	public class QMSCoreTests
	{
		private const string Uoe = "M-Files.ComplianceKit.UniqueObjectEnforcement";

		/// <summary>
		/// Apply succeeds with this configuration, since Test.Class.Part and Test.Property.PartCode
		/// exist in QMSCore.json.
		/// </summary>
		private static readonly object UoeConfiguration = new
		{
			Enabled = true,
			UniqueObjects = new[] { new { Name = "Part code", ObjType = "0", Class = "Test.Class.Part", UniqueProperties = new[] { "Test.Property.PartCode" } } }
		};

		[Fact]
		public void AdministratorStagesAndAppliesAModuleConfiguration()
		{
			var test = TestApplication.Start("QMSCore.json");

			Assert.Contains("UniqueObjects", AsAdmin(test, "ModuleConfigurationSchema_Get", Uoe));
			// The module stays off until a configuration is applied.
			Assert.False((bool)ListEntry(test, Uoe)["enabled"]);

			AsAdmin(test, "ModuleConfiguration_Put", Uoe, JsonConvert.SerializeObject(UoeConfiguration));
			var staged = JObject.Parse(AsAdmin(test, "ModuleConfiguration_Get", Uoe));
			Assert.Equal("Test.Class.Part", (string)staged["UniqueObjects"][0]["Class"]);
			// Put only stages the configuration; nothing runs until Apply.
			Assert.False((bool)ListEntry(test, Uoe)["running"]);

			AsAdmin(test, "ModuleConfiguration_Apply");
			var entry = ListEntry(test, Uoe);
			Assert.True((bool)entry["enabled"]);
			Assert.True((bool)entry["running"]);
			Assert.True(test.Application.GetModule(Uoe).Configuration.Enabled);
		}

		[Fact]
		public void CorrectedConfigurationIsAppliedAfterARefusedOne()
		{
			var test = TestApplication.Start("QMSCore.json");
			AsAdmin(test, "ModuleConfiguration_Put", Uoe, JsonConvert.SerializeObject(new
			{
				Enabled = true,
				UniqueObjects = new[] { new { Name = "Number", ObjType = "0", Class = "Missing.Class", UniqueProperties = new[] { "Test.Property.PartCode" } } }
			}));
			AsAdmin(test, "ModuleConfiguration_Apply");
			// A class that does not exist makes Apply put modules in error and mark the entry
			// invalid.
			Assert.True(test.Application.ModulesInError);
			Assert.False((bool)ListEntry(test, Uoe)["isValid"]);

			AsAdmin(test, "ModuleConfiguration_Put", Uoe, JsonConvert.SerializeObject(UoeConfiguration));
			AsAdmin(test, "ModuleConfiguration_Apply");

			// The error clears once a valid configuration is applied on the same application.
			Assert.False(test.Application.ModulesInError);
			var entry = ListEntry(test, Uoe);
			Assert.True((bool)entry["isValid"]);
			Assert.True((bool)entry["running"]);
		}

		[Fact]
		public void LogExporterPasswordIsStrippedFromTheConfigurationShown()
		{
			var test = TestApplication.Start("QMSCore.json");
			var configuration = new
			{
				Enabled = false,
				ExportProviders = new[] { new { ProviderType = "LocalFileExport", LocalFileExport = new { LogPath = "C:\\Logs", MountUser = "svc", MountPassword = "s3cret" } } }
			};

			AsAdmin(test, "ModuleConfiguration_Put", "M-Files.ComplianceKit.LogExporter", JsonConvert.SerializeObject(configuration));

			var shown = AsAdmin(test, "ModuleConfiguration_Get", "M-Files.ComplianceKit.LogExporter");
			Assert.Contains("svc", shown);
			Assert.DoesNotContain("s3cret", shown);
			// Only the configuration shown is stripped; the staged storage still holds the
			// password.
			Assert.Contains("s3cret", test.Application.ConfigurationStorage.ReadConfigurationData(test.Vault, "M-Files.ComplianceKit.LogExporter", "staged"));
		}

		[Fact]
		public void DefaultConfigurationsAreStagedAndTheStructureUpgradeImportsWhatConfigurationsNeed()
		{
			var test = TestApplication.Start("QMSCore.json");
			// The reference package is read from ReferenceVault/XML under the working directory;
			// the JSON vault file is copied in as index.xml.
			var package = Path.Combine(Directory.GetCurrentDirectory(), "ReferenceVault", "XML");
			Directory.CreateDirectory(package);
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Vaults", "QMSCoreReference.json"), Path.Combine(package, "index.xml"), true);

			var preview = JObject.Parse(AsAdmin(test, "ModuleUpgrade_GetPreviewDashboard"))["Directives"][0];
			Assert.Equal("ShowModalDashboard", (string)preview["Type"]);
			Assert.Contains(Resources.TextResources.ComplianceKit_UpgradeVaultStructureInfoOne, (string)preview["Content"]);

			var defaults = JObject.Parse(AsAdmin(test, "ModuleConfiguration_GetDefault", Uoe))["Directives"][0];
			Assert.False((bool)JObject.Parse((string)defaults["Configuration"])["Enabled"]);

			AsAdmin(test, "ModuleConfiguration_Put", Uoe, JsonConvert.SerializeObject(UoeConfiguration));
			AsAdmin(test, "MetadataStructure_SaveDefaultConfigs");
			// SaveDefaultConfigs replaced the staged configuration with the default one, whose
			// Enabled is false.
			Assert.False((bool)JObject.Parse(AsAdmin(test, "ModuleConfiguration_Get", Uoe))["Enabled"]);

			AsAdmin(test, "ModuleConfiguration_Put", Uoe, JsonConvert.SerializeObject(new
			{
				Enabled = true,
				UniqueObjects = new[] { new { Name = "Number", ObjType = "0", Class = "M-Files.QMS.ControlledDocument", UniqueProperties = new[] { "M-Files.QMS.DocumentNumber" } } }
			}));
			// A configuration naming reference aliases puts the module in the default structures
			// list; before the upgrade the class is missing (-1).
			Assert.Contains(Uoe, AsAdmin(test, "DefaultStructures_List"));
			Assert.Equal(-1, test.Vault.ClassOperations.GetObjectClassIDByAlias("M-Files.QMS.ControlledDocument"));

			// The upgrade imports the class and property the staged configuration names.
			AsAdmin(test, "MetadataStructure_Upgrade");
			Assert.True(test.Vault.ClassOperations.GetObjectClassIDByAlias("M-Files.QMS.ControlledDocument") > 0);
			Assert.True(test.Vault.PropertyDefOperations.GetPropertyDefIDByAlias("M-Files.QMS.DocumentNumber") > 0);
		}

		[Fact]
		public void ValidationReportsPendingChangesAndWhatTheVaultLacks()
		{
			var test = TestApplication.Start("QMSCore.json");
			AsAdmin(test, "ModuleConfiguration_Put", Uoe, JsonConvert.SerializeObject(new
			{
				Enabled = true,
				UniqueObjects = new[] { new { Name = "Number", ObjType = "0", Class = "Missing.Class", UniqueProperties = new[] { "Test.Property.PartCode" } } }
			}));

			var findings = JArray.Parse(AsAdmin(test, "ValidateVault", Uoe));
			// Staged changes that are not applied show as a Conflict for the module.
			Assert.Contains(findings, f => (string)f["Source"] == Uoe && (string)f["Type"] == "Conflict");
			Assert.Contains(findings, f => (string)f["Type"] == "Error" && f.ToString().Contains("Missing.Class"));
		}

		[Fact]
		public void AdminConsoleGetsTheModuleDomainCommandsAndStatus()
		{
			var test = TestApplication.Start("QMSCore.json").Configure(Uoe, UoeConfiguration);

			var domain = JObject.Parse(AsAdmin(test, "GetConfigurationDomain", Uoe));
			Assert.Equal(Uoe, (string)domain["ID"]);
			Assert.Contains("MetadataStructure_Install", AsAdmin(test, "GetDomainCommands"));
			Assert.Contains("Enabled", AsAdmin(test, "GetDomainStatus", Uoe));
		}

		[Fact]
		public void ClientGetsItsStartUpDataAndSearchConditionMatches()
		{
			var test = TestApplication.Start("QMSCore.json").Configure(Uoe, UoeConfiguration);
			var user = test.Vault.AsUser(2).ExtensionMethodOperations;

			var ui = JObject.Parse(user.ExecuteVaultExtensionMethod("GetUiConfigurationForModules", "[]"));
			Assert.Equal("26.6.1270.2", (string)ui["appVersion"]);
			Assert.Contains(ui["modules"], m => (string)m["configKey"] == Uoe && (bool)m["running"]);
			Assert.NotNull(ui["uiOptions"]["NoCopyClasses"]);
			Assert.Contains("NoCheckOutClasses", user.ExecuteVaultExtensionMethod("UIOptions_Get", "[]"));

			// The answer is the text "True" or "False". Object 0-1 has part code P-1.
			Assert.Equal("True", user.ExecuteVaultExtensionMethod("SearchConditions.IsMatch", JsonConvert.SerializeObject(new[] { "0-1-latest", PartCodeIs("P-1") })));
			Assert.Equal("False", user.ExecuteVaultExtensionMethod("SearchConditions.IsMatch", JsonConvert.SerializeObject(new[] { "0-1-latest", PartCodeIs("P-2") })));
		}

		[Fact]
		public void SupportHelpersDecodeATaskExpandPlaceholdersAndSerializeTheStructure()
		{
			var test = TestApplication.Start("QMSCore.json");
			// Task data is the UTF-8 JSON {"Probe":42}; Decode must return it readable.
			string taskId = test.Vault.ApplicationTaskOperations.AddTask("Support.Queue", "Probe", Encoding.UTF8.GetBytes("{\"Probe\":42}"));

			Assert.Contains("42", AsAdmin(test, "Decode.AppTask.Data", taskId));
			Assert.Equal("Part P-1", AsAdmin(test, "Debugging.TestPlaceholderExpansion", "0-1-latest", "Part %PROPERTY_1001%"));
			Assert.Contains("Test.Class.Part", AsAdmin(test, "SerializeStructure", "MFMetadataStructureItemClass"));
		}

		[Fact]
		public void AFullStructureExportListsAnObjectTypeWithoutClasses()
		{
			var test = TestApplication.Start("QMSCore.json");

			var structure = JObject.Parse(AsAdmin(test, "SerializeStructure"));

			// Object type 10 has no classes, and its ClassIDs must still be present as an empty
			// list.
			Assert.Empty(structure["ObjTypes"].Single(t => (int)t["ID"] == 10)["ClassIDs"]);
			Assert.Contains("Test.Class.Part", structure["Classes"].ToString());
		}

		[Fact]
		public void TaskManagerSettingsAreSavedAndApplied()
		{
			var test = TestApplication.Start("QMSCore.json");
			var settings = JObject.Parse(AsAdmin(test, "GetTaskManagerSettings"));
			settings["MaxConcurrency"] = 3;

			AsAdmin(test, "SetTaskManagerSettings", settings.ToString());

			Assert.Equal(3, test.Application.TaskManager.MaxConcurrency);
			Assert.Equal(3, (int)JObject.Parse(AsAdmin(test, "GetTaskManagerSettings"))["MaxConcurrency"]);
			Assert.Equal(3, (int)JObject.Parse((string)test.Vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValue, "M-Files.ComplianceKit.TaskManager")["settings"])["MaxConcurrency"]);
		}

		[Fact]
		public void TaskOverridesAreSavedAndAPartialSettingKeepsWhatItLeavesOut()
		{
			// The training module brings a queue with a task processor.
			var test = TestApplication.Start("Training.json").Configure("M-Files.ComplianceKit.Training", new { Enabled = true });
			// Takes the first queue that lists task types, so there is a task type to override.
			var queue = JObject.Parse(AsAdmin(test, "GetTaskManagerSettings"))["Queues"].First(q => q["Tasks"] != null && q["Tasks"].Any());
			string queueId = (string)queue["Queue"], taskType = (string)queue["Tasks"][0]["TaskType"];

			// Two saves: the second gives only MaxRetries, and the timeout and queue
			// MaxConcurrency from the first must be kept.
			AsAdmin(test, "SetTaskManagerSettings", JsonConvert.SerializeObject(new { Queues = new[] { new { Queue = queueId, MaxConcurrency = 2, Tasks = new[] { new { TaskType = taskType, RestoreToWaitingTimeoutInMinutes = 5 } } } } }));
			AsAdmin(test, "SetTaskManagerSettings", JsonConvert.SerializeObject(new { Queues = new[] { new { Queue = queueId, Tasks = new[] { new { TaskType = taskType, MaxRetries = 7 } } } } }));

			queue = JObject.Parse(AsAdmin(test, "GetTaskManagerSettings"))["Queues"].Single(q => (string)q["Queue"] == queueId);
			Assert.Equal(2, (int)queue["MaxConcurrency"]);
			var task = queue["Tasks"].Single(t => (string)t["TaskType"] == taskType);
			Assert.Equal(7, (int)task["MaxRetries"]);
			Assert.Equal(5, (int)task["RestoreToWaitingTimeoutInMinutes"]);
			var saved = JObject.Parse((string)test.Vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValue, "M-Files.ComplianceKit.TaskManager")["settings"]);
			// Storage holds only what the last request gave, with no queue MaxConcurrency; the 2
			// read above is kept in the applied settings.
			Assert.Null(saved["Queues"][0]["MaxConcurrency"]);
			Assert.Equal(7, (int)saved["Queues"][0]["Tasks"][0]["MaxRetries"]);
		}

		[Fact]
		public void ConfigurationUpgradeActionsBuildOnEachOtherAndAFailureKeepsItsReason()
		{
			var upgrader = new QMS_Core.ConfigurationUpgrader.ConfigurationUpgrader(Uoe);
			// Actions run in registration order, each on the result of the one before.
			upgrader.RegisterActions(new[] { new AddMemberUpgrade("First"), new AddMemberUpgrade("Second") });

			var upgraded = JObject.Parse(upgrader.Upgrade(null, "{}").UpgradedJson);
			Assert.True((bool)upgraded["First"]);
			Assert.True((bool)upgraded["Second"]);

			// One failing action fails the whole upgrade and keeps its exception message as
			// FailureReason.
			upgrader.RegisterAction(new AddMemberUpgrade(null));
			var failed = upgrader.Upgrade(null, "{}");
			Assert.Equal(UpgradeState.Failed, failed.State);
			Assert.Equal("No member to add.", Assert.Single(failed.ActionResults, r => r.State == UpgradeState.Failed).FailureReason);
		}

		[Fact]
		public void VaultSettingsChangeNotificationDropsTheCachedClientSettings()
		{
			var test = TestApplication.Start("QMSCore.json");
			// The cached answer is read through reflection on VaultSettings.
			var managedCentrally = typeof(QMSCore).Assembly.GetType("CyviRel.ComplianceKit.Common.VaultSettings").GetMethod("AreClientSettingsManagedCentrally");
			SetClientSettingsEnabled(test.Vault, "true");
			test.Application.VaultActionNotification("VaultSettingsChanged", "");
			Assert.True((bool)managedCentrally.Invoke(null, new object[] { test.Vault }));

			SetClientSettingsEnabled(test.Vault, "false");
			// Still true: the cached value stays until the notification arrives.
			Assert.True((bool)managedCentrally.Invoke(null, new object[] { test.Vault }));
			test.Application.VaultActionNotification("VaultSettingsChanged", "");
			Assert.False((bool)managedCentrally.Invoke(null, new object[] { test.Vault }));
		}

		[Fact]
		public void ServerStartAndEventsAreRefusedWithoutALicence()
		{
			// The application is built directly on the vault, without TestApplication; install and
			// events must then be refused.
			var vault = Vault.LoadFromJson(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Vaults", "QMSCore.json"));
			var application = new QMSCore();

			Assert.ThrowsAny<Exception>(() => application.Install(vault));
			vault.EventSink = application;
			Assert.ThrowsAny<Exception>(() => vault.AsUser(1).ExtensionMethodOperations.ExecuteVaultExtensionMethod("ModuleConfiguration_Put", JsonConvert.SerializeObject(new[] { Uoe, "{\"Enabled\":true}" })));
			// The refused Put leaves nothing staged.
			Assert.Null(new CyviRel.VAF.Configuration.ConfigurationStorageInVault().ReadConfigurationData(vault, Uoe, "staged"));
		}

		[Fact]
		public void StructurePreviewListsTheMissingClassAndTheModuleThatNeedsIt()
		{
			var test = TestApplication.Start("QMSCore.json");
			StageReferencePackage();
			AsAdmin(test, "ModuleConfiguration_Put", Uoe, JsonConvert.SerializeObject(new
			{
				Enabled = true,
				UniqueObjects = new[] { new { Name = "Number", ObjType = "0", Class = "M-Files.QMS.ControlledDocument", UniqueProperties = new[] { "Test.Property.PartCode" } } }
			}));

			var preview = AsAdmin(test, "MetadataStructure_Preview");

			// Each line names the class, its alias, the action and the modules that need it; the
			// preview must not create the class.
			Assert.Contains("Controlled document (M-Files.QMS.ControlledDocument): create, " + Uoe, preview);
			Assert.Equal(-1, test.Vault.ClassOperations.GetObjectClassIDByAlias("M-Files.QMS.ControlledDocument"));
		}

		[Fact]
		public void StructureInstallImportsTheReferenceStructureAndAnswers()
		{
			var test = TestApplication.Start("QMSCore.json");
			StageReferencePackage();

			var directives = JObject.Parse(AsAdmin(test, "MetadataStructure_Install"))["Directives"];

			// The first directive names the root domain, the second reports that the import
			// completed.
			Assert.Equal("M-Files.ComplianceKit", (string)directives[0]["Domain"]["ID"]);
			Assert.Equal(Resources.TextResources.ComplianceKit_ImportFullStructureComplete, (string)directives[1]["Message"]);
			Assert.True(test.Vault.ClassOperations.GetObjectClassIDByAlias("M-Files.QMS.ControlledDocument") > 0);
		}

		[Fact]
		public void RootDomainAndStatusDashboardShowTheLicenceAsNotValid()
		{
			var test = TestApplication.Start("QMSCore.json").Configure(Uoe, UoeConfiguration);

			var domain = JObject.Parse(AsAdmin(test, "GetConfigurationDomain"));
			Assert.Equal("M-Files.ComplianceKit", (string)domain["ID"]);
			// With the licence not valid, no module sub-domains are listed.
			Assert.Empty(domain["SubDomains"]["Value"]);
			Assert.Contains(Resources.TextResources.CoreDashboard_LicenseStatus_Invalid, AsAdmin(test, "GetStatusDashboard"));
		}

		/// <summary>
		/// An upgrade step that adds one member to the configuration, or fails when it has none to add.
		/// </summary>
		private sealed class AddMemberUpgrade : QMS_Core.ConfigurationUpgrader.ConfigurationUpgradeAction
		{
			private readonly string member;

			/// <summary>
			/// The action name is "Add" plus the member, for example "AddFirst".
			/// </summary>
			public AddMemberUpgrade(string member) : base(Uoe, "Add" + member)
			{
				this.member = member;
			}

			public override string ActionSummary { get; set; }

			/// <summary>
			/// Always required, so every registered action runs.
			/// </summary>
			public override bool IsUpgradeRequired(Vault vault, string configJson) => true;

			public override QMS_Core.ConfigurationUpgrader.ConfigurationUpgradeActionResult Upgrade(Vault vault, string configJson, QMS_Core.ConfigurationUpgrader.ConfigurationUpgradeActionResult actionResult)
			{
				// Throws instead of returning a failed result, to check that the upgrader records
				// the exception message.
				if (member == null)
					throw new InvalidOperationException("No member to add.");
				var configuration = JObject.Parse(configJson);
				configuration[member] = true;
				actionResult.UpgradedJson = configuration.ToString();
				// Changes marks that UpgradedJson holds a new configuration for the next action.
				actionResult.State = UpgradeState.Changes;
				return actionResult;
			}
		}

		/// <summary>
		/// Overwrites index.xml each time, so repeated runs in one working directory do not fail.
		/// </summary>
		private static void StageReferencePackage()
		{
			var package = Path.Combine(Directory.GetCurrentDirectory(), "ReferenceVault", "XML");
			Directory.CreateDirectory(package);
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Vaults", "QMSCoreReference.json"), Path.Combine(package, "index.xml"), true);
		}

		private static void SetClientSettingsEnabled(Vault vault, string value)
		{
			var values = new NamedValues();
			values["Enabled"] = value;
			// Stored as system-wide extension values; VaultSettings only sees a change after a
			// VaultSettingsChanged notification.
			vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFSystemWideExtensionNamedValues, "M-Files.Settings.Client", values);
		}

		private static string PartCodeIs(string code)
		{
			// The client-side condition form, with lowercase names and short type names, not the
			// configuration's form.
			return JsonConvert.SerializeObject(new[] { new { expression = new { type = "PropertyValue", propertyDef = 1001 }, condition = "Equal", dataType = "Text", value = code } });
		}

		private static JObject ListEntry(TestApplication test, string key)
		{
			return JArray.Parse(AsAdmin(test, "ModuleConfiguration_List")).Cast<JObject>().Single(m => (string)m["configKey"] == key);
		}

		/// <summary>
		/// Calls an extension method as the vault's administrator (user 1) does in the admin console.
		/// </summary>
		internal static string AsAdmin(TestApplication test, string method, params string[] input)
		{
			// The arguments are sent as one JSON array of strings.
			return test.Vault.AsUser(1).ExtensionMethodOperations.ExecuteVaultExtensionMethod(method, JsonConvert.SerializeObject(input));
		}
	}
}
