/*
 * Publishing scope: single, multi or both; SingleAndMulti's 3 equals 1 | 2, and no member has the
 * value 0, the default.
 */
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using System;
using CyviRelAPI;


namespace CyviRel.ComplianceKit.VersionControlLite
{
    public enum PublishOptionType
    {
        [JsonConfEditor(Label = "Single Object")]
        SingleObject = 1,
        [JsonConfEditor(Label = "Multi Object")]
        MultiObject = 2,
        [JsonConfEditor(Label = "Single and Multi")]
        SingleAndMulti = 3
    }
}
