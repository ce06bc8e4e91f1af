/*
 * Enforces configured versioning schemes on vault objects for which Config.GetScheme finds a
 * scheme. LoadConfiguration must run first, because it assigns the configuration that the Config
 * property casts and every other member reads. ValidateConfiguration checks the configured
 * workflows and schemes and stores one validity flag. At check-in, Handler_BeforeCheckInChanges
 * initializes or verifies the control properties, updates the version label and runs the version,
 * retire and demote actions directly. Publishing is deferred: the object ID is recorded under a
 * shared key, and Handler_AfterFinalizeCheckInChanges consumes it and creates the published
 * copies. Deleting or destroying controlled objects is rejected for every user except the server
 * user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.VAF;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.ManagedProperties;
using CyviRel.ComplianceKit.Resources;
using CyviRel.ComplianceKit.Utilities;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.VersionControlLite
{
	public class VersionControlLiteModule : CKBasicModule
	{
		internal UtilitiesModule UtilitiesModule
		{
			get 
			{
				var um = (UtilitiesModule)ModuleManager.GetModule("M-Files.ComplianceKit.Utilities");
				// Returns null when the module is not registered, has no configuration or is
				// disabled, so callers only need one null test to know whether utility services
				// can be used.
				return (um == null || um.Configuration == null || !um.Configuration.Enabled) ? null : um;
			}
		}

		#region Configuration

		/// <summary>
		/// Valid only after LoadConfiguration has assigned Configuration; before that the cast
		/// yields null.
		/// </summary>
		private VersionControlLiteConfiguration Config
		{
			get { return (VersionControlLiteConfiguration)this.Configuration; }
		}

		public override Type GetConfigType()
		{
			return typeof(VersionControlLiteConfiguration);
		}

		public override string GetConfigKey()
		{
			return "M-Files.ComplianceKit.VersionControlLite";
		}

		public override string GetModuleName()
		{
			return "Version Control Lite";
		}

		public override string GetModuleDescription()
		{
			return CyviRel.ComplianceKit.Resources.TextResources.VersionControlLiteModuleDescription;
		}
		#endregion

		#region Event Handler and Module Manager

		public override void Initialize(Vault vault)
		{

		}

		public override void LoadConfiguration(Vault vault)
		{
			//First load the configuration
			this.Configuration = this.ModuleManager.ConfigurationStorage.Load<VersionControlLiteConfiguration>(vault, this.GetConfigKey(), this.StorageKey);
			// Defaulting to an empty list lets later code, such as the FindAll and FindIndex calls
			// in ValidateConfiguration, run without a null check on Schemes.
			if (this.Config.Schemes == null) this.Config.Schemes = new List<VersioningScheme>();
			// Reset to a new empty list on every configuration load.
			this.NoCheckOutClasses = new List<MFIdentifier>();
		}

		public override void ValidateConfigurationSyntax(string configurationData)
		{
			//This is not so much to make sure that the syntax is correct, but might provide us additional control while moving from one version to another.
			this.ModuleManager.ConfigurationStorage.Deserialize<VersionControlLiteConfiguration>(configurationData);
		}

		public override void ValidateConfiguration(Vault vault, VAF.Configuration.ValidationResultBase validationResult)
		{
			bool error = false;
			
			//First validate the classes used
			error = !this.ModuleManager.MetadataStructureValidator.ValidateItem(vault, this.Configuration, typeof(VersionControl), validationResult) || error;
			// Each check is written as !check || error so the check is evaluated first and always
			// runs; all problems get reported, not just the first one.
			error = !this.ModuleManager.MetadataStructureValidator.ValidateItem(vault, this.Configuration, Config, validationResult) || error;

			// Called before the rule checks below, which read IsResolved and ID on the configured
			// workflow, object type and property references.
			Config.Fill(vault);

			//Second validation of configuration
			List<int> wfIDs = new List<int>();
			if (!this.Config.Workflows.IsNullOrEmpty())
			{
				foreach (VersioningWorkflow workflow in this.Config.Workflows.Where(w => w != null))
				{
					// Null entries and workflows that are not resolved are skipped here without a
					// report of their own.
					if (workflow.Workflow != null && workflow.Workflow.IsResolved)
					{
						//Check if the result already contains the workflow
						if (wfIDs.Contains(workflow.Workflow.ID))
						{
							// The ID is still added again below and the workflow is still
							// validated. For example, two entries for workflow 101 give one
							// duplicate report, and 101 then appears twice in wfIDs.
							validationResult.ReportCustomFailure(this.Configuration, MFMetadataStructureItem.MFMetadataStructureItemWorkflow, workflow.Workflow, CyviRel.ComplianceKit.Resources.TextResources.ValidationErrorWorkflowConfiguredTwice, true);
							error = true;
						}
						wfIDs.Add(workflow.Workflow.ID);

						// The last argument tells the workflow validation whether the utilities
						// module is currently available.
						if (!workflow.Validate(vault, this.Configuration, validationResult, this.UtilitiesModule != null))
						{
							error = true;
						}
					}
				}
			}

			if (!this.Config.Schemes.IsNullOrEmpty())
			{
				//Second verification is to check identifier
				List<string> identifiers = new List<string>();
				foreach (VersioningScheme scheme in this.Config.Schemes.Where(s => s != null)
				)
				{
					if (scheme.Identifier == null)
					{
						// A null identifier is renamed without reporting an error. Renamed schemes
						// never enter the identifiers list, so several of them are not treated as
						// duplicates.
						scheme.Identifier = "Undefined";
					}
					else if (scheme.Identifier.IsNullOrEmpty())
					{
						// An identifier that is present but empty is reported as missing. It is
						// then renamed so that later messages for this scheme have a name to show.
						validationResult.MissingValue(this.Configuration, "Identifier", true, true, "Schemes");
						error = true;
						scheme.Identifier = "Unnamed";
					}
					else
					{
						if (identifiers.Contains(scheme.Identifier))
						{
							validationResult.ReportCustomFailure(this.Configuration, TextResources.CustomFailureTypeScheme, scheme.Identifier, TextResources.ValidationErrorDuplicateIdentifier);
							error = true;
						}
						identifiers.Add(scheme.Identifier);
					}

					if (!scheme.ObjType.IsNullOrUnresolved() && !scheme.Workflow.IsNullOrUnresolved())
					{
						//Check if there are multiple schemes with the same workflow
						if (this.Config.Schemes.FindAll(s => s != null && !s.Workflow.IsNullOrUnresolved() && s.Workflow.ID == scheme.Workflow.ID && !s.ObjType.IsNullOrUnresolved() && s.ObjType.ID == scheme.ObjType.ID).Count > 1)
						{
							validationResult.ReportCustomFailure(this.Configuration, TextResources.CustomFailureTypeScheme, scheme.Identifier, TextResources.ValidationErrorWorkflowObjTypeComboTwice, true);
							error = true;
						}
					}

					//Verify that the workflow of the published versions is not a controlled workflow
					if (scheme.PublishedVersion != null && !scheme.PublishedVersion.Workflow.IsNullOrUnresolved())
					{
						// Fails when the published copies would use any workflow that a scheme
						// itself controls.
						if (this.Config.Schemes.FindIndex(s => s != null && !s.Workflow.IsNullOrUnresolved() && s.Workflow.ID == scheme.PublishedVersion.Workflow.ID) >= 0)
						{
							validationResult.ReportCustomFailure(this.Configuration, TextResources.CustomFailureTypeWorkflow, scheme.PublishedVersion.Workflow, TextResources.ValidationErrorPublishedWithControlledWorkflow);
							error = true;
						}
					}

					// Receives the workflow IDs collected above, duplicates included.
					if (!scheme.Validate(vault, this.Configuration, validationResult, wfIDs))
					{
						error = true;
					}
				}
			}
			// Set once, after every check has run.
			Configuration.SetValidity(!error);
		}

		/// <summary>
		/// Purpose of the event handler is to handle the state changes in the controlled workflow, 
		/// </summary>
		/// <param name="env"></param>
		[VAF.Common.EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChanges, FilterOptions = VAF.Common.MFEventFilterOptions.UserInitiatedOnly)]
		[VAF.Common.EventHandler(MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize, FilterOptions = VAF.Common.MFEventFilterOptions.UserInitiatedOnly)]
		public void Handler_BeforeCheckInChanges(EventHandlerEnvironment env)
		{
			// No scheme means the object is not controlled, and the check-in proceeds untouched.
			VersioningScheme scheme = this.Config.GetScheme(env.ObjVerEx);
			if (scheme == null) return; //just leave as is.

			//Promoted objects are not supported.
			if (env.ObjVerEx.IsPromoted)
			{
				throw new Exception(CyviRel.ComplianceKit.Resources.TextResources.VersionControlError_NoPromotedObjects);
			}

			// True only when editable states are configured, a previous version exists, the object
			// is now in an editable state and the previous version was not. That describes a move
			// into an editable state, which triggers the revert of files below.
			if (!scheme.WorkflowConfig.EditableStates.IsNullOrEmpty() && env.ObjVerEx.PreviousVersion != null && scheme.WorkflowConfig.EditableStates.FindIndex(s => s.ID == env.ObjVerEx.State) >= 0 && scheme.WorkflowConfig.EditableStates.FindIndex(s => s.ID == env.ObjVerEx.PreviousVersion.State) < 0)
			{
				//Editing is not allowed, revert to previous version
				UtilitiesModule module = this.UtilitiesModule;
				if (module == null) throw new Exception(CyviRel.ComplianceKit.Resources.TextResources.ValidationErrorUtilitiesModuleRequired);
				// With throwOnError set, a failed revert aborts the whole check-in.
				module.RevertToFilesFromStatesEx(env.Vault, env.CurrentUserID, env.ObjVerEx, scheme.WorkflowConfig.EditableStates, throwOnError: true);
			}
			
			bool correctStructure = this.IsValidControlledObject(scheme, env.ObjVerEx);
			// New objects always take the branch below. If their PreviousVersion is null,
			// IsValidControlledObject returns false and the object is initialized.
			if (env.Type == MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize) correctStructure = false; //valid only in check-ins 

			if (!correctStructure)//Check whether the object is already structured correctly
			{
				//Check for previous version whether the structure was correct.
				if (this.IsValidControlledObject(scheme, env.ObjVerEx.PreviousVersion))
				{
					// The previous version was correctly structured but this one is not, so
					// required control properties were removed or changed; the edit is rejected.
					throw new Exception(string.Format(CyviRel.ComplianceKit.Resources.TextResources.InvalidEdit, env.ObjVerEx.Title));
				}
				else
				{
					// Adds any missing control properties and initial level values, then saves
					// them and records the triggering user as modifier.
					this.PerformInitializeAction(scheme, env.ObjVerEx);
					env.ObjVerEx.SaveProperties();
					env.ObjVerEx.SetModifiedBy(env.CurrentUserID);
				}

			}

			// A null result means the version numbers are acceptable; any other string is the
			// reason, wrapped into the thrown message.
			string sError = scheme.WorkflowConfig.VerifyVersionNumbers(env.ObjVerEx);
			if (sError != null)
			{
				throw new Exception(String.Format(CyviRel.ComplianceKit.Resources.TextResources.InvalidVersionEdit, sError));
			}

			//This "structure" is correct.
			if (scheme.UpdateVersionLabel(env.ObjVerEx))
			{
				env.ObjVerEx.SaveProperties();
			}

			IEnumerable<ControlAction> actions = scheme.GetActions(env.ObjVerEx);
			if (actions.IsNullOrEmpty()) return;

			// Actions run in the order that GetActions returns them.
			foreach (ControlAction ca in actions)
			{
				switch (ca.Type)
				{
					case ActionType.Version:
						this.PerformVersionAction(scheme, ca, env.ObjVerEx);
						break;
					
					case ActionType.Publish:
						// Publishing is not done here. The ID is stored under this key, and
						// Handler_AfterFinalizeCheckInChanges builds a preventor with the same key
						// to find it, so both strings must stay identical.
						MultiChangePreventor r1 = new MultiChangePreventor(env, "RequestVersionControlLitePublish");
						r1.Add(env.ObjVerEx.ObjID);
						break;
					
					case ActionType.Retire:
						this.PerformRetireAction(scheme, env.ObjVerEx);
						break;

					case ActionType.Demote:
						this.PerformDemoteAction(scheme, env.ObjVerEx);
						break;
				}
			}
			// Persists whatever the actions changed and records the triggering user again.
			env.ObjVerEx.SaveProperties();
			env.ObjVerEx.SetModifiedBy(env.CurrentUserID);
		}

		[VAF.Common.EventHandler(MFEventHandlerType.MFEventHandlerAfterCheckInChangesFinalize, FilterOptions = VAF.Common.MFEventFilterOptions.UserInitiatedOnly)]
		public void Handler_AfterFinalizeCheckInChanges(EventHandlerEnvironment env)
		{
			MultiChangePreventor r1 = new MultiChangePreventor(env, "RequestVersionControlLitePublish");
			// Only objects flagged for publishing during Handler_BeforeCheckInChanges go further.
			if (!r1.AlreadyChanged(env.ObjVerEx.ObjID)) return;

			// The flag is removed before publishing, so one request leads to at most one publish.
			r1.Remove(env.ObjVerEx.ObjID);

			VersioningScheme scheme = this.Config.GetScheme(env.ObjVerEx);
			if (scheme == null)
			{
				// The object was flagged but no longer matches a scheme, so it is treated as an
				// invalid edit.
				throw new Exception(String.Format(CyviRel.ComplianceKit.Resources.TextResources.InvalidEdit, env.ObjVerEx.Title));
			}

			//As we are in the middle of the state change operation, we need to temporally undo the checkout
			bool checkoutStatus = env.ObjVerEx.StartRequireCheckedOut();

			// Runs between StartRequireCheckedOut and EndRequireCheckedOut, which restore the
			// object's checkout status afterwards.
			this.PerformPublishAction(scheme, env.ObjVerEx, env.CurrentUserID);

			env.ObjVerEx.SaveProperties();
			env.ObjVerEx.SetModifiedBy(env.CurrentUserID);

			//Revert back to orignal checkout status
			env.ObjVerEx.EndRequireCheckedOut(checkoutStatus);
		}
		#region Checkout checks
		[VAF.Common.EventHandler(MFEventHandlerType.MFEventHandlerBeforeDeleteObject, FilterOptions = VAF.Common.MFEventFilterOptions.UserInitiatedOnly)]
		[VAF.Common.EventHandler(MFEventHandlerType.MFEventHandlerBeforeDestroyObject, FilterOptions = VAF.Common.MFEventFilterOptions.UserInitiatedOnly)]
		public void Handler_BeforeDeleteObject(EventHandlerEnvironment env)
		{
			// The server user may always delete or destroy objects.
			if (env.CurrentUserID == Constants.MFServerUserID) return;

			VersioningScheme scheme = this.Config.GetScheme(env.ObjVerEx);
			if (scheme == null) return; //just leave as is.

			//There is a scheme, provided that the configuration is to control objects, no deletions are allowed
			throw new Exception(String.Format(CyviRel.ComplianceKit.Resources.TextResources.CannotDeleteControlledObject, env.ObjVerEx.Title));
		}

		[VAF.Common.EventHandler(MFEventHandlerType.MFEventHandlerBeforeDestroyObjectVersion, FilterOptions = VAF.Common.MFEventFilterOptions.UserInitiatedOnly)]
		public void Handler_BeforeDestroyObjectVersion(EventHandlerEnvironment env)
		{
			if (env.CurrentUserID == Constants.MFServerUserID) return;

			//Nobody should be able to destroy a specific version of a controlled object.
			ObjVerEx latestVersion = new ObjVerEx(env.Vault, env.Vault.ObjectOperations.GetLatestObjectVersionAndProperties(env.ObjVerEx.ObjID, true, true));

			// The scheme is looked up on the latest version rather than the version being
			// destroyed. Every version of a currently controlled object is protected this way.
			VersioningScheme scheme = this.Config.GetScheme(latestVersion);
			if (scheme == null) return; //just leave as is.

			//There is a scheme, provided that the configuration is to control objects, no deletions are allowed
			throw new Exception(String.Format(CyviRel.ComplianceKit.Resources.TextResources.CannotDeleteControlledObject, env.ObjVerEx.Title));
		}
		#endregion
		#endregion

		#region Action Performers

		/// <summary>
		/// Brings an object into the structure that IsValidControlledObject accepts. Missing
		/// reference properties are added with empty values, the version-controlled flag is set,
		/// unusable level values are replaced and the label is refreshed.
		/// </summary>
		private void PerformInitializeAction(VersioningScheme scheme, ObjVerEx cwc)
		{
			//Initialize necesssary fields
			//Workflow specific properties
			if (!scheme.SinglePublishedVersionProperty.IsNullOrUnresolved() && !cwc.HasProperty(scheme.SinglePublishedVersionProperty.ID))
			{
				//Add single property
				cwc.SetProperty(scheme.SinglePublishedVersionProperty.ID, scheme.SinglePublishedVersionIsMultiSelect ? MFDataType.MFDatatypeMultiSelectLookup : MFDataType.MFDatatypeLookup, null);
			}
			// Added only when the property is configured and absent, so existing published-version
			// references are kept.
			if (!scheme.MultiPublishedVersionsProperty.IsNullOrUnresolved() && !cwc.HasProperty(scheme.MultiPublishedVersionsProperty.ID))
			{
				//Add multi property
				cwc.SetProperty(scheme.MultiPublishedVersionsProperty.ID, MFDataType.MFDatatypeMultiSelectLookup, null);
			}
			if (!scheme.LatestVersionProperty.IsNullOrUnresolved() && !cwc.HasProperty(scheme.LatestVersionProperty.ID))
			{
				//Add latest property
				cwc.SetProperty(scheme.LatestVersionProperty.ID, MFDataType.MFDatatypeLookup, null);
			}


			//Global version control specific properties
			cwc.SetProperty(VersionControl.Property.IsVersionControlled.ID, MFDataType.MFDatatypeBoolean, true);

			for (int vcl = 0; vcl < scheme.WorkflowConfig.Levels.Count; vcl++)
			{
				PropertyValue pv = null;
				// A level value is replaced when the property is absent, null, a NULL or
				// uninitialized typed value, or a string that the level's Incrementor rejects. For
				// example, an existing value that IsValidValue rejects gets the initial value; a
				// valid one is kept.
				if (!cwc.TryGetProperty(scheme.WorkflowConfig.Levels[vcl].PropertyDef.ID, out pv) || pv == null || pv.Value.IsNULL() || pv.Value.IsUninitialized() || !scheme.WorkflowConfig.Levels[vcl].Incrementor.IsValidValue(Convert.ToString(pv.Value.Value)))
				{
					cwc.SetProperty(scheme.WorkflowConfig.GetInitialVersionValue(cwc, scheme.WorkflowConfig.Levels[vcl]));
				}
			}

			//Make sure that the version label is updated to latest info
			scheme.UpdateVersionLabel(cwc);
		}

		/// <summary>
		/// Moves existing published copies on to their retired state. The whole step is skipped
		/// when RetireTransitions is empty.
		/// </summary>
		private void PerformRetireAction(VersioningScheme scheme, ObjVerEx cwc)
		{
			if (!scheme.PublishedVersion.RetireTransitions.IsNullOrEmpty())
			{
				//Go through all multi-publish objects.
				foreach (ObjVerEx pv in scheme.GetMultiPublishedVersions(cwc))
				{
					// Each tuple pairs a transition (Item1) with the state it starts from (Item2).
					// Objects whose current state matches no Item2 stay untouched.
					Tuple<int, int> retireState = scheme.PublishedVersion.retireIDs.Find(ot => ot.Item2 == pv.State);
					if (retireState != null)
					{
						//Save
						pv.SaveProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStateTransition, MFDataType.MFDatatypeLookup, retireState.Item1);
					}
				}

				//Go with single property
				ObjVerEx spv = scheme.GetSinglePublishedVersion(cwc);
				// The single published copy gets the same state-to-transition lookup as the
				// multi-published ones.
				if (spv != null)
				{
					Tuple<int, int> retireState = scheme.PublishedVersion.retireIDs.Find(ot => ot.Item2 == spv.State);
					if (retireState != null)
					{
						spv.SaveProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStateTransition, MFDataType.MFDatatypeLookup, retireState.Item1);
					}
				}

			}
		}

		/// <summary>
		/// Strips version control from the object. Once the flag, level properties, workflow, state
		/// and label are gone, IsValidControlledObject returns false for it.
		/// </summary>
		private void PerformDemoteAction(VersioningScheme scheme, ObjVerEx cwc)
		{
			//Remove the version controlled flag
			cwc.RemoveProperty(VersionControl.Property.IsVersionControlled.ID);

			//Remove all the control properties.
			for (int vcl = 0; vcl < scheme.WorkflowConfig.Levels.Count; vcl++)
			{
				cwc.RemoveProperty(scheme.WorkflowConfig.Levels[vcl].PropertyDef.ID);
			}
			
			// Workflow and state are set to empty values instead of being removed.
			cwc.SetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow, MFDataType.MFDatatypeLookup, null);
			cwc.SetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState, MFDataType.MFDatatypeLookup, null);
			cwc.RemoveProperty(VersionControl.Property.VersionLabel.ID);
		}

		/// <summary>
		/// action.Level is 1-based and is converted to a list index, so level 1 uses Levels[0].
		/// </summary>
		private void PerformVersionAction(VersioningScheme scheme, ControlAction action, ObjVerEx cwc)
		{
			//Add version number
			string updatedValue = scheme.WorkflowConfig.NewVersion(cwc, action.Level - 1);
			// A comment is only generated when the action asks for one and the user left the
			// comment empty. For example, a level named Major with the new value 2 gives "Major:
			// 2".
			if (action.UseComment && String.IsNullOrEmpty(cwc.VersionComment))
			{
				cwc.VersionComment = String.Format("{0}: {1}", scheme.WorkflowConfig.Levels[action.Level - 1].Name, updatedValue);
			}

			//Awkward Incrementors might trigger the workflow multiple times without this.
			cwc.RemoveProperty(86); //Remove means that method SetProperty will not dirty the cwc.
			cwc.RemoveProperty("M-Files.QMS.Signatures"); //Remove means that method SetProperty will not dirty the cwc. 
			// Saves the new version number straight away.
			cwc.SaveProperties();
		}

		/// <summary>
		/// Creates or updates the published copies from the controlled object, then points the
		/// controlled object's reference properties at them. The temporary source files are deleted
		/// in the finally block whether or not publishing succeeds.
		/// </summary>
		private void PerformPublishAction(VersioningScheme scheme, ObjVerEx cwc, Int32 userID)
		{
			//Create new published version
			SourceObjectFiles sourceFiles = null;
			MFPropertyValuesBuilder newPropertyValues;
			ObjVerEx spv = null, mpv = null;
			try
			{
				// Supplies the files and property values shared by the single and multi copies
				// built below.
				scheme.NewPublishedObjectData(cwc, userID, out sourceFiles, out newPropertyValues);

				//Create / Update object
				if ((scheme.PublishedVersion.PublishOption & PublishOptionType.SingleObject) != 0)
				{
					if (VersionControl.Property.IsSingleVersionPublished.IsResolved)
					{
						newPropertyValues.Add(VersionControl.Property.IsSingleVersionPublished, MFDataType.MFDatatypeBoolean, true);
					}
					//Create new version
					spv = scheme.GetSinglePublishedVersion(cwc);
					if (spv == null)
					{
						// Creates the single published copy on the first publish and updates that
						// same object on later publishes.
						spv = scheme.CreatePublishedVersion(cwc.Vault, newPropertyValues.Values, sourceFiles, userID);
					}
					else
					{
						spv = scheme.UpdatePublishedVersion(cwc.Vault, spv, newPropertyValues.Values, sourceFiles, userID);
					}

					spv.CheckIn("", userID);
					// Version > 1 means the single copy has older versions that can be purged.
					if (scheme.PublishedVersion.SingleObjectVersionPurge && spv.Version > 1)
					{
						//Purge history, as it is a single object
						foreach (var oldVersion in spv.History)
						{
							// Keeps the current version and the latest checked-in version, and
							// destroys every other version.
							if (oldVersion.Version != spv.Version && oldVersion.Info.LatestCheckedInVersion != oldVersion.Version)
							{
								cwc.Vault.ObjectOperations.DestroyObject(oldVersion.ObjID, false, oldVersion.Version);
							}
						}
					}
				}

				if ((scheme.PublishedVersion.PublishOption & PublishOptionType.MultiObject) != 0)
				{
					if (VersionControl.Property.IsSingleVersionPublished.IsResolved)
					{
						newPropertyValues.Add(VersionControl.Property.IsSingleVersionPublished, MFDataType.MFDatatypeBoolean, false);
					}
					// A new multi-published object is created on every publish, so earlier copies
					// remain as history.
					mpv = scheme.CreatePublishedVersion(cwc.Vault, newPropertyValues.Values, sourceFiles, userID);
					mpv.CheckIn("", userID);

					//Do the retire of the specified states
					if (!scheme.PublishedVersion.SupersedeTransitions.IsNullOrEmpty())
					{
						//Go through all multi-publish objects.
						foreach (ObjVerEx pv in scheme.GetMultiPublishedVersions(cwc))
						{
							// Skips the copy just created and any copy flagged as
							// single-published, so only older multi-published copies are
							// superseded.
							if (pv.ID != mpv.ID && (!VersionControl.Property.IsSingleVersionPublished.IsResolved || !pv.HasPropertyFlag(VersionControl.Property.IsSingleVersionPublished)))
							{
								//Supersede: Old multipublished version is never singlepublished version, thus checking for it is not necessary.
								Tuple<int, int> retireState = scheme.PublishedVersion.supersedeIDs.Find(ot => ot.Item2 == pv.State);
								if (retireState != null)
								{
									//Save
									pv.SaveProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStateTransition, MFDataType.MFDatatypeLookup, retireState.Item1);
								}
							}
						}
					}
				}

				// Only one of these branches runs when the publish option is restricted to a
				// single mode.
				if (spv != null)
				{
					cwc.SetProperty(scheme.SinglePublishedVersionProperty, scheme.SinglePublishedVersionIsMultiSelect ? MFDataType.MFDatatypeMultiSelectLookup : MFDataType.MFDatatypeLookup, spv.ID);
				}
				if (mpv != null)
				{
					cwc.AddLookup(scheme.MultiPublishedVersionsProperty, mpv.ObjVer);
				}
				if (!scheme.LatestVersionProperty.IsNullOrUnresolved())
				{
					// When both copies exist, the latest-version reference points to the
					// multi-published copy.
					if (mpv != null)
						cwc.SetProperty(scheme.LatestVersionProperty, MFDataType.MFDatatypeLookup, mpv.ID);
					else if (spv != null)
						cwc.SetProperty(scheme.LatestVersionProperty, MFDataType.MFDatatypeLookup, spv.ID);
				}
			}
			finally
			{
				// Runs even when a create, update or check-in above throws.
				if (sourceFiles != null) MFFileHelper.DeleteSourceFiles(sourceFiles);

			}
		}
		#endregion

		/// <summary>
		/// Returns true only when the object is in the scheme's workflow, carries the
		/// version-controlled flag, and has every reference property needed by the publish option,
		/// the version label and one property per level. A null object is never valid.
		/// </summary>
		private bool IsValidControlledObject(VersioningScheme scheme, ObjVerEx cwc)
		{
			if (cwc == null) return false;
			if (cwc.Workflow != scheme.Workflow.ID) return false;
			if (!cwc.HasPropertyFlag(VersionControl.Property.IsVersionControlled.ID)) return false;

			// When the publish option includes SingleObject, the single published version property
			// must be present.
			if ((scheme.PublishedVersion.PublishOption & PublishOptionType.SingleObject) != 0 && !cwc.HasProperty(scheme.SinglePublishedVersionProperty.ID))
			{
				return false;
			}
			// Likewise, the MultiObject option requires the multi published versions property.
			if ((scheme.PublishedVersion.PublishOption & PublishOptionType.MultiObject) != 0 && !cwc.HasProperty(scheme.MultiPublishedVersionsProperty.ID))
			{
				return false;
			}
			// The latest version property is only required when it is configured and resolved.
			if (!scheme.LatestVersionProperty.IsNullOrUnresolved() && !cwc.HasProperty(scheme.LatestVersionProperty.ID))
			{
				return false;
			}

			// An object without the version label property counts as unstructured.
			if (!cwc.HasProperty(VersionControl.Property.VersionLabel.ID))
				return false;

			for (int vcl = 0; vcl < scheme.WorkflowConfig.Levels.Count; vcl++)
			{
				// One missing level property is enough to make the object invalid.
				if (!cwc.HasProperty(scheme.WorkflowConfig.Levels[vcl].PropertyDef))
				{
					return false;
				}
			}
			// Reaching this line means every required property was present.
			return true;
		}
	}
}
