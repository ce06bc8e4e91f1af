/*
 * Carries a controlled document through retirement as its change request changes status. Approval
 * retires the document's live working copies and schedules retirement for its current released
 * versions and for the document itself. Revision clears those schedules, and cancellation restores
 * earlier dates and resumes the copies. Approval records what it touched in the affected lists,
 * and the later steps read those lists back.
 */
using System;
using System.Linq;
using CyviRel.ComplianceKit.Resources;
using CyviRel.ComplianceKit.VersionControl;
using CyviRelAPI;
using CyviRel.VAF;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;

namespace CyviRel.ComplianceKit.ChangeRequest
{
	class RetireControlledDocumentChangeRequest : DocumentChangeRequest
	{
		/// <summary>
		/// Set to midnight of the day this object is built; Approve uses it when the request has no
		/// retire date.
		/// </summary>
		readonly DateTime DEFAULT_RETIRE_DATE = DateTime.Today;

		public RetireControlledDocumentChangeRequest(ChangeRequestModule module, ObjVerEx objVer, RetireControlledDocumentClassConfiguration classConf)
			: base(module, objVer,classConf)
		{
		}

		protected override void ActOnStatusChangeImpl(ChangeRequestStatus newStatus)
		{
			switch (newStatus)
			{
				case ChangeRequestStatus.Approved:
					Approve();
					break;
				case ChangeRequestStatus.UnderRevisement:
					UnderRevision();
					break;
				case ChangeRequestStatus.Cancelled:
					Cancel();
					break;
			}
		}

		private void Approve()
		{
			var controlledDocument = GetControlledDocument();

			if (controlledDocument == null)
			{
				throw new Exception(TextResources.CRHasNoControlledDocument);
			}

			//don't retire discarded workingcopies
			foreach (WorkingCopy wc in controlledDocument.WorkingCopies)
			{
				// Copies that are already retired are skipped as well, so a repeated approval
				// leaves them alone.
				if (wc.Status != VersionControlStatus.Retired && wc.Status != VersionControlStatus.Discarded)
				{
					// The returned flag is passed to EndRequireCheckedOut so the closing call
					// matches how the object was found.
					bool workingCopyWasCheckedIn = wc.ObjVerEx.StartRequireCheckedOut();

					wc.Retire();
					AddToAffectedList(AffectedWorkingCopies, wc.ObjVerEx);
					
					wc.ObjVerEx.EndRequireCheckedOut(workingCopyWasCheckedIn);
				}
			}

			PropertyValue controlledDocRetireDate =
				ObjVerEx.GetProperty(CyviRel.ComplianceKit.VersionControl.VersionControl.Property.RetireDate.Resolve(Vault, typeof(PropertyDef)));
			// When the request has no date, today is written onto it and PropertiesChanged is set.
			if (controlledDocRetireDate == null || controlledDocRetireDate.TypedValue.IsNULL())
			{
				controlledDocRetireDate = new PropertyValue()
				{
					PropertyDef = (int)CyviRel.ComplianceKit.VersionControl.VersionControl.Property.RetireDate
				};
				controlledDocRetireDate.Value.SetValue(MFDataType.MFDatatypeDate, DEFAULT_RETIRE_DATE);
				ObjVerEx.SetProperty(controlledDocRetireDate);

				PropertiesChanged = true;
			}
			foreach (ReleasedVersion rv in GetControlledDocument().ReleasedVersions.Where(rv => rv.Current))
			{
				PropertyValue rvRetireDateValue =
					rv.ObjVerEx.GetProperty(CyviRel.ComplianceKit.VersionControl.VersionControl.Property.RetireDate.Resolve(Vault, typeof(PropertyDef)));
				// Only versions with no date, or with a date later than the request's, are
				// rescheduled. For example, if the request is set five days out, a version set ten
				// days out moves to five days, while one set two days out keeps its date.
				if (rvRetireDateValue == null || rvRetireDateValue.Value.IsNULL()
					|| (DateTime)controlledDocRetireDate.Value.Value < (DateTime)rvRetireDateValue.Value.Value)
				{
					bool releasedWasCheckedIn = rv.ObjVerEx.StartRequireCheckedOut();
						
					rv.ScheduleRetirement(controlledDocRetireDate);

					AddToAffectedList(AffectedReleasedVersions, rv.ObjVerEx);

					rv.ObjVerEx.EndRequireCheckedOut(releasedWasCheckedIn);
				}
			}
			GetControlledDocument().ScheduleRetirement(controlledDocRetireDate);
		}

