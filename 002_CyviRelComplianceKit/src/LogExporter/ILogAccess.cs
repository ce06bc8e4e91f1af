/*
 * Declares read access to the audit event log: the lowest and highest stored IDs, the UTC date
 * range, and event queries returned as XML elements, with filters given either as separate
 * arguments or as one EventFilters object.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

using CyviRel.AuditLogView;

namespace CyviRel.ComplianceKit.LogExporter
{
    public interface ILogAccess
    {
        Tuple<Int64, Int64> GetIDRange();       // Lowest and highest ID's

        Tuple<DateTime, DateTime> GetDateRange();       // Coordinated UTC time

        IEnumerable<XElement> EventsAsXml(
            DateTime timeStart,
            DateTime timeEnd,
            List<EventCategory> categories,
            List<EventType> types,
            Int64 idFrom,
            bool ascending,
            int eventCount,
            List<ObjFilter> objects,
            bool onlyNOR,
            List<string> userNames,
            bool headerOnly);

        IEnumerable<XElement> EventsAsXml(EventFilters filters, bool headerOnly);

        /// <summary>
        /// The active filters are passed by ref, so an implementation can assign a new instance to
        /// the caller's variable.
        /// </summary>
        void ActiveFilters(EventFilters requestFilters, ref EventFilters activeFilters);
    }
}
