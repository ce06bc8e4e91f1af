/*
 * Task queue directive carrying a property definition string, a user ID and an array of rule
 * names.
 */
using CyviRel.VAF.MultiserverMode;

namespace CyviRel.ComplianceKit.ManagedProperties
{
    public class ManagedPropertiesTaskDirective : TaskQueueDirective
    {
        public string PropertyDef { get; set; }

        public int CurrentUserId { get; set; }

        public string[] Rules { get; set; }
    }
}
