/*
 * Builds one combined PDF rendition for a vault object from a configured list of document parts,
 * then stores it either into the source object itself or into a separate output object. The entry
 * points look up the rendition by the key held on the processing instruction. ProcessToTemp then
 * walks each part, resolves the part's targets through a chain of references, and turns each
 * target into PDF files by taking ready PDFs, converting files, rendering a property report,
 * running another rendition instruction or nesting another combo rendition. The pieces are
 * concatenated in order. Creation of new output objects is queued in CommitActivities, which runs
 * its activities against a vault and then deletes their temporary files. A RenditionTracker is
 * entered at the start of every ProcessToTemp call, including nested ones, and exited once
 * post-processing succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Xsl;

using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRelAPI;
using static CyviRel.ComplianceKit.PDFProcessor.PDFProcessor;

namespace CyviRel.ComplianceKit.PDFProcessor
{
    public class ComboRenditionProcessor : PDFProcessorBase
    {
        public bool UsePdfTronForConcatenation { get; private set; }

        public ComboRenditionProcessor(CyviRel.ComplianceKit.PDFProcessor.PDFProcessorModule pdfModule) : base(pdfModule) 
        {
            // The concatenation engine choice is copied once from the module here, and every
            // XMLProcessConfig this processor builds passes it on.
            this.UsePdfTronForConcatenation = pdfModule.UsePdfTronForConcatenation;
        }

        /// <summary>
        /// We don't need any XML results in this procesor. Everything is created from RD files
        /// </summary>
        public override XMLProcessConfig GetXmlProcessConfig(CyviRel.VAF.Common.ObjVerEx processingInstruction)
        {
            // Both process depths are zero, so no related objects are read into XML for this
            // processor; only the engine flag varies between instances.
            return new XMLProcessConfig
            {
                DirectProcessDepth = 0,
                IndirectProcessDepth = 0,
                StoreIntoVault = true,
                DontNeedAnyXml = true,
                UsePdfTronForConcatenation = this.UsePdfTronForConcatenation
            };
        }

        public override void ProcessObject(CyviRel.VAF.Common.ObjVerEx sourceObject, CyviRel.VAF.Common.ObjVerEx processingInstruction, CyviRelAPI.LoginAccount loginAccount, CommitActivities activities)
        {
            // The rendition key comes from a text property on the processing instruction, and Find
            // returns the first configured rendition whose key is equal by ordinal comparison.
            var renditionKey = processingInstruction.GetPropertyText(Properties.CustomRenditionKey);
            var rendition = this.PdfProcessor.Config.Renditions.Find(item => item.Key == renditionKey);
            if (rendition == null)
            {
                throw new PDFProcessorException(string.Format(TextResources.UndefinedReport, renditionKey));
            }
            // A fresh tracker is used for each top-level call, so nesting state never carries over
            // between separate ProcessObject calls.
            RenditionTracker renditionTracker = new RenditionTracker();
            // Passing the caller's activities through means nothing is committed here when the
            // caller supplies them; a null value makes ProcessOneComboReport commit by itself.
            ProcessOneComboReport(sourceObject, processingInstruction, rendition, loginAccount, activities, renditionTracker);
        }

        public override AutoTempFile ProcessObjectToTempResults(CyviRel.VAF.Common.ObjVerEx sourceObject, CyviRel.VAF.Common.ObjVerEx processingInstruction, CyviRelAPI.LoginAccount loginAccount, RenditionTracker renditionTracker)
        {
            // Same lookup as ProcessObject, but the PDF is only built and returned; the caller
            // owns the returned temp file and must dispose it, and nothing is stored in the vault.
            var renditionKey = processingInstruction.GetPropertyText(Properties.CustomRenditionKey);
            var rendition = this.PdfProcessor.Config.Renditions.Find(item => item.Key == renditionKey);
            if (rendition == null)
            {
                throw new PDFProcessorException(string.Format(TextResources.UndefinedReport, renditionKey));
            }
            string singleSourceFileName;
            // The single source file name is only needed for in-place replacement, so it is
            // discarded here.
            return ProcessToTemp(sourceObject, processingInstruction, rendition, loginAccount, renditionTracker, out singleSourceFileName);
        }

        /// <summary>
        /// Precedence is: a non-empty OutputClass lookup on the processing instruction, then the
        /// rendition's configured OutputClass, and only when both the instruction and the rendition
        /// are null the base class rule.
        /// </summary>
        protected int ResolveOutputClassId(CyviRel.VAF.Common.ObjVerEx processingInstruction, ComboRenditionItem rendition)
        {
            if (processingInstruction != null)
            {
                var pvOutputClass = processingInstruction.GetProperty(Properties.OutputClass);
                // A property that is present but empty falls through to the rendition, so an
                // instruction can leave the class blank to use the configured default.
                if (pvOutputClass != null && pvOutputClass.Value != null && !pvOutputClass.Value.IsNULL())
                {
                    return pvOutputClass.Value.GetLookupID();
                }
            }
            if (rendition != null)
            {
                return rendition.OutputClass.ID;
            }
            return base.ResolveOutputClassId(processingInstruction);
        }

        public void ProcessOneComboReport(CyviRel.VAF.Common.ObjVerEx sourceObject, CyviRel.VAF.Common.ObjVerEx processingInstruction, ComboRenditionItem rendition, CyviRelAPI.LoginAccount loginAccount, CommitActivities activities, RenditionTracker renditionTracker)
        {
            // Use the latest version of the object so that its properties are up to date
            var refreshedObjVerEx = new CyviRel.VAF.Common.ObjVerEx(sourceObject.Vault, sourceObject.Vault.ObjectOperations.GetLatestObjVerEx(sourceObject.ObjID, true, false, false));

            // check that our object falls within a target
            if (rendition.EnabledTargets != null && rendition.EnabledTargets.Count > 0 && !ObjectMatchesAnyTarget(refreshedObjVerEx, rendition.EnabledTargets))
            {
                // With no enabled targets configured, every object is accepted; otherwise the
                // refreshed object must match at least one target by type, class, workflow and
                // state.
                throw new ArgumentException(string.Format(TextResources.IncompatibleReport, rendition.Key));
            }

            // autoCommit records whether this method created the activity queue, because only the
            // creator may execute and clean it up.
            bool autoCommit = false;
            try
            {
                if (activities == null)
                {
                    autoCommit = true;
                    activities = new CommitActivities(sourceObject);
                }
                // The refreshed object is used for building and uploading, while the queue was
                // created from the object version that was passed in.
                CreateAndUpload(refreshedObjVerEx, processingInstruction, rendition, loginAccount, activities, renditionTracker);
                if (autoCommit)
                {
                    // ExecuteAll is skipped when the caller owns the queue, so their later
                    // ExecuteAll runs these activities together with any others.
                    activities.ExecuteAll(sourceObject.Vault);
                }
            }
            finally
            {
                if (autoCommit && activities != null)
                {
                    // Cleanup runs after success as well as after failure, deleting queued
                    // temporary files and emptying the queue once the activities have been
                    // executed.
                    activities.Cleanup();
                }
            }
        }

        protected void CreateAndUpload(CyviRel.VAF.Common.ObjVerEx sourceObject, CyviRel.VAF.Common.ObjVerEx processingInstruction, ComboRenditionItem rendition, CyviRelAPI.LoginAccount loginAccount, CommitActivities activities, RenditionTracker renditionTracker)
        {
            string singleSourceFileName;
            // The using block disposes the combined PDF after either the in-place update or the
            // queued creation has taken what it needs.
            using (var pdfFile = ProcessToTemp(sourceObject, processingInstruction, rendition, loginAccount, renditionTracker, out singleSourceFileName))
            {
                // An ignored rendition or an empty build ends here without touching the vault.
                if (pdfFile == null || !pdfFile.IsValid)
                {
                    // nothing done
                    return;
                }
                // Saving PDF into source
                var inplaceReplace = rendition.InplaceFileReplace;
                // StorePdfIntoSource yields a nullable flag: null leaves the rendition's
                // InplaceFileReplace in effect, while true or false overrides it.
                var storeIntoSource = PDFProcessorBase.StorePdfIntoSource(processingInstruction);
                // The processing instruction setting overrides the rendition setting if set
                if (storeIntoSource.HasValue)
                {
                    inplaceReplace = storeIntoSource.Value;
                }

                if (inplaceReplace)
                {
                    ObjectFiles sourceFile;
                    bool pdfSourcelookUsed;
                    // The file source may differ from the source object, and the resulting file
                    // collection is used only to choose the title below.
                    PdfProcessor.GetPdfProcessingInstructionFileSource(sourceObject, processingInstruction, out sourceFile, out pdfSourcelookUsed);
                    var title = sourceObject.Title;
                    // Title choice example: one ready PDF named "Spec" gives "Spec"; otherwise the
                    // title at index 1 of the source files; with no source files the object title
                    // is kept.
                    if (sourceFile != null && sourceFile.Count > 0)
                    {
                        // Use the single source file name if known
                        if (!string.IsNullOrEmpty(singleSourceFileName))
                        {
                            title = singleSourceFileName;
                        }
                        else
                        {
                            title = sourceFile[1].Title; // Use the existing title of source files
                        }
                    }
                    //Update output object metadata
                    UpdateOutputObject(
                        title, 
                        sourceObject, 
                        processingInstruction, 
                        sourceObject, 
                        pdfFile,
                        rendition.ExactVersion,
                        rendition.VisibleOnlyToCaller,
                        activities);
                }
                else
                {
                    // Without in-place replacement, an existing rendition object is updated or
                    // creation of a new one is queued.
                    UpdateRenditionIntoVault(sourceObject, processingInstruction, rendition, pdfFile, activities);
                }
            }
        }

        /// <summary>
        /// Collects PDF files of one object according to the part's multi-file mode and downloads
        /// each into its own temp file, which the caller must dispose.
        /// </summary>
        protected List<AutoTempFile> TakeReadyFiles(ObjVerEx sourceObjVerEx, DocumentPart part, out string singleSourceFileName)
        {
            // Stays empty unless exactly one PDF is taken, so callers can tell whether a single
            // file name is available.
            singleSourceFileName = string.Empty;
            var sourceFiles = new List<AutoTempFile>();
            List<ObjectFile> pdfObjectFiles = new List<ObjectFile>();
            List<ObjectFile> objectFiles = sourceObjVerEx.Vault.ObjectFileOperations.GetFiles(sourceObjVerEx.ObjVer).Cast<ObjectFile>().ToList();
            if (part.MfdOnReadyMode == DocumentPart.ReadyModeMfd.TakeFirstPdf && part.OrderModeMfdFile == DocumentPart.MfdFileOrderMode.ByTitle)
            {
                // Sorting by title only matters for TakeFirstPdf, where it makes "first" mean
                // alphabetically first instead of the vault's file order; for example b.pdf,
                // a.docx, a.pdf gives a.pdf. CompareTo here uses culture-sensitive comparison.
                objectFiles.Sort((x, y) => x.Title.CompareTo(y.Title));
            }
            // IgnoreMfd skips objects with more than one file entirely; a single-file object still
            // contributes its file if it is a PDF.
            if (part.MfdOnReadyMode == DocumentPart.ReadyModeMfd.IgnoreMfd && objectFiles.Count > 1)
            {
                return sourceFiles;
            }
            foreach (ObjectFile objectFile in objectFiles)
            {
                // Only the extension decides, compared in lower case, so "PDF" and "Pdf" also
                // qualify and non-PDF files are never included by this method.
                if (objectFile.Extension.ToLower() == "pdf")
                {
                    // TakeAllPdfs keeps every PDF, TakeFirstPdf keeps only the first one met after
                    // the optional sort, and IgnoreMfd reaching this point has at most one file.
                    if ((part.MfdOnReadyMode == DocumentPart.ReadyModeMfd.TakeAllPdfs) || 
                        (part.MfdOnReadyMode == DocumentPart.ReadyModeMfd.TakeFirstPdf && pdfObjectFiles.Count == 0) || 
                        (part.MfdOnReadyMode == DocumentPart.ReadyModeMfd.IgnoreMfd))
                    {
                        pdfObjectFiles.Add(objectFile);
                    }
                }
            }
            foreach (var pdfObjectFile in pdfObjectFiles)
            {
                // Each temp file is created with the source extension so later tools see a .pdf
                // path.
                AutoTempFile autoTempFile = AutoTempFile.Create(pdfObjectFile.Extension);
                sourceObjVerEx.Vault.ObjectFileOperations.DownloadFile(pdfObjectFile.ID, pdfObjectFile.Version, autoTempFile.Path);
                sourceFiles.Add(autoTempFile);
            }
            if (pdfObjectFiles.Count == 1)
            {
                singleSourceFileName = pdfObjectFiles[0].Title;
            }
            return sourceFiles;
        }

        /// <summary>
        /// Builds the combined PDF for one rendition and returns it as a temp file owned by the
        /// caller; nested renditions call back into this method with the same tracker.
        /// </summary>
        protected AutoTempFile ProcessToTemp(CyviRel.VAF.Common.ObjVerEx sourceObject, CyviRel.VAF.Common.ObjVerEx processingInstructionMain, ComboRenditionItem rendition, CyviRelAPI.LoginAccount loginAccount, RenditionTracker renditionTracker, out string singleSourceFileName)
        {
            singleSourceFileName = string.Empty;
            // Entering before any work lets the tracker see this rendition as active while nested
            // parts are processed.
            renditionTracker.EnterRendition(sourceObject, processingInstructionMain, rendition.Key);
            // partFiles gathers every intermediate PDF in part order, then target order within
            // each part, which is the page order of the output.
            var partFiles = new List<AutoTempFile>();
            try
            {
                var currentTime = -100;
                try
                {
                    // A matching rendition-level ignore condition returns an empty file for the
                    // whole rendition before any part is resolved.
                    if (!rendition.IgnoreConditions.IsNullOrEmpty() && rendition.IgnoreConditions.IsMatch(sourceObject, true, currentTime))
                    {
                        return AutoTempFile.Empty;
                    }
                }
                catch (Exception ex)
                {
                    // Condition evaluation errors are rewrapped as PDFProcessorException, keeping
                    // the message and the original exception as the inner one.
                    throw new PDFProcessorException(ex.Message, false, ex);
                }
                foreach (var part in rendition.Parts)
                {
                    // Targets can be the source object itself or objects reached through the
                    // part's reference chain, and can be empty, in which case the part contributes
                    // nothing.
                    var targets = GetPartTargets(sourceObject, part);
                    ObjVerEx altRenditionInstructions = null;
                    ObjVerEx renditionInstructions = null;
                    var mode = part.Mode;
                    // Both instruction objects are resolved once per part, not per target; either
                    // can come back null, which selects the nested combo branch below.
                    PdfProcessor.Config.ReportToObjVerEx(sourceObject.Vault, part.RenditionInstruction, out renditionInstructions);
                    PdfProcessor.Config.ReportToObjVerEx(sourceObject.Vault, part.AltRenditionInstruction, out altRenditionInstructions);
                    foreach (var target in targets)
                    {
                        var localRenditionKey = string.IsNullOrEmpty(part.RenditionKey) ? string.Empty : part.RenditionKey;
                        // Per-target copies let an alternate condition switch the key,
                        // instructions and mode for one target without affecting the others.
                        var localRenditionInstructions = renditionInstructions;
                        var localTarget = target;
                        var localMode = mode;
                        try
                        {
                            // A matching ignore condition skips only this target; the other
                            // targets of the part still contribute.
                            if (!part.IgnoreConditions.IsNullOrEmpty() && part.IgnoreConditions.IsMatch(target, true, currentTime))
                            {
                                continue;
                            }
                            // When an alternate condition matches, the alternate key and
                            // instructions are used and the mode is forced to Generate, so the
                            // Ready, Convert and Report branches are bypassed for this target.
                            if (!part.AltConditions.IsNullOrEmpty() && part.AltConditions.IsMatch(target, true, currentTime))
                            {
                                localRenditionKey = string.IsNullOrEmpty(part.AltRenditionKey) ? string.Empty : part.AltRenditionKey;
                                localRenditionInstructions = altRenditionInstructions;
                                localMode = DocumentPart.GenerationMode.Generate;
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new PDFProcessorException(ex.Message, false, ex);
                        }
                        // Ready files to PDF
                        if (localMode == DocumentPart.GenerationMode.Ready)
                        {
                            // A checked-out version is replaced by the latest checked-in version
                            // so files are read from a committed state.
                            if (localTarget.Info.ThisVersionCheckedOut)
                            {
                                localTarget = new ObjVerEx(localTarget.Vault, localTarget.ObjVer.Type, localTarget.ObjVer.ID, localTarget.Info.LatestCheckedInVersion);
                            }
                            // singleSourceFileName is overwritten for each Ready target, so only
                            // the last one survives before the checks that clear it.
                            var filesReady = TakeReadyFiles(localTarget, part, out singleSourceFileName);
                            partFiles.AddRange(filesReady);
                            // With more than one target the name cannot stand for the whole
                            // output, so it is cleared even though files were collected.
                            if (targets.Count > 1)
                            {
                                // multiple targets are not supported by filename changing
                                singleSourceFileName = string.Empty;
                            }
                        }
                        // Convert other files to PDF
                        else if (localMode == DocumentPart.GenerationMode.Convert)
                        {
                            var fileObjVerEx = target;
                            if (fileObjVerEx.Info.ThisVersionCheckedOut)
                            {
                                fileObjVerEx = new ObjVerEx(target.Vault, target.ObjVer.Type, target.ObjVer.ID, target.Info.LatestCheckedInVersion);
                            }
                            ObjectFiles objectFiles = fileObjVerEx.Vault.ObjectFileOperations.GetFiles(fileObjVerEx.ObjVer);
                            // An object without files adds nothing to the output in Convert mode.
                            if (objectFiles.Count > 0)
                            {
                                // Every file of the object is converted separately; files that
                                // yield no valid PDF are dropped without error.
                                var conversionProcessor = new PDFConversionProcessor(this.PdfProcessor);
                                foreach (ObjectFile objectFile in objectFiles)
                                {
                                    AutoTempFile convertedFile;
                                    conversionProcessor.ConvertToPdf(target, objectFile, out convertedFile, false);
                                    if (convertedFile != null && convertedFile.IsValid)
                                    {
                                        partFiles.Add(convertedFile);
                                    }
                                }
                            }
                        }
                        else if (localMode == DocumentPart.GenerationMode.Report)
                        {
                            var reportProcessor = new StandaloneReportProcessor(PdfProcessor);
                            // StoreIntoVault is false because the report is only an intermediate
                            // PDF that gets merged into the combined output.
                            XMLProcessConfig xmlProcessConfig = new XMLProcessConfig() { StoreIntoVault = false, UsePdfTronForConcatenation = this.UsePdfTronForConcatenation };
                            // The report is built from the properties of each target, so every
                            // target of a Report part gets its own properties.
                            var xmlDoc = Utilities.GetPropertyXml(target, xmlProcessConfig, loginAccount);
                            // The default stylesheet is used when the part names none, and the
                            // path is resolved against the process's current directory;
                            // Path.Combine returns an absolute part.Xslt unchanged.
                            var xslt = "RecursiveAllProperties.xslt";
                            if (!string.IsNullOrEmpty(part.Xslt))
                            {
                                xslt = part.Xslt;
                            }
                            xslt = Path.Combine(Directory.GetCurrentDirectory(), xslt);

                            // Format with XSL
                            var xslDoc = new XmlDocument();
                            // The stylesheet is loaded from disk for every target, so a missing
                            // file fails the whole rendition with an exception.
                            xslDoc.Load(xslt);
                            PreProcessXslt(xslDoc, "");
                            var tempReportFile = reportProcessor.TransformIntoPdf(xmlDoc, xslDoc, null);
                            // A report that produces no valid PDF is skipped instead of failing
                            // the rendition.
                            if (tempReportFile != null && tempReportFile.IsValid)
                            {
                                partFiles.Add(tempReportFile);
                            }
                        }
                        else if (localRenditionInstructions == null)
                        {
                            // Nested combo rendition
                            var innerRendition = PdfProcessor.Config.Renditions.Find(item => item.Key == localRenditionKey);
                            if (innerRendition == null)
                            {
                                throw new PDFProcessorException(string.Format(TextResources.UndefinedReport, localRenditionKey));
                            }
                            string innerSourceFileName;
                            // A nested rendition re-enters ProcessToTemp with the same tracker.
                            // The tracker sees every EnterRendition and ExitRendition pair, so a
                            // rendition that contains itself passes through it again.
                            AutoTempFile tempPartFile = this.ProcessToTemp(localTarget, localRenditionInstructions, innerRendition, loginAccount, renditionTracker, out innerSourceFileName);
                            partFiles.Add(tempPartFile);
                        }
                        else
                        {
                            // Process the target with the rendition instruction
                            var recursiveTarget = target;
                            // For document rendition instructions the target is reloaded at its
                            // latest version so the instruction works on current data.
                            if (localRenditionInstructions.Class == (int)Classes.DocumentRenditionInstruction)
                            {
                                recursiveTarget = new ObjVerEx(target.Vault, target.Vault.ObjectOperations.GetLatestObjVerEx(target.ObjID, false, false, false));
                            }
                            // Any other instruction is handed back to the main processor, which
                            // picks the matching processor and returns its temp PDF.
                            var tempPartFile = PdfProcessor.ProcessToTemp(recursiveTarget, localRenditionInstructions, loginAccount, renditionTracker);
                            partFiles.Add(tempPartFile);
                        }
                    }
                }
                // With several parts the output is a mix of sources, so a file name taken from one
                // part would be misleading.
                if (rendition.Parts.Count() > 1)
                {
                    // multiple targets are not supported by filename changing
                    singleSourceFileName = string.Empty;
                }

                // Concatenate Files
                var finalPdf = Utilities.ConcatenatePdfs(partFiles, this.UsePdfTronForConcatenation, -1);
                try
                {
                    // Post-processing effects are applied to the combined file in place before the
                    // tracker records the rendition as finished.
                    this.ApplyPostProcessEffectsToFile(sourceObject, processingInstructionMain, loginAccount, finalPdf.Path, renditionTracker);
                    renditionTracker.ExitRendition(sourceObject, processingInstructionMain, rendition.Key);
                    return finalPdf;
                }
                catch (Exception)
                {
                    // On failure the combined file is disposed here because the caller never
                    // receives it.
                    finalPdf.Dispose();
                    throw;
                }
            }
            finally
            {
                // remove part temporary files
                partFiles.ForEach(i => i.Dispose());
            }
        }

        /// <summary>
        /// Starts the reference walk from the single source object at step zero; a part without
        /// references yields just the source.
        /// </summary>
        private List<ObjVerEx> GetPartTargets(ObjVerEx targetObjVerEx, DocumentPart part)
        {
            return GetPartTargets(new List<ObjVerEx> { targetObjVerEx }, part.Reference, 0);
        }

        /// <summary>
        /// Each step maps the current object set through one reference to the union of the objects
        /// it reaches, then recurses; for example source document to its projects at step 0, then
        /// those projects to their customers at step 1. An empty set stops the walk early.
        /// </summary>
        private List<ObjVerEx> GetPartTargets(List<ObjVerEx> sources, List<Reference> references, int step)
        {
            if (references == null || step >= references.Count || sources.Count == 0)
            {
                return sources;
            }
            var allTargets = new List<ObjVerEx>();

            var reference = references[step];
            // A reference with no property passes the current set through unchanged, so it acts as
            // a no-op step.
            if (reference != null && !MFIdentifier.IsNullOrEmpty(reference.Property))
            {
                foreach (var source in sources)
                {
                    List<CyviRel.VAF.Common.ObjVerEx> targets;
                    if (reference.Reverse)
                    {
                        var reversePropertyDef = source.Vault.PropertyDefOperations.GetPropertyDef(reference.Property.ID);
                        // Reverse lookup requires the property to point at objects of the source's
                        // type; otherwise the referring objects could not be found this way and an
                        // error naming the property and type is thrown.
                        if (reversePropertyDef.ValueList != source.Type)
                        {
                            var sourceTypeName = source.Vault.ObjectTypeOperations.GetObjectType(source.Type).NameSingular;
                            throw new PDFProcessorException(
                                string.Format(
                                    TextResources.PDFIndirectRelationshipError,
                                    reversePropertyDef.Name,
                                    sourceTypeName));
                        }
                        // Reverse finds objects whose property refers to the source, already
                        // narrowed by the reference's type and class.
                        targets = source.GetIndirectReferences(reference.Property, reference.ObjType, reference.Class);
                    }
                    else
                    {
                        // Forward follows the values of the property on the source object itself.
                        targets = source.GetDirectReferences(reference.Property, false, true);
                    }
                    // Type and class filters apply to both directions; an empty filter keeps all
                    // objects.
                    if (reference.ObjType != null && !reference.ObjType.IsEmpty)
                    {
                        targets.RemoveAll(r => r.Type != (int)reference.ObjType.ID);
                    }
                    if (reference.Class != null && !reference.Class.IsEmpty)
                    {
                        targets.RemoveAll(r => r.Class != (int)reference.Class.ID);
                    }
                    // Union drops duplicates by ObjVerEx equality, so an object reached from
                    // several sources is processed only once per step.
                    allTargets = allTargets.Union(targets).ToList();
                }
            }
            else
            {
                allTargets = sources;
            }
            return GetPartTargets(allTargets, references, step + 1);
        }

        /// <summary>
        /// Convenience overload for callers that only need the yes or no result.
        /// </summary>
        internal static bool ObjectMatchesAnyTarget(ObjVerEx objVerEx, List<Target> targets)
        {
            Target _;
            return ObjectMatchesAnyTarget(objVerEx, targets, out _);
        }

        /// <summary>
        /// Returns the first target in list order that matches; a null list never matches, and an
        /// empty list also returns false.
        /// </summary>
        internal static bool ObjectMatchesAnyTarget(ObjVerEx objVerEx, List<Target> targets, out Target matchingTarget)
        {
            matchingTarget = null;
            if (targets == null)
            {
                return false;
            }

            foreach (var target in targets)
            {
                // An empty object type or class in a target acts as a wildcard.
                if (target.ObjType.IsEmpty || target.ObjType.ID == objVerEx.Type)
                {
                    if (target.Class.IsEmpty || target.Class.ID == objVerEx.Class)
                    {
                        // An empty workflow or state list also acts as a wildcard; otherwise the
                        // object's current value must be in the list.
                        if (target.Workflows.Count != 0)
                        {
                            if (!target.Workflows.Exists(wf => wf.ID == objVerEx.Workflow))
                            {
                                continue;
                            }
                        }
                        if (target.States.Count != 0)
                        {
                            if (!target.States.Exists(wfs => wfs.ID == objVerEx.State))
                            {
                                continue;
                            }
                        }
                        matchingTarget = target;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Search for existing rendition objects
        /// </summary>
        protected List<ObjVerEx> FindExistingRenditions(ObjVerEx processingInstruction, ObjVerEx sourceObject, ComboRenditionItem rendition)
        {
            // The source type's default property is the one output objects use to refer back to
            // the source, so it links a rendition to its source.
            var sourceType = sourceObject.Vault.ObjectTypeOperations.GetObjectType(sourceObject.ObjVer.Type);
            var outputClassId = this.ResolveOutputClassId(processingInstruction, rendition);
            MFSearchBuilder sb = new MFSearchBuilder(sourceObject.Vault);
            sb
                .Class(outputClassId)
                .References(sourceType.DefaultPropertyDef, sourceObject)
                .Deleted(false);
            // The key filter is only added when the key property exists in the vault; without it,
            // every rendition object of the class referring to the source matches.
            if (Properties.CustomRenditionKey.IsResolved)
            {
                sb.Property(Properties.CustomRenditionKey, MFDataType.MFDatatypeText, rendition.Key);
            }
            return sb.FindEx((MFSearchFlags)16, false, 0);
        }

        // For custom rendition reports creates output object (or new version) in vault using predefined class
        protected void UpdateRenditionIntoVault(CyviRel.VAF.Common.ObjVerEx sourceObject, CyviRel.VAF.Common.ObjVerEx processingInstruction, ComboRenditionItem rendition, AutoTempFile pdfFile, CommitActivities activities)
        {
            // Property copy settings are resolved up front but are used only when a new object has
            // to be created.
            string directive = null; ObjVerEx copyPropertySource;
            ReportObjectCreation.SetPropertyCopy(processingInstruction, sourceObject, out directive, out copyPropertySource);

            // Update an existing rendition object if there is one
            var existingRenditions = this.FindExistingRenditions(processingInstruction, sourceObject, rendition);
            // Only the first found rendition is considered: it is updated and the method returns,
            // or it throws if it cannot be modified.
            foreach (var existingReport in existingRenditions)
            {
                if (!existingReport.CanModify)
                {
                    throw new PDFProcessorException(string.Format(TextResources.CannotUpdateRendition, existingReport.ID, existingReport.Title));
                }
                UpdateOutputObject(sourceObject, processingInstruction, rendition, existingReport, pdfFile, activities);
                return;
            }

            // The class is resolved again with the same precedence as the search, so a created
            // object is found by the next search.
            var outputClassId = this.ResolveOutputClassId(processingInstruction, rendition);
            // Creation is queued, not done now; it happens when the queue's ExecuteAll runs, using
            // the source object given to that queue.
            activities.AddActivity(new CustomRenditionCreation(pdfFile, processingInstruction, rendition, outputClassId, copyPropertySource, directive, this.PdfProcessor.Config.StructureFree));
        }

        private void UpdateOutputObject(CyviRel.VAF.Common.ObjVerEx sourceObject, CyviRel.VAF.Common.ObjVerEx processingInstruction, ComboRenditionItem rendition, CyviRel.VAF.Common.ObjVerEx existingObject, AutoTempFile pdfFile, CommitActivities activities)
        {
            // NameFormat receives the key as {0} and the source title as {1}; for example "{0} -
            // {1}" with key "Summary" and title "Plan" gives "Summary - Plan".
            var title = string.Format(rendition.NameFormat, rendition.Key, sourceObject.Title);

            this.UpdateOutputObject(title, sourceObject, processingInstruction, existingObject, pdfFile, rendition.ExactVersion, rendition.VisibleOnlyToCaller, activities);
        }
    }

    /// <summary>
    /// Activity - create new object with output report of type specified by <c>processing instruction object</c>
    /// </summary>
    public class CustomRenditionCreation : ReportObjectCreation
    {
        public string RenditionKey { get; }
        public string NameFormat { get; }

        private bool StructureFree { get; }

        /// <summary>
        /// The rendition's exact-version and visibility settings are captured at construction, so
        /// later changes to the rendition object do not affect a queued creation.
        /// </summary>
        public CustomRenditionCreation(AutoTempFile filePath, ObjVerEx processingInstruction, ComboRenditionItem rendition, int outputClassID, ObjVerEx propertySource = null, string propertyCopy = null, bool structureFree = false) : base(filePath, null, outputClassID, processingInstruction, rendition.ExactVersion, rendition.VisibleOnlyToCaller, propertySource, propertyCopy)
        {
            this.RenditionKey = rendition.Key;
            this.NameFormat = rendition.NameFormat;
            this.StructureFree = structureFree;
        }

        /// <summary>
        /// Runs at commit time, building the title from the object passed in then, not from the
        /// object that was current when the activity was queued.
        /// </summary>
        public override IEnumerable<CyviRel.VAF.Common.ObjVerEx> Execute(int originalUser, ObjVerEx objVerEx)
        {
            Vault vault = objVerEx.Vault;

            MFPropertyValuesBuilder propertyBuilder = new MFPropertyValuesBuilder(vault, null);

            this.Title = string.Format(NameFormat, RenditionKey, objVerEx.Title);
            // Storing the key lets FindExistingRenditions find this object later and update it
            // instead of creating another one.
            if (Properties.CustomRenditionKey.IsResolved)
            {
                propertyBuilder.Add(Properties.CustomRenditionKey, MFDataType.MFDatatypeText, RenditionKey);
            }
            // The completed status is set only in structure-free mode and only when both the
            // property and the value list item resolve in this vault.
            if (StructureFree && Properties.PDFStatus.Resolve(vault, typeof(PropertyDef), false).IsResolved && PDFStatus.Completed.Resolve(vault, typeof(ValueListItem), false).IsResolved)
            {
                propertyBuilder.SetLookup(Properties.PDFStatus.ID, PDFStatus.Completed.ID);
            }
            return this.CreateWithProperties(originalUser, objVerEx, propertyBuilder);
        }
    }

    /// <summary>
    /// Queues activities to commit after Processing instruction object is processed in a vault application task.
    /// </summary>
    public class CommitActivities
    {
        /// <summary>
        /// Source object version for activity executions
        /// </summary>
        public ObjVerEx SourceObject { get; private set; }
        /// <summary>
        /// Login account id of processing instruction owner
        /// </summary>
        public int OriginalUser { get; set; }
        /// <summary>
        /// Job processor that needs to be consumed
        /// </summary>
        public ITaskProcessingJob<ProcessPdfDirective> Job { get; set; }
        /// <summary>
        /// Queued activities
        /// </summary>
        public List<IObjectActivity> Activities { get; } = new List<IObjectActivity>();

        private StringBuilder statusLog = new StringBuilder();

        /// <summary>
        /// A queue always has a source object, because ExecuteAll rebuilds it against the vault it
        /// runs in.
        /// </summary>
        public CommitActivities (ObjVerEx objVerEx)
        {
            if (objVerEx == null)
            {
                throw new ArgumentNullException ("objVerEx");
            }
            this.SourceObject = objVerEx;
        }
        /// <summary>
        /// Queues an activity to execute after a Vault or AppTask is committed.
        /// </summary>
        /// <param name="objectActivity"></param>
        public void AddActivity(IObjectActivity objectActivity)
        {
            this.Activities.Add(objectActivity);
        }

        /// <summary>
        /// Executes all queued activities
        /// </summary>
        public List<ObjVerEx> ExecuteAll(Vault vault)
        {
            if (vault == null)
            {
                throw new ArgumentNullException("vault");
            }
            // The source object is rebuilt from its stored info and properties so that activities
            // run against the given vault.
            var sourceObject = new CyviRel.VAF.Common.ObjVerEx(vault, SourceObject.Info, SourceObject.Properties);
            List<ObjVerEx> resultList = new List<ObjVerEx>();
            foreach (var activity in Activities)
            {
                // Each activity is pointed at the executing vault before it runs, then executed as
                // the original user.
                activity.VaultUpdate(vault);
                var results = activity.Execute(this.OriginalUser, sourceObject).ToList();
                var resultStr = string.Join(", ", results.Select(o => o.ToString()));
                Log($"Commited objects: {resultStr}.");
                resultList.AddRange(results);
            }
            return resultList;
        }

        /// <summary>
        /// Deletes every activity's temporary files and empties the queue, so a second call does
        /// nothing and the same queue can be filled again.
        /// </summary>
        public void Cleanup()
        {
            foreach (var activity in this.Activities)
            {
                activity.DeleteTemporaryFiles();
            }
            this.Activities.Clear();
        }

        public void Log(string msg)
        {
            // The log accumulates, and the job, if one is set, receives the whole text each time,
            // not just the newest line.
            statusLog.AppendLine(msg);
            this.Job?.Update(null, statusLog.ToString());
        }
    }
}
