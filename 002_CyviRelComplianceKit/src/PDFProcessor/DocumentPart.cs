/*
 * Holds the settings for one part of a generated PDF, read and written as a data contract and
 * edited through a JSON configuration editor. Mode decides which other fields the editor shows:
 * MfdOnReadyMode and OrderModeMfdFile appear only when Mode is Ready, the rendition fields only
 * when it is Generate, and Xslt only when it is Report. The Alt rendition fields appear only once
 * AltConditions holds a value. Reference holds a list of Reference entries, and several older
 * fields stay in the contract, each marked as deprecated.
 */
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonAdaptor;

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.ComplianceKit.Common.PropertyConditions;
using CyviRel.VAF.Configuration.DynamicList;

namespace CyviRel.ComplianceKit.PDFProcessor
{
    [DataContract]
    public class DocumentPart
    {
        /// <summary>
        /// Convert has no field of its own in this class, while each of the other three values
        /// unhides at least one field through a ShowWhen rule.
        /// </summary>
        public enum GenerationMode
        {
            Generate,
            Ready,
            Convert,
            Report
        }

        public enum ReadyModeMfd
        {
            [JsonConfEditor(Label = "Take First PDF")]
            TakeFirstPdf,
            [JsonConfEditor(Label = "Take All PDFs")]
            TakeAllPdfs,
            /// <summary>
            /// IgnoreMfd is pinned to 3, so the underlying values are 0, 1 and 3, and no member
            /// maps to 2.
            /// </summary>
            [JsonConfEditor(Label = "Ignore MFD")]
            IgnoreMfd = 3
        }

        /// <summary>
        /// The editor offers this choice only in Ready mode when MfdOnReadyMode is empty or
        /// TakeFirstPdf, so it stays hidden when all PDFs are taken or MFD is ignored.
        /// </summary>
        public enum MfdFileOrderMode
        {
            [JsonConfEditor(Label = "By filename (from A to Z)")]
            ByTitle,
            [JsonConfEditor(Label = "By addition time (from oldest to newest)")]
            ByInsertionTime
        }

        /// <summary>
        /// Report has no Order, so it sits outside the numbered sequence. Its deprecation is marked
        /// IsError false, unlike AltReport and the two legacy condition lists.
        /// </summary>
        [DataMember]
        [MFDeprecated(MessageResourceId = "PDFConfigTextRenditionPartReportDeprecated", IsError = false)]
        public string Report;

        [DataMember(Order = 11)]
        [MFDeprecated(MessageResourceId = "PDFConfigTextRenditionPartAltReportDeprecated", IsError = true)]
        public string AltReport;

        /// <summary>
        /// Generate and TakeFirstPdf are the zero members of their enums, so a new part starts with
        /// the same values an unset field would hold.
        /// </summary>
        public DocumentPart()
        {
            this.Mode = GenerationMode.Generate;
            this.MfdOnReadyMode = ReadyModeMfd.TakeFirstPdf;
        }

        [DataMember(Order = 1)]
        [JsonConfEditor(IsRequired = true, HelpTextResourceId = "PdfProcessor_cDocumentPart_pMode")]
        public GenerationMode Mode { get; set; }

