using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using System;
using System.Linq;

namespace CyviRel.ComplianceKit.PeriodicTask
{
	/// <summary>
	/// Attaches recurring tasks to objects matched by creation rules and keeps each task's period
	/// start, period end and completion deadline in step with its interval and time unit.
	/// </summary>
	public class PeriodicTaskModule
		: CKBasicModule
	{
		public PeriodicTaskConfiguration Config => (PeriodicTaskConfiguration)Configuration;

		public override Type GetConfigType()
		{
			return typeof(PeriodicTaskConfiguration);
		}

		public override string GetConfigKey()
		{
			return "M-Files.ComplianceKit.PeriodicTask";
		}

		public override string GetModuleName()
		{
			return "Periodic Task";
		}

		public override string GetModuleDescription()
		{
			return TextResources.PeriodicTask_ModuleDescription;
		}

		public override void LoadConfiguration(Vault vault)
		{
			// Get the configuration from the configuration store.
			Configuration = ModuleManager.ConfigurationStorage.Load
				<PeriodicTaskConfiguration>(vault, this.GetConfigKey(), StorageKey);
		}

		public override void ValidateConfigurationSyntax(string configurationData)
		{
			ModuleManager.ConfigurationStorage.Deserialize
				<PeriodicTaskConfiguration>(configurationData);
		}

		public override void ValidateConfiguration(
			Vault vault,
			ValidationResultBase validationResult
		)
		{
			// Every check runs even after one fails, so the validation result collects all errors
			// rather than only the first.
			var hasErrors = false;

			// Check that the class configuration is valid
			if (!ModuleManager.MetadataStructureValidator.ValidateItem
				(vault, Configuration, Config, validationResult)
			)
			{
				hasErrors = true;
			}

			// Check configuration.
			if (!Config.Validate(vault, validationResult))
			{
				hasErrors = true;
			}

			// Validate constants used in FilterDefinitions.
			if (!ModuleManager.MetadataStructureValidator.ValidateItem
				(vault, Configuration, typeof(Constants), validationResult)
			)
			{
				hasErrors = true;
			}

			// Update the validity.
			Configuration.SetValidity(!hasErrors);
		}

		[EventHandler(
			MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize,
			FilterOptions = MFEventFilterOptions.None,
			Priority = -5
		)]
		[EventHandler(
			MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinal,
			FilterOptions = MFEventFilterOptions.None,
			Priority = -5
		)]
		public void HandlePeriodicTasks(CyviRel.VAF.Common.EventHandlerEnvironment env)
		{
			// Skip unsaved objects
			if (null == env.ObjVer)
			{
				// Returning early also skips the task-processing rules below, not only the
				// creation rules.
				return;
			}
			// Create periodic tasks
			foreach (var rule in Config.InitialTaskCreationRules)
			{
				// Check whether this task is monitoring objects with given classes
				if (!rule.TriggeringFilterConditions.IsNullOrEmpty()
					&& rule.TriggeringFilterConditions.IsMatch(env.ObjVerEx, false, env.CurrentUserID)
				)
				{
					// Check whether task is already attached
					if (!HasAttachedPeriodicTask(
						env.Vault,
						rule.Class.ID,
						env.ObjVer,
						rule.Workflow.IsNullOrUnresolved()
								? null
								: new int?(rule.Workflow.ID))
					)
					{
						// A task is created only when no undeleted task of the rule's class
						// already references this object with a matching workflow, so saving the
						// object again does not add duplicates.
						CreatePeriodicTask(env.Vault, env.ObjVerEx, rule);
					}
				}
			}

			// Update periodic task's properties
			TaskProcessingRule rules = null;
			// With no processing rules configured, rules stays null and every object reaching this
			// point has its dates recalculated with fixedPeriod false.
			if (!Config.TaskProcessingRules.IsNullOrEmpty())
			{
				rules = Config.TaskProcessingRules.Find(
					task =>
					{
						// Object type matches
						if (task.ObjType == (MFBuiltInObjectType)env.ObjVerEx.Type)
						{
							// Class doesn't matter
							if (task.Classes.IsNullOrEmpty()
								|| task.Classes.Exists(c => c.ID == env.ObjVerEx.Class)
							)
							{
								// Workflow doesn't matter
								return task.Workflow.IsNullOrUnresolved()
										|| task.Workflow.ID == env.ObjVerEx.Workflow;
							}
						}
						return false;
					}
				);
				// Processing rules are configured but none matches this object's type, class and
				// workflow, so it is not treated as a periodic task.
				if (rules == null)
				{
					// Not a periodic task
					return;
				}
			}

			var fixedPeriod = rules == null ? false : rules.FixedPeriod;
			var updateStart = false;
			// The state transition that led to this version; it is compared with both transition
			// lists below.
			var stateTransition = env.ObjVerEx.GetLookupID((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStateTransition);

			if (rules != null && !rules.CreateNewTaskTransitions.IsNullOrEmpty()
				&& rules.CreateNewTaskTransitions.Exists(st => st.ID == stateTransition)
			)
			{
				// The next task is built from a copy with the start date cleared, so its start is
				// worked out afresh from now or, for a fixed period, from this task's end date.
				var properties = MakeCopy(env.ObjVerEx, rules);
				UpdatePeriodicTaskProperties(env.Vault, properties, fixedPeriod, forceNewStartDate: false);
				env.Vault.ObjectOperations
					.CreateNewObjectEx((int)rules.ObjType, properties, null, false, true);
			}

			if (rules != null && !rules.ForcedRecalculateTransitions.IsNullOrEmpty()
				&& rules.ForcedRecalculateTransitions.Exists(st => st.ID == stateTransition)
			)
			{
				// A forced recalculation resets the start to today, or to the end date when the
				// period is fixed.
				updateStart = UpdatePeriodicTaskProperties(env.Vault, env.ObjVerEx.Properties, fixedPeriod,
					forceNewStartDate: true);
			}

			// An empty RecalculateStates list means dates are recalculated in every state.
			if (rules == null || rules.RecalculateStates.IsNullOrEmpty()
				|| rules.RecalculateStates.Exists(rs => rs.ID == env.ObjVerEx.State)
			)
			{
				var updateEnd = UpdatePeriodicTaskProperties(
					env.Vault,
					env.ObjVerEx.Properties,
					fixedPeriod,
					forceNewStartDate: false
				);
				// OR keeps a change flagged by the forced recalculation even when this pass
				// changes nothing.
				updateStart |= updateEnd;
			}

			if (updateStart)
			{
				// The class property is removed before SetProperties, and properties are written
				// back only when some date actually changed.
				env.ObjVerEx.Properties
					.RemoveProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass);
				env.Vault.ObjectPropertyOperations
					.SetProperties(env.ObjVer, env.ObjVerEx.Properties);
				// Restores the modifier to the acting user, since SetProperties runs with the
				// event's vault.
				env.ObjVerEx.SetModifiedBy(env.CurrentUserID);
			}
		}

		/// <summary>
		/// Makes a copy from old task.
		/// </summary>
		private PropertyValues MakeCopy(
			CyviRel.VAF.Common.ObjVerEx task,
			TaskProcessingRule taskConfiguration
		)
		{
			if (task == null)
				throw new ArgumentException(nameof(task));
			if (taskConfiguration == null)
				throw new ArgumentException(nameof(taskConfiguration));

			var vault = task.Vault;
			var objectClass = vault.ClassOperations.GetObjectClass(task.Class);
			var oldProperties = task.Properties;

			var properties = new MFPropertyValuesBuilder(vault)
				.SetClass(task.Class)
				.SetTitle(task.Title, task.Class)
				.Add(Config.PeriodStartDatePropertyDef, MFDataType.MFDatatypeDate, null) // clear start date
			;
			// Interval, time unit and end date are carried over so the start date cleared above
			// can be recalculated from them.
			if (oldProperties.Exists(Config.IntervalPropertyDef))
			{
				properties.Add(oldProperties.GetProperty(Config.IntervalPropertyDef));
			}
			if (oldProperties.Exists(Config.TimeUnitPropertyDef))
			{
				properties.Add(oldProperties.GetProperty(Config.TimeUnitPropertyDef));
			}
			if (oldProperties.Exists(Config.PeriodEndDatePropertyDef))
			{
				properties.Add(oldProperties.GetProperty(Config.PeriodEndDatePropertyDef));
			}

			var workflow = oldProperties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow);
			if (workflow != null && !workflow.Value.IsNULL() && !workflow.Value.IsUninitialized())
			{
				var workflowID = workflow.Value.GetLookupID();
				if (!taskConfiguration.NewTaskInitialState.IsNullOrUnresolved())
				{
					// Without a configured initial state, only the workflow is set and the state
					// is left to the workflow.
					properties.SetWorkflowState(workflowID, taskConfiguration.NewTaskInitialState.ID);
				}
				else
				{
					properties.SetWorkflowState(workflowID, null);
				}
			}

			if (oldProperties.Exists(Config.ActivationDatePropertyDef))
			{
				properties.Add(oldProperties.GetProperty(Config.ActivationDatePropertyDef));
			}
			if (oldProperties.Exists(Config.ActivationTimeUnitPropertyDef))
			{
				properties.Add(oldProperties.GetProperty(Config.ActivationTimeUnitPropertyDef));
			}
			if (oldProperties.Exists(Config.TimeToCompletePropertyDef))
			{
				properties.Add(oldProperties.GetProperty(Config.TimeToCompletePropertyDef));
			}

			if (!taskConfiguration.NewTaskPreservedProperties.IsNullOrEmpty())
			{
				foreach (var ppd in taskConfiguration.NewTaskPreservedProperties)
				{
					PropertyValue pv = new PropertyValueClass();
					if (oldProperties.TryGetProperty(ppd.ID, out pv))
					{
						properties.Add(pv);
					}
				}
			}

			// Required class properties not already added are copied from the old task so that
			// object creation does not fail for lack of them.
			foreach (AssociatedPropertyDef associatedPropertyDef in objectClass.AssociatedPropertyDefs)
			{
				if (associatedPropertyDef.Required && !properties.Values.Exists(associatedPropertyDef.PropertyDef))
				{
					var value = oldProperties.GetProperty(associatedPropertyDef.PropertyDef);
					if (value != null)
					{
						properties.Add(value);
					}
				}
			}

			return properties.Values;
		}

