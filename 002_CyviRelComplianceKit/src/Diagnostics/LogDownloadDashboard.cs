/*
 * Lets an administrator pick and download the application's .log files from the server as one zip
 * archive. The constructor resolves a log root directory once from process environment variables
 * and builds two commands: one opens a modal HTML dashboard, the other zips the chosen files. The
 * dashboard lists every .log file under the root along with the vault server attachments and a
 * command source. It sends the chosen relative paths back as input parameters of the download
 * command. Both command methods and the file listing throw when no root was resolved, so
 * ValidLogPath tells callers whether the feature can work.
 */
using CyviRel.VAF;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.Domain.Dashboards;
using CyviRel.VAF.Configuration.Interfaces;
using CyviRel.VAF.Configuration.Interfaces.Domain;
using CyviRel.VAF.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Contexts;
using System.Runtime.Serialization;
using System.Security;
using Newtonsoft.Json;
using CyviRel.ComplianceKit.Resources;
using CyviRelAPI;
using CyviRel.VAF.Common;
using System.Text.RegularExpressions;

namespace CyviRel.ComplianceKit.Diagnostics
{
    public class LogDownloadDashboard
    {
        /// <summary>
        /// Absolute log root, or null when neither environment variable gave a usable path. It is
        /// set once in the constructor and never refreshed, so later changes to the environment are
        /// not seen.
        /// </summary>
        private string rootPath;

        /// <summary>
        /// Manifest resource name of the HTML template. It must match the embedded resource's
        /// namespace-qualified name, or GetManifestResourceStream finds nothing.
        /// </summary>
        private const string DashboardResourceId = 
            "CyviRel.ComplianceKit.Diagnostics.DefaultLogDownloadDashboard.html";

        private const string DebugResourcePath =
            @"C:\GIT\ck\src\Diagnostics\DefaultLogDownloadDashboard.html";

        /// <summary>
        /// Both commands are built in the constructor and handed out by GetCommands. The download
        /// command's ID is also used to find its input parameters and to create the source the
        /// dashboard calls.
        /// </summary>
        private CustomDomainCommand showDashboardCmd;
        private CustomDomainCommand downloadLogsCmd;

        /// <summary>
        /// Yields the dashboard command first, then the download command. The context is not
        /// consulted, so every caller is offered the same pair.
        /// </summary>
        public IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context)
        {
            yield return showDashboardCmd;
            yield return downloadLogsCmd;
        }

        /// <summary>
        /// True only when a root was resolved. Each command method throws otherwise, so a host can
        /// check this before offering them.
        /// </summary>
        public bool ValidLogPath => !string.IsNullOrWhiteSpace(rootPath);

        public LogDownloadDashboard(Vault vault)
        {
            // If a log directory override path is available, use this extended path to resolve the root path for logs.
            rootPath = ResolveRootLogPath(vault);
             
            // Only this command gets a location, a domain menu entry, so it is the one the
            // administrator sees. The download command has none and is reached through the source
            // embedded in the dashboard data.
            showDashboardCmd = new CustomDomainCommand()
            {
                ID = "__ShowSelectLogDownloadDashboard",
                DisplayName = TextResources.LoggingNode_DownloadLogsCommand_Label,
                Execute = ShowLogSelectionDashboard,
                Locations = new List<ICommandLocation>()
                {
                    new DomainMenuCommandLocation(0, null, false)
                }
            };

            downloadLogsCmd = new CustomDomainCommand()
            {
                ID = "__DownloadSelectedLogs",
                Execute = DownloadLogs
            };
        }

