using System;
using System.Collections.Generic;
using System.Xml;

using CyviRelAPI;
using CyviRel.DocUtils;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.ComplianceKit.Resources;
using static CyviRel.ComplianceKit.PDFProcessor.PDFProcessor;


namespace CyviRel.ComplianceKit.PDFProcessor
{
    public class MergeReportProcessor : ReportProcessor
    {
        public MergeReportProcessor(PDFProcessorModule pdfModule)
            : base(pdfModule)
        {
        }

        public override void ProcessObject(ObjVerEx sourceObject, ObjVerEx processingInstruction, LoginAccount loginAccount, CommitActivities activities)
        {
            UpdateMergeReport(sourceObject, processingInstruction, loginAccount, activities, null, new RenditionTracker());
        }

        /// <summary>
        /// Builds every merge PDF into temp files, joins them into one PDF and returns it; the
        /// parts are disposed in finally even when joining fails, so the caller owns only the
        /// joined file.
        /// </summary>
        public override AutoTempFile ProcessObjectToTempResults(ObjVerEx sourceObject, ObjVerEx processingInstruction, LoginAccount loginAccount, RenditionTracker renditionTracker)
        {
            // This method is intended to operate **within a workflow** - to create the required files to attach to a new object in some later task, or return them in the workflow result.
            List<AutoTempFile> resultFiles = new List<AutoTempFile>();
            try
            {
                // Enter Rendition so we don't infinitely recurse if we are creating a MergeReport.
                renditionTracker.EnterRendition(sourceObject, processingInstruction, null);

                // Create the result files
                UpdateMergeReport(sourceObject, processingInstruction, loginAccount, null, resultFiles, renditionTracker);

                // Exit Rendition so we don't infinitely recurse if we are creating a MergeReport.
                renditionTracker.ExitRendition(sourceObject, processingInstruction, null);

                // Combine the PDFs into one (Output type: PDF)
                return Utilities.ConcatenatePdfs(resultFiles, UsePdfTronForConcatenation);                 
            }
            finally
            {
                // Clean up temporary files 
                resultFiles.ForEach(i => i.Dispose());
            }
        }

