/*
 * Action kinds numbered 2 to 5; no member has the value 0, the default.
 */
using CyviRel.VAF.Common;
using CyviRelAPI;
using System;

namespace CyviRel.ComplianceKit.VersionControlLite
{
    public enum ActionType
    {
        Version = 2,
        Publish = 3,
        Retire = 4,
        Demote = 5
    }
}
