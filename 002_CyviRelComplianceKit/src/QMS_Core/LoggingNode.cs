/*
 * Provides the Logging node of the configuration domain: a status dashboard, a configuration
 * editor with validation, a refresh command and the log download commands. Configuration is read
 * and saved through the supplied log controller, which supplies the schema and a redacted text
 * form. Saving validates first and then refreshes the client's dashboard, commands and status. The
 * download commands come from a LogDownloadDashboard built at construction from the task manager's
 * vault, so its log root stays fixed for the node's lifetime.
 */
using CyviRel.VAF;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.Domain.Dashboards;
using CyviRel.VAF.Configuration.JsonEditor;
using CyviRel.VAF.Configuration.Logging;
using CyviRel.VAF.Configuration.Logging.NLog;
using CyviRel.VAF.Configuration.Logging.NLog.Configuration;
using CyviRel.VAF.Core;
using CyviRelAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Security;
using Capabilities = CyviRel.VAF.Configuration.Domain.ConfigurationDomain.Capabilities;
using CyviRel.ComplianceKit.Resources;
using CyviRel.ComplianceKit.Diagnostics;

namespace CyviRel.ComplianceKit.QMS_Core
{
    public class LoggingNode : ConfigurationDomainNode
    {
        private readonly ILogger logger = LogManager.GetLogger(typeof(LoggingNode));

        public TaskManager TaskManager { get; }

        public IVaultTransactionRunner TransactionRunner { get; }

        /// <summary>
        /// Reads through the controller on every access, so it reflects the controller's current
        /// configuration and can be null. Callers use ?. and ?? false so that null counts as
        /// disabled.
        /// </summary>
        private NLogLoggingConfiguration Configuration => this.logController.Configuration;

        private CustomDomainCommand RefreshAllCommand { get; }

        private CkLogController logController;
        private LogDownloadDashboard downloadDashboard;

        public LoggingNode(
            TaskManager taskManager,
            IVaultTransactionRunner transactionRunner,
            CkLogController logController
        )
        {
            if (taskManager == null)
                throw new ArgumentNullException(nameof(taskManager));

            if (transactionRunner == null)
                throw new ArgumentNullException(nameof(transactionRunner));

            this.TaskManager = taskManager;
            this.TransactionRunner = transactionRunner;
            this.logController = logController;

            this.RefreshAllCommand = new CustomDomainCommand()
            {
                ID = "RefreshAll",
                Execute = RefreshAll
            };

            // TaskManager.Vault must already be available here, because the dashboard resolves its
            // log root at this point.
            this.downloadDashboard = new LogDownloadDashboard(TaskManager.Vault);
        }



        /// <summary>
        /// The flags tell the host which of the overrides below to use: dashboard, commands,
        /// configuration editor, validation and status summary.
        /// </summary>
        public override CyviRel.VAF.Configuration.Domain.ConfigurationDomain.Capabilities GetCapabilities() =>
            Capabilities.Dashboards | Capabilities.Commands | Capabilities.Configuration | Capabilities.Validation | Capabilities.StatusSummary;

        [SuppressMessage("Naming", "Jubjubnest_NameMethodsWithPascalCasing:Methods should be named with PascalCasing", Justification = "Base class method override. The name cannot be changed.")]
        public override string GetID() => "Logging";

        public override string GetName(IConfigurationRequestContext context) => TextResources.LoggingNode_Label;

        public override string GetDescription(IConfigurationRequestContext context) => TextResources.LoggingNode_Description;

        /// <summary>
        /// The refresh command comes first, then the dashboard's display and download commands.
        /// </summary>
        public override IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context)
        {
            logger.Debug($"Providing commands for user {context.CurrentUserID}.");

            yield return this.RefreshAllCommand;

            foreach (var cmd in downloadDashboard.GetCommands(context))
                yield return cmd;
        }

