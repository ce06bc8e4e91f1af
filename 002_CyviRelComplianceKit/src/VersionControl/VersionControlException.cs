/*
 * Exception types for version control failures. All derive from VersionControlException, so
 * callers can catch them together, and each builds its message from a TextResources format string.
 */
using System;
using CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.VersionControl
{
    public class VersionControlException : Exception
    {
        public VersionControlException(string message) : base(message) { }
    }
    /// <summary>
    /// The message joins the branch values with ", " and adds the object's ToString(true) text.
    /// </summary>
    public class DuplicateBranchException : VersionControlException
    {
        public DuplicateBranchException(WorkingCopy branch) :
            base(string.Format(TextResources.DuplicateBranchFormat, String.Join(", ", branch.BranchValues), branch.ObjVerEx.ToString(true)))
        { }
    }
    public class InvalidStatusChangeException : VersionControlException
    {
        /// <summary>
        /// Takes the object and its current status from the wrapper and forwards them. The format
        /// arguments are, in order, start status, desired status, message and object title.
        /// </summary>
        public InvalidStatusChangeException(VersionControlObjectWrapperBase vcObj, VersionControlStatus desiredStatus, string message = "") :
            this(vcObj.ObjVerEx, vcObj.Status, desiredStatus, message)
        { }
        private InvalidStatusChangeException(CyviRel.VAF.Common.ObjVerEx vcObj, VersionControlStatus startStatus, VersionControlStatus endStatus, string message) :
            base(string.Format(TextResources.InvalidStatusChangeFormat, startStatus.ToString(), endStatus.ToString(), message, vcObj.Title))
        { }
    }
    public class VaultExtensionMethodArgumentException : VersionControlException
    {
        /// <summary>
        /// The argument number is formatted into the message.
        /// </summary>
        public VaultExtensionMethodArgumentException(int arg) :
            base(string.Format(TextResources.WrongExtMethodParamFormat, arg))
        { }
    }
}
