/*
 * Static helpers for the PDF processors: reading typed property values, resolving object
 * references, downloading vault files and templates to disk, stamping PDF metadata with Aspose,
 * joining PDFs, and building the property XML that XSLT templates transform. GetPropertyXml
 * composes the XML in a fixed order: CreateXmlDocument builds the property tree, GetUserInfoXML
 * optionally adds the requesting user, and InsertAliases runs last over the finished document.
 * DownloadTemplateFiles supplies the XSLT path that pairs with that XML. Any AutoTempFile returned
 * here belongs to the caller, who must dispose it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Linq;
using Newtonsoft.Json.Linq;

using CyviRelAPI;
using CyviRel.DocUtils;

using CyviRel.VAF.Configuration;
using CyviRel.VAF.Common;
using static CyviRel.ComplianceKit.PDFProcessor.PDFProcessor;
using CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.PDFProcessor
{
	public static class Utilities
	{
        /// <summary>
        /// Extension method that returns a property value cast to T, or defaultValue when the
        /// property has no value. When defaultForUnresolvedProperty is true, it also returns the
        /// default if the identifier does not resolve to a property definition.
        /// </summary>
        public static T GetVariableValue<T>(this ObjVerEx sourceObject, T defaultValue, MFIdentifier property, bool defaultForUnresolvedProperty = false)
        {
            object valueToReturn = null;
            // Short-circuit order matters: the Resolve check runs only when the flag is set;
            // otherwise HasValue is consulted directly.
            if ((defaultForUnresolvedProperty && !property.Resolve(sourceObject.Vault, typeof(PropertyDef)).IsResolved)
                || !sourceObject.HasValue(property))
            {
                valueToReturn = defaultValue;
            }
                
            else if (typeof(T) == typeof(string))
            {
                // Strings use the display text of the property rather than the raw typed value.
                valueToReturn = sourceObject.GetPropertyText(property);
            }
            else if (typeof(T) == typeof(float))
            {
                // float and uint go through Convert, so any numeric stored type that Convert
                // accepts is widened or narrowed here.
                valueToReturn = Convert.ToSingle(sourceObject.GetProperty(property).Value.Value);
            }
            else if (typeof(T) == typeof(uint))
            {
                valueToReturn = Convert.ToUInt32(sourceObject.GetProperty(property).Value.Value);
            }
            else if (typeof(T) == typeof(int))
            {
                // int and bool are unboxed directly at the final cast, so the stored value must
                // already be exactly that type or the cast throws InvalidCastException.
                valueToReturn = sourceObject.GetProperty(property).Value.Value;
            }
            else if (typeof(T) == typeof(bool))
            {
                valueToReturn = sourceObject.GetProperty(property).Value.Value;
            }
            
            // For any type parameter not listed above no branch matches, valueToReturn stays null,
            // and the cast yields null for reference types.
            return (T)valueToReturn;
        }

        /// <summary>
        /// Downloads the given file version into a new temp file with the same extension; the
        /// caller owns and disposes the returned file.
        /// </summary>
        public static AutoTempFile DownloadFileToTemp(CyviRelAPI.ObjectFile sourceFile, Vault vault)
        {
            AutoTempFile file = AutoTempFile.Create(sourceFile.Extension);
            vault.ObjectFileOperations.DownloadFile(sourceFile.ID, sourceFile.Version, file.Path);
            return file;
        }

        /// <summary>
        /// Gets the existing direct reference.
        /// </summary>
        /// <param name="target">The target.</param>
        /// <param name="searchParameter">The search parameter.</param>
        /// <returns></returns>
        public static ObjVerEx GetExistingDirectReference(ObjVerEx target, object searchParameter)
        {
            // IMPORTANT: This method is very strict. All target references must be valid or an exception will be thrown.

            if(!target.GetAllDirectReferences(searchParameter).Any())
            {
                // No references at all is a normal case and returns null, not an exception.
                return null;
            }

            var reference = target.GetDirectReference(searchParameter);

            if (reference == null)
            {
                // References exist but the single-reference lookup returned null, so the reference
                // cannot be read and the call fails with the object's title and ID in the message.
                throw new PDFProcessorException(string.Format(TextResources.DeletedPropertyValue, target.Title, target.ID), false, null);
            }
            return reference;
        }

        /// <summary>
        /// Gets the existing direct references for a property from the 1st file found. Filters out all deleted and/or shortcut and/or conflict situations for each file.
        /// </summary>
        /// <param name="target">The target object.</param>
        /// <param name="searchParameters">Array of possible file location aliases to get the source file from.</param>
        /// <returns>returns the resolved objects associated with locations specified</returns>
        public static List<ObjVerEx> GetExistingDirectReferencesEx(ObjVerEx target, object[] searchParameters, bool ignoreInvalidReferences = false)
        {
            // Starts empty, so an empty searchParameters array returns an empty list.
            IEnumerable<ObjVerEx> rcs = new List<ObjVerEx>();

            foreach (var searchParameter in searchParameters)
            {
                var rc = GetExistingDirectReferences(target, searchParameter, ignoreInvalidReferences);
                // Results from every parameter are combined, not only the first. Union keeps
                // first-seen order and drops items the default equality comparer treats as equal,
                // so an object referenced under two parameters appears once.
                rcs = rcs.Union(rc);
            }

            return rcs.ToList();
        }

        /// <summary>
        /// Gets the existing direct references for a property to a file Filters out all deleted and/or shortcut and/or conflict situations for that file.
        /// </summary>
        /// <param name="target">The target.</param>
        /// <param name="searchParameter">The search parameter.</param>
        /// <returns></returns>
        public static List<ObjVerEx> GetExistingDirectReferences(ObjVerEx target, object searchParameter, bool ignoreInvalidReferences = false)
        {
            // Invalid references are only requested to fail strictly when ignoreInvalidReferences
            // is false.
            List<ObjVerEx> realObjects = target.GetDirectReferences(searchParameter, !ignoreInvalidReferences, true);

            // clean up suspect Results (e.g. deleted files)
            for (int j = realObjects.Count - 1; j >= 0; j--)
            {
                // Walks backwards so RemoveAt does not shift the items still to be visited.
                ObjVerEx ovTemp = realObjects[j];
                if (ovTemp.IsDestroyed || ovTemp.Info.Deleted)
                {
                    // With ignoreInvalidReferences true, a destroyed or deleted entry is not
                    // removed by this branch; it stays in the list unless the shortcut or conflict
                    // test below removes it.
                    if (!ignoreInvalidReferences)
                    {
                        throw new ArgumentException(String.Format(TextResources.DeletedPropertyValue, target.Title, target.ID));
                    }
                }
             
                // Shortcuts and conflict objects are always dropped, whatever the flag.
                if (ovTemp.Info.IsObjectShortcut || ovTemp.Info.IsObjectConflict)
                {
                    realObjects.RemoveAt(j);
                }
            }

            return realObjects;
        }

        /// <summary>
        /// Gets the M files file size in bytes.
        /// </summary>
        /// <param name="vaultConnection">The vault connection.</param>
        /// <param name="targetFile">The target file.</param>
        /// <returns></returns>
        public static int GetCyviRelFileSize(Vault vaultConnection, CyviRelAPI.ObjectFile targetFile)
        {
            // Where files are larger than 2,147,483,647 bytes, it may be appropriate to call the 64-bit operation instead.
            return (int)vaultConnection.ObjectFileOperations.GetFileSize_32bit(targetFile.FileVer);
        }

        /// <summary>
        /// Downloads every file on the instruction into targetFolder, so the XSLT can reach sibling
        /// files by relative path. Returns the path of the single XSLT file.
        /// </summary>
        public static string DownloadTemplateFiles(Vault vault, string targetFolder, ObjectFiles sourceFiles)
        {
            // Set once an .xslt file has been seen; a second .xslt file then triggers the error
            // below.
            bool bSecond = false;
            string xsltFile = "";
            // Download files to disk for use by xsl transform.
            foreach (CyviRelAPI.ObjectFile mFile in sourceFiles)
            {
                // GetNameForFileSystem supplies the on-disk file name, so the XSLT finds each
                // sibling under that name.
                string downloadPath = Path.Combine(targetFolder, mFile.GetNameForFileSystem());
                vault.ObjectFileOperations.DownloadFile(mFile.ID, mFile.Version, downloadPath);
                // The match ignores case but accepts only the "xslt" extension; for example,
                // "report.XSLT" matches but "report.xsl" does not.
                if (mFile.Extension.ToLower() == "xslt")
                {
                    if (bSecond)
                    {
                        // Files already downloaded stay in targetFolder when this throws; cleanup
                        // is left to the owner of the folder.
                        throw new PDFProcessorException(TextResources.MultipleXsltFilesFound, false, null);
                    }
                    bSecond = true;
                    xsltFile = downloadPath;
                }
            }
            if (!bSecond)
            {
                // Also reached when sourceFiles is empty.
                throw new PDFProcessorException(TextResources.NoXsltFilesFound, false, null);
            }
            return xsltFile;
        }

        /// <summary>
        /// Writes standard and custom PDF metadata into pdfPath in place. The configuration object
        /// holds placeholder templates, which are expanded against targetObject. Returns true only
        /// when the file was rewritten.
        /// </summary>
        public static bool SetMetadataIntoPdf(ObjVerEx configObject, ObjVerEx targetObject, string pdfPath)
        {
            if (configObject == null)
                return false;

            string titleLookup = null, authorLookup = null, subjectLookup = null, keywordsLookup = null, custom1Lookup = null, custom2Lookup = null, custom3Lookup = null;
            // Each template is read only if its alias resolves in this vault, so a vault lacking
            // some metadata properties simply skips them.
            if (Properties.PdfMetaTitle.Resolve(configObject.Vault, typeof(PropertyDef)).IsResolved)
            {
                titleLookup = configObject.GetPropertyText(Properties.PdfMetaTitle);
            }
            if (Properties.PdfMetaAuthor.Resolve(configObject.Vault, typeof(PropertyDef)).IsResolved)
            {
                authorLookup =  configObject.GetPropertyText(Properties.PdfMetaAuthor);
            }
            if (Properties.PdfMetaSubject.Resolve(configObject.Vault, typeof(PropertyDef)).IsResolved)
            {
                subjectLookup = configObject.GetPropertyText(Properties.PdfMetaSubject);
            }
            if (Properties.PdfMetaKeywords.Resolve(configObject.Vault, typeof(PropertyDef)).IsResolved)
            {
                keywordsLookup = configObject.GetPropertyText(Properties.PdfMetaKeywords);
            }
            if (Properties.PdfMetaCustom1.Resolve(configObject.Vault, typeof(PropertyDef)).IsResolved)
            {
                custom1Lookup = configObject.GetPropertyText(Properties.PdfMetaCustom1);
            }
            if (Properties.PdfMetaCustom2.Resolve(configObject.Vault, typeof(PropertyDef)).IsResolved)
            {
                custom2Lookup = configObject.GetPropertyText(Properties.PdfMetaCustom2);
            }
            if (Properties.PdfMetaCustom3.Resolve(configObject.Vault, typeof(PropertyDef)).IsResolved)
            {
                custom3Lookup = configObject.GetPropertyText(Properties.PdfMetaCustom3);
            }

            // Make sure the aliases are specified.
            if (string.IsNullOrWhiteSpace(titleLookup)
                && string.IsNullOrWhiteSpace(authorLookup)
                && string.IsNullOrWhiteSpace(subjectLookup)
                && string.IsNullOrWhiteSpace(keywordsLookup)
                && string.IsNullOrWhiteSpace(custom1Lookup)
                && string.IsNullOrWhiteSpace(custom2Lookup)
                && string.IsNullOrWhiteSpace(custom3Lookup))
            {
                // Nothing to write, so the PDF is never opened or saved.
                return false;
            }

            using (var doc = new Aspose.Pdf.Document(pdfPath))
            {
                Aspose.Pdf.DocumentInfo info = new Aspose.Pdf.DocumentInfo(doc);

                if (!string.IsNullOrWhiteSpace(titleLookup))
                {
                    // Placeholders are expanded using the target object's own property values.
                    info.Title = targetObject.ExpandPlaceholderText(titleLookup, true, false);
                }

                if (!string.IsNullOrWhiteSpace(authorLookup))
                {
                    info.Author = targetObject.ExpandPlaceholderText(authorLookup, true, false);
                }

                if (!string.IsNullOrWhiteSpace(subjectLookup))
                {
                    info.Subject = targetObject.ExpandPlaceholderText(subjectLookup, true, false);
                }

                if (!string.IsNullOrWhiteSpace(keywordsLookup))
                {
                    info.Keywords = targetObject.ExpandPlaceholderText(keywordsLookup, true, false);
                }

                if (!string.IsNullOrWhiteSpace(custom1Lookup))
                {
                    // Custom entries are keyed by the property definition's display name in the
                    // vault, not by its alias.
                    info.Add(configObject.Vault.PropertyDefOperations.GetPropertyDef((int)Properties.PdfMetaCustom1).Name, targetObject.ExpandPlaceholderText(custom1Lookup, true, false));
                }

                if (!string.IsNullOrWhiteSpace(custom2Lookup))
                {
                    info.Add(configObject.Vault.PropertyDefOperations.GetPropertyDef((int)Properties.PdfMetaCustom2).Name, targetObject.ExpandPlaceholderText(custom2Lookup, true, false));
                }

                if (!string.IsNullOrWhiteSpace(custom3Lookup))
                {
                    info.Add(configObject.Vault.PropertyDefOperations.GetPropertyDef((int)Properties.PdfMetaCustom3).Name, targetObject.ExpandPlaceholderText(custom3Lookup, true, false));
                }

                // Overwrites the source file in place; no separate output file is created.
                doc.Save(pdfPath);
            }

            return true;
        }


        /// <summary>
        /// Concatenates multiple pdfs into one temporary file.
        /// </summary>
        /// <param name="sources">The sources.</param>
        /// <returns>composite pdf</returns>
        public static AutoTempFile ConcatenatePdfs(List<AutoTempFile> sources, bool usePdfTron, int mainPdfIndex = -1)
        {
            // An empty source list returns AutoTempFile.Empty without creating a file.
            if (sources.Count > 0)
            {
                var docList = new PDFDocumentsOrPaths();
                AutoTempFile file;

                // Invalid temp files are skipped silently. For example, with three sources of
                // which one is invalid, only the other two paths are concatenated.
                foreach (var doc in sources.Where(temp => temp.IsValid))
                {
                    docList.Add(doc.Path);
                }

                // If we can't find any files to process we don't have anything to convert into a PDF.
                if (docList.Count == 0)
                {
                    // Every source was invalid, so the result is empty rather than an empty PDF.
                    return AutoTempFile.Empty;
                }

                // Create a composite pdf out of the source objects.
                file = AutoTempFile.Create("pdf");

                var pdf = new Pdf();
                pdf.SetConcatenationMode(usePdfTron);
                // mainPdfIndex is passed through unchanged; -1 is the default when the caller
                // names none.
                pdf.ConcatenatePdfs(null, docList, file.Path, mainPdfIndex);
                return file;
            }

            return AutoTempFile.Empty;
        }

        /// <summary>
        /// Creates the XML content that will be used when processing the DocX.
        /// </summary>
        /// <param name="objVerEx">The object ver ex.</param>
        /// <returns></returns>
        public static XmlDocument CreateXmlDocument(ObjVerEx objVerEx, XMLProcessConfig config)
        {
            // The processor owns the XmlDocument that is returned, so the root element must be
            // created and appended through that same processor.
            XMLReportProcessing xmLDocumentMetadataProcessor = new XMLReportProcessing(config);

            // The generated properties element becomes the document root; callers later prepend or
            // append children to DocumentElement.
            XmlElement root = xmLDocumentMetadataProcessor.ProcessCyviRelPropertiesToXML(objVerEx, config, 0);
            xmLDocumentMetadataProcessor.XmlDocumentProcessor.AppendChild(root);

            return xmLDocumentMetadataProcessor.XmlDocumentProcessor;
        }

        public static XmlNode GetUserInfoXML(XmlDocument xmlDoc, LoginAccount loginAccount)
        {
            // The element is created but not attached to xmlDoc; the caller decides where it goes.
            XmlNode root = xmlDoc.CreateNode(XmlNodeType.Element, "request-user", "");

            // Without a login account the element is returned with no attributes.
            if (loginAccount != null)
            {
                // Each account field becomes one attribute: name, domain, email, fullname and
                // username.
                XmlAttribute attr = xmlDoc.CreateAttribute("name");
                attr.Value = loginAccount.AccountName;
                root.Attributes.Append(attr);

                XmlAttribute attr1 = xmlDoc.CreateAttribute("domain");
                attr1.Value = loginAccount.DomainName;
                root.Attributes.Append(attr1);

                XmlAttribute attr2 = xmlDoc.CreateAttribute("email");
                attr2.Value = loginAccount.EmailAddress;
                root.Attributes.Append(attr2);

                XmlAttribute attr3 = xmlDoc.CreateAttribute("fullname");
                attr3.Value = loginAccount.FullName;
                root.Attributes.Append(attr3);

                XmlAttribute attr4 = xmlDoc.CreateAttribute("username");
                attr4.Value = loginAccount.UserName;
                root.Attributes.Append(attr4);
            }
            return root;
        }

        public static XmlDocument GetPropertyXml(ObjVerEx target, XMLProcessConfig processConfig, LoginAccount loginAccount)
        {
            XmlDocument xmlDoc = CreateXmlDocument(target, processConfig);

            // The request-user element is added only when an account is supplied, placed after the
            // property content under the root.
            if (loginAccount != null)
            {
                XmlNode userXml = GetUserInfoXML(xmlDoc, loginAccount);
                xmlDoc.DocumentElement.AppendChild(userXml);
            }

            // Insert aliases based on ids
            XMLReportProcessing.InsertAliases(target.Vault, xmlDoc);

            // InsertAliases has already run over the whole document, including any user node,
            // before it is returned.
            return xmlDoc;
        }
    }
}
