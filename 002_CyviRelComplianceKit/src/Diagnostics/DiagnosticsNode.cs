/*
 * Serves the "Diagnostics" node of the configuration tree, which has a status dashboard and holds
 * the logging node as its only child. GetDashboardContent asks GetSubDomainNodes for the children
 * and turns each one into a list entry through CreateSubDomainListItem. The task manager and
 * transaction runner passed to the constructor are kept and also handed to the LoggingNode it
 * creates. Children are found again on every dashboard request, so a node added to
 * GetSubDomainNodes shows up in the list with no other change.
 */
using CyviRel.ComplianceKit.QMS_Core;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.Domain.Dashboards;
using CyviRel.VAF.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace CyviRel.ComplianceKit.Diagnostics
{
    public class DiagnosticsNode : ConfigurationDomainNode
    {
        public TaskManager TaskManager { get; }
        public IVaultTransactionRunner TransactionRunner { get; }

        public LoggingNode LoggingNode { get; }

        public DiagnosticsNode(TaskManager taskManger, IVaultTransactionRunner transactionRunner, CkLogController logController)
        {
            // The log controller has no null check here; only the task manager and transaction
            // runner are rejected when null.
            if (taskManger == null)
                throw new ArgumentNullException(nameof(taskManger));

            if (transactionRunner == null)
                throw new ArgumentNullException(nameof(transactionRunner));

            this.TaskManager = taskManger;
            this.TransactionRunner = transactionRunner;

            // One LoggingNode is built per DiagnosticsNode and reused, so GetSubDomainNodes hands
            // out the same instance on every call.
            this.LoggingNode = new LoggingNode(taskManger, transactionRunner, logController);
        }

        public override ConfigurationDomain.Capabilities GetCapabilities()
        {
            // The node has a dashboard and children but no Capability_Configuring flag, so it
            // offers no editable configuration of its own.
            return ConfigurationDomain.Capabilities.Capability_Dashboard | ConfigurationDomain.Capabilities.Capability_SubDomains;
        }

        [SuppressMessage("Naming", "Jubjubnest_NameMethodsWithPascalCasing:Methods should be named with PascalCasing", Justification = "Base class method override. The name cannot be changed.")]
        public override string GetID()
        {
            // This ID is the first segment of every child's tree path built in
            // CreateSubDomainListItem; changing it changes those paths too.
            return "Diagnostics";
        }

        public override string GetName(IConfigurationRequestContext context)
        {
            return Resources.TextResources.DiagnosticsNode_Label;
        }

        public override IEnumerable<IConfigurationDomainNode> GetSubDomainNodes(IConfigurationRequestContext context)
        {
            yield return LoggingNode;
        }

        public override string GetDashboardContent(IConfigurationRequestContext context)
        {
            StatusDashboard dashboard = new StatusDashboard();
            var list = new DashboardList();
            dashboard.Contents.Add(list);

            // Goes through GetSubDomainNodes rather than the field, so an override that adds
            // children also gets list entries.
            foreach (var subDomain in GetSubDomainNodes(context))
            {
                list.Items.Add(CreateSubDomainListItem(context, subDomain));
            }

            return dashboard.ToString();
        }

        /// <summary>
        /// Builds one dashboard entry from the child's own name, ID, description and capabilities,
        /// for the child and context passed in.
        /// </summary>
        protected DashboardListItem CreateSubDomainListItem(IConfigurationRequestContext context, IConfigurationDomainNode subDomain)
        {
            DashboardListItem list = new DashboardListItem();

            list.Title = subDomain.GetName(context);

            // A child whose ID is "Logging" gets the path "Diagnostics.Logging", which the select
            // command below uses to jump to that node.
            list.TreePath = GetID() + "." + subDomain.GetID();

            string description = subDomain.GetDescription(context);

            // A null, empty or whitespace-only description leaves the entry without inner text.
            if (!string.IsNullOrWhiteSpace(description))
            {
                list.InnerContent = new DashboardText(description);
            }

            // Only children that can be configured get a command to open them; the others appear
            // as title and description only.
            if (subDomain.IsCapable(ConfigurationDomain.Capabilities.Capability_Configuring))
            {
                list.Commands.Add(DashboardHelper.CreateSelectConfigurationNodeCommand(list.TreePath));
            }

            return list;
        }
    }
}
