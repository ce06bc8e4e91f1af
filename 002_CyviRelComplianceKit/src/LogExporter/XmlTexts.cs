/*
 * Holds the element names, attribute names and relative XPath strings used to read and write audit
 * event XML, so code that produces it and code that reads it spell them the same way.
 */
using System;



namespace CyviRel.ComplianceKit.LogExporter
{
	/// <summary>
	/// Class for textual constants
	/// </summary>
	public static class XmlTexts
	{
		#region Attributes

		/// <summary>
		/// Attributes
		/// </summary>
		public static class Attribute
		{
			/// <summary>
			/// Same text as Node.ID; the one to use depends on whether the id is read as an
			/// attribute or as a child element.
			/// </summary>
			public const string ID = "id";
			public const string LoginAccount = "loginaccount";
            public const string CustomEventType = "customeventtype";
		}

		#endregion


        #region Nodes

        public static class Node
        {
            public const string Event = "event";
            public const string ID          = "id";
            public const string ObjType     = "objtype";
            public const string ObjID       = "objid";
            public const string Version     = "version";
            public const string CausedByUser = "causedbyuser";
            public const string Category    = "category";
            public const string Timestamp   = "timestamp";
            public const string Type = "type";
            public const string EventFilters = "eventfilters";
        }

        #endregion


        #region XPath

        public static class XPath
        {
            /// <summary>
            /// These paths have no leading slash, so they resolve from the element they are
            /// evaluated against and reach into its data child.
            /// </summary>
            public const string ObjVerNode = "data/objectversion/objver";
            public const string ObjVerTitle = "data/objectversion/title";
            public const string CustomEventNode = "data/customevent";
        }

        #endregion
    }
}
