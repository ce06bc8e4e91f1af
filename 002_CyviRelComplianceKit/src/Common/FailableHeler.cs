/*
 * Runs delegates so that exceptions are either reported to the event log and swallowed, or retried
 * after a pause. Two predicates recognise particular failures by text in the exception message and
 * fit RetryActionSafe's FailureExpression parameter.
 */
using CyviRel.VAF.Common;
using System;
using System.Linq;
using System.Threading;

namespace CyviRel.ComplianceKit.Common
{
	public static class FailableHeler
	{
		public delegate bool FailureExpression(Exception ex);

		public static bool IsCOMObjectSeparatedFromRCWError(Exception ex)
		{
			return
				ex != null && ex.Message.IndexOf("COM object that has been separated from its underlying RCW cannot be used.") != -1;
		}

		public static bool IsScriptExecutionWasStoppedDueToATimeoutError(Exception ex)
		{
			if (ex != null && ex.Message.IndexOf(
				"(0x80040835)") != -1)
			{
				return true;
			}

			return false;
		}

		public static void TryActionSafe(Action action)
		{
			try
			{
				action.Invoke();
			}
			catch (Exception ex)
			{

				SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
			}
		}

		public static T TryFuncSafe<T>(Func<T> func, string[] allowFailureCodes = null)
		{
			try
			{
				return func.Invoke();
			}
			catch (Exception ex)
			{

				// A matching failure code only suppresses the report; default(T) is still
				// returned, for example null for a string or 0 for an int.
				if (allowFailureCodes == null || !allowFailureCodes.Any(fc => ex.Message.Contains(fc)))
				{	//donot report errors on codes we want to skip, eg.:
					// IsCOMObjectSeparatedFromRCWError
					// IsScriptExecutionWasStoppedDueToATimeoutError
					SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
				}
			}

			return default(T);
		}
		

		public static void RetryActionSafe(Action action, FailureExpression failureExpression = null, int sleepMs = 750, int attemptsRemaining = 10)
		{
			try
			{
				action.Invoke();
			}
			catch (Exception ex)
			{
				// With the default of 10, the action runs up to 11 times: the calls with 10 down
				// to 1 sleep and retry, and the call with 0 rethrows.
				if (attemptsRemaining != 0)
				{
					if (failureExpression != null)
					{
						if (!failureExpression(ex))
						{
							throw;
						}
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
