using System.Runtime.Serialization;
using CyviRel.VAF.AppTasks;

namespace CyviRel.ComplianceKit.PDFProcessor
{
	/// <summary>
	/// The directive that is passed by the vault application when it uses the task queue.
	/// </summary>
	[DataContract]
	public class ProcessPdfDirective : Common.RequeueableDirective
	{
		/// <summary>
		/// The object to generate the pdf for.
		/// </summary>
		[DataMember]
		public string ObjVerEx { get; set; }
	}
}
