using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Runtime.Serialization;
using CyviRel.VAF;
using CyviRel.VAF.Configuration;
using CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit
{
    /// <summary>
    /// The license configuration manager used to validate and initialize licenses for the M-Files Vault Application Framework
    /// and the ComplianceKit Server application.
    /// </summary>
    public class CKLicenseManager : LicenseManagerBase<CKLicense>
    {

        /// <summary>
        /// Initializes the license manager to validate licenses for the M-Files Vault Application Framework
        /// and the ComplianceKit Server application.
        /// </summary>
        public CKLicenseManager()
        {
            // Keys for the license.
            var licDecoder = new LicenseDecoder(LicenseDecoder.EncMode.TwoKey);
            // The decoder is assigned before its keys are read, so both keys below must load
            // before the base class uses it to validate a licence.
            this.Decoder = licDecoder;

            // To prevent users working with a really old version of the application, let's add a date when this version of the application was compiled.
            // This way we can check that they have a maintenance license that covers this build.
            this.ApplicationBuildDate = new DateTime(
                2026 /* Year */, 
                07 /* Month */, 
                01 /* Date */);

            // Read in our keys for decrypting the license.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("CyviRel.ComplianceKit.Properties.CyviRelCKMainLicensePublic.xml"))
            {
                // GetManifestResourceStream returns null when the resource name does not match,
                // and the reader then throws, so the constructor fails if the embedded main key is
                // renamed.
                using (StreamReader reader = new StreamReader(s))
                    licDecoder.MainKey = reader.ReadToEnd();
            }
            // TwoKey mode needs both keys; this second embedded resource supplies the alternate
            // key, and its name must match the resource exactly, as with the main key.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("CyviRel.ComplianceKit.Properties.CyviRelCK2ndLicensePrivate.xml"))
            {
                using (StreamReader reader = new StreamReader(s))
                    licDecoder.AltKey = reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Returns a string representation of the licensing information.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The base text comes first and the licence credits follow it, each on its own line.
            var sb = new StringBuilder();
            // base.ToString() is expected to carry the licence content summary produced by the
            // licence type.
            sb.AppendLine(base.ToString());
            sb.AppendLine(TextResources.LicenseCredits);
            return sb.ToString();
        }
    }

    /// <summary>
    /// ComplianceKit License Content.
    /// </summary>
    [DataContract]
    public class CKLicense : LicenseContentBase
    {

        /// <summary>
        /// Return a string that represents the license.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // An empty licence yields a single line; every other section below is only written
            // when a licence is installed.
            var sb = new StringBuilder();
            if (this.IsEmpty)
            {
                sb.AppendLine(/* not translatable */ @"License is required but not installed.");
            }
            else
            {

                // Blank description and licensee are skipped rather than printed as empty lines.
                if (!string.IsNullOrWhiteSpace(this.Description))
                    sb.AppendLine(this.Description);

                if (!string.IsNullOrWhiteSpace(this.LicensedTo))
                    sb.AppendLine(/* not translatable */ "Licensed to:\u00A0" + this.LicensedTo);

                sb.AppendLine();

                // Errors are listed before infos, and each non-empty group ends with a blank line
                // so the groups stay visually separate.
                if (this.Errors.Any())
                {
                    this.Errors.ForEach((e) => sb.AppendLine(e));
                    sb.AppendLine();
                }

                if (this.Infos.Any())
                {
                    this.Infos.ForEach((i) => sb.AppendLine(i));
                    sb.AppendLine();
                }

                // Information about expire.
                sb.AppendLine(string.Format(
                    /* not translatable */ @"License expires: {0}",
                        this.licenseExpireDateTime.Year == 9999
                        ? /* not translatable */ @"License does not expire."
                        : this.LicenseExpireDate));
                // Information about maintenance subscription.
                if (this.maintenanceExpireDateTime.Year != 9999
                    && !string.IsNullOrWhiteSpace(this.MaintenanceExpireDate))
                    sb.AppendLine(string.Format(
                        /* not translatable */ @"Maintenance subscription expires: {0}",
                        this.MaintenanceExpireDate));

                // Blank lines split the output into expiry, server, vault, module and user
                // sections.
                sb.AppendLine();

                // Information about the required M-Files server.
                sb.AppendLine(string.Format(
                        /* not translatable */ @"Required M-Files server serial number: {0}",
                        string.IsNullOrWhiteSpace(this.CyviRelSerialNumber)
                        ? /* not translatable */ @"Any serial number."
                        : this.CyviRelSerialNumber));

                // An empty serial number prints as "Any serial number.", so a blank value does not
                // restrict the server.
                sb.AppendLine();

                // Information about licensed vaults.
                if (this.Vaults != null && this.Vaults.Any())
                    sb.AppendLine(string.Format(
                        /* not translatable */ "Valid for {0} identified vault(s).",
                        this.Vaults.Count));

                // The vault line is left out entirely when Vaults is null or empty, but this
                // separator is always written.
                sb.AppendLine();

                // Information about enabled modules.
                var modulesInfo = this.Modules != null && this.Modules.Any()
                    ? "\r\n - " + string.Join("\r\n - ", Modules)
                    : /* not translatable */ "All Modules";
                // A null or empty module list prints "All Modules"; otherwise each module goes on
                // its own " - " line, e.g. two modules give two indented lines.
                sb.AppendLine(/* not translatable */ "Enabled Modules: " + modulesInfo);

                sb.AppendLine();

                // Information about users.
                var userInfoTemplate = /* not translatable */ "{0}: {1}";
                // A count of -1 or less is left out of the output; zero and above are printed, so
                // 0 shows as a limit of zero.
                if (this.NamedUsers > -1)
                    sb.AppendLine(string.Format(
                        userInfoTemplate,
                        /* not translatable */ "Maximum number of named user licenses",
                        this.NamedUsers));
                if (this.ConcurrentUsers > -1)
                    sb.AppendLine(string.Format(
                        userInfoTemplate,
                        /* not translatable */ "Maximum number of concurrent licenses",
                        this.ConcurrentUsers));
                if (this.ReadOnlyUsers > -1)
                    sb.AppendLine(string.Format(
                        userInfoTemplate,
                        /* not translatable */ "Maximum number of read-only licenses",
                        this.ReadOnlyUsers));
            }

            
            // The text always ends with a line break, because every branch finishes with
            // AppendLine.
            return sb.ToString();
        }

        /// <summary>
        /// A simple description of what licensing this object represents,
        /// e.g. "Advanced Search Function module".
        /// </summary>
        public string Header
        {
            get; set;
        }
    }
}
