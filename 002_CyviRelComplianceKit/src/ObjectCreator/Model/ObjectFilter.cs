using CyviRelAPI;
using CyviRel.VAF;
using CyviRel.VAF.Configuration;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRel.ComplianceKit.ObjectCreator.Model;

namespace CyviRel.ComplianceKit.ObjectCreator.Model
{
    /// <summary>
    /// ObjectFilter class
    /// </summary>
    [DataContract]
    [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cObjectFilter" )]
    public class ObjectFilter
    {
        /// <summary>
        /// Target ObjTypes
        /// </summary>
        [DataMember( Order = 1 )]
        [MFObjType]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cObjectFilter_pObjTypes", Label = "Object Types" )]
        public List<MFIdentifier> ObjTypes { get; set; }
        /// <summary>
        /// Classes
        /// </summary>
        [DataMember( Order = 2 )]
        [MFClass( AllowEmpty = true )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cObjectFilter_pClasses" )]
        public List<MFIdentifier> Classes { get; set; }
        /// <summary>
        /// Workflows
        /// </summary>
        [DataMember( Order = 3 )]
        [MFWorkflow( AllowEmpty = true )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cObjectFilter_pWorkflows" )]
        public List<MFIdentifier> Workflows { get; set; }
        /// <summary>
        /// States
        /// </summary>
        [DataMember( Order = 4 )]
        [MFState( AllowEmpty = true )]
        [MFSubstructureReference( HelpTextResourceId = "ObjectCreator_cObjectFilter_pStates", ChildFilterReferencePath = ".parent.parent._children{.key=='Workflows'}" )]
        public List<MFIdentifier> States { get; set; }
        /// <summary>
        /// Filter Condition
        /// </summary>
        [DataMember( Order = 5 )]
        [JsonConfSearchConditionsJAEditor( HelpTextResourceId = "ObjectCreator_cObjectFilter_pFilterConditions", Label = "Filter Conditions" )]
        public SearchConditionsJA FilterConditions { get; set; }

        /// <summary>
        /// Target Users/Groups
        /// </summary>
        [DataMember( Order = 6 )]
        [MFUserGroup( AllowEmpty = true )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cObjectFilter_pAllowToGroups", Label = "Allow to Groups" )]
        public List<MFIdentifier> AllowToGroups { get; set; }

        /// <summary>
        /// Check user has access to specific object type
        /// </summary>
        [DataMember( Order = 7 )]
        [MFObjType( AllowEmpty = true )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cObjectFilter_pAccessObjectType", Label = "Access Object Type" )]
        public MFIdentifier AccessObjectType { get; set; }

        /// <summary>
        /// Allow to access object via property
        /// </summary>
        [DataMember( Order = 8 )]
        [MFPropertyDef( AllowEmpty = true, Datatypes = new[] { MFDataType.MFDatatypeLookup }, ValueList = MFBuiltInValueList.MFBuiltInValueListUsers )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cObjectFilter_pAllowToAccessObjectProperties", Label = "Allow to Access Object Properties", Hidden = true, ShowWhen = ".parent._children{.key == 'AccessObjectType' && .value != ''}" )]
        public List<MFIdentifier> AllowToAccessObjectProperties { get; set; }
        /// <summary>
        /// Value to compare via object property
        /// </summary>
        [DataMember( Order = 9 )]
        [JsonConfEditor( TypeEditor = "placeholderText", HelpTextResourceId = "ObjectCreator_cObjectFilter_pSourceToAccessObjectProperty", Options = "{ \"environment\": \"objectCreator_PropertyOnly\"}", Label = "Source to Access Object Property", Hidden = true, ShowWhen = ".parent._children{.key == 'AccessObjectType' && .value != ''}" )]
        public string SourceToAccessObjectProperty { get; set; }
        /// <summary>
        /// IsMultiSelectSupported
        /// </summary>
        [DataMember( Order = 10 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cObjectFilter_pAllowMultiSelection", Label = "Allow Multi-Selection", Hidden = true, ShowWhen = ".parent.parent.parent{.key == 'CreateRules'}" )]
        public bool? IsMultiSelectSupported { get; set; }
        /// <summary>
        /// MultiSelectMatchingProperties
        /// </summary>
        [DataMember( Order = 11 )]
        [JsonConfEditor( HelpTextResourceId = "ObjectCreator_cObjectFilter_pMultiSelectMatchingProperties", Label = "Matching Properties for Multi-Selection", ChildName = "Matching property", Hidden = true, ShowWhen = ".parent{.parent.parent{.key == 'CreateRules'} && ._children{.key == 'IsMultiSelectSupported' && .value == true }}" )]
        [MFPropertyDef( Datatypes = new[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup }, AllowEmpty = true )]
        public List<MFIdentifier> MultiSelectMatchingProperties { get; set; }
    }
}
