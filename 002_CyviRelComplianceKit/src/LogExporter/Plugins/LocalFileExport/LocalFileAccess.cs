/*
 * Reads exported event XML files from one vault's log folder. Query filters become a filename
 * wildcard, and DirectoryBrowser enumerates the matching files. GetIdRange finds the highest and
 * lowest IDs and their timestamps and caches them in accessibleRange, which GetDateRange reuses.
 * Events streams the root element of each matching file, optionally stripped to a header, until a
 * count is reached. File reads retry on IOException, and a parse failure is rethrown with the path
 * relative to the vault folder.
 */
using CyviRel.ComplianceKit.LogExporter.Common;
using CyviRel.ComplianceKit.LogExporter.Plugins.Common;
using ObjFilter = CyviRel.AuditLogView.ObjFilter;
using CyviRel.ComplianceKit.QMS_Core;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;

namespace CyviRel.ComplianceKit.LogExporter.Plugins.LocalFileExport
{
    public class LocalFileAccess : IExportedLogAccess
    {

        private LocalFileExportConfig Config { get; set; }
        private string LogPathForVault { get; set; }


        /// <summary>
        /// Shared cache for GetIdRange and GetDateRange. The MinValue and MaxValue times act as
        /// "not yet read" markers that GetDateRange checks.
        /// </summary>
        private readonly IDWithTimes accessibleRange = new IDWithTimes(0, 0, DateTime.MinValue, DateTime.MaxValue);

        public LocalFileAccess(LocalFileExportConfig config, string logPathForVault)
        {
            Config = config;
            LogPathForVault = logPathForVault;
        }

        /// <summary>
        /// Joins one segment per filter into a single glob. For example, id -1, categories [3] and
        /// nothing else gives "ID-*.C-3.T-*.O-*.U*.xml". A filter that cannot be expressed as one
        /// literal falls back to "*".
        /// </summary>
        private string SearchPattern(long id, List<EventCategory> categories, List<EventType> types, List<ObjFilter> objects, bool includeNotObjectRelated, List<string> userNames)
        {

            return
                SearchPatternId(id) +
                SearchPatternCategory(categories) +
                SearchPatternType(types) +
                SearchPatternObject(objects, includeNotObjectRelated) +
                SearchPatternUser(userNames) +
                "xml";
        }
        private string SearchPatternId(long id)
        {
            // Only a positive ID pins the file. For example, 42 formats as "ID-0000042.", padded
            // to at least seven digits. Zero or a negative ID matches any ID.
            if (id > 0)
                return string.Format("ID-{0:0000000}.", id);
            else
                return "ID-*.";
        }
        private string SearchPatternCategory(List<EventCategory> categories)
        {
            // A glob can name only one category. With none or several, the segment is a wildcard,
            // and the list is still passed to LogExporterUtil.IsMatch in Events.
            if (categories != null && categories.Count == 1)
                return string.Format("C-{0}.", (int)categories[0]);
            else
                return "C-*.";
        }
        private string SearchPatternType(List<EventType> types)
        {
            // Same single-value rule as categories: only a one-element list narrows the pattern.
            if (types != null && types.Count == 1)
                return string.Format("T-{0}.", (int)types[0]);
            else
                return "T-*.";
        }
        private string SearchPatternObject(List<ObjFilter> objects, bool onlyNotObjectRelated)
        {
            // When this flag is set it overrides any object list and selects files tagged
            // "O-none".
            if (onlyNotObjectRelated)
                return "O-none.";
            if (objects != null && objects.Count == 1)
            {
                // A negative Type or ID turns that half into a wildcard. For example, Type 0 and
                // ID 5 give "O-0-5.", and Type 0 with ID -1 gives "O-0-*.".
                if (objects[0].Type >= 0 && objects[0].ID >= 0)
                    return string.Format("O-{0}-{1}.", objects[0].Type, objects[0].ID);
                else if (objects[0].Type >= 0)
                    return string.Format("O-{0}-*.", objects[0].Type);
                else if (objects[0].ID >= 0)
                    return string.Format("O-*-{0}.", objects[0].ID);
                else
                    return "O-*-*.";
            }
            else
                return "O-*.";
        }
        private string SearchPatternUser(List<string> names)
        {
            // Several names cannot share one glob, so the segment stays open and Events tests each
            // name by regex instead.
            if (names == null || names.Count == 0 || names.Count > 1)
                return "U*.";

            int userId;
            string vaultId;
            EventFilters.NameToID(names[0], out userId, out vaultId);

            // A resolved user ID matches by ID prefix, for example "U17-*.". Otherwise the name is
            // converted to its filename form and matched as a substring after the hyphen.
            if (userId != 0)
            {
                return $"U{userId}-*.";
            }
            else
            {
                var searchString = LogExporterUtil.UsernameToFilenameFormat(names[0]);
                return $"U*-*{searchString}*.";
            }
        }

