using CyviRel.VAF.Configuration;
using System;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.UIConfiguration
{
	///<summary>
	/// Event settings
	///</summary>
	[DataContract(Namespace = "")]
	public class CalendarEventType
	{

		///<summary>
		/// Select object type
		///</summary>
		[DataMember(Order = 1), MFObjType(AllowEmpty = true)]
		[JsonConfEditor(HelpTextResourceId = "UIConfiguration_cCalendarEventType_pObjType", Label = "Object Type")]
		public MFIdentifier ObjType { get; set; }
		///<summary>
		/// Select class
		///</summary>
		[DataMember(Order = 2), MFClass(AllowEmpty = true)]
		[JsonConfEditor(HelpTextResourceId = "UIConfiguration_cCalendarEventType_pClass")]
		public MFIdentifier Class { get; set; }
		///<summary>
		/// Select property to use as start date
		///</summary>
		[DataMember(Order = 3), MFPropertyDef]
		[JsonConfEditor(HelpTextResourceId = "UIConfigCalendarEventTypeStartDate", Label = "Start Date")]
		public MFIdentifier StartDate { get; set; }
		///<summary>
		/// Select end date property
		///</summary>
		[DataMember(Order = 4), MFPropertyDef(AllowEmpty = true)]
		[JsonConfEditor(HelpTextResourceId = "UIConfiguration_cCalendarEventType_pEndDate", Label = "End Date")]
		public MFIdentifier EndDate { get; set; }
	}
}
