/*
 * Holds one versioning scheme from the JSON configuration and uses it to decide which workflow
 * actions apply to an object version and to build, create or update a separate published copy of
 * that object. Fill must run first: it picks WorkflowConfig from the configuration's workflows by
 * ID and derives the published object type, its file capability and the multiselect flag from the
 * vault. GetActions, Validate and the publish methods then read those values. Publishing flows
 * from NewPublishedObjectData, which gathers filtered properties and source files, into
 * CreatePublishedVersion for a new copy or UpdatePublishedVersion for an existing one.
 * GetSinglePublishedVersion and GetMultiPublishedVersions read the links to existing copies, and
 * Validate also fills the published version's supersede and retire ID lists through
 * CheckTransition.
 */
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.Resources;
using CyviRel.ComplianceKit.VersionControl;
using CyviRel.VAF;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.DynamicList;
using CyviRelAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.VersionControlLite
{
    /// <summary>
    /// Serialized with an empty data contract namespace, and only DataMember properties are read
    /// from configuration, in their Order. WorkflowConfig and SinglePublishedVersionIsMultiSelect
    /// therefore carry no stored value and are set at runtime by Fill. The editor lists each scheme
    /// under its Identifier.
    /// </summary>
    [DataContract(Namespace = "")]
    [JsonConfEditor(NameMember = "Identifier", HelpTextResourceId = "VersionControlLite_cVersioningScheme")]
    public class VersioningScheme
    {
        /// <summary>
        /// Built-in properties that are never copied to the published version.
        /// </summary>
        private static int[] noCopyProperties = new int[] { 20, 25, 21, 23, 24, 30, 31, 40, 89, 81, 38, 39, 99 };

        /// <summary>
        /// Built-in properties that are always copied to the published version, regardless of the white/black lists.
        /// </summary>
        private static int[] forceCopyProperties = new int[] { 100, 22 };

        /// <summary>
        /// Unique identifier of the scheme.
        /// </summary>
        [DataMember(Order = 1)]
        [JsonConfEditor(IsRequired = true, HelpTextResourceId = "ConfigTextSchemeIdentifier")]
        public string Identifier { get; set; }

        /// <summary>
        /// Workflow to use in the version. Workflow must have the correct object type assigned.
        /// </summary>
        [DataMember(Order = 2)]
        [MFWorkflow]
        [DynamicListSubscriber(ListName = "vcl_workflows")]
        [JsonConfEditor(TypeEditor = "options", HelpTextResourceId = "ConfigTextSchemeWorkflow")]
        public MFIdentifier Workflow { get; set; }

        /// <summary>
        /// Object type of the version
        /// </summary>
        [DataMember(Order = 3)]
        [MFObjType]
        [JsonConfEditor(HelpTextResourceId = "ConfigTextSchemeObjType", Label = "Object Type")]
        public MFIdentifier ObjType { get; set; }

        /// <summary>
        /// Defines how the properties of the version should be set in each workflow state
        /// </summary>
        public VersioningWorkflow WorkflowConfig { get; set; }

        /// <summary>
        /// When the version is published in this scheme, this property refers to the published version.
        /// The data type can be a single or a multiselect lookup.
        /// </summary>
        [DataMember(Order = 7)]
        [MFPropertyDef(AllowEmpty = true, Datatypes = new MFDataType[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup })]
        [JsonConfEditor(HelpTextResourceId = "ConfigTextSchemeSinglePublishedProperty", 
            Label = "Single Published Version Property", 
            HideWhen = ".parent._children{.key=='PublishedVersion'}._children{.key=='PublishOption' && .value=='MultiObject' }")]
        public MFIdentifier SinglePublishedVersionProperty { get; set; }

        /// <summary>
        /// Same property as in the SingleVersionPublishedProperty, but this property can contain multiple lookups. 
        /// </summary>
        [DataMember(Order = 8)]
        [MFPropertyDef(AllowEmpty = true, Datatypes = new MFDataType[] { MFDataType.MFDatatypeMultiSelectLookup })]
        [JsonConfEditor(HelpTextResourceId = "ConfigTextSchemeMultiPublishedProperty", 
            Label = "Multi Published Versions Property", 
            HideWhen = ".parent._children{.key=='PublishedVersion'}._children{.key=='PublishOption' && .value=='SingleObject'}")]
        public MFIdentifier MultiPublishedVersionsProperty { get; set; }

        /// <summary>
        /// Property that refers to the latest published version.
        /// </summary>
        [DataMember(Order = 9)]
        [MFPropertyDef(AllowEmpty = true, Datatypes = new MFDataType[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup })]
        [JsonConfEditor(HelpTextResourceId = "ConfigTextSchemeLatestVersionProperty",
            Label = "Latest Version Property")]
        public MFIdentifier LatestVersionProperty { get; set; }

        /// <summary>
        /// Is the lookup defined in SinglePublishedVersionProperty a multiselect or single select lookup?
        /// </summary>
        public bool SinglePublishedVersionIsMultiSelect { get; private set; }

        /// <summary>
        /// Configures other versions committed using this scheme
        /// </summary>
        [DataMember(Order = 10)]
        [JsonConfEditor(IsRequired = true, HelpTextResourceId = "ConfigTextSchemePublishedVersion", Label = "Published Version")]
        public PublishedVersionConfiguration PublishedVersion { get; private set; }

        /// <summary>
        /// Collects the workflow actions that fire for this object version. An action matches by
        /// state only when the object has just entered one of its states. It matches by transition
        /// when the state-transition property holds one of its transition IDs. State matches are
        /// appended and transition matches are inserted at the front, so transition-driven actions
        /// come first in the result.
        /// </summary>
        public IEnumerable<ControlAction> GetActions(ObjVerEx cwc)
        {
            List<ControlAction> actions = new List<ControlAction>();
            // -1 means no transition is recorded, and step (2) below is then skipped for every
            // action.
            int objTransition = -1;
            if (cwc.HasProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStateTransition))
            {
                objTransition = cwc.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStateTransition).Value.GetLookupID();
            }
            // WorkflowConfig is assigned by Fill. Each action goes through both checks
            // independently, so one action can appear twice in the result when a single save both
            // enters a listed state and uses a listed transition.
            foreach (ControlAction action in WorkflowConfig.Actions)
            {
                // (1) check state change
                if (!action.States.IsNullOrEmpty())
                {
                    // Re-saving an object that stays in the same state does not retrigger
                    // state-bound actions. A first version, whose PreviousVersion is null, counts
                    // as entering its state.
                    if (cwc.PreviousVersion == null || cwc.State != cwc.PreviousVersion.State)
                    {
                        if (action.States.Exists(s => s.ID == cwc.State))
                        {
                            actions.Add(action);
                        }
                    }
                }
                // (2) check transition
                if (objTransition != -1 && !action.Transitions.IsNullOrEmpty())
                {
                    if (action.Transitions.Exists(t => t.ID == objTransition))
                    {
                        // Index 0 puts this transition match ahead of every match collected so
                        // far, so later transition matches also land ahead of earlier ones.
                        actions.Insert(0, action);
                    }
                }
            }
            // A result of exactly two actions with a Demote first is rejected. Example: action A
            // is Demote on transition 12 and action B is bound to state 5. Saving through
            // transition 12 into state 5 gives [A, B] and throws DemoteConfigError. One Demote
            // action listing both state 5 and transition 12 gives [A, A] and throws as well.
            if (actions.Count == 2 && actions.First().Type == ActionType.Demote)
            {
                throw new Exception(TextResources.DemoteConfigError);
            }
            return actions;
        }

        /// <summary>
        /// Returns linked published version in the single version published property or null if none is linked.
        /// If several are linked, returns the one flagged as single version published, or the first one.
        /// </summary>
        internal ObjVerEx GetSinglePublishedVersion(ObjVerEx cwc)
        {
            // PublishOption is tested as a bit set. Without the SingleObject bit no single copy is
            // looked up, even if the property holds links.
            if ((PublishedVersion.PublishOption & PublishOptionType.SingleObject) == 0)
            {
                return null;
            }
            List<ObjVerEx> refs = cwc.GetDirectReferences(SinglePublishedVersionProperty.ID, false, true);
            // One link is returned as is, and no links give null. More than one link is possible
            // because the property may be a multiselect lookup.
            if (refs.Count == 1)
            {
                return refs[0];
            }
            else if (refs.Count == 0)
            {
                return null;
            }
            else
            {
                // With several links, the IsSingleVersionPublished flag picks the copy when that
                // property is resolved in the vault. Find returns null if none of the linked
                // objects carries the flag, so null can come back even with links present. Without
                // the property, the first link wins.
                if (VersionControl.Property.IsSingleVersionPublished.IsResolved)
                {
                    return refs.Find(rv => rv.HasPropertyFlag(VersionControl.Property.IsSingleVersionPublished, false));
                }
                else
                {
                    return refs[0]; // First
                }
            }
        }

        /// <summary>
        /// Returns published versions linked in the multi version published property or an empty list if none is linked.
        /// </summary>
        internal List<ObjVerEx> GetMultiPublishedVersions(ObjVerEx cwc)
        {
            // Without the MultiObject bit an empty list is returned rather than null, so callers
            // can iterate the result directly.
            if ((PublishedVersion.PublishOption & PublishOptionType.MultiObject) == 0)
            {
                return new List<ObjVerEx>();
            }
            return cwc.GetDirectReferences(MultiPublishedVersionsProperty.ID, false, true);
        }

        /// <summary>
        /// Copy the properties of the current version, except the published version properties, excluded properties and
        /// properties filtered out by the white/black list.
        /// Set class, workflow and state when configured.
        /// Set IsRecord flag, Published from property and Original property with lookup to the current version.
        /// </summary>
        internal void NewPublishedObjectData(ObjVerEx cwc, int userID, out SourceObjectFiles sourceFiles, out MFPropertyValuesBuilder props)
        {
            // props starts empty and receives only the values that survive the filters below.
            // After them come the class, workflow, record and single-file flags and the two
            // lookups back to cwc.
            props = new MFPropertyValuesBuilder(cwc.Vault);

            // cwc.Properties is indexed from 1, hence i + 1 while i runs over Count entries.
            for (int i = 0; i < cwc.Properties.Count; i++)
            {
                int id = cwc.Properties[i + 1].PropertyDef;
                // These three nested checks skip the scheme's own link properties (single, multi
                // and latest), so a copy never carries links to published versions. An unset or
                // unresolved link property disables its check instead of being compared by ID.
                if (SinglePublishedVersionProperty.IsNullOrUnresolved() || id != SinglePublishedVersionProperty.ID)
                {
                    if (MultiPublishedVersionsProperty.IsNullOrUnresolved() || id != MultiPublishedVersionsProperty.ID)
                    {
                        if (LatestVersionProperty.IsNullOrUnresolved() || id != LatestVersionProperty.ID)
                        {
                            // OriginalProperty and PublishedFromProperty are set explicitly
                            // further down, and IsVersionControlled and the noCopyProperties IDs
                            // are never carried over. These exclusions are tested before
                            // forceCopyProperties, so they take precedence over it.
                            if (id != (int)PublishedVersion.OriginalProperty
                                && id != (int)PublishedVersion.PublishedFromProperty
                                && id != (int)VersionControl.Property.IsVersionControlled
                                && !noCopyProperties.Contains(id))
                            {
                                // Check white/black list, if forcecopy then always copy
                                if ((PublishedVersion.WhiteListProperties.IsNullOrEmpty() || forceCopyProperties.Contains(id) || PublishedVersion.WhiteListProperties.FindIndex(p => p.ID == id) >= 0)
                                 && (PublishedVersion.BlackListProperties.IsNullOrEmpty() || PublishedVersion.BlackListProperties.FindIndex(p => p.ID == id) < 0 || forceCopyProperties.Contains(id)))
                                {
                                    // The white list admits only listed IDs plus
                                    // forceCopyProperties, and the black list admits everything
                                    // except listed IDs unless they are forced. Example: with
                                    // white list {1050}, 1050 and forced IDs are copied but 1051
                                    // is not. With black list {1050} and an empty white list, 1051
                                    // is copied and 1050 is not. With both lists empty, every
                                    // property that passed the earlier filters is copied.
                                    props.Values.SetProperty(cwc.Properties[i + 1]); // Includes Title & Name or Number
                                }
                            }
                        }
                    }
                }
            }
            // Create based on objtype. Class is not set if not configured.
            if (!MFIdentifier.IsNullOrEmpty(PublishedVersion.Class))
            {
                // Class is set only when PublishedVersion.Class is configured; otherwise props
                // keeps only what was copied above.
                props.SetClass(PublishedVersion.Class);
            }
            if (!MFIdentifier.IsNullOrEmpty(PublishedVersion.Workflow))
            {
                // An unresolved State is passed as null, so only the workflow is fixed here and
                // SetWorkflowState decides the state.
                props.SetWorkflowState(PublishedVersion.Workflow, MFIdentifier.IsNullOrUnresolved(PublishedVersion.State) ? null : PublishedVersion.State);
            }
            props.Add(VersionControl.Property.IsRecord, MFDataType.MFDatatypeBoolean, true);
            // Original points at this exact version of cwc (type, ID and version number).
            // PublishedFromProperty below gets a plain lookup by object ID only.
            Lookup originalLookup = new Lookup()
            {
                ObjectType = cwc.Type,
                Item = cwc.ID,
                Version = cwc.Version
            };
            TypedValue originalLookupValue = new TypedValue();
            originalLookupValue.SetValueToLookup(originalLookup);

            props.Add(PublishedVersion.PublishedFromProperty, MFDataType.MFDatatypeLookup, cwc.ID);
            props.Add(PublishedVersion.OriginalProperty, originalLookupValue);
            // Files are gathered before the CanHaveFiles check. A source with any file fails when
            // the published type cannot hold files, while a source with no files passes either
            // way.
            sourceFiles = MFFileHelper.ObjectFilesToSourceFiles(cwc.Vault, cwc);
            if (sourceFiles.Count > 0 && !PublishedVersion.CanHaveFiles)
            {
                throw new Exception(TextResources.CantHaveFiles);
            }
            // The copy is single-file only when the source is single-file and the published type
            // is a document type that can hold files. A single-file source published to any other
            // type gets the flag false.
            bool isSingleFile = cwc.Info.SingleFile && PublishedVersion.CanHaveFiles && PublishedVersion.ObjType == (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument;
            // CreatePublishedVersion and UpdatePublishedVersion read this flag back with HasFlag
            // to choose how files are handled.
            props.Add((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFileObject, MFDataType.MFDatatypeBoolean, isSingleFile);
            props.Add((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy, MFDataType.MFDatatypeLookup, userID);
        }

        /// <summary>
        /// Create the new object
        /// </summary>
        public ObjVerEx CreatePublishedVersion(Vault vault, PropertyValues propertyValues, SourceObjectFiles sourceFiles, int userID)
        {
            // Reads back the single-file flag that NewPublishedObjectData added, defaulting to
            // false when it is absent.
            bool isSingleFile = propertyValues.HasFlag((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFileObject, false);
            // Create the new object version, left checked out
            var newPV = new ObjVerEx(vault, vault.ObjectOperations.CreateNewObjectEx(PublishedVersion.ObjType, propertyValues, sourceFiles, isSingleFile, false, null));
            // Created-by and modified-by are both set to userID before SaveProperties writes them.
            newPV.SetModifiedBy(userID);
            newPV.SetCreatedBy(userID);
            newPV.SaveProperties();

            return newPV;
        }

        /// <summary>
        /// Update the published version
        /// </summary>
        public ObjVerEx UpdatePublishedVersion(Vault vault, ObjVerEx pv, PropertyValues propertyValues, SourceObjectFiles sourceFiles, int userID)
        {
            bool isSingleFile = propertyValues.HasFlag((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFileObject, false);

            try
            {
                // A failed checkout is rethrown with the published version's title in the message
                // and the original exception as the inner one.
                pv.CheckOut();
            }
            catch (Exception e)
            {
                throw new Exception(string.Format(TextResources.PublishedVersionAccessDenied, pv.Title), e);
            }

            // Replace the property values
            pv.Properties.CloneFrom(propertyValues);
            // pv.Info describes the stored object, so this compares its current file mode with the
            // flag that now comes from propertyValues.
            if (pv.Info.SingleFile != isSingleFile)
            {
                // Single file flag changed, save it before replacing the files.
                pv.Properties.SetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFileObject, MFDataType.MFDatatypeBoolean, isSingleFile);
                pv.SaveProperties();
            }
            pv.ReplaceFiles(sourceFiles);
            // Rename the single file if its title or extension differs from the source.
            if (isSingleFile)
            {
                // File indexes start at 1, and in single-file mode the one file sits at index 1 in
                // both sourceFiles and pv. RenameFile is only called when the title or extension
                // differs.
                if (sourceFiles[1].Title != pv.Info.Files[1].Title
                 || sourceFiles[1].Extension != pv.Info.Files[1].Extension)
                {
                    vault.ObjectFileOperations.RenameFile(pv.ObjVer, pv.Info.Files[1].FileVer, sourceFiles[1].Title, sourceFiles[1].Extension, true);
                }
            }
            pv.SaveProperties();
            return pv;
        }

        internal PropertyValue GetInitialVersionValue(ObjVerEx objVerEx, VersionLevel level)
        {
            // Resolving the level's property definition first lets the int cast below yield its
            // numeric ID. InitialValue is then converted to that property's data type. Example: a
            // level whose property is an integer and whose InitialValue is 1 yields a
            // PropertyValue holding integer 1 for that property.
            level.PropertyDef.Resolve(objVerEx.Vault, typeof(PropertyDef), false);
            PropertyDef propDef = objVerEx.Vault.PropertyDefOperations.GetPropertyDef((int)level.PropertyDef);
            // Set the initial value based on the property's data type
            PropertyValue initialValue = new PropertyValue();
            initialValue.PropertyDef = (int)level.PropertyDef;
            initialValue.Value.SetValue(propDef.DataType, level.InitialValue);
            return initialValue;
        }

        public bool UpdateVersionLabel(ObjVerEx objVerEx)
        {
            // The label is rebuilt by joining each level's property text with dots, in
            // WorkflowConfig.Levels order, so levels 2 and 1 give "2.1". The method writes the
            // label and returns true when the stored label differs or is empty. An empty stored
            // label is therefore rewritten even when the computed one is also empty. False means
            // nothing changed.
            string versionLabel = objVerEx.GetPropertyText(VersionControl.Property.VersionLabel);
            string calculatedLabel = string.Join(".", WorkflowConfig.Levels.Select(l => objVerEx.GetPropertyText(l.PropertyDef)).ToArray());
            if ((calculatedLabel != versionLabel) || string.IsNullOrEmpty(versionLabel))
            {
                objVerEx.SetProperty(VersionControl.Property.VersionLabel, MFDataType.MFDatatypeText, calculatedLabel);
                return true;
            }
            return false;
        }

        internal void Fill(Vault vault, VersionControlLiteConfiguration conf)
        {
            // Without a resolved scheme workflow, Fill returns early and leaves WorkflowConfig and
            // all derived published-version values as they were.
            if (Workflow.IsNullOrUnresolved())
            {
                return;
            }
            // Matching is by workflow ID only, and the first definition with that ID wins.
            WorkflowConfig = conf.Workflows.Find(w => w.Workflow.ID == Workflow.ID);
            if (WorkflowConfig == null)
            {
                // Instead of showing validation error, just create an empty workflow definition.
                WorkflowConfig = new VersioningWorkflow();
            }
            try
            {
                // With a class configured, the published object type and whether it can hold files
                // come from that class in the vault. Otherwise the scheme's ObjType is reused and
                // CanHaveFiles is not set here.
                if (!PublishedVersion.Class.IsNullOrUnresolved())
                {
                    PublishedVersion.ObjType = vault.ClassOperations.GetObjectClass(PublishedVersion.Class).ObjectType;
                    PublishedVersion.CanHaveFiles = vault.ObjectTypeOperations.GetObjectType(PublishedVersion.ObjType).CanHaveFiles;
                }
                else
                {
                    PublishedVersion.ObjType = (int)ObjType;
                }
            }
            catch (Exception)
            {

            }

            // Check whether the single published property is a multiselect lookup
            try
            {
                // SinglePublishedVersionIsMultiSelect keeps its current value when the property is
                // unset or unresolved.
                if (!SinglePublishedVersionProperty.IsNullOrUnresolved())
                {
                    var propertyDef = vault.PropertyDefOperations.GetPropertyDef(SinglePublishedVersionProperty);
                    SinglePublishedVersionIsMultiSelect = propertyDef.DataType == CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Perform some runtime validation to avoid the most trivial mistakes in the configuration.
        /// e.g. object type of the workflow must be same as wfobjtype, etc. Most of these validations are
        /// done in the configuration based on the datatype, but these are for configurations where property def
        /// datatypes don't have ways to define valuelists.
        /// </summary>
        public bool Validate(Vault vault, IConfiguration configuration, ValidationResultBase validationResult, List<int> configuredWorkflowIDs)
        {
            // The checks run one after another without returning early, so one call reports every
            // problem found. The result is true only if no check set failed.
            bool failed = false;
            if (!Workflow.IsNullOrUnresolved())
            {
                // A scheme workflow must also appear in configuredWorkflowIDs.
                if (!configuredWorkflowIDs.Contains(Workflow.ID))
                {
                    validationResult.ReportCustomFailure(configuration,
                        MFMetadataStructureItem.MFMetadataStructureItemWorkflow,
                        Workflow.ToString(),
                        string.Format(TextResources.ValidationErrorSchemesWorkflowMustBeConfigured, Identifier),
                        true);
                    failed = true;
                }

                if (!ObjType.IsNullOrUnresolved())
                {
                    // The workflow's class must belong to the scheme's object type
                    Workflow wf = vault.WorkflowOperations.GetWorkflowAdmin(Workflow.ID).Workflow;
                    int wfClassId = wf.ObjectClass;
                    // A workflow class of -3 is not compared. Any other class is loaded and its
                    // object type must equal the scheme's ObjType.
                    if (wfClassId != -3)
                    {
                        ObjectClass wfClass = vault.ClassOperations.GetObjectClass(wfClassId);
                        if (wfClass.ObjectType != ObjType.ID)
                        {
                            validationResult.ReportCustomFailure(configuration,
                                            MFMetadataStructureItem.MFMetadataStructureItemWorkflow,
                                            Workflow,
                                            string.Format(TextResources.ValidationErrorWorkflowObjectTypeMismatch, wf.Name, Identifier, wfClass.Name));
                        }
                    }
                }
            }
            // Every remaining check needs PublishedVersion. When it is null, only the workflow
            // checks above have run.
            if (PublishedVersion != null)
            {

                // Check required properties.
                if ((PublishedVersion.PublishOption & PublishOptionType.SingleObject) != 0 && SinglePublishedVersionProperty.IsNullOrUnresolved())
                {
                    // Each PublishOption bit that is set requires its own link property to be
                    // configured.
                    validationResult.ReportCustomFailure(configuration,
                        MFMetadataStructureItem.MFMetadataStructureItemPropertyDef,
                        "SinglePublishedVersionProperty",
                        string.Format(TextResources.ValidationErrorSchemeRequiresDefined, Identifier, "SinglePublishedProperty"));
                    failed = true;
                }
                if ((PublishedVersion.PublishOption & PublishOptionType.MultiObject) != 0 && MultiPublishedVersionsProperty.IsNullOrUnresolved())
                {
                    validationResult.ReportCustomFailure(configuration,
                        MFMetadataStructureItem.MFMetadataStructureItemPropertyDef,
                        "MultiPublishedVersionsProperty",
                        string.Format(TextResources.ValidationErrorSchemeRequiresDefined, Identifier, "MultiPublishedVersionsProperty"));
                    failed = true;
                }
                // When both options are on, one property cannot serve as both the single and the
                // multi link.
                if (PublishedVersion.PublishOption == PublishOptionType.SingleAndMulti && !SinglePublishedVersionProperty.IsNullOrUnresolved() && !MultiPublishedVersionsProperty.IsNullOrUnresolved()
                 && SinglePublishedVersionProperty.ID == MultiPublishedVersionsProperty.ID)
                {
                    validationResult.ReportCustomFailure(configuration,
                        MFMetadataStructureItem.MFMetadataStructureItemPropertyDef,
                        SinglePublishedVersionProperty,
                        string.Format(TextResources.ValidationErrorSamePublishedVersionProperties, Identifier));
                    failed = true;
                }

                // Published version properties must refer to the published version's object type.
                if (!ObjType.IsNullOrUnresolved() && !SinglePublishedVersionProperty.IsNullOrUnresolved() && PublishedVersion.ObjType >= 0
                    && vault.PropertyDefOperations.GetPropertyDef(SinglePublishedVersionProperty).ValueList != PublishedVersion.ObjType)
                {
                    // Each link property must be a lookup over the published version's object
                    // type, and the failure is reported against the scheme's ObjType. The check is
                    // skipped while PublishedVersion.ObjType is negative.
                    validationResult.PropertyDefWrongValueList(configuration, SinglePublishedVersionProperty, ObjType, true, true);
                    failed = true;
                }
                if (!ObjType.IsNullOrUnresolved() && !MultiPublishedVersionsProperty.IsNullOrUnresolved() && PublishedVersion.ObjType >= 0
                    && vault.PropertyDefOperations.GetPropertyDef(MultiPublishedVersionsProperty).ValueList != PublishedVersion.ObjType)
                {
                    validationResult.PropertyDefWrongValueList(configuration, MultiPublishedVersionsProperty, ObjType, true, true);
                    failed = true;
                }
                if (!ObjType.IsNullOrUnresolved() && !LatestVersionProperty.IsNullOrUnresolved() && PublishedVersion.ObjType >= 0
                    && vault.PropertyDefOperations.GetPropertyDef(LatestVersionProperty).ValueList != PublishedVersion.ObjType)
                {
                    validationResult.PropertyDefWrongValueList(configuration, LatestVersionProperty, ObjType, true, true);
                    failed = true;
                }
                // The latest-version link must be a separate property from both published-version
                // links.
                if (!LatestVersionProperty.IsNullOrUnresolved())
                {
                    if ((!SinglePublishedVersionProperty.IsNullOrUnresolved() && LatestVersionProperty.ID == SinglePublishedVersionProperty.ID)
                     || (!MultiPublishedVersionsProperty.IsNullOrUnresolved() && LatestVersionProperty.ID == MultiPublishedVersionsProperty.ID))
                    {
                        validationResult.ReportCustomFailure(configuration,
                            MFMetadataStructureItem.MFMetadataStructureItemPropertyDef,
                            LatestVersionProperty,
                            string.Format(TextResources.ValidationErrorLatestMustBeSeparateProperty, Identifier));
                        failed = true;
                    }
                }
                if (!PublishedVersion.Class.IsNullOrUnresolved() && !PublishedVersion.CanHaveFiles && ObjType.ID == (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument)
                {
                    validationResult.ReportCustomFailure(configuration, MFMetadataStructureItem.MFMetadataStructureItemClass, PublishedVersion.Class, TextResources.ValidationErrorCantHaveFiles);
                }

                // Original and PublishedFrom point back at the source object, so their value lists
                // must match the scheme's ObjType, not the published type.
                if (!PublishedVersion.OriginalProperty.IsNullOrUnresolved() && !ObjType.IsNullOrUnresolved() 
                    && vault.PropertyDefOperations.GetPropertyDef(PublishedVersion.OriginalProperty).ValueList != (int)ObjType)
                {
                    validationResult.PropertyDefWrongValueList(configuration, PublishedVersion.OriginalProperty, ObjType, true, true);
                    failed = true;
                }
                if (!PublishedVersion.PublishedFromProperty.IsNullOrUnresolved() && !ObjType.IsNullOrUnresolved()
                    && vault.PropertyDefOperations.GetPropertyDef(PublishedVersion.PublishedFromProperty).ValueList != (int)ObjType)
                {
                    validationResult.PropertyDefWrongValueList(configuration, PublishedVersion.PublishedFromProperty, ObjType, true, true);
                    failed = true;
                }
                if (!PublishedVersion.PublishedFromProperty.IsNullOrUnresolved() && !PublishedVersion.OriginalProperty.IsNullOrUnresolved() && PublishedVersion.PublishedFromProperty.ID == PublishedVersion.OriginalProperty.ID)
                {
                    validationResult.ReportCustomFailure(configuration,
                        MFMetadataStructureItem.MFMetadataStructureItemPropertyDef,
                        PublishedVersion.PublishedFromProperty,
                        TextResources.ValidationErrorSameProperties);
                }
                // State, supersede and retire transitions all belong to the published workflow, so
                // setting any of them without that workflow is an error.
                if (MFIdentifier.IsNullOrEmpty(PublishedVersion.Workflow))
                {
                    if (!MFIdentifier.IsNullOrEmpty(PublishedVersion.State) || !PublishedVersion.SupersedeTransitions.IsNullOrEmpty() || !PublishedVersion.RetireTransitions.IsNullOrEmpty())
                    {
                        validationResult.ReportCustomFailure(configuration,
                            MFMetadataStructureItem.MFMetadataStructureItemWorkflow,
                            "Workflow",
                            string.Format(TextResources.ValidationErrorWorkflowRequired, Identifier),
                            true);
                        failed = true;
                    }
                }
                if (!PublishedVersion.Workflow.IsNullOrUnresolved())
                {
                    // Check workflow
                    WorkflowAdmin wfAdmin = vault.WorkflowOperations.GetWorkflowAdmin(PublishedVersion.Workflow);
                    // check state, supersede and retire only when workflow is set
                    if (!PublishedVersion.State.IsNullOrUnresolved())
                    {
                        // The configured state must be one of the published workflow's states,
                        // found by a linear search over wfAdmin.States.
                        var states = wfAdmin.States;
                        bool found = false;
                        foreach (StateAdmin state in states)
                        {
                            if (state.ID == PublishedVersion.State.ID)
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            validationResult.StateNotIn(configuration, PublishedVersion.State, PublishedVersion.Workflow, true, true);
                            failed = true;
                        }
                    }
                    if (!PublishedVersion.SupersedeTransitions.IsNullOrEmpty())
                    {
                        // CheckTransition validates the list and fills
                        // PublishedVersion.supersedeIDs with (transition ID, from-state ID) pairs,
                        // and the retire list is handled the same way below.
                        CheckTransition(configuration, PublishedVersion.SupersedeTransitions, out PublishedVersion.supersedeIDs, wfAdmin, "SupersedeTransitions", validationResult, ref failed);
                    }
                    if (!PublishedVersion.RetireTransitions.IsNullOrEmpty())
                    {
                        CheckTransition(configuration, PublishedVersion.RetireTransitions, out PublishedVersion.retireIDs, wfAdmin, "RetireTransitions", validationResult, ref failed);
                        // Retire transitions are reported when WorkflowConfig holds no action of
                        // type Retire.
                        if (WorkflowConfig != null)
                        {
                            if (!WorkflowConfig.Actions.Any(a => a.Type == ActionType.Retire))
                            {
                                validationResult.ReportCustomFailure(configuration,
                                    MFMetadataStructureItem.MFMetadataStructureItemLogicalWorkflowState,
                                    "RetireTransitions",
                                    string.Format(TextResources.ValidationErrorRetireTransitionsWithoutAction, Identifier));
                            }
                        }
                    }
                    // With a published class, a class-bound workflow must be bound to that very
                    // class. Without one, the workflow's class must belong to the published object
                    // type that Fill derived.
                    if (!PublishedVersion.Class.IsNullOrUnresolved())
                    {
                        if (wfAdmin.Workflow != null)
                        {
                            int wfClassId = wfAdmin.Workflow.ObjectClass;
                            if (wfClassId != -3 && wfClassId != PublishedVersion.Class.ID)
                            {
                                ObjectClass wfClass = vault.ClassOperations.GetObjectClass(wfClassId);
                                validationResult.ReportCustomFailure(configuration,
                                                MFMetadataStructureItem.MFMetadataStructureItemWorkflow,
                                                Workflow,
                                                string.Format(TextResources.ValidationErrorPVWorkflowClassMismatch, wfAdmin.Workflow.Name, Identifier, wfClass.Name));
                            }
                        }
                    }
                    else
                    {
                        int wfClassId = wfAdmin.Workflow.ObjectClass;
                        if (wfClassId != -3)
                        {
                            ObjectClass wfClass = vault.ClassOperations.GetObjectClass(wfClassId);
                            if (wfClass.ObjectType != PublishedVersion.ObjType)
                            {
                                validationResult.ReportCustomFailure(configuration,
                                                MFMetadataStructureItem.MFMetadataStructureItemWorkflow,
                                                Workflow,
                                                string.Format(TextResources.ValidationErrorPVWorkflowObjectTypeMismatch, wfAdmin.Workflow.Name, Identifier, wfClass.Name));
                            }
                        }
                    }
                }
                // If both lists were set, NewPublishedObjectData would copy only white-listed IDs
                // that are also not black-listed, apart from forced IDs.
                if (!PublishedVersion.WhiteListProperties.IsNullOrEmpty() && !PublishedVersion.BlackListProperties.IsNullOrEmpty())
                {
                    validationResult.ReportCustomFailure(configuration,
                        TextResources.CustomFailureTypeConfiguration,
                        "BlackListProperties",
                        string.Format(TextResources.ValidationErrorBlackAndWhiteListDefined, Identifier));
                    failed = true;
                }
                // NewPublishedObjectData reads p.ID for every list entry while matching, so a null
                // entry would throw there.
                if (!PublishedVersion.WhiteListProperties.IsNullOrEmpty() && PublishedVersion.WhiteListProperties.Contains(null))
                {
                    validationResult.ReportCustomFailure(configuration,
                        MFMetadataStructureItem.MFMetadataStructureItemPropertyDef,
                        "WhiteListProperties",
                        string.Format(TextResources.ValidationErrorNullValue, "properties"), true)
                        ;
                    failed = true;
                }
                if (!PublishedVersion.BlackListProperties.IsNullOrEmpty() && PublishedVersion.BlackListProperties.Contains(null))
                {
                    validationResult.ReportCustomFailure(configuration,
                        MFMetadataStructureItem.MFMetadataStructureItemPropertyDef,
                        "BlackListProperties",
                        string.Format(TextResources.ValidationErrorNullValue, "properties"),
                        true);
                    failed = true;
                }
            }
            return !failed;
        }

        /// <summary>
        /// Verify that states referenced by transitions are found and the same state is not referenced by multiple transitions.
        /// </summary>
        private void CheckTransition(IConfiguration configuration,
            List<MFIdentifier> transitionList,
            out List<Tuple<int, int>> idList,
            WorkflowAdmin workflowAdmin,
            string reference,
            ValidationResultBase validationResult,
            ref bool failed)
        {
            // idList is created fresh, so each call replaces the target list. It receives one
            // (transition ID, from-state ID) pair for every non-null, resolved transition,
            // duplicates included.
            idList = new List<Tuple<int, int>>();
            foreach (var transitionMFID in transitionList)
            {
                if (transitionMFID == null)
                {
                    validationResult.ReportCustomFailure(configuration,
                                    MFMetadataStructureItem.MFMetadataStructureItemLogicalWorkflowState,
                                    reference,
                                    string.Format(TextResources.ValidationErrorNullValue, "transitions"),
                                    true);
                    failed = true;
                    continue;
                }
                // Unresolved transitions are skipped without a report and are left out of idList.
                if (!transitionMFID.IsResolved)
                {
                    continue;
                }
                // A transition not found in the workflow maps to from-state 0, so two such
                // transitions count as sharing a from-state.
                int state = FindFromStateIdOfTransition(workflowAdmin.StateTransitions, transitionMFID.ID);
                // Two transitions that leave the same state conflict. Example: T1 and T2 both
                // start from state 7, so (T1, 7) is added, then T2 is reported and (T2, 7) is
                // still added.
                if (idList.Exists(ot => ot.Item2 == state))
                {
                    // The name falls back to the ID when the workflow has no state with that ID,
                    // as for from-state 0.
                    string stateName = "(ID " + state.ToString() + ")";
                    foreach (StateAdmin adminState in workflowAdmin.States)
                    {
                        if (adminState.ID == state)
                        {
                            stateName = "\"" + adminState.Name + "\"";
                        }
                    }
                    validationResult.ReportCustomFailure(configuration,
                                    MFMetadataStructureItem.MFMetadataStructureItemLogicalWorkflowState,
                                    transitionMFID,
                                    string.Format(TextResources.ValidationErrorDuplicateFromState, stateName),
                                    true);
                    failed = true;
                }
                idList.Add(new Tuple<int, int>(transitionMFID.ID, state));
            }
        }

        private int FindFromStateIdOfTransition(StateTransitions transitions, int transitionId)
        {
            // StateTransitions is indexed from 1 through Count, and the first transition with the
            // given ID wins.
            for (int t = 1; t <= transitions.Count; t++)
            {
                if (transitions[t].ID == transitionId)
                {
                    return transitions[t].FromState;
                }
            }
            // 0 is new state
            return 0;
        }
    }
}
