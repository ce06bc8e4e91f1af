/*
 * Flat, serializable description of one rule for the UI. It holds integer IDs for the object type,
 * classes, workflows, states and meta roles, plus a string filter, the owning group key and
 * display settings. Most members are written even when null or zero; only a few are marked to be
 * omitted at their default.
 */
using CyviRel.ComplianceKit.ObjectCreator.Enum;
using CyviRelAPI;
using CyviRel.VAF;
using CyviRel.ComplianceKit.ObjectCreator.Model;
using System.Runtime.Serialization;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace CyviRel.ComplianceKit.ObjectCreator.Model
{
    [DataContract]
    public class RuleDefinitionForUi
    {
        [DataMember]
        public string Key { get; set; }

        [DataMember]
        public bool IsCopy { get; set; } = false;

        [DataMember]
        public string GroupKey { get; set; }

        [DataMember]
        public string Command { get; set; }

        /// <summary>
        /// A ContextMenuLocation of 0 is omitted, so the receiver sees the member only when it
        /// holds a non-zero location.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public int ContextMenuLocation { get; set; } = 0;

        [DataMember]
        public long OrderPriority { get; set; } = 0;

        [DataMember]
        public bool UseCallersIdentity { get; set; } = false;

        /// <summary>
        /// Icon and ModernIcon are left out when null. Classes, Workflows, States and MetaRoles, by
        /// contrast, are written even when null.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public object Icon { get; set; }

        [DataMember( EmitDefaultValue = false )]
        public object ModernIcon { get; set; }

        [DataMember]
        public int ObjType { get; set; }

        [DataMember]
        public List<int> Classes { get; set; }

        [DataMember]
        public List<int> Workflows { get; set; }

        [DataMember]
        public List<int> States { get; set; }

        [DataMember]
        public string Filter { get; set; }

        [DataMember]
        public List<int> MetaRoles { get; set; }

        [DataMember( EmitDefaultValue = false )]
        public string MetaProperty { get; set; }

        [DataMember]
        public bool IsMultiSelectSupported { get; set; }

        /// <summary>
        /// MultiSelectMatchingProperties is omitted when null, while IsMultiSelectSupported above
        /// is always written, false included.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public List<int> MultiSelectMatchingProperties { get; set; }

        public RuleDefinitionForUi()
        {
        }
    }
}