		/// <summary>
		/// Updates the dates of a periodic task.
		/// </summary>
		/// <param name="vault">M-Files vault object.</param>
		/// <param name="propertyValues">Properties of periodic task.</param>
		/// <param name="fixedPeriod">Whether end date of the previous task object is used as start date of the next task object.
		/// If false duration of previous is tracked in order to setup an equal duration task.</param>
		/// <param name="forceNewStartDate">Whether start date of the task should be overridden and set to current date.</param>
		/// <returns>True if properties were modified.</returns>
		private bool UpdatePeriodicTaskProperties(
			Vault vault,
			PropertyValues propertyValues,
			bool fixedPeriod,
			bool forceNewStartDate = false
		)
		{
			if (vault == null)
				throw new ArgumentException(nameof(vault));
			if (propertyValues == null)
				throw new ArgumentException(nameof(propertyValues));

			// Modified properties flag.
			var isUpdated = false;

			// If required properties for recalculations exist
			if (propertyValues.Exists(Config.PeriodStartDatePropertyDef)
				&& propertyValues.Exists(Config.PeriodEndDatePropertyDef)
				&& propertyValues.HasValue(Config.IntervalPropertyDef)
				&& propertyValues.HasValue(Config.TimeUnitPropertyDef)
			)
			{
				// Start date
				DateTime start = CalculatePeriodicStartDate
					(propertyValues, fixedPeriod, forceNewStartDate, out isUpdated);

				// Update interval and interval period.
				var interval = (int)
					propertyValues.SearchForProperty(Config.IntervalPropertyDef).Value.Value;
				var timeUnit = propertyValues.SearchForProperty(Config.TimeUnitPropertyDef)
					.Value.GetValueAsLookup().Item;
				// An interval below 1 would give an end date on or before the start.
				if (interval < 1)
				{
					throw new Exception(TextResources.PeriodicTask_InvalidInterval);
				}

				// End date
				DateTime end = CalculateTimeDifference(vault, start, interval, timeUnit);
				if (propertyValues.HasValue(Config.PeriodEndDatePropertyDef))
				{
					var currentEnd = (DateTime)
						propertyValues.SearchForProperty(Config.PeriodEndDatePropertyDef).Value.Value;
					// The time part is dropped before comparing, because the calculated end date
					// is always a midnight date.
					var currentEndDate = new DateTime(currentEnd.Year, currentEnd.Month, currentEnd.Day);
					if (currentEndDate != end)
					{
						propertyValues.SetProperty(
							Config.PeriodEndDatePropertyDef,
							MFDataType.MFDatatypeDate,
							end
						);
						isUpdated = true;
					}
				}
				else
				{
					propertyValues.SetProperty(
						Config.PeriodEndDatePropertyDef,
						MFDataType.MFDatatypeDate,
						end
					);
					isUpdated = true;
				}

				// The completion deadline is recomputed on every pass; the OR keeps an earlier
				// change flagged.
				isUpdated = AddTimeToComplete(vault, propertyValues, end) || isUpdated;
			}

			return isUpdated;
		}

