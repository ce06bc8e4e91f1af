using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.Training
{
	/// <summary>
	/// A group definition.
	/// </summary>
	[DataContract( Namespace = "" )]
	public class TrainingGroupDefinition
		: TrainingObjectDefinition
	{
	}
}
