/*
 * Wraps a version collection object that belongs to a controlled document and derives its state
 * from that document's released versions. Configuration, scheme and class are all read through the
 * owning ControlledDocument. ReleasedVersions keeps only the versions whose values match this
 * collection on its grouping levels. UpdateAutoCalculatedProperties is the main entry point: it
 * refreshes the released versions lookup, the effective versions property, the status and the
 * workflow state, then saves once if anything changed. UpdateVersionLabel builds a dotted label
 * from the scheme levels and saves it separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.VAF.Common;
using CyviRelAPI;
using CyviRel.VAF.Configuration;
using CyviRel.ComplianceKit.Common;

namespace CyviRel.ComplianceKit.VersionControl
{ 
    public class VersionCollection : VersionControlObjectWrapperBase
    {
        public override VersionControlConfiguration Conf { get
            {
                return ControlledDoc.Conf;
            }
        }

        public ControlledDocument ControlledDoc { get; private set; }
        public override VersioningScheme Scheme { get { return ControlledDoc.Scheme; } }
        public override VersionControlledClass Class { get { return ControlledDoc.Class; } }
        /// <summary>
        /// Recomputed on every access from ControlledDoc.ReleasedVersions and filtered on the
        /// properties from GetGroupingProperties, so each loop over it repeats the filtering.
        /// </summary>
        public ReleasedVersion[] ReleasedVersions
        {
            get
            {
                return ControlledDoc.ReleasedVersions.Where(r => r.ObjVerEx.HasMatchingValues(ObjVerEx.Properties, GetGroupingProperties())).ToArray();
            }
        }

        /// <summary>
        /// A collection may only take Released, Effective or Retired. The alignment list below is
        /// empty.
        /// </summary>
        private static readonly VersionControlStatus[] validStatuses = new VersionControlStatus[]
        {
            VersionControlStatus.Released,
            VersionControlStatus.Effective,
            VersionControlStatus.Retired
        };
        public override IEnumerable<VersionControlStatus> ValidStatuses { get { return validStatuses; } }

        private static readonly VersionControlStatus[] validAlignmentStatusChanges = new VersionControlStatus[] { };
        public override IEnumerable<VersionControlStatus> ValidAlignmentStatusChanges { get { return validAlignmentStatusChanges; } }

        /// <summary>
        /// Rejects a null document because Conf, Scheme and Class all read through it.
        /// </summary>
        public VersionCollection(ControlledDocument controlledDoc, ObjVerEx collection) : base(collection)
        {
            if (controlledDoc == null)
                throw new ArgumentNullException("controlledDoc");
            ControlledDoc = controlledDoc;
        }

        /// <summary>
        /// Returns null when verCol has no controlled document reference, or when none of that
        /// document's collections has the same type and ID as verCol.
        /// </summary>
        public static VersionCollection Load(VersionControlConfiguration conf, ObjVerEx verCol)
        {
            var controlledDocValue = verCol.GetDirectReference(VersionControl.Property.ControlledDocument);
            if (controlledDocValue == null)
                return null;
            var controlledDoc = new ControlledDocument(conf, controlledDocValue);
            var verCollection = controlledDoc.Collections.FirstOrDefault(vc => vc.ObjVerEx.Type == verCol.Type && vc.ObjVerEx.ID == verCol.ID);
            // Keeps the wrapper owned by the document but swaps in the exact object version the
            // caller passed.
            if (verCollection != null)
                verCollection.ObjVerEx = verCol;
            return verCollection;
        }

        /// <summary>
        /// Saves the label only when it differs from the stored text, and returns whether it saved.
        /// </summary>
        public bool UpdateVersionLabel()
        {
            var labelText = ObjVerEx.GetPropertyText(VersionControl.Property.VersionLabel);
            var label = GetVersionString();
            if (label != labelText)
            {
                ObjVerEx.SaveProperty(VersionControl.Property.VersionLabel, MFDataType.MFDatatypeText, label);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds one entry per scheme level in level order and uses "*" where the object lacks that
        /// level's property. For example, levels holding 2 and 5 plus a missing third level give
        /// "2.5.*".
        /// </summary>
        public string GetVersionString()
        {
            List<string> res = new List<string>();
            foreach (var l in Scheme.Levels)
            {
                string val;
                if (!ObjVerEx.HasProperty(l.PropertyDef))
                    val = "*";
                else
                {
                    val = ObjVerEx.GetPropertyText(l.PropertyDef);
                }
                res.Add(val);
            }

            return string.Join(".", res.ToArray());
        }

        /// <summary>
        /// Collects, in level order, the property definitions of those scheme levels that have a
        /// value on this object. ReleasedVersions matches versions on these.
        /// </summary>
        public object[] GetGroupingProperties()
        {
            List<object> oli = new List<object>();
            foreach (var grouping in Scheme.Levels)
            {
                if (ObjVerEx.HasValue(grouping.PropertyDef))
                {
                    oli.Add(grouping.PropertyDef);
                }
            }

            return oli.ToArray();
        }


        /// <summary>
        /// The clone taken first lets the released versions lookup be compared with its earlier
        /// value after it is rewritten. Properties are saved at most once, at the end, and only
        /// when a step reported a change.
        /// </summary>
        public bool UpdateAutoCalculatedProperties()
        {
            var oldValues = ObjVerEx.Properties.Clone();
            // The IDs of the grouped released versions become the built-in released versions
            // multi-select lookup.
            int[] rvs = ReleasedVersions.Select(rv => rv.ObjVerEx.ID).ToArray();
            ObjVerEx.SetProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefReleasedVersions, MFDataType.MFDatatypeMultiSelectLookup, rvs);
            var changed = UpdateEffectiveVersionProperty();
            UpdateStatus();
            changed = AlignStateWithStatus() || changed;
            if (!ObjVerEx.HasMatchingValues(oldValues, MFBuiltInPropertyDef.MFBuiltInPropertyDefReleasedVersions))
                changed = true;
            if (changed)
                ObjVerEx.SaveProperties();

            return changed;
        }

        /// <summary>
        /// Effective wins as soon as any version has it. Otherwise Released beats Retired, whatever
        /// the order. An empty list, or one with only other statuses, yields Undefined. For
        /// example, Retired, Released, Retired gives Released. Returns true only when Status was
        /// changed.
        /// </summary>
        public bool UpdateStatus()
        {
            var st = VersionControlStatus.Undefined;
            foreach (var v in ReleasedVersions)
            {
                if (v.Status == VersionControlStatus.Effective)
                {
                    st = VersionControlStatus.Effective;
                    break;
                }
                if (v.Status == VersionControlStatus.Released)
                    st = VersionControlStatus.Released;
                else if (v.Status == VersionControlStatus.Retired && st != VersionControlStatus.Released)
                    st = VersionControlStatus.Retired;
            }
            if (Status != st)
            {
                Status = st;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the version's ID from the built-in released versions lookup and returns
        /// RemoveLookup's result.
        /// </summary>
        public bool Remove(ReleasedVersion removed)
        {
            return ObjVerEx.RemoveLookup(MFBuiltInPropertyDef.MFBuiltInPropertyDefReleasedVersions, removed.ObjVerEx.ID);
        }

        /// <summary>
        /// Does nothing when the class has no resolved effective versions property. Otherwise it
        /// builds one lookup for each Effective grouped version. It sets the property only when the
        /// result differs from the current lookups and leaves the saving to the caller.
        /// </summary>
        internal bool UpdateEffectiveVersionProperty()
        {
            if (Class.EffectiveVersionsProperty.IsNullOrUnresolved())
                return false;
            var effectiveVersions = new LookupsClass();
            foreach (var v in ReleasedVersions)
                if (v.Status == VersionControlStatus.Effective)
                {
                    var l = new LookupClass();
                    l.ObjectType = v.ObjVerEx.Type;
                    l.Item = v.ObjVerEx.ID;
                    l.Version = -1;
                    effectiveVersions.Add(-1, l);
                }
            if (!ObjVerEx.GetLookups(Class.EffectiveVersionsProperty).IsEqualEx(effectiveVersions, EqualityCompareOptions.PropertyValueOrder | EqualityCompareOptions.AdditionalPropertyValues))
            {
                ObjVerEx.SetProperty(Class.EffectiveVersionsProperty, MFDataType.MFDatatypeMultiSelectLookup, effectiveVersions);
                return true;
            }
            return false;
        }
    }
}
