/*
 * A node in a tree of trace messages tied to training objects. Parent and Target are not data
 * members, so serialization writes only the message, the children and string snapshots of the
 * target's type, title and object version. Those snapshots are empty strings when the target or
 * its ObjVerEx is null. Leaving Parent out also keeps the upward links out of the serialized tree.
 */
using CyviRel.VAF.Common;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.Training
{
    [DataContract]
    public class TrainingTraceContext
    {

        public TrainingTraceContext Parent { get; set; }
        public ITrainingObject Target { get; set; }

        [DataMember]
        public string TargetType
        {
            get
            {
                if (Target != null)
                {
                    return Target.GetType().Name;
                }
                return "";
            }
        }

        [DataMember]
        public string TargetName
        {
            get
            {
                if (Target != null && Target.ObjVerEx != null)
                {
                    return Target.ObjVerEx.Title;
                }
                return "";
            }
        }

        [DataMember]
        public string TargetObjVer
        {
            get
            {
                if (Target != null && Target.ObjVerEx != null)
                {
                    return MFUtils.ObjVerString(Target.ObjVerEx.ObjVer);
                }
                return "";
            }
        }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public List<TrainingTraceContext> Children { get; set; }

        public TrainingTraceContext(TrainingTraceContext parent, ITrainingObject target, string message)
        {
            this.Parent = parent;
            this.Target = target;
            this.Message = message;
            // Children starts as an empty list, never null, and child nodes are added to it.
            this.Children = new List<TrainingTraceContext>();
        }
    }
}
