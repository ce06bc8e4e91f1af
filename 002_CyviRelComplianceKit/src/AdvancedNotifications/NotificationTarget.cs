/*
 * Wraps the object version a notification is about, exposing whether it is entering a state, which
 * NotificationRule.TargetCanBeProcessedForRule checks, and whether it matches a rule's search
 * conditions when evaluated for a given user ID.
 */
using CyviRelAPI;
using CyviRel.VAF.Common;
using Newtonsoft.Json;
using CyviRel.VAF.Core;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Common.TaskQueues;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
    public class NotificationTarget : NotificationObjectWrapper
    {
		public NotificationTarget(ObjVerEx objVerEx) : base (objVerEx)
		{
		}

		protected NotificationTarget()
		{
		}

        public virtual bool IsEnteringState()
        {
            return ObjVerEx.IsEnteringState;
        }

        public virtual bool IsMatch(SearchConditionsJA conditions, int userId)
        {
            return conditions.IsMatch(ObjVerEx, false, userId);
        }
    }
}
