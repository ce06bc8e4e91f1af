using System;
using System.Collections.Generic;
using System.Linq;
using CyviRelAPI;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.Resources;
using CyviRel.ComplianceKit.Utilities;

namespace CyviRel.ComplianceKit.VersionControl
{
	public class ControlledDocument : VersionControlObjectWrapperBase
	{
		/// <summary>
		/// Utilities module (optinal) that provides utility functions.
		/// </summary>
		public UtilitiesModule UtilitiesModule { get; set; }

		private VersionControlConfiguration conf;
		public override VersionControlConfiguration Conf { get { return conf; } }

		private VersionControlledClass vcClass;
		public override VersionControlledClass Class { get { return vcClass; } }

		private VersioningScheme scheme;
		public override VersioningScheme Scheme { get { return scheme; } }

		public int WorkingCopyClass
		{
			get
			{
				// Falls back to the framework's default branch class when the class configuration
				// names none.
				if (Class.WorkingCopyClass != null && !Class.WorkingCopyClass.IsEmpty)
					return Class.WorkingCopyClass.Resolve(Vault, typeof(CyviRelAPI.ObjectClass), false).ID;
				else
					return Vault.ResolveID(typeof(CyviRelAPI.ObjectClass), VersionControl.Class.Branch);
			}
		}

		public int ReleasedVersionClass
		{
			get
			{
				// Falls back to the framework's default released-version class when none is
				// configured.
				if(Class.ReleasedVersionClass != null && !Class.ReleasedVersionClass.IsEmpty)
					return Class.ReleasedVersionClass.Resolve(Vault, typeof(CyviRelAPI.ObjectClass), false).ID;
				else 
					return Vault.ResolveID(typeof(CyviRelAPI.ObjectClass), (MFIdentifier)"M-Files.VersionControl.ReleasedVersion");
			}
		}

		private List<WorkingCopy> workingCopies;
		public IEnumerable<WorkingCopy> WorkingCopies 
		{ 
			get 
			{
				if (workingCopies == null)
					LoadWorkingCopies();

				// Skip(0) hands out a read-only view instead of the list itself, so callers can't
				// cast it back and mutate the cache. The view still reflects later Add calls.
				return workingCopies.Skip(0);
			}
		}

		private List<ReleasedVersion> releasedVersions;
		public IEnumerable<ReleasedVersion> ReleasedVersions
		{
			get
			{
				if (releasedVersions == null)
					LoadReleasedVersions();
				return releasedVersions.Skip(0);
			}
		}

		private static readonly VersionControlStatus[] validStatuses = new VersionControlStatus[]
		{ VersionControlStatus.InProgress, VersionControlStatus.Discarded, VersionControlStatus.Released, VersionControlStatus.Retired };
		public override IEnumerable<VersionControlStatus> ValidStatuses { get { return validStatuses; } }

		private List<VersionCollection> versionCollections;
		public IEnumerable<VersionCollection> Collections
		{
			get
			{
				if (versionCollections == null)
					LoadVersionCollections();
				return versionCollections.Skip(0);
			}
		}

		private static readonly VersionControlStatus[] validAlignmentStatusChanges = new VersionControlStatus[0];
		public override IEnumerable<VersionControlStatus> ValidAlignmentStatusChanges { get { return validAlignmentStatusChanges; } }

		private int[] blackList;
		protected int[] BlackListedProperties
		{
			get
			{
				// Resolved once per instance and cached, so configuration changes apply only to
				// new instances.
				if (blackList == null)
				{
					List<int> list = new List<int>();

					if (Class.BlackListPropertiesFromControlledDoc != null)
						foreach (MFIdentifier id in Class.BlackListPropertiesFromControlledDoc)
							list.Add(id.Resolve(Vault, typeof(CyviRelAPI.PropertyDef), false).ID);

					blackList = list.ToArray();
				}

				return blackList;
			}
		}

		private int[] whiteList;
		protected int[] WhiteListedProperties
		{
			get
			{
				if (whiteList == null)
				{
					List<int> list = new List<int>();

					if(Class.WhiteListPropertiesFromWorkingCopy != null)
						foreach(MFIdentifier id in Class.WhiteListPropertiesFromWorkingCopy)
							list.Add(id.Resolve(Vault, typeof(CyviRelAPI.PropertyDef), false).ID);

					whiteList = list.ToArray();
				}

				return whiteList;
			}
		}


		public ControlledDocument(VersionControlConfiguration conf, ObjVerEx objVerEx) : base(objVerEx) 
		{ 
			if (conf == null)
				throw new ArgumentNullException("conf");
			this.conf = conf;

			// Throws if the object's class is not configured for version control, so every
			// instance has a Class.
			vcClass = conf.GetClassConfiguration(objVerEx.Vault, objVerEx.Class);

			if (vcClass == null)
				throw new VersionControlException(String.Format(TextResources.ReferencedDocumentNotVersionControlled, ObjVerEx.ToString(true)));

			scheme = conf.GetSchemeDefinition(Class.Scheme);
		}

