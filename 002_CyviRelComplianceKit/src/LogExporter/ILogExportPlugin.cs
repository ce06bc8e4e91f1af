/*
 * Contract for a named output plugin that takes audit events one at a time as XML, with separate
 * calls to start and stop logging.
 */
using System;
using System.Xml.Linq;



namespace CyviRel.ComplianceKit.LogExporter
{
    public interface ILogExportPlugin
    {
       string Name { get; }

        void LoggingStart();
        void LoggingStop();

        void StoreEvent(
            XElement    node,
            Int64       eventID,
            DateTime    eventTime,
            Int32       userID);          // Value list: Logins
    }
}
