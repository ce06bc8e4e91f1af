/*
 * A data-contract record for a UI command made of an id, a name and an optional icon that is left
 * out when null.
 */
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.VersionControl
{
    [DataContract]
    public class UiExtCmdDef
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Icon { get; set; }
    }
}