		/// <summary>
		/// Calculates periodic task's start date a.k.a begin date.
		/// </summary>
		/// <param name="propertyValues">Properties of periodic task</param>
		/// <param name="fixedPeriod">Whether end date of the previous task object is used as start date of the next task object.
		/// If false duration of previous is tracked in order to setup an equal duration task.</param>
		/// <param name="forceNewStartDate">Whether start date of the task should be overridden and set to current date.</param>
		/// <param name="isUpdated">True if start day was updated.</param>
		/// <returns>Start date of a task.</returns>
		DateTime CalculatePeriodicStartDate(
			PropertyValues propertyValues,
			bool fixedPeriod,
			bool forceNewStartDate,
			out bool isUpdated
		)
		{
			// Used as the start when no start date exists yet, or when the start is forced and
			// there is no usable end date.
			DateTime start = DateTime.Now;
			isUpdated = false;

			if (propertyValues.HasValue(Config.PeriodStartDatePropertyDef) && !forceNewStartDate)
			{
				var oldStart = (DateTime)
					propertyValues.SearchForProperty(Config.PeriodStartDatePropertyDef)
					.Value.Value;
				// A start that is already stored is reused without its time part and is not
				// written back, so isUpdated stays false.
				start = new DateTime(oldStart.Year, oldStart.Month, oldStart.Day);
			}
			else
			{
				// Is end date of task object used as start date of the next task?
				if (fixedPeriod)
				{
					var endDate = propertyValues.GetProperty(Config.PeriodEndDatePropertyDef);
					if (endDate != null && !endDate.Value.IsNULL() && !endDate.Value.IsUninitialized())
					{
						// For a fixed period, the next period starts on the previous end date.
						// Example: a period ending on 31 March gives a new period starting 31
						// March.
						start = (DateTime)endDate.Value.Value;
					}
				}

				propertyValues.SetProperty(
					Config.PeriodStartDatePropertyDef,
					MFDataType.MFDatatypeDate,
					start
				);
				isUpdated = true;
			}

			return start;
		}

