/*
 * Base class for log export plugins that run as modules. On Start, a plugin registers itself with
 * the log exporter module when its configuration is enabled and valid. On Stop, it removes itself.
 * Subclasses supply StoreEvent.
 */
using System;
using System.Xml.Linq;
using System.Xml.XPath;

using CyviRel.VAF.Configuration;

namespace CyviRel.ComplianceKit.LogExporter
{
   /// <summary>
    /// This is the base class for log export plugins
    /// </summary>
    public abstract class LogExportPluginBase : CKBasicModule, ILogExportPlugin
    {
        private LogExporterModule exportModule;
        public abstract void StoreEvent(XElement node, Int64 eventID, DateTime eventTime, int userID);

        /// <summary>
        /// Overridable indentifier name for the plugin
        /// </summary>
        public virtual string Name
        {
            get
            {
                // By default the plugin name is its configuration key.
                return this.GetConfigKey();
            }
        }

        public void LoggingStart()
        {

        }

        public void LoggingStop()
        {
        }

        public override void Start()
        {
            if (Configuration.Enabled && Configuration.Valid() && ExportModule != null)
            {
                // The plugin is registered before base.Start runs.
                ExportModule.RegisterPlugin(this);
            }
            base.Start();
        }

        public override void Stop()
        {
            if (ExportModule != null)
            {
                ExportModule.RemovePlugin(this);
            }
            base.Stop();
        }

        protected LogExporterModule ExportModule
        {
            get
            {
                if (exportModule == null)
                {
                    // The lookup result is cached. If it is null, the lookup is repeated on the
                    // next access.
                    exportModule = (LogExporterModule)ModuleManager.GetModule("M-Files.ComplianceKit.LogExporter");
                }
                return exportModule;
            }
        }
    }

    public static class Extension
    {
        public static Int64 GetID(this XElement node)
        {
            // Reads the child "id" element. For example, <id>42</id> gives 42. A missing element
            // makes .Value throw, and non-numeric text makes Convert.ToInt64 throw.
            Int64 id = Convert.ToInt64(node.XPathSelectElement("id").Value);
            return id;
        }
    }
}
