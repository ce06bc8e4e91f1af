/*
 * Describes one entry of DocumentPart.Reference: a lookup property, an optional object type and
 * class, and a Reverse flag, serialized in the Order given on each member.
 */
using CyviRel.VAF.Configuration;
using CyviRelAPI;

using System;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.PDFProcessor
{
    [DataContract]
    public class Reference
    {
        /// <summary>
        /// Only lookup and multi-select lookup properties are offered here.
        /// </summary>
        [DataMember(Order = 1)]
        [MFPropertyDef(Datatypes = new MFDataType[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup })]
        [JsonConfEditor(HelpTextResourceId = "PdfProcessor_cReference_pProperty")]
        public MFIdentifier Property { get; set; }

        [DataMember(Order = 2)]
        [MFObjType(AllowEmpty = true)]
        [JsonConfEditor(HelpTextResourceId = "PdfProcessor_cReference_pObjType", Label = "Object Type")]
        public MFIdentifier ObjType { get; set; }

        /// <summary>
        /// The class picker is filtered by the ObjType chosen in the same entry.
        /// </summary>
        [DataMember(Order = 3)]
        [MFClass(AllowEmpty = true)]
        [MFSubstructureReference(HelpTextResourceId = "PdfProcessor_cReference_pClass", FilterReferencePath = ".parent._children{.key=='ObjType'}")]
        public MFIdentifier Class { get; set; }

        [DataMember(Order = 4)]
        [JsonConfEditor(DefaultValue = false, HelpTextResourceId = "PdfProcessor_cReference_pReverse")]
        public bool Reverse { get; set; }
    }
}
