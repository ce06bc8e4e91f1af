/*
 * Retires one target working copy as its change request changes status. Approval retires the copy
 * and schedules its current released versions for the request's retire date; a repeated approval
 * only reschedules those versions. Revision clears those schedules, and cancellation clears them
 * and resumes the retired copies. The affected lists filled during approval are what the later
 * steps undo.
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
	class RetireWorkingCopyChangeRequest : DocumentChangeRequest
	{
		/// <summary>
		/// Set to midnight of the day this object is built; GetRetireDate uses it when the request
		/// carries no date.
		/// </summary>
		readonly DateTime DEFAULT_RETIRE_DATE = DateTime.Today;

		public RetireWorkingCopyChangeRequest(ChangeRequestModule module, ObjVerEx objVer, RetireWorkingCopyClassConfiguration classConf)
			: base(module, objVer, classConf)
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
			// A non-empty affected list means an earlier approval already retired the copy, so
			// only the released versions' dates are set again.
			if (AffectedWorkingCopies.Any())
			{
				Reapprove();
				return;
			}

			if (TargetDocument == null)
			{
				throw new Exception(string.Format(CyviRel.ComplianceKit.Resources.TextResources.RequiredPropertyNotFound,
					"M-Files.ChangeRequest.TargetWorkingCopy", ObjVerEx.ToString(true)));
			}

			bool workingCopyWasCheckedIn = TargetDocument.ObjVerEx.StartRequireCheckedOut();

			TargetDocument.Retire();

			AddToAffectedList(AffectedWorkingCopies, TargetDocument.ObjVerEx);

			TargetDocument.ObjVerEx.EndRequireCheckedOut(workingCopyWasCheckedIn);

			SetRetireDateToReleasedVersions(TargetDocument);
		}

		private void Cancel()
		{
			// Nothing has been retired yet, so there is nothing to undo and no date check is made.
			if (!AffectedWorkingCopies.Any())
			{
				return;
			}

			VerifyRetireDate();

			AffectedWorkingCopies.Lock();

			// Released versions lose their schedule outright, and no earlier date is restored.
			foreach (ReleasedVersion rv in AffectedReleasedVersions.Select(rvObjVerEx => GetRefreshedObjectAsReleasedVersion(rvObjVerEx)))
			{
				rv.ClearScheduledRetirement();
			}
			foreach (WorkingCopy wc in AffectedWorkingCopies.Select(wcObjVerEx => GetRefreshedObjectAsWorkingCopy(wcObjVerEx)))
			{
				wc.Resume();
			}
		}

		private void UnderRevision()
		{
			VerifyRetireDate();
			foreach (ReleasedVersion rv in AffectedReleasedVersions.Select(rvObjVerEx => GetRefreshedObjectAsReleasedVersion(rvObjVerEx)))
			{
				rv.ClearScheduledRetirement();
			}
		}

		/// <summary>
		/// With auto-complete on, returns false while any affected released version is not yet
		/// retired, and also if nothing was ever retired.
		/// </summary>
		public override bool AutoComplete(ObjID wcObjID, int currentUserID)
		{
			if (ClassConf.AutoComplete)
			{
				if (AffectedWorkingCopies.Count == 0)
					return false;

				foreach (ObjVerEx releasedObjVer in this.AffectedReleasedVersions)
				{
					if(GetRefreshedObjectAsReleasedVersion(releasedObjVer).Status != VersionControlStatus.Retired)
						return false;
				}
			}
			return base.AutoComplete(wcObjID, currentUserID);
		}

		private void Reapprove()
		{
			SetRetireDateToReleasedVersions(TargetDocument);
		}

		/// <summary>
		/// Every current released version of the copy gets the request's date, whatever date it
		/// held before, and is added to AffectedReleasedVersions.
		/// </summary>
		private void SetRetireDateToReleasedVersions(WorkingCopy workingCopy)
		{
			PropertyValue retireDateValue = GetRetireDate();
			foreach (ReleasedVersion rv in workingCopy.ReleasedVersions.Where(rv => rv.Current))
			{
				bool releasedWasCheckedIn = rv.ObjVerEx.StartRequireCheckedOut();

				rv.ScheduleRetirement(retireDateValue);

				AddToAffectedList(AffectedReleasedVersions, rv.ObjVerEx);

				rv.ObjVerEx.EndRequireCheckedOut(releasedWasCheckedIn);
			}
		}

		private void VerifyRetireDate()
		{
			PropertyValue retireDate = ObjVerEx.GetProperty(CyviRel.ComplianceKit.VersionControl.VersionControl.Property.RetireDate.Resolve(Vault, typeof(PropertyDef)));
			// The date must be strictly later than now, so Cancel and UnderRevision throw before
			// touching anything when it is missing or already past.
			if (retireDate == null || retireDate.Value.IsNULL() || ((DateTime) retireDate.Value.Value).CompareTo(DateTime.Now) <= 0)
			{
				throw new Exception(TextResources.RetireDateInPast);
			}
		}

		/// <summary>
		/// Reads the request's retire date. If it is empty, today is written onto the request and
		/// PropertiesChanged is set, so approval always has a date to schedule.
		/// </summary>
		private PropertyValue GetRetireDate()
		{
			PropertyValue retireDate =
				ObjVerEx.GetProperty(
					(MFIdentifier) Vault.ResolveID(typeof(PropertyDef), CyviRel.ComplianceKit.VersionControl.VersionControl.Property.RetireDate));
			if (retireDate == null || retireDate.TypedValue.IsNULL())
			{
				retireDate = new PropertyValue()
				{
					PropertyDef = (int)CyviRel.ComplianceKit.VersionControl.VersionControl.Property.RetireDate
				};
				retireDate.Value.SetValue(MFDataType.MFDatatypeDate, DEFAULT_RETIRE_DATE);
				ObjVerEx.SetProperty(retireDate);

				PropertiesChanged = true;
			}
			return retireDate;
		}
	}
}
