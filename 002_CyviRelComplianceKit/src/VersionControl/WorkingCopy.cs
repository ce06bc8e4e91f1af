using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.Utilities;
using CyviRel.ComplianceKit.VersionControl;
using CyviRelAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using VAF = CyviRel.VAF;
using VAFCommon = CyviRel.VAF.Common;
using VAFConfig = CyviRel.VAF.Configuration;
using Resources = CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.VersionControl
{
	public class WorkingCopy : VersionControlObjectWrapperBase, IComparable<WorkingCopy>, IComparable
	{
		#region ---------- Constants and Readonly --------------------
		// these are the only valid ones we allow
		private static readonly VersionControlStatus[] validStatuses = new VersionControlStatus[] { VersionControlStatus.InProgress, VersionControlStatus.Discarded, VersionControlStatus.Approved, VersionControlStatus.Released, VersionControlStatus.Retired };
		private static readonly VersionControlStatus[] validAlignmentStatusChanges = new VersionControlStatus[] { VersionControlStatus.Approved, VersionControlStatus.Released };

		// version specific property that must not be carried over
		private const int VersionSpecificPropertyDef = 86;
		#endregion ------- Constants and Readonly ----------------------

		#region ---------- Properties and Fields ---------------------

		// version and branch values are cached, but in a private field because
		// they are built on the fly
		string[] version;
		string[] branchVals;

		public override VersionControlConfiguration Conf
		{
			get
			{
				return ControlledDoc.Conf;
			}
		}

		public ControlledDocument ControlledDoc { get; private set; }

		public override VersioningScheme Scheme
		{
			get
			{
				return ControlledDoc.Scheme;
			}
		}

		public override VersionControlledClass Class
		{
			get
			{
				return ControlledDoc.Class;
			}
		}

		public ReleasedVersion[] ReleasedVersions
		{
			get
			{
				var propsToMatch = Scheme.BranchProperties.Select(bp => bp.PropertyDef).ToArray();

				// do match branch props only
				return ControlledDoc.ReleasedVersions
					.Where(r => r.ObjVerEx.HasMatchingValues(ObjVerEx.Properties, propsToMatch))
					.ToArray();

				// no need to match the other values since the branches don't have released versions at all at this point
			}
		}

		// all the version values for this working copy
		public string[] Version
		{
			get
			{
				if (version == null)
				{
					// The cached arrays are built on first read. Code that changes level or branch
					// values must set them to null, as NewVersion and AdjustVersioningValues do.
					version = Scheme.Levels.Select(l => this.ObjVerEx.GetPropertyText(l.PropertyDef)).ToArray();
				}

				return version;
			}

		}

		// all the branch values for this working copy
		public string[] BranchValues
		{
			get
			{
				if (branchVals == null)
				{
					branchVals = Scheme.BranchProperties.Select(bp => ObjVerEx.GetPropertyText(bp.PropertyDef)).ToArray();
				}

				return branchVals;
			}
		}

		// the valid statuses for this wrapper
		public override IEnumerable<VersionControlStatus> ValidStatuses
		{
			get
			{
				return validStatuses;
			}
		}

		public override IEnumerable<VersionControlStatus> ValidAlignmentStatusChanges
		{
			get
			{
				return validAlignmentStatusChanges;
			}
		}
		// is this version considered final ?
		public bool Final
		{
			get
			{
				return this.Status == VersionControlStatus.Approved || this.Status == VersionControlStatus.Released;
			}
		}

		public bool Current
		{
			get
			{
				return ( Status != VersionControlStatus.Discarded && Status != VersionControlStatus.Retired );
			}
		}
		#endregion ------- Properties and Fields ----------------------

		#region ---------- Constructor(s) ----------------------------

		/// <summary>
		/// Wraps an existing object to enable version control operations
		/// </summary>
		/// <param name="controlledDoc"></param>
		/// <param name="workingCopy"></param>
		public WorkingCopy(ControlledDocument controlledDoc, VAFCommon.ObjVerEx workingCopy)
			: base(workingCopy)
		{
			if (controlledDoc == null)
				throw new ArgumentNullException("controlledDoc");

			ControlledDoc = controlledDoc;
		}

		#endregion ------- Constructor(s) -----------------------------


		

		/// <summary>
		/// Generates the version label for a working copy given its different version numbers
		/// </summary>
		/// <returns></returns>
		public string GetVersionString()
		{
			string mainVer = string.Join(".", Version);
			string branches = string.Join("-", BranchValues);

			// For example, levels "1","2" and branches "A","B" give "1.2 A-B".
			return string.Format("{0} {1}", mainVer, branches);
		}

		/// <summary>
		/// Updates the version label for a working copy according to the values of the different version levels
		/// </summary>
		public bool UpdateVersionLabel()
		{
			var currentVersionLabel = ObjVerEx.GetPropertyText(VersionControl.Property.VersionLabel);
			var generatedVersionLabel = GetVersionString();

			if (generatedVersionLabel != currentVersionLabel)
			{
				ObjVerEx.SaveProperty(VersionControl.Property.VersionLabel, MFDataType.MFDatatypeText, generatedVersionLabel);
				return true;
			}

			return false;
		}

		/// <summary>
		/// synchronizes the downstream branches of this working copy if this is the last one
		/// </summary>
		public void SynchronizeBranches()
		{
			// Only the working copy whose version equals the highest final version pushes its
			// values to the others. Any other caller returns without touching siblings.
			if (!ControlledDoc.GetWorkingCopyWithHighestFinalVersion().Version.SequenceEqual(Version))
			{
				// we are not the highest one, so do nothing
				return;
			}

			var synched = new List<WorkingCopy>();
			foreach (var wc in ControlledDoc.WorkingCopies)
			{
				// The check uses reference equality, so it relies on this instance being the same
				// object that WorkingCopies enumerates; Synchronize also guards by ID.
				if (object.ReferenceEquals(wc, this))
				{
					// it's me
					continue;
				}

				if (wc.Synchronize(this))
				{
					synched.Add(wc);
				}
			}

			if (synched.Any())
			{
				// The notification fires only when at least one sibling actually changed.
				this.Conf.OnBranchesSynchronizing(Vault, this, synched);
			}
		}

		/// <summary>
		/// Synchronizes this working copy with the specified working copy if we're on an upstream branch
		/// </summary>
		/// <param name="workingCopy"></param>
		/// <returns></returns>
		public bool Synchronize(WorkingCopy workingCopy, bool resumingFromDiscarded = false)
		{
			// will be set to true if we were actually upstream and have been synchronized
			// by the other working copy
			bool hasBeenSynchronized = false;
			bool requiredCheckOut = false;

			// A copy never synchronizes against itself, and Retired or Discarded copies are never
			// moved; in those cases the result is false and nothing is saved.
			if (workingCopy == null
				|| workingCopy.ObjVerEx.ID == this.ObjVerEx.ID
				|| this.Status == VersionControlStatus.Retired
				|| this.Status == VersionControlStatus.Discarded)
			{
				return hasBeenSynchronized;
			}

			// Levels are walked from most to least significant. Once one synchronizing level is
			// taken from the other copy, every later level is reset to its initial value. For
			// example, 1.4 synchronized to 2.x at level 0 becomes 2.<initial>.
			foreach (var level in Scheme.Levels)
			{
				if (hasBeenSynchronized)
				{
					// we have been synchronized, so set everything left to zero
					this.ResetVersionLevelValue(level);
					continue;
				}

				if (!level.SynchronizeBranches)
				{
					continue;
				}

				// get the synchronizing property value
				var otherBranchValue = workingCopy.ObjVerEx.GetProperty(level.PropertyDef);
				var thisBranchValue = ObjVerEx.GetProperty(level.PropertyDef);

				var comparison = level.Incrementor.Compare(thisBranchValue.Value.DisplayValue, otherBranchValue.Value.DisplayValue);
				// The first synchronizing level where this copy is ahead ends the walk, so lower
				// levels are never compared. A level where both are equal falls through to the
				// next level.
				if (comparison > 0)
				{
					// we are downstream, nothing to be done
					return hasBeenSynchronized;
				}

				if (comparison < 0)
				{
					// we are upstream, so synchronize
					if (this.Status != VersionControlStatus.Released && !resumingFromDiscarded)
						throw new VersionControlException(string.Format(Resources.TextResources.CannotSynchronizeFormat, level.Name, ObjVerEx.ToString(true)));

					hasBeenSynchronized = true;

					requiredCheckOut = ObjVerEx.StartRequireCheckedOut();

					// set status to in progress
					this.Status = VersionControlStatus.InProgress;

					// set the new branch value
					ObjVerEx.SetProperty(otherBranchValue);

					// go to the initial state of the branch workflow
					var workflow = Scheme.BranchProperties[0].Workflow;
					var state = this.Conf.GetFirstStateByStatus(Vault, workflow, VersionControlStatus.InProgress);
					ObjVerEx.SetWorkflowState(workflow, state);

					// set the comment
					var synchronizedComment = string.Format(Resources.TextResources.CommentSynchronizedFormat, level.Name, otherBranchValue.Value.DisplayValue, workingCopy.ObjVerEx.ToString(true));

					ObjVerEx.VersionComment = synchronizedComment;
				}
			}

			// Properties are saved once, after all levels are processed, so a single new version
			// holds the new branch value, the reset levels and the comment together.
			if (hasBeenSynchronized)
			{
				// remove control properties if we just synchronized, because both
				// this and the other wc will have values so saving would fail otherwise
				ObjVerEx.RemoveProperty(VersionSpecificPropertyDef);
				ObjVerEx.RemoveProperty("M-Files.QMS.Signatures");

				ObjVerEx.SaveProperties(null);
				ObjVerEx.EndRequireCheckedOut(requiredCheckOut, -1);

				// invalidate version cache
				version = null;
			}

			return hasBeenSynchronized;
		}

		/// <summary>
		/// Releases a given version
		/// </summary>
		/// <param name="userID"></param>
		/// <returns></returns>
		public ReleasedVersion ReleaseVersion(int userID)
		{
			return ControlledDoc.ReleaseVersion(this, userID);
		}

		/// <summary>
		/// Adds a new version to this working copy
		/// </summary>
		public void NewVersion(int levelIndex)
		{
			ObjVerEx.AssertCheckedOut();

			// A new version can only be started from Released or Discarded. A Discarded copy is
			// only re-entered at level 0 and keeps its numbers.
			if (Status == VersionControlStatus.InProgress || Status == VersionControlStatus.Approved)
				throw new VersionControlException(Resources.TextResources.CannotVersionState);

			if (levelIndex >= Scheme.Levels.Count || levelIndex < 0)
				throw new VersionControlException(Resources.TextResources.CannotVersionLevel);

			// set the version value for the index specified and lower levels
			VersionLevel level = Scheme.Levels[levelIndex];

			if (Status == VersionControlStatus.Discarded)
			{
				// initial version, so don't increment anything
				if (levelIndex != 0)
					throw new VersionControlException(Resources.TextResources.CannotVersionLevel);
			}
			else
			{
				// set the value
				IncrementVersionValue(level);

				// reset all lower levels values
				for (int i = levelIndex + 1; i < Scheme.Levels.Count; ++i)
				{
					ResetVersionLevelValue(Scheme.Levels[i]);
				}
			}

			// invalidate version cache
			version = null;

			// set correct workflow state
			var state = Conf.GetFirstStateByStatus(Vault, level.Workflow, VersionControlStatus.InProgress);
			ObjVerEx.SetWorkflowState(level.Workflow, state);

			// set the version comment
			ObjVerEx.VersionComment = string.Format(Resources.TextResources.CommentNewVersion, level.Action.GetTranslatedText(), string.Join(".", Version));

			// The version-specific property and the signatures reference are not carried into the
			// new version.
			ObjVerEx.RemoveProperty(VersionSpecificPropertyDef);
			ObjVerEx.RemoveProperty("M-Files.QMS.Signatures");
			ObjVerEx.SaveProperties(null);
			// Status is set after SaveProperties and before UpdateVersionLabel, so the label is
			// computed from the freshly saved level values.
			Status = VersionControlStatus.InProgress;
			// update the version label in terms of the new version level
			UpdateVersionLabel();
			Conf.OnWorkingCopyVersioned(Vault, this);
		}

		/// <summary>
		/// Creates and registers a new branch for this working copy
		/// </summary>
		public WorkingCopy CreateNewBranch(int branchPropIndex, object branchValue, int userID = -1)
		{
			// branching is not possible from a state not marked as final
			if (!Final)
				throw new VersionControlException(Resources.TextResources.CannotBranchStatus);

			BranchProperty newBranchProp = Scheme.BranchProperties[branchPropIndex];
			ObjID newBranchObjID = VAFCommon.ExtensionMethods.ResolveItem(Vault, branchValue);

			// assemble the branch value IDs and see if they already exist somewhere
			int[] branchIDs = this.GetBranchValueIDs();
			// The new branch ID replaces only the chosen branch position, and the remaining branch
			// values come from this copy. Any working copy with the same ID tuple makes the branch
			// a duplicate.
			branchIDs[branchPropIndex] = newBranchObjID.ID;

			var sameBranch = ControlledDoc.WorkingCopies.FirstOrDefault(b => b.GetBranchValueIDs().SequenceEqual(branchIDs));
			if (sameBranch != null)
			{
				throw new DuplicateBranchException(sameBranch);
			}

			// build the new properties
			VAFCommon.MFPropertyValuesBuilder builder = new VAFCommon.MFPropertyValuesBuilder(this.Vault, this.ObjVerEx.Properties);
			var newValue = this.ObjVerEx.GetProperty(newBranchProp.PropertyDef);

			// set the new branch value
			if (newBranchObjID.ID == -1)
			{
				builder.Add(newValue.PropertyDef, newValue.Value.DataType, null);
			}
			else
			{
				builder.Add(newValue.PropertyDef, newValue.Value.DataType, newBranchObjID.ID);
			}

			// initial version level values
			foreach (VersionLevel level in this.Scheme.Levels)
			{
				// Levels that synchronize across branches keep this copy's values, and only the
				// non-synchronizing levels restart at their initial value.
				if (!level.SynchronizeBranches)
					builder.Add(this.GetInitialVersionValue(level));
			}

			// remove status
			builder.SetWorkflowState(newBranchProp.Workflow, null);

			// remove the version comment
			builder.Remove(MFBuiltInPropertyDef.MFBuiltInPropertyDefVersionComment);

			// remove system property values
			builder.RemoveSystemProperties();

			// version specific properties
			builder.Remove(VersionSpecificPropertyDef);
			builder.Remove("M-Files.QMS.Signatures");

			// get the latest version containing a PDF
			var sourceFilesEx = UtilitiesModule.IdentifyLatestVersionWithFileExtension(this.ObjVerEx, new string[] { "pdf" }, false) ?? this.ObjVerEx;

			// convert to SourceObjectFiles
			CyviRelAPI.SourceObjectFiles sourceObjectFiles = VAFCommon.MFFileHelper.ObjectFilesToSourceFiles(Vault, sourceFilesEx);

			ObjectVersionAndProperties newObjVerPropsEx = null;

			try
			{
				newObjVerPropsEx = Vault.ObjectOperations.CreateNewObjectEx(
					ObjVerEx.Type,
					builder.Values,
					sourceObjectFiles,
					ObjVerEx.Info.SingleFile,
					false);
			}
			finally
			{
				// The temporary source files are deleted even when object creation throws.
				VAFCommon.MFFileHelper.DeleteSourceFiles(sourceObjectFiles);
			}

			VAFCommon.ObjVerEx newObjVerEx = new VAFCommon.ObjVerEx(Vault, newObjVerPropsEx);

			// have to check-out the controlled document for branching as we need to register the new wc in it
			ControlledDoc.ObjVerEx.CheckOut();

			// we have to do this now because WorkingCopies might have been invalidated by the changes
			// in ControlledDoc.ObjVerEx
			var newWorkingCopy = ControlledDoc.RegisterNewWorkingCopyBranch(newObjVerEx);
			newWorkingCopy.Status = VersionControlStatus.InProgress;

			// notify the user
			Conf.OnWorkingCopyVersioned(Vault, this);

			newWorkingCopy.ObjVerEx.CheckIn(
				string.Format(
					Resources.TextResources.CommentNewBranchFormat,
					ObjVerEx.ToString(true),
					newBranchProp.Action.GetTranslatedText(),
					newObjVerEx.GetPropertyText(newBranchProp.PropertyDef)),
				userID);

			ControlledDoc.ObjVerEx.CheckIn("", -1);

			return newWorkingCopy;
		}

		/// <summary>
		/// Determines if this branch is still upstream to the highest final version in the controlled document
		/// </summary>
		/// <returns></returns>
		public bool IsSynchronizing()
		{
			// if there is only one working copy, then definitely no sync
			if (ControlledDoc.WorkingCopies.Count() < 2)
				return false;

			if (Status != VersionControlStatus.InProgress)
				return false;

			var lastFinalVersion = GetLastFinalVersion();
			var highestWc = ControlledDoc.GetWorkingCopyWithHighestFinalVersion();
			foreach (VersionLevel level in Scheme.Levels)
			{
				// Only the leading run of synchronizing levels is compared, and the loop stops at
				// the first non-synchronizing level.
				if (!level.SynchronizeBranches)
					break;

				// With no final version in this copy's history, a copy with at least one
				// synchronizing leading level is treated as synchronizing.
				if (lastFinalVersion == null)
					// we are the last
					return true;

				var otherMax = highestWc.ObjVerEx.GetPropertyText(level.PropertyDef);
				var current = lastFinalVersion.GetPropertyText(level.PropertyDef);

				if (level.Incrementor.Compare(current, otherMax) < 0)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Moves all the signatures referenced by this working copy to the invalidated signature class
		/// </summary>
		public void InvalidateSignatures()
		{
			var signatures = ObjVerEx.GetDirectReferences("M-Files.QMS.Signatures", false, true);
			if (!signatures.IsNullOrEmpty())
			{
				foreach (var signature in signatures)
				{
					Lookup invalidatedClass = new LookupClass();
					VAFConfig.MFIdentifier invalidatedClassId = "M-Files.QMS.Signature.Class.Invalidated";
					invalidatedClass.Item = (int)invalidatedClassId.Resolve(signature.Vault, typeof(ObjectClass));

					PropertyValue classValue = new PropertyValueClass();
					classValue.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass;
					classValue.Value.SetValueToLookup(invalidatedClass);

					signature.SetProperty(classValue);
					signature.SaveProperties(null);
				}
			}
		}

		/// <summary>
		/// If there are no showstoppers, cancels this working copy
		/// </summary>
		public void Cancel(bool force = false)
		{
			var lastVersion = GetLastVersionByStatus(VersionControlStatus.Retired, VersionControlStatus.Released);

			if (this.Status == VersionControlStatus.Released || this.Status == VersionControlStatus.Retired)
				throw new VersionControlException(Resources.TextResources.CannotCancelRetireReleased);

			this.InvalidateSignatures();

			// If there has never been a released or retired version, cancelling discards the whole
			// branch through Abandon.
			if (lastVersion == null)
			{
				// this is the only version so delete the whole branch
				// this is technically not a cancel anymore, but since cancelling a non-existing version
				// is also called "Cancel", then it's fine
				this.Abandon();
				return;
			}

			if (!force && IsSynchronizing())
				throw new VersionControlException(Resources.TextResources.CannotDiscardSyncBranch);

			bool transitionNeedsSignature = TransitionNeedsSignature(lastVersion);
			// When returning to the earlier state would require a signature, the state is cleared
			// first so the rollback does not go through that signed transition.
			if (transitionNeedsSignature)
			{
				ObjVerEx.RemoveProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefState);
				ObjVerEx.SaveProperties(null);
			}

			// this just restores to the last valid version, but does not require a server op
			this.ObjVerEx.Rollback(lastVersion.Version, Resources.TextResources.CommentBranchVersionCancelled);
		}

		/// <summary>
		/// deletes this branch if there is nothing to be done
		/// </summary>
		public void Abandon()
		{
			if (Status != VersionControlStatus.InProgress && Status != VersionControlStatus.Approved)
				throw new InvalidStatusChangeException(this, VersionControlStatus.Discarded);

			if (GetLastReleasedVersion() != null)
				throw new VersionControlException(Resources.TextResources.CannotDiscardReleasedBranch);

			if (Status == VersionControlStatus.Approved)
			{
				// approved versions can be used to synchronize upstream branches so we need to check
				// for that that we don't have this relation.
				// If there are no other working copies, IsSynchronizing will return false
				if (this.ControlledDoc.WorkingCopies.Count(b => b.IsSynchronizing()) > 0)
					throw new VersionControlException(Resources.TextResources.CannotDiscardSyncBranch);
			}

			// this will change the version which might trigger this to updated the controlled document
			bool requiredCheckOut = ObjVerEx.StartRequireCheckedOut();

			// we are the last remaining branch, change state to discarded
			Status = VersionControlStatus.Discarded;

			// remove the workflow and the state because we are discarded
			ObjVerEx.RemoveProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow);
			ObjVerEx.RemoveProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefState);

			// lock
			this.Lock();

			this.ObjVerEx.VersionComment = Resources.TextResources.CommentBranchDiscarded;
			ObjVerEx.SaveProperties();
			ObjVerEx.EndRequireCheckedOut(requiredCheckOut, -1);

			// When the last non-discarded copy is discarded, the controlled document is discarded
			// too.
			if (ControlledDoc.WorkingCopies.All(b => b.Status == VersionControlStatus.Discarded))
			{
				ControlledDoc.Discard();
			}
		}

		/// <summary>
		/// undoes Discard() or Retire()
		/// </summary>
		public void Resume()
		{
			if (Status != VersionControlStatus.Retired && Status != VersionControlStatus.Discarded)
				throw new InvalidStatusChangeException(this, VersionControlStatus.Undefined);

			bool fromDiscarded = false;
			VAFCommon.ObjVerEx lastVersion;

			// Discarded copies resume from their last InProgress version. Retired copies resume
			// from their last final version and also get back its effective date.
			if (Status == VersionControlStatus.Discarded)
			{
				// get the last InProgress version
				lastVersion = GetLastVersionByStatus(VersionControlStatus.InProgress);
				fromDiscarded = true;
			}
			else
			{
				// get the last final version
				lastVersion = GetLastFinalVersion();
			}

			var builder = new VAFCommon.MFPropertyValuesBuilder(this.Vault);

			// get the relevant properties for this object
			builder.CopyFrom(lastVersion,
				VersionControl.Property.ControlledStatus,
				MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow,
				MFBuiltInPropertyDef.MFBuiltInPropertyDefState);

			// only to a full resume if the branch is not discarded
			if (!fromDiscarded)
			{
				var effectiveDatePropDef = Vault.PropertyDefOperations.GetPropertyDefIDByAlias("M-Files.ComplianceKit.EffectiveDate");
				PropertyValue effectiveDateValue = null;
				lastVersion.TryGetProperty(effectiveDatePropDef, out effectiveDateValue);
				if( effectiveDateValue != null)
				{
					builder.Add(effectiveDateValue);
				}
			}
			builder.CopyFrom(lastVersion,
				Scheme.Levels.Select(level => level.PropertyDef));
			// All the other properties associated with this object class should remain untouched
			builder.Add(MFBuiltInPropertyDef.MFBuiltInPropertyDefVersionComment, MFDataType.MFDatatypeMultiLineText,
				Resources.TextResources.CommentBranchVersionResumed);

			// go!
			this.ObjVerEx.SaveProperties(builder.Values);

			// see if we have to synchronize
			var highestWc = ControlledDoc.GetWorkingCopyWithHighestFinalVersion();
			if (highestWc != null)
			{
				Synchronize(highestWc, fromDiscarded);
			}

			if (ControlledDoc.Status == VersionControlStatus.Discarded)
			{
				// need to resume controlled doc
				ControlledDoc.Resume();
			}
			var cleared = false;

			foreach (var release in this.ReleasedVersions)
			{
				if (release.Status != VersionControlStatus.Retired)
				{
					// The OR is evaluated with the call on the left, so every non-retired release
					// has its scheduled retirement cleared, even after one has already returned
					// true.
					cleared = release.ClearScheduledRetirement() || cleared;
				}
			}
			if (cleared)
			{
				ControlledDoc.ClearScheduledRetirement();
			}
		}

		/// <summary>
		/// Retires this working copy
		/// </summary>
		public void Retire(DateTime? retireDate = null)
		{
			// Retiring needs at least one released version in history. After that, the copy must
			// be Released, or it must be InProgress and still synchronizing. So an upstream branch
			// whose sync has started can be retired, but a plain in-progress draft cannot.
			if (GetLastVersionByStatus(VersionControlStatus.Released) == null || 
				(Status != VersionControlStatus.Released && (!IsSynchronizing() || Status != VersionControlStatus.InProgress)))
			{
				throw new InvalidStatusChangeException(this, VersionControlStatus.Retired);
			}

			this.Status = VersionControlStatus.Retired;

			// remove the workflow and the state because we are retired
			ObjVerEx.RemoveProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow);
			ObjVerEx.RemoveProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefState);
			this.ObjVerEx.VersionComment = Resources.TextResources.CommentBranchVersionRetired;
			// lock
			this.Lock();

			ObjVerEx.SaveProperties();

			// retire the released versions
			if (retireDate.HasValue)
			{
				PropertyValue valueRetirementDate = new PropertyValue();
				valueRetirementDate.Value.SetValue(MFDataType.MFDatatypeDate, retireDate);

				var ctrlDocRequiredCheckOut = ControlledDoc.ObjVerEx.StartRequireCheckedOut();

				foreach (var release in this.ReleasedVersions)
				{
					if (release.Status != VersionControlStatus.Retired)
					{
						release.ScheduleRetirement(valueRetirementDate);
					}
				}
				// The controlled document gets the date only when no working copy is still
				// current, meaning each one is Discarded or Retired.
				if (!this.ControlledDoc.WorkingCopies.Any(wc => wc.Current))
				{
					// all the working copies are retired. we need to set retirement date on controlled doc as well
					this.ControlledDoc.ObjVerEx.Refresh();
					this.ControlledDoc.ScheduleRetirement(valueRetirementDate);
				}

				this.ControlledDoc.ObjVerEx.EndRequireCheckedOut(ctrlDocRequiredCheckOut, -1);
			}
		}

		/// <summary>
		/// Retrieves the last approved version
		/// </summary>
		/// <returns></returns>
		public VAFCommon.ObjVerEx GetLastApprovedVersion()
		{
			return GetLastVersionByStatus(VersionControlStatus.Approved);
		}

		/// <summary>
		/// Retrieves the last released version
		/// </summary>
		/// <returns></returns>
		public VAFCommon.ObjVerEx GetLastReleasedVersion()
		{
			return GetLastVersionByStatus(VersionControlStatus.Released);
		}

		/// <summary>
		/// Retrieves the last final version
		/// </summary>
		/// <returns></returns>
		public VAFCommon.ObjVerEx GetLastFinalVersion()
		{
			// get last approved or last released
			return GetLastVersionByStatus(VersionControlStatus.Approved, VersionControlStatus.Released);
		}

		/// <summary>
		/// Retrieves the ReleasedVersion that has the same version values and branches as this working copy
		/// </summary>
		/// <returns></returns>
		public ReleasedVersion GetCurrentReleasedVersion()
		{
			var propsToMatch = Scheme.Levels.Select(l => l.PropertyDef)
				.Concat(Scheme.BranchProperties.Select(bp => bp.PropertyDef))
				.ToArray();

			return ControlledDoc.ReleasedVersions.FirstOrDefault(r => r.ObjVerEx.HasMatchingValues(ObjVerEx.Properties, propsToMatch));
		}

		public void ResetVersionLevelValue(VersionLevel level)
		{
			this.ObjVerEx.SetProperty(this.GetInitialVersionValue(level));
		}

		/// <summary>
		/// Asserts that the working copy is in a consistent state 
		/// </summary>
		/// <throws>VersionControlException if ObjectVersion is not valid or in an invalid state</throws>
		public void AssertValid(bool serverUser = false)
		{
			List<object> mandatoryProps = new List<object>
			{
				VersionControl.Property.ControlledDocument,
				VersionControl.Property.ControlledStatus
			};

			mandatoryProps.AddRange(Scheme.Levels.Select(l => l.PropertyDef));
			mandatoryProps.AddRange(Scheme.BranchProperties.Select(bp => bp.PropertyDef));

			foreach (var prop in mandatoryProps)
			{
				if (!ObjVerEx.HasProperty(prop))
				{
					var propDefID = VAFCommon.ExtensionMethods.ResolveID(Vault, typeof(PropertyDef), prop);
					var propDef = Vault.PropertyDefOperations.GetPropertyDef(propDefID);
					throw new VersionControlException(string.Format(Resources.TextResources.MissingPropertyFormat, propDef.Name));
				}
			}

			if(!serverUser)
			{
				// see if we can manualy change any version control related values
				var changes = new VAFCommon.ObjVerChanges(this.ObjVerEx);
				List<VAFConfig.MFIdentifier> protectedProps = new List<VAFConfig.MFIdentifier>();

				protectedProps.AddRange(Scheme.Levels.Select(l => l.PropertyDef));
				protectedProps.AddRange(Scheme.BranchProperties.Select(bp => bp.PropertyDef));

				foreach (var prop in protectedProps)
				{
					// Removing a protected property is allowed, and only adds or value changes are
					// rejected. Server-user calls skip this check.
					if (changes.Changed.Any(change => change.ChangeType != VAFCommon.PropertyValueChangeType.PropertyValueChangeTypeRemoved
						&& change.PropertyDef == prop.ID))
					{
						throw new VersionControlException("The version level and branch properties cannot be changed manually.");
					}
				}
			}
		}

		public bool IsReleasedVersion(int version)
		{
			foreach (var release in ReleasedVersions)
			{
				foreach ( Lookup l in release.ObjVerEx.GetLookups(VersionControl.Property.CreatedFrom))
				{
					if (l.Item == this.ObjVerEx.ID && l.Version == version)
						return true;
				}
			}
			return false;
		}

		#region ---------- Extracted Methods ---------------------


		

		/// <summary>
		///  Gets the value of this working copy's branches
		/// </summary>
		/// <returns></returns>
		public int[] GetBranchValueIDs()
		{
			return this.Scheme.BranchProperties.Select(bp => this.ObjVerEx.GetLookupID(bp.PropertyDef)).ToArray();
		}
		#endregion


		/// <summary>
		/// configures the version level and branch prop values as a consequence of a
		/// modification in any of the initial value sources. This is different than
		/// synchronization because all the other version levels are not touched
		/// </summary>
		public bool AdjustVersioningValues()
		{
			if (Status != VersionControlStatus.InProgress)
			{
				throw new InvalidOperationException(Resources.TextResources.CannotAdjustVersionValues);
			}

			var changedSomething = false;
			var comment = "";

			foreach (var level in this.Scheme.Levels)
			{
				// see if this is managed by a source
				if (!level.InitialValueSource.IsNullOrUnresolved())
				{
					var initialValueSource = this.ObjVerEx.GetProperty(level.InitialValueSource);
					if (initialValueSource != null
						&& !initialValueSource.Value.IsNULL())
					{
						var newValue = VersionIncrementingBehavior.Factory(initialValueSource.Value.Value.ToString());
						var oldValue = VersionIncrementingBehavior.Factory(level.InitialValue.ToString());

						// The source value must produce the same incrementing behaviour type as
						// the level's configured initial value, or nothing is adjusted and the
						// call throws.
						if (newValue.GetType() != oldValue.GetType())
						{
							// maybe something wrong, type of new value should not be different to old one
							throw new InvalidOperationException(string.Format(Resources.TextResources.InvalidVersionValueType, level.Name));
						}

						changedSomething = true;
						var current = this.ObjVerEx.GetProperty(level.PropertyDef);

						comment += string.Format(Resources.TextResources.CommentAdjustedVersionValueFormat + "\n", level.Name, current.GetValueAsUnlocalizedText(), initialValueSource.GetValueAsUnlocalizedText());

						ObjVerEx.SetProperty(level.PropertyDef, current.Value.DataType, initialValueSource.Value.Value);
						// Each source property is removed once applied, so a later call does not
						// apply it again.
						this.ObjVerEx.RemoveProperty(level.InitialValueSource);
						this.version = null;
					}
				}
			}

			// branchIndex has to follow the position in Scheme.BranchProperties, because
			// GetAvailableBranchValues is queried by index.
			var branchIndex = 0;
			foreach (var branch in Scheme.BranchProperties)
			{
				if (!branch.InitialValueSource.IsNullOrUnresolved())
				{
					var initialValueSource = this.ObjVerEx.GetProperty(branch.InitialValueSource);
					if (initialValueSource != null)
					{
						if (!initialValueSource.Value.IsNULL())
						{
							// check if new value does not exist in the controlled document yet
							var branchValues = this.ControlledDoc.GetAvailableBranchValues(branchIndex, this);
							var objID = this.ObjVerEx.GetLookupID(branch.InitialValueSource);
							// The source value must still be free in the controlled document,
							// meaning it appears among the available branch values; otherwise the
							// copy would duplicate an existing branch.
							if (!branchValues.ContainsKey(objID))
							{
								// this cannot be selected probably, so don't allow - it basically dupes this working copy
								// also keep in mind that the branch objects are not checked out when this operation is being done,
								// so checking this before is safe
								throw new Exception(string.Format(Resources.TextResources.DuplicateBranchFormat, initialValueSource.GetValueAsLocalizedText(), ""));
							}

							changedSomething = true;
							var current = this.ObjVerEx.GetProperty(branch.PropertyDef);
							comment += string.Format(Resources.TextResources.CommentAdjustedVersionValueFormat + "\n", branch.Name, current.GetValueAsUnlocalizedText(), initialValueSource.GetValueAsUnlocalizedText());

							ObjVerEx.SetProperty(branch.PropertyDef, current.Value.DataType, initialValueSource.Value.Value);
							this.ObjVerEx.RemoveProperty(branch.InitialValueSource);
							this.branchVals = null;
						}
					}
				}
				branchIndex++;
			}

			if (changedSomething)
			{
				// version
				this.ObjVerEx.VersionComment = comment;
				this.ObjVerEx.SaveProperties();
			}
			return changedSomething;
		}


		/// <summary>
		/// Gets the UI actions to be displayed for this object
		/// </summary>
		/// <param name="userSession"></param>
		/// <param name="accessCheckOnly">whether to build only the list of actions regardless of Disable*Button configuration for this class</param>
		/// <returns></returns>
		public List<UIExtAction> GetVisibleUIExtensibilityActions(SessionInfo userSession, bool accessCheckOnly = false)
		{
			var uiTasks = new List<UIExtAction>();

			if (!HasModificationRights(userSession))
				return uiTasks;

			// Approved copies offer Cancel without the edit check that in-progress copies need.
			if ((ObjVerEx.CanCurrentUserEdit(userSession) && this.Status == VersionControlStatus.InProgress) || this.Status == VersionControlStatus.Approved)
			{
				uiTasks.Add(new UIExtAction { Name = Resources.TextResources.VersionControlBranchActionCancel, Method = nameof(Cancel) });
			}

			if (Status == VersionControlStatus.Retired || Status == VersionControlStatus.Discarded)
			{
				uiTasks.Add(new UIExtAction { Name = Resources.TextResources.VersionControlBranchActionResume, Method = nameof(Resume) });
			}

			if (Status == VersionControlStatus.Released)
			{
				// With accessCheckOnly, DisableRetireButton is ignored so that permission checks
				// still see Retire.
				if (accessCheckOnly || Class.DisableRetireButton != true)
					uiTasks.Add(new UIExtAction { Name = Resources.TextResources.VersionControlBranchActionRetire, Method = nameof(Retire) });

				// add versioning
				for (int i = 0; i < Scheme.Levels.Count; i++)
				{
					var level = Scheme.Levels[i];
					uiTasks.Add(new UIExtAction
					{
						Id = VersionControl.GetVersionActionId(Scheme, level),
						Name = level.Action.GetTranslatedText(),
						Method = "Version",
						Arguments = new List<object>() { i.ToString() }
					});
				}
			}

			if (Final)
			{
				// add branching for branches that exist in document
				for (int i = 0; i < Scheme.BranchProperties.Count; i++)
				{
					// A branch action is listed only when at least one value is still available
					// for that branch property.
					if (ControlledDoc.GetAvailableBranchValues(i, this).Any())
					{
						var branchProp = Scheme.BranchProperties[i];
						uiTasks.Add(new UIExtAction
						{
							Id = VersionControl.GetBranchActionId(Scheme, branchProp),
							Name = branchProp.Action.GetTranslatedText(),
							Method = "Branch",
							Arguments = new List<object>() { i.ToString() }
						});
					}
				}
			}

			return uiTasks;
		}
		public bool IsActionAvailableForUser(string action, SessionInfo userSession)
		{
			var result = this.GetVisibleUIExtensibilityActions(userSession, true).FirstOrDefault(uiExtAction => uiExtAction.Method == action) != null;

			// Retire may still be allowed without a visible Retire action: if this copy has a
			// released version and is still in progress on an upstream branch, a user with
			// modification rights may retire it during a synchronization.
			if (!result && action == nameof(Retire) && !this.IsFirstVersion(false))
			{
				// if no retire UI extension action, and it's not retire first version, then allow both
				// retiring during a sync op (the retire UI action should work)
				if (this.IsSynchronizing() && this.HasModificationRights(userSession))
				{
					result = true;
				}
			}

			return result;
		}

		public int CompareTo(WorkingCopy other)
		{
			if (other == null)
				return -1;

			// Only version levels are compared, and branch values are ignored. A missing level
			// counts as lower, and equal level values give 0 even across different branches.
			var maxLength = Math.Max(this.Version.Length, other.Version.Length);
			for (int i = 0; i < maxLength; ++i)
			{
				if (i >= this.Version.Length)
				{
					// even with same version, if I get here, the other branch has more detail, so it's higher
					return 1;
				}
				if (i >= other.Version.Length)
				{
					// even with same version, if I get here, the other branch has more detail, so it's higher
					return -1;
				}

				var comp = Scheme.Levels[i].Incrementor.Compare(Version[i], other.Version[i]);
				if (comp != 0)
				{
					return comp;
				}
			}

			// if we get here, we have nothing more to compare, so they're equal (even if they have
			// other details in the branches)
			return 0;
		}

		public int CompareTo(object obj)
		{
			if (obj == null)
				return -1;

			WorkingCopy other = obj as WorkingCopy;
			if (other == null)
				throw new ArgumentException("obj");

			return CompareTo(other);
		}

		public bool IsFirstVersion(bool canBeReleased)
		{
			if (!canBeReleased)
				return this.GetLastReleasedVersion() == null;

			int releases = ReleasedVersions.Length;
			// With canBeReleased set, the result is true only when no released version shares this
			// copy's branch values; when Released, "releases < 1" means no matching
			// ReleasedVersion has been registered for it yet.
			return (Status != VersionControlStatus.Released && releases == 0) || (Status == VersionControlStatus.Released && releases < 1);
		 }

		#region ---------- Static Methods ----------------------------

		public static WorkingCopy Load(VersionControlConfiguration conf, VAFCommon.ObjVerEx workingCopy, UtilitiesModule utilModule = null)
		{
			// the twisted thing is this should be required, because otherwise Scheme.GetBranchAvailableBranchValues
			// would not work. On the other hand it will work for a controlled doc that has a version control doc object
			// type which has both class BaseClass and class ControlledClass properties associated. 
			VAFCommon.ObjVerEx controlledDoc = workingCopy.GetDirectReference(VersionControl.Property.ControlledDocument);
			if (controlledDoc == null)
				return null;

			ControlledDocument controlled = new ControlledDocument(conf, controlledDoc);
			controlled.UtilitiesModule = utilModule;
			WorkingCopy loadedCopy = controlled.WorkingCopies.FirstOrDefault(wc => wc.ObjVerEx.Type == workingCopy.Type && wc.ObjVerEx.ID == workingCopy.ID);
			if (loadedCopy != null)
			{
				loadedCopy.ObjVerEx = workingCopy;
			}

			return loadedCopy;

		}

		public static WorkingCopy CreateTrunk(VersionControlConfiguration conf, VAFCommon.ObjVerEx workingCopyEx, UtilitiesModule utilModule = null)
		{
			Vault vault = workingCopyEx.Vault;

			// first create the controlled document
			ControlledDocument controlledDoc = ControlledDocument.Create(conf, workingCopyEx);
			controlledDoc.UtilitiesModule = utilModule;
			WorkingCopy vwc = controlledDoc.WorkingCopies.First(b => b.ObjVerEx.Equals(workingCopyEx));
			workingCopyEx = vwc.ObjVerEx;

			// then allocate all other properties (not belonging to this class) that we need to keep the same
			VAFCommon.MFPropertyValuesBuilder builder = new VAFCommon.MFPropertyValuesBuilder(vault, workingCopyEx.Properties);
			// Properties from the source object's class are dropped, so only properties outside
			// that class carry over before the working-copy class is applied.
			foreach (AssociatedPropertyDef pd in vault.ClassOperations.GetObjectClass(workingCopyEx.Class).AssociatedPropertyDefs)
			{
				builder.Remove(pd.PropertyDef);
			}

			// some styff
			builder.SetClass(controlledDoc.WorkingCopyClass);
			builder.Add(VersionControl.Property.ControlledDocument.Resolve(vault, typeof(PropertyDef)), MFDataType.MFDatatypeLookup, controlledDoc.ObjVerEx.ID);

			// set the version levels
			foreach (VersionLevel versionLevel in vwc.Scheme.Levels)
			{
				versionLevel.PropertyDef.Resolve(vault, typeof(PropertyDef));
				PropertyDef verLevelPropDef = vault.PropertyDefOperations.GetPropertyDef((int)versionLevel.PropertyDef);

				// Existing level and branch values are kept, and only missing ones fall back to
				// the configured initial values.
				if (workingCopyEx.HasValue(versionLevel.PropertyDef))
				{
					builder.Add(workingCopyEx.GetProperty(versionLevel.PropertyDef));
				}
				else
				{
					builder.Add(versionLevel.PropertyDef, verLevelPropDef.DataType, versionLevel.InitialValue);
				}
			}

			// the branch values
			foreach (BranchProperty branchProperty in vwc.Scheme.BranchProperties)
			{
				branchProperty.PropertyDef.Resolve(vault, typeof(PropertyDef));
				PropertyDef branchPropDef = vault.PropertyDefOperations.GetPropertyDef((int)branchProperty.PropertyDef);

				if (workingCopyEx.HasValue(branchProperty.PropertyDef))
				{
					builder.Add(workingCopyEx.GetProperty(branchProperty.PropertyDef));
				}
				else
				{
					var obj = VAFCommon.ExtensionMethods.ResolveItem(vault, branchProperty.InitialValue);
					builder.Add(branchProperty.PropertyDef, branchPropDef.DataType, obj.ID);
				}
			}

			// set status
			var firstWorkflow = vwc.Scheme.Levels[0].Workflow;
			var firstState = conf.GetFirstStateByStatus(vault, firstWorkflow, VersionControlStatus.InProgress);

			builder.SetWorkflowState(firstWorkflow, firstState);

			// make sure we keep the required properties that are not added by a valueList, but implicitly by the property being marked as "Required"
			foreach (AssociatedPropertyDef pd in vault.ClassOperations.GetObjectClass(controlledDoc.WorkingCopyClass).AssociatedPropertyDefs)
			{
				// Required properties of the working-copy class that were dropped above are put
				// back when the source object holds a value for them.
				if (pd.Required && builder.Values.IndexOf(pd.PropertyDef) == -1)
				{
					if (workingCopyEx.HasValue(pd.PropertyDef))
						builder.Add(workingCopyEx.GetProperty(pd.PropertyDef));
				}
			}

			workingCopyEx.SaveProperties(builder.Values);

			// set the version control wrapper state
			vwc.Status = VersionControlStatus.InProgress;

			// Values from the initial-value sources are applied after the first save, and only
			// then is the label built, so it reflects the adjusted numbers.
			vwc.AdjustVersioningValues();
			// update the version label
			vwc.UpdateVersionLabel();

			conf.OnWorkingCopyVersioned(vault, vwc);

			return vwc;
		}

		#endregion ----- Static Methods ------------------------------

		#region ---------- Private Methods ---------------------------

		private PropertyValue GetInitialVersionValue(VersionLevel level)
		{
			level.PropertyDef.Resolve(Vault, typeof(PropertyDef));
			PropertyDef propDef = Vault.PropertyDefOperations.GetPropertyDef((int)level.PropertyDef);

			PropertyValue result = new PropertyValueClass();

			result.PropertyDef = (int)level.PropertyDef;
			result.Value.SetValue(propDef.DataType, level.InitialValue);

			return result;
		}

		private void IncrementVersionValue(VersionLevel level)
		{
			var current = ObjVerEx.GetProperty(level.PropertyDef);
			var newValueObj = level.Incrementor.IncrementValue(current.Value.DisplayValue);

			ObjVerEx.SetProperty(current.PropertyDef, current.Value.DataType, newValueObj);
		}

		/// <summary>
		/// Retrieves the latest version containing the provided status
		/// </summary>
		/// <param name="status"></param>
		/// <returns></returns>
		private VAFCommon.ObjVerEx GetLastVersionByStatus(params VersionControlStatus[] status)
		{
			// Status IDs are resolved lazily on each Contains call, because the LINQ query is not
			// materialized.
			var statusIDs = status.Select(s => VersionControl.IDFromStatus(Vault, s));

			// History is scanned in the order ObjVerEx.History yields it, and the first version
			// whose controlled status matches any requested status is returned. Null means no
			// version ever had such a status.
			foreach (VAFCommon.ObjVerEx h in ObjVerEx.History)
			{
				if (statusIDs.Contains(h.GetLookupID(VersionControl.Property.ControlledStatus)))
					return h;
			}

			return null;
		}

		private bool TransitionNeedsSignature(VAFCommon.ObjVerEx lastVersion)
		{
			int stateFrom = ObjVerEx.State;
			int stateTo = lastVersion.State;

			// Workflow state -1 is passed as 0 when querying the transition signature settings.
			if (stateFrom == -1)
				stateFrom = 0;

			if (stateTo == -1)
				stateTo = 0;

			// check if the transition requires a signature
			var signatureSettings = Vault.WorkflowOperations.GetStateTransitionSignatureSettings(stateFrom, stateTo);
			if (signatureSettings != null && signatureSettings.IsRequired)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Locks this object
		/// </summary>
		private bool Lock()
		{
			// might be valid to exist a scenario where there is no permission for changes
			if (!VersionControl.NACL.LockedNACL.IsResolved)
				VersionControl.NACL.LockedNACL.Resolve(ObjVerEx.Vault, typeof(NamedACL));

			// The named ACL is applied only when the identifier resolved, since -1000 is treated
			// as unresolved. Lock returns false and changes nothing otherwise.
			if (VersionControl.NACL.LockedNACL.ID != -1000)
			{
				ObjVerEx.Vault.ObjectOperations.ChangePermissionsToNamedACL(ObjVerEx.ObjVer, (int)VersionControl.NACL.LockedNACL, true);
				return true;
			}
			else
			{
				return false;
			}
		}

		private bool HasModificationRights(SessionInfo userSession)
		{
			if (!userSession.LicenseAllowsModifications)
				return false;

			if (!ObjVerEx.CanCurrentUserRead(userSession))
				return false;

			return true;
		}

		#endregion ------ Private Methods --------------------------
	}
}
