/*
 * Holds six arrays of class configurations, one for each kind of change request: new controlled
 * document, new working copy, modify controlled document, version working copy, and retire for
 * each of the two. Each array can list several classes. DataMember Order fixes the order in which
 * the members are serialized.
 */
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;

namespace CyviRel.ComplianceKit.ChangeRequest
{
	[DataContract( Namespace = "" )]
	public class ChangeRequestClassCollection
    {
		[DataMember(Order = 1)]
		[JsonConfEditor( Label = "New Controlled Document", ChildName="Class" )]
		public NewControlledDocumentClassConfiguration[] NewControlledDocument
		{
			get; set;
		}
		
		[DataMember(Order = 2)]
		[JsonConfEditor( Label = "New Working Copy", ChildName = "Class" )]
		public NewWorkingCopyClassConfiguration[] NewWorkingCopy
		{
			get; set;
		}
		
		[DataMember(Order = 3)]
		[JsonConfEditor( Label = "Modify Controlled Document", ChildName = "Class" )]
		public ModifyControlledDocumentClassConfiguration[] ModifyControlledDocument
		{
			get; set;
		}

		[DataMember(Order = 4)]
		[JsonConfEditor( Label = "Version Working Copy", ChildName = "Class" )]
		public VersionWorkingCopyClassConfiguration[] VersionWorkingCopy
		{
			get; set;
		}

		[DataMember(Order = 5)]
		[JsonConfEditor( Label = "Retire Controlled Document", ChildName = "Class" )]
		public RetireControlledDocumentClassConfiguration[] RetireControlledDocument
		{
			get; set;
		}

        [DataMember(Order = 6)]
		[JsonConfEditor( Label = "Retire Working Copy", ChildName = "Class" )]
		public RetireWorkingCopyClassConfiguration[] RetireWorkingCopy
		{
			get; set;
		}
	}
}
