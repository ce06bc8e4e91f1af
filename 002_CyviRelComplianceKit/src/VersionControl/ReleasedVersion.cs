/*
 * Wraps one released version object of a controlled document and derives its version and branch
 * from the properties named by the owning document's versioning scheme. The owning
 * ControlledDocument supplies the configuration, scheme and class, and Load rebuilds that owner
 * from the version's own reference. Version numbers, branch values and the created-from reference
 * are read once and then cached. The version text is written back to the label property only when
 * it differs. Ordering compares level by level through each level's incrementor, while equality
 * and hashing go by the underlying object version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using CyviRelAPI;
using CyviRel.VAF;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Extensions;
using CyviRel.VAF.Extensions.CyviRelAPI;

namespace CyviRel.ComplianceKit.VersionControl
{
	public class ReleasedVersion
		: VersionControlObjectWrapperBase,
		IComparable<ReleasedVersion>,
		IComparable
	{
		public override VersionControlConfiguration Conf { get { return this.ControlledDoc.Conf; } }
		public ControlledDocument ControlledDoc { get; private set; }
		public override VersioningScheme Scheme { get { return this.ControlledDoc.Scheme; } }
		public override VersionControlledClass Class { get { return this.ControlledDoc.Class; } }
		/// <summary>
		/// Looks up the parent's working copies by ID and returns null when there is no
		/// created-from reference or no working copy has that ID.
		/// </summary>
		public WorkingCopy WorkingCopy { get { var wcv = this.WorkingCopyVersion; return wcv == null ? null : this.ControlledDoc.WorkingCopies.FirstOrDefault (b => wcv.ID == b.ObjVerEx.ID); } }

		ObjVerEx original;
		public ObjVerEx WorkingCopyVersion
		{
			get
			{
				// Only a found reference is cached, so a null result makes the lookup repeat on
				// every access.
				if (this.original == null)
				{
					this.original = base.ObjVerEx.GetDirectReference (VersionControl.Property.CreatedFrom);
				}
				return this.original;
			}
		}

		string[] version;
		public string[] Version
		{
			get
			{
				// Holds one text per scheme level, in level order, and keeps the values as first
				// read for the life of this instance.
				if (version == null)
				{
					this.version =
						this.Scheme.Levels
						.Select (l => ObjVerEx.GetPropertyText (l.PropertyDef))
						.ToArray ();
				}
				return version;
			}
		}

		string[] branchVals;
		public string[] BranchValues
		{
			get
			{
				if (branchVals == null)
				{
					this.branchVals =
						this.Scheme.BranchProperties
						.Select (bp => ObjVerEx.GetPropertyText (bp.PropertyDef))
						.ToArray ();
				}
				return branchVals;
			}
		}

		static readonly VersionControlStatus[] validStatuses = new[]
		{
			VersionControlStatus.Released,
			VersionControlStatus.Effective,
			VersionControlStatus.Retired
		};
		public override IEnumerable<VersionControlStatus> ValidStatuses
		{
			get { return validStatuses; }
		}

		static readonly VersionControlStatus[] validAlignmentStatusChanges = new[]
		{
			VersionControlStatus.Released,
			VersionControlStatus.Effective,
			VersionControlStatus.Retired
		};
		public override IEnumerable<VersionControlStatus> ValidAlignmentStatusChanges
		{
			get { return validAlignmentStatusChanges; }
		}

		/// <summary>
		/// Retired is a valid status but does not count as current.
		/// </summary>
		public bool Current
		{
			get
			{
				return
					this.Status == VersionControlStatus.Released ||
					this.Status == VersionControlStatus.Effective;
			}
		}

		public string BranchText
		{
			get { return string.Join ("-", this.BranchValues); }
		}

		public string VersionText
		{
			// For example, level values {"2","1"} give "2.1", while branch values are joined with
			// "-" instead.
			get { return string.Join (".", this.Version); }
		}

		public ReleasedVersion (ControlledDocument controlledDoc, ObjVerEx objVerEx) : base (objVerEx)
		{
			if (controlledDoc == null) throw new ArgumentNullException ("controlledDoc");
			this.ControlledDoc = controlledDoc;
		}

		public static ReleasedVersion Load(VersionControlConfiguration conf, ObjVerEx releasedVersion)
		{
			var controlledDocVer =
				releasedVersion
				.GetDirectReference (VersionControl.Property.ControlledDocument);
			// Without a controlled document reference there is no owner to rebuild, so null is
			// returned.
			if (controlledDocVer == null)
				return null;
			var controlledDoc = new ControlledDocument (conf, controlledDocVer);
			var relVersion =
				controlledDoc.ReleasedVersions
				.FirstOrDefault (r => r.ObjVerEx.Type == releasedVersion.Type && r.ObjVerEx.ID == releasedVersion.ID);
			// Swapping in the caller's ObjVerEx keeps the exact object version that was passed in.
			// Null is returned when the rebuilt document does not list this object.
			if (relVersion != null)
				relVersion.ObjVerEx = releasedVersion;
			return relVersion;
		}

		public string GetVersionString ()
		{
			// For example, versions {"2","1"} with branches {"EU","A"} give "2.1 EU-A".
			return string.Format ("{0} {1}", this.VersionText, this.BranchText);
		}

		public bool UpdateVersionLabel ()
		{
			var label = this.ObjVerEx.GetPropertyText (VersionControl.Property.VersionLabel);
			var version = this.GetVersionString ();
			// The property is saved only when the label differs, so the return value tells whether
			// a write happened.
			if (version != label)
			{
				this.ObjVerEx.SaveProperty (VersionControl.Property.VersionLabel, MFDataType.MFDatatypeText, version);
				return true;
			}
			return false;
		}

		/// <summary>
		///     Compares versions.
		/// </summary>
		/// <param name="other">The other version.</param>
		public int CompareTo (ReleasedVersion other)
		{
			// A null other makes this instance sort first.
			if (null == other)
			    return -1;

			var maxVersions = Math.Max (this.Version.Length, other.Version.Length);
			for (var i = 0; i < maxVersions; i++)
			{
			    // When this version runs out of levels first, the result is 1. For example, {"2"}
			    // against {"2","1"} is equal at index 0 and returns 1 at index 1, so the shorter
			    // version sorts after.
			    if (i >= this.Version.Length)
			        return 1;
			    if (i >= other.Version.Length)
			        return -1;

			    // Each level uses its own incrementor from this instance's scheme, so numeric and
			    // letter levels follow their own rules; the first unequal level decides.
			    var result = this.Scheme.Levels [i].Incrementor.Compare (this.Version [i], other.Version [i]);
			    if (result != 0)
			        return result;
			}
			return 0;
		}

		/// <summary>
		///     Checks equality.
		/// </summary>
		/// <param name="obj">The object to compare with.</param>
		/// <returns>True, if this repesents the version obj.</returns>
		public override bool Equals (object obj)
		{
			if (ReferenceEquals (null, obj)) return false;
			if (ReferenceEquals (this, obj)) return true;
			if (obj.GetType () != this.GetType ()) return false;
			return Equals ((ReleasedVersion)obj);
		}

		/// <summary>
		/// Checks equality.
		/// </summary>
		/// <param name="other"></param>
		/// <returns>True, if this repesents the version other.</returns>
		protected bool Equals (ReleasedVersion other)
		{
			// Equality and GetHashCode both rest on ObjVerEx, so wrappers of the same object
			// version are equal and hash alike.
			return ObjVerEx.Equals (other.ObjVerEx, true);
		}

		public override int GetHashCode ()
		{
			return ObjVerEx.GetHashCode ();
		}

		#region IComparable
		public int CompareTo (object obj)
		{
			if (null == obj)
			    return -1;
			var r = obj as ReleasedVersion;
			// Anything other than a ReleasedVersion cannot be ordered and raises
			// ArgumentException.
			if (r == null)
			    throw new ArgumentException ("obj");
			return CompareTo (r);
		}
		#endregion

		public void ScheduleRetirement (PropertyValue dateProperty)
		{
			// This changes the caller's PropertyValue in place, so the value is always stored as
			// the retire date property whatever definition it carried.
			dateProperty.PropertyDef = VersionControl.Property.RetireDate.ID;
			this.ObjVerEx.Properties.SetProperty (dateProperty);
			this.ObjVerEx.SaveProperties ();
		}

		public bool ClearScheduledRetirement ()
		{
			var retireDateProperty =
				this.ObjVerEx.Properties.GetProperty (
					(int)VersionControl.Property.RetireDate.Resolve (this.Vault, typeof (PropertyDef), false));
			// Returns false when the property is absent or already empty; otherwise it nulls the
			// value and saves it through ScheduleRetirement.
			if (retireDateProperty != null && !retireDateProperty.Value.IsNULL())
			{
				retireDateProperty.Value.SetValueToNULL(MFDataType.MFDatatypeDate);
				ScheduleRetirement (retireDateProperty);
				return true;
			}
			return false;
		}
	}
}