        /// <summary>
        /// Uses MFAPPLOGDIRROOT as is when it is set. Otherwise MFAPPLOGDIR must be an absolute
        /// path shaped like ...\Applogs\&lt;app GUID&gt;\&lt;server GUID&gt;\&lt;number&gt;\ for
        /// this application and the current vault server attachment, and two levels are then
        /// removed. Example: D:\Logs\Applogs\AAA\BBB\3\ becomes D:\Logs\Applogs\AAA, so the root
        /// spans every server folder and numbered instance under the application. Any other value
        /// yields null.
        /// </summary>
        public static string ResolveRootLogPath(Vault vault)
        {
            // Only the process-level variable is read, not the user or machine one.
            var environmentDir = Environment.GetEnvironmentVariable("MFAPPLOGDIRROOT", EnvironmentVariableTarget.Process);
            if (!string.IsNullOrWhiteSpace(environmentDir))
                return environmentDir;

            // Both GUIDs are formatted as upper-case hyphenated text because the pattern is
            // matched case-sensitively. The pattern ends in a backslash, so the variable must
            // carry a trailing separator to match.
            environmentDir = Environment.GetEnvironmentVariable("MFAPPLOGDIR", EnvironmentVariableTarget.Process);
            // Check if the assigned app log path matches the app's standard directory path.
            if (!string.IsNullOrWhiteSpace(environmentDir) && Path.IsPathRooted(environmentDir))
            {
                // Convert application GUID to a standard format.
                var applicationGuid = ApplicationDefinition.Guid
                    .ToString("D").ToUpper();

                // Convert vault server ID to a standard format.
                var vaultServerGuid = Guid
                    .Parse(vault.GetVaultServerAttachments().GetCurrent().ServerID)
                    .ToString("D")
                    .ToUpper();

                // Generate a regex for matching the vault log path.
                Regex dirPattern = new Regex(@"\\Applogs\\" +
                    applicationGuid + @"\\" + vaultServerGuid + @"\\\d+\\$");

                // Test the log path to see if it matches the expected format of an app log path.
                if (dirPattern.IsMatch(environmentDir))
                    return Path.GetFullPath(Path.Combine(environmentDir, @"..\.."));
            }

            // The log directory was not set to a compatible path.
            return null;
        }

