/*
 * Base configuration for a rule that creates an object from a source matched by an ObjectFilter.
 * It covers the command button, the object to create, what to show or select afterwards,
 * interactive messages and file-copy rules. The same shape is edited under both CreateRules and
 * CopyRules. The ShowWhen expressions branch on the parent key, so Command, Create, OpenFile and
 * FileCopy show under CreateRules, while the after-create object, Interactive and message fields
 * show only under CopyRules for fitting rule types. RuleType and HiddenPropertyBehavior carry no
 * DataMember or editor attributes here; AnyCopyRule's overrides supply them. Data-member Order 2
 * is unused in this class and is taken by the RuleType override in AnyCopyRule.
 */
using CyviRel.ComplianceKit.ObjectCreator.Enum;
using CyviRel.ComplianceKit.ObjectCreator.Model;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;
using System;

namespace CyviRel.ComplianceKit.ObjectCreator.Model
{
    /// <summary>
    /// AnyCreateRule class
    /// </summary>
    [DataContract]
    [JsonConfEditor( NameMember = nameof( AnyCreateRule.Key ) )]
    public class AnyCreateRule
    {
        /// <summary>
        /// Title for the rule
        /// </summary>
        [DataMember( Order = 1 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cCreateRule_pKey", ClearOnCopy = true, IsRequired = true )]
        public virtual string Key { get; set; }

        /// <summary>
        /// Rule Type
        /// </summary>
        public virtual RuleType RuleType { get; set; }

        /// <summary>
        /// Command
        /// </summary>
        [DataMember( Order = 3 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cCreateRule_pCommand", Hidden = true, ShowWhen = ".parent{ ._children{.key=='RuleType' && ( ! .value || .value=='AllowAndShow' )} || .parent{.key=='CreateRules'}}" )]
        public CommandButton Command { get; set; }
        /// <summary>
        /// Source
        /// </summary>
        [DataMember( Order = 4 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cCreateRule_pSource" )]
        public ObjectFilter Source { get; set; }

        /// <summary>
        /// Create
        /// </summary>
        [DataMember( Order = 5 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cCreateRule_pCreate", Hidden = true, ShowWhen = ".parent{._children{.key == 'RuleType' && ( ! .value || .value == 'AllowCopy' || .value == 'AllowAndShow' ) } || .parent{.key=='CreateRules'}} " )]
        public CreateObject Create { get; set; }

        /// <summary>
        /// AfterCreateShowObject
        /// </summary>
        [DataMember( Order = 8 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cCreateRule_pAfterCreateShowObject", TypeEditor = "placeholderText", Options = "{ \"environment\": \"objectCreator_ObjectPropertyAndRules\"}", Label = "After Create Show Object", Hidden = true, ShowWhen = ".parent{ ._children{.key=='RuleType' && ( ! .value || ( .value!='PreventCopy' && .value!='SilentSkip' ) )} && .parent{.key=='CopyRules'}}" )]
        public string AfterCreateShowObject { get; set; }
        /// <summary>
        /// AfterCreateSelectObject
        /// </summary>
        [DataMember( Order = 9 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cCreateRule_pAfterCreateSelectObject", TypeEditor = "placeholderText", Options = "{ \"environment\": \"objectCreator_ObjectPropertyAndRules\"}", Label = "After Create Select Object", Hidden = true, ShowWhen = ".parent{ ._children{.key=='RuleType' && ( ! .value || ( .value!='PreventCopy' && .value!='SilentSkip' ) )} && .parent{.key=='CopyRules'}}" )]
        public string AfterCreateSelectObject { get; set; }
        /// <summary>
        /// Interactive
        /// </summary>
        [DataMember( Order = 10 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cCreateRule_pInteractive", Hidden = true, ShowWhen = ".parent{ ._children{.key=='RuleType' && ( ! .value || .value=='AllowCopy' || .value=='AllowAndShow' ) } }.parent{ .key=='CopyRules' }" )]
        public bool? Interactive { get; set; }
        /// <summary>
        /// OpenFile
        /// </summary>
        [DataMember( Order = 11 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cCreateRule_pOpenFile", Label = "Open File", Hidden = true, ShowWhen = ".parent{.parent{.key=='CreateRules'} || ._children{ .key=='Interactive' && .value==true } && ._children{ .key=='RuleType' && ( ! .value || .value=='AllowCopy' || .value=='AllowAndShow' ) } }" )]
        public bool? OpenFile { get; set; }
        /// <summary>
        /// AfterInteractiveOKMessage
        /// </summary>
        [DataMember( Order = 12 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cCreateRule_pAfterInteractiveOKMessage", Label = "After Interactive OK Message", Hidden = true, ShowWhen = ".parent{ ._children{ .key=='Interactive' && .value==true } && ._children{ .key=='RuleType' && ( ! .value || .value=='AllowCopy' || .value=='AllowAndShow' ) } }.parent{.key=='CopyRules'}" )]
        public string AfterInteractiveOKMessage { get; set; }
        /// <summary>
        /// AfterInteractiveCancelMessage
        /// </summary>
        [DataMember( Order = 13 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cCreateRule_pAfterInteractiveCancelMessage", Label = "After Interactive Cancel Message", Hidden = true, ShowWhen = ".parent{._children{.key=='Interactive' && .value==true} && ._children{.key=='RuleType' && ( ! .value || .value=='AllowCopy' || .value=='AllowAndShow' ) }}.parent{.key=='CopyRules'}" )]
        public string AfterInteractiveCancelMessage { get; set; }
        /// <summary>
        /// AfterCreateRefreshSelectedObjects
        /// </summary>
        [DataMember( Order = 14 )]
        [JsonConfEditor( Label = "After Create Refresh Selected Objects", Hidden = true, ShowWhen = ".parent{ ._children{ .key =='AfterCreateRefreshSelectedObjects' && ( .value === true || .value === false ) } }" )]
        public bool? AfterCreateRefreshSelectedObjects { get; set; }
        /// <summary>
        /// AfterCreateRefreshCreatedObject
        /// </summary>
        [DataMember( Order = 15 )]
        [JsonConfEditor( Label = "After Create Refresh Created Object", Hidden = true, ShowWhen = ".parent{ ._children{ .key =='AfterCreateRefreshCreatedObject' && ( .value === true || .value === false ) } }", DefaultValue = true )]
        public bool? AfterCreateRefreshCreatedObject { get; set; }


        /// <summary>
        /// FileCopy
        /// </summary>
        [DataMember( Order = 19 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cCreateRule_pFileCopy", Label = "File Copy Rules", ChildName = "File Rule", Hidden = true, ShowWhen = ".parent{.parent{.key=='CreateRules'} || ._children{ .key=='RuleType' && ( ! .value || .value=='AllowCopy' || .value=='AllowAndShow' ) } }" )]
        public List<FileCopyRule> FileCopy { get; set; }

        /// <summary>
        /// Action if the displayed based on the value in a hidden property
        /// </summary>
        public virtual HiddenPropertyBehavior HiddenPropertyBehavior { get; set; }


        /// <summary>
        /// Gives every rule built in code a non-null Key and Source, plus starting values for the
        /// two virtual enum properties. Command, Create, FileCopy and the nullable flags stay null.
        /// </summary>
        [MFSkip]
        public AnyCreateRule()
        {
            // Key starts empty rather than null. The editor marks it required and clears it when a
            // rule is copied.
            Key = "";
            // RuleType and HiddenPropertyBehavior are virtual. For an AnyCopyRule, these
            // assignments therefore go through its overriding properties and set the derived
            // values.
            RuleType = RuleType.AllowAndShow;
            // ShowOriginal is the value code-built rules start with. For AnyCopyRule this differs
            // from the ShowHidden editor default declared on its override.
            HiddenPropertyBehavior = HiddenPropertyBehavior.ShowOriginal;
            // AllowToGroups is set to null here. ObjectFilter declares no initializers, so every
            // other list on this Source is null as well.
            Source = new ObjectFilter() { AllowToGroups = null };
        }
    }

}
