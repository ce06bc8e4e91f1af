using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using CyviRel.AuditLogView;
using CyviRel.VAF.Common;
using System.Xml.XPath;
using System.Threading;

namespace CyviRel.ComplianceKit.LogExporter
{
    // Find all log entries from directory folder structure.
    // Keep track on max and min dates of logs.
    // Provide events collection with possible filters.
    public class FileAccessPlugin: ILogImportPlugin
    {
        /// <summary>
        /// Start as MinValue and MaxValue in the constructor and are overwritten only when a
        /// boundary file's timestamp parses.
        /// </summary>
        DateTime dateMin;
        DateTime dateMax;
        /// <summary>
        /// Zero means "not yet known". MinID and GetIDRange rescan the folders while it stays zero.
        /// </summary>
        long minID;
        long maxID;

        private FileExportConfig FileConfig;

        /// <summary>
        /// Identifier under which this import plugin is known.
        /// </summary>
        public string ID()
        {
            return "FileIn";
        }

        /// <summary>
        /// Get the min and max id.
        /// </summary>
        /// <returns>The id range available.</returns>
        public Tuple<long, long> GetIDRange()
        {
            // Matches every exported event file, whatever its category, type, object or user.
            string pattern = SearchPattern();
            // Max ID
            DirectoryBrowser browser = new DirectoryBrowser(FileConfig.LogPathForVault, DateTime.MinValue, DateTime.MaxValue, FileConfig.MaxPerFolder, false, 0);
            // The browser was built descending, so the first file is the newest one and gives the
            // highest ID. Without any event file the range stays empty (0, 0).
            string first = Directory.Exists(FileConfig.LogPathForVault) ? browser.EnumerateFiles(pattern).FirstOrDefault() : null;
            if (first == null)
                return new Tuple<long, long>(minID, maxID);
            maxID = DirectoryBrowser.GetID(first);
            // Load time
            try
            {
                // A file that cannot be read or parsed is only reported. dateMax then keeps its
                // earlier value.
                XElement timestamp = XDocument.Parse(ReadAllText(first)).Root.XPathSelectElement("timestamp");
                if (timestamp != null)
                {
                    dateMax = DateTime.Parse(timestamp.Value);
                }
            }
            catch (Exception x)
            {
                SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, x);
            }


