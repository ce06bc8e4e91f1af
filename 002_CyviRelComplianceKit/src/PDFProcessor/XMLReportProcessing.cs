using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Drawing;

using CyviRelAPI;
using CyviRel.VAF.Common;
using CyviRel.VAF;
using CyviRel.VAF.Configuration.Logging;
using Newtonsoft.Json;
using CyviRel.ComplianceKit.Resources;
using static CyviRel.ComplianceKit.PDFProcessor.PDFProcessor;
using CyviRel.DocUtils;
using CyviRel.VAF.Configuration;

namespace CyviRel.ComplianceKit.PDFProcessor
{
	/// <summary>
	/// Contains functions for processing XML
	/// </summary>
	public class XMLReportProcessing
	{
		/// <summary>
		/// The XML document object that is processed.
		/// </summary>
		private XmlDocument xmlDocumentProcessor;

		/// <summary>
		/// The process configuration settings.
		/// </summary>
		private XMLProcessConfig config;

        private XmlPropertyCache xmlPropertyCache;

        /// <summary>
		/// The XML document object that is processed.
		/// </summary>
		public XmlDocument XmlDocumentProcessor
		{
			get
			{
				return xmlDocumentProcessor;
			}
		}

		/// <summary>
		/// Gets or sets number of pages prepend to the PDF at hand.
		/// </summary>
		public int XMLPrependPages { get; set; }


		/// <summary>
		/// Gets or sets number of pages append to the PDF at hand.
		/// </summary>
		public int XMLAppendPages { get; set; }


		/// <summary>
		/// Initialize the XMLReportProcessing class.
		/// </summary>
		/// <param name="config">The configurations for the XML conversion.</param>
		public XMLReportProcessing(XMLProcessConfig config)
		{
			this.XMLPrependPages = 0;
			this.XMLAppendPages = 0;

			this.config = config;
			this.xmlDocumentProcessor = new XmlDocument();
		}


		/// <summary>
		/// Append or prepend PDF files to the target file.
		/// </summary>
		/// <param name="prependPdfs"></param>
		/// <param name="appendPdfs"></param>
		/// <param name="targetDocumentPath"></param>
		/// <returns></returns>
		public AutoTempFile AppendPrependPDF(List<string> prependPdfs, List<string> appendPdfs, string targetDocumentPath, bool usePdfTronForConcatenation)
		{
			AutoTempFile tempFile = AutoTempFile.Create("pdf");

			var pdf = new CyviRel.DocUtils.Pdf();

			pdf.SetConcatenationMode(usePdfTronForConcatenation);

			var documentOrPaths = new PDFDocumentsOrPaths();

			// A null list means nothing is added on that side; the target is always placed after
			// every prepend and before every append.
			if (prependPdfs != null)
			{
				foreach (var prepends in prependPdfs)
				{
					using (var doc = new Aspose.Pdf.Document(prepends))
					{
						// Page counts accumulate across calls on the same instance, because the
						// constructor is the only place that resets them to zero.
						XMLPrependPages += doc.Pages.Count;
					}
					documentOrPaths.Add(prepends);
				}
			}

			documentOrPaths.Add(targetDocumentPath);

			if (appendPdfs != null)
			{
				foreach (var appends in appendPdfs)
				{
					using (var doc = new Aspose.Pdf.Document(appends))
					{
						XMLAppendPages += doc.Pages.Count;
					}
					documentOrPaths.Add(appends);
				}
			}

			// The last argument is the number of prepended files, not pages, so the concatenation
			// knows where the target document starts; it is zero when no prepend list is given.
			pdf.ConcatenatePdfs(null, documentOrPaths, tempFile.Path, prependPdfs != null ? prependPdfs.Count : 0);

			return tempFile;
		}


		/// <summary>
		/// Converts an XML report to PDF files
		/// </summary>
		/// <param name="xsltSources"></param>
		/// <param name="xmlFilePath"></param>
		/// <returns></returns>
		internal List<AutoTempFile> ConvertXmlToPdf(List<ObjVerEx> xsltSources, string xmlFilePath)
		{
			var tempAutoFiles = new List<AutoTempFile>();

			foreach (var xsltSource in xsltSources)
			{
				var templateFiles = xsltSource.Vault.ObjectFileOperations.GetFiles(xsltSource.ObjVer);

				DownloadTemplateFilesToTemp(xsltSource.Vault, templateFiles,
					out AutoTempFolder tempFolder,
					out string xlstFile);

				AutoTempFile auto;

				// The XSLT template and its companion files live in the temp folder, so the PDF
				// must be generated before the folder is disposed; the resulting PDF is a separate
				// temp file that outlives it.
				using (tempFolder)
				{
					auto = GeneratePDFFromXML(xmlFilePath, xlstFile);
				}

				tempAutoFiles.Add(auto);
			}
			return tempAutoFiles;
		}


