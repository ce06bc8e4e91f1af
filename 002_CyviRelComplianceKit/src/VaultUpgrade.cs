/*
 * Finds the metadata structure elements that enabled modules and default structures need but the
 * vault lacks, then either previews or imports them from the reference vault XML under the working
 * directory's ReferenceVault folder. PreviewUpgrade and DoUpgrade both fill a fresh
 * ValidationResultForUpgrade through CollectMetadataReferencesForUpgrade. Preview builds an import
 * job, asks the vault for a preview file and renders it through an XSLT stylesheet, while upgrade
 * imports that same job. DoInstall imports with an empty result, so its job has no structure
 * selectors. Each selector ID equals the element's index in MetadataElements, and the XmlCallback
 * methods called from the stylesheet rely on that to map IDs back to collected elements.
 */
using CyviRel.ComplianceKit;
using CyviRel.ComplianceKit.QMS_Core;
using CyviRel.DocUtils;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Module;
using CyviRelAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Diagnostics;

namespace CyviRel.ComplianceKit
{
    class VaultUpgrade
    {


        /// <summary>
        /// Class aliases that, when a module newly reports them as needed, also pull in the
        /// signature object type and property definition; matching ignores case.
        /// </summary>
        static List<string> needSignatureClass = new List<string> {
                "M-Files.ComplianceKit.ControlledDocumentLite"
        };

        /// <summary>
        /// Workflow aliases with the same effect as needSignatureClass, checked only against items
        /// of workflow type.
        /// </summary>
        static List<string> needSignatureWorkflow = new List<string> {
                "M-Files.ComplianceKit.MajorMinorVCLite",
                "M-Files.ComplianceKit.NewMajorVersion"
        };



        /// <summary>
        /// Returns the stylesheet-rendered preview, or the localized no-changes text when neither
        /// the modules nor the requested default structures added any element to the result.
        /// </summary>
        public static string PreviewUpgrade(Vault vault, IModuleManager manager, List<string> structures)
        {
            ValidationResultForUpgrade validationResults = new ValidationResultForUpgrade();
            CollectMetadataReferencesForUpgrade(vault, manager, validationResults, structures);
            if (validationResults.MetadataElements.Count() > 0)
            {
                return GetPreviewOfMetadataStructureElements(vault, validationResults);
            }
            return Resources.TextResources.NoChangesInMetadataUpgrade;
        }

        /// <summary>
        /// Nothing is imported when the collected list is empty, so calling this on an up-to-date
        /// vault leaves it unchanged.
        /// </summary>
        public static void DoUpgrade(Vault vault, IModuleManager manager, List<string> structures)
        {
            ValidationResultForUpgrade validationResults = new ValidationResultForUpgrade();
            CollectMetadataReferencesForUpgrade(vault, manager, validationResults, structures);
            if (validationResults.MetadataElements.Count() > 0)
            {
                var importJob = CreateImportContentJob(validationResults);
                ImportContentJobSafe(vault, importJob);
            }
        }

        public static void DoInstall(Vault vault)
        {
            // With an empty result CreateImportContentJob adds no selectors, so the job carries
            // only its flags and the reference vault source location.
            var importJob = CreateImportContentJob(new ValidationResultForUpgrade());
            ImportContentJobSafe(vault, importJob);
        }

        private static void ImportContentJobSafe(Vault vault, ImportContentJob job)
        {
            // Any failure from the vault import is replaced by an exception with the localized
            // import error text; the original exception is not attached.
            try
            {
                vault.ManagementOperations.ImportContent(job);
            }
            catch (Exception)
            {
                throw new Exception(Resources.TextResources.ComplianceKit_ImportError);
            }
        }

        /// <summary>
        /// Records the signature object type and the signatures property definition against the
        /// given module configuration, passing true to both calls.
        /// </summary>
        private static void AddSignature(IConfiguration configuration, ref ValidationResultForUpgrade validationResult)
        {
            validationResult.ObjTypeMissing(configuration, "M-Files.QMS.Signature.ObjectType", true);
            validationResult.PropertyDefMissing(configuration, "M-Files.QMS.Signatures", true);
        }

