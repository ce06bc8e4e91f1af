using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.Training
{
	/// <summary>
	/// An event definition.
	/// </summary>
	[DataContract( Namespace = "" )]
	public class TrainingEventDefinition
		: TrainingObjectDefinition
	{
		/// <summary>
		/// The boolean property that marks the event as complete.
		/// </summary>
		[DataMember( Order = 7 )]
		[JsonConfEditor( HelpTextResourceId = "Training_cTrainingEventDefinition_pComplete" )]
		[MFPropertyDef( Datatypes = new[]
		                            {
			                            MFDataType.MFDatatypeBoolean,
		                            } )]
		public MFIdentifier Complete { get; set; }
	}
}
