/*
 * Holds the settings that control how related objects are walked when property XML is built, read
 * from a configuration object version. AssignFromObject reads each depth and list only when its
 * property definition is resolved and the object has a non-null value; otherwise that member keeps
 * its previous value. Each of the four property lists is parsed from a comma-separated string, and
 * every entry is resolved against the vault as a property definition. An unresolved entry throws
 * ApplicationException, which stops the assignment with earlier members already set.
 * StoreIntoVault and DontNeedAnyXml are always reassigned, while UsePdfTronForConcatenation is
 * never read from the object.
 */
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using static CyviRel.ComplianceKit.PDFProcessor.PDFProcessor;
using Res = CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.PDFProcessor
{
    /// <summary>
    /// A holder for XML process configuration.
    /// </summary>
    public class XMLProcessConfig
    {
        /// <summary>
        /// Process depth for directly and indirectly related objects.
        /// Filtered by lists of whitelisted and blacklisted properties.
        /// </summary>
        public int DirectProcessDepth { get; set; }
        /// <summary>
        /// Process depth for indirectly related objects.
        /// </summary>
        public int IndirectProcessDepth { get; set; }

        /// <summary>
        /// True, unless it has been explicitly set to false.
        /// </summary>
        public bool StoreIntoVault { get; set; }
        /// <summary>
        /// On null, no whitelist.
        /// </summary>
        public List<MFIdentifier> DirectWhitelistProperties { get; set; }
        /// <summary>
        /// On null, no blacklist.
        /// </summary>
        public List<MFIdentifier> DirectBlacklistProperties { get; set; }

        /// <summary>
        /// Stays null unless the indirect whitelist property has a value on the configuration
        /// object.
        /// </summary>
        public List<MFIdentifier> IndirectWhitelistProperties { get; set; }
        /// <summary>
        /// On null, no blacklist.
        /// </summary>
        public List<MFIdentifier> IndirectBlacklistProperties { get; set; }

        /// <summary>
        /// Set this to true, if you only need the file of the object without any extracted XML elements.
        /// Example: When transmitting existing PDF files with preceding or following joinder PDFs.
        /// </summary>
        public bool DontNeedAnyXml { get; set; }

        /// <summary>
        /// AssignFromObject never sets this, so it stays false unless a caller sets it.
        /// </summary>
        public bool UsePdfTronForConcatenation { get; set; }

        /// <summary>
        /// Assign a process configuration from object version.
        /// </summary>
        /// <param name="objVerEx"></param>
        public void AssignFromObject(ObjVerEx objVerEx)
        {
            // If the definition is unresolved or the value is null, the depth keeps its previous
            // value, which is 0 on a new instance.
            if (Properties.XMLDepthDirect.IsResolved)
            {
                var direct = objVerEx.GetProperty(Properties.XMLDepthDirect.ID);
                if (direct != null && !direct.Value.IsNULL())
                    DirectProcessDepth = (int)direct.Value.Value;
            }
            if (Properties.XMLDepthIndirect.IsResolved)
            {
                var indirect = objVerEx.GetProperty(Properties.XMLDepthIndirect.ID);
                if (indirect != null && !indirect.Value.IsNULL())
                    IndirectProcessDepth = (int)indirect.Value.Value;
            }

            if (Properties.XMLWhitelistDirect.IsResolved)
            {
                var whitelist = objVerEx.GetProperty(Properties.XMLWhitelistDirect.ID);
                if (whitelist != null && !whitelist.Value.IsNULL())
                {
                    DirectWhitelistProperties = new List<MFIdentifier>();

                    // Entries are not trimmed. For example, "A, B" yields "A" and " B", and each
                    // is resolved exactly as written.
                    foreach (string p in ((string)whitelist.Value.Value).Split(','))
                    {
                        var idf = new MFIdentifier(p);
                        // Resolve returns the identifier, which is assigned back; the Resolved
                        // flag of that returned value decides success.
                        idf = idf.Resolve(objVerEx.Vault, typeof(PropertyDef), false);
                        // The exception message names the raw entry. The list already assigned to
                        // the member keeps the entries added before the failure.
                        if (!idf.Resolved)
                            throw new ApplicationException(string.Format(Res.TextResources.WhitelistPropertyNotResolved, p));
                        DirectWhitelistProperties.Add(idf);
                    }
                }
            }
            if (Properties.XMLBlacklistDirect.IsResolved)
            {
                var blacklist = objVerEx.GetProperty(Properties.XMLBlacklistDirect.ID);
                if (blacklist != null && !blacklist.Value.IsNULL())
                {
                    // A new list replaces any earlier blacklist, so repeated calls do not merge
                    // values.
                    DirectBlacklistProperties = new List<MFIdentifier>();

                    foreach (string p in ((string)blacklist.Value.Value).Split(','))
                    {
                        var idf = new MFIdentifier(p);
                        idf = idf.Resolve(objVerEx.Vault, typeof(PropertyDef), false);
                        if (!idf.Resolved)
                            throw new ApplicationException(string.Format(Res.TextResources.BlacklistPropertyNotResolved, p));
                        DirectBlacklistProperties.Add(idf);
                    }
                }
            }

            if (Properties.XMLWhitelistIndirect.IsResolved)
            {
                var whitelistIndirect = objVerEx.GetProperty(Properties.XMLWhitelistIndirect.ID);
                if (whitelistIndirect != null && !whitelistIndirect.Value.IsNULL())
                {
                    // As with the direct lists, a value here replaces any earlier indirect
                    // whitelist rather than adding to it.
                    IndirectWhitelistProperties = new List<MFIdentifier>();

                    foreach (string p in ((string)whitelistIndirect.Value.Value).Split(','))
                    {
                        var idf = new MFIdentifier(p);
                        idf = idf.Resolve(objVerEx.Vault, typeof(PropertyDef), false);
                        if (!idf.Resolved)
                            throw new ApplicationException(string.Format(Res.TextResources.WhitelistPropertyNotResolved, p));
                        IndirectWhitelistProperties.Add(idf);
                    }
                }
            }
            if (Properties.XMLBlacklistIndirect.IsResolved)
            {
                var blacklistIndirect = objVerEx.GetProperty(Properties.XMLBlacklistIndirect.ID);
                if (blacklistIndirect != null && !blacklistIndirect.Value.IsNULL())
                {
                    // The indirect blacklist follows the same parse-and-resolve pattern, with the
                    // blacklist error message.
                    IndirectBlacklistProperties = new List<MFIdentifier>();

                    foreach (string p in ((string)blacklistIndirect.Value.Value).Split(','))
                    {
                        var idf = new MFIdentifier(p);
                        idf = idf.Resolve(objVerEx.Vault, typeof(PropertyDef), false);
                        if (!idf.Resolved)
                            throw new ApplicationException(string.Format(Res.TextResources.BlacklistPropertyNotResolved, p));
                        IndirectBlacklistProperties.Add(idf);
                    }
                }
            }

            // True by default: an unresolved definition, a missing property or a null value all
            // leave it true. Only an explicit false turns it off, which matches
            // ResolveOutputTarget.
            StoreIntoVault = true;
            if (Properties.StoreIntoVault.IsResolved)
            {
                var storeInVault = objVerEx.GetProperty(Properties.StoreIntoVault);
                if (storeInVault != null && !storeInVault.Value.IsNULL())
                    if (!(bool)storeInVault.Value.Value)
                        StoreIntoVault = false;
            }

            // This is always cleared, so a configuration read from an object always requests XML.
            // A caller that needs file-only output must set it afterwards.
            DontNeedAnyXml = false;
        }

        /// <summary>
        /// Only the direct lists are resolved here; null lists are skipped and the indirect lists
        /// are not touched. The return value of each Resolve call is discarded.
        /// </summary>
        public void Resolve(Vault vault)
        {
            if (DirectWhitelistProperties != null)
                foreach (var prop in DirectWhitelistProperties)
                    prop.Resolve(vault, typeof(PropertyDef), false);

            if (DirectBlacklistProperties != null)
                foreach (var prop in DirectBlacklistProperties)
                    prop.Resolve(vault, typeof(PropertyDef), false);
        }
    }
}