        /// <summary>
        /// Zips the files named in the command's input parameters, or every listed .log file when
        /// none were named, and asks the client to save the archive. A single name that resolves
        /// outside the root, lacks the .log extension or does not exist aborts the whole download
        /// with FileNotFoundException instead of skipping that entry.
        /// </summary>
        private void DownloadLogs(IConfigurationRequestContext context, ClientOperations clientOps)
        {
            // The directory path is not supported.
            if (string.IsNullOrWhiteSpace(rootPath))
                throw new Exception(TextResources.LogDownloadDashboard_NotSupported_Error);

            // Get the list of chosen log files to download.
            var ctx = (CyviRel.VAF.AdminConfigurations.EventHandlerRequestContext)context;
            // Parameters after the command's own ID are the relative paths picked in the
            // dashboard. If the ID is absent, FindIndex returns -1 and Skip(0) takes every
            // parameter.
            var cmdInputStart = ctx.Environment.InputParams.FindIndex(a => a == this.downloadLogsCmd.ID);
            var files = ctx.Environment.InputParams.Skip(cmdInputStart + 1).ToArray();

            // An empty selection means all files under the root.
            if (files.Length == 0)
                files = ResolveLogFiles().Select(f => f.RelativePath).ToArray();

            // Reached only when the root holds no .log files at all.
            if (files.Length == 0)
                throw new FileNotFoundException();


            string base64Zip = null;
            List<string> zipContent = new List<string>();
            long totalSize = 0;
            // The trailing separator stops a sibling such as D:\Logs\App2\x.log from passing the
            // prefix test for the root D:\Logs\App.
            var rootPrefix = rootPath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;

            using (var zipStream = new MemoryStream())
            {

                // leaveOpen is true because disposing the archive writes the zip central directory
                // into the stream. The memory stream must still be readable after that for the
                // Base64 step.
                using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
                {
                    foreach (var file in files)
                    {
                        // Load the absolute path of the file.
                        var fullPath = Path.GetFullPath(Path.Combine(rootPath, file));

                        // This is required to ensure 'Zip Slip' vulnerability is not exploitable.
                        // https://security.snyk.io/research/zip-slip-vulnerability
                        if (!fullPath.StartsWith(rootPrefix) || 
                            (Path.GetExtension(fullPath).ToLower() != ".log") ||
                            !File.Exists(fullPath))
                        {
                            throw new FileNotFoundException();
                        }

                        // Create an entry for the archive.
                        ZipArchiveEntry fileEntry = archive.CreateEntry(file, CompressionLevel.Optimal);
                        // FileShare.ReadWrite lets a file be read while another process still
                        // holds it open for writing. Entries use the relative path as given, so
                        // the zip keeps the folder layout beneath the root.
                        using (var fileStream = File.Open(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (Stream zipEntryStream = fileEntry.Open())
                        { 
                            // Copy the file into the body of the entry.
                            fileStream.CopyTo(zipEntryStream);
                            var size = fileStream.Length;
                            zipContent.Add($"{file}: {size} bytes");
                            totalSize += size;
                        }
                    }
                }

                // Runs after the archive has been disposed, so the central directory is already
                // written. GetBuffer avoids a copy, and passing Length leaves out the buffer's
                // unused capacity.
                base64Zip = Convert.ToBase64String(zipStream.GetBuffer(), 0, (int)zipStream.Length);
            }

          

            // Specify the data to download.
            clientOps.Directives.Add(
                new ClientDirective.PromptDownloadFile()
                {
                    Name = $"{ctx.Vault.Name}_CK_Logs_{DateTime.UtcNow.ToString("yyyyMMdd_HHmmss")}Z.zip",
                    Content = base64Zip,
                    Base64Encoded = true,
                    Filters = "Zip files (*.zip)|*.zip",
                }
            );
        }

        /// <summary>
        /// Lists every log file and renders the embedded HTML template as a modal dashboard. When
        /// there are no files it shows a message and returns without a dashboard.
        /// </summary>
        private void ShowLogSelectionDashboard(IConfigurationRequestContext context, ClientOperations clientOps)
        {
            // The directory path is not supported.
            if (string.IsNullOrWhiteSpace(rootPath))
                throw new Exception(TextResources.LogDownloadDashboard_NotSupported_Error);

            // Generate a list of content for the dashboard.
            var logFiles = ResolveLogFiles();

            if (logFiles.Count == 0)
            {
                clientOps.ShowMessage(TextResources.LogDownloadDashboard_NoFilesToDownload_Error);
                return;
            }

            // Build the dashboard data.
            string dashboardContent = null;

            if (dashboardContent == null)
            {
                // Reads the template from the assembly's embedded resources. The template carries
                // a %DATA% placeholder for the JSON built below.
                using (var resStream = Assembly
                    .GetExecutingAssembly()
                    .GetManifestResourceStream(LogDownloadDashboard.DashboardResourceId))

                using (var resStreamReader = new StreamReader(resStream))
                    dashboardContent = resStreamReader.ReadToEnd();
            }

            // Json.NET honors the DataContract names, so the template sees camelCase keys such as
            // logFiles, attachments, source and text. Attachments gives each vault server
            // attachment's ID and whether it is the current one. Source is created for the
            // download command so the page can call it with the chosen paths.
            var dataJson = JsonConvert.SerializeObject(new DashboardData()
            {
                LogFiles = logFiles,
                Attachments = context.Vault.GetVaultServerAttachments().Cast<IVaultServerAttachment>().Select(a => new ServerInfo
                {
                    ServerId= a.ServerID,
                    IsCurrent = a.IsCurrent
                }),
                Source = clientOps.Manager.CreateCommandMethodSource(clientOps.DefaultNodeLocation, downloadLogsCmd.ID).Source
            });

            // Update the dashboard content with the serialized status data.
            var dashboardInnerContent = dashboardContent.Replace("%DATA%", dataJson);

            // The JSON has been inserted verbatim in place of %DATA%, so the template decides how
            // the page reads it.
            clientOps.Directives.Add(
                new ClientDirective.ShowModalDashboard()
                {
                    Content = dashboardInnerContent
                }
            );
        }

        /// <summary>
        /// Searches all subfolders. Relative paths are built by stripping the root prefix and the
        /// surrounding separators, so they can be combined back with the root in DownloadLogs.
        /// </summary>
        public List<LogFileInfo> ResolveLogFiles()
        {
            // The directory path is not supported.
            if (string.IsNullOrWhiteSpace(rootPath))
                throw new Exception(TextResources.LogDownloadDashboard_NotSupported_Error);

            // The search is recursive, so files in every server and instance folder below the root
            // are listed.
            var logFilePaths = Directory.GetFiles(rootPath, "*.log", SearchOption.AllDirectories);
            var logFiles = new List<LogFileInfo>();
            foreach (var file in logFilePaths)
            {
                var logFile = new FileInfo(file);
                // Refresh loads the file's current attributes before Length and the timestamps are
                // read.
                logFile.Refresh();
                // RelativePath strips the root and any leading or trailing separators. For
                // example, root D:\Logs\App and file D:\Logs\App\SRV\3\a.log give SRV\3\a.log,
                // which DownloadLogs later joins back onto the root.
                logFiles.Add(new LogFileInfo
                {
                    Size = logFile.Length,
                    RelativePath = file.Substring(rootPath.Length).Trim('\\', '/'),
                    Created = logFile.CreationTimeUtc,
                    Modified = logFile.LastWriteTimeUtc,
                });
            }
            return logFiles;
        }

        /// <summary>
        /// Payload serialized into the dashboard template. Text carries the localized labels along
        /// with the data, so the HTML needs no resource lookup of its own.
        /// </summary>
        [DataContract]
        public class DashboardData
        {
            [DataMember(Name = "logFiles")]
            public IEnumerable<LogFileInfo> LogFiles { get; set; }

            [DataMember(Name = "attachments")]
            public IEnumerable<ServerInfo> Attachments { get; set; }

            [DataMember(Name = "source")]
            public Source Source { get; set; }

            // Static dashboard texts are part of the server payload.
            [DataMember(Name = "text")]
            public Dictionary<string, string> Text { get; set; } = new Dictionary<string, string>()
            {
                { "title", TextResources.LogDownloadDashboard_Title },
                { "instructions", TextResources.LogDownloadDashboard_Instructions },
                { "quickSelect", TextResources.LogDownloadDashboard_QuickSelect_Label },
                { "selectAll", TextResources.LogDownloadDashboard_QuickSelect_All_Label },
                { "selectLastHour", TextResources.LogDownloadDashboard_QuickSelect_LastHour_Label },
                { "selectLast24Hours", TextResources.LogDownloadDashboard_QuickSelect_Last24Hours_Label },
                { "selectLastWeek", TextResources.LogDownloadDashboard_QuickSelect_LastWeek_Label },
                { "selectNone", TextResources.LogDownloadDashboard_QuickSelect_None_Label },
                { "cancel", TextResources.LogDownloadDashboard_CancelButton_Label },
                { "download", TextResources.LogDownloadDashboard_DownloadButton_Label },
                { "fileSize", TextResources.LogDownloadDashboard_FileSize_Label },
                { "lastModified", TextResources.LogDownloadDashboard_LastModified_Label },
                { "serverInstance", TextResources.LogDownloadDashboard_ServerInstance_Label },
                { "connectedServers", TextResources.LogDownloadDashboard_AttachedServers_Header },
                { "disconnectedServers", TextResources.LogDownloadDashboard_PreviousServers_Header },
                { "activeServer", TextResources.LogDownloadDashboard_ActiveServer_Label },
                { "noFilesSelected", TextResources.LogDownloadDashboard_NoFilesSelected_Error }
            };
        }

        /// <summary>
        /// One entry per listed file. Both times are UTC values taken from the file system.
        /// </summary>
        [DataContract]
        public class LogFileInfo
        {
            [DataMember(Name = "relativePath")]
            public string RelativePath { get; set; }

            [DataMember(Name = "size")]
            public long Size { get; set; }

            [DataMember(Name = "created")]
            public DateTime Created { get; set; }

            [DataMember(Name = "modified")]
            public DateTime Modified { get; set; }
        }

        /// <summary>
        /// One vault server attachment. IsCurrent is copied from the attachment's own flag.
        /// </summary>
        [DataContract]
        public class ServerInfo
        {
            [DataMember(Name = "serverId")]
            public string ServerId { get; set; }

            [DataMember(Name = "isCurrent")]
            public bool IsCurrent { get; set; }
        }
    }
}