		/// <summary>
		/// Processes the metadata and possible chain from the sourceObject.
		/// </summary>
		/// <param name="sourceObject">The source object used to generate the XML. Processes any and all values and adds them to a XML element.</param>
		/// <returns>Returns the XML element that contains the sources recursively.</returns>
		public XmlElement ProcessCyviRelPropertiesToXML(ObjVerEx sourceObject, XMLProcessConfig config, int levelNow = 0)
		{
			// The property cache is created only at the top of a recursion and dropped again
			// there, so every nested call for one report shares one cache and a later report
			// starts fresh.
			if (levelNow == 0)
			{
				xmlPropertyCache = new XmlPropertyCache(this.xmlDocumentProcessor);
			}

			// No need for deeper XML navigation? Only the object's own properties needed.
			if (config.DontNeedAnyXml)
				return xmlDocumentProcessor.CreateElement("object");//Wrong dsignation here in order not to cause cost of transfering properties.

			var currentObjectDocument = xmlPropertyCache.GetObjectXml(sourceObject);

            //Are we processing more?
            if (config.DirectProcessDepth > levelNow)
				currentObjectDocument.AppendChild(ProcessForwardReferences(sourceObject, config, levelNow+1));
			if (config.IndirectProcessDepth > levelNow)
				currentObjectDocument.AppendChild(ProcessBackwardReferences(sourceObject, config, levelNow + 1));

			if (levelNow == 0) {
				xmlPropertyCache = null;
			}

			return currentObjectDocument;
		}


		/// <summary>
		/// The property and the position within it from which an object is referenced.
		/// </summary>
		protected class PropertyIndex
		{
			public int propertyID;

			public int objectIndex;
		}


		/// <summary>
		/// Gets the property values with a data type of either lookup or multilookup.
		/// </summary>
		/// <param name="sourceObject">The object containing the properties as well as the vault from which to get the data.</param>
		/// <returns>Returns the direct-references element holding the objects referenced through lookups to real object types.</returns>
		/// <remarks>It is possible to have multiple references at each location descending into a structure.</remarks>
		private XmlElement ProcessForwardReferences(ObjVerEx sourceObject, XMLProcessConfig config, int nextLevel)
		{
			// Keying by object gathers every property and position that points at the same target,
			// so each referenced object is emitted once with all of its references attached.
			Dictionary<ObjVerEx, List<PropertyIndex>> refObjectsPlus = new Dictionary<ObjVerEx, List<PropertyIndex>>();

			foreach (PropertyValue property in sourceObject.Properties)
			{
				if (property != null)
				{
					// Check if the current property is lookup or multi-lookup.
					if(property.Value.DataType == MFDataType.MFDatatypeLookup
						|| property.Value.DataType == MFDataType.MFDatatypeMultiSelectLookup)
					{
						var propDefId = property.PropertyDef;

						//Check for whitelist
						if (config.DirectWhitelistProperties != null 
							&& config.DirectWhitelistProperties.Count > 0)
						{
							if (!config.DirectWhitelistProperties.Exists(x => x.ID == propDefId))
								continue;
						}
						//Otherwise check blacklist
						else if(config.DirectBlacklistProperties != null
							&& config.DirectBlacklistProperties.Count > 0)
						{
							if (config.DirectBlacklistProperties.Exists(x => x.ID == propDefId))
								continue;
						}

						var propDef =
							sourceObject.Vault.PropertyDefOperations.GetPropertyDef(propDefId);

						// Check for which properties would have 'real' content and not synthetic content (such as workflow, state, object type etc).
						// Checks if the chosen property has an object type (not e.g. a value list such as state, workflow etc.).
						if (sourceObject.Vault.ObjectTypeOperations.GetObjectType(propDef.ValueList).RealObjectType)
						{
							// Retrieves the referenced values/objects as objvers.
							var extractedFromObject =
								Utilities.GetExistingDirectReferences(sourceObject, propDefId, true);

							for(int i = 0; i < extractedFromObject.Count; i++)
							{
								var t = extractedFromObject[i];
								// An object appearing in several lookups, or twice in one, gets
								// one extra property-reference entry per occurrence, with its
								// index within that property.
								if (refObjectsPlus.ContainsKey(t))
								{
									refObjectsPlus[t].Add(new PropertyIndex() { propertyID = propDefId, objectIndex = i });
									continue;
								}

								var newList = new List<PropertyIndex>();
								newList.Add(new PropertyIndex() { propertyID = propDefId, objectIndex = i });

								refObjectsPlus.Add(t, newList);
							}
						}
					}
				}
			}

			//PROCESS XML DIRECTREFERENCES
			var extractedObjects = xmlDocumentProcessor.CreateElement("direct-references");
			foreach(var e in refObjectsPlus.Keys) {
				// Invokes the function to process the object ID, object type ID, class ID and metadata.
				var target = ProcessCyviRelPropertiesToXML(e, config, nextLevel);
				extractedObjects.AppendChild(target);

				foreach(var v in refObjectsPlus[e]) {
					// Append the object index and property ID as an attribute to the XML elements.
					var xmlData = xmlDocumentProcessor.CreateElement("property-reference");
					xmlData.SetAttribute("prop-id", v.propertyID.ToString());
					xmlData.SetAttribute("index", v.objectIndex.ToString());
					// The entries are prepended, so they come before the object's own content, in
					// reverse order of collection.
					target.PrependChild(xmlData);
				}
			}
			return extractedObjects;
		}

