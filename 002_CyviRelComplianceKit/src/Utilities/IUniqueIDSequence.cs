/*
 * Holds the sequence identifier, initial value and mask; GetNextID returns the next ID for an
 * object.
 */
using CyviRelAPI;

namespace CyviRel.ComplianceKit.Utilities
{
    public interface IUniqueIDSequence
    {
        string SequenceIdentifier { get; set; }
        string InitialValue { get; set; }
        string Mask { get; set; }

        string GetNextID(VAF.Common.ObjVerEx objVerEx);
    }
}
