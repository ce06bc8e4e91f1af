/*
 * Adds a retrying load to ObjVerEx: each failed EnsureLoaded that MFUtils.IsCyviRelNotFoundError
 * accepts is followed by a sleep and a recursive retry, and the exception is rethrown for other
 * errors or once attempts reach zero.
 */
using CyviRel.VAF.Common;

namespace CyviRel.ComplianceKit.Common
{
    public static class ObjVerExExtensions
    {
        public static void EnsureDataLoadedSafe(this ObjVerEx objVerEx, int sleepMs = 750, int attemptsRemaining = 10)
        {
            try
            {
                // HANDLE ENSURE LOADED LOGIC, INCLUDING RETRIES
                objVerEx.EnsureLoaded();
            }
            catch (System.Exception ex)
            {
                if (attemptsRemaining != 0 && MFUtils.IsCyviRelNotFoundError(ex))
                {
                    System.Threading.Thread.Sleep(sleepMs);
                    // With the defaults there are eleven load attempts in all, 750 ms apart.
                    EnsureDataLoadedSafe(objVerEx, sleepMs, --attemptsRemaining);
                    return;
                }
                throw;
            }
        }
    }
}
