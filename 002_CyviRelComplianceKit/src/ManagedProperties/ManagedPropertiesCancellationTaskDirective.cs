/*
 * Data holder with one settable boolean, CancelAll, and no behavior.
 */
namespace CyviRel.ComplianceKit.ManagedProperties
{
	public class ManagedPropertiesCancellationTaskDirective
	{
		public bool CancelAll { get; set; }
	}
}
