/*
 * Describes one change to the recipient cache: the event type, the changed login account, user
 * account or user group item, and an object version string.
 */
using static CyviRel.ComplianceKit.AdvancedNotifications.Models.RecipientCache;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
	public class RecipientCachePatch
	{
		public MFEventHandlerType EventType { get; set; }

		public LoginAccountItem LoginAccount { get; set; }

		public UserAccountItem UserAccount { get; set; }

		public UserGroupItem UserGroup { get; set; }

		public string ObjVerEx { get; set; }
	}
}
