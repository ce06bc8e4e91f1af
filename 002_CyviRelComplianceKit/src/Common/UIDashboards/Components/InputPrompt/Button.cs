/*
 * Describes one button of an HTML input prompt as a data contract whose members serialize under
 * the lower camel-case names given below.
 */
using CyviRel.VAF.Configuration.Interfaces.Domain;
using System;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.Common.UIDashboards.Components.InputPrompt
{
    /// <summary>
    /// HTML button for HTML InputPrompt.
    /// </summary>
    [Serializable]
    [DataContract]
    public class Button : DomElement
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "label")]
        public string Label { get; set; }

        [DataMember(Name = "helpText")]
        public string HelpText { get; set; }

        /// <summary>
        /// Serialized as extMethod and held as a SourceDefinition rather than plain text.
        /// </summary>
        [DataMember(Name = "extMethod")]
        public SourceDefinition ExtensionMethod { get; set; }
    }
}
