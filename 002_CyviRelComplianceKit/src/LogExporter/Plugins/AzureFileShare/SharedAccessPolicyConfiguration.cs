namespace CyviRel.ComplianceKit.LogExporter.Plugins.AzureFileShare
{
	using System.Runtime.Serialization;

	using CyviRel.VAF.Configuration;
	
	/// <summary>
	/// Represents a policy that is valid for certain period to execute certain blob container operations.
	/// </summary>
	[DataContract]
	[JsonConfEditor(
		Label = "$$LogExporter_cSharedAccessPolicyConfiguration_Label",
		HelpTextResourceId = "LogExporter_cSharedAccessPolicyConfiguration_HelpText",
		NameMember = nameof(Name))]
	public abstract class SharedAccessPolicyConfiguration : RetentionPolicyConfiguration
	{
		/// <summary>
		/// The name of the shared access policy that is created or removed on SharedAccessPolicyName service.
		/// </summary>
		[JsonConfEditor(
			Label = "$$LogExporter_cSharedAccessPolicyConfiguration_pName_Label",
			HelpTextResourceId = "LogExporter_cSharedAccessPolicyConfiguration_pName_HelpText")]
		[DataMember(Order = 0)]
		public override string Name { get; set; }
	}
}
