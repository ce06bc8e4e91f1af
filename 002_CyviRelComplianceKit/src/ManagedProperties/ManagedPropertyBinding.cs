using CyviRel.VAF.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRel.ComplianceKit.Common;
using CyviRelAPI;
using CyviRel.ComplianceKit.Common.PropertyConditions;

namespace CyviRel.ComplianceKit.ManagedProperties
{
    /// <summary>
    /// Represents a binding between a reference property and a management property.
    /// </summary>
    [DataContract(Namespace = "")]
    [JsonConfEditor(NameMember = nameof(PropertyDef))]
    public class ManagedPropertyBinding
    {
        /// <summary>
        /// The transition key related to disabling the managed property binding.
        /// </summary>
        public const string TRANSKEY_DISABLE_MANAGED_PROPERTY_BIND = "DisableManagedPropertyBindObjects";

        private OptimizedFilter optimizedTargetFilter;
        private OptimizedFilter optimizedHostFilter;

        // Cache of property definition
        private PropertyDef pd = null;

        #region Bind Configuration        
        /// <summary>
        /// The property definition to update on the host.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        [MFPropertyDef(Datatypes = new MFDataType[]{MFDataType.MFDatatypeMultiSelectLookup})]
        [JsonConfEditor(HelpTextResourceId = "ManagedProperties_cManagedPropertyBinding_pPropertyDef", Label = "Property")]
        public MFIdentifier PropertyDef { get; set; } = null;

        /// <summary>
        /// The object type that possible hosts must have.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        [MFObjType()]
        [JsonConfEditor(HelpTextResourceId = "ManagedProperties_cManagedPropertyBinding_pObjType", Label = "Object Type")]
        public MFIdentifier ObjType { get; set; } = null;

        /// <summary>
        /// The class that possible hosts must have.
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        [MFClass(AllowEmpty = true)]
        [MFSubstructureReference(HelpTextResourceId = "ManagedProperties_cManagedPropertyBinding_pClass", FilterReferencePath = ".parent._children{.key=='ObjType'}")]
        public MFIdentifier Class { get; set; } = null;

        /// <summary>
        /// The property that should be resolved to find host objects. This is
        /// optional; if specified, it must be a lookup property of the
        /// target. If omitted, the ManagedProperties values must be configured.
        /// </summary>
        [DataMember(Order = 4, EmitDefaultValue = false)]
        [MFPropertyDef(AllowEmpty = true, Datatypes = new MFDataType[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup })]
        [JsonConfEditor(HelpTextResourceId = "ManagedProperties_cManagedPropertyBinding_pReferenceProperty", Label = "Reference Property")]
        public MFIdentifier ReferenceProperty { get; set; } = null;

        /// <summary>
        /// An optional list of conditions that any potential target must meet.
        /// If there are both filter conditions and matching properties configured,
        /// then any object that matches all conditions must also match the matching
        /// properties specified here.
        /// 
        /// The configurations can also be used together.
        /// 
        /// WARNING: The configuration must ensure that only one possible host can possibly
        /// match these filter and matching property values. Multiple possible hosts with the
        /// same values will lead to unpredicted behaviour.
        /// 
        /// </summary>
        [DataMember(Order = 5, EmitDefaultValue = false)]
        [JsonConfEditor(HelpTextResourceId = "ManagedProperties_cManagedPropertyBinding_pMatchingProperties", Label = "Matching Properties", ChildName = "Matching Property")]
        public MatchingProperty[] MatchingProperties { get; set; } = null;

        /// <summary>
        /// An optional list of conditions that any potential target must meet.
        /// </summary>
        [DataMember(Order = 7, EmitDefaultValue = false)]
        [MFDeprecated(IsError = true, MessageResourceId = "PropertyConditionLegacyPropertyMessage")]
        [Obsolete]
        public List<PropertyCondition> LegacyFilterConditions { get; set; } = null;

        /// <summary>
        /// An optional set of conditions that any potential target must meet.
        /// If there are both filter conditions and matching properties configured,
        /// then any object that matches all conditions must also match the matching
        /// properties specified here.
        /// </summary>
        [DataMember(Order = 7, EmitDefaultValue = false)]
        [JsonConfSearchConditionsJAEditor(HelpTextResourceId= "ManagedProperties_cManagedPropertyBinding_pFilterConditions", Label = "Filter Conditions")]
        public SearchConditionsJA FilterConditions { get; set; } = null;

        /// <summary>
        /// An optional list of conditions that any possible host must meet.
        /// </summary>
        [DataMember(Order = 8, EmitDefaultValue = false)]
        [MFDeprecated(IsError = true, MessageResourceId = "PropertyConditionLegacyPropertyMessage")]
        [Obsolete]
        public List<PropertyCondition> LegacyHostFilterConditions { get; set; } = null;

