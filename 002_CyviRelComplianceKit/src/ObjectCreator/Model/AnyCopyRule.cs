/*
 * Defines the configuration shape of a copy rule. It derives from AnyCreateRule and overrides Key,
 * RuleType and HiddenPropertyBehavior, giving them copy-specific data-member orders, editor
 * defaults and visibility conditions. It also adds create priority, sort settings and
 * related-object rules. The ShowWhen expressions hide most of the added fields unless RuleType is
 * empty, AllowCopy or AllowAndShow. RelatedObjectRules stays visible for every type except
 * PreventCopy and SilentSkip. The two sort flags also require a non-empty RuleSortProperty, and
 * HiddenPropertyBehavior appears only when Interactive is true under CopyRules. Key feeds the
 * oc_ruleKeys dynamic list that DynamicListRoot declares for this class.
 */
using CyviRel.ComplianceKit.ObjectCreator.Enum;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.DynamicList;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.ObjectCreator.Model
{
    /// <summary>
    /// AnyCopyRule class
    /// </summary>
    [DataContract]
    [JsonConfEditor( NameMember = nameof( AnyCopyRule.Key ) )]
    [DynamicListRoot(ListNames =new string[] { "oc_ruleKeys" } )]
    public class AnyCopyRule : AnyCreateRule
    {
        /// <summary>
        /// Title for the rule
        /// </summary>
        [DataMember( Order = 1 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cCreateRule_pKey", ClearOnCopy = true, IsRequired = true )]
        [DynamicListMember(ListName = "oc_ruleKeys")]
        public override string Key
        { get; set; }
        /// <summary>
        /// Rule Type
        /// </summary>
        [DataMember( Order = 2 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cCreateRule_pRuleType", Label = "Rule Type", DefaultValue = RuleType.AllowAndShow )]
        public override RuleType RuleType
        { get; set; }

        /// <summary>
        /// CreatePriority
        /// </summary>
        [DataMember( Order = 14 )]
        [JsonConfIntegerEditor( Min = 0, HelpTextResourceId = "ObjectCreator_cCreateRule_pCreatePriority", Label = "Create Priority", Hidden = true, ShowWhen = ".parent{._children{.key=='RuleType' && ( ! .value || .value=='AllowCopy' || .value=='AllowAndShow' ) }}" )]
        public uint CreatePriority { get; set; }
        /// <summary>
        /// RuleSortProperty
        /// </summary>
        [DataMember( Order = 15 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cCreateRule_pRuleSortProperty", TypeEditor = "placeholderText", Options = "{ \"environment\": \"objectCreator_ObjectPropertyAndRules\"}", Label = "Rule Sort Property", Hidden = true, ShowWhen = ".parent{._children{.key=='RuleType' && ( ! .value || .value=='AllowCopy' || .value=='AllowAndShow' ) }}" )]
        public string RuleSortProperty { get; set; }
        /// <summary>
        /// RuleSortDescent
        /// </summary>
        [DataMember( Order = 16 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cCreateRule_pRuleSortDescent", Label = "Rule Sort Descent", Hidden = true, ShowWhen = ".parent{ ._children{ .key == 'RuleType' && ( ! .value || .value == 'AllowCopy' || .value == 'AllowAndShow' ) } && ._children{ .key == 'RuleSortProperty' && .value != '' } }" )]
        public bool? RuleSortDescent { get; set; }
        /// <summary>
        /// RuleSortEmptyFirst
        /// </summary>
        [DataMember( Order = 17 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cCreateRule_pRuleSortEmptyFirst", Label = "Rule Sort Empty First", Hidden = true, ShowWhen = ".parent{._children{.key=='RuleType' && ( ! .value || .value=='AllowCopy' || .value=='AllowAndShow' ) } && ._children{.key=='RuleSortProperty' && .value!=''}}" )]
        public bool? RuleSortEmptyFirst { get; set; }
        /// <summary>
        /// RelatedObjectRules
        /// </summary>
        [DataMember( Order = 18 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cCreateRule_pRelatedObjectRules", ChildName = "Related Rule", Label = "Related Object Rules", Hidden = true, ShowWhen = ".parent{._children{.key=='RuleType' && ( ! .value || ( .value!='PreventCopy' && .value!='SilentSkip' ) )}}" )]
        public List<RelatedObjectRule> RelatedObjectRules { get; set; }

        /// <summary>
        /// Action if the displayed based on the value in a hidden property
        /// </summary>
        [DataMember(Order = 19)]
        [JsonConfEditor(HelpTextResourceId = "ObjectCreator_cCreateRule_pHiddenValueBehavior", Label = "Hidden Property Behavior", DefaultValue = HiddenPropertyBehavior.ShowHidden, Hidden = true, ShowWhen = ".parent{ ._children{ .key=='Interactive' && .value==true } && ._children{ .key=='RuleType' && ( ! .value || .value=='AllowCopy' || .value=='AllowAndShow' ) } }.parent{.key=='CopyRules'}" )]
        public override HiddenPropertyBehavior HiddenPropertyBehavior { get; set; }


        // The base constructor runs before this body. Key is therefore already empty, RuleType is
        // AllowAndShow and Source is a fresh filter. HiddenPropertyBehavior is ShowOriginal, set
        // through this class's override, even though the editor DefaultValue declared on that
        // override is ShowHidden.
        [MFSkip]
        public AnyCopyRule()
        {
            // Zero is the lowest value the editor accepts (Min = 0) and equals the uint default,
            // so this assignment only restates it.
            CreatePriority = 0;
            // Only this constructor creates a CommandButton. A rule built through it starts with a
            // non-null Command, while a plain AnyCreateRule constructed in code leaves Command
            // null.
            Command = new CommandButton();
        }
    }

}
