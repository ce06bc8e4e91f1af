using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.Common.UIDashboards.Components
{
    /// <summary>
    /// Representation of a DOM element in a HTML InputPrompt
    /// </summary>
    [Serializable]
    [DataContract]
    public abstract class DomElement
    {
        /// <summary>
        /// These are free-form HTML attributes applied to the element as name and value pairs.
        /// </summary>
        [DataMember(Name = "attributes")]
        public Dictionary<string, string> Attributes { get; set; }
    }
}