		public bool UpdateAutoCalculatedProperties(int userID, bool commit = true, ReleasedVersion skippedVersion = null)
		{
			// 1. Save reference to current release versions and working copies in IsControlled and RelVersions property. 
			PropertyValues originalProperties = ObjVerEx.Properties.Clone();
			// The original values are snapshotted first so the save below happens only if the
			// membership list or flag actually changed.
			ObjVerEx.SetProperty(VersionControl.Property.IsVersionControlled, MFDataType.MFDatatypeBoolean, true);
			
			// Working copies come first, then released versions. Both are in their sorted order.
			int[] refs = WorkingCopies.Select(wc => wc.ObjVerEx.ID).Concat(ReleasedVersions.Select(rv => rv.ObjVerEx.ID)).ToArray();
			ObjVerEx.SetProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefCollectionMemberDocuments, MFDataType.MFDatatypeMultiSelectLookup, refs);

			bool changed = false;
			if (commit && !ObjVerEx.HasMatchingValues(originalProperties, MFBuiltInPropertyDef.MFBuiltInPropertyDefCollectionMemberDocuments, VersionControl.Property.IsVersionControlled))
			{
				ObjVerEx.SaveProperties(null);
				changed = true;
			}

			// 2. Sync properties of controlled document to any released version that is current.
			if (!Conf.DisablePropertySync)
			{
				ObjVerChanges changes = new ObjVerChanges(ObjVerEx);
				// White-listed properties are excluded, so values entered on a released version
				// are not overwritten by the controlled document.
				int[] syncedProperties = GetSignificantProperties(userID, true);
				
				// Compares against the previous version of this object, so released versions are
				// written only when a synced property changed.
				if(changes.HasChanged(syncedProperties))
				{
					// Properties have changed, copy them to the versions.
					MFPropertyValuesBuilder versionPropertyUpdater = new MFPropertyValuesBuilder(Vault);
					versionPropertyUpdater.CopyFrom(ObjVerEx, syncedProperties);

					foreach (ReleasedVersion version in ReleasedVersions)
					{
						// Only current released versions receive synced values.
						if((skippedVersion != null && version.ObjVerEx.ID == skippedVersion.ObjVerEx.ID) || !version.Current)
							continue;

						version.ObjVerEx.SaveProperties(versionPropertyUpdater.Values);
					}

				}
			}

			// 3. Mark controlled document as discarded if all working copies are discarded
			if (WorkingCopies.Any() && this.Status != VersionControlStatus.Discarded)
				if (WorkingCopies.All(b => b.Status == VersionControlStatus.Discarded))
					this.Discard();

			// 4. Check for retirement
			PropertyValue retireProperty = null;
			// One released version that is not retired and has no retire date cancels retirement
			// for the whole document. Otherwise the latest date wins. Example: dates 1 May and 1
			// June plus a retired version with no date give 1 June. Add one non-retired version
			// with no date and the result is null.
			foreach (ReleasedVersion version in ReleasedVersions)
			{
				PropertyValue propValue = version.ObjVerEx.GetProperty(VersionControl.Property.RetireDate);

				// If any released version is not retired and has the retire property set to NULL, no
				// retire date for the controlled document can exist 
				if (propValue == null || propValue.Value.IsNULL())
				{
					if (version.Status == VersionControlStatus.Retired)
						continue;

					retireProperty = null;
					break;
				}

				// Otherwise we find the most recent retirement date
				if (retireProperty == null || propValue.Value.CompareTo(retireProperty.Value) > 0)
					retireProperty = propValue;
			}

			// No qualifying date clears any scheduled retirement, and a date schedules one. Either
			// result is OR-ed into changed, so an earlier save in step 1 is still reported.
			if (retireProperty == null)
				changed = ClearScheduledRetirement() || changed;
			else
				changed = ScheduleRetirement(retireProperty) || changed;

			return changed;
		}

