using System;
using System.Collections.Generic;
using CyviRel.DocUtils;
using CyviRelAPI;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Common;
using static CyviRel.ComplianceKit.PDFProcessor.PDFProcessor;
using CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.PDFProcessor
{
    /// <summary>
    /// Holds the temp files of downloaded certificates; they must stay on disk until the document
    /// is signed, so dispose only after signing.
    /// </summary>
    public class DigitalCertificate : IDisposable
    {
        private List<AutoTempFile> tempFiles = null;

        public DigitalCertificate()
        {
            tempFiles = new List<AutoTempFile>();
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            tempFiles.ForEach(i => i.Dispose());
            tempFiles.Clear();
        }

        /// <summary>
        /// Sets the certificate.
        /// </summary>
        /// <param name="document">The document.</param>
        /// <param name="processingInstruction">The processing instruction.</param>
        public bool SetCertificate(MFDocumentLocal document, ObjVerEx processingInstruction)
        {
            // Only add the digital signature if there is one on the PI
            if (!Properties.InstructionDigitalCertificate.IsResolved)
            {
                return false;
            }

            var digitalCertProperty = Utilities.GetExistingDirectReference(processingInstruction, Properties.InstructionDigitalCertificate);

            if (digitalCertProperty == null)
            {
                return false;
            }

            // Store the cert on local disk
            SourceObjectFiles sourceDoc = MFFileHelper.ObjectFilesToSourceFiles(digitalCertProperty.Vault, digitalCertProperty);

            // The file collection is 1-based.
            for (int i = 1; i <= sourceDoc.Count; i++)
            {
                // Every file is tracked for deletion, although only the first is used.
                tempFiles.Add(AutoTempFile.Attach(sourceDoc[i].SourceFilePath));
            }
          

            if (sourceDoc.Count > 0)
            {
                // Set the pfx to the document object
                PropertyValues cp = digitalCertProperty.Properties;

                // We need to extract values out of the PI to properly pass them to the certificate
                string reason = cp.SearchForProperty((int)Properties.DigitalCertificateReason).GetValueAsLocalizedText();
                // Reason, password and location are read from the certificate object, not from the
                // instruction.
                string password = cp.SearchForProperty((int)Properties.DigitalCertificatePassword).GetValueAsLocalizedText();
                string location = cp.SearchForProperty((int)Properties.DigitalCertificateLocation).GetValueAsLocalizedText();

                SourceObjectFile doc = sourceDoc[1];
                // Only the first file is considered; a .pfx in a later position is ignored.
                if (doc.Extension.ToLower() == "pfx")
                {
                    document.DigitalSignature.Certificate = doc.SourceFilePath;
                    document.DigitalSignature.Location = location;
                    document.DigitalSignature.Password = password;
                    document.DigitalSignature.Reason = reason;
                    return true;
                }
                else
                {
                    throw new PDFProcessorException(TextResources.NoCertificateFileFound, false, null);
                }
            }
            else
            {
                throw new PDFProcessorException(TextResources.NoCertificateFileFound, false, null);
            }
        }
    }
}
