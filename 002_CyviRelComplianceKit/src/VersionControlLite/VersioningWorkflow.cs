/*
 * Configuration for one versioning workflow, plus the logic that advances an object's multi-part
 * version number. Each VersionLevel ties one part of the number to a property and an initial
 * value, and the level's Incrementor is built from that value's text. NewVersion bumps one level,
 * resets every later level and rebuilds the version label by joining all level properties with
 * dots. VerifyVersionNumbers checks each stored part against its incrementor. Validate checks
 * levels and actions against the vault's workflow states and transitions. It collects failures
 * into the validation result rather than stopping at the first one.
 */
using CyviRelAPI;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.DynamicList;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.VersionControlLite
{
    [DataContract(Namespace = "")]
    [JsonConfEditor(NameMember = "Workflow", HelpTextResourceId = "VersionControlLite_cVersioningWorkflow")]
    [MFWorkflow]
    public class VersioningWorkflow
    {
        [DataMember(Order = 1)]
        [JsonConfEditor(IsRequired = true, HelpTextResourceId = "ConfigTextWorkflowWorkflow")]
        [DynamicListMember(ListName = "vcl_workflows")]
        public MFIdentifier Workflow { get; set; }

        /// <summary>
        /// EmitDefaultValue = false leaves EditableStates out of the serialized output when it is
        /// null.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 2)]
        [JsonConfEditor(HelpTextResourceId = "ConfigTextWorkflowEditableStates", Label = "Editable States")]
        [MFState(AllowEmpty = true)]
        public List<MFIdentifier> EditableStates { get; set; }

        [DataMember(Order = 3)]
        [JsonConfEditor(IsRequired = true, HelpTextResourceId = "ConfigTextWorkflowLevels")]
        public List<VersionLevel> Levels { get; set; }

        [DataMember(Order = 4)]
        [JsonConfEditor(IsRequired = true, HelpTextResourceId = "ConfigTextWorkflowActions", ChildName = "Action")]
        public List<ControlAction> Actions { get; set; }

        /// <summary>
        /// Actions and Levels start empty and Workflow starts unset. EditableStates stays null,
        /// which Validate tolerates through IsNullOrEmpty.
        /// </summary>
        public VersioningWorkflow()
        {
            Actions = new List<ControlAction>();
            Levels = new List<VersionLevel>();
            Workflow = new MFIdentifier();
        }

        /// <summary>
        /// Builds a property value holding the level's configured initial value. The value is set
        /// using the data type of the property definition fetched from the vault. The level's
        /// identifier is resolved first so it can be used in that lookup. NewVersion uses this to
        /// reset lower levels.
        /// </summary>
        internal PropertyValue GetInitialVersionValue(ObjVerEx objVerEx, VersionLevel level)
        {
            level.PropertyDef.Resolve(objVerEx.Vault, typeof(PropertyDef), false);
            PropertyDef propertyDef = objVerEx.Vault.PropertyDefOperations.GetPropertyDef(level.PropertyDef);

            var pv = new PropertyValue();
            pv.PropertyDef = level.PropertyDef;
            pv.Value.SetValue(propertyDef.DataType, level.InitialValue);
            return pv;
        }

        internal string NewVersion(ObjVerEx objVerEx, int levelIndex)
        {
            // levelIndex is a zero-based index into Levels; an index out of range throws from the
            // list indexer.
            VersionLevel level = this.Levels[levelIndex];
            var vereVersionProperty = objVerEx.GetProperty(level.PropertyDef);
            // The incrementor works on the property's display text, so the next value is computed
            // from text whether the property is text or integer.
            object newValue = level.Incrementor.IncrementValue(vereVersionProperty.Value.DisplayValue);
            objVerEx.SetProperty(
                vereVersionProperty.PropertyDef,
                vereVersionProperty.Value.DataType,
                newValue);

            // Every lower level is reset. For example, with three levels and levelIndex 1, level 0
            // is kept, level 1 is incremented and level 2 goes back to its initial value.
            for (int lvl = levelIndex + 1; lvl < this.Levels.Count; ++lvl)
            {
                objVerEx.SetProperty(GetInitialVersionValue(objVerEx, this.Levels[lvl]));
            }

            // The label is rebuilt after the parts change so that it matches them.
            UpdateVersionLabel(objVerEx);

            // Return result for UI
            string[] bits = Levels.Select(l => objVerEx.GetPropertyText(l.PropertyDef)).ToArray();
            // Returns the same dotted text as the label. For example, parts "2", "0" and "1" give
            // "2.0.1".
            return string.Join(".", bits);
        }

        /// <summary>
        /// Returns the name of the first level whose stored value its incrementor rejects. It
        /// returns null when every level passes, and also when Levels is empty.
        /// </summary>
        internal string VerifyVersionNumbers(ObjVerEx objVerEx)
        {
            foreach (var level in this.Levels)
            {
                var vereVersionProperty = objVerEx.GetProperty(level.PropertyDef);
                if (!level.Incrementor.IsValidValue(
                        vereVersionProperty.Value.DisplayValue))
                {
                    return level.Name;
                }
            }

            return null;
        }

        /// <summary>
        /// Update the <see cref="VersionControl.Property.VersionLabel">Version Label</see> property if needed.
        /// </summary>
        /// <param name="objVerEx"></param>
        /// <returns>true if changes has made</returns>
        public bool UpdateVersionLabel(ObjVerEx objVerEx)
        {
            // Writes the label only when the dotted join of all level property texts differs from
            // the current label, so an unchanged label causes no property change.
            string currentVersionLabel = objVerEx.GetPropertyText(VersionControl.Property.VersionLabel);
            string versionLabel = string.Join(".", Levels.Select(l => objVerEx.GetPropertyText(l.PropertyDef)).ToArray());
            if (versionLabel != currentVersionLabel)
            {
                objVerEx.SetProperty(VersionControl.Property.VersionLabel, MFDataType.MFDatatypeText, versionLabel);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when no problem was found. hasErrors gathers failures so that the checks
        /// keep running and several problems are reported in one pass.
        /// </summary>
        public bool Validate(
            Vault vault,
            IConfiguration configuration,
            ValidationResultBase validationResult,
            bool hasUtilities)
        {
            bool hasErrors = false;

            if (this.Workflow?.IsResolved != true)
                // no workflow, no validation
                return hasErrors;

            // Editable states need the utilities module, so configuring them without it is
            // reported as an error.
            if (!EditableStates.IsNullOrEmpty() && !hasUtilities)
            {
                validationResult.ReportCustomFailure(
                    configuration,
                    TextResources.CustomFailureTypeConfiguration,
                    "EditableStates",
                    TextResources.ValidationErrorUtilitiesModuleRequired,
                    true
                );
                hasErrors = true;
            }

            // Verify initial value and name of level are not empty
            var validlevels = Levels.Where(l => l != null);
            foreach (var level in validlevels)
            {
                // Null, empty or whitespace-only text counts as missing, while a non-string value
                // such as the default integer 1 is accepted.
                if (level.InitialValue == null || level.InitialValue is string && string.IsNullOrWhiteSpace(level.InitialValue as string))
                {
                    validationResult.MissingValue(configuration, "InitialValue", true, true, "Workflows[].Levels[]");
                    hasErrors = true;
                }

                // Parsing uses the current UI culture and any number style. An initial value of
                // "-1" parses to -1 and is reported. Text that does not parse as an integer is not
                // checked here.
                if (level.InitialValue != null && int.TryParse(level.InitialValue.ToString(), NumberStyles.Any, CultureInfo.CurrentUICulture, out int value) && value < 0)
                {
                    validationResult.ReportCustomFailure(
                        configuration,
                        TextResources.CustomFailureTypeName,
                        new MFIdentifier(level.Name),
                        string.Format(TextResources.ValidationErrorNegativeValue, level.InitialValue, "InitialValue"),
                        true
                    );
                    hasErrors = true;
                }

                if (string.IsNullOrWhiteSpace(level.Name))
                {
                    validationResult.MissingValue(configuration, TextResources.CustomFailureTypeName, true, true, "Workflows.Level.Name");
                    hasErrors = true;
                }
            }

            // Get all actions of main type
            if (this.Actions.IsNullOrEmpty() || this.Actions.FindIndex(a => a != null && a.Type == ActionType.Publish) < 0)
            {
                validationResult.ReportCustomFailure(
                    configuration,
                    TextResources.CustomFailureTypeConfiguration,
                    string.Empty,
                    TextResources.ValidationErrorWorkflowRequiresActions,
                    true
                );
                hasErrors = true;
            }

            if (this.Workflow.IsResolved)
            {
                // The workflow's states and transitions are fetched once and shared by the checks
                // of every action.
                var workflow = vault.WorkflowOperations.GetWorkflowAdmin(this.Workflow.ID);
                StatesAdmin states = workflow.States;
                StateTransitions transitions = workflow.StateTransitions;
                // These hold the IDs seen so far across all actions. A transition or state used by
                // two actions, or twice by one action, is therefore reported as a duplicate.
                List<int> observedTransitions = new List<int>();
                List<int> observedStates = new List<int>();

                foreach (var action in Actions.Where(a => a != null))
                {
                    // An action with neither transitions nor states has no trigger. The failure is
                    // reported, and the rest of that action's checks are skipped.
                    if (action.Transitions.IsNullOrEmpty() && action.States.IsNullOrEmpty())
                    {
                        validationResult.ReportCustomFailure(configuration,
                                     TextResources.CustomFailureTypeConfiguration,
                                     new MFIdentifier("Action"),
                                     string.Format(TextResources.ValidationErrorActionHasNoTrigger,
                                                   action.Type.ToString(), this.Workflow.ToString()),
                                     true);
                        hasErrors = true;
                        continue;
                    }

                    if (!action.Transitions.IsNullOrEmpty())
                    {
                        foreach (var id in action.Transitions)
                        {
                            if (id == null /* resolved transitions shouldn't have null ID's. */)
                            {
                                validationResult.ReportCustomFailure(
                                    configuration,
                                    MFMetadataStructureItem.MFMetadataStructureItemStateTransition,
                                    new MFIdentifier("Transitions"),
                                    string.Format(TextResources.ValidationErrorNullValue, "transitions"),
                                    true);
                                hasErrors = true;
                                continue;
                            }

                            // Searches from the last index down to 1, so an index of 0 afterwards
                            // means no match. For example, with 3 transitions and a match at 2,
                            // the loop stops with index 2.
                            int index = transitions.Count;
                            for (; index > 0; --index)
                            {
                                if (transitions[index].ID == id.ID)
                                {
                                    // Found
                                    break;
                                }
                            }
                            if (index == 0)
                            {
                                // Not found, index is already 0
                                validationResult.StateTransitionNotIn(configuration, id, this.Workflow, false, true);
                                hasErrors = true;
                            }
                            else
                            {
                                // Check for duplicates
                                if (observedTransitions.Contains(id.ID))
                                {
                                    validationResult.ReportCustomFailure(
                                        configuration,
                                        MFMetadataStructureItem.MFMetadataStructureItemStateTransition,
                                        id,
                                        TextResources.ValidationErrorDuplicateTransition,
                                        true);
                                    hasErrors = true;
                                }
                                // Only IDs that were found are recorded, so an unknown ID is
                                // reported as not in the workflow each time, never as a duplicate.
                                observedTransitions.Add(id.ID);
                            }
                        }
                    }

                    if (!action.States.IsNullOrEmpty())
                    {
                        foreach (var id in action.States)
                        {
                            if (id == null /* resolved states shouldn't have null ID's. */)
                            {
                                validationResult.ReportCustomFailure(
                                    configuration,
                                    MFMetadataStructureItem.MFMetadataStructureItemStateTransition,
                                    new MFIdentifier("States"),
                                    string.Format(TextResources.ValidationErrorNullValue, "states"),
                                    true);
                                hasErrors = true;
                                continue;
                            }

                            // Same downward search as for transitions: an index of 0 afterwards
                            // means the state is not in the workflow.
                            int index = states.Count;
                            for (; index > 0; --index)
                            {
                                if (states[index].ID == id.ID)
                                {
                                    // Found
                                    break;
                                }
                            }
                            if (index == 0)
                            {
                                // Not found, index is already 0
                                validationResult.StateNotIn(configuration, id, this.Workflow, false, true);
                                hasErrors = true;
                            }
                            else
                            {
                                // Check for duplicates
                                if (observedStates.Contains(id.ID))
                                {
                                    validationResult.ReportCustomFailure(
                                        configuration,
                                        MFMetadataStructureItem.MFMetadataStructureItemState,
                                        id,
                                        TextResources.ValidationErrorDuplicateState,
                                        true);
                                    hasErrors = true;
                                }
                                observedStates.Add(id.ID);
                            }
                        }
                    }


                    // Version actions must name a level from 1 to Levels.Count, so Level is
                    // one-based. With three levels, 0 and 4 are rejected. Null entries in Levels
                    // still count toward the upper bound.
                    if (action.Type == ActionType.Version && (action.Level < 1 || action.Level > Levels.Count))
                    {
                        validationResult.ReportCustomFailure(
                            configuration,
                            TextResources.CustomFailureTypeConfiguration,
                            "Level",
                            TextResources.ValidationErrorVersionLevelIncorrect,
                            false);
                        hasErrors = true;
                    }
                }
            }
            
            // Inverted so that true means valid.
            return !hasErrors;
        }

    }

    /// <summary>
    /// One part of the version number: its display name, the text or integer property that stores
    /// it, and the value it starts from and is reset to.
    /// </summary>
    [DataContract]
    [CyviRel.VAF.Configuration.JsonConfEditor(NameMember="Name", HelpTextResourceId="VersionControlLite_cVersionLevel")]
    [System.Serializable]
    public class VersionLevel
    {
        [DataMember(Order = 1)]
        [CyviRel.VAF.Configuration.JsonConfEditor(IsRequired = true, HelpTextResourceId="ConfigTextLevelName")]
        public string Name { get; set; }

        [DataMember(Order = 2)]
        [CyviRel.VAF.Configuration.JsonConfEditor(HelpTextResourceId="ConfigTextLevelProperty", Label="Property")]
        [CyviRel.VAF.Configuration.MFPropertyDef(Datatypes = new[] { CyviRelAPI.MFDataType.MFDatatypeText, CyviRelAPI.MFDataType.MFDatatypeInteger })]
        public MFIdentifier PropertyDef { get; set; }

        /// <summary>
        /// InitialValue is an object: the constructor sets the integer 1, and Validate handles both
        /// string and non-string values.
        /// </summary>
        [DataMember(Order = 3)]
        [CyviRel.VAF.Configuration.JsonConfEditor(TypeEditor = "string", HelpTextResourceId = "ConfigTextLevelInitial", Label = "Initial Value", DefaultValue = 1)]
        public object InitialValue { get; set; }

        public VersionLevel()
        {
            this.Name = string.Empty;
            this.InitialValue = 1;
        }

        public ComplianceKit.VersionControl.IVersionIncrementingBehavior Incrementor
        {
            // A new incrementor is built from the initial value's text on each access, so the
            // initial value decides how the level increments. A null InitialValue throws here.
            get { return ComplianceKit.VersionControl.VersionIncrementingBehavior.Factory(this.InitialValue.ToString()); }
        }
    }
}