        /// <summary>
        /// Collects structure elements from all installed QMS modules that do not exist in the current structure.
        /// </summary>
        /// <param name="vault">Vault to check</param>
        /// <param name="manager">Module manager to collect the modules</param>
        /// <param name="validationResult">result container of collected structure elements</param>
        /// <param name="structures">keys of the default structures to check</param>
        private static void CollectMetadataReferencesForUpgrade(Vault vault, IModuleManager manager, ValidationResultForUpgrade validationResult, List<string> structures)
        {
            // Each staged module is processed in turn against the shared result, so later modules
            // see the elements added by earlier ones.
            foreach (IModule module in manager.ModuleLoader.LoadStagedModules(vault, true, true, false).ToList())
            {
                // Snapshot of the elements collected before this module runs, used below to
                // isolate what this module alone added; e.g. 3 entries before and 5 after leaves 2
                // in addedElements.
                List<ValidationResultForUpgrade.MetadataItemParams> neededElementsBefore = new List<ValidationResultForUpgrade.MetadataItemParams>();
                validationResult.MetadataElements.ForEach(el => neededElementsBefore.Add(el));

                try
                {
                    // Modules with no configuration or a disabled one add nothing to the result.
                    if (module.Configuration != null && module.Configuration.Enabled)
                    {
                        module.ValidateConfiguration(vault, validationResult);
                    }
                }
                catch (Exception ex)
                {
                    // A module whose validation throws is marked invalid and logged as a warning,
                    // and the loop moves on to the next module instead of stopping.
                    module.Configuration.SetValidity(false);
                    SysUtils.ReportToEventLog(manager.EventSourceIdentifier, ex.ToString(), EventLogEntryType.Warning);
                }

                List<ValidationResultForUpgrade.MetadataItemParams> addedElements = new List<ValidationResultForUpgrade.MetadataItemParams>();
                validationResult.MetadataElements.ForEach(el =>
                {
                    // Uses the default equality of MetadataItemParams to decide whether an element
                    // existed in the snapshot.
                    if (!neededElementsBefore.Contains(el))
                    {
                        addedElements.Add(el);
                    }
                });

                bool isQMSClassNeedingSignatureAliasPresent = addedElements.Any(e => e.itemType == MFMetadataStructureItem.MFMetadataStructureItemClass && needSignatureClass.Any(c => c.Equals(e.identifier.Alias,StringComparison.InvariantCultureIgnoreCase)));

                bool isQMSWorkflowNeedingSignatureAliasPresent = addedElements.Any(e => e.itemType == MFMetadataStructureItem.MFMetadataStructureItemWorkflow && needSignatureWorkflow.Any(wf => wf.Equals(e.identifier.Alias,StringComparison.InvariantCultureIgnoreCase)));

                // The signature elements are requested once per module whose added elements
                // include a listed class or workflow alias.
                if (isQMSClassNeedingSignatureAliasPresent || isQMSWorkflowNeedingSignatureAliasPresent)
                {
                    AddSignature(module.Configuration, ref validationResult);
                }
            }

            // Default structures are validated after every module, into the same result; the
            // manager's validator must be a QMSVaultValidation for the cast to work.
            foreach (string structure in structures)
            {
                (manager.MetadataStructureValidator as QMSVaultValidation).ValidateDefaultStructure(vault, manager.ConfigurationStorage, structure, validationResult);
            }
        }

