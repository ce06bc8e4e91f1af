// Stand-in for the document server's start of a vault application: it plays the server's part for one vault.
// It loads a vault from a JSON file, loads the application assembly, creates QMSCore and installs, initializes and starts
// it through the framework's entry points, printing each step and how it ended. The licence check stays in force, so on
// this machine the start ends in the licence refusal.
using System;
using System.IO;
using System.Reflection;
using CyviRel.VAF;
using CyviRelAPI;

namespace CyviRel.Server
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: Server.exe <vault.json> [<application dll>]");
				return 2;
			}
			string here = Path.GetDirectoryName(typeof(Program).Assembly.Location);
			string appPath = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(here, "CyviRel.ComplianceKit.dll"));

			Vault vault = null;
			VaultApplicationBase application = null;
			bool ok = Step("Load vault " + args[0], () => vault = Vault.LoadFromJson(args[0]))
				&& Step("Load application " + appPath, () =>
				{
					Assembly assembly = Assembly.LoadFrom(appPath);
					application = (VaultApplicationBase)Activator.CreateInstance(assembly.GetType("CyviRel.ComplianceKit.QMSCore", true));
					vault.EventSink = application;
				})
				&& Step("Install", () => application.Install(vault))
				&& Step("Initialize", () => application.Initialize(vault))
				&& Step("Start operations", () => application.StartOperations(vault));
			foreach (var reported in CyviRel.VAF.Common.SysUtils.ReportedEvents)
				Console.WriteLine("event log: " + reported);
			if (!ok && application != null)
				Console.WriteLine(application.License == null
					? "Licence: the application has no licence manager (its licence key files could not be read), so its licence check refuses the start."
					: "Licence: " + application.License.LicenseStatus + ".");
			Console.WriteLine(ok ? "The application started." : "The application did not start.");
			return ok ? 0 : 1;
		}

		private static bool Step(string name, Action action)
		{
			Console.Write(name + ": ");
			try
			{
				action();
				Console.WriteLine("ok");
				return true;
			}
			catch (Exception ex)
			{
				while (ex is TargetInvocationException && ex.InnerException != null)
					ex = ex.InnerException;
				Console.WriteLine("refused: " + ex.GetType().Name + ": " + ex.Message);
				return false;
			}
		}
	}
}
