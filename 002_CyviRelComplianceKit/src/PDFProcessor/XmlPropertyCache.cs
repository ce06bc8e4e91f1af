/*
 * Builds an "object" XML element for each object version and caches it, creating every node in the
 * document given to the constructor. GetObjectXml checks the cache and, on a miss, calls
 * CollectObjectXML. That method sets type, ID, version, GUID and title attributes, embeds the
 * vault's property XML, and adds a files list. Callers always get a deep clone, so editing a
 * returned element never changes the cached one. Hits counts cache reuses, Count the versions
 * stored, and RunTime the time since construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.XPath;
using System.Xml;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.PDFProcessor
{
	class XmlPropertyCache
	{
		private XmlDocument rootXmlDocument;
		Dictionary<ObjVerEx, XmlElement> objectXmlCache = new Dictionary<ObjVerEx, XmlElement>();
		DateTime startTime;

		public TimeSpan RunTime
		{
			get
			{
				return DateTime.Now - startTime;
			}
		}

		public int Hits { get; private set; }

		public int Count
        {
			get
            {
				return objectXmlCache.Count;
            }
        }

		public XmlPropertyCache(XmlDocument xmlDocument)
		{
			rootXmlDocument = xmlDocument;
			startTime = DateTime.Now;
			Hits = 0;
		}

		/// <summary>
		/// The private parameterless constructor means a cache cannot be made without a root
		/// document.
		/// </summary>
		private XmlPropertyCache() { }

		public XmlElement GetObjectXml(ObjVerEx objVerEx)
		{
			if (objectXmlCache.ContainsKey(objVerEx))
			{
				Hits++;
				// A deep clone lets the caller append or modify the element freely while the
				// cached original stays intact.
				return objectXmlCache[objVerEx].CloneNode(true) as XmlElement;
			}
			var newXml = CollectObjectXML(objVerEx);
			// The element is stored only after collection succeeds, so an exception while
			// collecting leaves nothing cached.
			objectXmlCache.Add(objVerEx, newXml);
			return newXml.CloneNode(true) as XmlElement;
		}

		private XmlElement CollectObjectXML(ObjVerEx objVerEx)
		{
			string objTypeId = objVerEx.Type.ToString();
			string objTypeName = objVerEx.Vault.ObjectTypeOperations.GetObjectType(objVerEx.Type).NameSingular;
			string objGuidStr = objVerEx.Info.ObjectGUID;
			string objIdStr = objVerEx.ID.ToString();
			string objVersionStr = objVerEx.Version.ToString();
			string objDisplayName = objVerEx.Title;
			XmlElement ndObj = rootXmlDocument.CreateElement("object");
			ndObj.SetAttribute("objtype-name", objTypeName);
			ndObj.SetAttribute("objtype-id", objTypeId);
			ndObj.SetAttribute("obj-id", objIdStr);
			ndObj.SetAttribute("version", objVersionStr);
			ndObj.SetAttribute("guid", objGuidStr);
			ndObj.SetAttribute("display-name", objDisplayName);

			StringBuilder sbx = new StringBuilder();
			var propsXml = objVerEx.Vault.ObjectPropertyOperations.GetPropertiesAsXML(objVerEx.ObjVer, true);
			// The first 23 characters are dropped as the XML preamble, because a document
			// fragment's InnerXml cannot hold a declaration.
			sbx.Append(propsXml.Remove(0, 23)); //remove the XML preamble
			XmlDocumentFragment xmlFragment = rootXmlDocument.CreateDocumentFragment();
			xmlFragment.InnerXml = sbx.ToString();
			ndObj.AppendChild(xmlFragment);

			var objFiles = objVerEx.Vault.ObjectFileOperations.GetFiles(objVerEx.ObjVer);
			if (objFiles != null)
			{
				// A files element is added only when there is at least one file; an object without
				// files gets no empty files element.
				if (objFiles.Count > 0)
				{
					XmlElement ndFiles = rootXmlDocument.CreateElement("files");
					ndFiles.SetAttribute("count", objFiles.Count.ToString());
					foreach (ObjectFile of in objFiles)
					{
						XmlElement ndFile = rootXmlDocument.CreateElement("file");
						ndFile.SetAttribute("id", of.ID.ToString());
						ndFile.SetAttribute("name", of.Title);
						ndFile.SetAttribute("extension", of.Extension);
						ndFile.SetAttribute("version", of.Version.ToString());
						ndFile.SetAttribute("guid", of.FileGUID);
						ndFiles.AppendChild(ndFile);
					}
					ndObj.AppendChild(ndFiles);
				}
			}
			return ndObj;
		}
	}
}