        /// <summary>
        /// Generate a preview list of the structure elements that need to be added.
        /// </summary>
        /// <param name="vault">vault to be checked</param>
        /// <param name="validationResult">result container of collected structure elements</param>
        /// <returns>preview of the needed structure elements</returns>
        private static string GetPreviewOfMetadataStructureElements(Vault vault, ValidationResultForUpgrade validationResult)
        {
            // An empty path means no temporary file was created, which the finally block uses to
            // skip deletion.
            var previewPath = "";
            var previewContent = "";

            try
            {
                var importJob = CreateImportContentJob(validationResult);

                previewPath = Path.GetTempFileName();
                // The vault writes the XML projection of what the import would change to the
                // temporary file, which becomes the transform input below.
                vault.ManagementOperations.PreviewImportContent(importJob, previewPath);

                XmlUrlResolver xslResolver = new XmlUrlResolver();

                XmlReaderSettings readerSettings = new XmlReaderSettings();
                // DTD parsing is enabled because the stylesheet file begins with a DOCTYPE
                // declaration.
                readerSettings.DtdProcessing = DtdProcessing.Parse;
                XmlReader vaultImpactStylesheet = XmlReader.Create(Directory.GetCurrentDirectory() + "\\ReferenceVault\\vault_impact_projection.xsl", readerSettings);
                vaultImpactStylesheet.Read(); // Very important: The first Read() is reading the DocumentType node (the stuff at the top of the XML beginning with !DOCTYPE).

                // Now enable the XSLT document function.
                XsltSettings xsltSettings = new XsltSettings();
                // The document() function lets the stylesheet load further XML files, such as the
                // optional translation file passed below.
                xsltSettings.EnableDocumentFunction = true;

                // Add the callback object used by the XSLT
                XsltArgumentList args = new XsltArgumentList();
                // The stylesheet calls the XmlCallback methods through this namespace to resolve
                // selector IDs into module configuration names, identifiers and XML fragments.
                args.AddExtensionObject("urn:callbackObj", new XmlCallback(validationResult, vault));
                
                // Add parameter for XSLT for locale
                string locale = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
                // For example, a UI culture of "de-DE" gives
                // "vault_impact_projection_translations.de-DE.xml"; when that file is absent the
                // localeUrl parameter is simply not passed.
                string localePath = string.Format("vault_impact_projection_translations.{0}.xml", locale);
                if (File.Exists(Directory.GetCurrentDirectory() + "\\ReferenceVault\\" + localePath))
                    args.AddParam("localeUrl", "", localePath);

                // Now load the XSLT and transform the content from our export job into
                // the output file.
                XslCompiledTransform xslt = new XslCompiledTransform(true);
                // The resolver handles URIs referenced while the stylesheet is loaded; the
                // settings carry the document-function switch.
                xslt.Load(vaultImpactStylesheet, xsltSettings, xslResolver);
                StringWriter textWriter = new StringWriter();
                // The output is written into a StringWriter, so the preview text stays in memory
                // and is not saved to disk.
                xslt.Transform(previewPath, args, XmlWriter.Create(textWriter));
                vaultImpactStylesheet.Close();

                previewContent = textWriter.ToString();
            }
            finally
            {
                // A failed delete only adds a warning to the event log; it does not replace the
                // preview result or an exception already in flight.
                if (previewPath.Length > 0)
                {
                    try
                    {
                        SysUtils.DeleteFromDisk(previewPath);
                    }
                    catch (Exception ex)
                    {
                        SysUtils.ReportWarningToEventLog(QMSCore.EventSourceId, "Deleting temporary file: " + previewPath + " failed.", ex);
                    }
                }
            }

            // Character references for CR LF in the rendered output become a literal backslash-n
            // sequence.
            previewContent = previewContent.Replace("&#xD;&#xA;", @"\n");
            return previewContent;
        }

        private static ImportContentJob CreateImportContentJob(ValidationResultForUpgrade validationResult)
        {
            // Job construction
            var importJob = new ImportContentJobClass();

            // Imports the XML structure without overwriting structure items that already exist in
            // the source, so only creates and permitted updates apply.
            importJob.Flags = (MFImportContentFlag)MFImportContentFlags.MFImportContentFlagImportXMLStructure | (MFImportContentFlag)MFImportContentFlags.MFImportContentFlagDontOverwriteStructureSourceItems;
            importJob.ActivateAutomaticPermissionsForNewOrChangedDefinitions = true;
            importJob.DisableImportedExternalObjectTypeConnections = true;
            importJob.DisableImportedExternalUserGroups = true;
            importJob.DisableImportedVaultEventHandlers = false;
            importJob.IgnoreAutomaticPermissionsDefinedByObjects = false;
            importJob.ResetExportTimestamps = false;
            importJob.DisableCustomCodeInImportedPropertyDefinitions = false;
            importJob.DisableCustomCodeInImportedWorkflows = false;

            // All selectors resolve against the reference vault's index.xml next to the working
            // directory.
            importJob.SourceLocation = Directory.GetCurrentDirectory() + "\\ReferenceVault\\XML\\index.xml";

            // The counter gives selector IDs "0", "1", "2"... in list order, matching
            // MetadataElements indexes that XmlCallback parses back.
            int cntr = 0;
            foreach (var missing in validationResult.MetadataElements)
            {
                var metadataStructureSelector = new MetadataStructureSelectorClass();
                metadataStructureSelector.ID = (cntr++).ToString();
                metadataStructureSelector.StructureItemID = -1;
                metadataStructureSelector.StructureItemSemanticAlias = "";
                metadataStructureSelector.StructureItemGUID = "";

                // Identifier priority is GUID, then a non-empty alias, then numeric ID; the unused
                // fields keep their defaults of -1 and empty strings.
                if (missing.identifier.IsGuid)
                {
                    metadataStructureSelector.StructureItemGUID = missing.identifier.Guid;
                }
                else if (missing.identifier.Alias.Length > 0)
                {
                    metadataStructureSelector.StructureItemSemanticAlias = missing.identifier.Alias;
                }
                else
                {
                    metadataStructureSelector.StructureItemID = missing.identifier.ID;
                }

                metadataStructureSelector.StructureItemType = missing.itemType;
                // Each selector includes external objects and allows both creating and updating
                // the matched structure item.
                metadataStructureSelector.Flags = (MFMetadataStructureSelectorFlags)((int)MFMetadataStructureSelectorFlags.MFMetadataStructureSelectorFlagsIncludeExternalObjects | (int)MFMetadataStructureSelectorFlags.MFMetadataStructureSelectorFlagsIncludeCreate | (int)MFMetadataStructureSelectorFlags.MFMetadataStructureSelectorFlagsIncludeUpdate);

                importJob.MetadataStructureSelectors.Add(-1, metadataStructureSelector);

            }

            return importJob;
        }

