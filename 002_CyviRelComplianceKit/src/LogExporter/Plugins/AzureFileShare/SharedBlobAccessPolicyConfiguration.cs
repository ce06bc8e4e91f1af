namespace CyviRel.ComplianceKit.LogExporter.Plugins.AzureFileShare
{
	using System.Runtime.Serialization;

	using CyviRel.VAF.Configuration;

	using Microsoft.Azure.Storage.Blob;

	/// <summary>
	/// Represents a single shared policy for a single blob container.
	/// </summary>
	[DataContract]
	[JsonConfEditor(
		Label = "$$LogExporter_cSharedAccessPolicyConfiguration_pName_Label",
		HelpTextResourceId = "LogExporter_cSharedAccessPolicyConfiguration_pName_HelpText",
		NameMember = nameof(Name))]
	public class SharedBlobAccessPolicyConfiguration : SharedAccessPolicyConfiguration
	{
		/// <summary>
		/// The permissions of The shared access policy.
		/// </summary>
		[JsonConfEditor(
			Label = "$$LogExporter_cSharedAccessPolicyConfiguration_pPermissions_Label",
			HelpTextResourceId = "LogExporter_cSharedAccessPolicyConfiguration_pPermissions_HelpText")]
		[DataMember(Order = 1)]
		public SharedAccessBlobPermissions Permissions { get; set; }
	}
}
