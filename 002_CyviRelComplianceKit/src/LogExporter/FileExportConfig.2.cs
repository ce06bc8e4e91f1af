/*
 * Holds the serialized log export settings. DirectoryBrowser divides a starting ID by MaxPerFolder
 * to pick the ID folder, so 25000 / 10000 gives group 2.
 */
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.AdminConfigurations;
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.LogExporter
{
	[DataContract()]
	public class FileExportConfig
	{
		[DataMember]
		[Description("Path to store the event log events even after the event have been succesfully exported.")]
		public string LogPath { get; set; }

		/// <summary>
		/// This field is not a DataMember, so it stays out of serialization. FileAccessPlugin's
		/// constructor sets it to LogPath combined with the vault GUID.
		/// </summary>
		[NonSerialized]
		internal string LogPathForVault;

		/// <summary>
		/// Max files in each folder. Defaulf 10000.
		/// </summary>
		[DataMember]
		[DefaultValue((uint)10000)]
		[Description("Defines after how many events a new folder structure is created.")]
		public uint MaxPerFolder { get; set; } = 10000;

		[DataMember]
		[DefaultValue((uint)3)]
		[Editor(typeof(MultiserverOnlySetting), typeof(MultiserverOnlySetting))]
		[Description("Number of failed export attempts before server server advances failed export to next log record. We are not expecting failure, but to prevent log export halt to do not wait indefinitely if failure is occured.")]
		public uint SkipAfterFailure { get; set; } = 3;

	}
}