        /// <summary>
        /// An optional set of conditions that only allows matching items to be processed.
        /// If there are both filter conditions and matching properties configured,
        /// then any object that matches all conditions must also match the matching
        /// properties specified here.
        /// </summary>
        [DataMember(Order = 8, EmitDefaultValue = false)]
        [JsonConfSearchConditionsJAEditor(HelpTextResourceId= "ManagedProperties_cManagedPropertyBinding_pHostFilterConditions", Label = "Host Filter Conditions")]
        public SearchConditionsJA HostFilterConditions { get; set; } = null;

        /// <summary>
        /// If changed to false, when a failure occurs the flag will be returned from Reference
        /// property addition/removal methods so that the VAF won't rollback anything even
        /// if its own transaction has been aborted.
        /// The default is false for backwards compatibility and an in MFClient
        /// UpdateObjectCollections command all unsaved data will be lost if one managed
        /// object fails, even thouh the command has completed succesfully.
        /// </summary>
        [DataMember(Order = 9, EmitDefaultValue = false)]
        [JsonConfEditor(DefaultValue = false, Label = "$$ManagedProperties_IgnoreErrors")]
        public bool IgnoreErrors { get; set; } = false;


        /// <summary>
        /// Whether or not the reference property is configured.
        /// </summary>
        private bool IsReferencePropertyConfigured
        {
            get
            {
                // True only for a non-null identifier that is not empty.
                return ReferenceProperty != null && !(ReferenceProperty?.Empty ?? true);
            }
        }
        #endregion

        #region Public API

        /// <summary>
        /// Resolves the PropertyDef of this binding.
        /// </summary>
        /// <param name="vault"></param>
        /// <returns></returns>
        public PropertyDef GetPropertyDef(Vault vault)
        {
            // The definition is cached on first use and never refreshed, so a binding keeps the
            // definition it first read.
            if (this.pd == null)
                this.pd = vault.PropertyDefOperations.GetPropertyDef(this.PropertyDef.ID);

            return pd;
        }

        /// <summary>
        /// Initializes the binding instance - call this before using the bind instance
        /// for anything.
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="optimizeFilters">If true, then the FilterCondition and HostFilterCondition will be setup so
        /// that only objects that STILL need calculations will actually perform any of the associated work. This
        /// is more trouble than you would think as you have to handle cases where there are multiple referenced
        /// objects being updated in the same transaction which may or may not require different matching operations
        /// from the FilterCondition or HandleFilterCondition.</param>
        public void Initialize(Vault vault, bool optimizeFilters = true)
        {
            // Optimize the filter conditions.
            if (this.FilterConditions != null & optimizeFilters)
                optimizedTargetFilter = new OptimizedFilter(vault, FilterConditions.ToApiObject(vault), true, 5);
            // A non-short-circuit & is used, which here gives the same result as &&; the optimized
            // filter is built only when conditions exist and optimization is on.
            if (this.HostFilterConditions != null & optimizeFilters)
                optimizedHostFilter = new OptimizedFilter(vault, HostFilterConditions.ToApiObject(vault), true, 5);

            // This refreshes the cached definition on every Initialize, unlike GetPropertyDef
            // which reads it only once.
            pd = vault.PropertyDefOperations.GetPropertyDef(this.PropertyDef.ID);
        }

