/*
 * Holds the PDF processor module's serialized settings and the operations that prepare and check
 * them against a vault. After loading, CompleteConfiguration resolves identifiers, fills rendition
 * defaults and computes IntermediateObjectTypes. Validate then checks rendition keys and part
 * settings and marks the configuration invalid when any check fails. GetAvailableRenditions lists
 * the renditions that apply to a given source object. Two events, raised through
 * OnProcessingCompleted and OnProcessingFailed, let other code react to finished or failed PDF
 * jobs, while ReportToObjVerEx turns a GUID or alias identifier into an ObjVerEx.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.AppTasks;
using CyviRel.ComplianceKit.Common;
using System.Linq;
using CyviRelAPI;
using PropertyDef = CyviRelAPI.PropertyDef;

namespace CyviRel.ComplianceKit.PDFProcessor
{
    /// <summary>
    /// Configuration class for the combo rendition creator.
    /// </summary>
    [DataContract(Namespace = "")]
    public class PDFProcessorConfiguration : ComplianceKitBasicConfiguration
    {

        public delegate void ProcessingCompletedDelegate(ProcessPdfDirective directive, TaskProcessingJobEventArgs eventArgs);
        /// <summary>
        /// Subscribers receive the directive that was processed together with the task job's event
        /// arguments; both events share this signature shape.
        /// </summary>
        public event ProcessingCompletedDelegate ProcessingCompleted;

        public delegate void ProcessingFailedDelegate(ProcessPdfDirective directive, TaskProcessingJobEventArgs eventArgs);
        public event ProcessingFailedDelegate ProcessingFailed;

        /// <summary>
        /// Catches any exception from the invoked handlers and writes it to the event log, so a
        /// failing subscriber never propagates to the task that finished. Because the event is a
        /// multicast delegate, an exception in one handler stops the handlers after it from
        /// running.
        /// </summary>
        public void OnProcessingCompleted(ProcessPdfDirective directive, TaskProcessingJobEventArgs eventArgs)
        {
            try
            {
                this.ProcessingCompleted?.Invoke(directive, eventArgs);
            }
            catch (Exception e)
            {
                // The null-conditional keeps the log message buildable even when directive is
                // null.
                SysUtils.ReportErrorMessageToEventLog("PDF Processing Completed -handler for object with ID " + directive?.ObjVerEx + " has failed.", e);
            }
        }

        /// <summary>
        /// Unlike OnProcessingCompleted, this has no try/catch, so exceptions thrown by subscribers
        /// reach the caller. eventArgs must not be null, since its Result is read before anything
        /// else.
        /// </summary>
        public void OnProcessingFailed(ProcessPdfDirective directive, TaskProcessingJobEventArgs eventArgs)
        {
            // Cancel, Abort and Fatal results are filtered out, so ProcessingFailed subscribers
            // only ever see the remaining failure results.
            if (eventArgs.Result is TaskProcessingJobResult.Cancel or TaskProcessingJobResult.Abort or TaskProcessingJobResult.Fatal)
                return;
            else
            {
                this.ProcessingFailed?.Invoke(directive, eventArgs);
            }
        }

        /// <summary>
        /// Try reporting the Alias or Guid in <paramref name="processingInstruction"/> to ObjVerEx.
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="processingInstruction"></param>
        /// <param name="repObj">output object</param>
        /// <returns></returns>
        internal bool ReportToObjVerEx(Vault vault, MFIdentifier processingInstruction, out ObjVerEx repObj)
        {
            // The out value must be assigned on every path; null together with a false return
            // means no object was found.
            repObj = null;

            // An empty identifier returns false without any vault call.
            if (MFIdentifier.IsNullOrEmpty(processingInstruction))
                return false;

            // A GUID identifier is looked up directly in the vault; any other identifier falls
            // through to alias parsing below.
            if (processingInstruction.IsGuid)
            {
                try
                {
                    var reference = vault.ObjectOperations.GetObjIDByGUID(processingInstruction.Guid);
                    // The lookup is only turned into an ObjVerEx when a reference came back; a
                    // null reference drops to the false return below.
                    if (null != reference)
                    {
                        repObj = new ObjVerEx(vault, reference.Type, reference.ID, -1);
                        return true;
                    }
                }
                catch (Exception e)
                {
                    // A not-found error is treated as an ordinary miss and returns false, while
                    // any other vault error is rethrown to the caller.
                    if (MFUtils.IsCyviRelNotFoundError(e))
                        return false;

                    throw;
                }

                return false;
            }

            // The boolean result of TryParse is ignored; success is decided solely by whether
            // repObj was set.
            ObjVerEx.TryParse(vault, processingInstruction.Alias, out repObj);

            if (null != repObj)
                return true;

            return false;
        }

        /// <summary>
        /// Create document as PDF/A document without overlays?
        /// </summary>
        [DataMember(Order = 2)]
        [JsonConfEditor(HelpTextResourceId = "PdfProcessor_pStructureFree", Label = "Structure Free")]
        public Boolean StructureFree { get; set; }

        /// <summary>
        /// Rendition Instruction Object References in the vault.
        /// </summary>
        [DataMember(Order = 3)]
        [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeLookup, CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup }, AllowEmpty = true, ValueList = "M-Files.PdfProcessor.PDFRenditionInstruction")]
        [JsonConfEditor(HelpTextResourceId = "PdfProcessor_pInstructionReferences", Label = "Instruction References")]
        public MFIdentifier[] InstructionReferences { get; set; }

        /// <summary>
        /// Dynamic data to be used by tie identifiers.
        /// </summary>
        [DataMember(Order = 4)]
        [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeLookup, CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup }, AllowEmpty = true)]
        [JsonConfEditor(HelpTextResourceId = "PdfProcessor_pReferenceProperties", Label = "Reference Properties")]
        public MFIdentifier[] ReferenceProperties { get; set; }

        /// <summary>
        /// The distinct value lists of the reference properties.
        /// </summary>
        public IList<int> IntermediateObjectTypes { get; set; }

        /// <summary>
        /// Document where properties are copied from?
        /// </summary>
        [DataMember(Order = 5)]
        [MFPropertyDef(Datatypes = new CyviRelAPI.MFDataType[] { CyviRelAPI.MFDataType.MFDatatypeLookup }, AllowEmpty = true)]
        [JsonConfEditor(HelpTextResourceId = "PdfProcessor_pCreatedFrom", Label = "Created From")]
        public MFIdentifier[] CreatedFrom { get; set; }
        /// <summary>
        /// Deprecated.
        /// </summary>
        [DataMember(Order = 6)]
        [MFDeprecated(Message = ("Is ignored. Processing depth is not set via module configuration, but instead exclusively via the properties of the rendition instruction object."))]
        public int XmlProcessingDepth { get; set; }

        /// <summary>
        /// Two members share Order 7, and the next pair shares Order 9, so their relative position
        /// in serialized output is not set by Order alone. The editor enforces a minimum of 1
        /// second, with 30 as the default.
        /// </summary>
        [DataMember(Order = 7)]
        [JsonConfIntegerEditor(DefaultValue = 30, HelpTextResourceId = "PdfProcessor_pMaxPollingIntervalInSeconds", Label = "$$MSM_MaxPollingIntervalInSeconds_Label", Min = 1)]
        public int MaxPollingIntervalInSeconds { get; set; } = 30;

        /// <summary>
        /// Upper bound on PDF processors running at once; default 5 and at least 1 in the editor.
        /// </summary>
        [DataMember(Order = 7)]
        [JsonConfIntegerEditor(DefaultValue = 5, Min = 1, HelpTextResourceId = "PdfProcessor_pMaxNumberOfConcurrentPDFProcessors", Label = "Max Number of Concurrent PDF Processors")]
        public int MaxNumberOfConcurrentPDFProcessors { get; set; } = 5;

        /// <summary>
        /// Default for overlay font embedding in rendition instructions; disabled by default.
        /// </summary>
        [DataMember(Order = 9)]
        [JsonConfEditor(DefaultValue = false, HelpTextResourceId = "PdfProcessor_pOverlayFontEmbedding", Label = "Overlay Font Embedding Default")]
        public bool OverlayFontEmbedding { get; set; }

        /// <summary>
        /// Max number of waits when converting PDF.
        /// </summary>
        [DataMember(Order = 9)]
        [JsonConfIntegerEditor(DefaultValue = 25, HelpTextResourceId = "PdfProcessor_pPDFConversionRetryCount", Label = "PDF Conversion Retry Count", Min = 1)]
        public int PDFConversionRetryCount { get; set; } = 25;

        /// <summary>
        /// Although this initializer creates an empty list, the constructor body runs afterwards
        /// and sets Renditions to null, which is why every method here checks it for null.
        /// </summary>
        [DataMember(Order = 10)]
        [JsonConfEditor(HelpTextResourceId = "PdfProcessor_pRenditions", ChildName = "Rendition")]
        public List<ComboRenditionItem> Renditions { get; set; } = new List<ComboRenditionItem>();

        /// <summary>
        /// EmitDefaultValue = false leaves the value out of serialized output when it is false. The
        /// ShowWhen expression tests this same key's value, so the editor shows the field only once
        /// it is already true.
        /// </summary>
        [DataMember(Order = 10, EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Always Use Internal ID with Insert Property", DefaultValue = false, HelpTextResourceId = "PdfProcessor_pAlwaysUseInternalIdWithInsertProperty", ShowWhen = ".parent._children{.key=='AlwaysUseInternalIdWithInsertProperty' && .value}")]
        public Boolean AlwaysUseInternalIdWithInsertProperty { get; set; }

        /// <summary>
        /// Hidden from the editor and settable only inside the assembly; defaults to 10.
        /// </summary>
        [DataMember(Order = 12)]
        [JsonConfEditor(Hidden = true, DefaultValue = 10)]
        public int SetToPendingBatchSize { get; internal set; } = 10;

        /// <summary>
        /// The label presents this as a general task timeout in minutes; the default is 1.
        /// </summary>
        [DataMember(Order = 11)]
        [JsonConfEditor(Label = "Task Timeout (in minutes)", DefaultValue = 1, HelpTextResourceId = "PdfProcessor_pTaskTimeoutInMinutes")]
        public int TaskRestoreToWaitingTimeoutInMinutes { get; set; } = 1;

        /// <summary>
        /// Hidden editor switch, off unless set explicitly in the stored configuration.
        /// </summary>
        [DataMember(Order = 11)]
        [JsonConfEditor(Hidden = true)]
        public bool UseAlternativePDFConcatenator { get; set; } = false;

        /// <summary>
        /// Field initializers run before this body, so after construction Renditions is null rather
        /// than the empty list declared above.
        /// </summary>
        public PDFProcessorConfiguration()
        {
            this.StructureFree = false;
            this.Renditions = null;
            this.UseAlternativePDFConcatenator = false;
        }

        /// <summary>
        /// Completes configuration by resolving any unresolved identifiers and
        /// performing any other necessary operations on the configuration.
        /// </summary>
        /// <param name="vault"></param>
        internal void CompleteConfiguration(Vault vault)
        {
            // Any exception in the steps below stops the remaining resolution and marks the
            // configuration invalid. Identifiers already resolved before the failure keep their
            // resolved state.
            try
            {
                PDFProcessor.Classes.DocumentRenditionInstruction.Resolve(vault, typeof(ObjectClass), false);
                if (PDFProcessor.Classes.DocumentRenditionInstruction.IsResolved)
                {
                    // Walks from the instruction class to its object type and then to that type's
                    // default property definition. That property's GUID becomes the sole
                    // instruction reference.
                    var classRendInstr = vault.ClassOperations.GetObjectClass((int)PDFProcessor.Classes.DocumentRenditionInstruction);
                    var objtypeRendInstr = vault.ObjectTypeOperations.GetObjectType(classRendInstr.ObjectType);
                    var refProp = vault.PropertyDefOperations.GetPropertyDef(objtypeRendInstr.DefaultPropertyDef);
                    // Instruction references that are already configured are kept; the default is
                    // applied only when none exist.
                    if (InstructionReferences.IsNullOrEmpty())
                    {
                        InstructionReferences = new MFIdentifier[] { new MFIdentifier(refProp.GUID) };
                    }
                }

                // When ReferenceProperties is null or empty, IntermediateObjectTypes is left
                // untouched, which is null unless set elsewhere.
                if (!ReferenceProperties.IsNullOrEmpty())
                {
                    foreach (var rp in ReferenceProperties)
                    {
                        rp.Resolve(vault, typeof(PropertyDef), false);
                    }

                    // Maps each reference property to the value list it points at and keeps each
                    // list once. For example, three properties on lists 101, 101 and 102 produce
                    // [101, 102].
                    IntermediateObjectTypes = ReferenceProperties.Select((r) => vault.PropertyDefOperations.GetPropertyDef(r.Resolve(vault, typeof(PropertyDef), false)).ValueList).Distinct().ToList();
                }

                if (Renditions != null)
                {
                    foreach (var rendition in Renditions)
                    {
                        // The output class is only needed when the rendition is not written back
                        // into the source file. An empty class is replaced by identifier 0 before
                        // resolving.
                        if (!rendition.InplaceFileReplace)
                        {
                            if (MFIdentifier.IsNullOrEmpty(rendition.OutputClass))
                                rendition.OutputClass = new MFIdentifier(0);

                            rendition.OutputClass.Resolve(vault, typeof(ObjectClass), false);
                        }

                        // Blank or whitespace-only name formats receive a two-placeholder default.
                        if (string.IsNullOrWhiteSpace(rendition.NameFormat))
                        {
                            rendition.NameFormat = "{0}:{1}";
                        }

                        // The target list is replaced by whatever FillAndInitTargets returns for
                        // it.
                        rendition.EnabledTargets = ComboRenditionItem.FillAndInitTargets(vault, rendition.EnabledTargets);

                        foreach (var part in rendition.Parts)
                        {
                            if (part.Reference != null)
                            {
                                foreach (var r in part.Reference)
                                {
                                    // Null reference entries are skipped.
                                    if (null != r)
                                    {
                                        // Each of Property, ObjType and Class is resolved against
                                        // its own API type when set; an empty identifier is
                                        // replaced with null instead of being resolved.
                                        if (!MFIdentifier.IsNullOrEmpty(r.Property))
                                            r.Property.Resolve(vault, typeof(PropertyDef), false);
                                        else
                                            r.Property = null;

                                        if (!MFIdentifier.IsNullOrEmpty(r.ObjType))
                                            r.ObjType.Resolve(vault, typeof(ObjType), false);
                                        else
                                            r.ObjType = null;

                                        if (!MFIdentifier.IsNullOrEmpty(r.Class))
                                            r.Class.Resolve(vault, typeof(ObjectClass), false);
                                        else
                                            r.Class = null;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The exception details are discarded; only the validity flag records the failure.
                IsValid = false;
            }
        }

        /// <summary>
        /// Validates this configuration
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="validationResult"></param>
        internal void Validate(Vault vault, ValidationResultBase validationResult)
        {
            // Failures are collected across all renditions and parts, so every problem is reported
            // before validity is set once at the end.
            bool failed = false;

            if (Renditions != null)
            {
                foreach (var rendition in Renditions.Where(r => (r != null)))
                {
                    // A rendition with a blank key is reported and skips the duplicate check,
                    // since there is no key to compare.
                    if (string.IsNullOrWhiteSpace(rendition.Key))
                    {
                        // A Rendition object without "Key" is invalid.
                        validationResult.ReportCustomFailure(this, Resources.TextResources.CustomFailureTypeRenditionsKey, "", Resources.TextResources.MissingConfigurationValue, true);
                        failed = true;
                    }
                    else
                    {
                        // Counts every entry with the same key, this one included, so exactly one
                        // match means unique. Two renditions sharing a key are each reported, once
                        // per duplicate. Null entries in Renditions are skipped by this lambda.
                        if (Renditions.FindAll(r => r != null && r.Key == rendition.Key).Count != 1)
                        {
                            // A Rendition identified with Key exists more than once:
                            validationResult.ReportCustomFailure(this, Resources.TextResources.CustomFailureTypeRendition, rendition.Key, Resources.TextResources.DuplicateRenditionKey, true);
                            failed = true;
                        }
                    }

                    // c is the 1-based position of the part within its rendition and is used in
                    // the failure messages. Null parts still advance it, so a part that follows a
                    // null entry in second place is reported as 3.
                    int c = 0;
                    // Null or empty Parts lists are skipped entirely.
                    if (!rendition.Parts.IsNullOrEmpty())
                        foreach (var part in rendition.Parts)
                        {
                            c++;
                            if (part is not null)
                            {
                                // A Generate part needs exactly one of RenditionInstruction or
                                // RenditionKey. Setting both, setting neither, or giving a key
                                // that matches no rendition in Renditions each produce one
                                // failure, and only the first matching branch reports.
                                if (part.Mode == DocumentPart.GenerationMode.Generate)
                                {
                                    // if mode is Custom e.g. processing custom part, either an RenditionInstruction or RenditionKey should be defined:
                                    if (!MFIdentifier.IsNullOrEmpty(part.RenditionInstruction) && !string.IsNullOrEmpty(part.RenditionKey))
                                    {
                                        validationResult.ReportCustomFailure(this, Resources.TextResources.CustomFailureTypeConfiguration, (MFIdentifier)"RenditionKey", string.Format(Resources.TextResources.PDFCustomPartReportInstructionAndKey, rendition.Key, c), true);
                                        failed = true;
                                    }
                                    else if (MFIdentifier.IsNullOrEmpty(part.RenditionInstruction) && string.IsNullOrEmpty(part.RenditionKey))
                                    {
                                        validationResult.ReportCustomFailure(this, Resources.TextResources.CustomFailureTypeConfiguration, (MFIdentifier)"RenditionInstruction", string.Format(Resources.TextResources.PDFCustomPartModeNeedsRendition, rendition.Key, c), true);
                                        failed = true;
                                    }
                                    else if (!string.IsNullOrEmpty(part.RenditionKey) && !Renditions.Any((item) => item != null && item.Key == part.RenditionKey))
                                    {
                                        /*
                                        * Does not exist in Renditions.
                                        */
                                        validationResult.ReportCustomFailure(this, Resources.TextResources.CustomFailureTypeConfiguration, (MFIdentifier)"RenditionKey", string.Format(Resources.TextResources.PDFCustomPartBadRenditionKey, rendition.Key, c, part.RenditionKey), true);
                                        failed = true;
                                    }
                                }

                                // The same three checks apply to the alternate instruction and key
                                // whenever alternate conditions exist, whatever the part's mode.
                                if (!part.AltConditions.IsNullOrEmpty())
                                {
                                    // If alternative conditions are set, then the matching rendition must defined.
                                    if (!MFIdentifier.IsNullOrEmpty(part.AltRenditionInstruction) && !string.IsNullOrEmpty(part.AltRenditionKey))
                                    {
                                        validationResult.ReportCustomFailure(this, Resources.TextResources.CustomFailureTypeConfiguration, (MFIdentifier)"AltRenditionKey", string.Format(Resources.TextResources.PDFCustomPartAltRenditionInstructionAndKey, rendition.Key, c), true);
                                        failed = true;
                                    }
                                    else if (MFIdentifier.IsNullOrEmpty(part.AltRenditionInstruction) && string.IsNullOrEmpty(part.AltRenditionKey))
                                    {
                                        validationResult.ReportCustomFailure(this, Resources.TextResources.CustomFailureTypeConfiguration, (MFIdentifier)"AltRenditionInstruction", string.Format(Resources.TextResources.PDFCustomPartAltCondNeedsAltRendition, rendition.Key, c), true);
                                        failed = true;
                                    }
                                    else if (!string.IsNullOrEmpty(part.AltRenditionKey) && !Renditions.Any((item) => item != null && item.Key == part.AltRenditionKey))
                                    {
                                        /*
                                        * Does not exist in Renditions.
                                        */
                                        validationResult.ReportCustomFailure(this, Resources.TextResources.CustomFailureTypeConfiguration, (MFIdentifier)"AltRenditionKey", string.Format(Resources.TextResources.PDFCustomPartBadAltRenditionKey, rendition.Key, c, part.AltRenditionKey), true);
                                        failed = true;
                                    }
                                }
                            }
                        }
                }
            }

            // Validity is only ever set to false here; a run with no failures leaves any earlier
            // state as it was.
            if (failed)
                this.SetValidity(false);
        }

        /// <summary>
        /// Class specifying available renditions.
        /// </summary>
        internal class RenditionEntryObject
        {
            public string Key { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Returns all renditions available.
        /// </summary>
        /// <returns></returns>
        internal IEnumerable<RenditionEntryObject> GetAvailableRenditions(ObjVerEx source)
        {
            if (Renditions != null)
                foreach (var rendition in Renditions.Where(r => (r != null)))
                    if (source is null || rendition.EnabledTargets is null || rendition.EnabledTargets.Count == 0 || ComboRenditionProcessor.ObjectMatchesAnyTarget(source, rendition.EnabledTargets))
                        yield return new RenditionEntryObject() { Key = rendition.Key, Name = rendition.Name };
        }
    }
}
