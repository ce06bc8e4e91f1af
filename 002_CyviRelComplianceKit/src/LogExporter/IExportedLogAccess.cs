/*
 * Reads exported event log entries as XML elements. GetIdRange and GetDateRange report the
 * available bounds, and Events returns entries filtered by time, category, type, starting ID,
 * object and user, in either order.
 */
namespace CyviRel.ComplianceKit.LogExporter
{
    using CyviRel.ComplianceKit.LogExporter.Common;
    using ObjFilter = CyviRel.AuditLogView.ObjFilter;

    using System;
    using System.Collections.Generic;
    using System.Xml.Linq;

    public interface IExportedLogAccess
    {
        Tuple<long, long> GetIdRange();

        Tuple<DateTime, DateTime> GetDateRange();

        IEnumerable<XElement> Events(
            DateTime timeStart,
            DateTime timeEnd,
            List<EventCategory> categories,
            List<EventType> types,
            long idFrom,
            bool ascending,
            int eventCount,
            List<ObjFilter> objects,
            bool onlyNotObjectRelated,
            List<string> userNames,
            bool headerOnly);
    }
}
