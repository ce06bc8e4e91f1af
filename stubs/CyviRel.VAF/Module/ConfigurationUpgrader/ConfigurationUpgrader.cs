// Stand-in for the application framework (CyviRel.VAF): the contracts of configuration upgraders (upgrade actions
// that rewrite a stored configuration's JSON, their results and details).
using System.Collections.Generic;
using CyviRelAPI;

namespace CyviRel.VAF.Module.ConfigurationUpgrader
{
	/// <summary>
	/// The outcome of an upgrade (step), from nothing to do up to failure; the order matters (worst wins).
	/// </summary>
	public enum UpgradeState
	{
		Disabled = 0,
		UpgradeNotRequired = 1,
		NotNeeded = UpgradeNotRequired,
		Unchanged = UpgradeNotRequired,
		Notice = 2,
		/// <summary>
		/// The configuration was changed (and the change is not yet saved).
		/// </summary>
		Success = 3,
		Changes = Success,
		ConfigurationChanged = Success,
		UpgradedNotSaved = Success,
		Finished = Success,
		SuccessfulAdvanceNotice = 4,
		Warning = 5,
		UpgradeRequired = 6,
		InProgress = 7,
		UnsuccessfulWarning = 8,
		Error = 9,
		Exception = 10,
		Failed = 11,
		Failure = Failed,
	}

	/// <summary>
	/// One remark of an upgrade step.
	/// </summary>
	public class UpgradeDetail
	{
		public UpgradeDetail()
		{
		}

		public UpgradeDetail(string copyPath, string sourceKey, string actionKey, string message, UpgradeState state)
		{
			JSPath = copyPath;
			Source = sourceKey;
			UpgradeKey = actionKey;
			Message = message;
			Status = state;
		}

		/// <summary>
		/// Where in the configuration (JSON path).
		/// </summary>
		public string JSPath { get; set; }

		/// <summary>
		/// The configuration (module key).
		/// </summary>
		public string Source { get; set; }

		/// <summary>
		/// The upgrade step.
		/// </summary>
		public string UpgradeKey { get; set; }

		public string Message { get; set; }

		public UpgradeState Status { get; set; }
	}

	public interface IConfigurationUpgradeActionResult
	{
		string OriginalJson { get; set; }
		string UpgradedJson { get; set; }
		UpgradeState State { get; set; }
		IEnumerable<UpgradeDetail> Details { get; set; }
		string FailureReason { get; set; }
	}

	public interface IConfigurationUpgradeResults
	{
		string OriginalJson { get; set; }
		string UpgradedJson { get; set; }
		UpgradeState State { get; set; }
		IConfigurationUpgradeActionResult[] ActionResults { get; set; }
	}

	/// <summary>
	/// One upgrade step.
	/// </summary>
	public interface IConfigurationUpgradeAction
	{
		IConfigurationUpgradeActionResult Upgrade(Vault vault, string configJson);

		bool IsUpgradeRequired(Vault vault, string configJson);

		string GetActionSummary();
	}

	/// <summary>
	/// Upgrades a configuration through its steps.
	/// </summary>
	public interface IConfigurationUpgrader
	{
		IConfigurationUpgradeResults Upgrade(Vault vault, string configJson);
	}
}

namespace CyviRel.VAF.Configuration.Upgrader
{
	using CyviRel.VAF.Module.ConfigurationUpgrader;

	/// <summary>
	/// Thresholds of upgrade states used by storages: up to Warning the upgraded configuration is used.
	/// </summary>
	public static class ConfigurationUpgradeState
	{
		public const UpgradeState Success = UpgradeState.Success;
		public const UpgradeState Warning = UpgradeState.Warning;
		public const UpgradeState Failed = UpgradeState.Failed;
	}
}
