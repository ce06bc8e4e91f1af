/*
 * Carries the result of a template-creation action back to the caller as a data contract. Every
 * member is marked EmitDefaultValue = false, so null flags, null strings and null lists are left
 * out of the serialized output. The receiver can therefore tell a flag that was never set from one
 * set to false. The class is internal and nests FileSource and PropertySetForUI entries for the
 * file and property payloads.
 */
using CyviRel.ComplianceKit.ObjectCreator.Model;
using CyviRel.VAF.Configuration;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.ObjectCreator.Model
{
    /// <summary>
    /// テンプレート作成処理のレスポンス情報
    /// </summary>
    [DataContract]
    class ActionResponse
    {
        [DataMember( EmitDefaultValue = false )]
        public bool? Copybase { get; set; }
        [DataMember( EmitDefaultValue = false )]
        public bool? SingleFile { get; set; }
        /// <summary>
        /// IsCopy is a plain bool, so false equals its default and is dropped. Only a true IsCopy
        /// ever appears in the output.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public bool IsCopy { get; set; } = false;
        [DataMember( EmitDefaultValue = false )]
        public string Key { get; set; }
        [DataMember( EmitDefaultValue = false )]
        public bool? EnableTemplate { get; set; }
        /// <summary>
        /// Objtype for vault actions
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public int? ObjectType { get; set; }
        /// <summary>
        /// Takeobjectの結果取得（TakeObject特例）
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public List<FileSource> TakeFiles { get; set; }
        /// <summary>
        /// ファイルオープン
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public bool? OpenFile { get; set; }
        [DataMember( EmitDefaultValue = false )]
        public bool? SingleObject { get; set; }
        /// <summary>
        /// Acl is nullable, so only null is omitted. An Acl of 0 is still written, because 0 is not
        /// the default of int?.
        /// </summary>
        [DataMember( EmitDefaultValue = false )]
        public int? Acl { get; set; }
        // UI
        [DataMember( EmitDefaultValue = false )]
        public bool? CanRefreshSelectedObjects { get; set; }
        [DataMember( EmitDefaultValue = false )]
        public bool? CanRefreshCreatedObject { get; set; }
        // UI
        [DataMember( EmitDefaultValue = false )]
        public List<PropertySetForUI> SetProps { get; set; }
        [DataMember( EmitDefaultValue = false )]
        public bool? Copied { get; set; }
        [DataMember( EmitDefaultValue = false )]
        public string Interactive { get; set; }
        [DataMember( EmitDefaultValue = false )]
        public string OKMessage { get; set; }
        [DataMember( EmitDefaultValue = false )]
        public string CancelMessage { get; set; }
        [DataMember( EmitDefaultValue = false )]
        public string AfterCreateShowObject { get; set; }
        [DataMember( EmitDefaultValue = false )]
        public string NewObject { get; set; }
        [DataMember( EmitDefaultValue = false )]
        public string Select { get; set; }
        [DataMember( EmitDefaultValue = false )]
        public string Show { get; set; }
    }
}
