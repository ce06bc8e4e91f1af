using System;
using System.Linq;
using CyviRelAPI;
using CyviRel.ComplianceKit.LogExporter.Plugins.Common;

namespace CyviRel.ComplianceKit.LogExporter.Common
{
	/// <summary>
	/// One entry per plugin and event id pair, kept up to date by JobStatusData.AddError. The count
	/// starts at 0 when an entry is added, so it counts repeats after the first error.
	/// </summary>
	public class ErrorInfo
	{
		/// <summary>
		/// Last Time the error occured
		/// </summary>
		public DateTime time;

		/// <summary>
		/// Plugin where the Error occured
		/// </summary>
		public string plugin;

		/// <summary>
		/// Last event id where the error appeared
		/// </summary>
		public Int64 id;

		/// <summary>
		/// Exception object from the last error
		/// </summary>
		public Exception ex;

		/// <summary>
		/// number of events that caused this error.
		/// </summary>
		public Int32 count;
	}
}