		public ReleasedVersion ReleaseVersion(WorkingCopy workingCopy, int userID)
		{
			// Raise event before a release
			Conf.OnBeforeWorkingCopyReleased(Vault, workingCopy);

			workingCopy.Status = VersionControlStatus.Released;
			
			// Don't create two released versions with the same version number (may happen if there are two concurrent releases.
			ReleasedVersion previousReleasedVersion = workingCopy.GetCurrentReleasedVersion();
			if (previousReleasedVersion != null)
			{
				// Update the version collection also
				CreateOrUpdateVersionCollections(previousReleasedVersion);
				// A released version already exists for this working copy, for example after two
				// releases ran at the same time. It is reused and only its collections are
				// updated, so no second object gets the same version number.
				return previousReleasedVersion;
			}


				// Be very careful with the source file reference.
				bool wasUsingTemporaryFile = this.ObjVerEx.StartRequireCheckedOut();
			ObjectClass vaultObjectClass = Vault.ClassOperations.GetObjectClass(ObjVerEx.Class);
			MFPropertyValuesBuilder builder = new MFPropertyValuesBuilder(Vault);
			builder.SetClass(ReleasedVersionClass);

			foreach (AssociatedPropertyDef assType in vaultObjectClass.AssociatedPropertyDefs) 
			{
				// Black-listed properties are never copied from the controlled document into a
				// release.
				if (BlackListedProperties.Contains(assType.PropertyDef))
					continue;

				builder.CopyFrom(ObjVerEx, (MFIdentifier)assType.PropertyDef);
			}

			// Title and the working-copy-specific properties below come from the working copy,
			// overriding values copied from this document.
			builder.SetTitle(workingCopy.ObjVerEx.Title, ReleasedVersionClass);
		
			builder.CopyFrom(workingCopy.ObjVerEx, 
				VersionControl.Property.ControlledDocument
				, (MFIdentifier)86
				, (MFIdentifier)"M-Files.QMS.Signatures"
				, MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFileObject
			);

			// Copy branch & manual titling properties from WorkingCopy to ReleasedVersion branch properties
			foreach (VersionLevel level in this.Scheme.Levels)
				builder.CopyFrom(workingCopy.ObjVerEx, level.PropertyDef);

			foreach (BranchProperty branchProperty in this.Scheme.BranchProperties)
				builder.CopyFrom(workingCopy.ObjVerEx, branchProperty.PropertyDef);

			// White-listed properties also come from the working copy, which is why the sync step
			// leaves them alone.
			if (this.Class.WhiteListPropertiesFromWorkingCopy != null)
			{
				foreach (MFIdentifier id in Class.WhiteListPropertiesFromWorkingCopy)
					builder.CopyFrom(workingCopy.ObjVerEx, id);
			}

			builder.SetLookup(VersionControl.Property.CreatedFrom, workingCopy.ObjVerEx.ObjVer, true);

			builder.Add((MFIdentifier)"M-Files.ComplianceKit.IsRecord", MFDataType.MFDatatypeBoolean, true);

			// Set workflow state to the released version state
			if (!Class.ReleasedVersionWorkflow.IsNullOrUnresolved())
				builder.SetWorkflowState(Class.ReleasedVersionWorkflow, null);
			else
			{
				int wfID = ((ObjectClass)Vault.ClassOperations.GetObjectClass(this.ReleasedVersionClass)).Workflow;
				if (wfID != 0)
					builder.SetWorkflowState(wfID, null);
			}

			SourceObjectFiles
				sourceFiles = MFFileHelper.ObjectFilesToSourceFiles(Vault, workingCopy.ObjVerEx);
			bool getSingleFile = workingCopy.ObjVerEx.Info.SingleFile; 
				ObjectVersionAndProperties ovap = null;
			try
			{

				ovap = Vault.ObjectOperations.CreateNewObjectEx(
					(int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument,
					builder.Values,
					sourceFiles,
					getSingleFile,
					false);

			}
			finally
			{
				// The temporary source files are deleted whether or not object creation throws.
				MFFileHelper.DeleteSourceFiles(sourceFiles);
			}

			ObjVerEx releasedObjVerEx = new ObjVerEx(Vault, ovap);

			ReleasedVersion releasedVersion = new ReleasedVersion(this, releasedObjVerEx);
			// The label is set before status alignment, which may depend on it.
			releasedVersion.UpdateVersionLabel();

			// By default release the version but try to align status first (if supported)
			if(!releasedVersion.AlignStatusWithState())
				releasedVersion.Status = VersionControlStatus.Released;
			
			releasedVersions.Add(releasedVersion);
			releasedVersions.Sort();

			Status = VersionControlStatus.Released;
			ObjVerEx.AddLookup(VersionControl.Property.ReleasedVersions, releasedVersion.ObjVerEx.ID);
			// Runs with commit false because the single SaveProperties below persists everything.
			// Passing the new version as skippedVersion keeps the sync pass from saving back to
			// the just-created object.
			UpdateAutoCalculatedProperties(userID, false, releasedVersion);
			ObjVerEx.SaveProperties();

			// Create or update any version collections that exist
			CreateOrUpdateVersionCollections(releasedVersion);

			Conf.OnVersionReleased(Vault, releasedVersion);

			// Check-in comes after the OnVersionReleased handlers, so they still see the released
			// object checked out.
			releasedObjVerEx.CheckIn();
			ObjVerEx.EndRequireCheckedOut(wasUsingTemporaryFile);

			// Raise event after release
			Conf.OnWorkingCopyReleased(Vault, workingCopy);

			return releasedVersion;
		}

		public WorkingCopy RegisterNewWorkingCopyBranch(ObjVerEx objVerEx)
		{
			WorkingCopy automaticWorkingCopy = new WorkingCopy(this, objVerEx);
			this.ObjVerEx.AddLookup(VersionControl.Property.WorkingCopies, objVerEx);
			this.ObjVerEx.SaveProperties();
			this.workingCopies.Add(automaticWorkingCopy);

			return automaticWorkingCopy;
		}

		public int[] GetBranchProperties()
		{
			var q = this.Scheme.BranchProperties.Select(bp => bp.PropertyDef.Resolve(Vault, typeof(CyviRelAPI.PropertyDef), false).ID);
			return q.ToArray();
		}

		/// <summary>
		/// Helper function for getting a working copy with the specified branch values.
		/// </summary>
		/// <param name="branchValues">The values can be -1 to detect the working copy with no branch value.</param>
		/// <returns></returns>
		public WorkingCopy GetWorkingCopy(params int?[] branchValues)
		{
			// The number of values must equal the number of scheme branch properties, otherwise
			// ArgumentException is thrown. A null value matches only a working copy that lacks
			// that property.
			int[] branchProps = GetBranchProperties();
			if (branchProps.Length != branchValues.Length)
				throw new ArgumentException("branchValues");

			foreach (WorkingCopy wc in WorkingCopies)
			{
				bool foundMatch = true;
				// Check that the workingcopy has all the same lookups
				for (int i = 0; i < branchProps.Length; i++)
				{
					// both the property and the lookup value exists
					if (branchValues[i].HasValue || wc.ObjVerEx.HasValue(branchProps[i]))
					{
						// Example: with branch properties [A,B] and values {5,null}, a copy
						// matches if it has A=5 and no B.
						if (wc.ObjVerEx.GetLookupID(branchProps[i]) != branchValues[i])
						{
							foundMatch = false;
							break;
						}
					}
				}
				// The first match in sorted order is returned, and null if none match.
				if (foundMatch)
					return wc;
			}
			return null;
		}

		/// <summary>
		/// Get all branch properties in ValuelistItemCollection. Possibility to add entry for no branch value (-1).
		/// </summary>
		/// <param name="branchPropIndex"></param>
		/// <returns></returns>
		public Dictionary<int, string> GetBranchPropertyValues(int branchPropIndex)
		{
			if (branchPropIndex < 0 || branchPropIndex >= this.Scheme.BranchProperties.Count)
				throw new ArgumentOutOfRangeException("branchPropIndex");
			
			BranchProperty bpConf = this.Scheme.BranchProperties[branchPropIndex];
			int id = bpConf.PropertyDef.Resolve(base.Vault, typeof(CyviRelAPI.PropertyDef), false).ID;
			
			CyviRelAPI.PropertyDef bpConfDef =
				(CyviRelAPI.PropertyDef) base.Vault.PropertyDefOperations.GetPropertyDef(id);
			CyviRelAPI.ValueListItems listItems = (CyviRelAPI.ValueListItems) base.Vault.ValueListItemOperations
				.GetValueListItemsEx2(bpConfDef.ValueList, false, MFExternalDBRefreshType.MFExternalDBRefreshTypeNone, false, bpConfDef.ID);

			Dictionary<int, string> d = new Dictionary<int, string>();
			// The -1 key stands for the empty branch value. Dictionary.Add throws if a list item
			// ID repeats a key.
			if (bpConf.AllowEmpty)
				d.Add(-1, TextResources.VersionControlUITextEmptyBranchValue);
			foreach (ValueListItem item in listItems)
				d.Add(item.ID, item.Name);

			return d;
		}

		/// <summary>
		/// Get all available branch properties for a working copy
		/// </summary>
		/// <param name="branchPropIndex"></param>
		/// <param name="workingCopy"></param>
		/// <param name="includeDeadBranches"></param>
		/// <returns></returns>
		public Dictionary<int, string> GetAvailableBranchValues(int branchPropIndex, WorkingCopy workingCopy, bool includeDeadBranches = false)
		{
			int[] branchProps = GetBranchProperties();
			List<int> branchValues = new List<int>();

			for (int j = 0; j < branchProps.Length; j++)
				branchValues.Add(workingCopy.ObjVerEx.GetLookupID(branchProps[j]));

			return GetAvailableBranchValues(branchPropIndex, branchValues.ToArray(), includeDeadBranches);
		}

		/// <summary>
		/// Get all available branch properties.
		/// </summary>
		/// <param name="branchPropIndex"></param>
		/// <param name="branchValues"></param>
		/// <param name="includeDeadBranches"></param>
		/// <returns></returns>
		public Dictionary<int, string> GetAvailableBranchValues(int branchPropIndex, int[] branchValues, bool includeDeadBranches = false)
		{
			int[] branchProps = GetBranchProperties();

			Dictionary<int, string> d = GetBranchPropertyValues(branchPropIndex);
			
			// Remove properties that already have an automatic branches
			foreach (WorkingCopy bi in WorkingCopies)
			{
				// When includeDeadBranches is true, discarded and retired copies are skipped, so
				// their branch values stay offered.
				if (includeDeadBranches && (bi.Status == VersionControlStatus.Discarded || bi.Status == VersionControlStatus.Retired))
					continue;

				// Check if vals match
				bool match = true;
				for (int j = 0; j < branchValues.Length; j++)
				{
					// The index being chosen is ignored. Only working copies that agree on every
					// other branch value reserve a value here.
					if (j == branchPropIndex)
						continue; // We are only interested in checking other values to get the correct subset with matching branch values
					if (bi.ObjVerEx.GetLookupID(branchProps[j]) != branchValues[j])
					{
						match = false;
						break;
					}
				}

				if(match)
					d.Remove(bi.ObjVerEx.GetLookupID(branchProps[branchPropIndex]));
			}

			return d;
		}

		public WorkingCopy GetWorkingCopyWithHighestFinalVersion()
		{
			List<ObjVerEx> finalReleasedVersions = new List<ObjVerEx>();
			foreach (WorkingCopy b in WorkingCopies)
			{
				// Retired and discarded copies never count as holding the highest final version.
				if (b.Status == VersionControlStatus.Retired || b.Status == VersionControlStatus.Discarded)
					continue;

				ObjVerEx finalVersionObjVerEx = b.GetLastFinalVersion();
				if (finalVersionObjVerEx != null)
					finalReleasedVersions.Add(finalVersionObjVerEx);
			}

			finalReleasedVersions.Sort((a, b) => 
			{
				if (b == null)
					return -1;

				// Compares level by level with each level's incrementor. The first difference
				// decides, so the list ends with the highest version.
				string[] ab1 = Scheme.GetObjectVersion(a);
				string[] ab2 = Scheme.GetObjectVersion(b);
								
				for (int i = 0; i < Scheme.Levels.Count; i++)
				{
					int result = Scheme.Levels[i].Incrementor.Compare(ab1[i], ab2[i]);
					if (result != 0)
						return result;
				}

				return 0;
			});

			if (finalReleasedVersions.Any())
			{
				// The result wraps the final version's ObjVerEx as a new WorkingCopy and is not
				// one of the cached instances.
				return new WorkingCopy(this, finalReleasedVersions.Last());
			}
			else
				return null;

		}

		/// <summary>
		/// Throws, naming the missing property, if this object lacks the working-copies or
		/// released-versions property.
		/// </summary>
		public void AssertValid()
		{
			List<object> propIDs = new List<object>();
			propIDs.Add(VersionControl.Property.WorkingCopies);
			propIDs.Add(VersionControl.Property.ReleasedVersions);
			
			foreach (object id in propIDs)
			{
				if (!this.ObjVerEx.HasProperty(id))
				{
					int propID = Vault.ResolveID(typeof(CyviRelAPI.PropertyDef), id);
					PropertyDef propDef = (PropertyDef)this.Vault.PropertyDefOperations.GetPropertyDef(propID);
					throw new VersionControlException(String.Format(TextResources.MissingPropertyFormat, propDef.Name));
				}
			}
		}

		/// <summary>
		/// Once a released document is created some properties should maintined by both the controlled document
		/// and the released revisions to that controlled document. This function returns a list of properties which should be sync. by the 
		/// controlled document. These properties are the properties of the class that are not excluded and have no automatic value.
		/// </summary>
		/// <param name="userID">The user for whom the properties are evaluated</param>
		/// <param name="excludeWhiteListedProperties">If true, properties white listed from the working copy are excluded</param>
		/// <returns></returns>
		public int[] GetSignificantProperties(int userID, bool excludeWhiteListedProperties = false)
		{
			List<int> props = new List<int>();

			// Starts from the properties associated with the configured class and removes those
			// that must not be shared with released versions.
			foreach (AssociatedPropertyDef association in Vault.ClassOperations.GetObjectClass(Class.Class.Resolve(Vault, typeof(CyviRelAPI.ObjectClass), false).ID).AssociatedPropertyDefs)
			{
				if (
					// Exclude all other values blacklisted
					BlackListedProperties.Contains(association.PropertyDef) ||

					// Exclude the default values, to avoid the default PartType/ClassType property from being changed which will trigger a class change, ultimately data loss on all properties.
					MFUtils.DefaultClassPropertyDefs.Contains(association.PropertyDef) ||

					// Exclude name, workflow and state. 
					association.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle ||
					association.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow ||
					association.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState ||

					// Exclude all VC properties
					association.PropertyDef == VersionControl.Property.IsVersionControlled.Resolve(Vault, typeof(CyviRelAPI.PropertyDef), false).ID ||
					association.PropertyDef == VersionControl.Property.WorkingCopies.Resolve(Vault, typeof(CyviRelAPI.PropertyDef), false).ID ||
					association.PropertyDef == VersionControl.Property.ReleasedVersions.Resolve(Vault, typeof(CyviRelAPI.PropertyDef), false).ID
				)
				{
					continue;
				}
		
				// Exclude properties based on a White List of properties. If property is whitelisted they WILL NOT be synced with the controlled doc.
				//  This is based on the assumption that properties entered in the ReleasedVersion is manually entered as well as white listed.
				if (excludeWhiteListedProperties && WhiteListedProperties.Contains(association.PropertyDef))
					continue;

				// Automatically calculated properties are skipped because each object computes its
				// own value.
				if (((PropertyDef)Vault.PropertyDefOperations.GetPropertyDef(association.PropertyDef)).AutomaticValueType != MFAutomaticValueType.MFAutomaticValueTypeNone)
					continue;

				props.Add(association.PropertyDef);
			}

			return props.ToArray();
		}

		public void CancelWorkingCopies(IEnumerable<WorkingCopy> workingCopies)
		{
			List<WorkingCopy> approvedVersions = new List<WorkingCopy>();
            LoadWorkingCopies();

            foreach (WorkingCopy bi in workingCopies)
			{
				// The list was reloaded above, so the passed copies are matched against fresh
				// vault state by ObjVerEx. The caller's instance is then repointed to the fresh
				// ObjVerEx.
				WorkingCopy actualInstance = WorkingCopies.FirstOrDefault(b => (b.ObjVerEx.Equals(bi.ObjVerEx, true)));
				if (actualInstance == null)
					throw new VersionControlException(TextResources.UnknownWorkingCopy);

				bi.ObjVerEx = actualInstance.ObjVerEx;

				// Non-approved copies are cancelled now. Approved ones are collected and cancelled
				// at the end.
				if (actualInstance.Status != VersionControlStatus.Approved)
				{
					actualInstance.Cancel(true);
				}
				else
				{
					approvedVersions.Add(actualInstance);
				}
			}

			// Delete approved versions last, because this will trigger an update of the controlled document.
			foreach (WorkingCopy bi in approvedVersions)
				bi.Cancel(false);
		}

		#region Set Status Functions

		internal void Discard()
		{
			// Discard is allowed only when every working copy is already discarded. With no
			// working copies it always succeeds.
			if (WorkingCopies.Any(wc => (wc.Status != VersionControlStatus.Discarded)))
				throw new InvalidStatusChangeException(this, VersionControlStatus.Discarded, "");

			// Save original class
			bool temporaryFile = ObjVerEx.StartRequireCheckedOut();

			Status = VersionControlStatus.Discarded;
			ObjVerEx.SaveProperties();

			// Restore original file
			ObjVerEx.EndRequireCheckedOut(temporaryFile);
		}

		internal void Resume()
		{
			// Only Retired and Discarded can resume. Discarded returns to InProgress and Retired
			// returns to Released.
			if (Status != VersionControlStatus.Retired && Status != VersionControlStatus.Discarded)
				throw new InvalidStatusChangeException(this, VersionControlStatus.Undefined, "");

			if (Status == VersionControlStatus.Discarded)
				Status = VersionControlStatus.InProgress;
			else if (Status == VersionControlStatus.Retired)
				Status = VersionControlStatus.Released;

			ObjVerEx.SaveProperties();
		}

	
		/// <summary>
		/// Set the status to Superseded on all older versions with the same branch values
		/// </summary>
		/// <returns>true if an other revision was changed</returns>
		internal bool SupersedePreviousVersions(ReleasedVersion effectiveVersion)
		{
			// Without a configured supersede state nothing is superseded and false is returned.
			if (Class.AutoSupersedeState.IsNullOrUnresolved())
				return false;

			bool changedOtherRevision = false;
			foreach (ReleasedVersion version in ReleasedVersions)
			{
				// Only current versions with the same branch text that sort lower than the
				// effective version are moved to the supersede state.
				if (version.Current && // Is a not superseded version
					effectiveVersion.BranchText == version.BranchText && // Has the same branch values as the one set to Released
					effectiveVersion.CompareTo(version) > 0) // Is an older version
				{
					version.ObjVerEx.SetWorkflowState(Class.ReleasedVersionWorkflow, Class.AutoSupersedeState);

					// Temporarily Save the new status
					version.Status = VersionControlStatus.Retired;
					version.ObjVerEx.SaveProperties();
					changedOtherRevision = true;
				}
			}

			return changedOtherRevision;
		}

		/// <summary>
		/// Updates the properties in the document that will show all currently effective versions
		/// Returns true if a value has changed
		/// </summary>
		/// <returns></returns>
		internal bool UpdateEffectiveVersionProperty()
		{
			// Returns false without touching collections when no effective-versions property is
			// configured.
			if(Class.EffectiveVersionsProperty.IsNullOrUnresolved())
				return false;

			CyviRelAPI.Lookups p = new CyviRelAPI.LookupsClass();
			foreach (ReleasedVersion version in ReleasedVersions)
			{
				if (version.Status == VersionControlStatus.Effective)
				{
					CyviRelAPI.Lookup lup = new CyviRelAPI.LookupClass();
					lup.ObjectType = version.ObjVerEx.Type;
					lup.Item = version.ObjVerEx.ID;
					// Version -1 refers to the latest version, so the lookup keeps following the
					// released object as it changes.
					lup.Version = -1;
					p.Add(-1, lup);
				}
			}
			var changed = false;
			if (!ObjVerEx.GetLookups(Class.EffectiveVersionsProperty).IsEqualEx(p, EqualityCompareOptions.CompareContents | EqualityCompareOptions.CompareByContent))
			{
				// This is only set on the object, and the caller must save it. Collections, in
				// contrast, are saved right here.
				ObjVerEx.SetProperty(Class.EffectiveVersionsProperty, MFDataType.MFDatatypeMultiSelectLookup, p);
				changed = true;
			}

			// Also update the version collections, if any
			foreach(VersionCollection cl in Collections)
				if(cl.UpdateEffectiveVersionProperty())
					cl.ObjVerEx.SaveProperties();

			return changed;
		}

		#endregion

		#region Static Functions

		public static ControlledDocument Create(VersionControlConfiguration conf, ObjVerEx workingCopy)
		{
			MFPropertyValuesBuilder builder = new MFPropertyValuesBuilder(workingCopy.Vault);
			ObjectClass objCl = (ObjectClass)workingCopy.Vault.ClassOperations.GetObjectClass(workingCopy.Class);

			foreach (AssociatedPropertyDef assType in objCl.AssociatedPropertyDefs)
			{
				builder.CopyFrom(workingCopy, (MFIdentifier)assType.PropertyDef);
			}

			builder.CopyFrom(workingCopy,
				MFBuiltInPropertyDef.MFBuiltInPropertyDefClass,
				MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow,
				MFBuiltInPropertyDef.MFBuiltInPropertyDefStateTransition,
				MFBuiltInPropertyDef.MFBuiltInPropertyDefState
			);

			// The new object starts as a multi-file document collection, linked to the working
			// copy and with no released versions yet.
			builder.Add(MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFileObject, MFDataType.MFDatatypeBoolean, false);
			builder.Add(VersionControl.Property.WorkingCopies, MFDataType.MFDatatypeMultiSelectLookup, workingCopy.ID);
			builder.Add(VersionControl.Property.ReleasedVersions, MFDataType.MFDatatypeMultiSelectLookup, null);

			// Update title and class of original document
			builder.SetTitle(workingCopy.Title, workingCopy.Class);

			ObjVerEx newObj = new ObjVerEx(workingCopy.Vault, workingCopy.Vault.ObjectOperations.CreateNewObjectEx((int)MFBuiltInObjectType.MFBuiltInObjectTypeDocumentCollection, builder.Values, new SourceObjectFiles(), false, false));

			// Return new representation
			ControlledDocument controlledDocument = new ControlledDocument(conf, newObj);
			// The status is set before the save below, so it is persisted with the property
			// removals.
			controlledDocument.Status = VersionControlStatus.InProgress;

			// Remove branch and versioning properties
			foreach (VersionLevel versioningProperty in controlledDocument.Scheme.Levels)
			{
				// Version level and branch values belong to working copies and releases, so they
				// are stripped from the controlled document together with their initial-value
				// sources.
				newObj.RemoveProperty(versioningProperty.PropertyDef);
				if (!versioningProperty.InitialValueSource.IsNullOrUnresolved())
					newObj.RemoveProperty(versioningProperty.InitialValueSource);
			}

			foreach (BranchProperty branchingProperty in controlledDocument.Scheme.BranchProperties)
			{
				newObj.RemoveProperty(branchingProperty.PropertyDef);
				if (!branchingProperty.InitialValueSource.IsNullOrUnresolved())
					newObj.RemoveProperty(branchingProperty.InitialValueSource);
			}

			// Save property changes
			newObj.SaveProperties();


			// Check the document in
			newObj.CheckIn();

			return controlledDocument;
		}

		public bool ScheduleRetirement(PropertyValue dateProperty)
		{
			// Overwrites the PropertyDef of the passed value, so a value read from a released
			// version is stored under this document's retire date property.
			dateProperty.PropertyDef = (int)VersionControl.Property.RetireDate.Resolve(Vault, typeof(CyviRelAPI.PropertyDef), false);

			PropertyValue existingValue = ObjVerEx.GetProperty(VersionControl.Property.RetireDate);
			// A NULL value is always saved and reported as a change, even if the stored value is
			// already NULL. Callers avoid that by clearing only non-NULL values.
			if (existingValue == null ||
				dateProperty.Value.IsNULL() ||
				dateProperty.Value.CompareTo(existingValue.Value) != 0)
			{
				ObjVerEx.Properties.SetProperty(dateProperty);
				ObjVerEx.SaveProperties();
				return true;
			}

			return false;
		}

		public bool ClearScheduledRetirement()
		{
			var existingProp = ObjVerEx.Properties.GetProperty((int)VersionControl.Property.RetireDate.Resolve(Vault, typeof(CyviRelAPI.PropertyDef), false));
			if (existingProp != null && !existingProp.Value.IsNULL())
			{
				existingProp.Value.SetValueToNULL(MFDataType.MFDatatypeDate);
				// Reuses the existing property value, now set to NULL, so ScheduleRetirement saves
				// the cleared date.
				return ScheduleRetirement(existingProp);
			}
			
			return false;
		}

		#endregion

		private void LoadWorkingCopies()
		{
			workingCopies = new List<WorkingCopy>();

			// Loads only the objects directly referenced by the working-copies property, then
			// sorts them.
			foreach (ObjVerEx o in ObjVerEx.GetDirectReferences(VersionControl.Property.WorkingCopies, false, true))
				workingCopies.Add(new WorkingCopy(this, o));

			workingCopies.Sort();
		}

		private void LoadReleasedVersions()
		{
			releasedVersions = new List<ReleasedVersion>();

			foreach (ObjVerEx o in ObjVerEx.GetDirectReferences(VersionControl.Property.ReleasedVersions, false, true))
				releasedVersions.Add(new ReleasedVersion(this, o));

			releasedVersions.Sort();
		}

		private void LoadVersionCollections()
		{
			versionCollections = new List<VersionCollection>();

			// Get all branch properties that has collections
			IEnumerable<int> colClses = Scheme.Levels.Where(l => l.VersionCollectionClass != null).Select(l => l.VersionCollectionClass.Resolve(Vault, typeof(CyviRelAPI.ObjectClass), false).ID);

			var ovas = new MFSearchBuilder(Vault)
				.Property(MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFDataType.MFDatatypeMultiSelectLookup, colClses.ToArray())
				.References(VersionControl.Property.ControlledDocument, ObjVerEx)
				.Deleted(false)
				.FindEx(MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false, 0, 60);

			foreach (ObjVerEx o in ovas)
				versionCollections.Add(new VersionCollection(this, o));
		}

		/// <summary>
		/// Create a new version collection if no matching collection was found. If a matching collection is a document collection,
		/// add the released version to its members.
		/// </summary>
		/// <param name="releasedVersion"></param>
		private void CreateOrUpdateVersionCollections(ReleasedVersion releasedVersion)
		{
			PropertyValues filter = new PropertyValuesClass();
			List<int> filterProps = new List<int>();
			// The queue starts with the IDs of every level. Each pass dequeues one, so after level
			// i it holds only the deeper levels.
			Queue<int> remainingProps = new Queue<int>(Scheme.Levels.Select(l => Vault.ResolveID(typeof(CyviRelAPI.PropertyDef), l.PropertyDef)));

			foreach (VersionLevel level in Scheme.Levels)
			{
				PropertyValue prop = releasedVersion.ObjVerEx.GetProperty(level.PropertyDef);
				// The filter grows by one level per pass. Level 2 filters on the values of levels
				// 1 and 2, and that filter also seeds the new collection's properties.
				filter.Add(-1, prop);
				filterProps.Add(remainingProps.Dequeue());
				if (!level.VersionCollectionClass.IsNullOrUnresolved())
				{
					VersionCollection foundCollection = null;
					foreach (VersionCollection versionCollection in Collections)
					{
						// Find a matching version collection, that is has all properties from between the first level to the current one with the correct values
						if (versionCollection.ObjVerEx.HasMatchingValues(releasedVersion.ObjVerEx.Properties, filterProps.Cast<object>().ToArray()))
						{
							// Must match all previous VersionLevels. PropertyDef will be removed from Queue one at a time.
							bool valid = true;
							// A collection that carries any deeper-level property belongs to a
							// finer grouping and is rejected. Example: at level 1, a collection
							// holding a level-2 value does not match.
							foreach (int validation in remainingProps)
							{
								if (versionCollection.ObjVerEx.HasProperty(validation))
								{
									valid = false;
									break;
								}
							}

							// If several collections match, the last one found is used.
							if (valid)
								foundCollection = versionCollection;
						}
					}

					// No matching collection found, create a new one
					if (foundCollection == null)
					{
						CreateVersionCollection(releasedVersion, level, filter);
					}
					else if (foundCollection.ObjVerEx.IsType(MFBuiltInObjectType.MFBuiltInObjectTypeDocumentCollection))
					{
						// Only document collections hold members. Any other collection type is
						// matched but left unchanged.
						if (foundCollection.ObjVerEx.AddLookup(MFBuiltInPropertyDef.MFBuiltInPropertyDefCollectionMemberDocuments, releasedVersion.ObjVerEx.ID)) // This does only add the item if it doesn't exist.
							foundCollection.ObjVerEx.SaveProperties();
					}
				}
			}
		}

		private void CreateVersionCollection(ReleasedVersion releasedVersion, VersionLevel level, PropertyValues levelProps)
		{
			MFPropertyValuesBuilder builder = new MFPropertyValuesBuilder(Vault, levelProps);

			ObjectClass collectionObjectClass = (ObjectClass)Vault.ClassOperations.GetObjectClass(level.VersionCollectionClass.Resolve(Vault, typeof(CyviRelAPI.ObjectClass), false).ID);
			builder.Add(MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFDataType.MFDatatypeLookup, collectionObjectClass.ID);
			builder.Add(VersionControl.Property.ControlledDocument, MFDataType.MFDatatypeLookup, ObjVerEx.ID);
			
			builder.Add(VersionControl.Property.VersionsGroupedBy, MFDataType.MFDatatypeText, level.Name);

			string title = String.Format("{0} - {1}", ObjVerEx.Title, level.Name);
			builder.SetTitle(title, collectionObjectClass.ID);
			builder.Add(MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFileObject, MFDataType.MFDatatypeBoolean, false);

			if (collectionObjectClass.Workflow != 0)
			{
				WorkflowAdmin wf = (WorkflowAdmin)Vault.WorkflowOperations.GetWorkflowAdmin(collectionObjectClass.Workflow);
				builder.SetWorkflowState(wf.Workflow.ID, ((StateAdmin)wf.States[1]).ID);
			}

			int newObjType = collectionObjectClass.ObjectType;
			// A document-type class cannot hold members, so the object is created as a document
			// collection with the released version as its first member.
			if(newObjType == (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument)
			{ 
				// A document class cannot hold members, use the type "document collection"
				newObjType = (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocumentCollection;

				// Add the released version as a member of the collection.
				builder.AddLookup(MFBuiltInPropertyDef.MFBuiltInPropertyDefCollectionMemberDocuments, releasedVersion.ObjVerEx.ID);
			}

			ObjectVersionAndProperties ovap = Vault.ObjectOperations.CreateNewObjectEx(newObjType, builder.Values, new SourceObjectFiles(), false, false);

			VersionCollection sortCollection = new VersionCollection(this, new ObjVerEx(Vault, ovap));
			sortCollection.UpdateVersionLabel();

			sortCollection.ObjVerEx.CheckIn();

			// Adding the new collection here lets later levels in the same release see it without
			// a reload. This assumes Collections has already loaded the list.
			versionCollections.Add(sortCollection);
		}

		public IEnumerable<VersionCollection> GetVersionCollectionsForReleasedVersion(ReleasedVersion releasedVersion)
		{
			return Collections.Where(collection => collection.ReleasedVersions.Contains(releasedVersion));
		}
	}
}
