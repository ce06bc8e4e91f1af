namespace CyviRel.ComplianceKit.LogExporter.Plugins.AzureFileShare
{
	using System.Runtime.Serialization;

	using CyviRel.VAF.Configuration;

	using Microsoft.Azure.Storage.File;

	/// <summary>
	/// Represents a single shared policy for Azure File Share service.
	/// </summary>
	[DataContract]
	[JsonConfEditor(
		Label = "$$LogExporter_cSharedAccessPolicyConfiguration_Label",
		HelpTextResourceId = "LogExporter_cSharedAccessPolicyConfiguration_HelpText",
		NameMember = nameof(Name))]
	public class SharedFileAccessPolicyConfiguration : SharedAccessPolicyConfiguration
	{
		/// <summary>
		/// The permissions of The shared access policy.
		/// </summary>
		[JsonConfEditor(
			Label = "$$LogExporter_cSharedAccessPolicyConfiguration_pPermissions_Label",
			HelpTextResourceId = "LogExporter_cSharedAccessPolicyConfiguration_pPermissions_HelpText")]
		[DataMember(Order = 1)]
		public SharedAccessFilePermissions Permissions { get; set; }
	}
}
