/*
 * One training queue entry: a training object, the user who changed it, the queue time and a fresh
 * GUID. Type and Title are read-only projections of the live object and return empty strings when
 * it is absent, as after deserialization. ObjIDStr carries the object ID through serialization and
 * rebuilds ObjID when set. Equality and hashing use only the object ID's type and ID, so two
 * entries for the same object match regardless of time or GUID.
 */
using System;
using System.Runtime.Serialization;
using CyviRel.VAF.Common;
using CyviRelAPI;
using CyviRel.ComplianceKit.Training;
using Newtonsoft.Json;

namespace CyviRel.ComplianceKit.Training
{
    /// <summary>
    ///     An entry in the training queue.
    /// </summary>
    [DataContract]
    public class QueuedTrainingObject : IEquatable<QueuedTrainingObject>
    {

        public QueuedTrainingObject() { }

        public QueuedTrainingObject(ITrainingObject trainingObject, int lastModifiedByUserId, DateTime? queued = null)
        {
            if (trainingObject == null) throw new ArgumentNullException("trainingObject");
            TrainingObject = trainingObject;
            ObjID = trainingObject.ObjVerEx.ObjID;
            // With no queue time given, this takes local time, not UTC.
            Queued = queued == null ? DateTime.Now : queued.Value;
            // The "b" format wraps the GUID in braces.
            Guid = System.Guid.NewGuid().ToString("b");
            LastModifiedByUserID = lastModifiedByUserId;
        }

        [DataMember(Order = 1)]
        public DateTime Queued { get; set; }

        /// <summary>
        /// Not a data member, so a deserialized entry has a null TrainingObject, and Type and Title
        /// then read as empty strings.
        /// </summary>
        public ITrainingObject TrainingObject { get; set; }

        [DataMember(Order = 1)]
        public int LastModifiedByUserID { get; set; }

        [DataMember(Order = 2)]
        public string Guid { get; set; }

        public CyviRelAPI.ObjID ObjID { get; set; }

        [DataMember(Order = 3)]
        public string Type
        {
            get
            {
                if (TrainingObject != null)
                    return TrainingObject.GetType().Name;
                return "";
            }
            
        } 

        [DataMember(Order = 4)]
        public string Title
        {
            get
            {
                if (TrainingObject != null)
                    return TrainingObject.ObjVerEx.Title;
                return "";
            }

        }

        /// <summary>
        /// JsonProperty writes this string under the name ObjID. The ObjID property itself has no
        /// DataMember, so only this string form is serialized.
        /// </summary>
        [DataMember(Order = 5), JsonProperty("ObjID")]
        public string ObjIDStr {
            get {
                if (ObjID != null)
                {
                    return MFUtils.ObjIDString(ObjID);
                }
                else
                {
                    return "";
                }
            }
            // Setting this rebuilds ObjID from the string, which is how a deserialized entry
            // regains its object ID.
            set {
                ObjID = MFUtils.ParseObjIDString(value);
            }
        }

        /// <summary>
        /// Hashes on ID alone. Entries with the same ID but different types share a hash but are
        /// still told apart by Equals, so hashing and Equals stay consistent. ObjID must not be
        /// null.
        /// </summary>
        public override int GetHashCode()
        {
            return ObjID.ID;
        }

        public override bool Equals(object obj)
        {
            bool result = false;
            // Null or any other type yields false.
            if (obj is QueuedTrainingObject)
            {
                result = Equals((QueuedTrainingObject)obj);
            }
            return result;
        }

        public bool Equals(QueuedTrainingObject other)
        {
            bool result = false;
            if (other != null)
            {
                result = this.ObjID.ID == other.ObjID.ID
                    && this.ObjID.Type == other.ObjID.Type;
            }
            return result;
        }
    }
}
