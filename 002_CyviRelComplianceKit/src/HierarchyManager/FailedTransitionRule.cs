using System.Collections.Generic;

namespace CyviRel.ComplianceKit.HierarchyManager
{
    /// <summary>
    /// A transition rule that failed for a triggering object, with the failures per triggered
    /// object; kept as JSON in named value storage inside HierarchyRuleErrorInfo.
    /// </summary>
    public class FailedTransitionRule
    {
        public int TransitionRuleId { get; set; }
        public string TransitionRuleName { get; set; }
        public string FailureMessage { get; set; }
        public List<TransitionFailure> TransitionFailures { get; set; }
    }
}
