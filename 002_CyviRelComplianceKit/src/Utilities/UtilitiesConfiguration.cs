/*
 * Holds the utilities settings: file version options and the list of unique ID sequences, each of
 * which issues counters independently. The constructor guarantees an empty sequence list instead
 * of null.
 */
using CyviRel.VAF.Configuration;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.VAF.Common;
using CyviRel.ComplianceKit.VersionControl;

namespace CyviRel.ComplianceKit.Utilities
{
    [DataContract(Namespace = "")]
    public class UtilitiesConfiguration : ComplianceKitBasicConfiguration
    {
        [DataMember(Order = 2)]
        [CyviRel.VAF.Configuration.JsonConfEditor(HelpTextResourceId = "Utilities_pFileVersionOptions", Label = "File Version Options")]
        public FileVersionSettings FileVersionOptions { get; set; }

        /// <summary>
        /// Each entry defines one sequence family, which is split further by its sequencing
        /// property values.
        /// </summary>
        [DataMember(Order = 3)]
        [CyviRel.VAF.Configuration.JsonConfEditor(HelpTextResourceId = "Utilities_pSequences")]
        public List<UniqueIDSequence> Sequences { get; set; }

        public UtilitiesConfiguration()
        {
            if (Sequences == null)
            {
                Sequences = new List<UniqueIDSequence>();
            }
        }
    }
}