        /// <summary>
        /// Produces one PDF per value of the merge property. With activities each PDF is saved to
        /// the vault; with resultFiles it is handed to the caller, otherwise it is disposed after
        /// post-processing.
        /// </summary>
        protected void UpdateMergeReport(ObjVerEx sourceObject, ObjVerEx processingInstruction, LoginAccount loginAccount, CommitActivities activities, List<AutoTempFile> resultFiles, RenditionTracker renditionTracker)
        {
            // Get the merge aliases from the Instruction object
            string mergeProperty = processingInstruction.Properties.GetProperty(Properties.MergeReportMergeProperty.ID).GetValueAsUnlocalizedText();

            // Find and validate the property definition
            MFIdentifier mergePropertyMF = mergeProperty;

            if (!mergePropertyMF.Resolve(sourceObject.Vault, typeof(PropertyDef)).IsResolved)
            {
                throw new PDFProcessorException(string.Format(Resources.TextResources.NotValidAliasForMergeReport, mergeProperty), false, null);
            }

            // Get merge property details
            bool validProperty = false;
            PropertyDef mergeProp = sourceObject.Vault.PropertyDefOperations.GetPropertyDef(mergePropertyMF.ID);

            // Only value-list properties whose list is a real object type are accepted.
            if (mergeProp.BasedOnValueList)
            {
                validProperty = sourceObject.Vault.ValueListOperations.GetValueList(mergeProp.ValueList).RealObjectType;
            }

            // Validations on the property definition
            if (!validProperty)
            {
                throw new PDFProcessorException(string.Format(Resources.TextResources.PDFInvalidMergeProperty, mergeProp.Name, mergeProperty), false, null);
            }

            // collect all the direct references on the property
            List<ObjVerEx> mergePropertyValues = sourceObject.GetDirectReferences(mergePropertyMF, false, true);
            // An empty merge property is an error, not a report with no output.
            if (mergePropertyValues == null || mergePropertyValues.Count == 0)
            {
                throw new PDFProcessorException(Resources.TextResources.NotValidForMergeReport, false, null);
            }

            XmlDocument doc = PdfProcessor.GetPropertyXml(sourceObject, processingInstruction, null);

            // Insert a merge-property element
            int mergePropDefId = sourceObject.Vault.PropertyDefOperations.GetPropertyDefIDByAlias(mergeProperty);

            XmlElement mergePropElement = doc.CreateElement("merge-property");
            // One element is reused for every value and placed first under the root; its
            // attributes are overwritten before each transform, so the XSLT selects the current
            // value by index.
            doc.DocumentElement.PrependChild(mergePropElement);

            using (AutoTempFolder folder = AutoTempFolder.Create())
            {
                // Cache the templates that are on this PI (Input type: XSLT Template Files)
                var templates = processingInstruction.Info.Files;

                // Download template files
                string tempPath = Utilities.DownloadTemplateFiles(sourceObject.Vault, folder.Path, templates);

                // Setup Our XSL Transform Parameters
                XmlDocument xslt = new XmlDocument();
                xslt.Load(tempPath);
                // Runs after download so paths can refer to the temp folder holding the other
                // template files.
                PreProcessXslt(xslt, folder.Path);

                for (int i = 0; i < mergePropertyValues.Count; i++) // if dealing with multiple objects (MergeReport == True)
                {
                    mergePropElement.SetAttribute("prop-id", mergePropDefId.ToString());
                    // index is 0-based and matches the position in mergePropertyValues.
                    mergePropElement.SetAttribute("index", i.ToString());
                    mergePropElement.SetAttribute("prop-aliases", mergeProperty);

                    // Create the result content  (Process: XML trasform with XSLT)
                    AutoTempFile tempCreatedFile = TransformIntoPdf(doc, xslt, folder);

                    try
                    {
                        ApplyPostProcessEffectsToFile(sourceObject, processingInstruction, loginAccount, tempCreatedFile.Path, renditionTracker);

                        // Save the merged file in M-Files. (Save Output: Instanced M-Files object)
                        if (activities != null)
                        {
                            UpdateMergeReportInVault(sourceObject, processingInstruction, tempCreatedFile, activities, mergeProperty, mergePropertyValues[i]);
                        }

                        if (resultFiles != null)
                        {
                            resultFiles.Add(tempCreatedFile);
                        }
                        else
                        {
                            tempCreatedFile.Dispose();
                        }
                    }
                    catch (Exception)
                    {
                        // On failure this temp file is disposed here; files already added to
                        // resultFiles stay owned by the caller.
                        tempCreatedFile.Dispose();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Updates the first existing target whose first merge reference matches this value and
        /// that has the output class; otherwise queues creation of a new object.
        /// </summary>
        private void UpdateMergeReportInVault(ObjVerEx sourceObject, ObjVerEx processingInstruction, AutoTempFile pdfFile, CommitActivities activities, string mergePropertyAlias, ObjVerEx mergePropertyValue)
        {
            // Find existing (external) targets where /Merge Property # == property value
            List<ObjVerEx> allTargets = FindExistingExternalTargets(sourceObject, processingInstruction);

            int outputObjectClassId = ResolveOutputClassId(processingInstruction);
         
            foreach (var item in allTargets)
            {
                List<ObjVerEx> current = item.GetDirectReferences(mergePropertyAlias, false, true);

                if (current != null && current.Count > 0)
                {
                    // Only the first reference of each target is compared.
                    if (current[0].ID == mergePropertyValue.ID)
                    {
                        // A matching but read-only target stops the whole run, even if it lacks
                        // the output class.
                        if (item.CanModify == false)
                        {
                            throw new PDFProcessorException(String.Format(TextResources.CannotUpdateMerge, item.ID, item.Title), false, null);
                        }

                        // Update existing object
                        if (item.HasClass(outputObjectClassId))
                        {
                            UpdateOutputObject(sourceObject, processingInstruction, item, mergePropertyValue.Title, pdfFile, activities);
                            return;
                        }
                    }
                }
            }
            // Create a new one
            CreateOutputObject(sourceObject, processingInstruction, pdfFile, mergePropertyAlias, mergePropertyValue.Title, mergePropertyValue.ID, activities);
        }

        private void CreateOutputObject(ObjVerEx sourceObject, ObjVerEx processingInstruction, AutoTempFile file, string mergePropertyAlias, string mergePropDisplayName, int mergePropValueId, CommitActivities activities)
        {
            // For example instruction "Audit", source "Plant A", value "Line 2" gives "Audit:
            // Plant A - Line 2"; updates use the same format so titles stay consistent.
            var outputTitle = $"{processingInstruction.Title}: {sourceObject.Title} - {mergePropDisplayName}";

            // Optionally apply permissions/properties to the result.
            string propertyCopyMode;
            ObjVerEx sourceOfPropertyValues;
            ReportObjectCreation.SetPropertyCopy(processingInstruction, sourceObject, out propertyCopyMode, out sourceOfPropertyValues);

            int outputObjectClassId = ResolveOutputClassId(processingInstruction);

            // Creation is queued as an activity, not performed here.
            activities.AddActivity(
                new MergeReportObjectCreation(file, outputTitle, outputObjectClassId, processingInstruction, mergePropertyAlias, mergePropValueId, sourceOfPropertyValues, propertyCopyMode));
        }

        private void UpdateOutputObject(ObjVerEx sourceObject, ObjVerEx processingInstruction, ObjVerEx existingObject, string mergePropDisplayName,  AutoTempFile pdfFile, CommitActivities activities)
        {
            var outputTitle = $"{processingInstruction.Title}: {sourceObject.Title} - {mergePropDisplayName}";

            base.UpdateOutputObject(outputTitle, sourceObject, processingInstruction, existingObject, pdfFile, false, false, activities);
        }
    }
}
