/*
 * Stamps overlays (images, barcodes, text and page numbers) onto a PDF that is being built, driven
 * by overlay objects read from the vault. ProcessOverlays walks a list of overlay objects,
 * descending into overlay groups, and passes page and background settings down from parent to
 * child; the outermost setting that is present wins. Each leaf overlay is sent to one Add method
 * by class, which reads its settings and calls the matching stamp method on ProcessedDocument.
 * Page selections are built by GetPageRange from the page count and the original-page bounds fixed
 * at construction. Temporary image files are kept in TempFiles until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aspose.BarCode;
using Aspose.Pdf;
using CyviRel.ComplianceKit.Resources;
using CyviRel.DocUtils;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Placeholders;
using Newtonsoft.Json;
using static CyviRel.ComplianceKit.PDFProcessor.PDFProcessor;

namespace CyviRel.ComplianceKit.PDFProcessor
{
    public class OverlayProcessing : System.IDisposable
    {
        /// <summary>
        /// Overlay groups already descended into by this instance; shared across all
        /// ProcessOverlays calls, so a group reachable by several paths, or in a cycle, is expanded
        /// only once.
        /// </summary>
        private System.Collections.Generic.HashSet<ObjVerEx> traversedOverlays;
        /// <summary>
        /// Object whose values fill placeholders in barcode text, text stamps and dynamic image
        /// reference trees.
        /// </summary>
        private ObjVerEx placeholderExpansionSource;
        /// <summary>
        /// Total page count of the file given to the constructor; used for %LAST%, %ALL%, %ODD% and
        /// %EVEN%.
        /// </summary>
        private int numOfPages;
        /// <summary>
        /// First and last pages of the original content, after prepended and before appended pages;
        /// substituted for %FIRSTORIGINAL% and %LASTORIGINAL%.
        /// </summary>
        private int firstOriginalPage;
        private int lastOriginalPage;
        /// <summary>
        /// Set only by the constructor that takes an XMLReportProcessing; otherwise null, and font
        /// embedding then defaults to false.
        /// </summary>
        private PDFProcessorConfiguration moduleConfig;

        /// <summary>
        /// Opens the PDF only to count its pages; the document is disposed before returning.
        /// </summary>
        private static int GetPageCount(string filePath)
        {
            using (var doc = new Aspose.Pdf.Document(filePath))
            {
                return doc.Pages.Count;
            }
        }

        public System.Collections.Generic.List<AutoTempFile> TempFiles { get; private set; }
        public CyviRel.DocUtils.MFDocumentLocal ProcessedDocument { get; set; }

        /// <summary>
        /// Original range from the XML report counts: with 2 prepended pages, 3 appended and 10
        /// pages in all, the original pages are 3 to 7.
        /// </summary>
        public OverlayProcessing(DocUtils.MFDocumentLocal document, ObjVerEx placeholderSource, string filePath, XMLReportProcessing xmlProcessor, PDFProcessorConfiguration moduleConfiguration) :
            this(document, placeholderSource, filePath, xmlProcessor.XMLPrependPages + 1, GetPageCount(filePath) - xmlProcessor.XMLAppendPages)
        {
            this.moduleConfig = moduleConfiguration;
        }

        /// <summary>
        /// Same bounds as above, but the prepended and appended counts are the numbers of
        /// prepending and appending instruction references on the PDF instruction object.
        /// </summary>
        public OverlayProcessing(DocUtils.MFDocumentLocal document, ObjVerEx placeholderSource, string filePath, ObjVerEx pdfInstructionEx) :
            this(document, placeholderSource, filePath, pdfInstructionEx.GetDirectReferences(Properties.PrependingInstructions, false, true).Count + 1, GetPageCount(filePath) - pdfInstructionEx.GetDirectReferences(Properties.AppendingInstructions, false, true).Count)
        {
        }

        /// <summary>
        /// Sets up empty temp-file and traversal state; moduleConfig stays null on this path unless
        /// set by a calling constructor.
        /// </summary>
        public OverlayProcessing(DocUtils.MFDocumentLocal document, ObjVerEx placeholderSource, string filePath, int firstOriginal, int lastOriginal)
        {
            this.ProcessedDocument = document;
            this.traversedOverlays = new System.Collections.Generic.HashSet<ObjVerEx>();
            this.placeholderExpansionSource = placeholderSource;
            this.TempFiles = new System.Collections.Generic.List<AutoTempFile>();
            this.numOfPages = GetPageCount(filePath);
            this.firstOriginalPage = firstOriginal;
            this.lastOriginalPage = lastOriginal;
        }

        /// <summary>
        /// Create Barcode image with Aspose parsing
        /// </summary>
        public static AutoTempFile GenerateBarcodeImage(string value, string format=null)
        {
            // Empty or whitespace values are rejected before any builder is created.
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new Exception(TextResources.ErrorBarcodeEmptyValue);
            }

            BarCodeBuilder builder = null;
            // With no format a default builder is used; otherwise the format is JSON deserialized
            // into a builder through the custom converter, so all appearance settings come from
            // that text.
            if (string.IsNullOrWhiteSpace(format))
            {
                builder = new Aspose.BarCode.BarCodeBuilder();
            }
            else
            {
                builder = JsonConvert.DeserializeObject<Aspose.BarCode.BarCodeBuilder>(format, new BarCodeBuilderJsonConverter(new[] { typeof(Aspose.BarCode.BarCodeBuilder) }));
            }
            // Makes the builder throw on code text that is invalid for the symbology instead of
            // producing an image.
            builder.ThrowExceptionWhenCodeTextIncorrect = true;
            builder.CodeText = value;
            // The returned file belongs to the caller, who must dispose it; AddBarcodeImage adds
            // it to TempFiles for that.
            AutoTempFile file = AutoTempFile.Create("png");
            builder.Save(file.Path, BarCodeImageFormat.Png);
            // Save is followed by an existence check so a silent failure surfaces as an exception
            // naming the value and format.
            if (!File.Exists(file.Path))
            {
                throw new ApplicationException(string.Format(TextResources.BarcodeImageNotCreated, value, format));
            }

            return file;
        }

        /// <summary>
        /// Returns Placeholder settings which can be used to parse barcode targets. Barcode text can contain placeholders from Values. Can not contain values from ReferenceTree context
        /// </summary>
        public static PlaceholderTemplateSettings GetBarcodePlaceholderSettings()
        {
            // A new settings object per call: the default command providers plus a REQUIRE
            // command.
            PlaceholderTemplateSettings settings = new PlaceholderTemplateSettings();
            settings.CommandProviders = CommandProviders.GetDefaultProviders();
            settings.CommandProviders.Add(new PlaceholderCommandProvider<CyviRel.VAF.Placeholders.Commands.RequirePlaceholder>("REQUIRE", null));
            return settings;
        }

        /// <summary>
        /// Parses Barcode text with placeholders. Source object need to have values for placeholders
        /// </summary>
        public static string ExpandBarcodeText(ObjVerEx objVerEx, string text)
        {
            // Only an empty-context issue stops expansion; any other issue is ignored and the
            // expanded text is returned as it is.
            ExpandedPlaceholderTemplate expandedTemplate = objVerEx.ExpandPlaceholders(text, GetBarcodePlaceholderSettings());
            PlaceholderExpansionIssue issue = expandedTemplate.Issues.FirstOrDefault(i => i is CyviRel.VAF.Placeholders.Issues.EmptyContextIssue);
            if (issue != null)
            {
                throw new Exception(issue.Message);
            }
            return expandedTemplate.Text;
        }

        /// <summary>
        /// Validates note that placeholders in Barcode do not support values of ReferenceTree context
        /// </summary>
        public static void ValidateBarcodeText(CyviRelAPI.Vault vault, string text)
        {
            // Unlike ExpandBarcodeText, any validation issue at all fails here, with all messages
            // joined by newlines into one exception.
            IEnumerable<PlaceholderTemplateIssue> issues = new PlaceholderTemplate(vault, text, GetBarcodePlaceholderSettings()).Validate();
            if (issues.Any())
            {
                throw new Exception(string.Join("\n", issues.Select(i => i.Message).ToArray()));
            }
        }

        public void Dispose()
        {
            // Disposes every collected temp file and empties the list, so a second Dispose does
            // nothing further.
            this.TempFiles.ForEach(i => i.Dispose());
            this.TempFiles.Clear();
        }

        public void ProcessOverlays(System.Collections.Generic.List<ObjVerEx> overlays, bool? onBackground = null, System.Collections.Generic.HashSet<int> pages = null)
        {
            // Head through the overlays - zero or more deep
            foreach (ObjVerEx objVerEx in overlays)
            {
                // Grab the 'on background' and 'page range' properties
                bool? thisOnBackground = onBackground;
                // Per-overlay copies: a value inherited from a parent group is kept, and the
                // overlay's own property is read only when nothing was inherited.
                System.Collections.Generic.HashSet<int> thisPages = pages;
                UpdateOnBackground(objVerEx, ref thisOnBackground);
                UpdatePageRange(objVerEx, ref thisPages);
                // Overlay groups are never stamped; they only pass their settings to the overlays
                // they reference.
                if (objVerEx.HasClass(Classes.Overlay) == true)
                {
                    // a child overlay

                    // pages = empty means overlay not applied (anywhere) - skip child overlays
                    if (traversedOverlays.Contains(objVerEx) == false &&  // avoid recursion in parents
                        (thisPages == null || thisPages.Count != 0))
                    {
                        // Marked before recursing so a group that references itself, directly or
                        // through its children, is not entered again.
                        this.traversedOverlays.Add(objVerEx);
                        this.ProcessOverlays(Utilities.GetExistingDirectReferences(objVerEx, Properties.Overlays, false), thisOnBackground, thisPages);
                    }

                    continue; //  do not overlay the overlay
                }

                // Convert the page ranges to a middle format: either an initial string or a list of pages.
                string pageString = "";
                // A null set means no page range was given anywhere up the chain, which becomes
                // "all"; a non-empty set is comma-joined, e.g. {1, 3, 5} becomes "1,3,5".
                if (thisPages == null)
                {
                    // null means not specified, whole document
                    pageString = "all";
                }
                else if (thisPages.Count == 0)
                {
                    // empty list means: skip
                    continue;
                }
                else
                {
                    // create a full string
                    pageString = string.Join(",", thisPages);
                }

                // default on background
                if (!thisOnBackground.HasValue)
                {
                    // With no setting on the overlay or any parent, overlays go on the background.
                    thisOnBackground = true;
                }

                // Apply overlay
                if (Classes.ImageStamp.IsResolved && objVerEx.HasClass(Classes.ImageStamp))
                {
                    this.AddImage(objVerEx, pageString, thisOnBackground.Value);
                }
                else if (Classes.DynamicImageStamp.IsResolved && objVerEx.HasClass(Classes.DynamicImageStamp))
                {
                    this.AddDynamicImage(objVerEx, pageString, thisOnBackground.Value);
                }
                else if (Classes.BarcodeStamp.IsResolved && objVerEx.HasClass(Classes.BarcodeStamp))
                {
                    this.AddBarcodeImage(objVerEx, pageString, thisOnBackground.Value);
                }
                else if (Classes.TextStamp.IsResolved && objVerEx.HasClass(Classes.TextStamp))
                {
                    // Text stamps are the only stamps given the placeholder source explicitly;
                    // page-number formats are expanded against the stamp object itself.
                    this.AddText(objVerEx, this.placeholderExpansionSource, pageString, thisOnBackground.Value);
                }
                else if (Classes.PageNumberStamp.IsResolved && objVerEx.HasClass(Classes.PageNumberStamp))
                {
                    this.AddPageNumber(objVerEx, pageString, thisOnBackground.Value);
                }
            }
        }

        private void UpdatePageRange(ObjVerEx objVerEx, ref System.Collections.Generic.HashSet<int> pages)
        {
            // Only read when no range was inherited, so a parent group's range overrides its
            // children's own ranges.
            if (pages == null && objVerEx.HasValue(Properties.OverlayPages))
            {
                pages = this.GetPageRange((string)objVerEx.GetProperty(Properties.OverlayPages).Value.Value);
            }
        }

        /// <summary>
        /// Parses a comma-separated page selection into page numbers; duplicates collapse in the
        /// set. Example with 10 pages, originals 3 to 7: "%FIRSTORIGINAL%-%LASTORIGINAL%,%LAST%"
        /// gives {3, 4, 5, 6, 7, 10}. Pages outside 1 to numOfPages are not filtered out.
        /// </summary>
        private System.Collections.Generic.HashSet<int> GetPageRange(string pages)
        {
            System.Collections.Generic.HashSet<int> output = new System.Collections.Generic.HashSet<int>();
            // A blank or comma-only string yields no items and so an empty set, which
            // ProcessOverlays treats as "apply nowhere".
            foreach (string item in pages.Trim().Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    // Tokens are replaced with numbers first, so they can appear as range ends
                    // like "%FIRST%-%LASTORIGINAL%".
                    string thisPageRange = item.Trim();

                    // special cases
                    thisPageRange = thisPageRange.Replace("%FIRSTORIGINAL%", System.Convert.ToString(firstOriginalPage));
                    thisPageRange = thisPageRange.Replace("%LASTORIGINAL%", System.Convert.ToString(lastOriginalPage));
                    thisPageRange = thisPageRange.Replace("%FIRST%", "1");
                    thisPageRange = thisPageRange.Replace("%LAST%", System.Convert.ToString(this.numOfPages));

                    if (thisPageRange == "%ALL%")
                    {
                        // %ALL% returns at once: pages already collected are kept, but later items
                        // are never parsed, so "%ALL%,99" gives just pages 1 to numOfPages.
                        System.Collections.Generic.List<int> all = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Range(1, this.numOfPages));
                        output.UnionWith(all);
                        return output;
                    }

                    if (thisPageRange == "%ODD%")
                    {
                        // odd pages => 1, 3, 5...
                        for (int pageIndex = 1; pageIndex <= this.numOfPages; pageIndex += 2)
                        {
                            output.Add(pageIndex);
                        }
                    }
                    else if (thisPageRange == "%EVEN%")
                    {
                        // even pages => 2, 4, 6...
                        for (int pageIndex = 2; pageIndex <= this.numOfPages; pageIndex += 2)
                        {
                            output.Add(pageIndex);
                        }
                    }
                    else if (thisPageRange.Contains("-"))
                    {
                        // Splits on '-' into two ends: "3-7" becomes 3..7. A reversed range like
                        // "7-3" makes Range throw, and a leading minus like "-2" gives an empty
                        // first part that fails conversion; both end in the exception below.
                        System.Collections.Generic.List<int> fromTo = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(thisPageRange.Split(new char[] { '-' }), i => System.Convert.ToInt32(i)));
                        System.Collections.Generic.List<int> range = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Range(fromTo[0], fromTo[1] - fromTo[0] + 1));
                        output.UnionWith(range);
                    }
                    else
                    {
                        // A lone number; non-numeric text throws here and is reported below.
                        output.Add(System.Convert.ToInt32(thisPageRange));
                    }
                }
                catch (System.Exception ex)
                {
                    // Any parse failure becomes one PDFProcessorException that quotes the whole
                    // original range string, not just the failing item.
                    throw new PDFProcessorException(string.Format("{0}\n({1})", TextResources.InvalidPageRange, pages), false, ex);
                }
            }

            return output;
        }

        private void UpdateOnBackground(ObjVerEx objVerEx, ref bool? onBackground)
        {
            // Same inheritance rule as page ranges: a value from a parent group takes precedence
            // over this overlay's own property.
            if (!onBackground.HasValue && objVerEx.HasValue(Properties.OverlayOnBackground))
            {
                onBackground = new bool?((bool)objVerEx.GetProperty(Properties.OverlayOnBackground).Value.Value);
            }
        }

        private void AddBarcodeImage(ObjVerEx imageStamp, string overlayPages, bool onBackground)
        {

            // The raw value is expanded against the placeholder source before generation;
            // expansion or generation errors are raised outside the try below and are not
            // converted.
            string barcodeValue = imageStamp.GetPropertyText(Properties.BarcodeValue);
            string actualBarcodeValue = ExpandBarcodeText(this.placeholderExpansionSource, barcodeValue);
            string barcodeFormat = imageStamp.GetPropertyText(Properties.BarcodeFormat);

            AutoTempFile imageFile = GenerateBarcodeImage(actualBarcodeValue, barcodeFormat);
            // Registered before stamping so the image is still disposed with this instance if
            // stamping throws.
            this.TempFiles.Add(imageFile);


            try
            {

                //---------------------------------------------
                // Settings
                //---------------------------------------------

                ////plain value list has no direct connection to actual enum -> use magic
                string horizontalAnchor = GetValueListVariableValue("Center", imageStamp, Properties.OverlayHorizontalAnchor, typeof(HorizontalAlignments), true);
                string verticalAnchor = GetValueListVariableValue("Center", imageStamp, Properties.OverlayVerticalAnchor, typeof(VerticalAlignments), true);

                // get number properties
                float horizontalLocation = Utilities.GetVariableValue(imageStamp, 0, Properties.OverlayHorizontalPosition, true);
                float verticalLocation = Utilities.GetVariableValue(imageStamp, 0, Properties.OverlayVerticalPosition, true);
                float rotation = Utilities.GetVariableValue(imageStamp, 0, Properties.OverlayRotation, true);
                int opacity = Utilities.GetVariableValue(imageStamp, 100, Properties.OverlayOpacity, true);
                float printWidth = Utilities.GetVariableValue(imageStamp, 0.0f, Properties.PrintWidth, true);
                float printHeight = Utilities.GetVariableValue(imageStamp, 0.0f, Properties.PrintHeight, true);

                this.ProcessedDocument.AddImageStampWithAnchors(
                        imageFile.Path,
                        horizontalAnchor,
                        horizontalLocation,
                        verticalAnchor,
                        verticalLocation,
                        rotation,
                        overlayPages,
                        onBackground,
                        opacity,
                        printWidth,
                        printHeight);
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                throw new PDFProcessorException(string.Format(TextResources.OverlayPropertyNotFound, imageStamp.Title, imageStamp.ID), false, null);
            }
        }

        private void AddDynamicImage(ObjVerEx imageStamp, string overlayPages, bool onBackground)
        {
            // The stamp's reference-tree text is expanded against the placeholder source, and the
            // first object found is used as the image.
            ObjVerEx imageObject = this.placeholderExpansionSource.ExpandPlaceholders(imageStamp.GetPropertyText(Properties.OverlayReferenceTree), null).GetExpandedValues<ObjVerEx>().FirstOrDefault();
            // No resolved object, or one that no longer exists, means the stamp is skipped
            // silently.
            if (imageObject == null || !imageObject.Exists)
            {
                return;
            }

            AddImage(imageStamp, overlayPages, onBackground, imageObject);
        }

        private void AddImage(ObjVerEx imageStamp, string overlayPages, bool onBackground, ObjVerEx imageObject = null)
        {
            // Static image stamps pass no object, so the image comes from the stamp's direct image
            // reference.
            if (null == imageObject)
            {
                imageObject = Utilities.GetExistingDirectReference(imageStamp, Properties.OverlayImage);
            }

            if (null == imageObject)
            {
                return;
            }

            // Download the image - note in temp file is disposed on object destroy
            CyviRelAPI.ObjectFiles imageObjectFiles = imageObject.Vault.ObjectFileOperations.GetFiles(imageObject.ObjVer);
            // Skips silently when the image object has no files or the file at index 1 has no
            // content; only that one file is ever used.
            if ((imageObjectFiles.Count <= 0) || (Utilities.GetCyviRelFileSize(imageStamp.Vault, imageObjectFiles[1]) <= 0))
            {
                return;
            }


            try
            {

                //---------------------------------------------
                // Settings
                //---------------------------------------------

                ////plain value list has no direct connection to actual enum -> use magic
                string horizontalAnchor = GetValueListVariableValue("Center", imageStamp, Properties.OverlayHorizontalAnchor, typeof(HorizontalAlignments), true);
                string verticalAnchor = GetValueListVariableValue("Center", imageStamp, Properties.OverlayVerticalAnchor, typeof(VerticalAlignments), true);

                // get number properties
                float horizontalLocation = Utilities.GetVariableValue(imageStamp, 0, Properties.OverlayHorizontalPosition, true);
                float verticalLocation = Utilities.GetVariableValue(imageStamp, 0, Properties.OverlayVerticalPosition, true);
                float rotation = Utilities.GetVariableValue(imageStamp, 0, Properties.OverlayRotation, true);
                int opacity = Utilities.GetVariableValue(imageStamp, 100, Properties.OverlayOpacity, true);
                float printWidth = Utilities.GetVariableValue(imageStamp, 0.0f, Properties.PrintWidth, true);
                float printHeight = Utilities.GetVariableValue(imageStamp, 0.0f, Properties.PrintHeight, true);

                // Downloaded only after all settings are read, and kept in TempFiles so Dispose
                // removes it rather than this method.
                AutoTempFile openedFile = Utilities.DownloadFileToTemp(imageObjectFiles[1], imageStamp.Vault);
                this.TempFiles.Add(openedFile);

                this.ProcessedDocument.AddImageStampWithAnchors(
                        openedFile.Path,
                        horizontalAnchor,
                        horizontalLocation,
                        verticalAnchor,
                        verticalLocation,
                        rotation,
                        overlayPages,
                        onBackground,
                        opacity,
                        printWidth,
                        printHeight);
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                throw new PDFProcessorException(string.Format(TextResources.OverlayPropertyNotFound, imageStamp.Title, imageStamp.ID), false, null);
            }
        }

        private void AddText(ObjVerEx textStamp, ObjVerEx placeholderSource, string overlayPages, bool onBackground)
        {
            try
            {
                //---------------------------------------------
                // Body
                //---------------------------------------------
                string text = Utilities.GetVariableValue<string>(textStamp, "", Properties.OverlayText, true);

                //---------------------------------------------
                // Settings
                //---------------------------------------------

                ////plain value list has no direct connection to actual enum -> use magic
                string horizontalAnchor = GetValueListVariableValue("Center", textStamp, Properties.OverlayHorizontalAnchor, typeof(HorizontalAlignments), true);
                string verticalAnchor = GetValueListVariableValue("Center", textStamp, Properties.OverlayVerticalAnchor, typeof(VerticalAlignments), true);

                // strings
                string fontName = Utilities.GetVariableValue(textStamp, "Arial", Properties.OverlayFont, true);
                string fontColor = Utilities.GetVariableValue(textStamp, "#000000", Properties.OverlayFontColor, true);

                // get number properties
                int fontSize = Utilities.GetVariableValue(textStamp, 12, Properties.OverlayFontSize, true);
                float horizontalLocation = Utilities.GetVariableValue(textStamp, 0, Properties.OverlayHorizontalPosition, true);
                float verticalLocation = Utilities.GetVariableValue(textStamp, 0, Properties.OverlayVerticalPosition, true);
                float rotation = Utilities.GetVariableValue(textStamp, 0, Properties.OverlayRotation, true);
                int opacity = Utilities.GetVariableValue(textStamp, 100, Properties.OverlayOpacity, true);
                // Values of -1 disable truncation and wrapping; any value of zero or below has the
                // same effect.
                int maxLength = Utilities.GetVariableValue(textStamp, -1, Properties.OverlayMaxLength, true);
                int wrapLength = Utilities.GetVariableValue(textStamp, -1, Properties.OverlayWrapLength, true);
                bool groupNumbers = Utilities.GetVariableValue(textStamp, false, Properties.NumericDigitGrouping, true);
                // The per-stamp property overrides the module-wide embedding setting, which is
                // false when no configuration was supplied.
                bool embedFont = Utilities.GetVariableValue(textStamp, moduleConfig?.OverlayFontEmbedding ?? false, Properties.OverlayFontEmbed, true);

                // Expansion uses the passed placeholder source, with digit grouping applied to
                // numbers when the stamp asks for it.
                text = placeholderSource.ExpandPlaceholderText(text, true, groupNumbers);

                // Truncation runs on the expanded text and before wrapping: with maxLength 5,
                // "Hello World" becomes "Hello".
                if (maxLength > 0 && text.Length > maxLength)
                {
                    text = text.Substring(0, maxLength);
                }

                if (wrapLength > 0)
                {
                    text = WordWrapHelper.WordWrap(text, wrapLength);
                }

                this.ProcessedDocument.AddStampWithAnchors(
                        text,
                        horizontalAnchor,
                        horizontalLocation,
                        verticalAnchor,
                        verticalLocation,
                        rotation,
                        fontName,
                        fontSize,
                        fontColor,
                        overlayPages,
                        onBackground,
                        opacity,
                        embedFont);
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                throw new PDFProcessorException(string.Format(TextResources.OverlayPropertyNotFound, textStamp.Title, textStamp.ID), false, null);
            }
        }

        private void AddPageNumber(ObjVerEx pageNumberStamp, string overlayPages, bool onBackground)
        {

            try
            {
                //---------------------------------------------
                // Body
                //---------------------------------------------
                string format = Utilities.GetVariableValue<string>(pageNumberStamp, "{0}/{1}", Properties.OverlayPageNumberFormat, false);

                //---------------------------------------------
                // Settings
                //---------------------------------------------

                ////plain value list has no direct connection to actual enum -> use magic
                string horizontalAnchor = GetValueListVariableValue("Center", pageNumberStamp, Properties.OverlayHorizontalAnchor, typeof(HorizontalAlignments), true);
                string verticalAnchor = GetValueListVariableValue("Center", pageNumberStamp, Properties.OverlayVerticalAnchor, typeof(VerticalAlignments), true);

                // strings
                string fontName = Utilities.GetVariableValue(pageNumberStamp, "Arial", Properties.OverlayFont, true);
                string fontColor = Utilities.GetVariableValue(pageNumberStamp, "#000000", Properties.OverlayFontColor, true);

                // get number properties
                int fontSize = Utilities.GetVariableValue(pageNumberStamp, 12, Properties.OverlayFontSize, true);
                float horizontalLocation = Utilities.GetVariableValue(pageNumberStamp, 0, Properties.OverlayHorizontalPosition, true);
                float verticalLocation = Utilities.GetVariableValue(pageNumberStamp, 0, Properties.OverlayVerticalPosition, true);
                float rotation = Utilities.GetVariableValue(pageNumberStamp, 0, Properties.OverlayRotation, true);
                int opacity = Utilities.GetVariableValue(pageNumberStamp, 100, Properties.OverlayOpacity, true);
                bool embedFont = Utilities.GetVariableValue(pageNumberStamp, moduleConfig?.OverlayFontEmbedding ?? false, Properties.OverlayFontEmbed, true);

                // Placeholders are expanded against the page-number stamp itself, not the
                // placeholder source, and without digit grouping.
                format = pageNumberStamp.ExpandPlaceholderText(format, true, false);

                this.ProcessedDocument.AddPageNumberWithAnchors(
                        format,
                        horizontalAnchor,
                        horizontalLocation,
                        verticalAnchor,
                        verticalLocation,
                        rotation,
                        fontName,
                        fontSize,
                        fontColor,
                        overlayPages,
                        onBackground,
                        opacity,
                        embedFont);
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                throw new PDFProcessorException(string.Format(TextResources.OverlayPropertyNotFound, pageNumberStamp.Title, pageNumberStamp.ID), false, null);
            }
        }

        /// <summary>
        /// Plain value list has no actual enum to match -> use magic and actual variable value
        /// </summary>
        private string GetValueListVariableValue(string defaultValue, ObjVerEx sourceObject, MFIdentifier property, Type valueListSpecification, bool defaultForUnresolvedProperty = false)
        {
            string returnValue = defaultValue;
            // When the flag is false and the property cannot be resolved, resolution fails inside
            // HasValue or GetProperty rather than falling back to the default.
            if ((defaultForUnresolvedProperty) && !property.Resolve(sourceObject.Vault, typeof(CyviRelAPI.PropertyDef), false).IsResolved)
            {
                return returnValue;
            }
            if (sourceObject.HasValue(property))
            {
                int val = sourceObject.GetProperty(property).TypedValue.GetLookupID();
                foreach (var field in valueListSpecification.GetFields())
                {
                    // Only fields marked with the value-list item attribute and having a raw
                    // constant value take part in matching.
                    var attr = field.GetCustomAttributes(typeof(MFValueListItemAttribute), true).FirstOrDefault();
                    if (null == attr)
                    {
                        continue;
                    }

                    object constValue = field.GetRawConstantValue();
                    if (null == constValue)
                    {
                        continue;
                    }

                    // Each candidate constant is resolved in the stamp's vault, so the match
                    // follows that vault's item IDs; the first matching field wins.
                    int resId = sourceObject.Vault.ResolveItem(new MFIdentifier(constValue)).ID;
                    if (val == resId)
                    {
                        // match found
                        returnValue = field.Name;
                        break;
                    }
                }
            }
            return returnValue;
        }

    }
}
