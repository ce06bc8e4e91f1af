/*
 * Extends the base NLog log manager. It keeps the base default sensitivity filters and adds two
 * more, and it adds four task-related scope property names to the default layout list.
 */
using System.Collections.Generic;
using CyviRel.VAF;
using CyviRel.VAF.Configuration.Logging;
using CyviRel.VAF.Configuration.Logging.NLog;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.QMS_Core
{
    internal class CkLogManager : NLogLogManager
    {
        public override List<ILogSensitivityFilter> GetDefaultSensitivityFilters()
        {
            // The added filters are appended after the base defaults rather than replacing them.
            var filters = base.GetDefaultSensitivityFilters();
            filters.Add(new EventHandlerEnvironmentLogSensitivityFilter());
            filters.Add(new TaskManagerEventArgsSensitivityFilter());

            return filters;
        }

        public override List<string> GetDefaultCyviRelScopePropertiesForLayout()
        {
            List<string> props = base.GetDefaultCyviRelScopePropertiesForLayout();

            props.Add("mf-task-queue");
            props.Add("mf-task-type");
            props.Add("mf-task-id");
            props.Add("mf-broadcast-ids");

            return props;
        }
    }
}