		/// <summary>
		/// Adds virtual "To be completed and approved no later than"-property
		/// based on the task's end date & properties in configuration.
		/// </summary>
		/// <param name="vault">M-Files vault object.</param>
		/// <param name="propertyValues">Values of task's properties.</param>
		/// <param name="endDate">Task's end date.</param>
		/// <returns>True if something changed, otherwise false.</returns>
		private bool AddTimeToComplete(Vault vault, PropertyValues propertyValues, DateTime endDate)
		{
			bool result = false;
			if (
				propertyValues.HasValue(Config.TimeToCompletePropertyDef)
				&& propertyValues.HasValue(Config.ActivationTimeUnitPropertyDef)
			)
			{
				var optionalCompleteTime = (int)
					propertyValues.SearchForProperty(Config.TimeToCompletePropertyDef).Value.Value;

				// A negative value would place the deadline after the period end.
				if (optionalCompleteTime < 0)
				{
					var optionalCompleteTimePropertyDef = vault.PropertyDefOperations
						.GetPropertyDef(Config.TimeToCompletePropertyDef);
					throw new Exception(
						string.Format(
							TextResources.PeriodicTask_InvalidTimeToComplete,
							optionalCompleteTimePropertyDef.Name
						)
					);
				}

				var optionalCompleteTimeUnit = propertyValues.SearchForProperty
						(Config.ActivationTimeUnitPropertyDef).TypedValue.GetLookupID();

				// Calculate the countdown date.
				var completeByDate = CalculateTimeDifference(
					vault,
					endDate,
					optionalCompleteTime * (-1),
					optionalCompleteTimeUnit
				);

				// Set virtual "To be completed and approved no later than"-property value.
				propertyValues.SetProperty(
					Config.ActivationDatePropertyDef,
					MFDataType.MFDatatypeDate,
					completeByDate
				);
				result = true;
			}
			else
			{
				// When either input is missing, any deadline left over from earlier is cleared so
				// that no stale date remains.
				if (propertyValues.HasValue(Config.ActivationDatePropertyDef))
				{
					propertyValues.SetProperty(
						Config.ActivationDatePropertyDef,
						MFDataType.MFDatatypeDate,
						null
					);
					result = true;
				}
			}

			return result;
		}

