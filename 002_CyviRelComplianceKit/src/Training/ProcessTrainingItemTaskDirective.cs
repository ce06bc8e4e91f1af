/*
 * Serializable task payload naming a training object to process, an optional related object, the
 * acting user and when the work was queued. The constructor copies the target's object ID string,
 * runtime class name and title into plain strings, so the directive holds no live object
 * references. The parameterless constructor leaves everything but Created at defaults.
 */
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common;
using CyviRel.ComplianceKit.Training;
using CyviRelAPI;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.Training
{
    [DataContract]
    public class ProcessTrainingItemTaskDirective : TaskDirective
    {
        public ProcessTrainingItemTaskDirective() { }
        public ProcessTrainingItemTaskDirective(ITrainingObject target, int userId, ITrainingObject related = null, DateTime? activationTime = null)
        {
            // With no activation time, Queued is the current UTC time, close to Created; passing a
            // time lets Queued differ from Created.
            this.Queued = activationTime ?? DateTime.UtcNow;
            // Precondition: target and its ObjVerEx must be non-null, since they are dereferenced
            // without a check.
            this.ObjId = MFUtils.ObjIDString(target.ObjVerEx.ObjID);
            // This is the runtime class name of the training object, not a vault object type ID.
            this.Type = target.GetType().Name;
            this.Title = target.ObjVerEx.Title;
            this.UserId = userId;
            // Without a related object the three Related fields stay null, and EmitDefaultValue =
            // false leaves them out of the serialized output.
            if (related != null)
            {
                this.RelatedObjId = MFUtils.ObjIDString(related.ObjVerEx.ObjID);
                this.RelatedType = related.GetType().Name;
                this.RelatedTitle = related.ObjVerEx.Title;
            }
        }

        [DataMember]
        public DateTime Created { get; set; } = DateTime.UtcNow;

        [DataMember]
        public DateTime Queued { get; set; }

        /// <summary>
        /// Alias that reads and writes UserId, so payloads using this member name still fill
        /// UserId; both names carry the same value.
        /// </summary>
        [SuppressMessage("Naming", "Jubjubnest_NamePropertiesWithPascalCase:Properties should be named with PascalCasing", Justification = "Published interface. We don't want to break it.")]
        [Obsolete("Preserved for legacy serialization.")]
        [DataMember]
        public int LastModifiedByUserID { get { return this.UserId; } set { this.UserId = value; } }

        /// <summary>
        /// Alias over ObjId; reading or writing either name changes the same value.
        /// </summary>
        [SuppressMessage("Naming", "Jubjubnest_NamePropertiesWithPascalCase:Properties should be named with PascalCasing", Justification = "Published interface. We don't want to break it.")]
        [Obsolete("Preserved for legacy serialization.")]
        [DataMember]
        public string ObjID { get { return this.ObjId; } set { this.ObjId = value; } }

        [DataMember]
        public string ObjId { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string RelatedObjId { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string RelatedType { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string RelatedTitle { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool SimulateError { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string RequeuedFrom { get; set; }

    }
}
