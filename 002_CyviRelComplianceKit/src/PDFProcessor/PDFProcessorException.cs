using System;

namespace CyviRel.ComplianceKit.PDFProcessor
{
	/// <summary>
	/// A local exception wrapper which allows us to detect non-retryable issues.
	/// </summary>
	public class PDFProcessorException : Exception
	{
		/// <summary>
		/// Whether we should retry sometime later; otherwise, we accept that this will respond to a configuration fix.
		/// </summary>
		public bool Retry { get; private set; }

		/// <summary>
		/// Retry true means the task may run again later; false means it needs a configuration
		/// change.
		/// </summary>
		public PDFProcessorException(string message, bool retry = false, Exception innerException = null)
			: base(message, innerException)
		{
			this.Retry = retry;
		}
	}
}
