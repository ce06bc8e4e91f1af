/*
 * Names the XML attributes, element names and XPath expressions used to read exported event log
 * entries.
 */
namespace CyviRel.ComplianceKit.LogExporter.Common
{
    using System;

    public static class XmlTexts
    {
        public static class Attribute
        {
            public const string ID = "id";

            public const string LoginAccount = "loginaccount";

            public const string CustomEventType = "customeventtype";
        }

        public static class Node
        {
            /// <summary>
            /// ID appears both here and as an attribute name, and both are spelled id, so element
            /// and attribute lookups use the same text.
            /// </summary>
            public const string Event = "event";
            public const string ID = "id";
            public const string ObjType = "objtype";
            public const string ObjID = "objid";
            public const string Version = "version";
            public const string CausedByUser = "causedbyuser";
            public const string Category = "category";
            public const string Timestamp = "timestamp";
            public const string Type = "type";
            public const string EventFilters = "eventfilters";
        }

        /// <summary>
        /// These paths have no leading slash, so each is evaluated relative to the node it is
        /// applied to. For example, data/objectversion/title steps through data, then
        /// objectversion, then title.
        /// </summary>
        public static class XPath
        {
            public const string ObjVerNode = "data/objectversion/objver";
            public const string ObjVerTitle = "data/objectversion/title";
            public const string CustomEventNode = "data/customevent";
        }
    }
}
