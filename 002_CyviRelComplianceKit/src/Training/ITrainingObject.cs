using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using System;
using System.Collections.Generic;

namespace CyviRel.ComplianceKit.Training
{
    /// <summary>
    /// Training-critical M-Files Object instance providing high level API to managed training or training record.
    /// </summary>
    public interface ITrainingObject
    {
        /// <summary>
        /// Training configuration record
        /// </summary>
        TrainingConfiguration Conf { get; }

        /// <summary>
        /// M-Files Object Reference
        /// </summary>
        ObjVerEx ObjVerEx { get; }

        /// <summary>
        /// M-Files Aplication API Vault Instance
        /// </summary>
        Vault Vault { get; }

        /// <summary>
        /// Internal variables used for caching to prevent repeated database requests.
        /// </summary>
        TrainingObjectCache Cache { get; set; }

        /// <summary>
        /// Was the TrainingObject updated during the work shift?
        /// </summary>
        bool Current { get; }

        /// <summary>
        /// Returns true if the training-critical configuration of the managed object changed.
        /// </summary>
        /// <returns>true if it has to be re-calculated.</returns>
        bool UpdateNeeded();

        /// <summary>
        /// Load updated list of pending record updates and re-calculate the number of personae
        /// </summary>
        /// <param name="workShift">Work shift.</param>
        void Update(TrainingWorkShift workShift);

        /// <summary>
        /// Return all the training records which point to this object.
        /// </summary>
        HashSet<TrainingRecord> Records { get; }

        /// <summary>
        /// Retrieve the most appropriate property definition.
        /// </summary>
        /// <param name="currentVault">Active vault.</param>
        /// <param name="targetObject">Optional target object to specialize by the actual object type.</param>
        /// <param name="targetClass">Optional class to specialize by the actual object type.</param>
        /// <returns>The best de-facto property definition for this operation.</returns>
        MFIdentifier GetBestPropertyDef(Vault currentVault, ObjVerEx targetObject = null, MFIdentifier targetClass = null);

        /// <summary>
        /// Throws an exception if the training object cannot be deleted.
        /// </summary>
        void AssertDeletable();

        /// <summary>
        /// Validate the internal consistency.
        /// </summary>
        /// <exception cref="ArgumentNullException">The object has an empty ObjVerEx.</exception>
        void Validate();
    }
}
