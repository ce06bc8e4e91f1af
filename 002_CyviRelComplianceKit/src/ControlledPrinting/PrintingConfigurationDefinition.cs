/*
 * Defines one controlled-printing rule as edited in the admin configuration: which documents it
 * applies to, who may print, how the tracking item is classed and placed in a workflow, and which
 * document properties are copied to it. Matching uses a filter compiled by OptimizeFilter when one
 * exists, and otherwise the raw search conditions. Localize flattens the rule into strings for
 * display.
 */
using CyviRel.ComplianceKit.Common;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Logging;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRelAPI;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.ControlledPrinting
{
    [DataContract(Namespace = "")]
    [JsonConfEditor(NameMember = "RuleName")]
    public class PrintingConfigurationDefinition
    {
        /// <summary>
        /// The DataMember orders fix the serialized field sequence, and RuleName also labels each
        /// rule in the editor list.
        /// </summary>
        [DataMember(Order = 1)]
        [JsonConfEditor(HelpTextResourceId = "CPConfigTextRuleName", Label = "Rule Name", IsRequired = true)]
        public string RuleName { get; set; }

        [DataMember(Order = 2)]
        [JsonConfEditor(HelpTextResourceId = "CPConfigTextRuleDisplayName", Label = "Display Name", IsRequired = true)]
        public TranslatableContent RuleDisplayName { get; set; }

        [DataMember(Order = 3)]
        [JsonConfSearchConditionsJAEditor(IsRequired = true, HelpTextResourceId = "CPConfigTextDocumentMatchingConditions", Label = "Document Matching Conditions")]
        public SearchConditionsJA DocumentMatchingConditions { get; set; }

        [DataMember(Order = 4)]
        [JsonConfEditor(HelpTextResourceId = "CPConfigTextAllowedFor", Label = "Allowed For")]
        public UserValidationConfiguration AllowedFor { get; set; }

        /// <summary>
        /// When this is left empty, PrintoutTrackingItem falls back to the default tracking item
        /// class.
        /// </summary>
        [DataMember(Order = 5)]
        [MFClass(AllowEmpty = true, ObjectType = "M-Files.ComplianceKit.DocumentTrackingItem")]
        [JsonConfEditor(HelpTextResourceId = "CPConfigTextTrackingItemClass", Label = "Tracking Item Class")]
        public MFIdentifier TrackingItemClass { get; set; }

        [DataMember(Order = 6)]
        [MFWorkflow]
        [JsonConfEditor(HelpTextResourceId = "CPConfigTextTrackingItemWorkflow", Label = "Tracking Item Workflow")]
        public MFIdentifier TrackingItemWorkflow { get; set; }

        [DataMember(Order = 7)]
        [JsonConfEditor(HelpTextResourceId = "CPConfigTextKeepPrintoutFile", Label = "Keep Printout File")]
        public bool KeepPrintoutFile { get; set; }

        [DataMember(Order = 8)]
        [MFValueListItem(ValueList = "M-Files.PdfProcessor.PDFRenditionInstruction")]
        [JsonConfEditor(HelpTextResourceId = "CPConfigTextPDFRenditionInstruction", Label = "PDF Rendition Instruction")]
        public MFIdentifier PDFRenditionInstruction { get; set; }
        
        [DataMember(Order = 9)]
        [MFPropertyDef(AllowEmpty = true)]
        [JsonConfEditor(HelpTextResourceId = "CPConfigTextDocPropertiesToCopy", Label = "Document Properties to Copy")]
        public List<MFIdentifier> DocPropertiesToCopy { get; set; }

        /// <summary>
        /// A flat string form of the rule, produced by Localize.
        /// </summary>
        public class LocalizedRule
        {
            public string RuleName { get; set; }
            public string RuleDisplayName { get; set; }
            public string SearchConditions { get; set; }
        }

        /// <summary>
        /// Dereferences RuleDisplayName and DocumentMatchingConditions directly, so both must be
        /// set; the conditions are converted against the given vault and exported as a search
        /// string.
        /// </summary>
        public LocalizedRule Localize(Vault v)
        {
            return new LocalizedRule
            {
                RuleName = this.RuleName,
                RuleDisplayName = this.RuleDisplayName.GetTranslatedText(),
                SearchConditions = this.DocumentMatchingConditions.ToApiObject(v).GetAsExportedSearchString(MFSearchFlags.MFSearchFlagNone)
            };
        }

        /// <summary>
        /// Not a data member, so it is never serialized and stays null until OptimizeFilter runs on
        /// this instance.
        /// </summary>
        private OptimizedFilter optimizedFilter;

        /// <summary>
        /// Must run after the conditions are loaded and before IsMatch to have any effect; without
        /// conditions it leaves any earlier filter in place.
        /// </summary>
        public void OptimizeFilter(Vault vault)
        {
            if (null != this.DocumentMatchingConditions)
            {
                optimizedFilter = new OptimizedFilter(vault, DocumentMatchingConditions.ToApiObject(vault), true, 5);
            }
        }

        /// <summary>
        /// Prefers the compiled filter, otherwise evaluates the conditions against data.Target as
        /// data.UserId; with neither one, nothing matches.
        /// </summary>
        public bool IsMatch(CachedObjVerFilterData data)
        {
            if (null != optimizedFilter)
                return optimizedFilter.IsMatch(data);
            if (null != DocumentMatchingConditions)
                return DocumentMatchingConditions.IsMatch(data.Target, true, data.UserId);
            return false; 
        }
    }
}
