/*
 * Wraps calls in error handling. Two predicates recognise specific failures by searching the
 * exception message. TryActionSafe and TryFuncSafe swallow exceptions and report them to the event
 * log. RetryActionSafe re-runs an action after a fixed pause until it succeeds, a failure
 * predicate rejects the exception, or the attempts run out. The predicates fit the
 * FailureExpression delegate, so callers can pass them to RetryActionSafe to retry only those
 * errors.
 */
using CyviRel.VAF.Common;
using System;
using System.Linq;
using System.Threading;

namespace CyviRel.ComplianceKit.Common
{
    public static class FailableHelper
    {
        /// <summary>
        /// Returns true when the exception is worth retrying; a false result makes RetryActionSafe
        /// rethrow at once.
        /// </summary>
        public delegate bool FailureExpression(Exception ex);

        public static bool IsComObjectSeparatedFromRcwError(Exception ex)
        {
            // Null-safe, and matches only on the outer exception's message text, not on inner
            // exceptions.
            return ex != null && ex.Message.IndexOf("COM object that has been separated from its underlying RCW cannot be used.") != -1;
        }

        public static bool IsScriptExecutionWasStoppedDueToATimeoutError(Exception ex)
        {
            if (ex != null && ex.Message.IndexOf("(0x80040835)") != -1)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Suppress the error throw while doing the action
        /// </summary>
        /// <param name="action"></param>
        public static void TryActionSafe(Action action, string addedErrMsg = null)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                if (String.IsNullOrEmpty(addedErrMsg))
                {
                    SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
                }
                else
                {
                    SysUtils.ReportErrorMessageToEventLog(addedErrMsg, ex);

                }
            }
        }


        /// <summary>
        /// Suppress the error throw while doing the action
        /// </summary>
        /// <param name="action"></param>
        public static T TryFuncSafe<T>(Func<T> func, string[] allowFailureCodes = null)
        {
            try
            {
                return func();
            }
            catch (Exception ex)
            {
                // A failure is logged unless its message contains one of the given codes; either
                // way the caller gets default(T), so a null or zero result can also mean failure.
                if (allowFailureCodes == null || !allowFailureCodes.Any(fc => ex.Message.Contains(fc)))
                {
                    SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
                }
            }
            return default;
        }

        /// <summary>
        /// Retry the action in case it throws an error.
        /// </summary>
        /// <param name="action"></param>
        public static void RetryActionSafe(Action action, FailureExpression failureExpression = null, int sleepMs = 750, int attemptsRemaining = 10)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception ex)
            {
                // Attempts count down through recursion: with the default of 10, the action runs
                // up to 11 times with 10 pauses of 750 ms, and the call left with 0 rethrows.
                if (attemptsRemaining != 0)
                {
                    //If failure expression is passed in, the exception should be evaluated by it
                    if (failureExpression != null && !failureExpression(ex))
                    {
                        throw;
                    }
                    Thread.Sleep(sleepMs);
                    RetryActionSafe(action, failureExpression, sleepMs, --attemptsRemaining);
                }
                else
                {
                    throw;
                }
            }
        }
    }
}