        public override string GetDashboardContent(IConfigurationRequestContext context)
        {
            logger.Debug($"Generating dashboard for user {context.CurrentUserID}.");

            var dashboard = new StatusDashboard();

            // The dashboard invokes RefreshAll with a RefreshInterval of 60, so target states
            // update without user action.
            dashboard.UpdateCommand = this.RefreshAllCommand.ID;
            dashboard.RefreshInterval = 60;

            var statusPanel = new DashboardPanel
            {
                Title = TextResources.LoggingDashboard_Status_Header,
                StatusSummary = new DomainStatusSummary()
                {
                    Label = Configuration?.Enabled ?? false ? TextResources.LoggingDashboard_Status_Enabled : TextResources.LoggingDashboard_Status_Disabled,
                    Status = Configuration?.Enabled ?? false ? DomainStatus.Ok : DomainStatus.Disabled
                }
            };

            if (Configuration != null)
            {
                var targetsHtml = "";

                // Enabled targets sort before disabled ones because true orders above false in a
                // descending sort, and ties are then ordered by name.
                foreach (var target in Configuration.GetAllLogTargetConfigurations().OrderByDescending(t => t.Enabled).ThenBy(t => t.Name))
                {
                    // The status word becomes the ui-icon suffix in TableRowHtml, so an enabled
                    // target gets ui-icon-ok.
                    var targetStatus = target.Enabled ? "ok" : "disabled";
                    targetsHtml += TableRowHtml(TextResources.LoggingDashboard_Target_Label, target.Name + " (" + target.TypeName + ")", targetStatus);
                }

                statusPanel.InnerContent = new DashboardCustomContent(TableHtml(targetsHtml));

                // When there is no configuration, the panel and its status summary are not added,
                // and the dashboard has no content.
                dashboard.AddContent(statusPanel);
            }

            return dashboard.ToString();
        }

        public override Schema GetConfigurationSchema(IConfigurationRequestContext context)
        {
            logger.Debug($"Providing configuration schema for user {context.CurrentUserID}.");

            return logController.GetConfigurationSchema(context);
        }

        public override string GetConfiguration(IConfigurationRequestContext context)
        {
            logger.Debug($"Providing redacted configuration for user {context.CurrentUserID}.");

            // Returns the redacted form, so values the controller hides are not sent to the
            // editor.
            return logController.LoadRedactedText(context);
        }

        public override void SaveConfiguration(IConfigurationRequestContext context, string configuration, ClientOperations clientOps)
        {
            var deserialized = logController.Deserialize(configuration);

            // Validation runs before saving, so an invalid configuration is not stored. The
            // finding details are discarded here, and only a generic error is thrown.
            if (!ValidateConfigurationAttributes(context.Vault, deserialized, out _))
                throw new Exception("The configuration is invalid.");

            // The caller's resolved security level is passed with the submitted text, together
            // with the transaction runner and task manager used for the save.
            logController.SaveRedactedConfiguration
                (TransactionRunner,
                TaskManager, SecurityAttribute.ResolveUserLevel(context),
                configuration);

            logger.Info($"Logging configuration saved by user {context.CurrentUserID}.");

            // These are the same three client updates as in RefreshAll, so the page reflects the
            // new configuration.
            clientOps.UpdateDashboard(null, null, ClientDirective.DashboardUpdateMode.Automatic);
            clientOps.UpdateCommands(null);
            clientOps.UpdateStatus(null);
        }

        public override IEnumerable<ValidationFinding> Validate(IConfigurationRequestContext context, string configuration = null)
        {
            try
            {
                NLogLoggingConfiguration config;

                // Empty or whitespace input validates the stored configuration instead of
                // submitted text.
                if (string.IsNullOrWhiteSpace(configuration))
                {
                    logger.Debug($"Validating stored configuration for user {context.CurrentUserID}.");
                    config = Configuration;
                }
                else
                {
                    logger.Debug($"Validating provided configuration for user {context.CurrentUserID}.");
                    config = logController.Deserialize(configuration);
                }

                ValidateConfigurationAttributes(context.Vault, config, out var validationResult);

                return validationResult.GetAsValidationFindings();
            }
            catch (Exception ex)
            {
                // Any failure, including a deserialization error, is returned as one Error finding
                // with the message and stack trace instead of reaching the host as an exception.
                var finding = new ValidationFinding(ValidationFindingType.Error, "Configuration", ex.Message + "\n\n" + ex.StackTrace);
                return new[] { finding };
            }

        }