		/// <summary>
		/// Once the request has left InProgress, a check-in may not switch it to another controlled
		/// document; a first version has nothing to compare and always passes.
		/// </summary>
		protected override void ValidateCheckIn()
		{
			if (Status != ChangeRequestStatus.InProgress
				&& ObjVerEx.PreviousVersion != null
				&& ObjVerEx.PreviousVersion.GetLookupID((MFIdentifier)"M-Files.ChangeRequest.ControlledDocument")
				!= ObjVerEx.GetLookupID((MFIdentifier)"M-Files.ChangeRequest.ControlledDocument"))
			{
				throw new Exception(TextResources.ControlledDocumentChangedAfterApproval);
			}
		}

		private void Cancel()
		{
			// If there is no earlier version, or the earlier version was InProgress, nothing was
			// approved and there is nothing to undo.
			if (ObjVerEx.PreviousVersion == null||
				ChangeRequestHelpers.CreateChangeRequest(Module, ObjVerEx.PreviousVersion).Status == ChangeRequestStatus.InProgress)
			{
				return;
			}

			// Throws before any change is made when the request's retire date is missing or not
			// later than now.
			VerifyRetireDate();

			AffectedWorkingCopies.Lock();

			// Each released version is re-read first. It then gets back the date it held before
			// approval, or loses its schedule if it had none.
			foreach (ReleasedVersion rv in AffectedReleasedVersions.Select(rvObjVerEx => GetRefreshedObjectAsReleasedVersion(rvObjVerEx)))
			{
				PropertyValue retireDate = GetPreviousRetireDateValue(rv.ObjVerEx);

				if (retireDate != null && !retireDate.Value.IsNULL())
				{
					rv.ScheduleRetirement(retireDate);
				}
				else
				{
					rv.ClearScheduledRetirement();
				}
			}
			GetControlledDocument().ClearScheduledRetirement();
			foreach (WorkingCopy wc in AffectedWorkingCopies.Select(wcObjVerEx => GetRefreshedObjectAsWorkingCopy(wcObjVerEx)))
			{
				wc.Resume();
			}
		}

		/// <summary>
		/// Finds the retire date a released version had before approval. The approval time comes
		/// from the first Approved entry in the request's reversed history. From the given version
		/// it steps back past every version modified at or after that time, then one version more.
		/// Returns null if there was no approval or the chain runs out.
		/// </summary>
		private PropertyValue GetPreviousRetireDateValue(ObjVerEx objVerEx)
		{
			if (objVerEx == null || objVerEx.PreviousVersion == null)
			{
				return null;
			}

			DateTime? approvedChangeDate = null;
			foreach (ObjVerEx hist in ObjVerEx.History.Reverse())
			{
				ChangeRequestStatus status = ChangeRequestHelpers.GetChangeRequestStatus(hist);

				if (status == ChangeRequestStatus.Approved)
				{
					approvedChangeDate = hist.Info.LastModifiedUtc;
					break;
				}
			}

			if (!approvedChangeDate.HasValue)
			{
				return null;
			}

			ObjVerEx previous = objVerEx;
		
			while (previous != null && previous.Info.LastModifiedUtc >= approvedChangeDate)
			{
				previous = previous.PreviousVersion;

				if (previous == null)
				{
					return null;
				}
			}

			previous = previous.PreviousVersion;

			if (previous == null)
			{
				return null;
			}

			return previous.GetProperty(CyviRel.ComplianceKit.VersionControl.VersionControl.Property.RetireDate.Resolve(Vault, typeof(PropertyDef)));
		}

		private void UnderRevision()
		{
			// Schedules are cleared without restoring earlier dates, and the working copies stay
			// retired.
			VerifyRetireDate();
			foreach (ReleasedVersion rv in AffectedReleasedVersions.Select(rvObjVerEx => GetRefreshedObjectAsReleasedVersion(rvObjVerEx)))
			{
				rv.ClearScheduledRetirement();
			}
			GetControlledDocument().ClearScheduledRetirement();
		}

		/// <summary>
		/// With auto-complete on, completion needs at least one affected working copy and a
		/// controlled document whose status is Retired.
		/// </summary>
		public override bool AutoComplete(ObjID wcObjID, int currentUserID)
		{
			if (ClassConf.AutoComplete)
			{
				if (AffectedWorkingCopies.Count == 0)
					return false;

				if (GetControlledDocument().Status != VersionControlStatus.Retired)
					return false;
			}
			return base.AutoComplete(wcObjID, currentUserID);
		}

		private void VerifyRetireDate()
		{
			PropertyValue retireDate = ObjVerEx.GetProperty(CyviRel.ComplianceKit.VersionControl.VersionControl.Property.RetireDate.Resolve(Vault, typeof(PropertyDef)));
			// The date must be strictly later than now, so a date holding today's midnight already
			// fails once the day has begun.
			if (retireDate == null || retireDate.Value.IsNULL() || ((DateTime) retireDate.Value.Value).CompareTo(DateTime.Now) <= 0)
			{
				throw new Exception(TextResources.RetireDateInPast);
			}
		}
	}
}