		/// <summary>
		/// Adds time to date based on the given timeUnit.
		/// </summary>
		/// <param name="startDate">Date where time should be added.</param>
		/// <param name="difference">Amount of time to add.</param>
		/// <param name="timeUnit">Unit of time.</param>
		/// <returns>New date after adding time.</returns>
		private DateTime CalculateTimeDifference(Vault vault, DateTime startDate, int difference, int timeUnit)
		{
			// Clear any time from start date. Tasks are basically daily base.
			var startDateWithoutTime = new DateTime(startDate.Year, startDate.Month, startDate.Day);

			// Time units are value list items identified by GUID; an item that cannot be resolved
			// makes the comparison fail and the unit is reported as unsupported.
			if (timeUnit == vault.ResolveItem((MFIdentifier)"{0D07D3DA-C65F-40CB-949C-73B047347D40}").ID)
			{
				return startDateWithoutTime.AddDays(difference);
			}
			else if (timeUnit == vault.ResolveItem((MFIdentifier)"{119FD6F3-5294-471F-8FB5-C5D6E88C4FD7}").ID)
			{
				// AddMonths clamps to the month's last day. Example: 31 January plus 1 month gives
				// 28 or 29 February.
				return startDateWithoutTime.AddMonths(difference);
			}
			else if (timeUnit == vault.ResolveItem((MFIdentifier)"{E0A5B295-4E02-455B-97F9-ECA43043D5DE}").ID)
			{
				return startDateWithoutTime.AddYears(difference);
			}
			else if (timeUnit == vault.ResolveItem((MFIdentifier)"{FA1E2373-C4B0-4A0F-B519-8C79C3042244}").ID)
			{
				return startDateWithoutTime.AddDays(difference * 7);
			}
			else if (timeUnit == vault.ResolveItem((MFIdentifier)"{AF4B78F5-E074-456B-B4DA-77E9E6FD7020}").ID)
			{
				// Counts working days; a negative difference counts backwards.
				return MFUtils.AddWeekDays(startDateWithoutTime, difference);
			}
			else
			{
				throw new ArgumentException(String.Format("Unsupported time unit {0}.", timeUnit));
			}
		}

		/// <summary>
		/// Attaches a new periodic task to the given monitored object.
		/// </summary>
		/// <param name="vault">M-Files Vault.</param>
		/// <param name="monitoredObject">Object in M-Files.</param>
		/// <param name="rule">Task creation rules.</param>
		private void CreatePeriodicTask(Vault vault, CyviRel.VAF.Common.ObjVerEx monitoredObject, InitialTaskCreationRule rule)
		{
			// Prepare the task creation.
			var taskObjectClass = vault.ClassOperations.GetObjectClass(rule.Class.ID);
			var monitoredObjectClass = vault.ClassOperations.GetObjectClass(monitoredObject.Class);
			var title = monitoredObject.Properties.GetProperty(monitoredObjectClass.NamePropertyDef).GetValueAsUnlocalizedText();
			var monitoredObjectType = vault.ObjectTypeOperations.GetObjectType(monitoredObject.Type);

#pragma warning disable CA2201 // Do not raise reserved exception types
			// Generate Compliance KIT standard task name
			var name = "";
			try
			{
				// NameFormat may contain {0}, which is replaced by the monitored object's title.
				name = String.Format(rule.NameFormat, title);
			}
			catch (Exception) // Probably errored because of index out of bounds with string format being specified longer than replacements.
			{
				// A format string that cannot be applied is used as the name unchanged.
				name = rule.NameFormat;
			}
#pragma warning restore CA2201 // Do not raise reserved exception types

			// Safeguard so that title is never empty.
			if (name.Length == 0)
			{
				name = TextResources.PeriodicReview;
			}

			// Reference Property default is the monitored object
			int referenceProperty = monitoredObjectType.DefaultPropertyDef;
			if (!rule.ReferenceProperty.IsNullOrUnresolved())
			{
				// The object reference property is specified.
				var propertyDef = vault.PropertyDefOperations.GetPropertyDefAdmin(rule.ReferenceProperty.ID);
				// Check that property is the same type as the original object.
				if (propertyDef.PropertyDef.ValueList != monitoredObject.Type)
				{
					// The reference property must point to the monitored object's type, or the
					// task could not refer to that object.
					throw new System.ApplicationException(string.Format(
						TextResources.PeriodicTask_IncorrectlyConfiguredReferenceProperty,
						rule.ReferenceProperty.ToString()
					));
				}
				referenceProperty = propertyDef.PropertyDef.ID;
			}

			// Do not specify additional required properties, as the values are populated based on the creation rule properties.
			// If different required properties need to be used, they should be be configured in a new rule.

			var properties = new MFPropertyValuesBuilder(vault)
				.SetClass(rule.Class.ID)
				.SetTitle(name, ( MFIdentifier)taskObjectClass.ID)

				// Periodic task properties
				.Add(Config.IntervalPropertyDef, MFDataType.MFDatatypeInteger, rule.Interval)
				.SetLookup(Config.TimeUnitPropertyDef, rule.TimeUnit.ID, -1)
				.Add(Config.PeriodStartDatePropertyDef, MFDataType.MFDatatypeDate, null) // Clear state dates
				.Add(Config.PeriodEndDatePropertyDef, MFDataType.MFDatatypeDate, null) // Clear state dates
				.SetLookup(referenceProperty, monitoredObject.ObjID.ID, -1)
			;

			if (!rule.ActivationTimeUnit.IsNullOrUnresolved()
				&& rule.TimeToComplete >= 0)
			{
				properties.SetLookup(Config.ActivationTimeUnitPropertyDef, rule.ActivationTimeUnit.ID, -1)
					.Add(Config.TimeToCompletePropertyDef, MFDataType.MFDatatypeInteger, rule.TimeToComplete)
					.Add(Config.ActivationDatePropertyDef, MFDataType.MFDatatypeDate, null);
			}

			// Set workflow if defined
			if (rule.Workflow != null && rule.Workflow.IsResolved)
			{
				int? initialStateID = null;
				if (rule.InitialState != null && rule.InitialState.IsResolved)
				{
					initialStateID = (int)rule.InitialState.ID;
				}

				properties.SetWorkflowState(rule.Workflow.ID, initialStateID);
			}

			// A new task starts today, since its start and end dates were cleared above and
			// fixedPeriod is false here.
			UpdatePeriodicTaskProperties(vault, properties.Values, false);

			vault.ObjectOperations.CreateNewObjectEx(
				taskObjectClass.ObjectType,
				properties.Values,
				new SourceObjectFilesClass(),
				false,
				true
			);
		}

