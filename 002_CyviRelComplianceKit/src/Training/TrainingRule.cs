using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Common;
using CyviRelAPI;
using CyviRel.VAF;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.Training
{
    /// <summary>
    /// Represents a training rule in Compliance Kit, as instance of <see cref="TrainingRuleDefinition"/>.
    /// </summary>
    public class TrainingRule
        : TrainingObject<TrainingRuleDefinition>
    {
        /// <summary>
        /// The (req'd) items to use when generating required training records.
        /// </summary>
        public HashSet<TrainingItem> Items
        {
            // Loaded lazily on first access and cached for the life of this instance; later vault
            // changes are not seen until a new instance is built.
            get
            {
                if (this.items == null)
                {
                    this.LoadItems();
                }
                return this.items;
            }
        }
        HashSet<TrainingItem> items;

        /// <summary>
        /// Loads the individual users that are affected by the rule.
        /// </summary>
        public HashSet<Learner> Learners
        {
            get
            {
                if (this.learners == null)
                {
                    this.LoadLearners();
                }
                return this.learners;
            }
        }
        HashSet<Learner> learners;

        /// <summary>
        /// Returns the hash set of records that are linked with this object.
        /// </summary>
        public override HashSet<TrainingRecord> Records
        {
            get
            {
                if (this.records == null)
                {
                    this.LoadRecords();
                }
                return this.records;
            }
        }
        HashSet<TrainingRecord> records;

        /// <summary>
        /// Loads the groups that are affected by the rule.
        /// </summary>
        public HashSet<TrainingGroup> Groups
        {
            get
            {
                if (this.groups == null)
                {
                    this.LoadGroups();
                }
                return this.groups;
            }
        }
        HashSet<TrainingGroup> groups;

        /// <summary>
        /// Loads the memberships that are configured for the application.
        /// </summary>
        public HashSet<TrainingMembership> Members
        {
            get
            {
                if (this.members == null)
                {
                    this.LoadMembers();
                }
                return this.members;
            }
        }
        HashSet<TrainingMembership> members;

        /// <summary>
        /// Gets the grace period of the rule, if configured.
        /// </summary>
        public DynamicTimeSpan GracePeriod
        {
            get
            {
                PropertyValue period = null;
                if ( !this.ObjVerEx.TryGetProperty(TrainingRuleDefinition.GracePeriod, out period) )
                {
                    return null;
                }
                PropertyValue unit = null;
                if ( !this.ObjVerEx.TryGetProperty(TrainingRuleDefinition.GracePeriodTimeUnit, out unit) )
                {
                    return null;
                }
                return CreateTimeSpan(period, unit);
            }
        }

        /// <summary>
        /// Gets the validity period of the rule, if configured.
        /// </summary>
        public DynamicTimeSpan ValidityPeriod
        {
            get
            {
                PropertyValue period = null;
                if ( !this.ObjVerEx.TryGetProperty(TrainingRuleDefinition.ValidityPeriod, out period) )
                {
                    return null;
                }
                PropertyValue unit = null;
                if ( !this.ObjVerEx.TryGetProperty(TrainingRuleDefinition.ValidityPeriodTimeUnit, out unit) )
                {
                    return null;
                }
                return CreateTimeSpan(period, unit);
            }
        }

        /// <summary>
        /// Returns whether records are due for updates based on this object.
        /// </summary>
        public override bool UpdateNeeded()
        {
            this.AssertInitialized();
            // Compares this version with the previous one, so only edits to the listed properties
            // trigger a rebuild of the records.
            var changes = new ObjVerChanges(this.ObjVerEx);
            // Covers the rule's own timing properties plus every property that links it to items,
            // learners, groups, memberships or match criteria. A link property added to the
            // configuration but not listed here will not trigger updates.
            return changes.HasChanged(
                new List<object>()
                {
                    Def.Current,
                    TrainingRuleDefinition.GracePeriod,
                    TrainingRuleDefinition.GracePeriodTimeUnit,
                    TrainingRuleDefinition.ValidityPeriod,
                    TrainingRuleDefinition.ValidityPeriodTimeUnit
                }
                .Concat(
                    // Linked sets
                    this.Conf.Items.SelectMany(i => i.PropertyDef, (i, pd) => pd)
                ).Concat(
                    this.Conf.Learners.SelectMany(l => l.PropertyDef, (l, pd) => pd)
                ).Concat(
                    this.Conf.Groups.SelectMany(g => g.PropertyDef, (g, pd) => pd)
                ).Concat(
                    this.Conf.MatchCriteria.Select(p => p)
                ).Concat(
                    this.Conf.Memberships.SelectMany(m => m.PropertyDef, (m, pd) => pd)
                ).ToArray()
            );
        }

        /// <summary>
        /// Rebuilds requirements for rule using given work shift.
        /// </summary>
        public override void Update(TrainingWorkShift workShift)
        {
            // Checked here as well as in UpdateRecords so the error is raised before
            // AssertInitialized runs.
            if (workShift == null)
            {
                throw new ArgumentNullException("workShift");
            }
            this.AssertInitialized();
            this.UpdateRecords(workShift);
        }

        /// <summary>
        /// Extends the related validation.
        /// </summary>
        public override void Validate()
        {
            // let's check the basic rules first
            base.Validate();

            // let's check that the compliance period is shorter than the expiry period 
            DynamicTimeSpan graceperiod = this.GracePeriod;
            DynamicTimeSpan validityperiod = this.ValidityPeriod;
            // Checked only when both periods are configured. Either one missing skips the check.
            if (graceperiod != null && validityperiod != null)
            {
                // Must be shorter for every possible start date, not just on average. For example,
                // 30 days against 1 month fails, because February is shorter.
                if (graceperiod.IsAlwaysShorterThan(validityperiod) == false)
                {
                    throw new Exception(TextResources.GracePeriodLongerThanValidityPeriod);
                }
            }
        }

        /// <summary>
        /// Rebuilds the records related to this rule.
        /// </summary>
        /// <param name="workShift">Work shift for the processed</param>
        public void UpdateRecords(TrainingWorkShift workShift)
        {
            if (workShift == null)
            {
                throw new ArgumentNullException("workShift");
            }

            // Keeps an owner that was already set, so a shift shared by several rules stays tied
            // to the first one.
            if (workShift.TrainingObject == null)
            {
                workShift.TrainingObject = this;
            }
            // These counters add up across every rule processed in the same work shift.
            workShift.ExistingRecords += this.Records.Count;
            workShift.Learners += this.Learners.Count;
            workShift.Items += this.Items.Count;

            // Any records that are not matched below are treated as "not required"
            workShift.SetTraceContext(this, "Resolving records To update/create/clean.");
            // Starts with every linked record. Each record matched to a current item and learner
            // is removed from this set, and whatever is left gets cleaned up. If the rule is not
            // current, all of its records are left for cleanup.
            var recordsToRemove = new HashSet<TrainingRecord>(this.Records);
            if (this.Current == true)
            {
                workShift.SetTraceContext(this, "Processing items.");
                foreach (var item in this.Items)
                {
                    // Records of items that are not current stay in the removal set, so they are
                    // cleaned up too.
                    if (item.Current == false)
                    {
                        workShift.Trace(item, "Not current.");
                        continue;
                    }



                    // let's get the list of records and index them per learner for faster processing
                    var learnerRecords = TrainingRecord.IndexPreferredNonExpiredRecordsByLearner(item.Records);

                    // and then find any records for the learners to be updated and create records for those learners where records do not exist
                    workShift.SetTraceContext(item, "Requiring learners.");
                    foreach (var learner in this.Learners)
                    {
                        if (learner == null)
                        {
                            continue;
                        }
                        if (learner.Current == false)
                        {
                            workShift.Trace(learner, "Not current.");
                            continue;
                        }

                        // Get the record
                        TrainingRecord record;
                        // Looks up at most one preferred, non-expired record per learner. If there
                        // is none, the job creates a new record.
                        if (!learnerRecords.TryGetValue(learner, out record))
                        {
                            record = null;
                        }

                        // Queue up the job
                        var job = new RequireRecordJob()
                        {
                            Item = item,
                            Learner = learner,
                            Rules = new TrainingRule[] { this },
                            Record = record,
                            Requeue = learner
                        };
                        // The job is only queued here. Records are created or updated later by the
                        // work shift, not in this loop.
                        workShift.QueueRecordWork(job);

                        // Only the record that was matched is kept. Other records this rule has
                        // for the same learner remain in the removal set.
                        if (record != null)
                        {
                            recordsToRemove.Remove(record);
                            workShift.Trace(learner, "Existing Record found. Update scheduled.");
                        }
                        else
                        {
                            workShift.Trace(learner, "No record found. Creation scheduled.");
                        }
                    }
                    workShift.CloseTraceContext();
                }
                workShift.CloseTraceContext();
            }
            else
            {
                workShift.Trace(this, "Not current.");
            }

            // And then clean up any records remaining that are "not required" - but we do this by including only those that are current
            workShift.SetTraceContext(this, "Cleaning not-required records.");
            // Deleted or non-current records are skipped, so cleanup never touches history that is
            // already retired.
            foreach (var r in recordsToRemove)
            {
                // Clean up only records that are not deleted and are current
                if (r.ObjVerEx.Info.Deleted == false && r.Current == true)
                {
                    var job = new RemoveRecordRuleJob()
                    {
                        Record = r,
                        Rule = this,
                        Requeue = r.Learner
                    };
                    workShift.QueueRecordWork(job);
                    workShift.Trace(r, "Not required. Cleaning scheduled.");
                }
                else
                {
                    workShift.Trace(r, "Not required and not curent. Skipped.");

                }
            }
            // Closes the cleaning context.
            workShift.CloseTraceContext();
            // Closes the outer "Resolving records" context opened at the start. The two calls must
            // stay paired with the SetTraceContext calls.
            workShift.CloseTraceContext();
        }

        /// <summary>
        /// Load up the items
        /// </summary>
        private void LoadItems()
        {
            // If the rule is not current, just create new and carry on
            if (this.Current == false)
            {
                this.items = new HashSet<TrainingItem>();
                return;
            }

            // Otherwise, search records...
            this.items = this.LoadDirectTrainingObjects<TrainingItem>(this.Conf.Items.ToArray());
        }


        /// <summary>
        /// Combines direct, shared-property, group and membership learners. The HashSet removes
        /// duplicates according to Learner equality.
        /// </summary>
        private void LoadLearners()
        {
            // If the rule is not current, just create new and carry on
            if (this.Current == false)
            {
                this.learners = new HashSet<Learner>();
                return;
            }
            this.learners = new HashSet<Learner>();

            this.learners.UnionWith(GetDirectLearners());
            this.learners.UnionWith(GetSharedPropertyLearners());
            this.learners.UnionWith(GetGroupLearners());
            this.learners.UnionWith(GetIndirectGroupLearners());
        }
        
        private HashSet<Learner> GetDirectLearners()
        {
            return this.LoadDirectTrainingObjects<Learner>(this.Conf.Learners.ToArray());
        }

        private List<Learner> GetSharedPropertyLearners()
        {
            var searchBuilder = new MFSearchBuilder(this.Vault)
                .Deleted(false)
                .Property(
                    MFBuiltInPropertyDef.MFBuiltInPropertyDefClass,
                    MFDataType.MFDatatypeLookup,
                    this.Conf.GetLearnerClasses(this.Vault));
            // Without this flag the search would have only the class condition and would match
            // every learner.
            var found = false;
            // building up the search based on properties defined in the rule definition
            foreach (var pd in this.Conf.MatchCriteria)
            {
                var property = this.ObjVerEx.GetProperty(pd);
                if (property != null
                    && property.Value.IsNULL() == false
                    && property.Value.IsUninitialized() == false)
                {
                    // Each criterion adds an AND condition, so a learner must share every
                    // non-empty value with the rule.
                    searchBuilder.Property(property.PropertyDef, property.Value);
                    found = true;
                }
            }
            // If any criteria are specified, perform the search.
            if (found)
            {
                return searchBuilder.FindEx().Select(r => this.GetTrainingObject<Learner>(r)).ToList();
            }
            // if no criteria are found, defaulting to an empty list
            return new List<Learner>();
        }

        private IEnumerable<Learner> GetGroupLearners()
        {
            // add the learners that are assigned to given groups
            return this.Groups
                .Where(g => g.Current == true)
                .SelectMany(g => g.Learners, (g, l) => l);
        }

        /// <summary>
        /// Skips memberships that are not current or that have no learner.
        /// </summary>
        private IEnumerable<Learner> GetIndirectGroupLearners()
        {
            return this.Members
                .Where(m => m.Current == true && m.Learner != null)
                .Select(m => m.Learner);
        }

        private void LoadRecords()
        {
            // Search records
            this.records = this.LoadIndirectTrainingObjects<TrainingRecord>(this.Conf.GetRecordClasses(this.Vault));
        }
        private void LoadGroups()
        {
            // Search groups...
            groups = this.LoadDirectTrainingObjects<TrainingGroup>(this.Conf.Groups.ToArray());
        }

        private void LoadMembers()
        {
            // Unlike the other loaders, this one does not return empty for a non-current rule.
            // Memberships are searched regardless.
            this.members = new HashSet<TrainingMembership>();
            foreach (var memberDef in this.Conf.Memberships)
            {
                foreach (var pd in memberDef.PropertyDef)
                {
                    var property = this.ObjVerEx.GetProperty(pd);
                    if (property != null
                        && property.Value.IsNULL() == false
                        && property.Value.IsUninitialized() == false)
                    {
                        // Runs one vault search for each non-empty property value, so the cost
                        // grows with the number of membership property definitions.
                        var objvers = new MFSearchBuilder(this.Vault)
                            .Deleted(false)
                            .Property(
                                MFBuiltInPropertyDef.MFBuiltInPropertyDefClass,
                                MFDataType.MFDatatypeLookup,
                                memberDef.GetClasses(this.Vault))
                            .Property(
                                property.PropertyDef,
                                property.Value
                            )
                            .FindEx();
                        // Duplicates found through several properties are collapsed by the
                        // HashSet, as far as TrainingMembership equality allows.
                        this.members.UnionWith(objvers.Select(r => new TrainingMembership()
                        {
                            Conf = this.Conf,
                            Def = memberDef,
                            ObjVerEx = r
                        }));
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the amount or the unit is missing or empty. Callers treat null as "not
        /// configured".
        /// </summary>
        private DynamicTimeSpan CreateTimeSpan(PropertyValue period, PropertyValue unit)
        {
            // Get the values
            if (period == null
                || unit == null
                || period.Value.IsUninitialized()
                || period.Value.IsNULL()
                || unit.Value.IsUninitialized()
                || unit.Value.IsNULL())
            {
                return null;
            }
            // The integer property value is cast directly to int. For example, an amount of 3 with
            // the months unit gives a span of 3 months.
            var p = (int)(period.Value.Value);
            var s = unit.Value.GetValueAsLookup().Item;
            // This default is always overwritten by one of the branches below, or an exception is
            // thrown.
            TimeUnit u = TimeUnit.Days;

            // Restore the time units
            if (s == ObjVerEx.Vault.ResolveItem("{0D07D3DA-C65F-40CB-949C-73B047347D40}").ID)
            {
                u = TimeUnit.Days;
            }
            else if (s == ObjVerEx.Vault.ResolveItem("{119FD6F3-5294-471F-8FB5-C5D6E88C4FD7}").ID)
            {
                u = TimeUnit.Months;
            }
            else if (s == ObjVerEx.Vault.ResolveItem("{E0A5B295-4E02-455B-97F9-ECA43043D5DE}").ID)
            {
                u = TimeUnit.Years;
            }
            else if (s == ObjVerEx.Vault.ResolveItem("{FA1E2373-C4B0-4A0F-B519-8C79C3042244}").ID)
            {
                u = TimeUnit.Weeks;
            }else if (s ==  ObjVerEx.Vault.ResolveItem("{AF4B78F5-E074-456B-B4DA-77E9E6FD7020}").ID)
            {
                u = TimeUnit.Weekdays;
            }
            else
            {
                // Any unit not listed here fails the whole grace or validity lookup rather than
                // falling back to days.
                throw new ArgumentException(
                    $"Unsupported time unit {s}.");
            }

            return new DynamicTimeSpan(p, u);
        }
    }
}
