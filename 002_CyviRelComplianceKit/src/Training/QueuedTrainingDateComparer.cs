/*
 * Orders queue entries by Queued time, breaking ties first by object type and then by object ID,
 * so entries with equal timestamps still sort in a fixed order. Neither argument may be null, and
 * ObjID must be set on both.
 */
using System;
using System.Collections.Generic;
using CyviRel.ComplianceKit.Training;

namespace CyviRel.ComplianceKit.Training
{
    /// <summary>
    ///     Compares <see cref="QueuedTrainingObject.Queued"/> dates. 
    /// </summary>
    public class QueuedTrainingDateComparer : Comparer<QueuedTrainingObject>
    {
        public override int Compare(QueuedTrainingObject x, QueuedTrainingObject y)
        {
            int result = DateTime.Compare(x.Queued, y.Queued);
            if (result == 0)
                result = x.ObjID.Type.CompareTo(y.ObjID.Type);
            if (result == 0)
                result = x.ObjID.ID.CompareTo(y.ObjID.ID);
            return result;
        }
    }
}