		private XmlElement ProcessBackwardReferences(ObjVerEx sourceObject, XMLProcessConfig config, int nextLevel) {
			var indirectReferences = xmlDocumentProcessor.CreateElement("indirect-references");
			var allowedPropertyIdentifers = new List<MFIdentifier>();
			dynamic values = null;
			bool doPropertyLoop = true;

			//Check whitelist first
			if (config.IndirectWhitelistProperties != null
							&& config.IndirectWhitelistProperties.Count > 0) {

				foreach (var v in config.IndirectWhitelistProperties) {
					// Only whitelisted properties whose value list is the source object's type can
					// point back at it; the others are dropped before any search.
					if (sourceObject.Vault.PropertyDefOperations.GetPropertyDef(v.ID).ValueList == sourceObject.Type) {
						allowedPropertyIdentifers.Add(v);
					}
				}

				//Does the type belong at all to whats being searched?
				if(allowedPropertyIdentifers.Count == 0) {
					values = null;
					doPropertyLoop = false;
				}
				//Only one field specified
				else if(allowedPropertyIdentifers.Count == 1) {
					values = sourceObject.GetIndirectReferences(allowedPropertyIdentifers[0]);
					doPropertyLoop = false;
				}
				// else Multiple properties specified
				else {
					doPropertyLoop = true;
				}
			}
			//Otherwise check blacklist
			else if (config.IndirectBlacklistProperties != null
				&& config.IndirectBlacklistProperties.Count > 0) {
				// Without any list, doPropertyLoop keeps its initial true, so all indirect
				// references are loaded unfiltered, as with a blacklist.
				doPropertyLoop = true;
			}

			if (doPropertyLoop) {
				values = sourceObject.GetIndirectReferences(null, null);
			}

			if (values != null) {
				//Get XML for each object
				foreach(dynamic tv in values) {
					var obj = (ObjVerEx)tv;
					var loadMe = true;

					// With several whitelisted properties, a referencing object is kept only if at
					// least one of them actually contains the source object.
					if(doPropertyLoop && config.IndirectWhitelistProperties != null
							&& config.IndirectWhitelistProperties.Count > 0) {
						loadMe = false;

						foreach(var propertyIdentier in allowedPropertyIdentifers) {
							try {
								//Check if property is our lookup
								var indirectProperty = sourceObject.Vault.ObjectPropertyOperations.GetProperty(obj.ObjVer, propertyIdentier.ID);
								if (indirectProperty != null && indirectProperty.Value.GetValueAsLookups().GetLookupIndexByItem(sourceObject.ID) > -1) {
									loadMe = true;
									break;
								}
							}
							catch { }
						}
					}
					else if (doPropertyLoop && config.IndirectBlacklistProperties != null
									&& config.IndirectBlacklistProperties.Count > 0) {
						// With a blacklist, an object is dropped as soon as any blacklisted
						// property on it contains the source object.
						loadMe = true;

						foreach (var propertyIdentifier in config.IndirectBlacklistProperties) {
							try {
								//Check if property is our lookup
								var indirectProperty = sourceObject.Vault.ObjectPropertyOperations.GetProperty(obj.ObjVer, propertyIdentifier.ID);
								if (indirectProperty != null && indirectProperty.Value.GetValueAsLookups().GetLookupIndexByItem(sourceObject.ID) > -1) {
									loadMe = false;
									break;
								}
							}
							catch {}
						}
					}

					if (loadMe) {
						var target = ProcessCyviRelPropertiesToXML(obj, config, nextLevel);
						indirectReferences.AppendChild(target);
					}
				}
			}
			return indirectReferences;
		}


