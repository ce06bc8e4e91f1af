/*
 * Holds the combined outcome of a run of upgrade actions: the input and final JSON, the highest
 * state reached, and each action's result.
 */
using System;
using CyviRel.VAF.Module.ConfigurationUpgrader;
using Newtonsoft.Json;

namespace CyviRel.ComplianceKit.QMS_Core.ConfigurationUpgrader
{
	public class ConfigurationUpgradeResults : IConfigurationUpgradeResults

	{
		public string OriginalJson { get; set; }
		public string UpgradedJson { get; set; }
		public UpgradeState State { get; set; }
		public IConfigurationUpgradeActionResult[] ActionResults { get; set; }

		public override string ToString()
		{
			// ActionResults must be set before this is called, because its Length is read.
			return $"{((int)this.State > 2 ? "[ X ] - " : String.Empty)}{this.State} - Actions({this.ActionResults.Length})";
		}
	}
}
