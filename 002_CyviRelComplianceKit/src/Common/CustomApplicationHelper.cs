namespace CyviRel.ComplianceKit.Common
{
    using CyviRel.VAF.Common;
    using CyviRelAPI;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Xml;

    /// <summary>
    /// Contains helper methdos for handling Custom Applications.
    /// </summary>
    class CustomApplicationHelper
    {
        /// <summary>
        /// Gets installed custom application. 
        /// (but not necessarily enabled) 
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="appID">Custom application ID.</param>
        /// <param name="masterAppID">Master application ID.</param>
        /// <returns></returns>
        /// <remarks>
        /// When <see cref="MFCustomApplicationType.MFCustomApplicationTypeIncompatibleApplication"/> 
        /// is returned, the application is not installed in the vault.
        /// </remarks>
        public static CustomApplication GetInstalledApplication(Vault vault, string appID, string masterAppID = null)
        {
            if (vault == null)
                throw new ArgumentNullException(nameof(vault));

            // Throws FormatException when the ID is not a valid GUID string.
            Guid appIDGuid = new Guid(appID);
            Guid? masterAppIDGuid = null;

            // A blank master ID means any master application is accepted.
            if (!string.IsNullOrWhiteSpace(masterAppID))
                masterAppIDGuid = new Guid(masterAppID);

            return GetInstalledApplication(vault, appIDGuid, masterAppIDGuid);
        }

        public static CustomApplication GetInstalledApplication(Vault vault, Guid appID, Guid? masterAppID = null)
        {
            if (vault == null)
                throw new ArgumentNullException(nameof(vault));

            CustomApplication customApplication = null;

            try
            {
                // The "D" format gives a hyphenated GUID without braces.
                customApplication = vault.CustomApplicationManagementOperations.GetCustomApplication(appID.ToString("D"));
            }
            catch (Exception e)
            {
                // Only the not-found error means the application isn't installed; every other
                // error propagates.
                if (!e.IsCyviRelNotFoundError())
                    throw;
            }

            // An application installed under a different master application is reported as not
            // installed.
            if (customApplication != null && masterAppID.HasValue && masterAppID != new Guid(customApplication.MasterApplication))
                customApplication = null;

            return customApplication;
        }

        /// <summary>
        /// Gets custom application state. 
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="appID">Custom application ID.</param>
        /// <param name="masterAppID">Master application ID.</param>
        /// <param name="enabledApps">Optional (just speed optimization) 
        ///  pass result of vault.CustomApplicationManagementOperations.GetCustomApplications(). </param>
        /// <returns></returns>
        public static CustomApplicationState GetApplicationState(Vault vault, Guid appID, Guid? masterAppID = null, CustomApplications enabledApps = null)
        {
            // The list of applications is treated as the enabled ones; a match there returns
            // Enabled before the installed lookup.
            if (enabledApps == null)
                enabledApps = vault.CustomApplicationManagementOperations.GetCustomApplications();

            foreach (CustomApplication app in enabledApps)
            {
                if (appID == new Guid(app.ID))
                {
                    if (!masterAppID.HasValue || (masterAppID == new Guid(app.MasterApplication)))
                        return CustomApplicationState.Enabled;
                }
            }

            try
            {
                CustomApplication installedApp = GetInstalledApplication(vault, appID, masterAppID);

                if (installedApp != null)
                {
                    // An installed but incompatible application is reported as disabled.
                    if (installedApp.ApplicationType == MFCustomApplicationType.MFCustomApplicationTypeIncompatibleApplication)
                        return CustomApplicationState.Disabled;

                    return CustomApplicationState.Installed;
                }
            }
            catch (Exception e) 
            {
                if (!e.IsCyviRelNotFoundError())
                    throw;
            }

            return CustomApplicationState.NotInstalled;
        }

        /// <summary>
        /// Gets information for applications that can be installed.
        /// </summary>
        /// <param name="path">Directory where to search for .mfappx files.</param>
        /// <returns>Application package information.</returns>
        public static IEnumerable<ApplicationPackageInfo> GetApplicationPackages(string path)
        {
            // Only the given folder is searched, not its subfolders; files are opened lazily as
            // the result is enumerated.
            var pkgFiles = Directory.EnumerateFiles(path, "*.mfappx", SearchOption.TopDirectoryOnly);

            foreach (string pkgFile in pkgFiles)
            {
                yield return
                    ExtractPackageInfo(pkgFile);
            }
        }

        /// <summary>
        /// Reads GUID value and name for application package.
        /// </summary>
        /// <param name="appPath">Application file path.</param>
        /// <returns></returns>
        public static ApplicationPackageInfo ExtractPackageInfo(string appPath)
        {
            using (var zip = ZipFile.Open(appPath, ZipArchiveMode.Read))
            {
                // Throws InvalidOperationException when the package has no AppDef.xml; the name
                // match ignores case.
                using (var appdefStream = zip.Entries.First(n => string.Compare(n.Name, "AppDef.xml", true) == 0).Open())
                {
                    var appdef = new XmlDocument();
                    // No resolver, so external entities and DTDs in the package's XML are not
                    // fetched.
                    appdef.XmlResolver = null;
                    appdef.Load(appdefStream);

                    return new ApplicationPackageInfo()
                    {
                        Path = appPath,
                        Guid = ReadAppdefValue(appdef, "/application/guid"),
                        Name = ReadAppdefValue(appdef, "/application/name")
                    };
                }
            }
        }

        /// <summary>
        /// Read AppDef.xml value.
        /// </summary>
        /// <param name="xml">XML document.</param>
        /// <param name="path">XML path to read.</param>
        /// <returns>XML value in selected path.</returns>
        private static string ReadAppdefValue(XmlDocument xml, string path)
        {
            XmlNode node = xml.SelectSingleNode(path);

            // A missing element gives null rather than an exception.
            if (node != null)
                return node.InnerText;

            return null;
        }
    }

    public class ApplicationPackageInfo
    {
        public string Path
        {
            get;
            set;
        }

        public string Guid
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }
    }   
}
