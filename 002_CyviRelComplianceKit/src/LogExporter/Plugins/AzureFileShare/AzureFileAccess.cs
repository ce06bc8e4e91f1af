namespace CyviRel.ComplianceKit.LogExporter.Plugins.AzureFileShare
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;
	using System.Xml.Linq;
	using System.Xml.XPath;

	using Microsoft.Azure.Storage;
	using Microsoft.Azure.Storage.File;

	using CyviRel.ComplianceKit.LogExporter.Plugins.Common;

	using Plugins;

	using VAF.Common;
	
	using CyviRel.ComplianceKit.LogExporter.Common;
	using ObjFilter = CyviRel.AuditLogView.ObjFilter;

	public class AzureFileAccess : IExportedLogAccess
	{
		#region Config
		private AzureFileServicePluginConfiguration Config { get; set; }
		#endregion Config

		private string VaultGuid { get; set; }

		private Dictionary<long, CloudFile> Files { get; set; }

		private DateTime StartTime { get; set; }

		private DateTime EndTime { get; set; }

		private CloudFileDirectory VaultSpecificDirectory { get; set; }

		/// <summary>
		///		For some reason AZURE doesn't heap its locations on a single CloudFileDirectory
		/// </summary>
		private CloudFileDirectory GetDirectoryReference(CloudFileDirectory dir, params string[] subDirectory)
		{
			foreach (var subDir in subDirectory)
			{
				var subDirTrim = subDir.Trim().Trim('/', '\\').Trim();
				if (string.IsNullOrWhiteSpace(subDirTrim))
					continue;
				dir = dir.GetDirectoryReference(subDirTrim);
			}

			return dir;
		}

		private readonly IDWithTimes accessibleRange = new IDWithTimes(0, 0, DateTime.MinValue, DateTime.MaxValue);

		public AzureFileAccess(AzureFileServicePluginConfiguration configuration, string vaultGuid)
		{
			this.VaultGuid = vaultGuid;
			Config = configuration;
			EstablishConnection();
		}

		/// <summary>
		/// Builds a regex over the event file name, made of ID, category, type, object and user
		/// parts joined by dots. Each part is exact only when one value is given and is a wildcard
		/// otherwise.
		/// </summary>
		private string SearchPattern(long id, List<EventCategory> categories, List<EventType> types, List<ObjFilter> objects, bool includeNotObjectRelated, List<string> userNames)
		{
			return SearchPatternId(id) + SearchPatternCategory(categories) + SearchPatternType(types) +
			       SearchPatternObject(objects, includeNotObjectRelated) + SearchPatternUser(userNames) + "xml";
		}

		private string SearchPatternId(long id)
		{
			// IDs are zero-padded to seven digits, e.g. 42 gives "ID-0000042.".
			if (id > 0)
				return string.Format("ID-{0:0000000}.", id);
			return @"ID-\d*.";
		}

		private string SearchPatternCategory(List<EventCategory> categories)
		{
			if (categories != null && 1 == categories.Count)
				return string.Format("C-{0}.", (int)categories[0]);
			return @"C-\d*.";
		}

		private string SearchPatternType(List<EventType> types)
		{
			if (types != null && 1 == types.Count)
				return string.Format("T-{0}.", (int)types[0]);
			return @"T-\d*.";
		}

		private string SearchPatternObject(List<ObjFilter> objects, bool onlyNotObjectRelated)
		{
			// The non-object flag overrides any object filter.
			if (onlyNotObjectRelated)
				return "O-none.";
			if (objects != null && 1 == objects.Count)
			{
				if (objects[0].Type >= 0 && objects[0].ID >= 0)
					return string.Format("O-{0}-{1}.", objects[0].Type, objects[0].ID);
				if (objects[0].Type >= 0)
					return string.Format("O-{0}-.*.", objects[0].Type);
				if (0 <= objects[0].ID)
					return string.Format("O-.*-{0}.", objects[0].ID);
				return "O-.*-.*.";
			}
			return "O-.*.";
		}

		private string SearchPatternUser(List<string> names)
		{
			// Zero or several user names cannot be expressed in one pattern, so any user matches.
			if (names == null || 0 == names.Count || 1 < names.Count)
				return "U.*.";

			int userId;
			string givenName;
			EventFilters.NameToID(names[0], out userId, out givenName);

			// A resolved user ID matches by ID; otherwise the name, in file-name form, is matched
			// anywhere after the dash.
			if (userId != 0)
				return "U" + userId + "-.*.";

			string nameFilter = LogExporterUtil.UsernameToFilenameFormat(names[0]);

			return "U.*-.*" + nameFilter + ".*.";
		}

		/// <summary>
		/// Gets the events from the given period and filters with the given filters.
		/// </summary>
		/// <param name="timeStart">The start of the period to collect events from.</param>
		/// <param name="timeEnd">The end of the period to collect events from.</param>
		/// <param name="categories">What categories to collect</param>
		/// <param name="types">What types to collect</param>
		/// <param name="idFrom">ID we start the collection from</param>
		/// <param name="ascending">Whether we collect from first to last ("up") or from last to first ("down")</param>
		/// <param name="eventCount">How many events to collect at most; which is existant.</param>
		/// <param name="objects">What objects to filter for</param>
		/// <param name="onlyNotObjectRelated">Whether we only want non-object related events</param>
		/// <param name="userNames">What user to filter for</param>
		/// <param name="headerOnly"> Whether we want only header</param>
		/// <returns>A list of XML Elements, each of which are an event in the given time period and filter.</returns>
		public IEnumerable<XElement> Events (DateTime timeStart, DateTime timeEnd, List<EventCategory> categories, 
				List<EventType> types, long idFrom, bool ascending, int eventCount,
				List<ObjFilter> objects, bool onlyNotObjectRelated, List<string> userNames, Boolean headerOnly)
		{
			// A single event count with a start ID narrows the name pattern to that exact ID;
			// otherwise any ID matches and the ID bound is applied in the filter below.
			var SearchID = (eventCount == 1 ? idFrom : -1);
			var searchString = SearchPattern (SearchID, categories, types, objects, onlyNotObjectRelated, userNames);

			// The file map is rebuilt only when the time range changes, so repeated paging calls
			// over the same range reuse one directory scan; files added after the scan are not
			// seen until the range changes.
			if (Files == null || StartTime != timeStart || EndTime != timeEnd)
			{
				Files = FilterFiles(timeStart, timeEnd);
				StartTime = timeStart;
				EndTime = timeEnd;
			}

			// Ascending keeps IDs at or above idFrom; descending keeps IDs at or below it, and an
			// idFrom of 0 means start from the newest. The regex only narrows single-value
			// filters, so IsMatch applies the full category, type and object lists.
			var filesToRead = Files
				.Where(file => (ascending ? file.Key >= idFrom : idFrom == 0 || file.Key <= idFrom)
				               && System.Text.RegularExpressions.Regex.Match(file.Value.Name, searchString).Success
				               && LogExporterUtil.IsMatch(file.Value.Name, categories, types, objects)
				               && (userNames == null || userNames.Count < 2
				                   || userNames.Any(name => System.Text.RegularExpressions.Regex.Match(file.Value.Name, SearchPatternUser(new List<string> { name })).Success)))
				.OrderBy(item => ascending ? item.Key : -item.Key )
				.Take(eventCount);

			// Files are downloaded in parallel, so the yielded order does not follow the sorted
			// order above; callers must sort if they rely on it.
			var events = new ConcurrentBag<XElement>();
			Parallel.ForEach(
				filesToRead.ToDictionary(item => item.Key, item => item.Value), 
				item =>
				{
					var element = GetFileContent(item.Value);
					if (headerOnly)
						events.Add(LogExporterUtil.Strip(element));
					else
						events.Add(element);
				});

			foreach (var ident in events)
			{
				yield return ident;
			}
		}

		/// <summary>
		/// Walks the year/month/day folders, plus a further subfolder level when MaxPerFolder is
		/// set, and returns files keyed by the ID parsed from their names. Folder names must be
		/// numeric, or Convert throws.
		/// </summary>
		private Dictionary<long, CloudFile> FilterFiles(DateTime timeStart, DateTime timeEnd)
		{
			var yearDirs = VaultSpecificDirectory.ListFilesAndDirectories().OfType<CloudFileDirectory>();
			IEnumerable<CloudFileDirectory> monthDirs = new List<CloudFileDirectory>();
			IEnumerable<CloudFileDirectory> filteredDayDirs = new List<CloudFileDirectory>();
			var dayDirs = new List<CloudFileDirectory>();

			foreach (var year in yearDirs)
			{
				var yearName = year.Name;

				if (Convert.ToInt32(yearName) <= timeEnd.Year 
				    && Convert.ToInt32(yearName) >= timeStart.Year)
				{
					monthDirs = monthDirs.Concat(year.ListFilesAndDirectories().OfType<CloudFileDirectory>());
				}
			}

			foreach (var month in monthDirs)
			{
				var date = new DateTime(
					Convert.ToInt32(month.Parent.Name),
					Convert.ToInt32(month.Name),
					1);

				// A month counts if its first day lies within the range, or if it is the start or
				// end month, because the start month's first day falls before timeStart.
				if ((date.CompareTo(timeStart.Date) >= 0 && date.CompareTo(timeEnd.Date) <= 0) ||
				    (date.Year == timeStart.Year && date.Month == timeStart.Month) ||
				    (date.Year == timeEnd.Year && date.Month == timeEnd.Month))
				{
					filteredDayDirs = filteredDayDirs.Concat(month.ListFilesAndDirectories().OfType<CloudFileDirectory>());
				}
			}

			foreach (var day in filteredDayDirs)
			{
				var date = new DateTime(
					Convert.ToInt32(day.Parent.Parent.Name),
					Convert.ToInt32(day.Parent.Name),
					Convert.ToInt32(day.Name));

				// Only calendar dates are compared here, so whole days are included and the time
				// of day is not used to filter.
				if (date.CompareTo(timeStart.Date) >= 0 && date.CompareTo(timeEnd.Date) <= 0)
				{
					if (Config.MaxPerFolder > 0)
					{
						dayDirs.AddRange(day.ListFilesAndDirectories().OfType<CloudFileDirectory>());
					}
					else
					{
						dayDirs.Add(day);
					}
				}
			}

			var files = new Dictionary<long, CloudFile>();

			foreach (var dayDir in dayDirs)
			{
				foreach (var file in dayDir.ListFilesAndDirectories().OfType<CloudFile>())
				{
					try
					{
						// Dictionary.Add throws ArgumentException on a repeated key, so two files
						// with the same ID stop the scan.
						files.Add(DirectoryBrowser.GetId(file.Name), file);
					}
					catch (ArgumentException e)
					{
						throw new Exception("Duplicate id read from file: " + file?.Name, e);
					}
					catch (Exception e)
					{
						throw new Exception("Issue with file: " + file?.Name , e);
					}
				}
			}

			return files;
		}

		private XElement GetFileContent(CloudFile file)
		{
			// The whole file is read into memory sized from the cached Properties.Length.
			var ret = new byte[file.Properties.Length];
			file.DownloadToByteArray(ret, 0);

			return XDocument.Load(new System.IO.MemoryStream(ret)).Root;
		}

		#region File searching

		/// <summary>
		/// Picks the item whose URI sorts first; this gives the earliest folder or file only while
		/// names sort as text in time order, such as zero-padded numbers.
		/// </summary>
		private T GetFirstItem<T>(CloudFileDirectory directory)
			where T : IListFileItem
		{
			if (directory == null)
				return default(T);

			var rootChildren = directory.ListFilesAndDirectories().OfType<T>();
			var result = rootChildren.OrderBy(item => item.Uri.AbsoluteUri).FirstOrDefault();

			return result;
		}

		private T GetLastItem<T>(CloudFileDirectory directory)
			where T : IListFileItem
		{
			if (directory == null)
				return default(T);

			var rootChildren = directory.ListFilesAndDirectories().OfType<T>();
			var result = rootChildren.OrderByDescending(item => item.Uri.AbsoluteUri).FirstOrDefault();

			return result;
		}

		#endregion File searching

		private void UpdateMinEvent()
		{
			// The minimum is looked up once and then cached, because older events are not expected
			// to appear; the maximum is looked up again on every call.
			if (accessibleRange.MinID == 0)
			{
				//Get the first year folder.
				var yearDir = GetFirstItem<CloudFileDirectory>(VaultSpecificDirectory);
				var monthDir = GetFirstItem<CloudFileDirectory>(yearDir);
				var dayDir = GetFirstItem<CloudFileDirectory>(monthDir);

				//Depending on whether we have max per folder settings or not,
				// we're either looking at day or days subfolder
				var firstFolder = Config.MaxPerFolder == 0
					? dayDir
					: GetFirstItem<CloudFileDirectory>(dayDir);

				//Get the first file in the first folder, the one with the lowest alphabetical sorting.
				var firstFile = GetFirstItem<CloudFile>(firstFolder);

				if (firstFile != null)
				{
					// Convert.ToInt32 limits the stored ID to the int range.
					accessibleRange.MinID = Convert.ToInt32(DirectoryBrowser.GetId(firstFile.Name));
				}
				//Sometimes the code throws a weird exception at this point
				// so let's avoid that and just log it as is instead
				else
				{
					var errorDetails = "LogExporter AzureFile event scanning failed within directory: "
					                   + yearDir?.Name + "/" + monthDir?.Name + "/" + dayDir?.Name + "/" + firstFolder?.Name;
					SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, errorDetails);
					return;
				}

				try
				{
					var xContent = this.GetFileContent(firstFile);
					var timestampElement = xContent.XPathSelectElement("timestamp");
					if (timestampElement != null)
						accessibleRange.MinTime = DateTime.Parse(timestampElement.Value);
				}
				catch (Exception ex)
				{
					SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
				}
			}
		}

		/// <summary>
		/// Follows the last year, month, day and optional subfolder by descending URI order to
		/// reach the newest event file.
		/// </summary>
		private void UpdateMaxEvent()
		{
			//Get the last year folder.
			var yearDir = GetLastItem<CloudFileDirectory>(VaultSpecificDirectory);
			var monthDir = GetLastItem<CloudFileDirectory>(yearDir);
			var dayDir = GetLastItem<CloudFileDirectory>(monthDir);

			//Depending on whether we have max per folder settings or not,
			// we're either looking at day or days subfolder
			var lastFolder = Config.MaxPerFolder == 0
				? dayDir
				: GetLastItem<CloudFileDirectory>(dayDir);

			//Get the last file in last folder, the one with the highest alphabetical sorting.
			var lastFile = GetLastItem<CloudFile>(lastFolder);

			if (lastFile != null)
			{
				accessibleRange.MaxID = Convert.ToInt32(DirectoryBrowser.GetId(lastFile.Name));
			}
			//Sometimes the code throws a weird exception at this point
			// so let's avoid that and just log it as is instead
			else
			{
				var errorDetails = "LogExporter AzureFile event scanning failed within directory: "
				                   + yearDir?.Name + "/" + monthDir?.Name + "/" + dayDir?.Name + "/" + lastFolder?.Name;
				SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, errorDetails);
				return;
			}

			try
			{
				var xContent = this.GetFileContent(lastFile);
				var timestampElement = xContent.XPathSelectElement("timestamp");
				if (timestampElement != null)
					accessibleRange.MaxTime = DateTime.Parse(timestampElement.Value);
			}
			catch (Exception ex)
			{
				SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
			}
		}

		/// <summary>
		/// Gets the available events on the log.
		/// </summary>
		/// <returns>Returns a Tuple where first parameter is first id and second is last, if none is found first is 0.</returns>
		public Tuple<long, long> GetIdRange()
		{
			// Both ends are refreshed here, which also fills in the times read from each file's
			// timestamp element.
			UpdateMinEvent();
			UpdateMaxEvent();

			return new Tuple<long, long>(accessibleRange.MinID, accessibleRange.MaxID);
		}

		/// <summary>
		/// Gets the available events with timestamp information the log.
		/// </summary>
		/// <returns>Returns a Tuple where first parameter is first timestamp and second is last, if none is found first is DateTime.MinValue second is DateTime.MaxValue.</returns>
		public Tuple<DateTime, DateTime> GetDateRange()
		{
			var minTime = accessibleRange.MinTime;
			var maxTime = accessibleRange.MaxTime;

			// The range stays at its MinValue/MaxValue sentinels until a timestamp has been read,
			// so in that case a refresh is forced first.
			if (minTime == DateTime.MinValue || maxTime == DateTime.MaxValue)
				GetIdRange();

			return new Tuple<DateTime, DateTime>(accessibleRange.MinTime, accessibleRange.MaxTime);
		}

		private void EstablishConnection()
		{
			// Enable TLS 1.2 in addition to the protocols already allowed.
			System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;

			// Files live under share/LogDirectory/vaultGuid; blank or slash-only path parts are
			// skipped by GetDirectoryReference.
			CloudStorageAccount storageAccount = CloudStorageAccount.Parse(Config.ConnectionString);
			CloudFileClient share = storageAccount.CreateCloudFileClient();
			CloudFileDirectory rootDir = share.GetShareReference(Config.ShareName).GetRootDirectoryReference();
			VaultSpecificDirectory = GetDirectoryReference(rootDir, Config.LogDirectory, VaultGuid);
		}
	}
}
