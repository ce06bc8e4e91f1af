/*
 * Base for types that wrap a vault object version. Identifiers, string forms and placeholder
 * expansion all come from the wrapped ObjVerEx. The identifier properties all read through ObjVer,
 * which a subclass may override.
 */
using CyviRel.VAF.Common;
using CyviRel.VAF.Placeholders;
using CyviRelAPI;
using System;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
    public abstract class NotificationObjectWrapper
    {
        /// <summary>
        /// Only the public constructor sets this. The protected constructor leaves it null, and
        /// then a subclass must override ObjVer, while Title falls back to fixed text.
        /// </summary>
        protected virtual ObjVerEx ObjVerEx { get; }
        public virtual ObjVer ObjVer => ObjVerEx.ObjVer;
        public ObjID ObjId => ObjVer.ObjID;
        public int Type => ObjVer.Type;
        public int Id => ObjVer.ID;
        public int Version => ObjVer.Version;
        public virtual string Title => ObjVerEx?.Title ?? "(title unavailable)";

        public NotificationObjectWrapper(ObjVerEx objVerEx)
        {
            if (objVerEx == null) throw new ArgumentNullException(nameof(objVerEx));
            ObjVerEx = objVerEx;
        }

        protected NotificationObjectWrapper()
        {
        }

        public string ObjIdString()
        {
            return MFUtils.ObjIDString(ObjId);
        }

        public string ObjVerString()
        {
            return MFUtils.ObjVerString(ObjVer);
        }

        public virtual void EnsureLoaded()
        {
            // Does nothing when no object is wrapped.
            ObjVerEx?.EnsureLoaded();
        }

        public virtual ExpandedPlaceholderTemplate Expand(PlaceholderTemplate template, ObjVerExReadCache objVerCache = null)
        {
            // The template's placeholders are resolved against the wrapped object, and the read
            // cache is optional.
            return template.Expand(ObjVerEx, objVerCache);
        }

        public virtual ExpandedPlaceholderTemplate Expand(Vault vault, string text, PlaceholderTemplateSettings settings, ObjVerExReadCache objVerCache = null)
        {
            var placeholderTemplate = new PlaceholderTemplate(vault, text, settings);
            return Expand(placeholderTemplate, objVerCache);
        }

        public virtual string ExpandText(Vault vault, string text, PlaceholderTemplateSettings settings, ObjVerExReadCache objVerCache)
        {
            // Blank or whitespace text returns an empty string without building a template.
            if (string.IsNullOrWhiteSpace(text)) return "";
            return Expand(vault, text, settings, objVerCache).Text;
        }

        public override string ToString()
        {
            return ObjVerString();
        }

        public string ToString(bool humanReadable)
        {
            ToString();
            if (humanReadable)
            {
                // Reads ObjVerEx.Title directly and returns text in the form objver: title.
                return ObjVerString() + ": " + ObjVerEx.Title;
            }
            return ObjVerString();
        }
    }
}
