/*
 * Comparison operators for conditions with explicit, non-sequential numbers; IsNotMissing and
 * Exists share value 14.
 */
namespace CyviRel.ComplianceKit.Common.PropertyConditions
{
    using CyviRel.VAF.Configuration;


    public enum ConditionType
    {
        Equal = 1,
        NotEqual = 2,
        GreaterThan = 3,
        LessThan = 4,
        Contains = 7,
        DoesNotContain = 8,
        IsMissing = 13,
        IsNotMissing = 14,
        Exists = 14,
    }
}
