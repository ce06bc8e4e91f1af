/*
 * Supplies a configuration request context built from just a vault and a user ID, for use where no
 * user session exists. Session info is always null and login accounts are never resolved. The
 * vault must not be null, while the user ID is stored without any check.
 */
using CyviRelAPI;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.Domain.Dashboards;
using System;

namespace CyviRel.ComplianceKit.Common
{
    public class ModuleConfigurationRequestContext : IConfigurationRequestContext
    {
        public Vault Vault
        {
            get;
            private set;
        }


        public int CurrentUserID
        {
            get;
            private set;
        }


        public SessionInfo CurrentUserSessionInfo
        {
            get
            {
                return null;
            }
        }

        public AccountHelper.ResolveLoginAccount ResolveLoginAccount
        {
            get
            {
                return AccountHelper.ResolveLoginAccount.None;
            }
        }

        public ModuleConfigurationRequestContext(Vault vault, int userId)
        {
            if (vault == null)
                throw new ArgumentNullException(nameof(vault));
            this.Vault = vault;
            this.CurrentUserID = userId;
        }
    }
}