            // update min if wasnt provided in run-time, ID when logging was on.
            if (minID == 0)
            {
                // Flipping the same browser to ascending makes the first file the oldest one.
                // IDFrom is 0, so no ID filter applies.
                browser.Ascending = true;
                string last = browser.EnumerateFiles(pattern).First();
                minID = DirectoryBrowser.GetID(last);
                // Load time
                try
                {
                    XElement timestamp = XDocument.Parse(ReadAllText(last)).Root.XPathSelectElement("timestamp");
                    if (timestamp != null)
                    {
                        dateMin = DateTime.Parse(timestamp.Value);
                    }
                }
                catch (Exception x)
                {
                    SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, x);
                }
            }
            return new Tuple<long, long>(minID, maxID);
        }

        /// <summary>
        /// Scans the folders lazily on the first read. If the scan still finds no ID, every read
        /// scans again.
        /// </summary>
        public long MinID
        {
            get
            {
                if (minID == 0)
                {
                    GetIDRange();
                }
                return minID;
            }
        }

        /// <summary>
        /// Get the dat range available.
        /// </summary>
        /// <returns>Date range available in this plugin.</returns>
        public Tuple<DateTime, DateTime> GetDateRange()
        {
            // ToBinary is 0 only for the default DateTime. The constructor sets MinValue and
            // MaxValue instead, so this only triggers a scan if the fields were reset to default.
            if (dateMin.ToBinary() == 0 || dateMax.ToBinary() == 0)
            {
                GetIDRange();
            }
            return new Tuple<DateTime, DateTime>(dateMin, dateMax);
        }

        /// <summary>
        /// Initialize Access
        /// </summary>
        /// <param name="vaultGuid">Vault GUID used in file path</param>
        /// <param name="fileExportConfig">File export configuration</param>
        public FileAccessPlugin(string vaultGuid, FileExportConfig fileExportConfig)
        {
            // Zero IDs make MinID and GetIDRange scan the folders on first use.
            minID = 0;
            maxID = 0;
            dateMin = DateTime.MinValue;
            dateMax = DateTime.MaxValue;
            FileConfig = fileExportConfig;
            // Writes the per-vault path back into the shared config object, so any other user of
            // the same instance sees this vault's path.
            FileConfig.LogPathForVault = Path.Combine(fileExportConfig.LogPath, vaultGuid);
        }

        /// <summary>
        /// Get event XML events.
        /// All objects are strings to cross server boundary.
        /// </summary>
        /// <returns>Event XML objects without</returns>
        public IEnumerable<XElement> Events(
                DateTime timeStart, DateTime timeEnd,
                List<EventCategory> categories, List<EventType> types, long idFrom, bool ascending,
                int eventCount, List<ObjFilter> objects, bool onlyNOR, List<string> userNames,
                bool headerOnly)
        {
            // The file name pattern can only pin an exact ID when a single event is requested.
            // Otherwise it uses a wildcard and the browser filters by idFrom.
            long idForSearch = eventCount == 1 ? idFrom : -1;
            // Gets the search pattern ID which would limit the number of files returned. The cannot be filtered very well.
            string searchPattern = SearchPattern(idForSearch, categories, types, objects, onlyNOR, userNames);
            int events = 0;
            // Enumerate possible folder structure to match the from ID.
            var browser = new DirectoryBrowser(FileConfig.LogPathForVault, timeStart, timeEnd, FileConfig.MaxPerFolder, ascending, idFrom);
            // The search pattern can narrow the files only for single-value filters. IsMatch then
            // applies the full category, type and object lists.
            foreach (var file in browser.EnumerateFiles(searchPattern).Where(f => Plugins.Common.LogExporterUtil.IsMatch(f, categories, types, objects)
                && (userNames == null || userNames.Count < 2 || userNames.Any(name => Regex.IsMatch(Path.GetFileName(f), Regex.Escape(SearchPatternUser(new List<string> { name })).Replace(@"\*", ".*"), RegexOptions.IgnoreCase)))))
            {
                string xmlString = ReadAllText(file);
                XElement element = XDocument.Parse(xmlString).Root;
                if (headerOnly)
                {
                    yield return Plugins.Common.LogExporterUtil.Strip(element);
                }
                else
                {
                    yield return element;
                }
                // An eventCount of 0 means no limit. Otherwise the loop stops after eventCount
                // events have been returned.
                if (++events >= eventCount && eventCount != 0)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Retries file reads that fail with IOException, for example while the file is still being
        /// written. After four failures the exception is rethrown.
        /// </summary>
        private string ReadAllText(string filename)
        {
            int delayInSec = 0;
            do
            {
                try
                {
                    return File.ReadAllText(filename);
                }
                catch (IOException)
                {
                    // The sleeps are 1, 2 and 3 ms. The fourth failure rethrows.
                    if (++delayInSec > 3)
                    {
                        throw;
                    }
                    // Delay longer and longer while in retry.
                    Thread.Sleep(delayInSec);
                }

            } while (true);
        }

        /// <summary>
        /// Get name.
        /// </summary>
        /// <param name="path">Path to directory</param>
        /// <returns>The last directory name.</returns>
        private string GetName(string path)
        {
            // String funtion must be used as we aren't intereted in the order of folders as string. 
            // Native Substring is faster.
            return path.Substring(path.LastIndexOf('\\') + 1);
        }

        /// <summary>
        /// Enumerates all subdirectories and maintain the ascending property.
        /// Filter directories that match matches numeric formatting.
        /// </summary>
        private IEnumerable<string> EnumerateSubDirectories(string path, bool reverse)
        {
            // Filter
            IEnumerable<string> filtered = Directory.EnumerateDirectories(path).Where(s => Regex.IsMatch(GetName(s), "^([0-9]+)$"));
            // Order possibly reverse.
            IEnumerable<string> ordered;
            if (reverse)
            {
                // Folders are sorted by numeric value, not as text, so that for example 10 comes
                // after 9.
                ordered = filtered.OrderByDescending(s => Convert.ToInt64(GetName(s)));
            }
            else
            {
                ordered = filtered.OrderBy(s => Convert.ToInt64(GetName(s)));
            }
            // When all looped.
            if (!ordered.Any())
            {
                // A folder with no numeric subfolders is a leaf and is returned itself.
                yield return path;
                yield break;
            }

            //Continue pathing
            foreach (string folder in ordered)
            {
                foreach (string nested in EnumerateSubDirectories(folder, reverse))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// Enumerates all possible directories which can include the days from minDate(incl) to maxDate(incl) based on the constant basePath.
        /// </summary>
        private IEnumerable<string> EnumerateDirectoriesForDates(string basePath, DateTime timeStart, DateTime timeEnd, bool reverse = false)
        {
            // If no from available all sub directories must be searched.
            if (timeStart == DateTime.MinValue && timeEnd == DateTime.MaxValue)
            {
                foreach (string nested in EnumerateSubDirectories(basePath, reverse))
                {
                    yield return nested;
                }
                yield break;
            }
            // Loop days with date filtering
            DateTime dayIterator = reverse ? timeEnd : timeStart;
            // Walks one day at a time between the bounds, newest first when reverse is set, and
            // yields only the day folders that exist.
            while ((reverse && dayIterator >= timeStart) || (!reverse && dayIterator <= timeEnd))
            {
                // Yield to and inner loop that returns all sub directories.
                string subfolder = dayIterator.ToString(@"yyyy\\MM\\dd");
                string path = Path.Combine(basePath, subfolder);
                if (Directory.Exists(path))
                {
                    yield return path;
                }
                dayIterator = dayIterator.AddDays(reverse ? -1 : +1);
            }
        }

        /// <summary>
        /// Generate file search pattern using filters as search adjusters. Do not use inner structure.
        /// </summary>
        private string SearchPattern(long id, List<EventCategory> categories, List<EventType> types, List<ObjFilter> objects, bool includeNOR, List<string> userNames)
        {
            // The file name segments come in a fixed order, ID.C.T.O.U.xml. Each filter adds one
            // segment or a wildcard.
            return SearchPatternID(id) + SearchPatternCategory(categories) + SearchPatternType(types) + SearchPatternObject(objects, includeNOR) + SearchPatternUser(userNames) + "xml";
        }

        private string SearchPatternID(long id)
        {
            // The ID is zero-padded to at least 7 digits, so id 42 gives "ID-0000042.". An id of 0
            // or less becomes a wildcard.
            return id > 0 ? $"ID-{id:0000000}." : "ID-*.";
        }

        private string SearchPatternCategory(List<EventCategory> categories)
        {
            // Only a single category can be put in the pattern. Several categories are filtered
            // later by IsInCategory.
            return categories != null && categories.Count == 1 ? $"C-{(int)categories[0]}." : "C-*.";
        }

        private string SearchPatternType(List<EventType> types)
        {
            return types != null && types.Count == 1 ? $"T-{(int)types[0]}." : "T-*.";
        }

        private string SearchPatternObject(List<ObjFilter> objects, bool onlyNOR)
        {
            if (onlyNOR)
            {
                // Events with no object are stored with the literal "O-none" segment.
                return "O-none.";
            }
            if (objects != null && objects.Count == 1)
            {
                // A negative Type or ID means "any" for that part.
                if (objects[0].Type >= 0 && objects[0].ID >= 0)
                {
                    // Search specific object
                    return $"O-{objects[0].Type}-{objects[0].ID}.";
                }
                else if (objects[0].Type >= 0)
                {
                    // Search object type
                    return $"O-{objects[0].Type}-*.";
                }
                else if (objects[0].ID >= 0)
                {
                    // Search ID in all object types
                    return $"O-*-{objects[0].ID}.";
                }
                else
                {
                    // No search specified.
                    return "O-*-*.";
                }
            }
            return "O-*.";
        }

        private string SearchPatternUser(List<string> names)
        {
            // Only a single user name narrows the pattern.
            if (names == null || names.Count == 0 || names.Count > 1)
            {
                // Not specific enough for filtering.
                return "U*.";
            }
            // If the server resolves the name to an ID, the pattern matches on the numeric user ID
            // prefix. Otherwise it falls back to a wildcard on the name converted to file name
            // form.
            CyviRel.AuditLogView.EventFilters.NameToID(names[0], out int id, out string myname);
            if (id == 0)
            {
                // No match from server, but still search with name.
                string namesearch = Plugins.Common.LogExporterUtil.UsernameToFilenameFormat(names[0]);
                return $"U*-*{namesearch}*.";
            }
            else
            {
                // Use id with *
                return $"U{id}-*.";
            }
        }

        private string SearchPattern(ObjFilter objID)
        {
            return $"ID-*.O-{objID.Type}-{objID.ID}.*.xml";
        }

        private string SearchPattern(EventCategory category, EventType type)
        {
            return $"ID-*.C-{(int)category}.T-{(int)type}.*.xml";
        }

        private string SearchPattern()
        {
            return $"ID-*.xml";
        }

        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        private bool IsInRange(DateTime time, DateTime begin, DateTime end)
        {
            return (time >= begin && time <= end);
        }
    }

    /// <summary>
    /// Provides an enumerable collection of folder structure from begin to end based on provided date filter and current active file group @id.
    /// </summary>
    class DirectoryBrowser
    {
        /// <summary>
        /// Minimum group determined by max number of objects in each group folder.
        /// </summary>
        private long IDMinGroup;

        /// <summary>
        /// Maximum group determined by maximum number of objects in each group folder and id filtering set by filename.
        /// </summary>
        private long IDMaxGroup;

        internal string BasePath { get; private set; }

        internal DateTime DateMin { get; set; }

        internal DateTime DateMax { get; set; }

        internal bool Ascending { get; set; }

        internal long IDFrom { get; set; }

        /// <summary>
        /// idFrom of 0 means no ID bound. Groups are ID divided by maxPerFolder: with 10000 per
        /// folder, ID 25000 falls in group folder 2.
        /// </summary>
        public DirectoryBrowser(string basePath, DateTime dateMin, DateTime dateMax, uint maxPerFolder, bool ascending = true, long idFrom = 0)
        {
            BasePath = basePath;
            DateMin = dateMin;
            DateMax = dateMax;
            Ascending = ascending;
            IDFrom = idFrom;
            // Ascending reads start at IDFrom's group. Descending reads start from group 0 and are
            // bounded above instead.
            IDMinGroup = ascending ? IDFrom / maxPerFolder : 0;
            // Descending reads with an ID stop at IDFrom's group. Otherwise there is no upper
            // group bound.
            IDMaxGroup = !ascending && IDFrom != 0 ? IDFrom / maxPerFolder : Int64.MaxValue;
        }

        public IEnumerable<string> EnumerateDirectories()
        {
            // Starts at the year level with both the minimum and maximum bounds still active.
            return EnumerateDirectories(BasePath, DirLevel.Y, true, true);
        }

        public IEnumerable<string> EnumerateFiles(string pattern)
        {
            foreach (string dir in EnumerateDirectories())
            {
                // Filter for id matching. IDFrom is included
                IEnumerable<string> files = Directory.GetFiles(dir, pattern).Where(f => Ascending ? GetID(GetName(f)) >= IDFrom : (IDFrom == 0 || GetID(GetName(f)) <= IDFrom));
                if (Ascending)
                {
                    files = files.OrderBy(s => GetID(GetName(s)));
                }
                else
                {
                    files = files.OrderByDescending(s => GetID(GetName(s)));
                }
                foreach (string file in files)
                {

                    yield return file;
                }
            }
        }

        public static long GetID(string filename)
        {
            // Returns the number after "ID-". A name without it makes Convert.ToInt64 of an empty
            // string throw.
            return Convert.ToInt64(Regex.Match(filename, @"ID-([0-9]+)\.").Groups[1].Value);
        }

        /// <summary>
        /// Get name.
        /// </summary>
        /// <param name="path">Path to directory</param>
        /// <returns>The last directory name.</returns>
        private string GetName(string path)
        {
            // String funtion must be used as we aren't intereted in the order of folders as string. 
            // Native Substring is faster.
            return path.Substring(path.LastIndexOf('\\') + 1);
        }

        /// <summary>
        /// Recursively loop folder structure that can match the date result.
        /// </summary>
        private IEnumerable<string> EnumerateDirectories(string path, DirLevel level, bool atMin, bool atMax)
        {
            // Filter
            IEnumerable<string> filtered = Directory.GetDirectories(path).Where(s => Regex.IsMatch(GetName(s), "^([0-9]+)$"));
            // A folder with no numeric subfolders yields nothing. Only Id-level folders are ever
            // returned.
            if (!filtered.Any())
            {
                yield break;
            }
            // Order properly.
            IEnumerable<string> ordered;
            if (Ascending)
            {
                ordered = filtered.OrderBy(s => Convert.ToInt64(GetName(s)));
            }
            else
            {
                ordered = filtered.OrderByDescending(s => Convert.ToInt64(GetName(s)));
            }

            foreach (string subdir in ordered)
            {
                // Convert name to int for all levels to parse.
                long dirInt = Convert.ToInt64(GetName(subdir));

                // Level filters by date when at least one is available.
                if (level == DirLevel.Y)
                {
                    // Every year outside DateMin.Year to DateMax.Year is skipped.
                    if (dirInt < DateMin.Year)
                    {
                        continue;
                    }
                    if (dirInt > DateMax.Year)
                    {
                        continue;
                    }
                    // The month and day bounds apply below a folder only while every ancestor sits
                    // exactly on the boundary year, month or day. A folder in an inner year has no
                    // month bound at all.
                    bool min = atMin && dirInt == DateMin.Year;
                    bool max = atMax && dirInt == DateMax.Year;
                    foreach (string nested in EnumerateDirectories(subdir, level + 1, min, max))
                    {
                        yield return nested;
                    }
                }
                if (level == DirLevel.M)
                {
                    if (atMin)
                    {
                        if (dirInt < DateMin.Month)
                        {
                            continue;
                        }
                    }
                    if (atMax)
                    {
                        if (dirInt > DateMax.Month)
                        {
                            continue;
                        }
                    }
                    bool min = atMin && dirInt == DateMin.Month;
                    bool max = atMax && dirInt == DateMax.Month;
                    foreach (string nested in EnumerateDirectories(subdir, level + 1, min, max))
                    {
                        yield return nested;
                    }
                }
                if (level == DirLevel.D)
                {
                    if (atMin)
                    {
                        if (dirInt < DateMin.Day)
                        {
                            continue;
                        }
                    }
                    if (atMax)
                    {
                        if (dirInt > DateMax.Day)
                        {
                            continue;
                        }
                    }
                    bool min = atMin && dirInt == DateMin.Day;
                    bool max = atMax && dirInt == DateMax.Day;
                    foreach (string nested in EnumerateDirectories(subdir, level + 1, min, max))
                    {
                        yield return nested;
                    }
                }
                if (level == DirLevel.Id)
                {
                    // Filter by ID
                    if (dirInt >= IDMinGroup && dirInt <= IDMaxGroup)
                    {
                        yield return subdir;
                    }
                }
            }
        }

        /// <summary>
        /// Structure may vary a lot. Option handling for file structure.
        /// </summary>
        internal enum DirLevel
        {
            /// <summary>
            /// Starts at 1 so that level + 1 steps through year, month, day and the ID group
            /// folder.
            /// </summary>
            Y = 1,
            M,
            D,
            Id
        }
    }
}
