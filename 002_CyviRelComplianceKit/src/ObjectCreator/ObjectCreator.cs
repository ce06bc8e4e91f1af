using System;
using System.Runtime.Serialization;
using CyviRelAPI;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration.JsonAdaptor;

namespace CyviRel.ComplianceKit.ObjectCreator
{
    /// <summary>
    /// Raised when copying an object fails; Target carries the object involved and may be null.
    /// </summary>
    public class ObjectCopyException : Exception
    {
        public ObjVerEx Target { get; set; }
        public ObjectCopyException(string message, ObjVerEx target = null, Exception innerException = null) : base(message, innerException)
        {
            Target = target;
        }
    }

    /// <summary>
    /// This it Item that is stored in  the collection of Copy elements. 
    /// A copy element pairs an original object with its copy and the rule that produced it.
    /// </summary>
    class CopyElement : IComparable
    {
        /// <summary>
        /// Key that is used to identify correct create or copy rule
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// this is  the original object, that has been evaluated that we copy
        /// </summary>
        public ObjVerEx Original { get; set; }
        /// <summary>
        /// this is  the copy of the original object
        /// </summary>
        public ObjVerEx Copy { get; set; }
        /// <summary>
        /// this is  the original rule that we evaluate
        /// </summary>
        public CyviRel.ComplianceKit.ObjectCreator.Model.AnyCreateRule Rule { get; set; }

        /// <summary>
        /// Null when the rule is a create rule rather than a copy rule, which CompareTo relies on.
        /// </summary>
        public CyviRel.ComplianceKit.ObjectCreator.Model.AnyCopyRule CopyRule
        {
            get
            {
                return Rule as CyviRel.ComplianceKit.ObjectCreator.Model.AnyCopyRule;
            }
        }
        /// <summary>
        /// For Related Objects the object that initiated the copy or create of Related Object
        /// </summary>
        public ObjVerEx Referer { get; set; }
        /// <summary>
        /// For Related Objects the rule, that was the source of the copy or create
        /// </summary>
        public CyviRel.ComplianceKit.ObjectCreator.Model.RelatedObjectRule RelRule { get; set; }

        public int CompareTo(object other)
        {
            // Anything that is not a CopyElement, including null, sorts before this element.
            if (other is CopyElement && other != null) return CompareTo(other as CopyElement); else return -1;
        }
        public int CompareTo(CopyElement other)
        {
            // An element equals itself; elements without a copy rule sort after those with one
            // and count as equal to each other.
            if (ReferenceEquals(this, other)) return 0;
            if (CopyRule == null || other.CopyRule == null)
            {
                if (CopyRule == null && other.CopyRule == null) return 0;
                return CopyRule == null ? 1 : -1;
            }
            else
            {
                // Lower CreatePriority values sort first, whatever the rules or objects involved.
                var kompare = CopyRule.CreatePriority.CompareTo(other.CopyRule.CreatePriority);
                if (kompare != 0) return kompare;
                // The sort property is applied only between elements of the same rule instance,
                // compared by reference.
                if (Rule == other.Rule && !String.IsNullOrWhiteSpace(this.CopyRule.RuleSortProperty))
                {
                    CyviRelAPI.PropertyValue p1 = null;
                    CyviRelAPI.PropertyValue p2 = null;
                    // A failed property lookup is treated like an empty value rather than aborting
                    // the sort.
                    try
                    {
                        p1 = Original.GetPlaceholderProperty(this.CopyRule.RuleSortProperty);
                    }
                    catch (Exception ex) { }
                    try
                    {
                        p2 = other.Original.GetPlaceholderProperty(this.CopyRule.RuleSortProperty);
                    }
                    catch (Exception ex) { }
                    if (p1 == null || p1.Value == null || p1.Value.IsNULL() || p1.Value.IsUninitialized())
                    {
                        if (p2 == null || p2.Value == null || p2.Value.IsNULL() || p2.Value.IsUninitialized())
                        {
                            return 0;
                        }
                        else
                        {
                            // Empty values go first when RuleSortEmptyFirst is true, otherwise
                            // last; two empty values are equal.
                            return this.CopyRule.RuleSortEmptyFirst == true ? -1 : 1;
                        }
                    }
                    else
                    {
                        if (p2 == null || p2.Value == null || p2.Value.IsNULL() || p2.Value.IsUninitialized())
                        {
                            return this.CopyRule.RuleSortEmptyFirst == true ? 1 : -1;
                        }
                    }
                    kompare = p1.Value.CompareTo(p2.Value);
                    // Descending order only reverses the comparison of two non-empty values; empty
                    // values keep the RuleSortEmptyFirst placement.
                    if (CopyRule.RuleSortDescent == true)
                        kompare = -kompare;
                    return kompare;
                }
                if (Rule == other.Rule)
                {
                    // Without a sort property, elements with no referrer come before related
                    // objects created through a referrer.
                    if (Referer == null && other.Referer != null) return -1;
                    if (Referer != null && other.Referer == null) return 1;
                    // An object that was referred by the other element sorts after it, so the
                    // referrer is handled first.
                    if (Referer == other.Original) return 1;
                    if (other.Referer == Original) return -1;
                    // The ID tie-break never returns 0; equal IDs give 1.
                    if (Original.ID >= other.Original.ID) return 1;
                    return -1;
                }
                else
                {
                    // Elements of different rules with the same priority count as equal.
                    return 0;
                }
            }
        }


    }
    /// <summary>
    /// Only Property and Value are serialized; IsConflict stays local.
    /// </summary>
    [DataContract]
    class PropertySetForUI
    {
        [DataMember]
        public int Property { get; set; }
        [DataMember]
        public TypedValueJA Value { get; set; }
        public bool IsConflict { get; set; }
    }
}
