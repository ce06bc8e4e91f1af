/*
 * Wraps one vault object that records a learner's training on one item, and keeps its workflow
 * state, flags and date properties consistent with the rules and events it references. The static
 * Create and RequireRecord methods make or refresh a record. Recalculation runs UpdateState and
 * then UpdateGracePeriodAndValidityDates, each writing changed properties into ObjVerEx. Callers
 * then save once, and the shared work shift's counters and trace are updated under a lock on the
 * shift. Learner, item, rule and event objects are loaded lazily from the record's own lookups and
 * cached in private fields. PreferOver and the two index methods pick one record when several
 * exist for the same learner and item.
 */
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Common;
using CyviRelAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.ComplianceKit.Common;
using CyviRel.VAF;
using System.Threading;

namespace CyviRel.ComplianceKit.Training
{
    /// <summary>
    /// Works on the ObjVerEx and definition supplied by the base class. Most members call
    /// AssertInitialized or rely on it, so an instance must be initialized before these members are
    /// used.
    /// </summary>
    public class TrainingRecord : TrainingObject<TrainingRecordDefinition>
    {
        /// <summary>
        /// Cache for the Rules property, filled on first access by LoadRules. Only this class can
        /// assign it, and in this class only LoadRules does.
        /// </summary>
        private HashSet<TrainingRule> rules = null;
        /// <summary>
        /// Cache for the Learner property. It stays null when no learner lookup is found, so each
        /// later access runs the load again.
        /// </summary>
        private Learner learner = null;
        /// <summary>
        /// Cache for the Item property. Like the learner cache, it is reloaded on every access
        /// while no item is found.
        /// </summary>
        private TrainingItem item = null;
        /// <summary>
        /// Cache for the Events property, filled by LoadEvents on first access.
        /// </summary>
        private HashSet<TrainingEvent> events = null;

