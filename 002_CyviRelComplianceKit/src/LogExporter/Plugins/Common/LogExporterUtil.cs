using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using CyviRel.ComplianceKit.LogExporter.Common;
using ObjFilter = CyviRel.AuditLogView.ObjFilter;

namespace CyviRel.ComplianceKit.LogExporter.Plugins.Common
{
    /// <summary>
    /// File naming, folder layout, file name filtering and event stripping shared by the log
    /// export plug-ins and their log access classes.
    /// </summary>
    internal static class LogExporterUtil
    {
        /// <summary>
        /// Returns the folder segments for the given event by its time: year, month, day and,
        /// when maxPerFolder is set, the id group.
        /// </summary>
        internal static string[] GetPathSegmentsForEvent(DateTime time, Int64 eventID, int maxPerFolder)
        {
            // The escaped backslashes make the date produce nested folders, for example
            // 2020\03\07, one segment each.
            var historyTimeFormat = @"yyyy\\MM\\dd";
            List<string> path = new List<string>(time.ToString(historyTimeFormat).Split('\\'));
            // For example, with MaxPerFolder 1000, event 123456 goes into subfolder "123". A value
            // of zero or less disables this split.
            if (maxPerFolder > 0)
            {
                path.Add((eventID / maxPerFolder).ToString());
            }
            return path.ToArray();
        }

        internal static string UsernameToFilenameFormat(string username)
        {
            // Every character outside letters, digits, space, '-', '.', '(' and ')' becomes '_',
            // and the result is cut to 99 characters so the file name length stays bounded.
            string fname = Regex.Replace(username, @"[^-0-9a-z \.\(\)]", "_", RegexOptions.IgnoreCase);
            if (fname.Length > 99)
            {
                fname = fname.Substring(0, 99);
            }
            return fname;
        }

        internal static string GetFilename(XElement node, Int64 eventID, int userID)
        {
            // Events without an object version use "none" in the O- part. The causedbyuser, type
            // and category elements are required; a missing one throws.
            XElement objverNode = node.XPathSelectElement("data/objectversion/objver");
            string objVerInt = "none";
            if (objverNode != null)
            {
                string objType = objverNode.XPathSelectElement("objtype").Attribute("id").Value;
                string objectId = objverNode.XPathSelectElement("objid").Value;
                objVerInt = objType + "-" + objectId;
            }

            string username = UsernameToFilenameFormat(node.XPathSelectElement("causedbyuser").Attribute("loginaccount").Value);
            var evttype = node.XPathSelectElement("type").Attribute("id").Value;
            EventType eventTypeParsed = EventType.Undefined;
            // An unknown type id leaves Undefined, and the numeric value of that enum is what goes
            // into the name.
            Enum.TryParse<EventType>(evttype, out eventTypeParsed);

            // For example, "ID-0000042.C-1.T-5.O-0-17.U3-jdoe.xml". The ID is zero-padded to at
            // least seven digits.
            string filename = String.Format(@"ID-{0:0000000}.C-{1}.T-{2}.O-{3}.U{4}-{5}.xml", eventID, node.XPathSelectElement("category").Attribute("id").Value, (int)eventTypeParsed, objVerInt, userID, username);
            return filename;
        }

        /// <summary>
        /// Do not trust the search pattern if it matches or not. Use secondary filter 
        /// for special fields with more hits.
        /// </summary>
        internal static bool IsMatch(string filename, List<EventCategory> categories, List<EventType> types, List<ObjFilter> objects)
        {
            // Each filter is checked only when it has entries. A null or empty list lets every
            // file through.
            if (categories != null && categories.Count > 0 && !IsInCategory(filename, categories))
            {
                return false;
            }
            if (types != null && types.Count > 0 && !IsInType(filename, types))
            {
                return false;
            }
            if (objects != null && objects.Count > 0 && !IsInObjects(filename, objects))
            {
                return false;
            }
            return true;
        }

        private static bool IsInCategory(string filename, List<EventCategory> categories)
        {
            // Assumes the file name has a numeric C- segment. Otherwise Convert.ToInt32 of an
            // empty string throws.
            int cat = Convert.ToInt32(Regex.Match(filename, @"\.C-([0-9]+)\.").Groups[1].Value);
            return categories == null || categories.Count == 0 ? true : categories.Exists(c => (int)c == cat);
        }

        private static bool IsInType(string filename, List<EventType> types)
        {
            int typ = Convert.ToInt32(Regex.Match(filename, @"\.T-([0-9]+)\.").Groups[1].Value);
            return types == null || types.Count == 0 ? true : types.Exists(t => (int)t == typ);
        }

        private static bool IsInObjects(string filename, List<ObjFilter> objects)
        {
            // File names with O-none do not match, so they fail any object filter.
            Match m = Regex.Match(filename, @"\.O\-([0-9]+)\-([0-9]+)\.");
            if (m.Success)
            {
                int objTypeId = Convert.ToInt32(m.Groups[1].Value);
                long objId = Convert.ToInt64(m.Groups[2].Value);
                // Currently only supporting one object in query.
                if (objects.Any(o => (o.Type == -1 || o.Type == objTypeId) && (o.ID == -1 || o.ID == objId)))
                {
                    return true;
                }

            }
            return false;
        }

        // Remove all data not used in an audit log view.
        internal static XElement Strip(XElement element)
        {
            // Assumes every event has a data element under the root event element. If it does not,
            // data is null and Nodes() throws.
            XElement data = element.XPathSelectElement("/event/data");

            List<string> keepElements = new List<string>() { "objectversion" };
            List<string> dumpElements = new List<string>() { "customevent" };
            List<string> keepElementsInKeepElements = new List<string>() { "objver", "title" };

            // Removing a node while enumerating Nodes() breaks the enumeration. So after each
            // removal the scan starts again from the beginning until a full pass removes nothing.
            bool repeat = true;
            while (repeat)
            {
                repeat = false;
                foreach (XNode node in data.Nodes())
                {
                    if (node.NodeType == XmlNodeType.Element)
                    {
                        XElement current = node as XElement;
                        string localName = current.Name.LocalName;

                        // Keeps the customevent element itself so its presence stays visible, but
                        // drops its contents.
                        if (dumpElements.Contains(localName))
                        {
                            // Empty all children.
                            current.RemoveNodes();
                        }
                        else if (!keepElements.Contains(localName))
                        {
                            node.Remove();
                            repeat = true;
                            break;
                        }
                        else
                        {
                            // Inside objectversion only objver and title survive.
                            foreach (XNode subnode in current.Nodes())
                            {
                                if (subnode.NodeType == XmlNodeType.Element)
                                {
                                    XElement subcurrent = subnode as XElement;
                                    string sublocalName = subcurrent.Name.LocalName;

                                    if (!keepElementsInKeepElements.Contains(sublocalName))
                                    {
                                        subcurrent.Remove();
                                        repeat = true;
                                        break;
                                    }

                                }
                            }
                            if (repeat)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            return element;
        }
    }
}
