/*
 * Holds the outcome of one upgrade action: the JSON before and after, a state, detail entries and
 * any failure reason. Details starts as an empty list, so ToString can count it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.VAF.Module.ConfigurationUpgrader;
using Newtonsoft.Json;

namespace CyviRel.ComplianceKit.QMS_Core.ConfigurationUpgrader
{
	public class ConfigurationUpgradeActionResult : IConfigurationUpgradeActionResult
	{
		public string OriginalJson { get; set; }
		public string UpgradedJson { get; set; }
		public UpgradeState State { get; set; }
		public IEnumerable<UpgradeDetail> Details { get; set; }
		public string FailureReason { get; set; }

		public ConfigurationUpgradeAction Action {get;set;}

		public ConfigurationUpgradeActionResult()
		{
			this.Details = new List<UpgradeDetail>();
		}

		public override string ToString()
		{
			// States whose integer value is above 2 get a leading marker.
			return $"{((int)this.State > 2? "[ X ] - " : String.Empty)}{this.State} : Details({this.Details.Count()})";
		}
	}
}