		/// <summary>
		/// Determines whether the given monitored object is attached to any periodic tasks.
		/// </summary>
		/// <param name="vault">M-Files Vault.</param>
		/// <param name="referringObjectClass">Class of the task objects.</param>
		/// <param name="referredObject">Monitored object in M-Files.</param>
		/// <param name="workflow">Workflow of the task, or null for any.</param>
		/// <returns>True if object is attached to periodic task.</returns>
		private bool HasAttachedPeriodicTask(Vault vault, int referringObjectClass, ObjVer referredObject,
			int? workflow)
		{
			var referringObjectVersions =
				new MFSearchBuilder(vault)
					.Class(referringObjectClass)
					.Deleted(false)
					.ReferencesWithAnyProperty(referredObject)
					.Find()
					.GetAsObjectVersions()
					.GetAsObjVers();

			// We have to go through the found items, as there isn't currently an ability to search by workflow state with
			// an unresolved workflow state (transition logic).
			foreach (var searchPropertyValues in
			 vault.ObjectPropertyOperations.GetPropertiesOfMultipleObjects(referringObjectVersions))
			{

				// Stays uninitialized when the task has no workflow property; it is read only when
				// hasWfState is true.
				CyviRelAPI.PropertyValue workflowProperty = new CyviRelAPI.PropertyValue();
				bool hasWfStateProperty = searchPropertyValues.TryGetProperty(
					(int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow, out workflowProperty);

				bool hasWfState = false;
				if (hasWfStateProperty)
				{
					if (!workflowProperty.Value.IsUninitialized() && !workflowProperty.Value.IsNULL())
					{
						hasWfState = true;
					}
				}

				// Look for any task if monitored object has no workflow.
				if (workflow is null || hasWfState)
				{

					// If objects workflow state isn't same as task's
					if (!(workflow is null && hasWfState))
					{
					// Workflow state is null even if task has external workflow state
						if (workflow is null && !hasWfState)
						{
							// Monitored object does not have a workflow state, and
							// the task is attached for any workflow states.
							return true;
						}
						else if (
							// Same workflow state or to any workflow
							workflow.Value == workflowProperty.Value.GetLookupID()
						)
						{
							return true;
						}
					}
				}
			}

			// No attached tasks
			return false;
		}
	}
}