        /// <summary>
        /// Utility class used in XSLT transformation to resolve the module conf names and other QMS related information from the XML and the validation results.
        /// </summary>
        private class XmlCallback
        {
            /// <summary>
            /// The two XElement fields are filled lazily on the first lookup of their kind and then
            /// reused for all later calls on this instance.
            /// </summary>
            ValidationResultForUpgrade validationResults;
            XElement xmlStructureReference;
            XElement xmlStructureLocal;
            Vault vault;

            public XmlCallback(ValidationResultForUpgrade validationResults, Vault vault)
            {
                this.validationResults = validationResults;
                this.xmlStructureReference = null;
                this.xmlStructureLocal = null;
                this.vault = vault;
            }

            // Takes an XPathNavigator array of module config elements as parameters to the XSLT "document" function.
            // The contents are selector IDs corresponding the indexes in the validationResults array.
            // From these IDs, creates a list of the module config names to display.
            public XPathNavigator GetModuleConfNamesFromSelectors(XPathNavigator[] navigatorSelectorIDs)
            {
                // Despite its name, uniqueSelectors collects module configuration IDs, so a
                // configuration with several elements appears only once in the output.
                HashSet<string> uniqueSelectors = new HashSet<string>();
                HashSet<string> requiredSelectors = new HashSet<string>();

                foreach (var navigatorSelector in navigatorSelectorIDs) {
                    // The navigator value must be a numeric selector ID within MetadataElements; a
                    // non-numeric value or an index out of range throws.
                    int selectorID = int.Parse(navigatorSelector.Value);

                    if (!validationResults.MetadataElements[selectorID].optional)
                    {
                        requiredSelectors.Add(validationResults.MetadataElements[selectorID].moduleConfigId);
                    }

                    uniqueSelectors.Add(validationResults.MetadataElements[selectorID].moduleConfigId);
                }

                XmlDocument xmlDoc = new XmlDocument();
                XmlElement moduleConfs = xmlDoc.CreateElement("module-confs");
                xmlDoc.AppendChild(moduleConfs);

                foreach (string moduleConf in uniqueSelectors)
                {
                    XmlElement moduleConfElem = xmlDoc.CreateElement("module-conf");
                    moduleConfElem.InnerText = moduleConf;

                    // A configuration gets the " (*" marker if any one of its elements is not
                    // optional; e.g. an optional selector 0 and a required selector 1 both from
                    // confA yield one element "confA (*".
                    if (requiredSelectors.Contains(moduleConf))
                    {
                        moduleConfElem.InnerText += " (*";
                    }

                    moduleConfs.AppendChild(moduleConfElem);
                }

                return xmlDoc.CreateNavigator();
            }
            // Takes an XPathNavigator array of selector elements as parameters to the XSLT "document" function.
            // The contents are selector IDs corresponding the indexes in the validationResults array.
            // Returns the selectors whose structure elements were missing.
            public XPathNavigator GetMissingSelectorsFromSelectors(XPathNavigator[] navigatorSelectorIDs)
            {
                XmlDocument xmlDoc = new XmlDocument();
                XmlElement missingSelectors = xmlDoc.CreateElement("selectors");
                xmlDoc.AppendChild(missingSelectors);

                foreach (var navigatorSelector in navigatorSelectorIDs)
                {
                    int selectorID = int.Parse(navigatorSelector.Value);

                    // Only selectors whose element was flagged as missing are echoed back, keeping
                    // their original ID text.
                    if (validationResults.MetadataElements[selectorID].wasMissing)
                    {
                        XmlElement missingSelector = xmlDoc.CreateElement("selector");
                        missingSelector.InnerText = navigatorSelector.Value;
                        missingSelectors.AppendChild(missingSelector);
                    }
                }

                return xmlDoc.CreateNavigator();
            }