        /// <summary>
        /// The result is passed back through out so that SaveConfiguration and Validate can each
        /// use the part they need. The metadata validator is keyed by the node ID, Logging.
        /// </summary>
        protected virtual bool ValidateConfigurationAttributes(Vault vault, NLogLoggingConfiguration config, out ValidationResultForValidation result)
        {
            bool valid = true;

            result = new ValidationResultForValidation();

            valid = new MetadataStructureValidator().ValidateItem(vault, this.GetID(), config, result);

            logger.Debug($"Configuration validated. Valid: {valid}");

            return valid;
        }

        public override DomainStatusSummary GetStatusSummary(IConfigurationRequestContext context)
        {
            var status = new DomainStatusSummary();

            // Mirrors the dashboard label: a null configuration counts as disabled.
            if (Configuration?.Enabled ?? false)
            {
                status.Status = DomainStatus.Ok;
                status.Label = TextResources.LoggingNode_Status_Enabled;
            }
            else
            {
                status.Status = DomainStatus.Disabled;
                status.Label = TextResources.LoggingNode_Status_Disabled;
            }

            logger.Debug($"Providing status summary to user {context.CurrentUserID}. Status: {status.Label}");

            return status;
        }

        private void RefreshAll(IConfigurationRequestContext context, ClientOperations clientOps)
        {
            logger.Debug($"Refresh All. User: {context.CurrentUserID}");

            clientOps.UpdateDashboard(null, null, ClientDirective.DashboardUpdateMode.Automatic);
            clientOps.UpdateCommands(null);
            clientOps.UpdateStatus(null);
        }




        /// <summary>
        /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, double quote and apostrophe with XML
        /// entities.
        /// </summary>
        private string HtmlEscape(string str)
        {
            return SecurityElement.Escape(str);
        }

        /// <summary>
        /// Builds a titled box. The title is escaped, but contentHtml is inserted as given, so
        /// callers pass ready-built HTML.
        /// </summary>
        private string SimplePanelHtml(string title, string contentHtml)
        {
            var panelStyle = "margin: 24px 0px;";
            var headerStyle = "background-color: #e5e5e5;font-size: 16px;font-weight: 500;color: #333;padding: 3px 12px;";
            var contentStyle = "border:1px solid #e5e5e5;";

            return $"<div style='{panelStyle}'><div style='{headerStyle}'>{HtmlEscape(title)}</div><div style='{contentStyle}'>{contentHtml}</div></div>";
        }

        private string TableHtml(string rowsHtml)
        {
            return $"<table style='margin: 12px 24px; color:#444;font-size:12px;'><tbody>{rowsHtml}</tbody></table>";
        }

        /// <summary>
        /// Builds one key/value row, with a colon appended to the key before escaping. The icon
        /// appears only when given, and the text is then padded; the command link appears only when
        /// both cmdId and cmdName are non-blank.
        /// </summary>
        private string TableRowHtml(string key, string value, string icon = null, string cmdId = null, string cmdName = null)
        {
            string iconHtml = "";
            string textStyle = "";

            if (!string.IsNullOrWhiteSpace(icon))
            {
                iconHtml = "<span class='ui-icon ui-icon-" + icon + " ui-icon-tiny'></span>";
                textStyle = "padding-left:6px;";
            }

            string cmdHtml = "";

            if (!string.IsNullOrWhiteSpace(cmdId) && !string.IsNullOrWhiteSpace(cmdName))
            {
                cmdHtml = $"<a style='padding-left:6px;' data-command='{cmdId}'>" + HtmlEscape(cmdName) + "</a>";
            }

            return "<tr style='padding:2px;'><td style='width:120px;padding:3px;'>" + HtmlEscape(key + ":") + "</td><td style='padding:3px;'>" + iconHtml + $"<span style='{textStyle}'>" + HtmlEscape(value) + "</span>" + cmdHtml + "</td></tr>";
        }
    }

}
