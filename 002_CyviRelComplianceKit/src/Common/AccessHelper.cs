/*
 * Checks a vault user's administrative rights: user ID 0 counts as a system administrator
 * outright, and otherwise the login account's server roles are tested for the system administrator
 * flag or the user account's vault roles for full control.
 */
using CyviRel.ComplianceKit.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Logging;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.Common
{
    public static class AccessHelper
    {
        public const MFVaultAccess FullAccess = (MFVaultAccess)322;
        public static bool IsSystemAdmin(Vault vault, int currentUserId)
        {
            if (currentUserId == 0) // Vault Owner
                return true;
            return vault.UserOperations.GetLoginAccountOfUser(currentUserId).ServerRoles.HasFlag(MFLoginServerRole.MFLoginServerRoleSystemAdministrator);
        }

        public static bool IsVaultAdmin(Vault vault, int currentUserId)
        {
            return vault.UserOperations.GetUserAccount(currentUserId).VaultRoles.HasFlag(MFUserAccountVaultRole.MFUserAccountVaultRoleFullControl);
        }
    }
}
