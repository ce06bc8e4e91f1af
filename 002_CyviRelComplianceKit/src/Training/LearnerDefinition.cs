using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.Training
{
	/// <summary>
	/// A learner definition.
	/// </summary>
	[DataContract( Namespace = "" )]
	public class LearnerDefinition
		: TrainingObjectDefinition
	{
	}
}
