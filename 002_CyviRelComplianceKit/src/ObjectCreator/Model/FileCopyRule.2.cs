/*
 * Describes how files with the listed extensions are handled when an object is created. Mode says
 * whether they are dropped or copied, and FileSource holds placeholder text for their origin.
 * DropFile and CopyContent are older boolean views computed from Mode, and assigning either
 * rewrites Mode. The ShouldSerialize methods keep both flags out of written JSON under Json.NET's
 * naming convention, so old settings are still read but saved back only as Mode.
 */
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonEditor;
using CyviRel.VAF.Core;
using CyviRel.VAF.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using static CyviRel.ComplianceKit.ObjectCreator.Model.CreateObject;

namespace CyviRel.ComplianceKit.ObjectCreator.Model
{
    [DataContract, JsonConfEditor(HelpTextResourceId = "ObjectCreator_cFileCopyRule")]
    public class FileCopyRule
    {
        [DataMember(Order = 1), JsonConfEditor(HelpTextResourceId = "ObjectCreator_cFileCopyRule_pExtensions", ChildName = "Extension")]
        public List<String> Extensions { get; set; }

        [DataMember(Order = 2), JsonConfEditor(IsRequired = true, HelpTextResourceId = "ObjectCreator_cFileCopyRule_pMode")]
        public FileCopyMode Mode { get; set; }

        [DataMember(Order = 4), JsonConfEditor( TypeEditor = "placeholderText", Options = "{ \"environment\": \"objectCreator_ObjectPropertyAndRules\"}", HelpTextResourceId = "ObjectCreator_cFileCopyRule_pFileSource", Label = "File Source")]
        public String FileSource { get; set; }


        /// <summary>
        /// With only two modes, false means the other one, e.g. DropFile = false sets Mode to Copy.
        /// If a document holds both flags, whichever is applied last decides Mode.
        /// </summary>
        [DataMember(Order = 2), JsonConfEditor(HelpTextResourceId = "ObjectCreator_cFileCopyRule_pDropFile", Hidden = true), MFDeprecated(IsError = false, Message = "Use Mode instead.")]
        public bool DropFile { get { return this.Mode == FileCopyMode.Drop; } set { this.Mode = value ? FileCopyMode.Drop : FileCopyMode.Copy; } }

        [DataMember(Order = 3), JsonConfEditor(HelpTextResourceId = "ObjectCreator_cFileCopyRule_pCopyContent", Hidden = true), MFDeprecated(IsError = false, Message = "Use Mode instead.")]
        public bool CopyContent { get { return this.Mode == FileCopyMode.Copy; } set { this.Mode = value ? FileCopyMode.Copy : FileCopyMode.Drop; } }

        

        public bool ShouldSerializeDropFile() => false;
        public bool ShouldSerializeCopyContent() => false;
    }
}
