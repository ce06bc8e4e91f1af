/*
 * Writes each audit trail entry as its own XML file under a per-vault folder and lists the
 * exported files back by event id or by creation time. The folder may sit on a network share,
 * which the plugin maps with net.exe to the drive letter of the log path. Validation and export
 * share the same path logic: LogPathForVault joins the configured root with the vault GUID, and
 * event folders come from LogExporterUtil. ValidateConfiguration mounts the share and creates the
 * folder; StoreEvent builds the text, and SecureSave writes it and then re-reads it to confirm the
 * content. Directory creation switches to long-path APIs near the 260-character limit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;

using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Logging;

using Microsoft.Experimental.IO;
using CyviRel.VAF.Common;
using CyviRel.ComplianceKit.Resources;
using CyviRel.ComplianceKit.LogExporter.Plugins.Common;
using CyviRel.ComplianceKit.LogExporter.Common;
using CyviRelAPI;


namespace CyviRel.ComplianceKit.LogExporter.Plugins.LocalFileExport
{
	/// <summary>
	/// Class to support exporting audit trails to local files
	/// </summary>
	public class LocalFileExportPlugin : ILogExportPlugin, IExportedLogAccessSupport
	{
		private LocalFileExportConfig Config { get; set; }
		private string VaultGuid { get; set; }
		/// <summary>
		/// Every file and check for this plugin lives under LogPath followed by the vault GUID as a
		/// subfolder.
		/// </summary>
		private string LogPathForVault => Path.Combine(Config.LogPath, VaultGuid);

		private string GetPathNameForEvent(XElement node, long eventId, DateTime eventTime, int userId)
		{
			// The segments and file name form a relative path; StoreEvent prefixes it with
			// LogPathForVault.
			return Path.Combine(Path.Combine(GetPathSegmentsForEvent(eventTime, eventId)), GetFilename(node, eventId, userId));
		}

		/// <summary>
		/// Gets the drive letter <paramref name="path"/> is on.
		/// </summary>
		private string GetDriveLetter(string path)
		{
			DriveInfo driveInfo = new DriveInfo(path);
			// A root such as X:\ loses its trailing colon and backslash and is upper-cased, giving
			// X; callers add the colon back when they build net use commands.
			return driveInfo.RootDirectory.ToString().TrimEnd(":\\".ToCharArray()).ToUpper();
		}

		/// <summary>
		/// Constructor to initialize local file export
		/// </summary>
		public LocalFileExportPlugin(LocalFileExportConfig localExportConfig, string vaultGuid)
		{
			this.Config = localExportConfig;
			this.VaultGuid = vaultGuid;
		}

		/// <summary>
		/// Validate the mount password for errors
		/// </summary>
		public bool ValidatePassword(Vault vault, IConfiguration moduleConfig, ValidationResultBase validationResult)
		{
			// Both findings are reported as warnings only, but either one makes the method return
			// false.
			bool hasErrors = false;

			if (!string.IsNullOrEmpty(Config.MountPassword))
			{
				if (Config.MountPassword.Contains("\""))
				{
					hasErrors = true;
					validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, nameof(LocalFileExportConfig.MountPassword), TextResources.ValueNotContainQuote, warningOnly: true);
				}
				// The literal **** is treated as a masked value rather than a real password; the
				// mount methods throw on it as well.
				if(Config.MountPassword.Equals("****"))
				{
					hasErrors = true;
					validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, nameof(LocalFileExportConfig.MountPassword), TextResources.Validation_PasswordSavedAsMaskedValue, warningOnly: true);
				}
			}

			return !hasErrors;
		}

		/// <summary>
		/// Validate configuration for errors
		/// </summary>
		public bool ValidateConfiguration(Vault vault, IConfiguration moduleConfig, ValidationResultBase validationResult)
		{
			if (Config == null)
			{
				return false;
			}

			bool hasErrors = false;

			// The password is only checked when a mount user is set.
			if (!string.IsNullOrEmpty(Config.MountUser))
			{
				if (Config.MountUser.Contains("\""))
				{
					hasErrors = true;
					validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, nameof(LocalFileExportConfig.MountUser), TextResources.ValueNotContainQuote, warningOnly: true);
				}

				if(!ValidatePassword(vault, moduleConfig, validationResult))
				{
					hasErrors = true;
				}
			}

			// A blank LogPath is reported first; otherwise the path must be rooted once the vault
			// GUID is combined with it.
			if (string.IsNullOrWhiteSpace(Config.LogPath))
			{
				hasErrors = true;
				validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, nameof(LocalFileExportConfig.LogPath), TextResources.LogPathRequired, warningOnly: true);
			}
			else if (!Path.IsPathRooted(LogPathForVault))
			{
				hasErrors = true;
				validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, nameof(LocalFileExportConfig.LogPath), string.Format(TextResources.PathNotRooted, Config.LogPath), warningOnly: true);
			}
			else
			{
				// Mounting and folder creation only run when a share is configured; with a local
				// path, validation goes straight to the space check.
				if(!string.IsNullOrEmpty(Config.MountUnc))
				{
					try
					{
						ReMountDrive(LogPathForVault, Config.MountUnc, Config.MountUser, Config.MountPassword);
					}
					catch(Exception e)
					{
						// A mount failure is reported as a full, non-warning failure and written
						// to the event log, but it does not set hasErrors, and the folder check
						// below still runs.
						string drive = GetDriveLetter(LogPathForVault);
						validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, nameof(LocalFileExportConfig.MountUnc), string.Format(TextResources.MountingFailed, drive, Config.MountUnc, e.Message), warningOnly: false);
						SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, string.Format(TextResources.MountingFailed, drive, Config.MountUnc, e.Message));
					}

					try
					{
						if (!LongPathDirectory.Exists(LogPathForVault))
						{
							CreateDirectoryIfNotExists(LogPathForVault);
						}
					}
					catch (Exception )
					{
						// A folder that can't be checked or created ends validation at once with
						// false, which skips the space check.
						hasErrors = true;
						validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, nameof(LocalFileExportConfig.LogPath), string.Format( TextResources.PathNotValid, Config.LogPath ), warningOnly: true);
						return !hasErrors;
					}
				}

				// Low space or an unusable root is reported without changing the return value.
				string error = CheckLogTargetSpace();
				if (error != null)
				{
					validationResult.ReportCustomFailure(moduleConfig, TextResources.CustomFailureTypeConfiguration, nameof(LogPathForVault), error);
				}
			}

			return !hasErrors;
		}

		/// <summary>
		/// Loops until the file reads back with exactly the expected text. Each pass first compares
		/// any existing file and returns on a match; otherwise it writes the file, so a successful
		/// write is confirmed on the next pass. An existing file with different content is
		/// overwritten. Write errors are retried and the third failure is thrown, while
		/// PathTooLongException is thrown at once.
		/// </summary>
		private void SecureSave(long eventId, string text, string filename, DateTime eventTime)
		{
			for (int retry = 1; retry != 0; ++retry)
			{
				if (LongPathFile.Exists(filename))
				{
					try
					{
						string fixedAnswer;
						// A read failure is ignored, and the pass falls through to rewriting the
						// file.
						using (StreamReader reader = new StreamReader(LongPathFile.Open(filename, FileMode.Open, FileAccess.Read)))
						{
							fixedAnswer = reader.ReadToEnd();
						}
						if (fixedAnswer.CompareTo(text) == 0)
						{
							return;
						}
					}
					catch (Exception)
					{
					}
				}
				try
				{
					// Keeps the first colon as the volume and swaps every later colon for U+A789,
					// since Windows file names can't contain colons. For C:\a\b:c.xml the volume
					// is C: and the colon in b:c.xml is replaced; with no colon at all, the volume
					// is empty. The changed name is kept for later passes.
					string volume = filename.Substring(0, filename.IndexOf(':') + 1);
					string path = filename.Substring(filename.IndexOf(':') + 1);
					filename = volume + path.Replace(':', '\uA789');
					CreateDirectoryIfNotExists(Path.GetDirectoryName(filename));

					using (StreamWriter writer = new StreamWriter(LongPathFile.Open(filename, FileMode.Create, FileAccess.Write)))
					{
						writer.Write(text);
					}
                                        // Longer paths keep their actual creation time, which the
                                        // date-range GetExportedNames compares instead of the
                                        // event time.
                                        if (filename.Length < 260)
                                        {
						// File.SetXXXTime doesn't support long paths
						File.SetCreationTime(filename, eventTime.ToLocalTime());
						File.SetLastWriteTime(filename, eventTime.ToLocalTime());
					}
				}
				catch (PathTooLongException)
				{
					throw;
				}
				catch (Exception)
				{
					if (retry > 2)
						throw;
				}
			}
		}

		/// <summary>
		/// Returns a message saying why the target is unusable or short on space, or null when it
		/// is fine. Only the first 200 characters are used to find the root. UNC roots always
		/// return a message, since their free space is not measured here. The threshold is
		/// 100,000,000 bytes, reported in MiB: 50,000,000 free bytes gives 50,000,000 / 1024 / 1024
		/// = 47.
		/// </summary>
		internal string CheckLogTargetSpace()
		{
			string driveName = null;
			string uncPath = LogPathForVault;
			try
			{
				driveName = uncPath.Length > 200 ? Directory.GetDirectoryRoot(uncPath.Substring(0, 200)) : Directory.GetDirectoryRoot(uncPath);
			}
			catch (Exception)
			{
				return string.Format( TextResources.PathNotValid, uncPath );
			}

			if (driveName.StartsWith((@"\\")))
			{
				return string.Format(TextResources.UNCPathSpace, driveName);
			}

			DriveInfo driveInfo = new DriveInfo(driveName);
			try
			{
				if (driveInfo.AvailableFreeSpace < 100000000)
				{
					return string.Format(TextResources.AvailableSpace, driveInfo.Name, driveInfo.AvailableFreeSpace / 1024 / 1024);
				}
			}
			catch (Exception)
			{
				return string.Format(TextResources.PathNotValid, driveName);
			}

			return null;
		}

		/// <summary>
		/// Walks back from the full path one separator at a time. The first prefix shorter than 240
		/// characters is created with Directory.CreateDirectory, which also makes its parents;
		/// longer prefixes that are missing are queued and then created root-to-leaf with
		/// LongPathDirectory. For example, a 300-character path with separators at 250 and 230
		/// queues the 300 and 250 prefixes, creates the 230 prefix normally, then creates the other
		/// two. An existing long prefix, a prefix of four characters or fewer, or no separator left
		/// ends the walk.
		/// </summary>
		internal static void CreateDirectoryIfNotExists(string path)
		{
			string p = path.Replace('/', '\\');
			List<string> missingDirectories = new List<string>();
			int lenBase = p.Length;
			while (4 < lenBase)
			{
				var exists = p.Substring(0, lenBase);
				if (lenBase < 240)
				{
					Directory.CreateDirectory(exists);
					break;
				}
				else if (LongPathDirectory.Exists(exists))
				{
					break;
				}
				else
				{
					missingDirectories.Insert(0, exists);
					lenBase = p.LastIndexOf('\\', lenBase - 1);
				}
			}

			foreach (var dir in missingDirectories)
			{
				LongPathDirectory.Create( dir );
			}
		}

		/// <summary>
		/// ReMount drive with share folders.
		/// </summary>
		private bool ReMountDrive(string drivePath, string uncPath, string username, string password)
		{
			// The masked value **** is refused before any command runs.
			if (password == "****")
				throw new Exception("The passed password is masked.");

			if (string.IsNullOrEmpty(uncPath))
			{
				// Using local log directory.
				return true;
			}

			var drive = GetDriveLetter(drivePath);
			var driveInfo = new DriveInfo(drive);
			// A ready drive that already lists the configured share in net use output (compared
			// case-insensitively) is kept as it is. Any other ready drive must be a network drive
			// and is unmounted, with a wait of up to 10 seconds, before mounting. A drive that
			// isn't ready goes straight to mounting.
			if (driveInfo.IsReady)
			{
				if (driveInfo.DriveType != DriveType.Network)
				{
					throw new Exception(string.Format(TextResources.DriveIsNotNetwork, driveInfo.Name));
				}

				// Standard output is redirected so the current mapping can be read line by line
				// below.
				var sr = Process.Start(new ProcessStartInfo("net.exe", $"use {drive}:") { RedirectStandardOutput = true, UseShellExecute = false });
				if (sr != null)
				{
					sr.Start();
					sr.WaitForExit();
					if (sr.HasExited && sr.ExitCode == 0)
					{
						while (!sr.StandardOutput.EndOfStream)
						{
							var line = sr.StandardOutput.ReadLine();
							if (line != null)
							{
								if (line.ToLower().Contains(uncPath.ToLower()))
								{
									return true;
								}
							}
						}
					}
				}
				UnmountDrive(driveInfo.Name, true);
			}
			return MountDrive(driveInfo.Name, uncPath, username, password, Config.MountWaitSeconds);

		}

		/// <summary>
		/// Mount a network drive to a specific drive letter.
		/// </summary>
		private bool MountDrive(string drivePath, string uncPath, string username, string password, uint waitSeconds)
		{
			if (password == "****")
				throw new Exception("The passed password is masked.");

			// Quotes are refused in the share, the user and the password because each is wrapped
			// in double quotes on the command line, as in: use X: "\\host\share" /PERSISTENT:NO
			// /user:"name" "secret".
			if (uncPath != null && uncPath.Contains("\""))
			{
				throw new Exception(TextResources.ValueNotContainQuote);
			}

			string drive = GetDriveLetter(drivePath);
			// /PERSISTENT:NO keeps the mapping from being restored at the next logon; ReMountDrive
			// recreates it when needed.
			string cmd = $"use {drive}: \"{uncPath}\" /PERSISTENT:NO";
			if (!string.IsNullOrEmpty(username))
			{
				if (username.Contains("\""))
				{
					throw new Exception(TextResources.ValueNotContainQuote);
				}
				cmd += $" /user:\"{username}\"";
			}
			if (!string.IsNullOrEmpty(password))
			{
				if (password.Contains("\""))
				{
					throw new Exception(TextResources.ValueNotContainQuote);
				}
				cmd += $" \"{password}\"";
			}
			var process = Process.Start(new ProcessStartInfo("net.exe", cmd));

			// We add 10ms just to be sure.
			int totalWaitMilliseconds = ((int)waitSeconds * 1000) + 10;
			// With the default 10 seconds this waits 10,010 ms, and a nonzero exit within that
			// time throws with the exit code.
			process.WaitForExit(totalWaitMilliseconds);
			if (process.HasExited)
			{
				if (process.ExitCode != 0)
				{
					throw new Exception(string.Format(TextResources.MountingFailedExitCode, process.ExitCode));
				}
				return true;
			}
			// Operation took too long. We will keep it mounting in the background and try the operation anyway.
			// Returning true here is ok since process that fails while trying to write a file will try again later.
			return true;
		}

		/// <summary>
		/// Unmount a network drive.
		/// </summary>
		private void UnmountDrive(string drivePath, bool wait)
		{
			string drive = GetDriveLetter(drivePath);
			var process = Process.Start(new ProcessStartInfo("net.exe", $"use {drive}: /DELETE"));

			// Without waiting, the delete keeps running in the background; ReMountDrive waits up
			// to 10,000 ms before it mounts again.
			if (wait)
			{
				process.WaitForExit(10000);
			}
		}

		/// <summary>
		/// Required: Get plugin name
		/// </summary>
		public string Name => nameof(LocalFileExportPlugin);

		/// <summary>
		/// Required: Get export type
		/// </summary>
		public ExportPluginType PluginType => ExportPluginType.LocalFileExport;

		/// <summary>
		/// Required: Execute startup logic
		/// </summary>
		public void LoggingStart()
		{
			// Problems with the target are only logged as a warning here, and logging starts
			// regardless.
			string errorMessage = CheckLogTargetSpace();
			if (errorMessage != null)
			{
				SysUtils.ReportToEventLog(QMSCore.EventSourceId, errorMessage, EventLogEntryType.Warning);
			}
		}

		/// <summary>
		/// Required: Execute shutdown logic
		/// </summary>
		public void LoggingStop()
		{
			// nothing required
		}
		/// <summary>
		/// Required: Store an audit trail log entry
		/// </summary>
		/// <param name="node">The complete entry node</param>
		public void StoreEvent(XElement node, long eventId, DateTime eventTime, int userId)
		{
			// The full name is LogPathForVault, then the event's folder segments, then its file
			// name.
			string pathName = Path.Combine(LogPathForVault, GetPathNameForEvent(node, eventId, eventTime, userId));

			// construct answer in "securable" format
			string text = @"<?xml version=""1.0"" encoding=""utf-8""?>" + node.ToString(SaveOptions.DisableFormatting);
			if (Config.AddLineFeed)
			{
				text += "\n";
			}

			// actually store
			SecureSave(eventId, text, pathName, eventTime);
		}

		/// <summary>
		/// Required: Get the drive path segments for the specified eventTime and eventId
		/// </summary>
		public string[] GetPathSegmentsForEvent(DateTime eventTime, long eventId)
		{
			// A MaxPerFolder above int.MaxValue makes Convert.ToInt32 throw an OverflowException.
			return LogExporterUtil.GetPathSegmentsForEvent(eventTime, eventId, Convert.ToInt32(Config.MaxPerFolder));
		}

		/// <summary>
		/// Tries to find exported events in the files
		/// </summary>
		private void EnumerateFiles(string dirpath, Dictionary<long, string> foundFiles, Func<long, string, bool> includeResult)
		{
			// Recurses through every subdirectory below dirpath and only inspects files inside
			// subdirectories, not files in dirpath itself. Any exception, including Add on an
			// event id already found, is logged and ends the scan at that level, keeping what was
			// found so far.
			try
			{
				foreach (var subdir in Directory.GetDirectories(dirpath))
				{
					foreach (var file in Directory.GetFiles(subdir))
					{
						long eventId;
						string[] tokens = Path.GetFileName(file).Split('.');
						// The id is the first dot-separated token after its first three
						// characters, so xyz42.xml gives 42; names with no dot or a short first
						// token are skipped.
						if (tokens.Length > 1 && tokens[0].Length > 3 && long.TryParse(tokens[0].Substring(3), out eventId))
						{
							var fullpath = Path.Combine(subdir, file);
							if (includeResult(eventId, fullpath))
							{
								foundFiles.Add(eventId, fullpath);
							}
						}
					}

					EnumerateFiles(subdir, foundFiles, includeResult);
				}
			}
			catch (Exception e)
			{
				SysUtils.ReportErrorToEventLog(e);
			}
		}

		/// <summary>
		/// Gets the names of the files exported for the given range of events.
		/// </summary>
		/// <param name="lowerId">First eventId (inclusive).</param>
		/// <param name="upperId">Last eventId (inclusive).</param>
		/// <returns>Fully qualified filenames of the exported events.</returns>
		public IEnumerable<string> GetExportedNames(long lowerId, long upperId)
		{
			// Both bounds are inclusive, and the result comes in the dictionary's enumeration
			// order, not sorted by id.
			Dictionary<long, string> foundFiles = new Dictionary<long, string>();
			EnumerateFiles(LogPathForVault, foundFiles, (eventId, fullpath) =>
			{
				return eventId >= lowerId && eventId <= upperId;
			});

			return foundFiles.Values;
		}

		/// <summary>
		///  Gets the names of the files exported for the given range of event's creation time.
		/// </summary>
		/// <param name="fromDate">Start date and time (inclusive).</param>
		/// <param name="toDate">End date and time (inclusive).</param>
		public IEnumerable<string> GetExportedNames(DateTime fromDate, DateTime toDate)
		{
			Dictionary<long, string> foundFiles = new Dictionary<long, string>();
			EnumerateFiles(LogPathForVault, foundFiles, (eventId, fullpath) =>
			{
				// fromDate and toDate are compared as given against the file's UTC creation time.
				var fileInfo = new FileInfo(fullpath);
				return fileInfo.CreationTimeUtc >= fromDate && fileInfo.CreationTimeUtc <= toDate;
			});

			return foundFiles.Values;
		}

		public string GetFilename(XElement node, long eventId, int userId)
			=> LogExporterUtil.GetFilename(node, eventId, userId);

		public IExportedLogAccess CreateLogAccess()
		{
			// The access object gets the same configuration and per-vault folder as this plugin.
			return new LocalFileAccess(Config, LogPathForVault);
		}
	}
}
