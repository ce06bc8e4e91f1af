using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CyviRelAPI;
using CyviRel.ComplianceKit.LogExporter.Plugins.Common;


namespace CyviRel.ComplianceKit.LogExporter.Common
{
	[DataContract]
	[Serializable()]
	public class JobStatusData
	{
		public JobStatusData()
		{
		}

		public void Server(IDRange range)
		{
			// This copies the values into the existing ServerRange and does not replace the
			// object. The range must not be null.
			ServerRange.MinID = range.MinID;
			ServerRange.MaxID = range.MaxID;
		}

		#region Auto Properties
		[DataMember]
		public Int64 Unexported { get; set; }

		[DataMember]
		public DateTime? TimeOfLastSuccess { get; set; }

		[DataMember]
		public List<ErrorInfo> Errors { get; set; }

		[DataMember]
		public IDRangeClass ServerRange { get; set; } = new IDRangeClass();

		[DataMember]
		public IDRangeClass ActiveRange { get; set; } = new IDRangeClass();
		#endregion

		public void AddError(ILogExportPlugin plugin, Int64 id, Exception ex)
		{
			var now = DateTime.UtcNow;
			if (Errors == null) Errors = new List<ErrorInfo>();

			string pluginName = plugin?.Name ?? "none";
			// Errors are grouped by plugin name and event id, so a repeated failure updates its
			// entry instead of adding a new one. A null plugin is stored as "none".
			var ei = Errors.Find(e => e.plugin == pluginName && e.id == id);
			if (ei != null)
			{
				ei.ex = ex;
				ei.time = now;
				ei.count++;
			}
			else
			{
				Errors.Add(new ErrorInfo { time = now, plugin = pluginName, id = id, ex = ex });
			}
		}
		/// <summary>
		/// Clears the Specific Error from the List and sets the Success time.
		/// </summary>
		/// <param name="plugin"></param>
		/// <param name="id"></param>
		public void SetSuccess(ILogExportPlugin plugin, Int64 id)
		{
			string pluginName = plugin?.Name ?? "none";
			// Only the errors for this plugin and event id are cleared. The success time is
			// updated even when no error list exists.
			Errors?.RemoveAll(e => e.plugin == pluginName && e.id == id);
			TimeOfLastSuccess = DateTime.UtcNow;
		}

		/// <summary>
		/// Error from Plugins. This errors are set to summary
		/// </summary>
		/// <param name="ex">Plugin Exception</param>
		public void AddError(PluginException ex)
		{
			// Records the inner exception, not the wrapping PluginException.
			AddError(ex.Plugin, ex.EventID, ex.InnerException);
		}

		/// <summary>
		/// Lastes Errors, sorted by Error time
		/// </summary>
		/// <returns>List of errors sorted by time. null at none</returns>
		public IEnumerable<ErrorInfo> LatestErrors()
		{
			return Errors?.OrderByDescending(e => e.time);
		}
	}
}