        /// <summary>
        /// Lazy accessor. Returns null when the record references no configured item class.
        /// </summary>
        public TrainingItem Item { get { if (item == null) LoadItem(); return item; } }
        public Learner Learner { get { if (learner == null) LoadLearner(); return learner; } }
        public HashSet<TrainingRule> Rules { get { if (rules == null) LoadRules(); return rules; } }
        public HashSet<TrainingEvent> Events { get { if (events == null) LoadEvents(); return events; } }
        /// <summary>
        /// A record is its own only record, so the base-class record set is a fresh one-element set
        /// holding this instance.
        /// </summary>
        public override HashSet<TrainingRecord> Records => new HashSet<TrainingRecord>() { this };
        /// <summary>
        /// False when the definition has no Complete property configured; otherwise reads the
        /// Complete flag, treating a missing value as false.
        /// </summary>
        public bool Complete { get { AssertInitialized(); return Def.Complete != null && ObjVerEx.HasPropertyFlag(Def.Complete, false); } }
        /// <summary>
        /// AKA Out-Of-Date
        /// </summary>        
        public bool Expired { get { return Complete && !Current; } }
        /// <summary>
        /// True when the record still holds at least one lookup in the property of any configured
        /// rule definition, resolved for that rule's class. This reads the current lookups, so it
        /// drops to false once RemoveLookups has taken out every rule reference.
        /// </summary>
        public bool Required
        {
            get
            {
                foreach (TrainingRuleDefinition r in Conf.Rules)
                {
                    if (ObjVerEx.GetLookups(r.GetBestPropertyDef(Vault, null, r.Class)).Count > 0)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Decides whether this version needs recalculation by watching the Current and Complete
        /// properties plus every rule property.
        /// </summary>
        public override bool UpdateNeeded()
        {
            AssertInitialized();

            // Current and Complete come first, then each rule definition's property list is
            // appended, so a rule can contribute several properties.
            List<object> propDefsOfInterest = new List<object>() { Def.Current, Def.Complete };
            foreach (TrainingRuleDefinition r in Conf.Rules)
                propDefsOfInterest.AddRange(r.PropertyDef);

            var changes = new ObjVerChanges(ObjVerEx);
            // A state change to a real state (not -1) counts as needing an update on its own.
            // Before returning, the state's own set-property actions are copied into ObjVerEx for
            // the watched properties, so later calculations see the values the workflow state
            // would impose.
            if (changes.HasChanged(MFBuiltInPropertyDef.MFBuiltInPropertyDefState) && ObjVerEx.State != -1)
            {
                var stateAdmin = MFUtils.GetStateAdmin(Vault, ObjVerEx.State);
                foreach (var pd in propDefsOfInterest)
                {
                    // The watched entries are identifiers of any kind, so each is resolved to a
                    // numeric property ID before it is looked up in the state's action set.
                    int realPropDef = Vault.ResolveID(typeof(PropertyDef), pd);
                    var stasv = MFUtils.GetStateActionSetPropertyValue(stateAdmin, realPropDef);
                    if (stasv != null)
                        ObjVerEx.SetProperty(realPropDef, stasv.DataType, stasv.Value);
                }

                return true;
            }
            else
                return changes.HasChanged(propDefsOfInterest.ToArray());
        }

        /// <summary>
        /// Base-class update path for a single record. It reports exactly one existing record to
        /// the shift and saves only when a calculation changed something.
        /// </summary>
        public override void Update(TrainingWorkShift workShift)
        {
            workShift.TrainingObject = this;
            workShift.ExistingRecords = 1;
            // Calculate state.
            bool updateNeeded = UpdateState();
            // Calculate grace period and due-date.
            updateNeeded = UpdateGracePeriodAndValidityDates() || updateNeeded;


            if (updateNeeded)
            {
                ObjVerEx.SaveProperties(null);
                workShift.UpdatedRecords++;
            }
            else
                workShift.SkippedRecords++;
        }

        /// <summary>
        /// True only when the record is expired, its learner and item are both present and current,
        /// and the Current property changed in this version. Every other case returns false without
        /// checking for changes.
        /// </summary>
        public bool LearnerUpdateNeeded()
        {
            AssertInitialized();

            var upToDateLearner = Learner != null && Learner.Current && Item != null && Item.Current;
            if (!Expired || !upToDateLearner)
                return false;

            var changes = new ObjVerChanges(ObjVerEx);
            return changes.HasChanged(Def.Current);
        }

        /// <summary>
        /// Tries to save up to 10 times, sleeping 500 ms after each failure. After the tenth
        /// failure the last exception is rethrown, so the total wait is at most 9 × 500 ms = 4.5 s.
        /// </summary>
        public static void SavePropertiesWithRetry(ObjVerEx objVerEx)
        {
            var retries = 10;
            var success = false;
            while (!success && retries != 0)
            {
                try
                {
                    objVerEx.SaveProperties(null);
                    success = true;
                }
                catch (Exception)
                {
                    retries = retries - 1;
                    if (retries == 0)
                        throw;

                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Takes the given rules off this record and recalculates the Required flag, state and
        /// dates before saving. Nothing is written when none of the rules were referenced.
        /// </summary>
        public TrainingRecord RemoveRule(TrainingWorkShift workShift, params TrainingRule[] rules)
        {
            EnsureCheckedInByServer(workShift);

            bool updated = false;

            if (RemoveLookups(rules))
            {
                // Required is re-read after the lookups were removed. The flag becomes false once
                // no rule property holds a lookup.
                UpdateFlag(Def.Required, Required);
                UpdateState();
                UpdateGracePeriodAndValidityDates();

                SavePropertiesWithRetry(ObjVerEx);

                updated = true;
            }

            // The shift may be shared by concurrent callers, so its counters and trace are changed
            // only while holding its lock.
            if (workShift != null)
            {
                lock (workShift)
                {
                    if (updated)
                    {
                        workShift.CleanedRecords++;
                        workShift.TraceRecord(this, "Rule no longer applicable, cleaned.");
                    }
                    else
                    {
                        workShift.SkippedRecords++;
                        workShift.TraceRecord(this, "Rule no longer applicable, no changes needed.");
                    }
                }
            }

            return this;
        }

        /// <summary>
        /// Adds event references only to records that are current and not complete. Otherwise it
        /// returns silently. It saves only when at least one lookup was actually new. Unlike the
        /// other mutators it does not check the object in first.
        /// </summary>
        public void AddEvent(params TrainingEvent[] events)
        {
            if (Complete)
                return;

            if (!Current)
                return;

            if (AddLookups(events))
                ObjVerEx.SaveProperties(null);
        }

        /// <summary>
        /// Mirror of AddEvent for removal. Complete or non-current records are returned unchanged
        /// and are not counted in the shift.
        /// </summary>
        public TrainingRecord RemoveEvent(TrainingWorkShift shift, params TrainingEvent[] events)
        {
            EnsureCheckedInByServer(shift);

            if (Complete)
                return this;

            if (!Current)
                return this;

            bool updated = false;
            if (RemoveLookups(events))
            {
                ObjVerEx.SaveProperties(null);
                updated = true;
            }

            if (shift != null)
            {
                lock (shift)
                {
                    if (updated)
                    {
                        shift.CleanedRecords++;
                        shift.TraceRecord(this, "Event no longer applicable, cleaned.");
                    }
                    else
                    {
                        shift.SkippedRecords++;
                        shift.TraceRecord(this, "Event no longer applicable, no changes needed.");
                    }
                }
            }

            return this;
        }

        /// <summary>
        /// Marks the record as no longer required. Completed and deleted records are skipped and
        /// counted as skipped. Otherwise every rule lookup is removed and the flags are reset
        /// before a single save.
        /// </summary>
        public TrainingRecord SetNotRequired(TrainingWorkShift workShift)
        {
            EnsureCheckedInByServer(workShift);

            if (Complete)
            {
                workShift.SkippedRecords++;
                workShift.TraceRecord(this, "Not Required, can't modify completed record.");
                return this;
            }

            if (ObjVerEx.Info.Deleted)
            {
                workShift.SkippedRecords++;
                workShift.TraceRecord(this, "Not Required, can't modify deleted record.");
                return this;
            }

            bool updated = false;

            // Rules is materialised into an array before removal, because RemoveLookups changes
            // the record's lookups while iterating.
            updated = RemoveLookups(Rules.ToArray());

            // If a learner removes themselves from a mandatory item,
            // likely because the item is no longer applicable to them,
            // then they shouldn't get credit for it if the rules/learner
            // changes in the future to make the item mandatory again.
            updated = UpdateFlag(Def.Required, false) || updated;            

            // Learner-Record-Current provides an extra credit level when
            // a learner or item becomes non-current.
            bool upToDate = Learner != null && Learner.Current && Item != null && Item.Current;
            // Each UpdateFlag call is on the left of the OR, so every flag is written even when an
            // earlier step already changed something.
            updated = UpdateFlag(Def.Current, upToDate) || updated;

            if (updated)
            {
                // State and dates are recalculated only when something changed. They then see
                // Required false and the new Current value.
                UpdateState();
                UpdateGracePeriodAndValidityDates();
                ObjVerEx.SaveProperties(null);
            }

            if (workShift != null)
            {
                lock (workShift)
                {
                    if (updated)
                    {
                        workShift.CleanedRecords++;
                        workShift.TraceRecord(this, "Not Required, cleaned.");
                    }
                    else
                    {
                        workShift.SkippedRecords++;
                        workShift.TraceRecord(this, "Not Required, no changes needed.");
                    }
                }
            }

            return this;
        }

        /// <summary>
        /// Creates a new record for a learner and item. Both must be current, or
        /// InvalidOperationException is thrown. The record is required exactly when at least one
        /// rule is passed.
        /// </summary>
        public static TrainingRecord Create(TrainingWorkShift shift, TrainingItem item,
            Learner learner, IEnumerable<TrainingRule> rules = null, IEnumerable<TrainingEvent> events = null)
        {
            if (!item.Current)
                throw new InvalidOperationException(TextResources.ItemNotCurrent);
            
            if (!learner.Current)
                throw new InvalidOperationException(TextResources.LearnerNotCurrent);

            // The record's object type comes from the class configured on the item, resolved to a
            // real class ID.
            var recordClass = item.Vault.ClassOperations.GetObjectClass(item.Def.RecordClass.Resolve(item.Vault, typeof(ObjectClass)));          
            // Picks the first configured record definition whose classes include the item's record
            // class. First throws when none matches.
            TrainingRecordDefinition recordDef = item.Conf.Records.First(r => r.GetClasses(item.Vault).Contains(item.Def.RecordClass));
            TrainingWorkflowDefinition wfDef = item.WorkflowDef;
            bool required = rules != null && rules.Any();

            // Initial values: a title of the form "learner / item", the two references, Required
            // as computed, Complete false and Current true.
            MFPropertyValuesBuilder propertyValuesBuilder = new MFPropertyValuesBuilder(item.Vault)
                    .SetTitle(learner.ObjVerEx.Title + " / " + item.ObjVerEx.Title, item.Def.RecordClass)
                    .SetClass(item.Def.RecordClass)
                    .SetSFD(false)
                    .Add(item.Def.GetBestPropertyDef(item.Vault, null, item.Def.RecordClass), MFDataType.MFDatatypeUninitialized, item.ObjVerEx.ID)
                    .Add(learner.Def.GetBestPropertyDef(item.Vault, null, item.Def.RecordClass), MFDataType.MFDatatypeUninitialized, learner.ObjVerEx.ID)
                    .Add(recordDef.Required, MFDataType.MFDatatypeBoolean, required)
                    .Add(recordDef.Complete, MFDataType.MFDatatypeBoolean, false)
                    .Add(recordDef.Current, MFDataType.MFDatatypeBoolean, true);

            if (required)
            {
                // Due date = creation time + the shortest grace period among the current rules.
                // Example: graces of 30 and 14 days give now + 14 days. Assignment and due dates
                // are written only when some current rule has a grace period.
                DateTime? dueDate = GetNearestDueDate(rules, DateTime.Now);
                if (dueDate != null)
                {
                    propertyValuesBuilder.Add(TrainingRecordDefinition.AssignmentDate, MFDataType.MFDatatypeDate, DateTime.Now);
                    propertyValuesBuilder.Add(TrainingRecordDefinition.DueDate, MFDataType.MFDatatypeDate, dueDate.Value);
                }
            }

            if (rules != null)
            {
                foreach (var r in rules)
                    propertyValuesBuilder.AddLookup(r.Def.GetBestPropertyDef(item.Vault, null, item.Def.RecordClass), r.ObjVerEx.ID);
            }

            if (events != null)
            {
                foreach (var e in events)
                    propertyValuesBuilder.AddLookup(e.Def.GetBestPropertyDef(item.Vault, null, item.Def.RecordClass), e.ObjVerEx.ID);
            }

            // A required record starts in the first pending state; otherwise it starts in the
            // first not-required state.
            object initialState;
            if (required)
                initialState = wfDef.PendingStates.First();
            else
                initialState = wfDef.NotRequiredStates.First();

            propertyValuesBuilder.SetWorkflowState(wfDef.Workflow, initialState);

            var objectVersionAndProperties = item.Vault.ObjectOperations.CreateNewObjectEx(
                recordClass.ObjectType, propertyValuesBuilder.Values, null, false, true);

            var objVerEx = new ObjVerEx(item.Vault, objectVersionAndProperties);

            TrainingRecord record;
            // The shift's cache is used when the shift has a training object with a cache;
            // otherwise the factory builds a fresh wrapper.
            if (shift?.TrainingObject?.Cache != null)
                record = shift.TrainingObject.Cache.GetTrainingObject<TrainingRecord>(item.Conf, objVerEx);
            else
                record = TrainingObjectFactory.Create<TrainingRecord>(item.Conf, objVerEx);

            if (shift != null)
            {
                lock (shift)
                {
                    shift.CreatedRecords++;
                    shift.TraceRecord(record, "Created");
                }

            }

            return record;
        }

        /// <summary>
        /// Ensures a record exists. A new one is created when none is passed; otherwise the
        /// existing one is updated with the extra rules and events. Both paths demand a current
        /// item and learner.
        /// </summary>
        public static TrainingRecord RequireRecord(TrainingWorkShift shift, TrainingItem item,
            Learner learner, IEnumerable<TrainingRule> rules = null, IEnumerable<TrainingEvent> events = null,
            TrainingRecord record = null)
        {
            if (!item.Current)
                throw new InvalidOperationException(TextResources.ItemNotCurrent);

            if (!learner.Current)
                throw new InvalidOperationException(TextResources.LearnerNotCurrent);

            if (record == null)
                record = Create(shift, item, learner, rules, events);
            else
                record.Update(shift, rules, events);

            return record;
        }

        /// <summary>
        /// Earliest date at which any current rule's validity period ends, counted from the given
        /// start. Non-current rules and rules without a validity period are ignored. Returns null
        /// when rules is null or none qualify. Example: validities of 365 and 180 days from F give
        /// F + 180 days.
        /// </summary>
        private static DateTime? GetNearestValidDate(IEnumerable<TrainingRule> rules, DateTime assignmentDate)
        {
            if (rules == null)
                return null;

            DateTime? min = null;
            foreach (TrainingRule rule in rules)
            {
                DynamicTimeSpan validityPeriod = null;
                if (rule.Current)
                    validityPeriod = rule.ValidityPeriod;
                if (validityPeriod != null)
                {
                    DateTime nrd = DynamicTimeSpan.Add(assignmentDate, validityPeriod);
                    if (min == null || (nrd < min.GetValueOrDefault()))
                        min = nrd;
                }
            }

            return min;
        }

        /// <summary>
        /// Same shape as GetNearestValidDate but uses grace periods, giving the earliest due date
        /// among current rules.
        /// </summary>
        private static DateTime? GetNearestDueDate(IEnumerable<TrainingRule> rules, DateTime assignmentDate)
        {
            if (rules == null)
                return null;

            DateTime? min = null;
            foreach (TrainingRule rule in rules)
            {
                DynamicTimeSpan gracePeriod = null;
                if (rule.Current)
                    gracePeriod = rule.GracePeriod;
                if (gracePeriod != null)
                {
                    DateTime nrd = DynamicTimeSpan.Add(assignmentDate, gracePeriod);
                    if (min == null || (nrd < min.GetValueOrDefault()))
                        min = nrd;
                }
            }

            return min;
        }

        /// <summary>
        /// Latest point at which relearning must start: validUntil minus each current rule's grace
        /// period, keeping the maximum. Example: graces of 30 and 14 days before V give V − 14
        /// days. The shortest grace wins.
        /// </summary>
        private static DateTime? GetFurthestRelearningDate(IEnumerable<TrainingRule> rules, DateTime validUntil)
        {
            if (rules == null)
                return null;

            DateTime? max = null;
            foreach (TrainingRule rule in rules)
            {
                DynamicTimeSpan gracePeriod = null;
                if (rule.Current)
                    gracePeriod = rule.GracePeriod;
                if (gracePeriod != null)
                {
                    DateTime nrd = DynamicTimeSpan.Subtract(validUntil, gracePeriod);
                    if (max == null || (nrd > max.GetValueOrDefault()))
                        max = nrd;
                }
            }

            return max;
        }

        /// <summary>
        /// Deletion is refused while the record is both current and required, or while any
        /// referenced event is current.
        /// </summary>
        public override void AssertDeletable()
        {
            if ((Current && Required) || Events.Any(e => e.Current))
                throw new Exception(TextResources.CannotDestroyRequiredRecord);
        }

        /// <summary>
        /// Refreshes an existing record. It checks the object in, undeletes it, sets Current, adds
        /// rules and events, and then recalculates flags, state and dates. Each change adds a line
        /// to the trace text, and everything is saved once with retry.
        /// </summary>
        private void Update(TrainingWorkShift shift, IEnumerable<TrainingRule> addRules = null, IEnumerable<TrainingEvent> addEvents = null)
        {
            EnsureCheckedInByServer(shift);

            string traceEntry = "Updated";

            bool updated = false;

            updated = EnsureNotDeleted();
            if (updated)
                traceEntry += "\n - undeleted";

            // Reported as a change only when the flag was missing, empty or false before.
            if (UpdateFlag(Def.Current, true))
            {
                traceEntry += "\n - current flag";
                updated = true;

            }

            if (addRules != null)
            {
                if (AddLookups(addRules.ToArray()))
                {
                    traceEntry += "\n - rules";
                    updated = true;
                }
            }

            if (addEvents != null)
            {
                if (AddLookups(addEvents.ToArray()))
                {
                    traceEntry += "\n - events";
                    updated = true;
                }
            }

            // The Required flag is recalculated only for current records.
            if (Current)
            {
                if (UpdateFlag(Def.Required, Required))
                {
                    traceEntry += "\n - required flag.";
                    updated = true;
                }
            }

            if (UpdateState())
            {
                traceEntry += "\n - state";
                updated = true;
            }


            if (UpdateGracePeriodAndValidityDates())
            {
                traceEntry += "\n - grace period and/or validity dates";
                updated = true;
            }

            if (updated)
                SavePropertiesWithRetry(ObjVerEx);

            if (shift != null)
            {
                lock (shift)
                {
                    shift.TraceRecord(this, traceEntry);

                    if (updated)
                    {
                        shift.UpdatedRecords++;
                        shift.TraceRecord(this, traceEntry);
                    }
                    else
                    {
                        shift.SkippedRecords++;
                        shift.TraceRecord(this, "No changes needed.");
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the target workflow state. Current records map to valid (complete), not-required
        /// or pending states. Non-current records map to expiration states (complete) or
        /// never-learned states. In each set the existing state is kept when it already belongs
        /// there; otherwise the set's first state is used.
        /// </summary>
        private object GetState(TrainingWorkflowDefinition wfDef, int currentState = -1)
        {
            if (Current)
            {
                if (Complete)
                {
                    if (currentState != -1 && IsStateOneOf(currentState, wfDef.ValidStates))
                        return currentState;
                    else
                        return wfDef.ValidStates.First();
                }
                else
                {
                    if (!Required)
                    {
                        if (currentState != -1 && IsStateOneOf(currentState, wfDef.NotRequiredStates))
                            return currentState;
                        else
                            return wfDef.NotRequiredStates.First();
                    }
                    else
                    {
                        if (currentState != -1 && IsStateOneOf(currentState, wfDef.PendingStates))
                            return currentState;
                        else
                            return wfDef.PendingStates.First();
                    }
                }
            }
            else
            {
                // Non-current and complete: a record already in an expired state stays there.
                // Otherwise the relearning and validity dates decide between expiration-pending
                // and expired.
                if (Complete)
                {
                    if (IsStateOneOf(currentState, wfDef.ExpiredStates))
                        return currentState;
                    else
                    {
                        object newState = null;
                        // Expiration-pending is considered only when the workflow defines such
                        // states and RelearningStartDate holds a real date. Example: once now ≥
                        // that date, the record moves to the first expiration-pending state, or
                        // stays if it is already in one.
                        if (wfDef.ExpirationPendingStates != null && wfDef.ExpirationPendingStates.Length > 0)
                        {
                            PropertyValue relearningDatePV = null;
                            if (ObjVerEx.TryGetProperty(TrainingRecordDefinition.RelearningStartDate, out relearningDatePV) && !relearningDatePV.Value.IsNULL() && !relearningDatePV.Value.IsUninitialized())
                            {
                                DateTime dt = (DateTime)relearningDatePV.Value.Value;
                                if (DateTime.Now >= dt)
                                {
                                    if (!IsStateOneOf(currentState, wfDef.ExpirationPendingStates))
                                        newState = wfDef.ExpirationPendingStates.First();
                                    else
                                        newState = currentState;
                                }
                            }
                        }

                        PropertyValue validUntilPV = null;
                        // A passed ValidUntil overrides any expiration-pending choice. Example:
                        // relearning date and ValidUntil both in the past yield the first expired
                        // state.
                        if (ObjVerEx.TryGetProperty(TrainingRecordDefinition.ValidUntil, out validUntilPV) && !validUntilPV.Value.IsNULL() && !validUntilPV.Value.IsUninitialized())
                        {
                            DateTime dt = (DateTime)validUntilPV.Value.Value;
                            if (DateTime.Now > dt)
                                newState = wfDef.ExpiredStates.First();
                        }

                        // Neither the relearning now the validity dates have expired and so the record times out on either.
                        if (newState == null)
                        {
                            if (!IsStateOneOf(currentState, wfDef.ExpiredStates))
                                newState = wfDef.ExpiredStates.First();
                        }

                        if (newState == null)
                            return currentState;
                        else
                            return newState;
                    }
                }
                else
                {
                    // Non-current and never completed maps to the never-learned states.
                    if (currentState != -1 && IsStateOneOf(currentState, wfDef.NeverLearnedStates))
                        return currentState;
                    else
                        return wfDef.NeverLearnedStates.First();
                }
            }
        }

        /// <summary>
        /// Each identifier in the set may be in any form the vault can resolve, so it is resolved
        /// to a State ID before comparing. A null set matches nothing.
        /// </summary>
        private bool IsStateOneOf(int stateID, object[] setOfStateIdenfiers)
        {
            if (setOfStateIdenfiers == null)
                return false;

            if (setOfStateIdenfiers.Any(s => Vault.ResolveID(typeof(State), s) == stateID))
                return true;

            return false;
        }

        /// <summary>
        /// Prevents records who have completed
        /// training from acting on rule-changes,
        /// or modification of property values,
        /// unless it's the first time (latest)
        /// that the record is transitioning to
        /// a complete state.
        /// </summary>
        /// <returns>False if records are complete but have the first time.</returns>
        private bool IsRecordChangeAllowed(out bool completedStateEntered)
        {
            // Compares the Complete flag on this in-memory version with the latest saved version
            // in the vault. Change is allowed when the record is not complete, when the latest
            // version lacks the flag or leaves it empty, or when the latest version still says
            // false. That last case is the transition and sets completedStateEntered.
            completedStateEntered = false;

            if (!Complete)
                return true;

            ObjVerEx latestOVE = new ObjVerEx(ObjVerEx.Vault, ObjVerEx.Vault.ObjectOperations.GetLatestObjectVersionAndProperties(ObjVerEx.ObjID, false, false));
            PropertyValue complete = null;
            if (latestOVE.TryGetProperty(Def.Complete, out complete))
            {
                if (complete.Value.IsNULL() || complete.Value.IsUninitialized())
                    return true;

                if (((bool)complete.Value.Value) == false)
                {
                    completedStateEntered = true;
                    return true;
                }
            }
            else
                return true;

            return false;
        }

        /// <summary>
        /// Recomputes ValidUntil, RelearningStartDate and DueDate for current records and returns
        /// whether any property was written. Non-current records are left untouched. The dates are
        /// only set in ObjVerEx; saving is the caller's job.
        /// </summary>
        private bool UpdateGracePeriodAndValidityDates()
        {
            if (!Current)
                return false;

            bool isValidFromPropertyUpdated = false;
            bool isChangeAllowed = IsRecordChangeAllowed(out bool stateEntered);
            PropertyValue assignmentDatePV = null;

            // ValidFrom is stamped with now only on the version that first enters completion.
            // Otherwise the stored ValidFrom is used, and an empty value counts as absent.
            if (stateEntered)
            {
                assignmentDatePV = ObjVerEx.SetProperty(TrainingRecordDefinition.ValidFrom, MFDataType.MFDatatypeDate, DateTime.Now);
                isValidFromPropertyUpdated = true;
            }
            else
            {
                if (ObjVerEx.TryGetProperty(TrainingRecordDefinition.ValidFrom, out assignmentDatePV))
                {
                    if (assignmentDatePV.Value.IsNULL() || assignmentDatePV.Value.IsUninitialized())
                        assignmentDatePV = null;
                }
            }

            // This looks at every loaded rule, current or not, while the date helpers only use
            // current rules.
            bool isCompletableAfterValidUntil = Rules != null && Rules.Any(rule => rule.GracePeriod != null);

            DateTime? validUntil = null;
            if (assignmentDatePV != null)
                validUntil = GetNearestValidDate(Rules, (DateTime)assignmentDatePV.Value.Value);

            // Example: ValidFrom F, one rule with 365 days validity and 30 days grace. ValidUntil
            // = F + 365 and relearning = F + 335. With a 400-day grace, relearning would be F −
            // 35, so it is clamped up to F.
            if (assignmentDatePV != null && validUntil != null)
            {
                DateTime relearningDate = validUntil.Value;
                if (isCompletableAfterValidUntil)
                {
                    DateTime? r = GetFurthestRelearningDate(Rules, validUntil.Value);
                    if (r != null)
                        relearningDate = r.Value;
                }

                if (relearningDate < (DateTime)assignmentDatePV.Value.Value)
                    relearningDate = (DateTime)assignmentDatePV.Value.Value;

                PropertyValue pv = null;
                ObjVerEx.TryGetProperty(TrainingRecordDefinition.RelearningStartDate, out pv);
                // Each date is written only when it is missing, empty or different, so repeated
                // runs report no change.
                if (pv == null || pv.Value.IsNULL() || pv.Value.IsUninitialized() || relearningDate != (DateTime)pv.Value.Value)
                {
                    ObjVerEx.SetProperty(TrainingRecordDefinition.RelearningStartDate, MFDataType.MFDatatypeDate, relearningDate);
                    isValidFromPropertyUpdated = true;
                }

                PropertyValue vuPV = null;
                ObjVerEx.TryGetProperty(TrainingRecordDefinition.ValidUntil, out vuPV);
                if (vuPV == null || vuPV.Value.IsNULL() || vuPV.Value.IsUninitialized() || (validUntil != (DateTime)vuPV.Value.Value))
                {
                    ObjVerEx.SetProperty(TrainingRecordDefinition.ValidUntil, MFDataType.MFDatatypeDate, validUntil);
                    isValidFromPropertyUpdated = true;
                }
            }
            else
            {
                // Clear properties if no valid time.
                if (ObjVerEx.HasProperty(TrainingRecordDefinition.ValidUntil))
                {
                    ObjVerEx.SetProperty(TrainingRecordDefinition.ValidUntil, MFDataType.MFDatatypeDate, null);
                    isValidFromPropertyUpdated = true;
                }
                if (ObjVerEx.HasProperty(TrainingRecordDefinition.RelearningStartDate))
                {
                    ObjVerEx.SetProperty(TrainingRecordDefinition.RelearningStartDate, MFDataType.MFDatatypeDate, null);
                    isValidFromPropertyUpdated = true;
                }
            }

            // Due dates are maintained only when change is allowed, some rule has a grace period
            // and the record is in a pending state. A missing or empty AssignmentDate is set to
            // now first.
            if (isCompletableAfterValidUntil && isChangeAllowed)
            {
                TrainingWorkflowDefinition wfDef = ResolveWorkflowDefinition();

                if (wfDef != null && IsStateOneOf(ObjVerEx.State, wfDef.PendingStates))
                {
                    PropertyValue assignmentDate = null;
                    if (!ObjVerEx.TryGetProperty(TrainingRecordDefinition.AssignmentDate, out assignmentDate))
                    {
                        assignmentDate = ObjVerEx.SetProperty(TrainingRecordDefinition.AssignmentDate, MFDataType.MFDatatypeDate, DateTime.Now);
                        isValidFromPropertyUpdated = true;
                    }
                    else if (assignmentDate.Value.IsNULL() || (assignmentDate.Value.IsUninitialized()))
                    {
                        assignmentDate = ObjVerEx.SetProperty(TrainingRecordDefinition.AssignmentDate, MFDataType.MFDatatypeDate, DateTime.Now);
                        isValidFromPropertyUpdated = true;
                    }



                    // Due date = AssignmentDate + the shortest current grace period. It is written
                    // only when it differs from the stored value.
                    DateTime? dueDate = GetNearestDueDate(Rules, (DateTime)assignmentDate.Value.Value);

                    if (dueDate != null)
                    {
                        DateTime gracePeriod = dueDate.Value;
                        PropertyValue gracePeriodPV = null;
                        ObjVerEx.TryGetProperty(TrainingRecordDefinition.DueDate, out gracePeriodPV);
                        if (gracePeriodPV == null || gracePeriodPV.Value.IsNULL() || gracePeriodPV.Value.IsUninitialized() || (gracePeriod != (DateTime)gracePeriodPV.Value.Value))
                        {
                            ObjVerEx.SetProperty(TrainingRecordDefinition.DueDate, MFDataType.MFDatatypeDate, dueDate);
                            isValidFromPropertyUpdated = true;
                        }
                    }
                }

            }
            else if (isChangeAllowed && isCompletableAfterValidUntil == false)
            {
                if (ObjVerEx.HasProperty(TrainingRecordDefinition.DueDate))
                {
                    ObjVerEx.SetProperty(TrainingRecordDefinition.DueDate, MFDataType.MFDatatypeDate, null);
                    isValidFromPropertyUpdated = true;
                }

            }

            return isValidFromPropertyUpdated;
        }

        /// <summary>
        /// Moves the record to the state GetState picks. It also applies the grace-period reset
        /// and, on first entry into a valid state, the expiry of duplicate records. Returns true
        /// when any property was set.
        /// </summary>
        private bool UpdateState()
        {
            TrainingWorkflowDefinition wfDef = ResolveWorkflowDefinition();
            if (wfDef == null)
                return false;

            int currentState = ObjVerEx.State;
            object newState = GetState(wfDef, currentState);
            int realNewState = Vault.ResolveID(typeof(State), newState);
            bool updated = ResetRecordGracePeriod(wfDef, currentState, realNewState);

            // When a record enters the valid state, any other 
            // record in the valid state which will require 
            // relearning must be updated so it doesn't time out 
            // before the original record has expediently updated
            // its own state on next hit.
            //
            // This prevents a scenario where the effective record,
            // as viewed by the learner themselves, might flip between
            // a valid state on the originally completed item, and an
            // expired state on the later record which has become
            // required.
            ObjVerEx prevOVE = ObjVerEx.PreviousVersion;
            // The duplicate sweep runs only when a previous version exists that was not in a valid
            // state and the new state is valid. So it happens once per entry into validity, not on
            // every recalculation.
            if (prevOVE != null && !IsStateOneOf(prevOVE.State, wfDef.ValidStates) 
                && IsStateOneOf(realNewState, wfDef.ValidStates))
            {
                ExpireDuplicateRecordsRequiringRelearning(wfDef);
            }

            // The state is written only when the resolved ID differs from the current one.
            if (realNewState != currentState)
            {
                ObjVerEx.SetWorkflowState(wfDef.Workflow, realNewState);
                updated = true;
            }

            return updated;
        }

        /// <summary>
        /// Outside of this scope it is possible to save
        /// an expiration pending state and the state returned 
        /// from this class during hits in the future would detect
        /// the expiration time has been passed, and declare the
        /// requirement expired.
        /// 
        /// While loading numerous records and not completing them
        /// the hit for declaring records expired is particularly 
        /// expensive, but the calculation might be necessary to 
        /// watch for any additional changes which would again
        /// require the expiration pending state to update to
        /// another non-duplication expiration state.
        /// 
        /// So given the detection can't realisticlly become just
        /// reverted to the performance effects of leaving it 
        /// unresolved, this method ensures that both states
        /// are always utilized together to prevent the state
        /// loop forever.
        /// 
        /// This can also be used to manually resolve any special
        /// cases, such as with data fixes to an environment, but
        /// isn't advertised through documentation.
        /// </summary>
        /// <param name="wfDef"></param>
        private void ExpireDuplicateRecordsRequiringRelearning(TrainingWorkflowDefinition wfDef)
        {
            // Runs only when learner and item are known and the workflow defines
            // expiration-pending states.
            if (Learner != null && Item != null && wfDef.ExpirationPendingStates != null && wfDef.ExpirationPendingStates.Length > 0)
            {
                // Finds other non-deleted objects of this type that reference both this learner
                // and this item through any property. Each of them is moved to the first expired
                // state and saved straight away, independently of this record's save.
                var search = new MFSearchBuilder(Vault);
                search.Deleted(false);
                search.ObjType(ObjVerEx.Type);
                search.NotObject(ObjVerEx.ObjID);
                search.ReferencesWithAnyProperty(Learner.ObjVerEx);
                search.ReferencesWithAnyProperty(Item.ObjVerEx);
                // A multi-select lookup condition with every expiration-pending state ID matches
                // objects in any one of those states.
                Lookups lookups = new Lookups();
                foreach (var s in wfDef.ExpirationPendingStates)
                {
                    Lookup lookup = new Lookup();
                    lookup.Item = Vault.ResolveID(typeof(State), s);
                    lookups.Add(-1, lookup);
                }
                search.Conditions.AddPropertyCondition((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState, MFConditionType.MFConditionTypeEqual, MFDataType.MFDatatypeMultiSelectLookup, lookups);

                foreach (var ove in search.FindEx())
                {
                    int timedOutState = Vault.ResolveID(typeof(State), wfDef.ExpiredStates.First());
                    ove.SetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState, MFDataType.MFDatatypeLookup, timedOutState);
                    ove.SaveProperties();
                }
            }
        }

        /// <summary>
        /// Adjusts assignment and due dates around required-ness transitions and returns whether
        /// anything was set. Values are touched only when the property already exists on the
        /// object.
        /// </summary>
        private bool ResetRecordGracePeriod(TrainingWorkflowDefinition wfDef, int oldState, int newState)
        {
            bool updated = false;
            // If the record has become non-required by an item modification then the record grace-period should reset when it becomes required again.
            if ((IsStateOneOf(oldState, wfDef.NotRequiredStates) || IsStateOneOf(oldState, wfDef.NeverLearnedStates)) && IsStateOneOf(newState, wfDef.PendingStates))
            {
                if (ObjVerEx.HasProperty(TrainingRecordDefinition.AssignmentDate))
                {
                    ObjVerEx.SetProperty(TrainingRecordDefinition.AssignmentDate, MFDataType.MFDatatypeDate, DateTime.Now);
                    updated = true;
                }
            }

            // For compatibility this only acts if the record has not become currently required.
            bool becameNotRequired = IsStateOneOf(newState, wfDef.NotRequiredStates);
            bool becameNeverLearned = IsStateOneOf(newState, wfDef.NeverLearnedStates);
            // Moving from any other state into not-required or never-learned clears both
            // AssignmentDate and DueDate.
            if (!IsStateOneOf(oldState, wfDef.NotRequiredStates) && !IsStateOneOf(oldState, wfDef.NeverLearnedStates) && (becameNotRequired || becameNeverLearned))
            {
                if (ObjVerEx.HasProperty(TrainingRecordDefinition.AssignmentDate))
                {
                    ObjVerEx.SetProperty(TrainingRecordDefinition.AssignmentDate, MFDataType.MFDatatypeDate, null);
                    updated = true;
                }

                if (ObjVerEx.HasProperty(TrainingRecordDefinition.DueDate))
                {
                    ObjVerEx.SetProperty(TrainingRecordDefinition.DueDate, MFDataType.MFDatatypeDate, null);
                    updated = true;
                }
            }

            return updated;
        }

        /// <summary>
        /// The item's workflow definition is used when the item is known. Otherwise the configured
        /// workflow matching the object's current workflow is used. Returns null when neither is
        /// found, and callers then skip state work.
        /// </summary>
        private TrainingWorkflowDefinition ResolveWorkflowDefinition()
        {
            TrainingWorkflowDefinition wfDef = null;

            if (Item != null)
                wfDef = Item.WorkflowDef;
            else
                wfDef = Conf.Workflows.FirstOrDefault(wf => ObjVerEx.Workflow == Vault.ResolveID(typeof(Workflow), wf.Workflow));

            return wfDef;
        }

        /// <summary>
        /// Adds each object's ID to the property that object maps to on this record. A null array
        /// throws. Returns true when at least one lookup was new.
        /// </summary>
        private bool AddLookups<T>(TrainingObject<T>[] objs) where T : ITrainingObjectDefinition
        {
            if (objs == null)
                throw new ArgumentNullException("objs");

            bool updated = false;
            foreach (TrainingObject<T> r in objs)
            {
                if (ObjVerEx.AddLookup(r.GetBestPropertyDef(r.Vault, ObjVerEx), r.ObjVerEx.ID) == true)
                    updated = true;
            }

            return updated;
        }

        /// <summary>
        /// Removal counterpart of AddLookups. Returns true when at least one lookup was actually
        /// present and removed.
        /// </summary>
        private bool RemoveLookups<T>(TrainingObject<T>[] objs) where T : ITrainingObjectDefinition
        {
            bool updated = false;
            foreach (TrainingObject<T> r in objs)
            {
                if (ObjVerEx.RemoveLookup(r.GetBestPropertyDef(r.Vault, ObjVerEx), r.ObjVerEx.ID) == true)
                    updated = true;
            }

            return updated;
        }

        /// <summary>
        /// Writes a boolean property when it is missing, empty or differs from the wanted value,
        /// and reports whether it did. An existing property's own ID is reused; otherwise the
        /// identifier is resolved to a property ID.
        /// </summary>
        private bool UpdateFlag(object prop, bool value)
        {
            var pv = ObjVerEx.GetProperty(prop);
            bool updated = false;
            if (pv == null || pv.Value.IsNULL() || pv.Value.IsUninitialized() || (bool)pv.Value.Value != value)
            {
                int propDef = pv != null ? pv.PropertyDef : Vault.ResolveID(typeof(PropertyDef), prop);
                ObjVerEx.SetProperty(propDef, MFDataType.MFDatatypeBoolean, value);
                updated = true;
            }

            return updated;
        }

        /// <summary>
        /// Only the first matching item is kept. FirstOrDefault leaves the cache null when none is
        /// referenced.
        /// </summary>
        private void LoadItem()
        {
            item = LoadDirectTrainingObjects<TrainingItem>(Conf.Items.ToArray()).FirstOrDefault();
        }

        private void LoadLearner()
        {
            learner = LoadDirectTrainingObjects<Learner>(Conf.Learners.ToArray()).FirstOrDefault();
        }

        /// <summary>
        /// Rules and events keep every match, in contrast with item and learner.
        /// </summary>
        private void LoadRules()
        {
            rules = LoadDirectTrainingObjects<TrainingRule>(Conf.Rules.ToArray());
        }

        private void LoadEvents()
        {
            events = LoadDirectTrainingObjects<TrainingEvent>(Conf.Events.ToArray());
        }

        /// <summary>
        /// Undeletes the object and refreshes it so later reads see the restored version. Returns
        /// whether an undelete happened.
        /// </summary>
        private bool EnsureNotDeleted()
        {
            if (ObjVerEx.Info.Deleted)
            {
                ObjVerEx.Vault.ObjectOperations.UndeleteObject(ObjVerEx.ObjID);
                ObjVerEx.Refresh();
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Checks the object in when it is checked out to the server user, and traces this under
        /// the shift lock.
        /// </summary>
        private void EnsureCheckedInByServer(TrainingWorkShift shift)
        {
            // This is encase, as a result of potential re-entrant calls, which should have no-effect other than trace-loggign.
            if (ObjVerEx.Info.CheckedOutTo == Constants.MFServerUserID)
            {
                ObjVerEx.CheckIn("", -1);
                lock (shift)
                {
                    shift.TraceRecord(this, "Checked-In.");
                }
            }
        }

        /// <summary>
        /// Prefer over a given TrainingRecord is true if:
        /// - 'this' is not expired and 'record' is.
        /// - 'this' is complete and 'record' is not or otherwise:
        ///         - this is not deleted and other is.
        ///         - this has more rules or more events.
        ///         - this has a lower ID.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        public bool PreferOver(TrainingRecord record)
        {
            // Order of checks: not-expired over expired, complete over incomplete, not-deleted
            // over deleted, more rules, more events. Each check returns true only when this record
            // wins it; otherwise the next check runs. The lowest object ID decides the rest.
            if (record == null)
                throw new ArgumentNullException(nameof(record));

            // Ensure we're comparing the right things!
            if (Learner?.Equals(record.Learner) != true || Item?.Equals(record.Item) != true)
                throw new ArgumentException("Must target same learner and item.", nameof(record));

            if (!Expired && record.Expired)
                return true;

            if (Complete && !record.Complete)
                return true;           

            if (!ObjVerEx.Info.Deleted && record.ObjVerEx.Info.Deleted)
                return true;

            if ((Rules?.Count ?? 0 ) > ( record.Rules?.Count ?? 0 ))
                return true;

            if ((Events?.Count ?? 0) > (record.Events?.Count ?? 0))
                return true;

            return ObjVerEx.ID < record.ObjVerEx.ID;
        }

        /// <summary>
        /// Keeps one preferred record per learner. Expired records and records without a learner
        /// are skipped, and a later record replaces the stored one only when PreferOver says so.
        /// Keys rely on Learner equality.
        /// </summary>
        public static Dictionary<Learner, TrainingRecord> IndexPreferredNonExpiredRecordsByLearner(IEnumerable<TrainingRecord> records)
        {
            Dictionary<Learner, TrainingRecord> preferred = new Dictionary<Learner, TrainingRecord>();
            foreach (TrainingRecord r in records)
            {
                if (r.Expired || r.Learner == null)
                    continue;

                TrainingRecord existing;
                if (preferred.TryGetValue(r.Learner, out existing))
                {
                    if (r.PreferOver(existing))
                        preferred[r.Learner] = r;
                }
                else
                    preferred.Add(r.Learner, r);
            }

            return preferred;
        }

        /// <summary>
        /// Same selection as the by-learner index but keyed by item. Records without an item are
        /// skipped.
        /// </summary>
        public static Dictionary<TrainingItem, TrainingRecord> IndexPreferredNonExpiredRecordsByItem(IEnumerable<TrainingRecord> records)
        {
            Dictionary<TrainingItem, TrainingRecord> preferred = new Dictionary<TrainingItem, TrainingRecord>();
            foreach (TrainingRecord r in records)
            {
                if (r.Expired || r.Item == null)
                    continue;

                TrainingRecord existing;
                if (preferred.TryGetValue(r.Item, out existing))
                {
                    if (r.PreferOver(existing))
                        preferred[r.Item] = r;
                }
                else
                    preferred.Add(r.Item, r);
            }

            return preferred;
        }
    }
}