		/// <summary>
		/// Downloads the template files to a temporary folder.
		/// </summary>
		/// <param name="vault"></param>
		/// <param name="sourceFiles"></param>
		/// <param name="tempFolder"></param>
		/// <param name="xlstFile"></param>
		private void DownloadTemplateFilesToTemp(Vault vault, ObjectFiles sourceFiles,
			out AutoTempFolder tempFolder,
			out string xlstFile)
		{
			tempFolder = AutoTempFolder.Create();
			xlstFile = Utilities.DownloadTemplateFiles(vault, tempFolder.Path, sourceFiles);
		}


		/// <summary>
		/// Transform the xml file to pdf file.
		/// </summary>
		/// <param name="xml"></param>
		/// <param name="xsl"></param>
		/// <returns></returns>
		private AutoTempFile GeneratePDFFromXML(string xml, string xsl)
		{
			// Creates a temporary file.
			var tempFile = AutoTempFile.Create("pdf");

			// Loader.
			CyviRel.DocUtils.Pdf docUtilitiesPdf = new CyviRel.DocUtils.Pdf();
			docUtilitiesPdf.SetConcatenationMode(config.UsePdfTronForConcatenation);
			try
			{
				// Transforms the xml file to pdf file.
				docUtilitiesPdf.GeneratePDFFromXML(xml, xsl, tempFile.Path);
			}
			catch (Exception exc)
			{
				throw new PDFProcessorException(
					string.Format(TextResources.PdfGenerationError, exc.Message),
					false);
			}
			return tempFile;
		}


		/// <summary>
		/// Verifies that every font family used is installed on the station executing this; throws on a missing one.
		/// </summary>
		/// <param name="doc"></param>
		public void VerifyFontInstallations(XmlDocument doc)
		{
			var fontNodes = doc.SelectNodes("//@FontName");
			foreach (XmlAttribute node in fontNodes)
			{
				if (!IsFontInstalled(node.Value))
				{
					throw new PDFProcessorException(
						string.Format(TextResources.FontNotInstalled, node.Value),
						false);
				}
			}
		}
	 
		 
		/// <summary>
		/// Checks if the font installed in the system. 
		/// </summary>
		/// <param name="fontName">Name of the font.</param>
		/// <returns></returns>
		private bool IsFontInstalled(string fontName)
		{
			// Fonts bundled with Aspose count as installed, matched by their lower-case name.
			if (SupportedAsposeFonts.AsposeFonts.Contains(fontName.ToLowerInvariant()))
				return true;

			// When a family is missing, System.Drawing substitutes another font, so a differing
			// Name means the requested font is not installed.
			using (Font testfont = new Font(fontName, 8))
				return 0 == string.Compare(
					fontName,
					testfont.Name,
					StringComparison.InvariantCultureIgnoreCase);
		}


