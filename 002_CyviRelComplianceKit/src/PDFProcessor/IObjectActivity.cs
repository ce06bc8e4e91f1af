using CyviRel.VAF.Common;
using CyviRelAPI;
using System.Collections.Generic;


namespace CyviRel.ComplianceKit.PDFProcessor
{
    /// <summary>
    /// Object which is executed on a regular schedule for single object actions; also initiate by clients on request.
    /// </summary>
    public interface IObjectActivity
    {
        /// <summary>
        /// Returns zero or more object versions for the given object. The originalUser is the user
        /// ID passed along with the object.
        /// </summary>
        IEnumerable<ObjVerEx> Execute(int originalUser, ObjVerEx objVerEx);
        /// <summary>
        /// Clears the temporary files that this activity created.
        /// </summary>
        void DeleteTemporaryFiles();
        /// <summary>
        /// Replaces the vault reference that the activity uses from this point on.
        /// </summary>
        void VaultUpdate(Vault vault);
    }
}
