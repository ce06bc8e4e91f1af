using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.VAF.Common;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Configuration;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.Training
{
	/// <summary>
	/// A training object.
	/// </summary>
	public class TrainingItem
		: TrainingObject<TrainingItemDefinition>
	{
		private HashSet<TrainingRule> rules;
		private HashSet<Learner> learners;
		private HashSet<TrainingRecord> records;
		private HashSet<TrainingEvent> events;

		/// <summary>
		/// Rules that apply to this item.
		/// </summary>
		public HashSet<TrainingRule> Rules
		{
			get
			{
				if ( rules == null )
				{
					LoadRules();
				}
				return rules;
			}
		}

		/// <summary>
		/// Learners who are required by the rules.
		/// </summary>
		public HashSet<Learner> Learners
		{
			get
			{
				if ( learners == null )
				{
					LoadLearners();
				}
				return learners;
			}
		}

		/// <summary>
		/// Records that apply to this item.
		/// </summary>
		public override HashSet<TrainingRecord> Records
		{
			get
			{
				if ( records == null )
				{
					LoadRecords();
				}
				return records;
			}
		}

		/// <summary>
		/// Events that apply to this item.
		/// </summary>
		public HashSet<TrainingEvent> Events
		{
			get
			{
				if ( events == null )
				{
					LoadEvents();
				}
				return events;
			}
		}

		/// <summary>
		/// Item Workflow
		/// </summary>
		public TrainingWorkflowDefinition WorkflowDef
		{
			get
			{
				// Throws when no configured workflow definition resolves to the item's record
				// workflow, because First finds no match.
				return Conf.Workflows.First( wfDef => ExtensionMethods.ResolveID( Vault, typeof( Workflow ), wfDef.Workflow ) == Def.RecordWorkflow.Resolve( Vault, typeof( Workflow ), false ) );
			}
		}

		/// <summary>
		/// Does anything require updating for this object?
		/// </summary>
		/// <returns></returns>
		public override bool UpdateNeeded()
		{
			AssertInitialized();
			var changes = new ObjVerChanges( ObjVerEx );
			// Only a change to the Current property makes the item need an update.
			return changes.HasChanged( Def.Current );
		}

		/// <summary>
		/// Tests whether the state of the object prevents it from being deleted.
		/// </summary>
		public override void AssertDeletable()
		{
			if ( Current )
			{
				// A current item with no rules, records or events can still be deleted.
				if ( Rules.Any() || Records.Any() || Events.Any() )
				{
					base.AssertDeletable();
				}
			}
		}

		/// <summary>
		/// Update this item.
		/// </summary>
		/// <param name="workShift"></param>
		public override void Update( TrainingWorkShift workShift )
		{
			if ( workShift == null )
			{
				throw new ArgumentNullException( "workShift" );
			}
			AssertInitialized();
			UpdateRecords( workShift );
		}

		/// <summary>
		/// Updates the records.
		/// </summary>
		/// <param name="workShift"></param>
		public void UpdateRecords( TrainingWorkShift workShift )
		{
			if ( workShift == null )
			{
				throw new ArgumentNullException( "workShift" );
			}
			// Set up context for debugging.
			if ( workShift.TrainingObject == null )
			{
				// An existing trace subject is kept, so an outer caller's context is not
				// overwritten.
				workShift.TrainingObject = this;
			}
			workShift.ExistingRecords = Records.Count;
			workShift.Items           = 1;
			workShift.Rules           = Rules.Count;
			workShift.SetTraceContext( this, "Resolving Records To Update/Create/Clean" );

			// Keep a list of records that should no longer be relevant.
			var notRequired = new HashSet<TrainingRecord>( Records );
			// When the item is not current, no learners are resolved and all its records end up
			// marked not required.
			if ( Current )
			{
				workShift.SetTraceContext( this, "Processing rules." );


				// Create a dictionary of learners to the rules that require it.
				var learners = new Dictionary<Learner, List<TrainingRule>>();
				foreach ( var rule in Rules )
				{
					if ( !rule.Current )
					{
						workShift.Trace( rule, "Not current." );
						continue;
					}
					workShift.SetTraceContext( rule, "Resolving learners" );

					// A learner required by several rules gets one entry holding all of those
					// rules, so one job is queued per learner, not per rule.
					foreach ( var learner in rule.Learners )
					{
						if ( !learner.Current )
						{
							workShift.Trace( learner, "Not current." );
							continue;
						}
						workShift.Trace( learner, "Required." );
						List<TrainingRule> ruleList;
						if ( learners.TryGetValue( learner, out ruleList ) )
						{
							ruleList.Add( rule );
						}
						else
						{
							learners[learner] = new List<TrainingRule>() { rule };
						}
					}
					workShift.CloseTraceContext();
				}
				workShift.CloseTraceContext();
				workShift.Learners = learners.Count;
				workShift.SetTraceContext( this, "Updating/Creating required learner records." );
				// Get the learners we already have.
				var foundRecords = TrainingRecord.IndexPreferredNonExpiredRecordsByLearner( Records );
				// For each learner, update their record, create a record or cache
				foreach ( var learnerKeyValuePair in learners )
				{
					TrainingRecord record;
					if ( !foundRecords.TryGetValue( learnerKeyValuePair.Key, out record ) )
					{
						// A null record makes the job create a new record instead of updating one.
						record = null;
					}
					var requireJob = new RequireRecordJob()
					                 {
						                 Item     = this,
						                 Learner  = learnerKeyValuePair.Key,
						                 Rules    = learnerKeyValuePair.Value,
						                 Record   = record,
						                 Requeue = learnerKeyValuePair.Key,
					                 };
					workShift.QueueRecordWork( requireJob );

					if ( record != null )
					{
						notRequired.Remove( record );
						workShift.Trace( learnerKeyValuePair.Key, "Existing record found. Update scheduled." );
					}
					else
					{
						workShift.Trace( learnerKeyValuePair.Key, "No record found. Creation scheduled." );
					}
				}
				workShift.CloseTraceContext();
			}
			else
			{
				workShift.Trace( this, "Not current." );
			}
			// Clean up any left-behind records.
			workShift.SetTraceContext( this, "Cleaning not-required records." );
			foreach ( var record in notRequired )
			{
				workShift.QueueRecordWork( new SetRecordNotRequiredJob()
				                           {
					                           Record  = record,
					                           Requeue = record.Learner,
				                           } );
				workShift.Trace( record, "Not required. Update scheduled." );
			}
			workShift.CloseTraceContext();
			// Closes the context opened before the cleanup and the one opened at the start of this
			// method.
			workShift.CloseTraceContext();
		}

		/// <summary>
		/// Gets the best non-complete record that corresponds for this learner.
		/// </summary>
		/// <param name="learner"></param>
		/// <returns></returns>
		public TrainingRecord GetBestIncompleteLearnerRecord( Learner learner )
		{
			var result = default( TrainingRecord );
			foreach ( var record in Records )
			{
				// Records whose learner is null never match.
				if ( record.Learner?.Equals( learner ) == true )
				{
					if ( !record.Complete )
					{
						// Among several incomplete records, PreferOver decides which one wins;
						// null is returned when the learner has none.
						if ( result == null || record.PreferOver( result ) )
						{
							result = record;
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Gets all events pertaining to the learner.
		/// </summary>
		/// <param name="learner"></param>
		/// <returns></returns>
		public IEnumerable<TrainingEvent> GetLearnerEvents( Learner learner )
		{
			return Events.Where( e => e.Current && e.Learners.Contains( learner ) );
		}

		private void LoadRules()
		{
			rules = LoadIndirectTrainingObjects<TrainingRule>( Conf.GetRuleClasses( Vault ) );
		}

		private void LoadLearners()
		{
			// Unlike UpdateRecords, learners here are not filtered by their own Current flag.
			learners = new HashSet<Learner>(
				Rules
				.Where( r => r.Current )
				.SelectMany( r => r.Learners, ( r, l ) => l ) );
		}

		private void LoadRecords()
		{
			records = LoadIndirectTrainingObjects<TrainingRecord>( Conf.GetRecordClasses( Vault ) );
		}

		private void LoadEvents()
		{
			events = LoadIndirectTrainingObjects<TrainingEvent>( Conf.GetEventClasses( Vault ) );
		}
	}
}
