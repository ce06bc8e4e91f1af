using System.Linq;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.Training
{
	/// <summary>
	/// Configuration for Training.
	/// </summary>
	[DataContract( Namespace = "" )]
	public class TrainingConfiguration : ComplianceKitBasicConfiguration
	{
		/// <summary>
		/// The rate at which record updating status is saved to the database.
		/// </summary>
		[DataMember( Order = 4 )]
		[JsonConfIntegerEditor( DefaultValue = 15, Min = 1, Max = 60, Hidden = true, HelpTextResourceId = "The rate at which record updating status is saved to the database.", Label = "Status Flush Interval in Seconds" )]
		public int StatusFlushIntervalSeconds { get; set; } = 15;

		/// <summary>
		/// Maximum number of concurrent workers that can be calculating or updating records.
		/// </summary>
		[DataMember( Order = 6 )]
		[JsonConfIntegerEditor( DefaultValue = 16, Min = 1, Max = 64, Hidden = true, Label = "Maximum Parallel Record Update Operations",
		                        HelpText   = "The maximum number of record update operations that can be queued or active at a time." )]
		public int MaxParallelRecordUpdateOperations { get; set; } = 16;

		/// <summary>
		/// Default values.
		/// </summary>
		public TrainingConfiguration()
		{
			// Defaults are set here and not by initializers, so a freshly constructed
			// configuration has every list non-null and the editor defaults in place.
			RecordUpdateQueueIntervalSeconds      = 60;
			MinRecordUpdateMetricRetentionMinutes = 1;
			RequeueFaultedTrainingObjectMinutes   = 720;
			MaximumPollingIntervalInSeconds       = 30;
			Items               = new System.Collections.Generic.List<TrainingItemDefinition>();
			Learners            = new System.Collections.Generic.List<LearnerDefinition>();
			Groups              = new System.Collections.Generic.List<TrainingGroupDefinition>();
			Records             = new System.Collections.Generic.List<TrainingRecordDefinition>();
			Rules               = new System.Collections.Generic.List<TrainingRuleDefinition>();
			Events              = new System.Collections.Generic.List<TrainingEventDefinition>();
			Workflows           = new System.Collections.Generic.List<TrainingWorkflowDefinition>();
			Memberships         = new System.Collections.Generic.List<TrainingMembershipDefinition>();
			MatchCriteria       = new System.Collections.Generic.List<MFIdentifier>();
		}

		/// <summary>
		/// How often to perform polling, in seconds.
		/// </summary>
		[DataMember( Order = 3 )]
		[JsonConfIntegerEditor( DefaultValue = 30, Min = 1, Label = "$$MSM_MaxPollingIntervalInSeconds_Label", HelpTextResourceId = "MSM_MaxPollingIntervalInSeconds_HelpText" )]
		public int MaximumPollingIntervalInSeconds { get; set; }

		/// <summary>
		/// How often to queue up recalculation of record statuses, in seconds.
		/// </summary>
		[DataMember( Order = 4 )]
		[JsonConfIntegerEditor( Hidden = true, DefaultValue = 60, Min = 0, HelpTextResourceId = "Training_pRecordUpdateQueueIntervalSeconds", Label = "Record Update Queue Interval Seconds" )]
		[System.Obsolete( "This configuration setting is not used in multi-server mode." )]
		public int RecordUpdateQueueIntervalSeconds { get; set; }

		/// <summary>
		/// How often to requeue failed work for status calculation, in minutes.
		/// </summary>
		[DataMember( Order = 5 )]
		[JsonConfIntegerEditor( DefaultValue = 720, Min = 0, Max = 1440, HelpTextResourceId = "Training_pRequeueFaultedTrainingObjectMinutes", Label = "Requeue Faulted Training Object Minutes" )]
		public int RequeueFaultedTrainingObjectMinutes { get; set; }

		/// <summary>
		/// How long to store metric data.
		/// </summary>
		[DataMember( Order = 6 )]
		[JsonConfIntegerEditor( DefaultValue = 1, Hidden = true, Min = 0 )]
		public int MinRecordUpdateMetricRetentionMinutes { get; set; }

		/// <summary>
		/// Configuration for items.
		/// </summary>
		[DataMember( Order = 7 )]
		[JsonConfEditor( HelpTextResourceId = "Training_pItems", ChildName = "Item" )]
		public System.Collections.Generic.List<TrainingItemDefinition> Items { get; set; }

		/// <summary>
		/// Configuration for learners.
		/// </summary>
		[DataMember( Order = 8 )]
		[JsonConfEditor( HelpTextResourceId = "Training_pLearners" )]
		public System.Collections.Generic.List<LearnerDefinition> Learners { get; set; }

		/// <summary>
		/// Configuration for rules.
		/// </summary>
		[DataMember( Order = 9 )]
		[JsonConfEditor( HelpTextResourceId = "Training_pRules" )]
		public System.Collections.Generic.List<TrainingRuleDefinition> Rules { get; set; }

		/// <summary>
		/// Match criteria for Learner objects.
		/// </summary>
		[DataMember( Order = 10 )]
		[MFPropertyDef( AllowEmpty = true )]
		[JsonConfEditor( HelpTextResourceId = "Training_pMatchCriteria", Label = "Match Criteria" )]
		public System.Collections.Generic.List<MFIdentifier> MatchCriteria { get; set; }

		/// <summary>
		/// Configuration for groups.
		/// </summary>
		[DataMember( Order = 11 )]
		[JsonConfEditor( HelpTextResourceId = "Training_pGroups", ChildName = "Group" )]
		public System.Collections.Generic.List<TrainingGroupDefinition> Groups { get; set; }

		/// <summary>
		/// Configuration for memberships.
		/// </summary>
		[DataMember( Order = 12 )]
		[JsonConfEditor( HelpTextResourceId = "Training_pMemberships", ChildName = "Membership" )]
		public System.Collections.Generic.List<TrainingMembershipDefinition> Memberships { get; set; }

		/// <summary>
		/// Configuration for records.
		/// </summary>
		[DataMember( Order = 13 )]
		[JsonConfEditor( HelpTextResourceId = "Training_pRecords", ChildName = "Record" )]
		public System.Collections.Generic.List<TrainingRecordDefinition> Records { get; set; }

		/// <summary>
		/// Configuration for events.
		/// </summary>
		[DataMember( Order = 14 )]
		[JsonConfEditor( HelpTextResourceId = "Training_pEvents", ChildName = "Event" )]
		public System.Collections.Generic.List<TrainingEventDefinition> Events { get; set; }

		/// <summary>
		/// Configuration for workflows.
		/// </summary>
		[DataMember( Order = 15 )]
		[JsonConfEditor( HelpTextResourceId = "Training_pWorkflows", ChildName = "Workflow" )]
		public System.Collections.Generic.List<TrainingWorkflowDefinition> Workflows { get; set; }

		/// <summary>
		/// Gets the IDs of classes configured as learner classes.
		/// </summary>
		/// <param name="vault"></param>
		/// <returns></returns>
		public int[] GetLearnerClasses( Vault vault )
		{
			// Each accessor flattens the classes of every definition of its kind; duplicates are
			// kept, and an empty definition list gives an empty array.
			return Learners.SelectMany( l => l.GetClasses( vault ), ( l, i ) => i ).ToArray();
		}

		/// <summary>
		/// Gets the IDs of classes configured as rule classes.
		/// </summary>
		/// <param name="vault"></param>
		/// <returns></returns>
		public int[] GetRuleClasses( Vault vault )
		{
			return Rules.SelectMany( r => r.GetClasses( vault ), ( r, i ) => i ).ToArray();
		}

		/// <summary>
		/// Gets the IDs of classes configured as group classes.
		/// </summary>
		/// <param name="vault"></param>
		/// <returns></returns>
		public int[] GetGroupClasses( Vault vault )
		{
			return Groups.SelectMany( g => g.GetClasses( vault ), ( g, i ) => i ).ToArray();
		}

		/// <summary>
		/// Gets the IDs of classes configured as record classes.
		/// </summary>
		/// <param name="vault"></param>
		/// <returns></returns>
		public int[] GetRecordClasses( Vault vault )
		{
			return Records.SelectMany( r => r.GetClasses( vault ), ( r, i ) => i ).ToArray();
		}

		/// <summary>
		/// Gets the IDs of classes configured as membership classes.
		/// </summary>
		/// <param name="vault"></param>
		/// <returns></returns>
		public int[] GetMemberClasses( Vault vault )
		{
			return Memberships.SelectMany( m => m.GetClasses( vault ), ( m, i ) => i ).ToArray();
		}

		/// <summary>
		/// Gets the IDs of classes configured as event classes.
		/// </summary>
		/// <param name="vault"></param>
		/// <returns></returns>
		public int[] GetEventClasses( Vault vault )
		{
			return Events.SelectMany( e => e.GetClasses( vault ), ( e, i ) => i ).ToArray();
		}
	}
}