        /// <summary>
        /// Updates the references on a single host object.
        /// </summary>
        /// <param name="objVerEx">The object for which to update the references.</param>
        /// <param name="env">The environment.</param>
        /// <param name="tracer">An optional tracer to use in order to investigate the flow of the execution.</param>
        public bool UpdateReferences(ObjVerEx objVerEx, EventHandlerEnvironment env, SimpleTracer tracer = null)
        {
            using (tracer?.StartDisposable($"Checking target validity"))
            {
                // Only objects of the value list behind the managed property can be targets; any
                // other type changes nothing.
                if (objVerEx.Type != GetPropertyDef(env.Vault).ValueList)
                    return false;
            }

            var addList = new List<ObjVerEx>();
            var removeList = new List<ObjVerEx>();
            using (tracer?.StartDisposable("Resolving target reference changes"))
            {
                // Unless the object is going away, resolve the hosts to add to and remove from
                // based on the changes. Otherwise the reference is removed from all hosts.
                if (env.EventType != MFEventHandlerType.MFEventHandlerBeforeDestroyObject && env.EventType != MFEventHandlerType.MFEventHandlerAfterDestroyObject && env.EventType != MFEventHandlerType.MFEventHandlerAfterDeleteValueListItem)
                {
                    // Is the version we have right now one which should be bound?            
                    var matchesStaticFilters = this.MatchesStaticFilters(objVerEx, env.CurrentUserID, tracer);

                    // So what changed?
                    ObjVerChanges changes;
                    // On the finalize event the changes are computed with a null second argument
                    // instead of the default comparison, so the previous version is taken
                    // differently there.
                    if (env.EventType != MFEventHandlerType.MFEventHandlerAfterCheckInChangesFinalize)
                        changes = new ObjVerChanges(objVerEx);
                    else
                        changes = new ObjVerChanges(objVerEx, null);

                    // Now get the things to add and the things to remove.
                    GetUpdates(objVerEx, changes, matchesStaticFilters, addList: addList, removeList: removeList);
                }
                else
                {
                    // Just remove...
                    if (this.IsReferencePropertyConfigured && (this.MatchingProperties?.IsNullOrEmpty() ?? true))
                        removeList.AddRange(objVerEx.GetDirectReferences(this.ReferenceProperty, false, true));
                    else
                        removeList.AddRange(objVerEx.GetIndirectReferences(this.PropertyDef));
                }
            }

            // True when at least one host was saved; false also covers failures that were logged
            // and swallowed.
            bool anyTargetWasModified = false;

            // Do updates to the hosts...
            if (removeList.Any() || addList.Any())
            {
                using (tracer?.StartDisposable("Updating hosts"))
                {
                    // One preventor is shared by all host updates in this event, so each host save
                    // is marked while it runs.
                    var multiChangePreventor = new MultiChangePreventor(env, TRANSKEY_DISABLE_MANAGED_PROPERTY_BIND);

                    foreach (var item in removeList)
                    {
                        using (tracer?.StartDisposable($"Removing reference from host: {item}"))
                        {
                            // The non-short-circuit | makes every host update run even after one
                            // reports a change.
                            anyTargetWasModified = this.RemoveSingleReference(item, objVerEx, multiChangePreventor, env.CurrentUserID) | anyTargetWasModified;
                        }
                    }

                    foreach (var item in addList)
                    {
                        using (tracer?.StartDisposable($"Adding reference to host: {item}"))
                        {
                            // Additions run after removals; GetUpdates has already dropped objects
                            // that were on both lists.
                            anyTargetWasModified = this.AddSingleReference(item, objVerEx, multiChangePreventor, env.CurrentUserID) | anyTargetWasModified;
                        }
                    }
                }
            }


            return anyTargetWasModified;
        }

        #endregion

        #region Private of use in multiple places implementation

        /// <summary>
        /// Gets the things to add and remove.
        /// </summary>
        /// <param name="objVerEx">The object for which to update the references.</param>
        /// <param name="changes">The changes of the object.</param>
        /// <param name="matchesStaticFilters">Whether or not the current object version matches the static filters.</param>
        /// <param name="addList">Output list of hosts which should have the reference added.</param>
        /// <param name="removeList">Output list of hosts which should have the reference removed.</param>
        private void GetUpdates(ObjVerEx objVerEx, ObjVerChanges changes, bool matchesStaticFilters, List<ObjVerEx> addList, List<ObjVerEx> removeList)
        {
            // The reference-property path takes precedence; matching properties are then combined
            // with it. With neither configured, both lists stay empty and nothing is updated.
            if (IsReferencePropertyConfigured) // Reference property configured
                GetUpdatesForReferenceOrCombined(objVerEx, changes, matchesStaticFilters, addList, removeList);
            else if (!MatchingProperties.IsNullOrEmpty()) // Reference property not configured, but some by search matches must be above
                GetUpdatesForMatchingPropertiesOnly(objVerEx, changes, matchesStaticFilters, addList, removeList);

            // In the end, make sure we don't try to add and remove the same object...
            for (int i = addList.Count - 1; i >= 0; i--)
            {
                var item = addList[i];
                if (removeList.Contains(item))
                {
                    removeList.Remove(item);
                    addList.Remove(item);
                }
            }
        }

        /// <summary>
        /// Whether the specified host object matches bind conditions.
        /// </summary>
        /// <param name="objVerEx">The object to check. This should be a host.</param>
        /// <param name="userId">Current user id</param>
        /// <param name="tracer">An optional tracer to use in order to investigate the flow of the execution.</param>
        /// <returns></returns>
        public bool HostMatchesBindConditions(ObjVerEx objVerEx, int userId, SimpleTracer tracer = null)
        {
            // Object Type
            if (ObjType != null && !objVerEx.IsType(ObjType))
                return false;

            // Class
            if (Class != null && !Class.IsEmpty && !objVerEx.HasClass(Class))
                return false;

            // Host filters
            if (this.HostFilterConditions.IsNullOrEmpty())
            {
                return true;
            }
            else
            {
                using (tracer?.StartDisposable("Verifying HostFilterConditions"))
                {
                    // The optimized filter, when built in Initialize, replaces the full condition
                    // check.
                    if (optimizedHostFilter != null)
                        return optimizedHostFilter.IsMatch(objVerEx, userId);

                    return this.HostFilterConditions.IsMatch(objVerEx, true, userId);
                }
            }
        }

