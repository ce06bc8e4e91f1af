/*
 * Holds the print prevention settings and decides whether one object version may be printed by a
 * given user. Each exception rule pairs a name with document matching conditions. IsPermitted
 * checks the rules in list order and returns true as soon as one rule's conditions match the
 * object for that user.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.ComplianceKit.Common;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonAdaptor;

namespace CyviRel.ComplianceKit.PrintPreventionManager
{
    [DataContract(Namespace = "")]
    [JsonConfEditor(NameMember = "RuleName")]
    public class AllowPrintingCondition
    {
        [DataMember(Order = 1)]
        [JsonConfEditor(HelpTextResourceId = "PrintPrevention_cAllowPrintingCondition_pRuleName", Label = "Rule Name")]
        public string RuleName { get; set; }


        [DataMember(Order = 2)]
        [JsonConfSearchConditionsJAEditor(HelpTextResourceId = "PrintPrevention_cAllowPrintingCondition_pDocumentMatchingConditions", Label = "Document Matching Conditions")]
        public SearchConditionsJA DocumentMatchingConditions { get; set; }
    }
    /// <summary>
    /// Configure the Print Prevention Manager.
    /// </summary>
    [DataContract(Namespace = "")]
    internal class PrintPreventionManagerConfiguration : ComplianceKitBasicConfiguration
    {
        [DataMember(Order = 2)]
        [JsonConfEditor(HelpTextResourceId = "PrintPrevention_pPreventionExceptionRules", Label = "Print Prevention Exception Rules", ChildName = "Rule")]
        public List<AllowPrintingCondition> PreventionExceptionRules { get; set; }


        public bool IsPermitted(ObjVerEx objVerEx, int userID)
        {
            // When the list is null or empty, no rule is evaluated and the result stays false, so
            // printing is not permitted.
            bool permitted = false;
            if (!PreventionExceptionRules.IsNullOrEmpty())
            {
                foreach (var preventionExceptionRule in PreventionExceptionRules)
                {
                    permitted = preventionExceptionRule.DocumentMatchingConditions.IsMatch(objVerEx, true, userID);
                    // Stopping at the first match is needed: without the break, a later
                    // non-matching rule would overwrite permitted back to false.
                    if (permitted)
                        break;
                }
            }
            return permitted;
        }
    }
}
