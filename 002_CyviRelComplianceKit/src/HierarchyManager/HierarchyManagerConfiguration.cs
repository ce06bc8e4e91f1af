/*
 * Holds the hierarchy manager settings, which are serialized by data contract and edited through
 * the JSON configuration editor. The settings are two required translatable captions, a list of
 * hierarchy rules and a hidden polling interval. The two lookup methods search the same way. They
 * walk every hierarchy rule's transition rules in list order and stop at the first transition rule
 * whose id matches, so when ids repeat, the earlier rule wins. One method returns the matching
 * transition rule and the other returns the hierarchy rule that contains it.
 */
using CyviRel.ComplianceKit.Common;
using CyviRel.VAF;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRelAPI;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Common;

namespace CyviRel.ComplianceKit.HierarchyManager
{
    [DataContract(Namespace = "")]
    public class HierarchyManagerConfiguration
        : ComplianceKitBasicConfiguration

    {
        [DataMember(Order = 2), JsonConfEditor(HelpTextResourceId = "HierarchyManager_pFailedTransitionsCaption", Label = "Failed Transitions Caption", IsRequired = true)]
        public TranslatableContent FailedTransitionsCaption { get; set; }

        [DataMember(Order = 3), JsonConfEditor(HelpTextResourceId = "HierarchyManager_pContextMenuCaption", Label = "Context Menu Caption", IsRequired = true)]
        public TranslatableContent ContextMenuCaption { get; set; }

        [DataMember(Order = 4), JsonConfEditor(HelpTextResourceId = "HierarchyManager_pHierarchyRules", Label = "Hierarchy Rules", ChildName = "Hierarchy Rule")]
        public List<HierarchyRule> HierarchyRules { get; set; }

        #region Methods

        /// <summary>
        /// Returns null when HierarchyRules is null or empty, or when no transition rule carries
        /// the id. Hierarchy rules whose TransitionRules list is null or empty are skipped rather
        /// than dereferenced.
        /// </summary>
        internal TransitionRule GetTransitionRule(int transitionRuleId)
        {
            if (HierarchyRules.IsNullOrEmpty() == false)
                foreach (var hierarchyRule in HierarchyRules)
                    if (hierarchyRule.TransitionRules.IsNullOrEmpty() == false)
                        foreach (var transitionRule in hierarchyRule.TransitionRules)
                            if (transitionRule.TransitionRuleId == transitionRuleId)
                                return transitionRule;

            return null;
        }

        /// <summary>
        /// Same search as GetTransitionRule but returns the owner, so calling both with one id
        /// gives a transition rule and its parent hierarchy rule.
        /// </summary>
        internal HierarchyRule GetHierarchyRule(int transitionRuleId)
        {
            if (HierarchyRules.IsNullOrEmpty() == false)
                foreach (var hierarchyRule in HierarchyRules)
                    if (hierarchyRule.TransitionRules.IsNullOrEmpty() == false)
                        foreach (var transitionRule in hierarchyRule.TransitionRules)
                            if (transitionRule.TransitionRuleId == transitionRuleId)
                                return hierarchyRule;

            return null;
        }
        #endregion

        [DataMember, JsonConfEditor(Hidden = true)]
        public bool IsMsmCompatible { get; set; }

        /// <summary>
        /// The initializer gives 30 to instances built in code; separately, the editor attribute
        /// declares 30 as its default and 5 as the lowest accepted value.
        /// </summary>
        [DataMember(Order = 5), JsonConfIntegerEditor(DefaultValue = 30, Min = 5, Label = "$$MSM_MaxPollingIntervalInSeconds_Label", Hidden = true, HelpTextResourceId = "MSM_MaxPollingIntervalInSeconds_HelpText")]
        public int MaximumPollingIntervalInSeconds { get; set; } = 30;
    }
}
