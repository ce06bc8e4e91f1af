/*
 * Declares the source side of log transfer: a plugin reports the ID and UTC date range it holds
 * and returns events as XML elements.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

using CyviRel.AuditLogView;

namespace CyviRel.ComplianceKit.LogExporter
{
    public interface ILogImportPlugin
    {
        Tuple<Int64, Int64> GetIDRange();       // Lowest and highest ID's

        Tuple<DateTime, DateTime> GetDateRange();       // Coordinated UTC time

        /// <summary>
        /// Matches the first ILogAccess.EventsAsXml overload argument for argument, so a query can
        /// be passed through unchanged.
        /// </summary>
        IEnumerable<XElement> Events(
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
    }
}
