using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.Training
{
	/// <summary>
	/// Definition for a membership object.
	/// </summary>
	[DataContract( Namespace = "" )]
	public class TrainingMembershipDefinition
		: TrainingObjectDefinition
	{
	}
}
