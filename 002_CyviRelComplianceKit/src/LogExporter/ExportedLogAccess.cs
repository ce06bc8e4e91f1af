using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Logging;
using CyviRelAPI;
using CyviRel.VAF.Configuration.Validation;
using CyviRel.ComplianceKit.LogExporter.Common;
using ObjFilter = CyviRel.AuditLogView.ObjFilter;

namespace CyviRel.ComplianceKit.LogExporter
{
    /// <summary>
    /// Represents the Access wrapper class for any Access modesl
    /// </summary>
    public class ExportedLogAccess : IExportedLogAccess
    {
        /// <summary>
        /// Represents the Access wrapper class for any Access modesl
        /// </summary>
        public ExportedLogAccess(IExportedLogAccess accessPlugin)
        {
            // A null plugin leaves AccessPlugin unset, so every later call throws
            // NullReferenceException and not at construction.
            if (accessPlugin is object)
            {
                AccessPlugin = accessPlugin;
            }
        }

        /// <summary>
        /// The wrapped access model that handles all requests
        /// </summary>
        private IExportedLogAccess AccessPlugin { get; set; }

        /// <summary>
        /// Return the IdRange from an access model if there something wrong will return the tuple Error := -1. <para/> Retunrs <see cref="Tuple{long, long}"/>
        /// </summary>
        /// <returns>Tuple of Id Range. Item1: From := long, Item2: To := long</returns>
        public Tuple<long, long> GetIdRange()
        {
            // Range checks are left to the plugin; this wrapper passes the result through
            // unchanged.
            return AccessPlugin.GetIdRange();
        }

        /// <summary>
        /// Return the DateRange from an access model if there something wrong will return two times = <see cref="DateTime.Now"/>. <para/> Retunrs <see cref="Tuple{DateTime, DateTime}"/>
        /// </summary>
        /// <returns>Tuple of Date Range. Item1: From := DateTime, Item2: To := DateTime</returns>
        public Tuple<DateTime, DateTime> GetDateRange()
        {
            return AccessPlugin.GetDateRange();
        }

        /// <summary>
        /// Get Events from From an access model. Header only will reduce the amount of items returned.
        /// </summary>
        public IEnumerable<XElement> Events(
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
            bool headerOnly)
        {
            // Arguments are forwarded in the same order; all filtering, paging and ascending
            // ordering happen in the plugin.
            return AccessPlugin.Events(timeStart, timeEnd, categories, types, idFrom, ascending, eventCount, objects, onlyNotObjectRelated, userNames, headerOnly);
        }

        /// <summary>
        /// Get Events from an access model per filter. Header only will reduce the amount of items returned.
        /// </summary>
        /// <param name="filters">EventFilters</param>
        public IEnumerable<XElement> Events(EventFilters filters, bool headerOnly)
        {
            // Maps EventFilters onto the positional overload: Forward becomes ascending and
            // OnlyNOR becomes onlyNotObjectRelated.
            return this.Events(
                   timeStart: filters.DateStart,
                   timeEnd: filters.DateEnd,
                   categories: filters.Categories,
                   types: filters.Types,
                   idFrom: filters.IDFrom,
                   ascending: filters.Forward,
                   eventCount: filters.EventCount,
                   objects: filters.Objects,
                   onlyNotObjectRelated: filters.OnlyNOR,
                   userNames: filters.UserNames,
                   headerOnly: headerOnly);
        }

        /// <summary>
        /// Returns the current condition <see cref="EventFilters"/> of the AccessPlugin.
        /// </summary>
        /// <param name="requestFilters"><see cref="EventFilters"/> of the request.</param>
        /// <param name="activeFilters"><see cref="EventFilters"/> of the active filters after the Access has checked it against the restrictions of the plugin.</param>
        public void ActiveFilters(EventFilters requestFilters,  ref EventFilters activeFilters)
        {
            // The wrapper applies no restrictions of its own, so the active filters are the
            // request filters as given, the same instance.
            activeFilters = requestFilters;
        }
    }



}
