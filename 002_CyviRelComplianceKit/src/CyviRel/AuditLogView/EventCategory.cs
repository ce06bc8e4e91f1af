/*
 * Audit event categories with fixed numbers; FileAccessPlugin writes the number into "C-" search
 * patterns.
 */
using CyviRel.VAF.Common;

namespace CyviRel.AuditLogView
{
	public enum EventCategory
	{
		Undefined = 0,
		FileAccess = 1,
		ObjectChange = 2,
		NewObject = 3,
		ObjectOperation = 4,
		System = 5,
		Request = 6,
		MetadataStructureChange = 7,
		PublicLink = 8,
		CustomEvent = 9
	}

}
