using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using Newtonsoft.Json;

namespace CyviRel.ComplianceKit.Training
{
	/// <summary>
	/// A membership to a training group. Bridges the gap between learners and groups.
	/// </summary>
	public class TrainingMembership : TrainingObject<TrainingMembershipDefinition>
	{
		/// <summary>
		/// The learner is resolved lazily; a null result is not cached, so lookup is retried on
		/// each access while no learner is found.
		/// </summary>
		private Learner learner;
		private HashSet<TrainingRule> rules;
		private HashSet<TrainingRecord> records;

		/// <summary>
		/// Learner that this membership relates to
		/// </summary>
		public Learner Learner
		{
			get
			{
				if (learner == null)
				{
					LoadLearner();
				}
				return learner;
			}
		}
		/// <summary>
		/// Training rules that the groups of this learner apply to this learner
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
		/// Records that the rules of this learner's groups apply to this learner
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
			// Each membership property is checked together with the shared definitions; the
			// result is true if any pass reports a change.
			foreach(var property in Def.PropertyDef)
			{
				var defs = new List<object>
				{
					property,
					Def.Current,
					GetBestPropertyDef(Vault, ObjVerEx)
				}.Concat(
					Conf.Learners.SelectMany(l => l.PropertyDef, (l, pd) => pd)
				);
				if (changes.HasChanged(defs.ToArray())) return true;
			}
			return false;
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
			workShift.TrainingObject = this;
			var learners = GetLearnersToProcess();
			workShift.SetTraceContext(this, $"Resolving learners to process.");
			foreach (var l in learners)
			{
				// Learners are set to non-null in GetLearnersToProcess, so the null check never
				// triggers for those entries.
				l?.UpdateRecords(workShift);
			}
			workShift.CloseTraceContext();
		}

		/// <summary>
		/// Gets the learners that this group membership applies to
		/// </summary>
		/// <returns>Learner(s) that apply with this membership</returns>
		public HashSet<Learner> GetLearnersToProcess()
		{
			var learners = new HashSet<Learner>();
			if (Learner != null) learners.Add(Learner);
			// Version 1 has no previous version. On later versions, the learner on the previous
			// version is also processed, so a membership moved to another learner cleans records
			// on the old learner too.
			if (ObjVerEx.Version != 1)
			{
				var prevMembership = new TrainingMembership() { Conf = this.Conf, Def = this.Def, ObjVerEx = ObjVerEx.PreviousVersion };
				// Adding the same learner twice is harmless since the set removes duplicates.
				if (prevMembership.Learner != null) learners.Add(prevMembership.Learner);
			}
			return learners;
		}

		private void LoadLearner()
		{
			learner = null;
			// The first learner definition whose property is present and references an object
			// wins; the order of Conf.Learners decides ties.
			foreach (var l in Conf.Learners)
			{
				var pd = l.GetBestPropertyDef(Vault, ObjVerEx, Def.Class);
				if (pd != null)
				{
					var value = ObjVerEx.GetDirectReference(pd);
					if (value != null)
					{
						learner = new Learner() { Conf = this.Conf, Def = l, ObjVerEx = value };
						break;
					}
				}
			}
		}

		private void LoadRules()
		{
			rules = new HashSet<TrainingRule>();
			// Rules matching any one of the membership properties are included; unlike
			// shared-property matching on Learner, no check requires all properties to match.
			foreach (var pd in Def.PropertyDef)
			{
				var sp = ObjVerEx.GetProperty(pd);
				if (sp == null) continue;
				if (sp.Value.IsNULL()) continue;
				if (sp.Value.IsUninitialized()) continue;
				var search = new VAF.Common.MFSearchBuilder(Vault).Deleted(false)
					.Property(MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFDataType.MFDatatypeMultiSelectLookup, Conf.GetRuleClasses(Vault))
					.Property(sp.PropertyDef, sp.Value);
				var found = search.FindEx(MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false);
				// Rules found through several properties are added only once because of the set.
				rules.UnionWith(found.Select(r => GetTrainingObject<TrainingRule>(r)));
			}
		}

		private void LoadRecords()
		{
			records = new HashSet<TrainingRecord>();
			foreach (var rule in Rules)
			{
				records.UnionWith(rule.Records);
			}
		}
	}
}
