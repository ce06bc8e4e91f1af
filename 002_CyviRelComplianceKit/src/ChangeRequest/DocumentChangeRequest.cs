/*
 * Base for change requests that act on controlled documents through working copies. The request
 * object holds a target working copy and two reference lists: affected working copies, each of
 * which points back to the request, and affected released versions. Release, approval and
 * synchronization events add to those lists while the request is not terminal, then save the
 * request if anything changed. Status changes run shared steps around a subclass hook and lock the
 * working-copy list once the request is cancelled or completed. The branching helpers work out
 * which option values were added or removed and create or cancel branch working copies of the
 * target to match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.ComplianceKit.VersionControl;
using CyviRel.VAF;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.ChangeRequest
{
	public abstract class DocumentChangeRequest : ChangeRequest
	{
		/// <summary>
		/// These three are built lazily on first use and cached for the life of this instance.
		/// </summary>
		private WorkingCopy targetDocument;
		private AffectedCollection affectedDocuments;
		private AffectedCollection affectedReleasedVersions;

		public WorkingCopy TargetDocument
		{
			get
			{
				// Only a found reference is cached, so while no target is set each read queries
				// the property again. A reference that does not load as a working copy throws.
				if( this.targetDocument == null )
				{
					var result = this.ObjVerEx.GetDirectReference( (MFIdentifier)"M-Files.ChangeRequest.TargetWorkingCopy" );

					if( result != null )
					{
						this.targetDocument = GetRefreshedObjectAsWorkingCopy( result );
					}
				}
				return this.targetDocument;
			}
			set
			{
				// The lookup is written to the request at once, but saving is left to whoever
				// checks PropertiesChanged. value must not be null, because its ID is read.
				this.targetDocument = value;
				this.ObjVerEx.SetProperty( (MFIdentifier)"M-Files.ChangeRequest.TargetWorkingCopy", MFDataType.MFDatatypeLookup, value.ObjVerEx.ID );
				this.PropertiesChanged = true;
			}
		}

		protected AffectedCollection AffectedWorkingCopies
		{
			get
			{
				if( this.affectedDocuments == null )
				{
					// Each added working copy gets a back-reference to this request, so adding a
					// working copy that another request already claims makes Add throw.
					this.affectedDocuments = new AffectedCollection( this.ObjVerEx, (MFIdentifier)"M-Files.ChangeRequest.AffectedWorkingCopies", true, (MFIdentifier)"M-Files.ChangeRequest.AuthorizingChangeRequest" );
				}
				return this.affectedDocuments;
			}
		}

		protected AffectedCollection AffectedReleasedVersions
		{
			get
			{
				if (this.affectedReleasedVersions == null)
				{
					// Released versions get no back-reference, so several requests can list the
					// same one.
					this.affectedReleasedVersions = new AffectedCollection(this.ObjVerEx, (MFIdentifier)"M-Files.ChangeRequest.AffectedReleasedVersions");
				}
				return this.affectedReleasedVersions;
			}
		}

		public DocumentChangeRequest(ChangeRequestModule module, ObjVerEx objVerEx, IChangeRequestClassConfiguration classConf) : base(module, objVerEx, classConf)
		{
		}

		protected override void ValidateCheckIn()
		{
			//Check if the target document is in Change Request Control
			if (this.TargetDocument != null && !this.Configuration.IsControlledDocChangeRequestControlled( this.TargetDocument.ControlledDoc.ObjVerEx ) )
			{
				throw new Exception(TextResources.TargetDocumentNotChangeRequestControlled);
			}

			// Throws only when all of these hold: the status is not InProgress, the previous
			// version had a target set, its status is known and is not the hard-coded one, and the
			// target's ID now differs. Setting the target while still on that first status
			// therefore passes.
			if (this.Status != ChangeRequestStatus.InProgress && this.ObjVerEx.PreviousVersion != null)
			{
				var previousStatus = this.ObjVerEx.PreviousVersion.GetProperty((MFIdentifier)"M-Files.ChangeRequest.ChangeRequestStatuses")?.TypedValue.GetValueAsLookup();

				//If the target working copy has been changed after approval, then throw an exception.
				//here we hard code "New" status Mfid and since it cannot be moved back to New status
				var previousWorkingCopy = this.ObjVerEx.PreviousVersion.GetProperty((MFIdentifier)"M-Files.ChangeRequest.TargetWorkingCopy");
				if (previousWorkingCopy != null && !previousWorkingCopy.Value.IsNULL() && !previousWorkingCopy.Value.IsUninitialized() && previousStatus != null && previousStatus.ItemGUID != "{F28C6653-838B-4987-BB20-B9CDC2A5DF33}" && this.ObjVerEx.GetLookupID((MFIdentifier)"M-Files.ChangeRequest.TargetWorkingCopy") != this.ObjVerEx.PreviousVersion.GetLookupID((MFIdentifier)"M-Files.ChangeRequest.TargetWorkingCopy"))
				{
					throw new Exception(TextResources.TargetWorkingCopyChangedAfterApproval);
				}
			}

			// The base checks run only after both document checks pass.
			base.ValidateCheckIn();
		}

		protected sealed override void ActOnStatusChange(ChangeRequestStatus newStatus)
		{
			// On the first version both calculated list properties are nulled, so any values the
			// object was created with are dropped.
			if (this.ObjVerEx.PreviousVersion == null)
			{
				this.ClearCalculatedValues();
			}

			if (this.Status == ChangeRequestStatus.Cancelled)
			{
				// Signatures are invalidated before the subclass hook runs.
				this.InvalidateUnnecessarySignatures();
			}

			this.ActOnStatusChangeImpl(this.Status);

			if ( this.Status == ChangeRequestStatus.Cancelled || this.Status == ChangeRequestStatus.Completed )
			{
				// Pinning versions on a terminal status also clears the back-reference on each
				// working copy that was still unversioned.
				this.AffectedWorkingCopies.Lock();
			}

			this.PropertiesChanged = this.AffectedReleasedVersions.HasChanged || this.AffectedWorkingCopies.HasChanged;
		}

		protected abstract void ActOnStatusChangeImpl(ChangeRequestStatus newStatus);

		public virtual void ActOnNewControlledDocumentCollection(ControlledDocument controlledDoc)
		{
			// Both paths throw. The first message is used when a configured
			// new-controlled-document class differs from this request's class and the document is
			// under change-request control; otherwise the second is used.
			if (this.Configuration.Classes.NewControlledDocument.Any(x => x.Class != this.ObjVerEx.Class) && this.Configuration.IsControlledDocChangeRequestControlled(controlledDoc.ObjVerEx))
			{
				throw new Exception(TextResources.NewControlledDocumentCRRequired);
			}

			throw new Exception(TextResources.UseNewControlledDocumentChangeRequest);
		}

		public virtual void ActOnRelease(WorkingCopy workingCopy)
		{
			// A terminal request stops collecting released versions but still saves any pending
			// changes.
			if (!this.IsTerminal)
			{
				this.AddToAffectedList(this.AffectedReleasedVersions, workingCopy.GetCurrentReleasedVersion().ObjVerEx);
			}

			this.SavePropertiesIfChanged();
		}

		public virtual void ActOnApproved(WorkingCopy workingCopy)
		{
			this.SavePropertiesIfChanged();
		}

		protected ControlledDocument GetControlledDocument()
		{
			// Returns null when the request has no controlled-document reference; otherwise wraps
			// it using the version-control module's configuration.
			var result = this.ObjVerEx.GetDirectReference( this.Vault.ResolveID( typeof( PropertyDef ), (MFIdentifier)"M-Files.ChangeRequest.ControlledDocument" ) );

			if( result == null )
			{
				return null;
			}

			return new ControlledDocument( (VersionControlConfiguration)Module.VersionControlModule.Configuration, result );
		}

		public void ActOnSynchronizing(IEnumerable<WorkingCopy> workingCopies)
		{
			// Each Add can save a working copy and throws if another request claims it. A throw
			// ends the loop before the request is saved.
			if (!this.IsTerminal)
			{
				foreach (var affectedDoc in workingCopies)
				{
					this.AddToAffectedList(this.AffectedWorkingCopies, affectedDoc.ObjVerEx);
				}

				this.SavePropertiesIfChanged();
			}
		}

		protected void AddToAffectedList(AffectedCollection affectedCollection, ObjVerEx objVerEx)
		{
			// HasChanged stays true until InformAboutSave, so any earlier change in the collection
			// also makes this set PropertiesChanged.
			affectedCollection.Add(objVerEx);
			if (affectedCollection.HasChanged)
			{
				this.PropertiesChanged = true;
			}
		}

		public ReleasedVersion GetRefreshedObjectAsReleasedVersion(ObjVerEx objVerEx)
		{
			// The object is refreshed before loading so the wrapper reflects its latest state, and
			// a failed load becomes an exception.
			objVerEx.Refresh();
			var result = ReleasedVersion.Load((VersionControlConfiguration)Module.VersionControlModule.Configuration, objVerEx );

			if( result == null )
			{
				throw new Exception( string.Format( TextResources.ReleasedVersionNotValid, objVerEx.ToString(true) ) );
			}

			return result;
		}

		public WorkingCopy GetRefreshedObjectAsWorkingCopy(ObjVerEx objVerEx)
		{
			objVerEx.Refresh();
			var result = WorkingCopy.Load((VersionControlConfiguration)Module.VersionControlModule.Configuration, objVerEx, null );

			if( result == null )
			{
				throw new Exception( string.Format( TextResources.WorkingCopyNotValid, this.ObjVerEx.ToString(true) ) );
			}

			return result;
		}

		#region Branching

		/// <summary>
		/// Requires TargetDocument to be set. Returns true when its scheme defines any branch
		/// property.
		/// </summary>
		public bool IsTargetBranchable()
		{
			return this.TargetDocument.Scheme.BranchProperties.Any();
		}

		protected PropertyValue GetMappedPropertyAndIndex(WorkingCopy workingCopy, out int branchingIndex)
		{
			// Returns the first branch property that has a mapping and whose options property
			// exists on the request. Example: with branch properties [A, B], where A has no
			// mapping and B is mapped and present, B's options property is returned with index 1.
			// If none qualify, the result is null and the index is -1.
			var branchPropDefs = workingCopy.ControlledDoc.GetBranchProperties();

			var branchPropIndex = 0;
			while (branchPropIndex < branchPropDefs.Count())
			{
				var branchMapping = this.Module.Config.VersionControlBranchMappings.Find( mapping => mapping.BranchValueProperty.Resolve( Vault, typeof( PropertyDef ) ) == branchPropDefs[ branchPropIndex ] );

				if( branchMapping != null )
				{
					var mappedProperty = this.ObjVerEx.GetProperty( branchMapping.BranchOptionsProperty );

					if( mappedProperty != null )
					{
						branchingIndex = branchPropIndex;
						return mappedProperty;
					}
				}

				branchPropIndex++;
			}

			branchingIndex = -1;
			return null;
		}

		protected void CancelWorkingCopies(IEnumerable<int> branchingValues, int index)
		{
			if (branchingValues == null)
			{
				return;
			}
			
			foreach (var branchValue in branchingValues)
			{
				// Each affected working copy is refreshed and loaded to read its branch value at
				// index, and the first one that matches is chosen.
				var objVerEx = this.AffectedWorkingCopies.FirstOrDefault(affected => this.GetRefreshedObjectAsWorkingCopy(affected).GetBranchValueIDs().ElementAt(index) == branchValue );

				// Cancelling the target is refused. This check comes before unmatched values are
				// skipped.
				if (objVerEx != null && objVerEx.ID == this.TargetDocument.ObjVerEx.ID)
				{
					throw new Exception(TextResources.CannotDiscardTarget);
				}

				if (objVerEx == null)
				{
					continue;
				}

				var workingCopy = this.GetRefreshedObjectAsWorkingCopy(objVerEx);
				// The cancel and the removal run while the working copy is checked out. Remove
				// also clears its back-reference to this request.
				var checkedOut = workingCopy.ObjVerEx.StartRequireCheckedOut();
				workingCopy.Cancel(false);
				this.AffectedWorkingCopies.Remove(workingCopy.ObjVerEx);
				workingCopy.ObjVerEx.EndRequireCheckedOut(checkedOut, -1);
			}
		}

		protected void CreateNewWorkingCopies(IEnumerable<int> branchingValues, int index, bool stopOnDuplicate = true)
		{
			// Unlike CancelWorkingCopies there is no null check here, so branchingValues must not
			// be null.
			foreach (var branchValue in branchingValues)
			{
				this.CreateNewWorkingCopy( branchValue, index, stopOnDuplicate );
			}
		}

		protected void CreateNewWorkingCopy(int branchValue, int branchingIndex, bool stopOnDuplicate = true)
		{
			// Creates a branch of the target for the value at branchingIndex and records it as
			// affected, which writes its back-reference. With stopOnDuplicate false, any exception
			// raised here is swallowed, not only duplicates.
			try
			{
				var newWorkingCopy = this.TargetDocument.CreateNewBranch(branchingIndex, branchValue);
				this.AddToAffectedList(this.AffectedWorkingCopies, newWorkingCopy.ObjVerEx);
			}
			catch
			{
				//Just continue if we encounter a duplicate.
				if( stopOnDuplicate )
				{
					throw;
				}
			}
		}

		protected List<int> GetWorkingCopiesToBeCreated(PropertyValue current, PropertyValue old = null)
		{
			if( current == null )
			{
				throw new ArgumentNullException("current");
			}
			
			var toBeCreated = new List<int>();
			
			// Returns each item in current whose ID is missing from old, in order. Example:
			// current {3, 5, 7} and old {5} give {3, 7}; with old null all three are returned.
			foreach (Lookup lookupToMatch in current.TypedValue.GetValueAsLookups())
			{
				var match = false;
				if( old != null )
				{
					foreach( Lookup currentLookup in old.TypedValue.GetValueAsLookups() )
					{
						if( lookupToMatch.Item == currentLookup.Item )
						{
							match = true;
							break;
						}
					}
				}

				if (!match)
				{
					toBeCreated.Add(lookupToMatch.Item);
				}
			}

			return toBeCreated;
		}

		protected List<int> GetWorkingCopiesToBeRemoved(PropertyValue current, PropertyValue old)
		{
			var toBeRemoved = new List<int>();

			// Both arguments are required. Returns each item in old that is missing from current;
			// for example, old {3, 5} and current {5, 9} give {3}.
			var currentLookups = old.TypedValue.GetValueAsLookups();
			var newLookups = current.TypedValue.GetValueAsLookups();
			
			foreach( Lookup lookupToMatch in currentLookups)
			{
				var match = false;
				foreach( Lookup newLookup in newLookups)
				{
					if( lookupToMatch.Item == newLookup.Item)
					{
						match = true;
						break;
					}
				}

				if( !match )
				{
					toBeRemoved.Add(lookupToMatch.Item);
				}
			}

			return toBeRemoved;
		}

		#endregion

		#region Private methods

		private void ClearCalculatedValues()
		{
			// Both list properties are nulled in memory, and PropertiesChanged requests a save.
			this.ClearPropertyValue("M-Files.ChangeRequest.AffectedWorkingCopies");
			this.ClearPropertyValue("M-Files.ChangeRequest.AffectedReleasedVersions");
			this.PropertiesChanged = true;
		}

		private void ClearPropertyValue(object property)
		{
			// Properties that are absent or already null are left untouched.
			var value = this.ObjVerEx.GetProperty( property );
			if (value != null && !value.TypedValue.IsNULL())
			{
				value.TypedValue.SetValueToNULL( value.TypedValue.DataType );
				this.ObjVerEx.SetProperty(value);
			}
		}
		
		private void InvalidateUnnecessarySignatures()
		{
			// Released and retired working copies keep their signatures, and every other affected
			// one has them invalidated. Each is reloaded first, so one that no longer loads as a
			// working copy throws.
			foreach (var objVerEx in this.AffectedWorkingCopies)
			{
				var workingCopy = this.GetRefreshedObjectAsWorkingCopy(objVerEx);
				if (workingCopy.Status != VersionControlStatus.Released && workingCopy.Status != VersionControlStatus.Retired)
				{
					workingCopy.InvalidateSignatures();
				}
			}
		}

		#endregion
	}
}