        /// <summary>
        /// EmitDefaultValue false drops this member from the output when it holds TakeFirstPdf, the
        /// zero value, which is why the OrderModeMfdFile rule also accepts an empty value.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        [JsonConfEditor(DefaultValue = ReadyModeMfd.TakeFirstPdf, HelpTextResourceId = "PdfProcessor_cDocumentPart_pMfdOnReadyMode", Label = "MFD on Ready Mode", Hidden = true,
            ShowWhen = ".parent._children{.key=='Mode' && .value=='Ready' }")]
        public ReadyModeMfd MfdOnReadyMode { get; set; }


        /// <summary>
        /// This member is also omitted when it equals ByTitle, the zero value. For example, Ready
        /// mode with TakeAllPdfs hides this field, while Ready mode with TakeFirstPdf or with no
        /// value shows it.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        [JsonConfEditor(DefaultValue = MfdFileOrderMode.ByTitle, HelpTextResourceId = "PdfProcessor_cDocumentPart_pOrderModeMfdFile", Label = "MFD File Sorting", Hidden = true,
            ShowWhen = ".parent{._children{.key=='Mode' && .value=='Ready' } && ._children{.key == 'MfdOnReadyMode' && (!.value || .value == 'TakeFirstPdf') } }")]
        public MfdFileOrderMode OrderModeMfdFile { get; set; }

        [DataMember(Order = 3)]
        [JsonConfEditor(HelpTextResourceId = "PdfProcessor_cDocumentPart_pReference")]
        public List<Reference> Reference { get; set; }

        [DataMember(Order = 4)]
        [MFValueListItem(AllowEmpty = true, ValueList = "M-Files.PdfProcessor.PDFRenditionInstruction")]
        [JsonConfEditor(HelpTextResourceId = "PDFConfigTextRenditionPartRenditionInstruction", Hidden = true, ShowWhen = ".parent._children{.key=='Mode' && .value=='Generate'}")]
        public MFIdentifier RenditionInstruction { get; set; }

        /// <summary>
        /// The choices come from the pdf_renditionKeys dynamic list, the same list AltRenditionKey
        /// uses.
        /// </summary>
        [DataMember(Order = 5)]
        [JsonConfEditor(TypeEditor = "options", HelpTextResourceId = "PDFConfigTextRenditionPartRenditionKey", Hidden = true, ShowWhen = ".parent._children{.key=='Mode' && .value=='Generate'}")]
        [DynamicListSubscriber(ListName = "pdf_renditionKeys")]
        public string RenditionKey { get; set; }

        [DataMember(Order = 6)]
        [JsonConfEditor(HelpTextResourceId = "PdfProcessor_cDocumentPart_pXslt", Hidden = true, ShowWhen = ".parent._children{.key=='Mode' && .value=='Report' }")]
        public string Xslt { get; set; }

        [DataMember(Order = 7)]
        [JsonConfSearchConditionsJAEditor(HelpTextResourceId = "PdfProcessor_cDocumentPart_pIgnoreConditions")]
        public SearchConditionsJA IgnoreConditions { get; set; }

        /// <summary>
        /// This property is marked Obsolete, so code that reads it gets a compiler warning, and it
        /// is deprecated with IsError true in the configuration. Its search-conditions counterpart
        /// is IgnoreConditions.
        /// </summary>
        [DataMember(Order = 8)]
        [MFDeprecated(IsError = true, MessageResourceId = "PropertyConditionLegacyPropertyMessage")]
        [Obsolete]
        public List<PropertyCondition> LegacyIgnoreConditions { get; set; }

        [DataMember(Order = 9)]
        [JsonConfSearchConditionsJAEditor(HelpTextResourceId = "PdfProcessor_cDocumentPart_pAltConditions" , Label = "Alt Conditions")]
        public SearchConditionsJA AltConditions { get; set; }

        /// <summary>
        /// This property is deprecated in the same way as LegacyIgnoreConditions, and its
        /// counterpart is AltConditions.
        /// </summary>
        [DataMember(Order = 10)]
        [MFDeprecated(IsError = true, MessageResourceId = "PropertyConditionLegacyPropertyMessage")]
        [Obsolete]
        public List<PropertyCondition> LegacyAltConditions { get; set; }

        /// <summary>
        /// This field is shown only when AltConditions is not an empty value, and AltRenditionKey
        /// follows the same rule.
        /// </summary>
        [DataMember(Order = 11)]
        [MFValueListItem(AllowEmpty = true, ValueList = "M-Files.PdfProcessor.PDFRenditionInstruction")]
        [JsonConfEditor(HelpTextResourceId = "PDFConfigTextRenditionPartAltRenditionInstruction", Label = "Alt Rendition Instruction", Hidden = true,
            ShowWhen = ".parent._children{.key=='AltConditions' && .value!=''}")]
        public MFIdentifier AltRenditionInstruction { get; set; }

        [DataMember(Order = 12)]
        [JsonConfEditor(TypeEditor = "options", HelpTextResourceId = "PDFConfigTextRenditionPartAltRenditionKey", Label = "Alt Rendition Key", Hidden = true,
            ShowWhen = ".parent._children{.key=='AltConditions' && .value!=''}")]
        [DynamicListSubscriber(ListName = "pdf_renditionKeys")]
        public string AltRenditionKey { get; set; }
    }
}