        /// <summary>
        /// Glob for every event of one object, whatever its ID, category, type or user.
        /// </summary>
        private string SearchPattern(ObjFilter objID)
        {
            return string.Format("ID-*.O-{0}-{1}.*.xml", objID.Type, objID.ID);
        }

        private string SearchPattern(EventCategory category, EventType type)
        {
            return string.Format("ID-*.C-{0}.T-{1}.*.xml", (int)category, (int)type);
        }

        /// <summary>
        /// Matches every event file, whatever its other segments.
        /// </summary>
        private string SearchPattern()
        {
            return string.Format("ID-*.xml");
        }

        #region IExportedLogAccess

        public Tuple<Int64, Int64> GetIdRange()
        {
            string pattern = SearchPattern();
            DirectoryBrowser browser = new DirectoryBrowser(LogPathForVault, DateTime.MinValue, DateTime.MaxValue, Config.MaxPerFolder, false, 0);
            // Files are enumerated in descending order first, so the first match is the highest
            // ID. Without any event file the range stays empty (0, 0).
            string maxfile = Directory.Exists(LogPathForVault) ? browser.EnumerateFiles(pattern).FirstOrDefault() : null;
            if (maxfile == null)
                return new Tuple<long, long>(accessibleRange.MinID, accessibleRange.MaxID);
            // MaxID is refreshed on every call, so newly exported events raise it. MinID is looked
            // up only while it is still zero.
            accessibleRange.MaxID = DirectoryBrowser.GetId(maxfile);
            try
            {
                XElement timeElem = GetFileRootElement(maxfile).XPathSelectElement("timestamp");

                if (timeElem != null)
                {
                    // If this parse fails, MaxTime keeps its previous value, and the catch below
                    // logs the error instead of failing the range query.
                    accessibleRange.MaxTime = DateTime.Parse(timeElem.Value);
                }
            }
            catch (Exception e)
            {
                //there can easily be a race condition - file parse failing shouldn't be a big problem, so just log error and move on
                SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, e);
            }

            if (accessibleRange.MinID == 0)
            {
                // Flips the same browser to ascending order, so the first match is now the lowest
                // ID.
                browser.Ascending = true;
                string minfile = browser.EnumerateFiles(pattern).FirstOrDefault();
                accessibleRange.MinID = DirectoryBrowser.GetId(minfile);
                try
                {
                    XElement timeElem = GetFileRootElement(minfile).XPathSelectElement("timestamp");

                    if (timeElem != null)
                    {
                        accessibleRange.MinTime = DateTime.Parse(timeElem.Value);
                    }
                }
                catch (Exception e)
                {
                    //there can easily be a race condition - file parse failing shouldn't be a big problem, so just log error and move on
                    SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, e);
                }
            }

