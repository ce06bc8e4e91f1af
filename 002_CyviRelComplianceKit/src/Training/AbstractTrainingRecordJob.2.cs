/*
 * Base for one unit of record work that a work shift runs through Execute, carrying its Record and
 * Requeue target as serialized data members.
 */
using CyviRel.VAF.Common;
using Newtonsoft.Json;

namespace CyviRel.ComplianceKit.Training
{
    [System.Runtime.Serialization.DataContract]
	public abstract class AbstractTrainingRecordJob
	{

        [System.Runtime.Serialization.DataMember]
        public TrainingRecord Record { set; get; }
        [System.Runtime.Serialization.DataMember]        
        public ITrainingObject Requeue { set; get; }

        public abstract void Execute(TrainingWorkShift shift);

    }
}
