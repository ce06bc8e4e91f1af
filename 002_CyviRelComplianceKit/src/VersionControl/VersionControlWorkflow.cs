/*
 * Maps the states of one workflow to version control statuses. The six state-array properties are
 * views over a single StatesByStatus dictionary: setting a property fills its entry, and reading
 * an unset status returns null. GetStatusByState walks the same dictionary to map a state back to
 * its status.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRelAPI;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Extensions;

namespace CyviRel.ComplianceKit.VersionControl
{
	[Serializable, DataContract]
	[MFWorkflow]
	[JsonConfEditor(
		HelpTextResourceId = "VersionControl_cVersionControlWorkflow")]
	public class VersionControlWorkflow
	{
		[DataMember(Order = 1)]
		[JsonConfEditor(
			IsRequired = true,
			HelpTextResourceId = "VersionControl_cVersionControlWorkflow_pWorkflow")]
		public MFIdentifier Workflow
		{ get; set; }

		/// <summary>
		/// Keyed by status, and created in the constructor; a status with no entry has no
		/// configured states.
		/// </summary>
		internal Dictionary<VersionControlStatus, MFIdentifier[]> StatesByStatus { get; set; }

		/// <summary>
		/// With EmitDefaultValue false, a null array from an unset status is left out of the
		/// serialized output.
		/// </summary>
		[DataMember(Order = 2, EmitDefaultValue = false)]
		[JsonConfEditor(
			HelpTextResourceId = "VersionControl_cVersionControlWorkflow_pInProgress",
			Label = "In Progress")]
		[MFState(AllowEmpty = true)]
		public MFIdentifier[] InProgress
		{
			get
			{
				return this.GetStates (VersionControlStatus.InProgress);
			}
			set
			{
				// A write replaces the whole array for the status, and null is stored as given.
				this.StatesByStatus [VersionControlStatus.InProgress] = value;
			}
		}

		[DataMember(Order = 3, EmitDefaultValue = false)]
		[JsonConfEditor(
			HelpTextResourceId = "VersionControl_cVersionControlWorkflow_pDiscarded")]
		[MFState (AllowEmpty = true)]
		public MFIdentifier[] Discarded
		{
			get
			{
				return this.GetStates (VersionControlStatus.Discarded);
			}
			set
			{
				this.StatesByStatus [VersionControlStatus.Discarded] = value;
			}
		}

		[DataMember(Order = 4, EmitDefaultValue = false)]
		[JsonConfEditor(
			HelpTextResourceId = "VersionControl_cVersionControlWorkflow_pApproved")]
		[MFState (AllowEmpty = true)]
		public MFIdentifier[] Approved
		{
			get
			{
				return this.GetStates (VersionControlStatus.Approved);
			}
			set
			{
				this.StatesByStatus [VersionControlStatus.Approved] = value;
			}
		}

		[DataMember(Order = 5, EmitDefaultValue = false)]
		[JsonConfEditor(
			HelpTextResourceId = "VersionControl_cVersionControlWorkflow_pReleased")]
		[MFState (AllowEmpty = true)]
		public MFIdentifier[] Released
		{
			get
			{
				return this.GetStates (VersionControlStatus.Released);
			}
			set
			{
				this.StatesByStatus [VersionControlStatus.Released] = value;
			}
		}

		[DataMember(Order = 6, EmitDefaultValue = false)]
		[JsonConfEditor(
			HelpTextResourceId = "VersionControl_cVersionControlWorkflow_pEffective")]
		[MFState (AllowEmpty = true)]
		public MFIdentifier[] Effective
		{
			get
			{
				return this.GetStates (VersionControlStatus.Effective);
			}
			set
			{
				this.StatesByStatus [VersionControlStatus.Effective] = value;
			}
		}

		[DataMember(Order = 7, EmitDefaultValue = false)]
		[JsonConfEditor(
			HelpTextResourceId = "VersionControl_cVersionControlWorkflow_pRetired")]
		[MFState (AllowEmpty = true)]
		public MFIdentifier[] Retired
		{
			get
			{
				return this.GetStates (VersionControlStatus.Retired);
			}
			set
			{
				this.StatesByStatus [VersionControlStatus.Retired] = value;
			}
		}

		public VersionControlWorkflow ()
		{
			this.StatesByStatus = new Dictionary<VersionControlStatus, MFIdentifier []> ();
		}

		public VersionControlStatus GetStatusByState (Vault vault, MFIdentifier state)
		{
			// Resolving first makes sure state.ID is filled in before it is compared with the
			// resolved configured states.
			state.Resolve (vault, typeof (State), false);
			foreach (var status in this.StatesByStatus.Keys)
			{
				// Null arrays and null entries are skipped. The first status holding a state with
				// the same ID is returned, and Undefined is returned when none matches.
				foreach (var st in this.StatesByStatus [status] ?? new MFIdentifier [0])
				{
					if (st != null && st.Resolve (vault, typeof (State), false).ID == state.ID)
						return status;
				}
			}
			return VersionControlStatus.Undefined;
		}

		private MFIdentifier[] GetStates (VersionControlStatus status)
		{
			MFIdentifier[] states;
			// TryGetValue lets an unset status read as null instead of throwing
			// KeyNotFoundException.
			if (this.StatesByStatus.TryGetValue (status, out states))
				return states;
			return null;
		}
	}
}
