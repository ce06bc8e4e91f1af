using System.Linq;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using CyviRel.VAF.Common;
using CyviRel.ComplianceKit.Resources;
using CyviRel.ComplianceKit.Common;

namespace CyviRel.ComplianceKit.Training
{
	/// <summary>
	/// A definition of an item.
	/// </summary>
	[DataContract( Namespace = "" )]
	public class TrainingItemDefinition
		: TrainingObjectDefinition
	{
		/// <summary>
		/// Class of the record for this item.
		/// </summary>
		[DataMember( Order = 7 )]
		[MFClass]
		[JsonConfEditor( HelpTextResourceId = "Training_cTrainingItemDefinition_pRecordClass", Label = "Record Class" )]
		public MFIdentifier RecordClass { get; set; }

		/// <summary>
		/// Workflow of the record for this item.
		/// </summary>
		[DataMember( Order = 8 )]
		[MFWorkflow]
		[JsonConfEditor( HelpTextResourceId = "Training_cTrainingItemDefinition_pRecordWorkflow", Label = "Record Workflow" )]
		public MFIdentifier RecordWorkflow { get; set; }

		/// <summary>
		/// Tests whether the definition is valid. If not invokes callback to append text to the error report.
		/// </summary>
		/// <param name="v"></param>
		/// <param name="config"></param>
		/// <param name="validationResult"> </param>
		/// <param name="validatePropertyDefArray"></param>
		/// <param name="validatePropertyDefType"></param>
		public override bool IsValid( Vault v, IConfiguration config, ValidationResultBase validationResult, bool validatePropertyDefArray = true, bool validatePropertyDefType = true )
		{
			bool isValid = base.IsValid( v, config, validationResult, validatePropertyDefArray );

			var trainingConfig = config as TrainingConfiguration;
			// Fails only when workflows are configured and none of them is the record workflow;
			// with no workflows configured this check is skipped.
			if ( trainingConfig != null &&
			     !trainingConfig.Workflows.IsNullOrEmpty() &&
			     trainingConfig.Workflows.TrueForAll( x => (x != null && x.Workflow != null) && (x.Workflow.ID != RecordWorkflow.ID) ) )
			{
				isValid = false;
				// An unresolved workflow (ID -1) is shown by its text form, since it cannot be
				// looked up by name.
				validationResult.ReportCustomFailure( config, MFMetadataStructureItem.MFMetadataStructureItemWorkflow, RecordWorkflow, string.Format( TextResources.Training_cTrainingItemDefinition_pRecordWorkflow_ValidationFailed, RecordWorkflow.ID == -1 ? RecordWorkflow.ToString() : v.WorkflowOperations.GetWorkflowForClient( RecordWorkflow.ID ).Name ), true );
			}

			// trainingConfig is used here without the null check made above, so this part assumes
			// a TrainingConfiguration was passed.
			if ( !RecordClass.IsNullOrUnresolved() && !Class.IsNullOrUnresolved() )
			{
				// A record class with no matching record definition is reported as a failure but
				// does not set isValid to false.
				var hasRecord = trainingConfig.Records.Any( r => r.GetClasses( v ).Contains( RecordClass ) == true );

				if ( hasRecord == false )
				{
					var itemClassName = v.ClassOperations.GetObjectClass( Class.ID );
					var propDefName   = $"Items/{itemClassName.Name}/Record Class";
					var objClassName  = v.ClassOperations.GetObjectClass( RecordClass.ID );
					var recordNotEntered = string.Format( TextResources.Training_ValidateRecordClassHasMatchingRecordDef, objClassName.Name );
					validationResult.ReportCustomFailure( config, MFMetadataStructureItem.MFMetadataStructureItemClass, propDefName, recordNotEntered, true );
				}
			}

			return isValid;
		}
	}
}
