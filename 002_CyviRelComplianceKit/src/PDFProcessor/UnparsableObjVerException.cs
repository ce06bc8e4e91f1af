/*
 * Signals a reference that could not be parsed, putting the reference and task id into the message
 * and marking it non-retryable.
 */
using System;
using CyviRel.ComplianceKit.Resources;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.PDFProcessor
{
	public class UnparsableObjVerException : PDFProcessorException
	{
		public UnparsableObjVerException(string reference, string appTaskId, Exception innerException = null) 
			: base(string.Format(TextResources.UnparsableReference_UsingTask, reference, appTaskId), false, innerException)
		{
		}
	}
}
