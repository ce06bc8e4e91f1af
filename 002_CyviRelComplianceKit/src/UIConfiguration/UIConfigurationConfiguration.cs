/*
 * Defines data-contract classes that hold UI rules for a compliance kit, each member marked with
 * an explicit serialization order and with JsonConfEditor and MF attributes that shape how the
 * admin editor shows and validates it. Four rule classes each carry a required Name and lists of
 * identifiers that scope the rule by view and object types. Each rule also has a Hide flag that
 * its constructor sets to true. UIConfigurationConfiguration builds on
 * ComplianceKitBasicConfiguration and adds class lists, calendar event types and a nested
 * related-object rules section. No logic runs here beyond constructor defaults.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using CyviRel.VAF.Configuration;
using CyviRelAPI;


namespace CyviRel.ComplianceKit.UIConfiguration
{
    /// <summary>
    /// Rule scoped by view, main object type, its parent type, related object type and lookup
    /// property, with flags for which relationship directions match. Members with EmitDefaultValue
    /// = false are left out of serialized output while their lists are null.
    /// </summary>
    [DataContract]
    [JsonConfEditor(NameMember = "Name")]
    public class RelationshipRule
    {
        [DataMember(Order = 1), JsonConfEditor(IsRequired = true, HelpTextResourceId = "UIConfigRelObjRuleName")]
        public string Name { get; set; }
        [DataMember(Order = 2, EmitDefaultValue = false), JsonConfEditor(HelpTextResourceId = "UIConfigRelObjRuleView"), MFView(AllowEmpty = true)]
        public List<MFIdentifier> View { get; set; }
        [DataMember(Order = 3, EmitDefaultValue = false), JsonConfEditor(HelpTextResourceId = "UIConfigRelObjRuleMainObjectType", Label = "Main Object Type"), MFObjType(AllowEmpty = true)]
        public List<MFIdentifier> MainObjectType { get; set; }
        [DataMember(Order = 4, EmitDefaultValue = false), JsonConfEditor(HelpTextResourceId = "UIConfigRelObjRuleParentOfMainObjectType", Label = "Parent of Main Object Type"), MFObjType(AllowEmpty = true)]
        public List<MFIdentifier> ParentOfMainObjectType { get; set; }
        [DataMember(Order = 5, EmitDefaultValue = false), JsonConfEditor(HelpTextResourceId = "UIConfigRelObjRuleRelatedObjectType", Label = "Related Object Type"), MFObjType(AllowEmpty = true)]
        public List<MFIdentifier> RelatedObjectType { get; set; }
        /// <summary>
        /// The editor offers only single-select and multi-select lookup properties here, since only
        /// lookups can point at related objects.
        /// </summary>
        [DataMember(Order = 6, EmitDefaultValue = false), JsonConfEditor(HelpTextResourceId = "UIConfigRelObjRulePropertyDef"), MFPropertyDef(Datatypes = new MFDataType[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup }, AllowEmpty = true)]
        public List<MFIdentifier> PropertyDef { get; set; }
        [DataMember(Order = 7), JsonConfEditor(DefaultValue = true, HelpTextResourceId = "UIConfigRelObjRuleMatchFromRelationships", Label = "Match From Relationships")]
        public bool MatchFromRelationships { get; set; }
        [DataMember(Order = 8), JsonConfEditor(DefaultValue = true, HelpTextResourceId = "UIConfigRelObjRuleMatchToRelationships", Label = "Match To Relationships")]
        public bool MatchToRelationships { get; set; }
        /// <summary>
        /// No constructor assignment is needed, because a bool starts as false, which matches the
        /// editor default.
        /// </summary>
        [DataMember(Order = 9), JsonConfEditor(DefaultValue = false, HelpTextResourceId = "UIConfigRelObjRuleMatchRecursiveRelatedObjectOnly", Label = "Match Recursive Related Object Only")]
        public bool MatchRecursiveRelatedObjectOnly { get; set; }
        [DataMember(Order = 10), JsonConfEditor(DefaultValue = true, HelpTextResourceId = "UIConfigRelObjRuleHide", Label = "Hide Relationship")]
        public bool HideRelationship { get; set; }
        /// <summary>
        /// Sets the same values the JsonConfEditor DefaultValue entries declare, so a rule created
        /// in code matches one created in the editor. MatchRecursiveRelatedObjectOnly stays false.
        /// </summary>
        public RelationshipRule()
        {
            MatchFromRelationships = true;
            MatchToRelationships = true;
            HideRelationship = true;
        }
    }

    /// <summary>
    /// Rule scoped like RelationshipRule but without the property filter or match flags. Unlike its
    /// neighbours, ParentOfMainObjectType has no EmitDefaultValue = false, so a null list is still
    /// written out.
    /// </summary>
    [DataContract]
    [JsonConfEditor(NameMember = "Name")]
    public class SubObjectLinkRule
    {
        [DataMember(Order = 1), JsonConfEditor(IsRequired = true, HelpTextResourceId = "UIConfigRelObjRuleName")]
        public string Name { get; set; }
        [DataMember(Order = 2, EmitDefaultValue = false), JsonConfEditor(HelpTextResourceId = "UIConfigRelObjRuleView"), MFView(AllowEmpty = true)]
        public List<MFIdentifier> View { get; set; }
        [DataMember(Order = 3, EmitDefaultValue = false), JsonConfEditor(HelpTextResourceId = "UIConfigRelObjRuleMainObjectType", Label = "Main Object Type"), MFObjType(AllowEmpty = true)]
        public List<MFIdentifier> MainObjectType { get; set; }
        [DataMember(Order = 4), JsonConfEditor(HelpTextResourceId = "UIConfigRelObjRuleParentOfMainObjectType", Label = "Parent of Main Object Type"), MFObjType(AllowEmpty = true)]
        public List<MFIdentifier> ParentOfMainObjectType { get; set; }
        [DataMember(Order = 5, EmitDefaultValue = false), JsonConfEditor(HelpTextResourceId = "UIConfigRelObjRuleRelatedObjectType", Label = "Related Object Type"), MFObjType(AllowEmpty = true)]
        public List<MFIdentifier> RelatedObjectType { get; set; }
        /// <summary>
        /// Order jumps from 5 to 10; DataMember Order only ranks members against each other, so the
        /// gap changes nothing in output.
        /// </summary>
        [DataMember(Order = 10), JsonConfEditor(DefaultValue = true, HelpTextResourceId = "UIConfigRelObjRuleHide", Label = "Hide Link")]
        public bool HideLink { get; set; }
        public SubObjectLinkRule()
        {
            // Matches the editor DefaultValue of true, so new link rules hide by default.
            HideLink = true;
        }
    }

    /// <summary>
    /// Rule scoped by view, main object type, a lookup property on the main object and related
    /// object type. Only View drops null values from output; the other lists are always serialized.
    /// </summary>
    [DataContract]
    [JsonConfEditor(NameMember = "Name")]
    public class GroupLabelRule
    {
        [DataMember(Order = 1), JsonConfEditor(IsRequired = true, HelpTextResourceId = "UIConfigRelObjRuleName")]
        public string Name { get; set; }
        [DataMember(Order = 2, EmitDefaultValue = false), JsonConfEditor(HelpTextResourceId = "UIConfigRelObjRuleView"), MFView(AllowEmpty = true)]
        public List<MFIdentifier> View { get; set; }
        [DataMember(Order = 3), JsonConfEditor(HelpTextResourceId = "UIConfigRelObjRuleMainObjectType", Label = "Main Object Type"), MFObjType(AllowEmpty = true)]
        public List<MFIdentifier> MainObjectType { get; set; }
        /// <summary>
        /// Restricted to lookup and multi-select lookup datatypes, the same filter RelationshipRule
        /// uses for PropertyDef.
        /// </summary>
        [DataMember(Order = 4), JsonConfEditor(HelpTextResourceId = "UIConfigRelObjRuleMainObjectPropertyDef", Label = "Main Object Property Def"), MFPropertyDef(Datatypes = new MFDataType[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup }, AllowEmpty = true)]
        public List<MFIdentifier> MainObjectPropertyDef { get; set; }
        [DataMember(Order = 5), JsonConfEditor(HelpTextResourceId = "UIConfigRelObjRuleRelatedObjectType", Label = "Related Object Type"), MFObjType(AllowEmpty = true)]
        public List<MFIdentifier> RelatedObjectType { get; set; }
        [DataMember(Order = 10), JsonConfEditor(DefaultValue = true, HelpTextResourceId = "UIConfigRelObjRuleHide", Label = "Hide Label")]
        public bool HideLabel { get; set; }
        public GroupLabelRule()
        {
            HideLabel = true;
        }
    }

    /// <summary>
    /// Rule scoped by view, main object type and parent type. No member sets EmitDefaultValue =
    /// false, so null lists are serialized too; Order 3 is unused, which only affects relative
    /// ordering.
    /// </summary>
    [DataContract]
    [JsonConfEditor(NameMember = "Name")]
    public class RelatedObjectRule
    {
        [DataMember(Order = 1), JsonConfEditor(IsRequired = true, HelpTextResourceId = "UIConfigRelObjRuleName")]
        public string Name { get; set; }
        [DataMember(Order = 2), JsonConfEditor(HelpTextResourceId = "UIConfigRelObjRuleView"), MFView(AllowEmpty = true)]
        public List<MFIdentifier> View { get; set; }
        [DataMember(Order = 4), JsonConfEditor(HelpTextResourceId = "UIConfigRelObjRuleMainObjectType", Label = "Main Object Type"), MFObjType(AllowEmpty = true)]
        public List<MFIdentifier> MainObjectType { get; set; }
        [DataMember(Order = 5), JsonConfEditor(HelpTextResourceId = "UIConfigRelObjRuleParentOfMainObjectType", Label = "Parent of Main Object Type"), MFObjType(AllowEmpty = true)]
        public List<MFIdentifier> ParentOfMainObjectType { get; set; }
        [DataMember(Order = 10), JsonConfEditor(DefaultValue = true, HelpTextResourceId = "UIConfigRelObjRuleHide", Label = "Hide Objects")]
        public bool HideObjects { get; set; }
        public RelatedObjectRule()
        {
            // Matches the editor DefaultValue, so a new rule hides the objects it matches unless
            // the user clears the flag.
            HideObjects = true;
        }
    }

    /// <summary>
    /// UI Configuration configuration for "UI Configuration".
    /// </summary>
    /// <remarks>
    /// The attributes defined for the members of this class can be used to control UI Configuration form appearance in M-Files Admin application.
    /// </remarks>
    [DataContract(Namespace = "")]
    public class UIConfigurationConfiguration
        : ComplianceKitBasicConfiguration
    {

        // Properties
        [DataMember(Order = 2), MFClass(Required = false, AllowEmpty = true), JsonConfEditor(
            HelpTextResourceId = "UIConfiguration_pNoCopyClasses",
            Label = "No Copy Classes"
        )]
        public List<MFIdentifier> NoCopyClasses { get; set; }
        /// <summary>
        /// Shown in the editor as an optional class picker that may be left empty, like
        /// NoCopyClasses.
        /// </summary>
        [DataMember(Order = 3), MFClass(Required = false, AllowEmpty = true), JsonConfEditor(
            HelpTextResourceId = "UIConfiguration_pNoCheckOutClasses",
            Label = "No Check Out Classes"
        )]
        public List<MFIdentifier> NoCheckOutClasses { get; set; }
        /// <summary>
        /// ChildName sets the label the editor uses for each entry in the list.
        /// </summary>
        [DataMember(Order = 4), JsonConfEditor(
            HelpTextResourceId = "UIConfiguration_pCalendarEventTypes",
            Label = "Calendar Event Types",
            ChildName = "Calendar Event Type"
        )]
        public List<CalendarEventType> CalendarEventTypes { get; set; }
        /// <summary>
        /// The ShowWhen expression shows this section when its own key entry holds a truthy value,
        /// or holds '', false, 0 or something with zero length. For example, an empty array passes
        /// through the length test and 0 through the explicit check, so the section is hidden only
        /// when the value is another falsy value such as null or undefined.
        /// </summary>
        [DataMember(Order = 5), JsonConfEditor(
            HelpTextResourceId = "UIConfigurationHelpTextRelatedObjectRules",
            Label = "Related Object Rules",
            ChildName = "Related Object Rule",
            ShowWhen = ".parent._children{.key == 'RelatedObjectRules' && ( .value || .value === '' || .value === false || .value === 0 || .value.length === 0 ) }"
        )]
        public RelatedObjectRulesConfiguration RelatedObjectRules { get; set; }
        // Constructors
        public UIConfigurationConfiguration()
        {
        }
    }
}