		/// <summary>
		/// Fills objects and properties with human-readable aliases
		/// </summary>
		/// <param name="vault"></param>
		/// <param name="doc"></param>
		internal static void InsertAliases(Vault vault, XmlDocument doc)
		{
			var objTypeAliases = new Dictionary<int, string>();

			// Aliases are cached per identifier so each object type, property, class, workflow or
			// state is looked up in the vault at most once per document.
			foreach (XmlElement objEl in doc.SelectNodes("//object"))
			{
				string aliases;

				var objTypeIdAttr = objEl.Attributes["objtype-id"];
				if (objTypeIdAttr != null)
				{
					int id = int.Parse(objTypeIdAttr.Value);
					if (!objTypeAliases.TryGetValue(id, out aliases))
					{
						aliases = vault.ObjectTypeOperations.GetObjectTypeAdmin(id).SemanticAliases.Value;
						objTypeAliases[id] = aliases;
					}
					if (!string.IsNullOrEmpty(aliases))
					{
						objEl.SetAttribute("objtype-aliases", aliases);
					}
				}
			}

			var metadataCacheVault = vault as CyviRel.VAF.MetadataCache.MetadataCacheVault;

            var propertyDefIdAliases = new Dictionary<int, string>();

			var classIdAliases = new Dictionary<int, string>();

			var workflowIdAliases = new Dictionary<int, string>();

			var stateIdAliases = new Dictionary<int, string>();

			foreach (System.Xml.XmlElement propEl in doc.SelectNodes("//prop"))
			{
				string aliases;

				int id = int.Parse(propEl.Attributes["id"].Value);
				if (!propertyDefIdAliases.TryGetValue(id, out aliases))
				{
					aliases = vault.PropertyDefOperations.GetPropertyDefAdmin(id).SemanticAliases.Value;
					propertyDefIdAliases[id] = aliases;
				}
				if (!string.IsNullOrEmpty(aliases))
				{
					propEl.SetAttribute("prop-aliases", aliases);
				}

				// For class, workflow and state lookups the alias is written onto the grandparent
				// of the prop element, the element holding the properties, not onto the prop
				// itself.
				if (id == 100)
				{
					int targetLookup = int.Parse(propEl.FirstChild.Attributes["id"].Value);
					// A lookup marked deleted with "-1" is not looked up, and aliases then stays
					// as set by TryGetValue, normally null, so no attribute is written.
					if (!classIdAliases.TryGetValue(targetLookup, out aliases) && propEl.FirstChild.Attributes["deleted"].Value != "-1")
					{
						aliases = vault.ClassOperations.GetObjectClassAdmin(targetLookup).SemanticAliases.Value;
						classIdAliases[targetLookup] = aliases;
					}
					if (!string.IsNullOrEmpty(aliases))
					{
						((XmlElement)propEl.ParentNode.ParentNode).SetAttribute("class-aliases", aliases);
					}
				}
				else if (id == 38) //WF
				{
					string wfaliases = null;
					// Workflow and state may be empty, so a prop without a child lookup is
					// skipped; the class branch reads its first child without this check.
					if (propEl.HasChildNodes)
					{
						int targetLookup = int.Parse(propEl.FirstChild.Attributes["id"].Value);
						if (!workflowIdAliases.TryGetValue(targetLookup, out wfaliases) && propEl.FirstChild.Attributes["deleted"].Value != "-1")
						{
							wfaliases = vault.WorkflowOperations.GetWorkflowAdmin(targetLookup).SemanticAliases.Value;
							workflowIdAliases[targetLookup] = wfaliases;
						}
						if (!string.IsNullOrEmpty(wfaliases))
						{
							((XmlElement)propEl.ParentNode.ParentNode).SetAttribute("wf-aliases", wfaliases);
						}
					}
				}
				else if (id == 39) // STATE
				{
					string stateAliases = null;
					if (propEl.HasChildNodes)
					{
						int targetLookup = int.Parse(propEl.FirstChild.Attributes["id"].Value);
						if (!stateIdAliases.TryGetValue(targetLookup, out stateAliases) && propEl.FirstChild.Attributes["deleted"].Value != "-1")
						{
							StateAdmin stateAdmin = null;
							// The metadata cache vault gives state admin data directly; otherwise
							// it is looked up through the vault API.
							if (metadataCacheVault != null)
							{
								stateAdmin = metadataCacheVault.GetStateAdmin(targetLookup);
							}
							else 
							{
								stateAdmin = MFUtils.GetStateAdmin(vault, targetLookup);
							}
							
							stateAliases = stateAdmin.SemanticAliases.Value;
							stateIdAliases[targetLookup] = stateAliases;
						}
						if (!string.IsNullOrEmpty(stateAliases))
						{
							((XmlElement)propEl.ParentNode.ParentNode).SetAttribute("state-aliases", stateAliases);
						}
					}
				}
			}

		}
	}
}
