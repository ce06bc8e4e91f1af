using CyviRel.VAF.Common;
using CyviRelAPI;
using System.Linq;


namespace CyviRel.ComplianceKit.PDFProcessor
{
    /// <summary>
    /// PDF Processor Implementation API. The calling code mall execute the action from
    /// within the task queue background processing.
    /// Alternatively, the host application may chose not to use MFCA queuing and call
    /// <see cref="ProcessObject(ObjVerEx, ObjVerEx, LoginAccount, CommitActivities)"/> directly.
    /// </summary>
    public interface IPDFProcessor
    {
        /// <summary>
        /// Determine and resolve where the processing results should be placed
        /// </summary>
        /// <param name="targetObject">Target object</param>
        /// <param name="processingInstruction">The processing instruction.</param>
        /// <returns>In-vault OR outside-vault</returns>
        InVault ResolveOutputTarget(ObjVerEx targetObject, ObjVerEx processingInstruction);
        /// <summary>
        /// Reads the XML processing configuration from the given processing instruction object.
        /// </summary>
        XMLProcessConfig GetXmlProcessConfig(ObjVerEx processingInstruction);

        /// <summary>
        /// Process a single object
        /// </summary>
        /// <param name="target">Target object</param>
        /// <param name="processingInstruction">Processing rules</param>
        void ProcessObject(ObjVerEx target, ObjVerEx processingInstruction, LoginAccount loginAccount, CommitActivities activities);

        /// <summary>
        /// Process and save the result to the temp storage.
        /// Intended for M-Files in-vault clients only.
        /// </summary>
        /// <param name="target">Target object.</param>
        /// <param name="processingInstruction">Processing rules.</param>
        /// <returns>The location where the results have been stored.</returns>
        AutoTempFile ProcessObjectToTempResults(ObjVerEx target, ObjVerEx processingInstruction, LoginAccount loginAccount, RenditionTracker renditionTracker);
    }
}
