/*
 * Configuration entry pairing a lookup property that holds a document's branch value with a
 * multi-select lookup property that lists branch options. GetMappedPropertyAndIndex picks the
 * mapping whose value property matches a branch property of the controlled document, then reads
 * the options property from the change request.
 */
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Core;

namespace CyviRel.ComplianceKit.ChangeRequest
{
	[DataContract( Namespace = "" )]
	[JsonConfEditor(NameMember = "BranchValueProperty")]
	public class BranchMappings
	{
		[DataMember(Order = 1)]
		[JsonConfEditor(Label = "Branch Value Property", HelpTextResourceId = "ChangeRequest_cBranchMappings_pBranchValueProperty")]
		[MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeLookup })]
		public MFIdentifier BranchValueProperty
		{
			get;
			set;
		}

		[DataMember(Order = 2)]
		[JsonConfEditor(Label = "Branch Options Property", HelpTextResourceId = "ChangeRequest_cBranchMappings_pBranchOptionsProperty")]
		[MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeMultiSelectLookup })]
		public MFIdentifier BranchOptionsProperty
		{
			get;
			set;
		}
	}
}
