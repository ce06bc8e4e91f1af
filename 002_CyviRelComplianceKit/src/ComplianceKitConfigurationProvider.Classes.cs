using CyviRel.VAF.Configuration;
using CyviRel.VAF.MultiserverMode;

namespace CyviRel.ComplianceKit
{
	/// <summary>
	/// This class declares parameters that are needed to force undo checkout to an object.
	/// </summary>
	public class ForceUndoCheckoutTaskDirective
		: TaskQueueDirective
	{
		/// <summary>
		/// Type of the object.
		/// </summary>
		public int Type { get; set; }

		/// <summary>
		/// Id of the object.
		/// </summary>
		public int ID { get; set; }
	}
}
