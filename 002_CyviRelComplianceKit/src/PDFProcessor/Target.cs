/*
 * Describes a target by object type, an optional class, and lists of workflows and states,
 * serialized as a data contract in member order. The class picker is filtered by the object type
 * chosen alongside it.
 */
using CyviRel.VAF.Configuration;	

using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.PDFProcessor
{
    [DataContract]
    public class Target
    {
        /// <summary>
        /// ObjType is the only member here whose picker attribute carries no AllowEmpty.
        /// </summary>
        [DataMember(Order = 1)]
        [MFObjType]
        [JsonConfEditor(HelpTextResourceId = "PdfProcessor_cTarget_pObjType", Label = "Object Type")]
        public MFIdentifier ObjType { get; set; }

        [DataMember(Order = 2)]
        [MFClass(AllowEmpty = true)]
        [MFSubstructureReference(HelpTextResourceId = "PdfProcessor_cTarget_pClass", FilterReferencePath = ".parent._children{.key=='ObjType'}")]
        public MFIdentifier Class { get; set; }

        [DataMember(Order = 3)]
        [MFWorkflow(AllowEmpty = true)]
        [JsonConfEditor(HelpTextResourceId = "PdfProcessor_cTarget_pWorkflows")]
        public List<MFIdentifier> Workflows { get; set; }

        [DataMember(Order = 4)]
        [MFState(AllowEmpty = true)]
        [JsonConfEditor(HelpTextResourceId = "PdfProcessor_cTarget_pStates")]
        public List<MFIdentifier> States { get; set; }

        /// <summary>
        /// Every member gets a new empty instance, so a Target built here has no null members and
        /// starts with empty workflow and state lists.
        /// </summary>
        public Target()
        {
            this.ObjType = new MFIdentifier();
            this.Class = new MFIdentifier();
            this.Workflows = new List<MFIdentifier>();
            this.States = new List<MFIdentifier>();
        }
    }
}
