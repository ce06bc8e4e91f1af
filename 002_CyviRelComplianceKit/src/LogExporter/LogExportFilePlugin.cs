/*
 * Writes each audit event as its own UTF-8 XML file in a folder tree under a per-vault directory,
 * and can map a network share to the drive of the log path by running net.exe. Start stores the
 * vault GUID, reports low disk space to the event log and creates the trace buffer.
 * ValidateConfiguration checks the mount and path settings, remounts the share, creates the
 * folders and sets LogPathForVault. StoreEvent then builds the path through GetPath, which creates
 * folders as needed, and hands the text to SecureSave. ModuleConfig must be set before any of
 * these calls, because they read FileConfig.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;

using CyviRelAPI;
using CyviRel.AuditLogView;
using CyviRel.VAF;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using Microsoft.Experimental.IO;

using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.Resources;


namespace CyviRel.ComplianceKit.LogExporter
{
    public class LogExportFilePlugin : ILogExportPlugin
    {
        // store VaultGuid while calling Start() method from logexporter module
        private string vaultGuid;

        /// <summary>
        /// Bounded by MaxTraceRows. Stays null unless Start ran with EnableTrace set.
        /// </summary>
        private ActionLog TraceLog { get; set; }

        internal LogExporterConfiguration ModuleConfig { get; set; }

        /// <summary>
        /// Null while ModuleConfig is unset. Only ValidateConfiguration checks for this; the other
        /// methods that read FileConfig assume it is set.
        /// </summary>
        private FileExportConfig FileConfig
        {
            get
            {
                return ModuleConfig == null ? null : ModuleConfig.FileExport;
            }
        }

        /// <summary>
        /// Start is called to indicate that the plugin should prepare for exporting
        /// </summary>
        public void Start(Vault vault)
        {
            // GetPath later uses this GUID to build LogPathForVault when validation has not set
            // it.
            this.vaultGuid = vault.GetGUID();
            // CheckLogTargetSpace returns a message or null. A message is only logged as a
            // warning, and Start carries on.
            var err = CheckLogTargetSpace();
            if (err != null)
                CyviRel.VAF.Common.SysUtils.ReportToEventLog(QMSCore.EventSourceId, err, EventLogEntryType.Warning);

            // Trace tests the same flag before it writes to TraceLog, so the buffer exists for
            // every trace write as long as EnableTrace does not change after Start.
            if (FileConfig.EnableTrace)
            {
                TraceLog = new ActionLog(FileConfig.MaxTraceRows);
            }
        }
        private void Trace(Object data)
        {
            if (FileConfig.EnableTrace)
            {
                TraceLog.Add(data);
            }
        }
        /// <summary>
        /// Stores the original trace data together with failure details taken from the exception,
        /// so one entry holds both.
        /// </summary>
        private void Trace(Object data, Exception ex)
        {
            if (FileConfig.EnableTrace)
            {
                TraceLog.Add(new
                {
                    OriginalData = data,
                    Failure = CyviRel.VAF.MultiserverMode.FailureInfo.From(ex, "")
                });
            }
        }
        /// <summary>
        /// Returns a snapshot array, or null when tracing was never started.
        /// </summary>
        internal Object[] GetLog()
        {
            return TraceLog == null ? null : TraceLog.ToArray();
        }

        /// <summary>
        /// Perform configuration checks.
        /// </summary>
        /// <param name="validationResult">Validation result to be populated. Use
        /// <see cref="ValidationResultBase.ReportMissingRequiredItem" /> and <see cref="ValidationResultBase.ReportCustomFailure"/>.</param>
        /// <returns><c>True</c> if the configuration has no errors.</returns>
        public bool ValidateConfiguration(string guid, VAF.Configuration.ValidationResultBase validationResult, Newtonsoft.Json.Linq.JToken fileExportConfig)
        {
            // Returns false without reporting any failure to validationResult.
            if (FileConfig == null)
                return false;

            bool hasError = false;

            // Quotes are rejected because MountDrive wraps the user, UNC and password in double
            // quotes on the net.exe command line.
            if (!string.IsNullOrEmpty(FileConfig.MountUser) && FileConfig.MountUser.Contains("\""))
            {
                validationResult.ReportCustomFailure(ModuleConfig, TextResources.CustomFailureTypeConfiguration, "MountUser", TextResources.ValueNotContainQuote, true);
                hasError = true;
            }
            // The password is read from the raw JSON token rather than from FileConfig. It is
            // empty when no token is passed and null when the key is missing, and both cases skip
            // the checks below.
            string passwordValue = (fileExportConfig != null) ? fileExportConfig.Value<string>("MountPassword") : string.Empty;
            if (!string.IsNullOrEmpty(passwordValue))
            {
                if (passwordValue.Contains("\""))
                {
                    validationResult.ReportCustomFailure(ModuleConfig, TextResources.CustomFailureTypeConfiguration, "MountPassword", TextResources.ValueNotContainQuote, true);
                    hasError = true;
                }
                // "****" is the masked form of a stored password. ReMountDrive and MountDrive also
                // throw on it, so it can never reach net.exe.
                if (passwordValue.Equals("****"))
                {
                    validationResult.ReportCustomFailure(ModuleConfig, TextResources.CustomFailureTypeConfiguration, "MountPassword", "Password saved as masked value. Please re-enter password and save again.", true);
                    hasError = true;
                }
            }

            // For cloud vaults MountUNC is required and must start with \\ and a host ending in
            // .file.core.windows.net. For example, \\acct.file.core.windows.net\share matches,
            // while \\server\share and an empty value both report PathRestricted.
            if (ModuleConfig.IsCloudVault)
            {
                if (!string.IsNullOrEmpty(FileConfig.MountUNC))
                {
                    Regex re = new Regex(@"^(\\\\[A-Za-z0-9-]*)+?(\.file\.core\.windows\.net)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    if (!re.IsMatch(FileConfig.MountUNC))
                    {
                        hasError = true;
                        validationResult.ReportCustomFailure(ModuleConfig, TextResources.CustomFailureTypeConfiguration, "MountUNC", TextResources.LogExporter_AzureFileStorage_MountUNC_PathRestricted, true);
                    }
                }
                else
                {
                    hasError = true;
                    validationResult.ReportCustomFailure(ModuleConfig, TextResources.CustomFailureTypeConfiguration, "MountUNC", TextResources.LogExporter_AzureFileStorage_MountUNC_PathRestricted, true);
                }
            }

            if (string.IsNullOrWhiteSpace(FileConfig.LogPath) && string.IsNullOrWhiteSpace(FileConfig.LogPathForVault))
            {
                validationResult.ReportCustomFailure(ModuleConfig, TextResources.CustomFailureTypeConfiguration, "LogPath", TextResources.LogPathRequired, true);
                hasError = true;
            }
            else
            {
                // Recomputed on every validation, which overwrites any earlier value. For example,
                // LogPath D:\Logs and a guid {ABC} give D:\Logs\{ABC}.
                FileConfig.LogPathForVault = System.IO.Path.Combine(FileConfig.LogPath, guid);

                if (!Path.IsPathRooted(FileConfig.LogPath))
                {
                    // The user has only enterd "D" something like that in the UI.
                    validationResult.ReportCustomFailure(ModuleConfig, TextResources.CustomFailureTypeConfiguration, "LogPath", String.Format(TextResources.PathNotRooted, FileConfig.LogPath), true);
                    hasError = true;
                }
                else
                {
                    // The two paths differ whenever guid is non-empty. Path.Combine returns
                    // LogPath unchanged for an empty guid, and then the remount and LogPath
                    // creation are skipped.
                    if (FileConfig.LogPathForVault != FileConfig.LogPath)
                    {
                        try
                        {
                            // A mount failure is reported and sent to the event log but does not
                            // set hasError. Whether the path is usable is then decided by the
                            // directory creation below.
                            ReMountDrive(FileConfig.LogPath, FileConfig.MountUNC, FileConfig.MountUser, passwordValue);
                        }
                        catch (Exception ex) // could be many reasons, we just pick up the message added to the validationResult.
                        {
                            string drive = GetDriveLetter(FileConfig.LogPath);
                            validationResult.ReportCustomFailure(ModuleConfig, TextResources.CustomFailureTypeConfiguration, "MountUNC", String.Format(TextResources.MountingFailed, drive, FileConfig.MountUNC, ex.Message), false);
                            CyviRel.VAF.Common.SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, String.Format(TextResources.MountingFailed, drive, FileConfig.MountUNC, ex.Message));
                        }


                        try
                        {
                            // If LogPath cannot be created, validation returns false at once and
                            // the later checks are skipped.
                            if (!LongPathDirectory.Exists(FileConfig.LogPath))
                            {
                                this.CreateDirectoryTree(FileConfig.LogPath);
                            }
                        }
                        catch (Exception) // no point in reporting exception message from above, if LogPath is not a valid path.
                        {
                            validationResult.ReportCustomFailure(ModuleConfig, TextResources.CustomFailureTypeConfiguration, "LogPath", String.Format(TextResources.PathNotValid, FileConfig.LogPath), true);
                            hasError = true;
                            return false;
                        }
                    }

                    try
                    {
                        if (!LongPathDirectory.Exists(FileConfig.LogPathForVault))
                        {
                            this.CreateDirectoryTree(FileConfig.LogPathForVault);
                        }
                    }
                    catch (Exception) // no point in reporting exception message from above, if LogPathForVault is not a valid path.
                    {
                        validationResult.ReportCustomFailure(ModuleConfig, TextResources.CustomFailureTypeConfiguration, "LogPathForVault", String.Format(TextResources.PathNotValid, FileConfig.LogPathForVault), true);
                        hasError = true;
                        return false;
                    }

                    // Low space is reported as a failure entry but does not set hasError, so it
                    // alone does not fail validation.
                    var warning = CheckLogTargetSpace();
                    if (warning != null)
                        validationResult.ReportCustomFailure(ModuleConfig, TextResources.CustomFailureTypeConfiguration, "LogPath", warning);

                }
            }
            return !hasError;
        }

        /// <summary>
        /// Returns the drive from given path
        /// </summary>
        /// <param name="path">given path is path to where the log files should be stored</param>
        /// <returns>drive</returns>
        private string GetDriveLetter(string path)
        {
            // GetFullPath resolves relative input first. For example, D:\Logs\x gives the drive
            // name D:\ and the result D.
            DriveInfo drive = new DriveInfo(System.IO.Path.GetFullPath(path));
            return drive.Name.Substring(0, 1).ToUpper();
        }

        /// <summary>
        /// Unmount and remounts the mounted drive with correct UNC.
        /// </summary>
        /// <param name="drivePath">Path to mounted drive</param>
        /// <param name="UNCPath">correct UNC path</param>
        /// <param name="username">username for accessing the share</param>
        /// <param name="password">password for accessing the share</param>
        private bool ReMountDrive(string drivePath, string UNCPath, string username, string password)
        {
            // A masked password is rejected before any net.exe call is made.
            if (password == "****")
                throw new Aspose.Pdf.InvalidPasswordException("The passed password is masked.");

            if (string.IsNullOrEmpty(UNCPath))
            {
                return true; // skip mounting, if no MountUNC is configured.
            }

            var drive = GetDriveLetter(drivePath);
            DriveInfo driveInfo = new DriveInfo(drive);
            // A drive that is not ready is mounted directly. A ready local drive throws. A ready
            // network drive is left alone if its mapping already points to UNCPath; otherwise it
            // is unmounted and mounted again.
            if (driveInfo.IsReady)
            {
                if (driveInfo.DriveType != DriveType.Network)
                {
                    throw new Exception(String.Format(TextResources.DriveIsNotNetwork, driveInfo.Name));
                }
                else // check if we have the right UNC mounted.
                {
                    // Output is redirected so the lines printed by "net use D:" can be searched
                    // for the UNC.
                    var netcmd = Process.Start(new ProcessStartInfo("net.exe", string.Format("use {0}:", drive)) { RedirectStandardOutput = true, UseShellExecute = false });
                    if (netcmd != null)
                    {
                        netcmd.Start();
                        netcmd.WaitForExit();
                        if (netcmd.HasExited)
                        {
                            if (netcmd.ExitCode == 0)
                            {
                                while (netcmd.StandardOutput.EndOfStream == false)
                                {
                                    var rl = netcmd.StandardOutput.ReadLine();
                                    // The match ignores case and only checks whether the line
                                    // contains the UNC, so any output line that contains UNCPath
                                    // counts as the right mapping.
                                    if (rl != null && rl.ToLower().Contains(UNCPath.ToLower()))
                                        return true;
                                }
                            }
                        }
                    }
                    // The unmount waits up to 10 seconds so that the drive letter is free before
                    // MountDrive reuses it.
                    UnmountDrive(driveInfo.Name, true); // only get here if we did not find the correct UNC.
                }
            }
            // Mount when the drive is not existing.
            return MountDrive(driveInfo.Name, UNCPath, username, password, FileConfig.MountWaitSeconds);
        }

        /// <summary>
        /// Mounts given drive with given UNC path.
        /// </summary>
        /// <param name="drivePath">Path to mounted drive</param>
        /// <param name="UNCPath">correct UNC path</param>
        /// <param name="username">username for accessing the share</param>
        /// <param name="password">password for accessing the share</param>
        private bool MountDrive(string drivePath, string UNCPath, string username, string password, uint waitSeconds)
        {
            if (password == "****")
                throw new Aspose.Pdf.InvalidPasswordException("The passed password is masked.");

            // Callers pass a drive root such as D:\. GetDriveLetter reduces it to the bare letter
            // used in the net.exe arguments.
            string drive = GetDriveLetter(drivePath);

            if (UNCPath.Contains("\""))
            {
                throw new Exception(TextResources.ValueNotContainQuote);
            }
            // For drive D and UNC \\srv\share this gives: use D: "\\srv\share" /PERSISTENT:NO. A
            // quoted /user switch and a quoted password are appended when they are given.
            string netArguments = String.Format(@"use {0}: ""{1}"" /PERSISTENT:NO", drive, UNCPath);
            if (!string.IsNullOrEmpty(username))
            {
                if (username.Contains("\""))
                {
                    throw new Exception(TextResources.ValueNotContainQuote);
                }
                netArguments += String.Format(@" /user:""{0}""", username);
            }
            if (!string.IsNullOrEmpty(password))
            {
                if (password.Contains("\""))
                {
                    throw new Exception(TextResources.ValueNotContainQuote);
                }
                netArguments += String.Format(@" ""{0}""", password);
            }
            var netcmd = Process.Start(new ProcessStartInfo("net.exe", netArguments));
            // Adds 10 ms to the configured wait. For example, 60 seconds gives 60010 ms.
            var withMillisec = (int)waitSeconds * 1000 + 10;
            netcmd.WaitForExit(withMillisec); // default timeout in command promt for network issues is 1 minute = 60 seconds.

            // A non-zero exit code throws. Exit code zero returns true, and so does a process that
            // is still running after the wait.
            if (netcmd.HasExited)
            {
                if (netcmd.ExitCode != 0)
                {
                    throw new Exception(String.Format(TextResources.MountingFailedExitCode, netcmd.ExitCode));
                }
                return true;
            }
            // Process has gone into background, assume everything goes well.
            return true;
        }

        /// <summary>
        /// LoggingStop passes wait=false, so it does not block. ReMountDrive waits so that it can
        /// remount straight away.
        /// </summary>
        private void UnmountDrive(string drivePath, bool wait)
        {
            var drive = this.GetDriveLetter(drivePath);
            var netcmd = Process.Start(new ProcessStartInfo("net.exe", string.Format("use {0}: /DELETE", drive)));
            if (wait)
                netcmd.WaitForExit(10000);
        }

        #region ILogExportPlugin

        /// <summary>
        /// Fixed name, unlike LogExportPluginBase.Name, which is taken from the configuration key.
        /// </summary>
        public string Name { get { return "FileOut"; } }

        public void LoggingStart()
        {

        }

        public void LoggingStop()
        {
            // LogPathForVault lies under LogPath, so this unmounts the drive that
            // ValidateConfiguration mounted.
            if (!string.IsNullOrEmpty(FileConfig.MountUNC))
                UnmountDrive(FileConfig.LogPathForVault, false);
        }

        public void StoreEvent(XElement node, Int64 eventID, DateTime eventTime, int userID)
        {
            string path;
            this.GetPathNameForEvent(node, eventID, eventTime, userID, out path);
            // SecureSave compares the whole text, including this declaration and the optional line
            // feed. Changing AddLineFeed therefore makes existing files differ, and they are
            // rewritten rather than skipped.
            string xml = @"<?xml version=""1.0"" encoding=""utf-8""?>" + node.ToString(SaveOptions.DisableFormatting);
            if (FileConfig.AddLineFeed)
            {
                xml += "\n";
            }
            Trace(new { eventID, MethodName = "StoreEvent", FilePath = path });
            SecureSave(eventID, xml, path, eventTime);
        }

        private void SecureSave(Int64 eventId, string text, string filename, DateTime fileTime)
        {
            // A successful write does not leave the loop. The next pass reads the file back and
            // returns when its content equals text, so each write is checked. Write errors other
            // than PathTooLongException are retried: attempts 1 and 2 continue, and a third
            // failure throws.
            for (var attempt = 1; attempt != 0; ++attempt)
            {

                if (LongPathFile.Exists(filename))
                {
                    try
                    {
                        var existData = default(string);
                        using (var existStream = new StreamReader(LongPathFile.Open(filename, FileMode.Open, FileAccess.Read)))
                        {
                            existData = existStream.ReadToEnd();
                        }
                        if (existData.CompareTo(text) == 0)
                        {
                            Trace(new { eventId, MethodName = "SecureSave", FilePath = filename, Info = "Already exists." });
                            return; // congrats, we already have the same audit event saved!
                        }
                    }
                    catch (Exception) { /* corrupt / cannot read ! let's try to overwrite it */ }
                }

                try
                {
                    using (var fout = new StreamWriter(LongPathFile.Open(filename, FileMode.Create, FileAccess.Write)))
                    {
                        fout.Write(text);
                    }
                    // File timestamps are set with plain System.IO only below 260 characters.
                    // Longer paths keep the time of the write. The event time is converted to
                    // local time first.
                    if (filename.Length < 260)
                    {
                        System.IO.File.SetCreationTime(filename, fileTime.ToLocalTime()); // not so important, nobody cares much...
                        System.IO.File.SetLastWriteTime(filename, fileTime.ToLocalTime()); // not so important, nobody cares much...
                    }
                    Trace(new { eventId, MethodName = "SecureSave", FilePath = filename, Info = "Write success" });
                }
                catch (PathTooLongException ex)
                {
                    Trace(new { eventId, MethodName = "SecureSave", FilePath = filename, Info = "PathTooLongException" }, ex);
                    // A path that is too long will not get shorter, so it is rethrown without a
                    // retry.
                    throw;
                }
                catch (Exception ex)
                {
                    if (attempt > 2)
                    {
                        Trace(new { eventId, MethodName = "SecureSave", FilePath = filename, Info = "Retry attempts exceeded", retry = attempt }, ex);
                        throw; // fail when too many locks. not our problem anymore... 
                    }
                    Trace(new { eventId, MethodName = "SecureSave", FilePath = filename, Info = "Save failed", retry = attempt }, ex);
                    continue; // some kind of IO error, we retry.
                }
            }
        }
        #endregion


        /// <summary>
        /// Returns a path for the given event by its time.
        /// </summary>
        private void GetPathNameForEvent(XElement node, Int64 eventID, DateTime eventTime, int userID, out string filepath)
        {
            // The folder comes from GetPath, which also creates it. The file name comes from
            // LogExporterUtil.GetFilename.
            string path = this.GetPath(eventTime, eventID);
            string relativeName = Plugins.Common.LogExporterUtil.GetFilename(node, eventID, userID);

            filepath = Path.Combine(path, relativeName);
        }

        private string GetPath(DateTime time, Int64 eventID)
        {
            // Used when ValidateConfiguration has not set the value. It relies on the vaultGuid
            // stored by Start.
            if (String.IsNullOrEmpty(FileConfig.LogPathForVault))
            {
                FileConfig.LogPathForVault = System.IO.Path.Combine(FileConfig.LogPath, vaultGuid);
            }

            // The date folders and the id group folder come from LogExporterUtil.
            string path = Path.Combine(FileConfig.LogPathForVault, Path.Combine(Plugins.Common.LogExporterUtil.GetPathSegmentsForEvent(time, eventID, (int)FileConfig.MaxPerFolder)));
            // Folders are created on demand, so the first event in a new date or id group creates
            // that folder.
            if (!LongPathDirectory.Exists(path))
            {
                // Create path.
                this.CreateDirectoryTree(path);
            }

            return path;
        }

        private string CheckLogTargetSpace()
        {
            string root = null;
            try
            {
                // The first 200 characters still begin with the same root, so the root found is
                // the same.
                if (FileConfig.LogPath.Length > 200) // potential error in Directory.GetDirectoryRoot(), if path is too long.
                    root = Directory.GetDirectoryRoot(FileConfig.LogPath.Substring(0, 200));
                else
                 root = Directory.GetDirectoryRoot(FileConfig.LogPath);
            }
            catch (Exception)
            {
                return String.Format(TextResources.PathNotValid, FileConfig.LogPath);
            }

            string msgText;
            // Space on UNC roots is not measured; a message about the share is always returned.
            if (root.StartsWith(@"\\"))
            {
                return String.Format(TextResources.UNCPathSpace, root);
            }
            else
            {
                DriveInfo dl = new DriveInfo(root);
                try
                {
                    // The threshold is 100,000,000 bytes. The message shows whole mebibytes, so
                    // 52,428,800 free bytes show as 50.
                    if (dl.AvailableFreeSpace < 100000000)
                    {
                        msgText = String.Format(TextResources.AvailableSpace, dl.Name, (dl.AvailableFreeSpace / 1024 / 1024));
                        return msgText;
                    }
                }
                catch (Exception)
                {
                    return String.Format(TextResources.PathNotValid, root);
                }
            }
            // Null means no warning, which Start and ValidateConfiguration both treat as fine.
            return null;
        }

        /// <summary>
        /// Creates a directory tree for the given path/file.
        /// </summary>
        /// <param name="path"></param>
        private void CreateDirectoryTree(string path)
        {
            // Works backwards from the full path. A fragment shorter than 240 characters is
            // created with Directory.CreateDirectory, which also creates its parents, and the walk
            // stops there. Longer fragments that do not exist yet are queued and the walk moves up
            // to the previous backslash. The queued fragments are then created from shortest to
            // longest with LongPathDirectory. For example, for a 250-character path whose parent
            // has 230 characters, the parent is created first and then the full path.
            var fixPath = path.Replace("/", "\\");
            var createDirectories = new List<string>();
            int end = fixPath.Length;

            // The walk also stops when no backslash is left, since LastIndexOf then returns -1,
            // and at very short roots such as D:\.
            while (end > 4)
            {
                string pathFragment = fixPath.Substring(0, end);

                if (end < 240) // short paths are created directly, long paths fragment by fragment below
                {
                    Directory.CreateDirectory(pathFragment);
                    break;
                }

                if (LongPathDirectory.Exists(pathFragment))
                {
                    break;
                }

                createDirectories.Insert(0, pathFragment);              // some more directories to create
                end = fixPath.LastIndexOf('\\', end - 1);               // next boundary within path
            }

            foreach (var createDirectory in createDirectories)
            {
                LongPathDirectory.Create(createDirectory);
            }
        }
    }

    /// <summary>
    /// IEqualityComparer for removing duplicates based on type and id.
    /// </summary>
    internal class IObjIDEqualityComparer : IEqualityComparer<ObjFilter>
    {
        public bool Equals(ObjFilter a, ObjFilter b)
        {
            // Two filters are duplicates when they have the same Type and ID, whatever their other
            // fields.
            return a.Type == b.Type && a.ID == b.ID;
        }

        public int GetHashCode(ObjFilter bx)
        {
            // Equal pairs always give the same XOR value, so the hash stays consistent with
            // Equals. Swapped pairs such as (1,2) and (2,1) collide.
            return (bx.Type ^ bx.ID).GetHashCode();
        }

    }
}
