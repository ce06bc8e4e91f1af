/*
 * Works out which training items one learner must be trained on and queues jobs that create,
 * update or retire that learner's training records. Its rules come from four sources: rules of the
 * configured rule classes found through LoadIndirectTrainingObjects, rules sharing the configured
 * match criteria values, rules of its current groups, and rules found through lookup values on its
 * current memberships. UpdateRecords goes from current rules to their current items and pairs each
 * item with an existing record if one is found. Any record left unpaired is queued to be marked
 * not required. Related collections load on first access and are then kept in fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using Newtonsoft.Json;

namespace CyviRel.ComplianceKit.Training
{
	/// <summary>
	/// Models a training learner ie. someone that needs to get trained for some training item
	/// </summary>
	public class Learner : TrainingObject<LearnerDefinition>
	{
		/// <summary>
		/// Each of these fields stays null until its property is first read, which calls the
		/// matching Load method; no shown code resets them afterwards.
		/// </summary>
		private HashSet<TrainingRule> rules;
		private HashSet<TrainingRecord> records;
		private HashSet<TrainingGroup> groups;
		private HashSet<TrainingMembership> members;
		private HashSet<TrainingEvent> events;

		/// <summary>
		/// Training rules that apply to this learner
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
		/// Training records that belong to this learner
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
		/// The training groups that this learner is a member from
		/// </summary>
		public HashSet<TrainingGroup> Groups
		{
			get
			{
				if (groups == null)
				{
					LoadGroups();
				}
				return groups;
			}
		}

		/// <summary>
		/// The training group memberships of this learner
		/// </summary>
		public HashSet<TrainingMembership> Members
		{
			get
			{
				if (members == null)
				{
					LoadMembers();
				}
				return members;
			}
		}

		/// <summary>
		/// Events that this learner's groups are participating in
		/// </summary>
		public HashSet<TrainingEvent> Events
		{
			get
			{
				if (events == null)
				{
					LoadEvents();
				}
				return events;
			}
		}

		/// <summary>
		/// Checks if updating is needed
		/// </summary>
		/// <returns>True if updating is needed</returns>
		public override bool UpdateNeeded()
		{
			AssertInitialized();
			var changes = new VAF.Common.ObjVerChanges(ObjVerEx);
			Def.GetBestPropertyDef(Vault, ObjVerEx);
			// Reports an update as needed when the definition's Current value, or any property def
			// of the configured groups, match criteria or memberships, changed in this object
			// version.
			var defs = new List<object>
			{
				Def.Current
			}.Concat(
				Conf.Groups.SelectMany(g => g.PropertyDef, (g, pd) => pd)
				).Concat(
				Conf.MatchCriteria.Select(p => p)
				).Concat(
					Conf.Memberships.SelectMany(m => m.PropertyDef, (m, pd) => pd)
				);
			return changes.HasChanged(defs.ToArray());
		}

		/// <summary>
		/// Performs updating of training records.
		/// </summary>
		/// <param name="workShift">Work shift for this work session</param>
		public override void Update(TrainingWorkShift workShift)
		{
			if (workShift == null) throw new ArgumentNullException(nameof(workShift));
			AssertInitialized();
			UpdateRecords(workShift);
		}

		/// <summary>
		/// Perform the update method
		/// </summary>
		/// <param name="workShift">Work Shift for this work session</param>
		public void UpdateRecords(TrainingWorkShift workShift)
		{
			if (workShift == null) throw new ArgumentNullException(nameof(workShift));
			// The context is only filled when empty, so a caller that set it first, such as a
			// membership, stays the reported context.
			if (workShift.TrainingObject == null) workShift.TrainingObject = this;
			// These counters are added to, not set, because one work shift can process several
			// learners; reading Records and Rules here also triggers their lazy loading.
			workShift.ExistingRecords += Records.Count;
			workShift.Learners += 1;
			workShift.Rules += Rules.Count;
			workShift.SetTraceContext(this, "Resolving records To create/update/clean.");
			// Every record starts as not required; records paired with a required item are removed
			// below, so when the learner is not current all of its records get cleaned.
			var notRequired = new HashSet<TrainingRecord>(Records);
			if (Current)
			{
				workShift.SetTraceContext(this, "Resolving applicable rules.");
				// Maps each required item to every current rule requiring it, so rules A and B
				// both listing item X give required[X] = [A, B] and a single job for X.
				var required = new Dictionary<TrainingItem, List<TrainingRule>>();
				foreach (TrainingRule r in Rules)
				{
					if (r.Current == false)
					{
						workShift.Trace(r, "Not current.");
						continue;
					}
					workShift.SetTraceContext(r, "Resolving required items.");
					foreach (TrainingItem i in r.Items)
					{
						if (i.Current == false)
						{
							workShift.Trace(i, "Not current.");
							continue;
						}
						workShift.Trace(i, "Required.");
						// The out variable named rules is a local that hides the field inside this
						// block.
						if (required.TryGetValue(i, out List<TrainingRule> rules))
						{
							rules.Add(r);
						}
						else
						{
							required[i] = new List<TrainingRule>() { r };
						}
					}
					workShift.CloseTraceContext();
				}
				workShift.CloseTraceContext();
				// Set rather than added, so it holds this learner's distinct item count only.
				workShift.Items = required.Count;
				workShift.SetTraceContext(this, $"Updating/Creating required item records.");
				// At most one record per item is paired; other records for the same item, and any
				// not indexed here, stay in notRequired and are cleaned.
				var existing = TrainingRecord.IndexPreferredNonExpiredRecordsByItem(Records);
				foreach(var kv in required)
				{
					if (!existing.TryGetValue(kv.Key, out TrainingRecord r))
					{
						r = null;
					}
					// Record is null when no paired record exists, which the trace below reports
					// as a scheduled creation.
					var job = new RequireRecordJob() { Item = kv.Key, Learner = this, Rules = kv.Value, Record = r, Requeue = this};
					workShift.QueueRecordWork(job);
					if (r != null)
					{
						notRequired.Remove(r);
						workShift.Trace(kv.Key, "Existing record found. Update scheduled.");
					}
					else
					{
						workShift.Trace(kv.Key, "No record found. Creation scheduled.");
					}
				}
				workShift.CloseTraceContext();
			}
			else
			{
				workShift.Trace(this, "Not current.");
			}
			workShift.SetTraceContext(this, "Cleaning not-required records.");
			foreach (TrainingRecord r in notRequired)
			{
				workShift.QueueRecordWork(new SetRecordNotRequiredJob() { Record = r, Requeue = this });
				workShift.Trace(r, "Not required. Update scheduled.");
			}
			workShift.CloseTraceContext();
			// This second close pairs with the context opened at the start of the method.
			workShift.CloseTraceContext();
		}

		/// <summary>
		/// Returns training events which are relevant to the given item
		/// </summary>
		/// <param name="item">The item to resolve events for</param>
		/// <returns>Events that this learner should get this item with</returns>
		public IEnumerable<TrainingEvent> GetItemEvents(TrainingItem item)
		{
			// The query is deferred, so Events is loaded and filtered only when the result is
			// enumerated.
			return from e in Events where e.Current && e.Items.Contains(item) select e;
		}

		private void LoadRules()
		{
			// The sources are merged with UnionWith, so a rule found by several of them collapses
			// under the set's equality.
			rules = LoadIndirectTrainingObjects<TrainingRule>(Conf.GetRuleClasses(Vault));
			rules.UnionWith(GetSharedPropertyRules());
			rules.UnionWith(GetGroupRules());
			rules.UnionWith(GetIndirectGroupRules());
		}

		private IEnumerable<TrainingRule> GetSharedPropertyRules()
		{
			var r = new HashSet<TrainingRule>();
			// First pass: for each criteria property the learner has a value for, find rule-class
			// objects holding that same property value.
			foreach (var p in Conf.MatchCriteria)
			{
				var sp = ObjVerEx.GetProperty(p);
				if (sp == null) continue;
				if (sp.Value.IsNULL()) continue;
				if (sp.Value.IsUninitialized()) continue;
				var search = new VAF.Common.MFSearchBuilder(Vault).Deleted(false)
					.Property(MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFDataType.MFDatatypeMultiSelectLookup, Conf.GetRuleClasses(Vault))
					.Property(sp.PropertyDef, sp.Value);
				foreach(var o in search.FindEx(MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false))
				{
					var rule = GetTrainingObject<TrainingRule>(o);
					r.Add(rule);
				}
			}
			// Make sure that all criteria match
			foreach(var rule in r.ToArray())
			{
				// Iterates over an array copy so candidates can be removed from the set. A
				// criterion the rule leaves empty is ignored; one the learner lacks rejects the
				// rule. For example, rule Dept {A, B} with learner Dept {B} matches, since lookups
				// only need one shared item, while rule Site X with no learner Site is dropped.
				bool match = true;
				foreach (var p in Conf.MatchCriteria)
				{
					var sp = rule.ObjVerEx.GetProperty(p);
					if (sp == null) continue;
					if (sp.Value.IsNULL()) continue;
					var lp = ObjVerEx.GetProperty(sp.PropertyDef);
					if (lp == null || lp.Value.IsNULL() || lp.Value.IsUninitialized())
					{
						match = false;
						break;
					}
					if (sp.Value.DataType == MFDataType.MFDatatypeLookup || sp.Value.DataType == MFDataType.MFDatatypeMultiSelectLookup)
					{
						if (!sp.Value.GetValueAsLookups().Intersects(lp.Value.GetValueAsLookups()))
						{
							match = false;
							break;
						}
					}
					else if (sp.Value.CompareTo(lp.Value) != 0)
					{
						match = false;
						break;
					}
				}
				if (!match) r.Remove(rule);
			}
			return r;
		}

		private IEnumerable<TrainingRule> GetGroupRules()
		{
			// Only current groups contribute, and each group's Rules load lazily here.
			return from g in Groups where g.Current from r in g.Rules select r;
		}

		private HashSet<TrainingRule> GetIndirectGroupRules()
		{
			var r = new HashSet<TrainingRule>();

			// 1) Gather properties & lookup values from memberships of this learner
			var criteria = new Dictionary<int, List<int>>();
			// Collects lookup item ids per property def across all current memberships; two
			// memberships with the same property holding items 5 and 7 give one entry with [5, 7].
			foreach (var membership in this.Members)
			{
				if (!membership.Current) continue;
				foreach (var pd in membership.Def.PropertyDef)
				{
					if (!membership.ObjVerEx.HasValue(pd)) continue;
					PropertyValue sp = membership.ObjVerEx.GetProperty(pd);
					var values = new List<int>();
					foreach(Lookup l in sp.Value.GetValueAsLookups())
					{
						if (l == null) continue;
						values.Add(l.Item);
					}
					// Properties with no lookup items are skipped, so no search runs without
					// values.
					if (values.Count == 0) continue;
					if (!criteria.ContainsKey(sp.PropertyDef))
					{
						criteria[sp.PropertyDef] = values;
					}
					else
					{
						criteria[sp.PropertyDef].AddRange(values);
					}
				}
			}
			// 2) Resolve rules that match the properties/lookups
			foreach (int property in criteria.Keys)
			{
				// One search per collected property, limited to the configured rule classes and
				// non-deleted objects, using all ids gathered for that property.
				var search = new VAF.Common.MFSearchBuilder(Vault).Deleted(false)
					.Property(MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFDataType.MFDatatypeMultiSelectLookup, Conf.GetRuleClasses(Vault))
					.Property(property, MFDataType.MFDatatypeMultiSelectLookup, criteria[property].ToArray());
				foreach (var o in search.FindEx(MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false))
				{
					var rule = GetTrainingObject<TrainingRule>(o);
					r.Add(rule);
				}
			}

			return r;
		}

		private void LoadRecords()
		{
			// Records, groups, memberships and events load through LoadIndirectTrainingObjects
			// using the classes configured for each kind.
			records = LoadIndirectTrainingObjects<TrainingRecord>(Conf.GetRecordClasses(Vault));
		}

		private void LoadGroups()
		{
			groups = LoadIndirectTrainingObjects<TrainingGroup>(Conf.GetGroupClasses(Vault));
		}

		private void LoadMembers()
		{
			members = LoadIndirectTrainingObjects<TrainingMembership>(Conf.GetMemberClasses(Vault));
		}

		private void LoadEvents()
		{
			events = LoadIndirectTrainingObjects<TrainingEvent>(Conf.GetEventClasses(Vault));
		}
	}
}
