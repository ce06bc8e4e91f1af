using System;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.Common.UIDashboards.Components.InputPrompt
{
    /// <summary>
    /// HTML input element. (for HTML InputPrompt)
    /// </summary>
    [Serializable]
    [DataContract]
    public class Input : DomElement
    {
        /// <summary>
        /// Serialized as "placeholder" for the prompt's text input.
        /// </summary>
        [DataMember(Name = "placeholder")]
        public string Placeholder { get; set; }
    }
}