            // Takes the ID of the selector corresponding to the element we want to know about
            // Returns a human readable string to display in the userinterface 
            public string GetSelectorReference(string selectorID)
            {
                int selectorIDasInt = int.Parse(selectorID);
                // Renders the element's identifier through its ToString for display.
                return validationResults.MetadataElements[selectorIDasInt].identifier.ToString();
            }

            // Takes the ID of the selector corresponding to the element we want to know about
            // Returns a human readable string to display in the userinterface
            public string GetSelectorModuleConf(string selectorID)
            {
                int selectorIDasInt = int.Parse(selectorID);
                string req = "";
                // The " (*" marker is appended when this element is not optional, the same rule
                // used in GetModuleConfNamesFromSelectors.
                if (!validationResults.MetadataElements[selectorIDasInt].optional)
                {
                    req = " (*";
                }
                return validationResults.MetadataElements[selectorIDasInt].moduleConfigId + req;
            }

            // Takes a guid string value and extracts the rest of the element with this attribute from the local vault Structure.xml
            public string GetXMLFromLocalVault(string guid)
            {
                // The first call exports the vault's whole structure into a temporary folder and
                // loads structure.xml; the folder is disposed once the XML is held in memory.
                if (xmlStructureLocal == null)
                {
                    using (var tempFolder = AutoTempFolder.Create())
                    {
                        ExportContentJob exportJob = new ExportContentJobClass();

                        exportJob.ExportContent = false;
                        exportJob.ExportStructureItems = true;
                        exportJob.Flags = 0;
                        exportJob.UseIgnoreChangesBefore = false;
                        exportJob.UseSearchConditions = false;
                        // Value list items are excluded from this export; only structure items are
                        // written.
                        exportJob.IncludeValueListItemsWithStructure = false;//Need another job to export all other data

                        // Create the search components.
                        // "We want to export everything, regardless of type."
                        ExportStructureItems structuresToBeExported = new ExportStructureItemsClass();
                        ExportStructureItem exportStructureItem = new ExportStructureItemClass();
                        exportStructureItem.StructureItemGUID = "";
                        exportStructureItem.StructureItemID = -1;
                        // An empty GUID, ID -1 and the any-type value together select every
                        // structure item for export.
                        exportStructureItem.StructureItemType = MFMetadataStructureItem.MFMetadataStructureItemAny;
                        structuresToBeExported.Add(0, exportStructureItem);

                        exportJob.StructureItems = structuresToBeExported;

                        exportJob.TargetLocation = Path.Combine(tempFolder.Path, "index.xml");
                        vault.ManagementOperations.ExportContent(exportJob);//Does not scale well

                        xmlStructureLocal = XElement.Load(tempFolder.Path + "\\metadata\\structure.xml");
                    }
                }

                // Returns the first descendant whose guid attribute equals the argument exactly,
                // compared as an ordinal string.
                var q = xmlStructureLocal.Descendants().Where((XElement el) => (string)el.Attribute("guid") == guid).FirstOrDefault();

                string xml = "";
                if (q != null)
                {
                    // Single quotes are prefixed with a backslash; when no element matches, an
                    // empty string is returned.
                    xml = q.ToString().Replace("'", @"\'");
                }

                return xml;
            }

            // Takes a guid string value and extracts the rest of the element with this attribute from the reference vault Structure.xml
            public string GetXMLFromRemoteVault(string guid)
            {
                // The reference structure is read from the ReferenceVault XML Metadata folder
                // once, on the first call.
                if (xmlStructureReference == null)
                {
                    string currentDirectory = Directory.GetCurrentDirectory() + "\\ReferenceVault\\XML\\Metadata\\Structure.xml";
                    xmlStructureReference = XElement.Load(currentDirectory);
                }

                // Same lookup and quote escaping as GetXMLFromLocalVault, applied to the reference
                // vault structure.
                var q = xmlStructureReference.Descendants().Where((XElement el) => (string)el.Attribute("guid") == guid).FirstOrDefault();

                string xml = "";
                if (q != null)
                {
                    xml = q.ToString().Replace("'", @"\'");
                }

                return xml;
            }
        }
    }
}