            return new Tuple<long, long>(accessibleRange.MinID, accessibleRange.MaxID);
        }

        public Tuple<DateTime, DateTime> GetDateRange()
        {
            // The disk is scanned only while either time still holds its initial marker. If a
            // timestamp never parses, every call rescans.
            if (accessibleRange.MinTime == DateTime.MinValue || accessibleRange.MaxTime == DateTime.MaxValue)
            {
                GetIdRange();
            }
            return new Tuple<DateTime, DateTime>(accessibleRange.MinTime, accessibleRange.MaxTime);
        }

        public IEnumerable<XElement> Events(DateTime timeStart, DateTime timeEnd, List<EventCategory> categories, List<EventType> types, Int64 idFrom, bool ascending, int eventCount, List<ObjFilter> objects, bool onlyNotObjectRelated, List<string> userNames, bool headerOnly)
        {
            // When exactly one event is asked for, idFrom becomes the file ID in the pattern. For
            // example, eventCount 1 and idFrom 42 target "ID-0000042.". Any other count uses -1,
            // the "ID-*." wildcard.
            long eventLimitOverride = eventCount == 1 ? idFrom : -1;
            string pattern = SearchPattern(eventLimitOverride, categories, types, objects, onlyNotObjectRelated, userNames);
            int events = 0;
            // DirectoryBrowser receives the time window, idFrom and the direction, and decides the
            // enumeration order and starting point.
            DirectoryBrowser browser = new DirectoryBrowser(LogPathForVault, timeStart, timeEnd, Config.MaxPerFolder, ascending, idFrom);
            
            // With two or more user names, a file passes if it matches any one name's single-user
            // pattern as a case-insensitive, unanchored regex. For example, "U17-*." is escaped
            // and its "\*" replaced, giving "U17-.*\.".
            foreach (string f in browser.EnumerateFiles(pattern).Where(f => LogExporterUtil.IsMatch(f, categories, types, objects)
                && (userNames == null || userNames.Count < 2 || userNames.Any(name => Regex.IsMatch(Path.GetFileName(f), Regex.Escape(SearchPatternUser(new List<string> { name })).Replace(@"\*", ".*"), RegexOptions.IgnoreCase)))))
            {
                // The method is an iterator, so each file is read and parsed only when the caller
                // pulls the next element.
                XElement element = GetFileRootElement(f);
                if (headerOnly)
                    yield return LogExporterUtil.Strip(element);
                else
                    yield return element;

                // An eventCount of 0 means no limit. The counter is checked after yielding, so
                // eventCount 3 stops right after the third element.
                if (++events >= eventCount && eventCount != 0)
                    break;
            }
        }

        #endregion

        /// <summary>
        /// Prunes /event/data in place. customevent children are emptied, objectversion is kept
        /// with only its objver and title children, and every other element is removed. Each
        /// removal breaks out of the enumeration and restarts the scan, because the node list has
        /// changed under the enumerator.
        /// </summary>
        private XElement Strip(XElement element)
        {
            XElement data = element.XPathSelectElement("/event/data");
            List<String> acceptedDataElements = new List<string> { "objectversion" };
            List<String> overrideDataElements = new List<string> { "customevent" };
            List<String> acceptedObjVerElementName = new List<string> { "objver", "title" };
            // Starts true so the scan runs at least once. The loop ends after a full pass that
            // removes nothing.
            bool removedAnElement = true;
            while (removedAnElement)
            {
                removedAnElement = false;
                foreach (XNode node in data.Nodes())
                {
                    if (node.NodeType == System.Xml.XmlNodeType.Element)
                    {
                        XElement innerData = node as XElement;
                        string name = innerData.Name.LocalName;
                        if (overrideDataElements.Contains(name))
                        {
                            //empty the whole element.
                            innerData.RemoveNodes();
                        }
                        else if (!acceptedDataElements.Contains(name))
                        {
                            node.Remove();
                            removedAnElement = true;
                            break; //loop again
                        }
                        else
                        {
                            //objectversion element allowed, but other elements removed.
                            foreach (XNode objVerNode in innerData.Nodes())
                            {
                                if (objVerNode.NodeType == System.Xml.XmlNodeType.Element)
                                {
                                    XElement actualObject = objVerNode as XElement;
                                    string actualObjectName = actualObject.Name.LocalName;
                                    if (!acceptedObjVerElementName.Contains(actualObjectName))
                                    {
                                        actualObject.Remove();
                                        removedAnElement = true;
                                        break;
                                    }
                                }
                            }
                            // Propagates the inner removal so the outer foreach is abandoned too,
                            // before it enumerates a changed list.
                            if (removedAnElement)
                                break;
                        }
                    }
                }
            }
            return element;
        }

        private string ReadAllText(string filename)
        {
            // Only IOException is retried. Attempts two to four wait 5, 10 and 15 ms, and a fourth
            // failure is rethrown.
            int retries = 0;
            string output;
            while (true)
            {
                try
                {
                    output = System.IO.File.ReadAllText(filename);
                }
                catch (System.IO.IOException)
                {
                    retries++;
                    if (retries > 3)
                        throw;
                    //More retries and sleeps with added time mitigates reading a partially written log file.
                    System.Threading.Thread.Sleep(5 * retries);
                    continue;
                }
                break;
            }
            return output;
        }

        /// <summary>
        /// Get the root <see cref="XElement"/> from the file.
        /// </summary>
        /// <param name="filename">Filename</param>
        /// <returns>Root element</returns>
        private XElement GetFileRootElement(string filename)
        {
            try
            {
                return XDocument.Parse(ReadAllText(filename)).Root;
            }
            catch (Exception e)
            {
                // Strips the vault log folder from the path, so the message shows only the
                // relative file name. Both read and XML parse failures are wrapped here.
                string file = filename.Replace(LogPathForVault, "");
                throw new Exception(string.Format(TextResources.LogExporterFileAccessParseFailure, file), e);
            }
        }
    }
}