        /// <summary>
        /// Binds the host object version's binding property definition.
        /// </summary>
        /// <param name="hostObjVerEx">The host object version.</param>
        /// <param name="userId">Current user id</param>
        /// <param name="tracer">An optional tracer to use in order to investigate the flow of the execution.</param>
        public bool Bind(ObjVerEx hostObjVerEx, int userId, SimpleTracer tracer = null)
        {
            // First test whether it matches the static filter conditions for the host
            if (!this.HostMatchesBindConditions(hostObjVerEx, userId, tracer: tracer))
                return false;

            var propertyDef = this.GetPropertyDef(hostObjVerEx.Vault);

            // Create a search which is both starting to look for possible targets...
            var srch = new MFSearchBuilder(hostObjVerEx.Vault)
                    .ObjType(propertyDef.ValueList)
                    .Deleted(false);

            // We need to limit the possible targets to the ones that already has a
            // lookup to the host object.
            if (this.IsReferencePropertyConfigured)
                srch.Property(ReferenceProperty, MFDataType.MFDatatypeLookup, hostObjVerEx.ID);

            bool hostPropertyValueFailedConditions = false;

            // Add all of the search conditions that are based on matching the host value with the target value...
            if (!MatchingProperties.IsNullOrEmpty())
            {
                foreach (var item in MatchingProperties.Select(mp => mp.PropertyDef))
                {
                    var propVal = hostObjVerEx.GetProperty(item);

                    // Flag for failure if null or NULL...
                    if (propVal == null || propVal.Value.IsNULL())
                    {
                        hostPropertyValueFailedConditions = true;
                        break;
                    }

                    // Each host value becomes an equality search condition; the per-object
                    // MatchingPropertiesMatch below still rechecks them, because multi-select
                    // matching may be looser than the search.
                    srch.Property(propVal.PropertyDef, propVal.Value);
                }
            }

            var foundTargets = new LookupsClass();

            // If any matching value on the host is missing, foundTargets stays empty and the
            // host's property is cleared of all targets.
            if (!hostPropertyValueFailedConditions)
            {
                tracer?.Event("Searching for potential targets.");

                // Perform the search - and ensure that we catch the possible targets and filter each one...
                // NOTE: I don't see the need here to do it in a transaction...
                var objVersions = srch.Find(MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false, 0, 60);
                // With no per-object conditions, every search hit is accepted as-is and the
                // objects are not loaded one by one.
                if (this.FilterConditions.IsNullOrEmpty() && this.MatchingProperties.IsNullOrEmpty())
                {
                    foreach (ObjectVersion item in objVersions)
                    {
                        foundTargets.Add(-1, new LookupClass() { Item = item.ObjVer.ID });
                    }
                }
                else
                {
                    tracer?.Event($"Post processing {objVersions.Count} potential targets.");

                    // Filter out - this is necessary because there might not be a consistent list of properties defined in the filters and because
                    // we're using the search conditions each object there may actually hit a SQL timeout
                    // after a long time. So instead we check the filter condition per object...
                    var objVerExs = new SearchResultsPager(srch.Vault, objVersions, 500).GetAllObjects();
                    foreach (var item in objVerExs)
                    {
                        // Deconstruct the match conditions from the possible host.
                        if (this.MatchesStaticFilters(item, userId, tracer: tracer) && this.MatchingPropertiesMatch(hostObjVerEx, item, tracer: tracer))
                            foundTargets.Add(-1, new LookupClass() { Item = item.ObjVer.ID });
                    }
                }
            }

            tracer?.Event($"Checking if managed property should be updated with {foundTargets.Count} found targets.");

            // Figure out if we should assign the conditions... Basically, we shouldn't modify anything unless there's
            // a good reason...
            var currentProperty = hostObjVerEx.GetProperty(propertyDef.ID);
            // A host whose current lookups already equal the found set, ignoring order and
            // version, is left untouched, so binding an up-to-date host writes nothing. A host
            // without the property always goes on to the save.
            if (currentProperty != null && currentProperty.Value.GetValueAsLookups().IsEqualEx(foundTargets, EqualityCompareOptions.IgnoreLookupsOrder | EqualityCompareOptions.SystemPropertyDontIncludeVersion))
                return false;

            bool hadToCheckOut = false;
            // Either it's a new host, or its some changes - doesn't really matter for this discussion.
            // Let's update the host that should have our value...
            tracer?.Event("Updating managed property.");
            try
            {
                hadToCheckOut = hostObjVerEx.StartRequireCheckedOut();

                // Try to save it...
                hostObjVerEx.SaveProperty(propertyDef.ID, propertyDef.DataType, foundTargets);

                // When the object was already checked out, the saving user is set explicitly,
                // because no check-in will record who made the change.
                if (!hadToCheckOut)
                    hostObjVerEx.SetModifiedBy(userId);

                hostObjVerEx.EndRequireCheckedOut(hadToCheckOut, userId);

                tracer?.Event("Managed property updated.");
            }
            catch (Exception ex)
            {
                // RaiseFailure always throws, so when IgnoreErrors is false, neither the logging
                // nor the undo-checkout below runs; those steps are reached only when errors are
                // ignored.
                if (!IgnoreErrors)
                    RaiseFailure(hostObjVerEx, this.PropertyDef, ex);

                LogFailure(hostObjVerEx, this.PropertyDef, ex);

                // The checkout is undone only if this call made it; an object that was already
                // checked out keeps the in-memory change.
                if (hadToCheckOut)
                    hostObjVerEx.ForceUndoCheckout();

                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds the single target reference.
        /// </summary>
        /// <param name="host">The host to add the reference to.</param>
        /// <param name="target">The target to add to the reference property.</param>
        /// <param name="multiChangePreventor">Change preventor.</param>
        /// <param name="userId">Current user id</param>
        /// <returns>True if the host was updated. False if either it didn't meet the requirements or if no changes were needed.</returns>
        public bool AddSingleReference(ObjVerEx host, ObjVerEx target, MultiChangePreventor multiChangePreventor, int userId)
        {
            // First test whether it matches the static filter conditions for the host
            if (!this.HostMatchesBindConditions(host, userId))
                return false;

            var propertyValue = host.GetProperty(this.PropertyDef);
            if (propertyValue == null)
                return false;

            // Add the lookup
            var hasChanges = propertyValue.AddLookup(target.ID);

            // If we didn't add anything, then the property already had the value - so
            // we won't need to do anything...
            if (hasChanges)
            {
                bool hadToCheckOut = false;
                try
                {
                    // The host is registered before it is saved, so its own event handlers can
                    // tell this save came from the binding; the finally block always unregisters
                    // it, even on failure.
                    multiChangePreventor.Add(host.ObjID);

                    // Check out if...
                    hadToCheckOut = host.StartRequireCheckedOut();

                    // Save it...
                    host.SaveProperty(propertyValue);

                    // When the host was already checked out, the modifying user is set here
                    // because no check-in records it.
                    if (!hadToCheckOut)
                        host.SetModifiedBy(userId);
                    host.EndRequireCheckedOut(hadToCheckOut, userId);
                }
                catch (Exception ex)
                {
                    // RaiseFailure always throws, so with IgnoreErrors false the log and
                    // undo-checkout below are skipped and the exception leaves through the finally
                    // block.
                    if (!IgnoreErrors)
                        RaiseFailure(host, this.PropertyDef, ex);

                    LogFailure(host, this.PropertyDef, ex);

                    if (hadToCheckOut)
                        host.ForceUndoCheckout();

                    return false;
                }
                finally
                {
                    // Note: If we didn't check out the object, undoing checkout won't roll back
                    // this anyway, so no need to change it back"
                    multiChangePreventor.Remove(host.ObjID);
                }
            }

            return hasChanges;
        }

        /// <summary>
        /// Removes the single target reference.
        /// </summary>
        /// <param name="host">The host to bind the remove to.</param>
        /// <param name="target">The target to remove from the reference property.</param>
        /// <param name="multiChangePreventor">Change preventor.</param>
        /// <param name="userId">Current user id</param>
        /// <returns>True of the host was updated. False if either it didn't meet the requirements or if no changes were needed.</returns>
        public bool RemoveSingleReference(ObjVerEx host, ObjVerEx target, MultiChangePreventor multiChangePreventor, int userId)
        {
            // First test whether it matches the static filter conditions for the host
            if (!this.HostMatchesBindConditions(host, userId))
                return false;

            var propertyValue = host.GetProperty(this.PropertyDef);
            if (propertyValue == null)
                return false;

            // Remove the lookup
            var hasChanges = propertyValue.RemoveLookup(target.ID);

            // If we didn't remove anything, we couldn't find it even with a 
            // substring search, so it doesn't reference the target...
            if (hasChanges)
            {
                bool hadToCheckOut = false;
                try
                {
                    // The host is registered before it is saved, so its own event handlers can
                    // tell this save came from the binding; the finally block always unregisters
                    // it, even on failure.
                    multiChangePreventor.Add(host.ObjID);

                    // Check out if...
                    hadToCheckOut = host.StartRequireCheckedOut();

                    // Save it...
                    host.SaveProperty(propertyValue);

                    // When the host was already checked out, the modifying user is set here
                    // because no check-in records it.
                    if (!hadToCheckOut)
                        host.SetModifiedBy(userId);
                    host.EndRequireCheckedOut(hadToCheckOut, userId);
                }
                catch (Exception ex)
                {
                    // RaiseFailure always throws, so with IgnoreErrors false the log and
                    // undo-checkout below are skipped and the exception leaves through the finally
                    // block.
                    if (!IgnoreErrors)
                        RaiseFailure(host, this.PropertyDef, ex);

                    LogFailure(host, this.PropertyDef, ex);

                    if (hadToCheckOut)
                        host.ForceUndoCheckout();

                    return false;
                }
                finally
                {
                    // Note: If we didn't check out the object, undoing checkout won't roll back
                    // this anyway, so no need to change it back
                    multiChangePreventor.Remove(host.ObjID);
                }
            }

            return hasChanges;
        }

        /// <summary>
        /// Can be used to avoid including object title in the logged errors. This is checked once and then persisted.
        /// To allow much more fine-grained control the values should be moved to the individual ManagedProperty definitions in the future.
        /// </summary>
        internal static bool? HideObjectTitleFromError { get; set; } = null;

        /// <summary>
        /// Determines whether to include Title in thrown exceptions. MF EventLog is limited to 254 characters, so we need to remove
        /// Title when it is too long. Sacrifice user friendliness to avoid masking the entire error.
        /// </summary>
        private bool CanIncludeObjectTitleInError(Vault vault)
        {
            if (!HideObjectTitleFromError.HasValue)
            {
                // The static cache is shared by all bindings in the process; once a value is read
                // it is never re-read.
                var readValue = ReadOldTitleHidingValue(vault);
                if (readValue.HasValue)
                {
                    HideObjectTitleFromError = readValue;
                }
            }

            // The title is included only when a stored setting was read and it is false; with no
            // setting found (null) the title is left out, so errors default to the short form. A
            // read that finds nothing leaves the cache null, so the store is queried again on the
            // next failure.
            return HideObjectTitleFromError.GetValueOrDefault() == false && HideObjectTitleFromError.HasValue;
        }

        /// <summary>
        /// Reads the old title setting from the NVS. This was introduced to allow people to avoid including Objct Title
        /// By using NVS setting. The featur wasn't 100% finished when it was decised to scrapp, but NVS setting still exists
        /// to prevent breaking of the existing solutions.
        /// </summary>
        /// <param name="vault"></param>
        /// <returns></returns>
        private static bool? ReadOldTitleHidingValue(Vault vault)
        {
            try
            {
                // The key and the store namespace must match what is already stored, or the
                // setting is silently ignored.
                string key = "HideObjectTitleFromError";
                string qms = "M-Files.ComplianceKit.ManagedProperties";
                // The null-conditional only guards a null vault; an empty result leaves the
                // setting unread.
                var namedValues = vault?.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValue, qms);
                if (namedValues != null && namedValues.Contains(key))
                {
                    var value = namedValues[key];
                    // Only "1" or "true" in any letter case counts as true; any other value,
                    // including a non-string, yields false rather than null.
                    if (value is string stringValue && (stringValue == "1" || string.Compare(stringValue, "true", true) == 0))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Just report a simple error to event log, because I don't want
                // the VAF to deploy this if the application doesn't support it.
                SysUtils.ReportErrorMessageToEventLog("Error reading the security setting from the NVS.", ex);
            }

            // Null means "no setting found or the read failed", which the caller treats as leaving
            // the title out.
            return null;
        }


        /// <summary>
        /// Logs the failure to the event log.
        /// </summary>
        private void LogFailure(ObjVerEx target, MFIdentifier property, Exception ex)
        {
            if (this.CanIncludeObjectTitleInError(target.Vault))
                SysUtils.ReportErrorMessageToEventLog(
                    QMSCore.EventSourceId,
                    string.Format(CyviRel.ComplianceKit.Resources.TextResources.UnableToEditObject, property, target.Title, target.ToString()),
                    ex,
                    EventLogEntryType.Error
                );
            else
                SysUtils.ReportErrorMessageToEventLog(
                    QMSCore.EventSourceId,
                    string.Format(CyviRel.ComplianceKit.Resources.TextResources.UnableToEditObjectNoTitle, property, target.ToString()),
                    ex,
                    EventLogEntryType.Error
                );
        }

        /// <summary>
        /// Raises a failure to the M-Files client application.
        /// </summary>
        private void RaiseFailure(ObjVerEx target, MFIdentifier property, Exception ex)
        {
            if (this.CanIncludeObjectTitleInError(target.Vault))
                throw new Exception(
                    string.Format(CyviRel.ComplianceKit.Resources.TextResources.UnableToEditObject, property, target.Title, target.ToString()),
                    ex
                );
            else
                throw new Exception(
                    string.Format(CyviRel.ComplianceKit.Resources.TextResources.UnableToEditObjectNoTitle, property, target.ToString()),
                    ex
                );
        }
        #endregion

        #region Private helper methods
        /// <summary>
        /// Gets the things to add and remove for a reference configured or combined properties update.
        /// </summary>
        /// <param name="objVerEx">The object for which to update the references.</param>
        /// <param name="changes">The changes of the object.</param>
        /// <param name="versionMatchesFilters">Whether or not the current object version matches the filters.</param>
        /// <param name="addList">Output list of hosts which should have the reference added.</param>
        /// <param name="removeList">Output list of hosts which should have the reference removed.</param>
        private void GetUpdatesForReferenceOrCombined(ObjVerEx objVerEx, ObjVerChanges changes, bool versionMatchesFilters, List<ObjVerEx> addList, List<ObjVerEx> removeList)
        {
            // A change to the reference property always triggers both the add and the remove paths
            // below.
            bool referenceChanged = changes.HasChanged(this.ReferenceProperty);
            bool previousMatch = false;
            List<ObjVerEx> previousRefs = null;

            // Properties are treated the same no matter if we've configured host
            // searches or if we have a reference property...
            bool hasMatchingProperties = !MatchingProperties.IsNullOrEmpty();
            bool matchingPropsChanged = hasMatchingProperties && changes.HasChanged(MatchingProperties.Select((prop)=>prop.PropertyDef));

            // A new object has no previous version, so previousMatch stays false and the current
            // hosts are added.
            if (objVerEx.PreviousVersion != null)
            {
                // Get the existing references - if there's a change to the modified flag on the target, we need to check the old hosts
                // One concern here is whether the change affects multiple targets, then we just have to handle a list instead of one object...
                previousRefs = objVerEx.PreviousVersion.GetDirectReferences(this.ReferenceProperty, false, true);

                // Did we have a reference to this target from a host?
                if (!referenceChanged)
                    previousMatch = previousRefs.Any((obj)=>obj.HasLookup(this.PropertyDef, objVerEx));
            }

            // Check if we need to add this object to the hosts...
            if (versionMatchesFilters)
            {
                // Check if we had a change in the reference or the filters now match
                // but didn't before.
                if (
                    referenceChanged ||
                    !previousMatch ||
                    (hasMatchingProperties && matchingPropsChanged)
                )
                {
                    // A target missing any matching value is added to no host.
                    if (!hasMatchingProperties || 
                        MatchingProperties.Select((prop) => prop.PropertyDef).All((propDef) => objVerEx.HasValue(propDef)))
                    { 
                        foreach (var item in objVerEx.GetDirectReferences(this.ReferenceProperty, false, true))
                        {
                            if(!hasMatchingProperties || MatchingPropertiesMatch(item, objVerEx))
                                addList.Add(item);
                        }
                    }
                }
            }

            // Check if we need to remove this object from the hosts
            if (previousRefs != null && previousRefs.Any())
            {
                // Basically, if we either changed the relevant information - or if the filter  criteria
                // on the object had a change from matching to not matching, then we need to do something
                if (referenceChanged || !versionMatchesFilters && previousMatch || (hasMatchingProperties && matchingPropsChanged))
                {
                    // Otherwise, if any of the original hosts didn't contain the references even now,
                    // then we need to remove the flag from them...
                    removeList.AddRange(previousRefs.Where((oldRef) => oldRef.HasLookup(this.PropertyDef, objVerEx)));
                }
            }
        }

        /// <summary>
        /// Gets the things to add and remove when there is no reference property, only matching properties.
        /// </summary>
        /// <param name="objVerEx">The object for which to update the references.</param>
        /// <param name="changes">The changes of the object.</param>
        /// <param name="versionMatchesFilters">Whether or not the current object version matches the filters.</param>
        /// <param name="addList">Output list of hosts which should have the reference added.</param>
        /// <param name="removeList">Output list of hosts which should have the reference removed.</param>
        private void GetUpdatesForMatchingPropertiesOnly(ObjVerEx objVerEx, ObjVerChanges changes, bool versionMatchesFilters, List<ObjVerEx> addList, List<ObjVerEx> removeList)
        {
            // Fetches the post change version...
            MFIdentifier objType = null;
            if (this.ObjType != null && this.ObjType.Empty == false)
                objType = this.ObjType;

            MFIdentifier class_ = null;
            if (this.Class != null && this.Class.Empty == false)
                class_ = this.Class;

            // Existing hosts are those whose managed property already points at this target,
            // limited to the configured type and class.
            var indirectReferences = objVerEx.GetIndirectReferences(this.PropertyDef, objType, class_);
            bool hasIndirect = indirectReferences.Any();

            // Properties are treated the same no matter if we've configured host
            // searches or if we have a reference property...
            bool matchingPropsChanged = changes.HasChanged(MatchingProperties.Select((prop) => prop.PropertyDef));

            if (versionMatchesFilters)
            {
                // Check if we had a change in the reference or the filters now match
                // but didn't before.
                if (matchingPropsChanged || !hasIndirect)
                {
                    if (MatchingProperties.Select((prop) => prop.PropertyDef).All((propDef) => objVerEx.HasValue(propDef)))
                    {
                        // Set up the search...
                        var result = new MFSearchBuilder(objVerEx.Vault).Deleted(false);
                        if (this.ObjType != null && this.ObjType.Empty == false)
                            result.ObjType(this.ObjType);

                        if (this.Class != null && this.Class.Empty == false)
                            result.Class(this.Class);

                        // Add all filters...
                        foreach (var item in this.MatchingProperties.Select((mp)=>mp.PropertyDef))
                        {
                            var objval = objVerEx.GetProperty(item);
                            // Each matching value must be present, which the All check above
                            // ensures, so the property exists here.
                            result.Property(objval.PropertyDef, objval.Value);
                        }

                        var found = result.FindEx(MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false, 0, 60);

                        // The search gives candidates; the per-object check applies the
                        // multi-select "any" mode that the equality search cannot express.
                        addList.AddRange(found.Where(item => this.MatchingPropertiesMatch(item, objVerEx)));
                    }
                }               
            }

            // Check if we need to remove this object from the search results (objects searching for it because of indirect references)
            if (objVerEx.PreviousVersion != null)
            {
                // && binds tighter than ||: all current hosts are queued for removal on a matching
                // change; any that still match were also found by the search and so cancel out in
                // GetUpdates.
                if (matchingPropsChanged || !versionMatchesFilters && hasIndirect)
                {
                    // Otherwise, if any of the original hosts didn't contain the references even now,
                    // then we need to remove the flag from them...
                    removeList.AddRange(indirectReferences);
                }
            }
        }

        /// <summary>
        /// Determines whether the matching properties of the possible host matches its target.
        /// </summary>
        /// <param name="possibleHost">The possible host.</param>
        /// <param name="target">The target object.</param>
        /// <param name="tracer">An optional tracer to use in order to investigate the flow of the execution.</param>
        /// <returns></returns>
        private bool MatchingPropertiesMatch(ObjVerEx possibleHost, ObjVerEx target, SimpleTracer tracer = null)
        {
            // No matching properties required... No match needed.
            if (this.MatchingProperties.IsNullOrEmpty())
                return true;

            // With at least one matching property, the result is that of the last one checked; the
            // loop stops at the first mismatch.
            bool isMatching = false;
            using (tracer?.StartDisposable($"Verifying matching properties: {target}"))
            {
                foreach (var propMatch in this.MatchingProperties)
                {
                    // If it's not a multiselect...
                    if (possibleHost.Vault.PropertyDefOperations.GetPropertyDef(propMatch.PropertyDef).DataType != MFDataType.MFDatatypeMultiSelectLookup || propMatch.MultiSelectMode == MultiSelectMode.AllFound)
                    {
                        // Verify if the target value matches the possible host value...
                        isMatching = target.GetProperty(propMatch.PropertyDef).IsEqual(possibleHost.GetProperty(propMatch.PropertyDef), EqualityCompareOptions.IgnoreLookupsOrder);
                    }
                    else
                    {
                        // If it's a multi select...
                        var targetLookups = target.GetLookups(propMatch.PropertyDef);

                        // If any lookup of the target object matches a host object value
                        isMatching = possibleHost.GetLookups(propMatch.PropertyDef).Cast<Lookup>().Any((lookup) => targetLookups.GetLookupIndexByItem(lookup.Item) != -1);
                    }

                    // If any match is negative, stop.
                    if (!isMatching)
                        break;
                }
            }

            return isMatching;
        }

        /// <summary>
        /// Performs the check to see if the target object version passes the filters defined for the possible hosts.
        /// </summary>
        /// <param name="objVerEx">The target object to check.</param>
        /// <param name="userId">Current user id</param>
        /// <param name="tracer">An optional tracer to use in order to investigate the flow of the execution.</param>
        private bool MatchesStaticFilters(ObjVerEx objVerEx, int userId, SimpleTracer tracer = null)
        {
            // Without filter conditions every target passes.
            if (FilterConditions.IsNullOrEmpty())
                return true;

            using (tracer?.StartDisposable($"Checking filter conditions: {objVerEx}"))
            {
                // The optimized filter, when built in Initialize, replaces the full condition
                // check.
                if (this.optimizedTargetFilter != null)
                    return this.optimizedTargetFilter.IsMatch(objVerEx, userId);

                return this.FilterConditions.IsMatch(objVerEx, true, userId);
            }
        }
        #endregion
    }
}
