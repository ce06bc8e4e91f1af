/*
 * Runs a delegate and turns any exception it throws into an AppTaskException tagged with a chosen
 * TaskProcessingJobResult, so which wrapper a job calls decides the outcome reported for a
 * failure. The Fail, Cancel, Retry, Requeue and Abort extension pairs each pass their fixed result
 * to one of the two WrapTaskResultIfThrows overloads, one for actions and one for functions that
 * return a value. The job argument is never read; it only lets the helpers be called as extension
 * methods on a job.
 */
using System;
using CyviRel.VAF.AppTasks;

namespace CyviRel.ComplianceKit.Common
{
	public static class TaskProcessingJobExtensions
	{
		/// <summary>
		/// The original exception is kept as the inner exception. If the action finishes without
		/// throwing, nothing else happens and its effects stand.
		/// </summary>
		public static void WrapTaskResultIfThrows(TaskProcessingJobResult result, Action action, string customErrorMsg = null)
		{
			try
			{
				action();
			}
			catch (Exception innerException)
			{
				// A null, empty or whitespace-only message falls back to the constructor without a
				// message, so a message of " " behaves the same as null.
				if (string.IsNullOrWhiteSpace(customErrorMsg))
				{
					throw new AppTaskException(result, innerException);
				}

				throw new AppTaskException(result, customErrorMsg, innerException);
			}
		}

		/// <summary>
		/// Works like the void overload but returns the function's value when it finishes without
		/// throwing.
		/// </summary>
		public static TResult WrapTaskResultIfThrows<TResult>(TaskProcessingJobResult result, Func<TResult> action, string customErrorMsg = null)
		{
			try
			{
				return action();
			}
			catch (Exception innerException)
			{
				if (string.IsNullOrWhiteSpace(customErrorMsg))
				{
					throw new AppTaskException(result, innerException);
				}

				throw new AppTaskException(result, customErrorMsg, innerException);
			}
		}

		/// <summary>
		/// For example, job.FailTaskIfThrows(() =&gt; Save()) lets Save run normally. If Save
		/// throws, the exception is rethrown as an AppTaskException with result Fail.
		/// </summary>
		public static void FailTaskIfThrows<TDirective>(this ITaskProcessingJob<TDirective> job, Action action, string customErrorMsg = null) where TDirective : TaskDirective
		{
			WrapTaskResultIfThrows(TaskProcessingJobResult.Fail, action, customErrorMsg);
		}

		public static TResult FailTaskIfThrows<TResult, TDirective>(this ITaskProcessingJob<TDirective> job, Func<TResult> action, string customErrorMsg = null) where TDirective : TaskDirective
		{
			return WrapTaskResultIfThrows(TaskProcessingJobResult.Fail, action, customErrorMsg);
		}

		public static void CancelTaskIfThrows<TDirective>(this ITaskProcessingJob<TDirective> job, Action action, string customErrorMsg = null) where TDirective : TaskDirective
		{
			WrapTaskResultIfThrows(TaskProcessingJobResult.Cancel, action, customErrorMsg);
		}

		public static TResult CancelTaskIfThrows<TResult, TDirective>(this ITaskProcessingJob<TDirective> job, Func<TResult> action, string customErrorMsg = null) where TDirective : TaskDirective
		{
			return WrapTaskResultIfThrows(TaskProcessingJobResult.Cancel, action, customErrorMsg);
		}

		public static void RetryTaskIfThrows<TDirective>(this ITaskProcessingJob<TDirective> job, Action action, string customErrorMsg = null) where TDirective : TaskDirective
		{
			WrapTaskResultIfThrows(TaskProcessingJobResult.Retry, action, customErrorMsg);
		}

		public static TResult RetryTaskIfThrows<TResult, TDirective>(this ITaskProcessingJob<TDirective> job, Func<TResult> action, string customErrorMsg = null) where TDirective : TaskDirective
		{
			return WrapTaskResultIfThrows(TaskProcessingJobResult.Retry, action, customErrorMsg);
		}

		public static void RequeueTaskIfThrows<TDirective>(this ITaskProcessingJob<TDirective> job, Action action, string customErrorMsg = null) where TDirective : TaskDirective
		{
			WrapTaskResultIfThrows(TaskProcessingJobResult.Requeue, action, customErrorMsg);
		}

		public static TResult RequeueTaskIfThrows<TResult, TDirective>(this ITaskProcessingJob<TDirective> job, Func<TResult> action, string customErrorMsg = null) where TDirective : TaskDirective
		{
			return WrapTaskResultIfThrows(TaskProcessingJobResult.Requeue, action, customErrorMsg);
		}

		public static void AbortIfThrows<TDirective>(this ITaskProcessingJob<TDirective> job, Action action, string customErrorMsg = null) where TDirective : TaskDirective
		{
			WrapTaskResultIfThrows(TaskProcessingJobResult.Abort, action, customErrorMsg);
		}

		public static TResult AbortIfThrows<TResult, TDirective>(this ITaskProcessingJob<TDirective> job, Func<TResult> action, string customErrorMsg = null) where TDirective : TaskDirective
		{
			return WrapTaskResultIfThrows(TaskProcessingJobResult.Abort, action, customErrorMsg);
		}
	}
}
