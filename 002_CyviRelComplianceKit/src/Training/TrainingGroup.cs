using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using Newtonsoft.Json;

namespace CyviRel.ComplianceKit.Training
{
	/// <summary>
	/// Training group that can bind rules for one or more learners
	/// </summary>
	public class TrainingGroup : TrainingObject<TrainingGroupDefinition>
	{
		/// <summary>
		/// Collections load lazily on first access and are then cached for this instance.
		/// </summary>
		private HashSet<Learner> learners;
		private HashSet<TrainingRule> rules;
		private HashSet<TrainingRecord> records;

		/// <summary>
		/// The learners which have this training group declared
		/// </summary>
		public HashSet<Learner> Learners
		{
			get
			{
				if (learners == null)
				{
					LoadLearners();
				}
				return learners;
			}
		}
		/// <summary>
		/// The training rules that relate to this training group
		/// </summary>
		public HashSet<TrainingRule> Rules
		{
			get
			{
				if (rules == null)
				{
					LoadRules();
				}
				return rules;
			}
		}

		/// <summary>
		/// Gets all training records this group holds
		/// </summary>
		public override HashSet<TrainingRecord> Records
		{
			get
			{
				if (records == null)
				{
					LoadRecords();
				}
				return records;
			}
		}

		/// <summary>
		/// Check if updating is needed
		/// </summary>
		/// <returns>True if updating is needed</returns>
		public override bool UpdateNeeded()
		{
			AssertInitialized();
			var changes = new VAF.Common.ObjVerChanges(ObjVerEx);
			// Def.GetBestPropertyDef is evaluated inside the list, so the resolved property def is
			// checked for changes together with the learner properties.
			var defs = new List<object>
			{
				Def.Current,
				Def.GetBestPropertyDef(Vault, ObjVerEx)
			}.Concat(
				Conf.Learners.SelectMany(l => l.PropertyDef, (l, pd) => pd)
				);
			return changes.HasChanged(defs.ToArray());
		}

		/// <summary>
		/// Performs updating of training records.
		/// </summary>
		/// <param name="workShift">Work Shift Session</param>
		public override void Update(TrainingWorkShift workShift)
		{
			if (workShift == null) throw new ArgumentNullException(nameof(workShift));
			AssertInitialized();
			UpdateRecords(workShift);
		}

		/// <summary>
		/// Perform the updating
		/// </summary>
		/// <param name="workShift">Work Shift Session</param>
		public void UpdateRecords(TrainingWorkShift workShift)
		{
			if (workShift == null) throw new ArgumentNullException(nameof(workShift));
			var rules = GetRulesToProcess();
			workShift.TrainingObject = this;
			workShift.Rules = rules.Count;
			workShift.SetTraceContext(this, $"Resolving rules to process.");
			foreach (var r in rules)
			{
				r.UpdateRecords(workShift);
				// Waits for each rule's queued work before the next rule, so jobs from different
				// rules never run at the same time.
				workShift.WaitAll();
				workShift.RulesProcessed++;
			}
			workShift.CloseTraceContext();

		}

		/// <summary>
		/// Gets rules to check for deltas
		/// </summary>
		/// <returns>Rules to check for updates</returns>
		public HashSet<TrainingRule> GetRulesToProcess()
		{
			var rules = new HashSet<TrainingRule>(Rules);
			// On later versions, rules linked from the previous version are also processed, so a
			// rule unlinked from the group still gets its records recalculated.
			if (ObjVerEx.Version != 1)
			{
				// The previous-version group shares Conf and Def and loads its own rules from the
				// older version.
				var prevGroup = new TrainingGroup() { Conf = this.Conf, Def = this.Def, ObjVerEx = ObjVerEx.PreviousVersion };
				rules.UnionWith(prevGroup.Rules);
			}
			return rules;
		}

		private void LoadLearners()
		{
			learners = LoadDirectTrainingObjects<Learner>(Conf.Learners.ToArray());
		}

		private void LoadRules()
		{
			rules = LoadIndirectTrainingObjects<TrainingRule>(Conf.GetRuleClasses(Vault));
		}

		private void LoadRecords()
		{
			// Records are derived from the rules rather than searched directly, so they depend on
			// Rules being loaded first.
			records = new HashSet<TrainingRecord>();
			foreach (var rule in Rules)
			{
				records.UnionWith(rule.Records);
			}
		}
	}
}
