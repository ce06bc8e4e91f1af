using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.ElectronicSignature
{
	/// <summary>
	/// Empty namespace keeps the serialized configuration element names unqualified.
	/// </summary>
	[DataContract(Namespace = "")]
	public class ElectronicSignatureConfiguration : ComplianceKitBasicConfiguration
	{
		public ElectronicSignatureConfiguration()
			: base()
		{
			// This stub is required in order to get the serialization to work.
		}
	}
}
