using System;
using System.IO;
using System.Reflection;
using CyviRel.VAF;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyviRel.ComplianceKit.Tests
{
	/// <summary>
	/// Starts QMSCore on a test vault behind the licence check: what QMSCore.InitializeImpl does once the licence has passed
	/// (the current server, settings, configuration storage, modules loaded through CkModuleLoader, configurations loaded, modules started),
	/// leaving out only License.Evaluate and ResolveModuleLoadingRestrictions. The vault's events, extension-method calls and
	/// tasks then reach the handlers as the framework delivers them, without CompatibilityLicenseAssert. The licence key files
	/// are absent, so QMSCore has no licence manager; it gets one that refuses (never valid, no content), as behind the check.
	/// </summary>
	public sealed class TestApplication
	{
		private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

		public Vault Vault { get; }

		public QMSCore Application { get; }

		private TestApplication(Vault vault)
		{
			Vault = vault;
			Application = new QMSCore();
			Application.License = new RefusingLicense();
			typeof(QMSCore).GetProperty("CurrentServer", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, vault.GetVaultServerAttachments().GetCurrent());
			Set("instanceStatus", new QMS_Core.CkStatus { Identifier = Application.EventSourceIdentifier });
			Set("logController", new QMS_Core.CkLogController(vault));
			var settings = ComplianceKitConfiguration.Load(vault);
			Set("Settings", settings);
			Application.KillProcessOnStartOperationsException = settings.KillProcessOnStartOperationsException;
			try
			{
				Application.InitializeFramework(vault);
			}
			catch (ModuleValidationException ex)
			{
				Set("initializationException", ex);
			}
			Call("UpdateCachedModuleConfigurationList", vault);
			vault.EventSink = Application.CreateDispatchingEventSink();
			Application.StartOperations(vault);
		}

		/// <summary>
		/// Loads the vault file from the Vaults folder and starts the application on it.
		/// </summary>
		public static TestApplication Start(string vaultFile)
		{
			return new TestApplication(Vault.LoadFromJson(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Vaults", vaultFile)));
		}

		/// <summary>
		/// Saves a module's configuration and applies it, as an administrator does in the admin console.
		/// </summary>
		public TestApplication Configure(string moduleKey, object configuration)
		{
			string json = configuration as string ?? JsonConvert.SerializeObject(configuration);
			Execute("ModuleConfiguration_Put", moduleKey, json);
			Execute("ModuleConfiguration_Apply");
			return this;
		}

		/// <summary>
		/// Calls a vault extension method through the server; the inputs go as a JSON array.
		/// </summary>
		public string Execute(string method, params string[] input)
		{
			return Vault.ExtensionMethodOperations.ExecuteVaultExtensionMethod(method, JsonConvert.SerializeObject(input));
		}

		/// <summary>
		/// Runs the waiting tasks of a queue (or of all queues) until none is left.
		/// </summary>
		public int RunTasks(string queueId = null)
		{
			return Application.TaskManager.RunTaskQueues(queueId);
		}

		private void Set(string field, object value)
		{
			typeof(QMSCore).GetField(field, Private).SetValue(Application, value);
		}

		private void Call(string method, params object[] args)
		{
			typeof(QMSCore).GetMethod(method, Private).Invoke(Application, args);
		}

		/// <summary>
		/// The framework's licence manager as it is: never valid, no content.
		/// </summary>
		private sealed class RefusingLicense : LicenseManagerBase<CKLicense>
		{
		}
	}
}
