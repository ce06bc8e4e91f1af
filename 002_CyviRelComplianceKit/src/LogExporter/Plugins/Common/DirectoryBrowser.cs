/*
 * Walks a year/month/day folder tree under a base path, with optional ID-group folders below each
 * day, and yields the folders and then the files that fall inside a date range and an ID bound, in
 * ascending or descending order. The constructor derives the ID-group bounds from IdFrom and
 * MaxPerFolder. The private EnumerateDirectories recurses one level at a time, passing flags that
 * say whether the parent sits on the lower or upper date boundary, so month and day limits apply
 * only on boundary branches. EnumerateFiles filters and sorts each folder's files by the ID parsed
 * from their names, and the disk is read lazily during iteration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyviRel.ComplianceKit.LogExporter.Plugins.Common
{
    internal class DirectoryBrowser
    {
        public DirectoryBrowser(string basePath, DateTime dateMin, DateTime dateMax, uint maxPerFolder, bool ascending = true, long idFrom = 0)
        {
            this.BasePath = basePath;
            this.DateMin = dateMin;
            this.DateMax = dateMax;
            this.Ascending = ascending;
            this.IdFrom = idFrom;
            this.MaxPerFolder = maxPerFolder;

            // With maxPerFolder 100 and IdFrom 250, ascending gives groups 2 through MaxValue.
            // Descending gives 0 through 2, and descending with IdFrom 0 gives 0 through MaxValue.
            if(maxPerFolder > 0)
            {
                // The group that is with an id lower or equal to a target id
                this.IdMinGroup = ascending ? this.IdFrom / maxPerFolder : 0;

                // The group that is with an id greater or equal to a target id
                this.IdMaxGroup = (false == ascending && this.IdFrom != 0) ? (this.IdFrom / maxPerFolder) : Int64.MaxValue;
            }
            else
            {
                // With zero, day folders are returned directly and the Id level is never entered,
                // so these bounds go unused.
                this.IdMinGroup = 0;
                this.IdMaxGroup = 0;
            }
        }

        internal string BasePath { get; private set; } 
        internal DateTime DateMin { get; set; }
        internal DateTime DateMax { get; set; }
        internal bool Ascending { get; set; }
        internal long IdFrom { get; set; }
        private long IdMinGroup { get; set; }
        private long IdMaxGroup { get; set; }
        private long MaxPerFolder { get; set; }

        internal enum DirLevel
        {
            /// <summary>
            /// Starting at 1 lets level + 1 step from Y to M to D to Id.
            /// </summary>
            Y = 1,
            M,
            D,
            Id
        };

        public IEnumerable<string> EnumerateDirectories()
        {
            // Both boundary flags start true because the base folder lies on both ends of the
            // range.
            return EnumerateDirectories(this.BasePath, DirLevel.Y, true, true);
        }

        public IEnumerable<string> EnumerateFiles(string pattern)
        {
            foreach (var dir in this.EnumerateDirectories())
            {
                // Ascending keeps IDs at or above IdFrom; descending keeps IDs at or below IdFrom,
                // or every file when IdFrom is 0. A file name without the ID pattern makes GetId
                // throw.
                IEnumerable<string> files = Directory.GetFiles(dir, pattern).Where(f => Ascending ? DirectoryBrowser.GetId(Path.GetFileName(f)) >= IdFrom : (IdFrom == 0 ? true : DirectoryBrowser.GetId(Path.GetFileName(f)) <= IdFrom) );
                // Files are sorted only within one folder; the overall order comes from the folder
                // order.
                foreach (var file in Ascending? files.OrderBy(s => DirectoryBrowser.GetId(Path.GetFileName(s))) : files.OrderByDescending(s => DirectoryBrowser.GetId(Path.GetFileName(s))))
                {
                    yield return file;
                }
            }
        }
        public static long GetId(string filename)
        {
            // For a name such as "Event_ID-123.xml" this returns 123; with no match, the group is
            // empty and Convert.ToInt64 throws FormatException.
            return Convert.ToInt64(Regex.Match(filename, @"ID-([0-9]+)\.").Groups[1].Value);
        }
        private IEnumerable<string> EnumerateDirectories(string path, DirLevel level, bool parentAtMin, bool parentAtMax)
        {
            // Only folder names made entirely of digits count; all other folders are ignored.
            var originaldirs = Directory.GetDirectories(path).Where(s => Regex.IsMatch(Path.GetFileName(s), "^([0-9]+)$"));
            if (false == originaldirs.Any())
            {
                yield break;
            }
            // Sorting by numeric value puts "10" after "9", where a string sort would not.
            IEnumerable<string> dirs = Ascending? originaldirs.OrderBy(s => Convert.ToInt64(Path.GetFileName(s))) : originaldirs.OrderByDescending(s => Convert.ToInt64(Path.GetFileName(s)));
            foreach (var subdir in dirs)
            {
                long dirInt = Convert.ToInt64(Path.GetFileName(subdir));

                if (level == DirLevel.Y)
                {
                    // Every year is checked against both ends, because any year folder may lie
                    // outside the range.
                    if (dirInt < DateMin.Year)
                        continue;
                    if (dirInt > DateMax.Year)
                        continue;

                    // For a range from March of year A to June of year B, months below 3 are
                    // skipped under A and months above 6 under B. Years in between keep every
                    // month.
                    bool mustCheckMonthsAtMin = parentAtMin && dirInt == DateMin.Year;
                    bool mustCheckMonthsAtMax = parentAtMax && dirInt == DateMax.Year;

                    foreach (var dir in EnumerateDirectories(subdir, level + 1, mustCheckMonthsAtMin, mustCheckMonthsAtMax))
                    {
                        yield return dir;
                    }
                }
                if (level == DirLevel.M)
                {
                    if (parentAtMin)
                    {
                        if (dirInt < DateMin.Month)
                            continue;
                    }
                    if (parentAtMax)
                    {
                        if (dirInt > DateMax.Month)
                            continue;
                    }

                    bool mustCheckDaysAtMin = parentAtMin && dirInt == DateMin.Month;
                    bool mustCheckDaysAtMax = parentAtMax && dirInt == DateMax.Month;

                    foreach (var dir in EnumerateDirectories(subdir, level + 1, mustCheckDaysAtMin, mustCheckDaysAtMax))
                    {
                        yield return dir;
                    }
                }
                if (level == DirLevel.D)
                {
                    if (parentAtMin)
                    {
                        if (dirInt < DateMin.Day)
                            continue;
                    }
                    if (parentAtMax)
                    {
                        if (dirInt > DateMax.Day)
                            continue;
                    }

                    // If we are not searching to the folder with the maximum amount of folders
                    // as we are maximized into the id level and we want to search for the 
                    // folders with files, we can go a step further find their ids
                    if (MaxPerFolder > 0)
                    {
                        // These flags are passed down, but the Id level filters only on IdMinGroup
                        // and IdMaxGroup.
                        bool mustCheckIdAtMin = parentAtMin && dirInt == DateMin.Day;
                        bool mustCheckIdAtMax = parentAtMax && dirInt == DateMax.Day;

                        foreach (var dir in EnumerateDirectories(subdir, level + 1, mustCheckIdAtMin, mustCheckIdAtMax))
                        {
                            yield return dir;
                        }
                    }
                    else
                    {
                        yield return subdir;
                    }
                }
                if(level == DirLevel.Id)
                {
                    // Folder names at the Id level are group numbers (ID divided by MaxPerFolder),
                    // compared inclusively.
                    if(dirInt >= this.IdMinGroup && dirInt <= this.IdMaxGroup)
                    {
                        yield return subdir;
                    }
                }
            }
        }
    }
}
