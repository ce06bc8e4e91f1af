/*
 * Works out which training records an event needs. When the event is both current and complete, it
 * queues a RequireRecordJob on the work shift for every pair of a current item and a current
 * learner. It queues a RemoveEventJob for every existing record that no such pair claimed. Every
 * job names the event as Requeue, so a failed job puts the event back on the shift's requeue list.
 * Trace contexts are opened and closed in balanced pairs around each phase.
 */
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ComplianceKit.Training
{
	public class TrainingEvent : TrainingObject<TrainingEventDefinition>
	{
		/// <summary>
		/// Null means not yet loaded; the first getter call fills the set and later calls reuse it.
		/// </summary>
		private HashSet<Learner> learners = null;
		private HashSet<TrainingItem> items = null;
		private HashSet<TrainingRecord> records = null;

        public HashSet<TrainingItem> Items
        {
            get
            {
                if (items == null)
                    LoadItems();
                return items;
            }
        }
        public HashSet<Learner> Learners
        {
            get
            {
                if (learners == null)
                    LoadLearners();
                return learners;
            }
        }
        public override HashSet<TrainingRecord> Records
        {
            get
            {
                if (records == null)
                    LoadRecords();
                return records;
            }
        }

        /// <summary>
        /// Is false when no Complete property is configured; otherwise it is the flag read from
        /// that property on the current object version.
        /// </summary>
        public bool Complete
		{
			get
			{
				this.AssertInitialized();
				return Def.Complete != null ? this.ObjVerEx.HasPropertyFlag(Def.Complete, false) : false;
			}
		}

		/// <summary>
		/// Compares the Current and Complete properties and every property of every configured item
		/// and learner definition, since a change to any of them can change which records are
		/// required.
		/// </summary>
		public override bool UpdateNeeded()
		{
			this.AssertInitialized();
            var changes = new ObjVerChanges(ObjVerEx);
			IEnumerable<object> evals =
				new List<object>() { Def.Current, Def.Complete }
				.Concat(Conf.Items.SelectMany(i => i.PropertyDef, (i, pd) => pd))
                .Concat(Conf.Learners.SelectMany(l => l.PropertyDef, (l, pd) => pd))
			;
			return changes.HasChanged(evals.ToArray());
		}

		public override void Update(TrainingWorkShift workShift)
		{
            if (workShift == null)
                throw new ArgumentNullException("workShift");
            this.AssertInitialized();
            UpdateRecords(workShift);
        }

        public void UpdateRecords(TrainingWorkShift workShift)
        {
            if (workShift == null)
                throw new ArgumentNullException("workShift");
            // Only the first target processed in this shift becomes its TrainingObject; later
            // events leave it unchanged.
            if (workShift.TrainingObject == null)
                workShift.TrainingObject = this;

            // Register state
            workShift.ExistingRecords += Records.Count;
            workShift.Learners += Learners.Count;
            workShift.Items += Items.Count;
            workShift.SetTraceContext(this, "Resolving records To create/update/clean.");

            #region Record calculations

            // Starts as every existing record; each record matched to a required pair is removed,
            // and whatever is left gets cleaned below, so an event that is not current or not
            // complete with 3 records yields 3 RemoveEventJobs.
            var excessRecords = new HashSet<TrainingRecord>(Records);
            if (Current && Complete)
            {
                workShift.SetTraceContext(this, "Resolving applicable items.");
                foreach (TrainingItem item in Items)
                {
                    if (!item.Current)
                    {
                        workShift.Trace(item, "Not current.");
                        continue;
                    }
                    // Update each user to have a training record
                    workShift.SetTraceContext(this, "Requiring learners.");
                    foreach (Learner learner in this.Learners)
                    {
                        if (!learner.Current)
                        {
                            workShift.Trace(learner, "Not current.");
                            continue;
                        }
                        // Find related existing record
                        TrainingRecord record = Records.FirstOrDefault(r => r.Item.Equals(item) && r.Learner.Equals(learner));
                        // Find incomplete record from history.
                        if (record == null)
                            record = item.GetBestIncompleteLearnerRecord(learner);
                        RequireRecordJob job = new RequireRecordJob()
                        {
                            Item = item,
                            Learner = learner,
                            Events = new TrainingEvent[] { this },
                            Record = record,
                            Requeue = this
                        };
                        workShift.QueueRecordWork(job);
                        // Cancel the found record cleaning, as the item now requires the record.
                        if (record != null)
                        {
                            // Example: 2 current items, 1 current learner and 3 records, one of
                            // them matching, give 2 require jobs and 2 removals; a record from
                            // history is not in the set, so removing it has no effect.
                            excessRecords.Remove(record);
                            workShift.Trace(learner, "Existing record found. Update scheduled.");
                        }
                        else
                            workShift.Trace(learner, "No record found. Creation scheduled.");
                    }
                    // Closes the per-item "Requiring learners" context; items skipped as not
                    // current never opened one, so the stack stays balanced.
                    workShift.CloseTraceContext();
                }
                workShift.CloseTraceContext();
            }
            else
                workShift.Trace(this, "Not current or completed.");
            
            workShift.SetTraceContext(this, "Cleaning event unrelated records.");
            foreach (TrainingRecord record in excessRecords)
            {
                // Clean up records associated with the current event, however, are not required.
                workShift.QueueRecordWork(new RemoveEventJob()
                {
                    Record = record,
                    Event = this,
                    Requeue = this
                });
                workShift.Trace(record, "Not related. Removing event scheduled.");
            }
            workShift.CloseTraceContext();

            #endregion

            // Closes the context opened before the counts; left open, the next event processed on
            // this shift would nest under it.
            workShift.CloseTraceContext();
        }

        private void LoadItems()
		{
            items = LoadDirectTrainingObjects<TrainingItem>(Conf.Items.ToArray());
        }

        private void LoadLearners()
		{
            learners = LoadDirectTrainingObjects<Learner>(Conf.Learners.ToArray());
        }

        private void LoadRecords()
		{
            // Records are found through the record classes the configuration resolves in this
            // vault, unlike items and learners, which load straight from their definitions.
            records = LoadIndirectTrainingObjects<TrainingRecord>(Conf.GetRecordClasses(Vault));
        }
    }
}
