/*
 * Bundles everything sent to the UI in one payload: command groups keyed by string, the rule list,
 * and global switches. CustomIcons is left out of the output when null, while the other members
 * are always written.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.ObjectCreator.Model
{
    [DataContract]
    public class ConfigurationForUi
    {
        [DataMember]
        public Dictionary<string, CommandGroupDefinitionForUi> Groups { get; set; }
        [DataMember]
        public List<RuleDefinitionForUi> Rules { get; set; }

        [DataMember]
        public bool UseButtonOptimization { get; set; }

        [DataMember]
        public bool MultiSelectEnabled { get; set; }

        [DataMember]
        public bool Debug { get; set; }

        [DataMember( EmitDefaultValue = false )]
        public Dictionary<string, string> CustomIcons { get; set; }

        public ConfigurationForUi()
        {
        }
    }
}
