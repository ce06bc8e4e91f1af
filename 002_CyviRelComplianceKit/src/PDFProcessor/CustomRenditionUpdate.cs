/*
 * Updates an existing object with a file as a custom rendition of a processed object. The
 * rendition's name is built from its format string when the activity runs, not when it is
 * constructed.
 */
using System;
using System.Collections.Generic;
using CyviRel.VAF;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Domain.ConfigurationStorage;
using CyviRel.VAF.Configuration.Logging;
using CyviRel.VAF.Core;
using CyviRelAPI;


namespace CyviRel.ComplianceKit.PDFProcessor
{
	/// <summary>
	/// Activity to update a custom rendition object for an object.
	/// </summary>
    public class CustomRenditionUpdate : ReportUpdate
	{
		public String RenditionKey { get; }
		public String NameFormat { get; }

		/// <summary>
		/// The exact-version and caller-only visibility settings come from the rendition item. Its
		/// key and name format are kept for Execute.
		/// </summary>
		public CustomRenditionUpdate(AutoTempFile filePath, ObjVerEx processingInstruction, ComboRenditionItem rendition, ObjVerEx existingObject, ObjVerEx propertySource = null, String propertyCopy = null)
			: base(filePath, null, processingInstruction, rendition.ExactVersion, rendition.VisibleOnlyToCaller, existingObject, propertySource, propertyCopy)
		{
			this.RenditionKey = rendition.Key;
			this.NameFormat = rendition.NameFormat;
		}

		public override IEnumerable<ObjVerEx> Execute(int originalUser, ObjVerEx objVerEx)
		{
			// The base receives a null title, so the title is built here: the rendition key fills
			// {0} and the object's title fills {1}. For example, "{1} ({0})" with key "Summary"
			// and title "Plan" gives "Plan (Summary)".
			this.Title = string.Format(this.NameFormat, RenditionKey, objVerEx.Title);
			yield return this.UpdateWithProperties(originalUser, objVerEx, null);
		}
    }
}
