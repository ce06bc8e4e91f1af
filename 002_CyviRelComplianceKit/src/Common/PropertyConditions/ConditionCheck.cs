/*
 * Selects which aspect of an object a condition examines.
 */
namespace CyviRel.ComplianceKit.Common.PropertyConditions
{
    using CyviRel.VAF.Configuration;

    using System;

    public enum ConditionCheck
    {
        Property,
        Extension,
        Filename,
        Version,
        FileCount,
    }
}
