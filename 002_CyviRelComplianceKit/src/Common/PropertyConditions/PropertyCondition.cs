/*
 * Holds a serializable condition on a property: what kind of check to run, which property to test,
 * how to compare it, and the values to compare against. Members are serialized in their declared
 * order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;

namespace CyviRel.ComplianceKit.Common.PropertyConditions
{
    [Obsolete("Use CyviRel.VAF.Configuration.JsonAdaptor.SearchConditionsJA instead.")]
    [DataContract]
    public class PropertyCondition
    {
        /// <summary>
        /// New instances default to a Property check with Equal comparison.
        /// </summary>
        public PropertyCondition()
        {
            this.Check = ConditionCheck.Property;
            this.Type = ConditionType.Equal;
        }

        [DataMember(Order = 1)]
        public ConditionCheck Check { get; set; }

        [DataMember(Order = 2)]
        [MFPropertyDef(AllowEmpty = true)]
        public MFIdentifier Property { get; set; }

        [DataMember(Order = 3)]
        public ConditionType Type { get; set; }

        [DataMember(Order = 4, IsRequired = true)]
        [JsonConfEditor(ChildTypeEditor = "string")]
        public List<object> Values { get; set; }
    }
}
