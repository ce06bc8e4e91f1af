using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using Newtonsoft.Json;

namespace CyviRel.ComplianceKit.PDFProcessor
{
    /// <summary>
    /// Serialized activity that puts a PDF on an object, either replacing an existing file or
    /// adding a new one.
    /// </summary>
    [DataContract]
    public class PdfUpload : IObjectActivity
    {
        [DataMember(Order = 1)]
        public int FileID { get; set; }

        [DataMember(Order = 2)]
        public string FilePath { get; set; }

        [DataMember(Order = 3)]
        public string FileName { get; set; }

        [JsonConstructor]
        public PdfUpload(int fileID, string filePath, string fileName)
        {
            this.FileID = fileID;
            this.FilePath = filePath;
            this.FileName = fileName;
        }

        /// <summary>
        /// FileID -1 means no explicit file; matching then falls back to title plus PDF extension.
        /// </summary>
        public PdfUpload(string filePath, string fileName)
        {
            this.FileID = -1;
            this.FilePath = filePath;
            this.FileName = fileName;
        }

        public IEnumerable<ObjVerEx> Execute(int originalUser, ObjVerEx objVerEx)
        {
            // Both values are needed to add or rename the file.
            if (this.FilePath == null || this.FileName == null)
            {
                throw new ArgumentNullException();
            }
            var vault = objVerEx.Vault;

            // Check out if required.
            var wasCheckedOutToUs = objVerEx.StartRequireCheckedOut();

            // Get all the object files (this may return multiple files for single-file objects).
            ObjectFiles objectFiles = vault.ObjectFileOperations.GetFilesForModificationInEventHandler(objVerEx.ObjVer);
            ObjectFile theFile = null;
            // With no files, theFile stays null and the PDF is added as a new file.
            if (objectFiles.Count > 0)
            {
                // Does this object have a single file only?
                if (objVerEx.Info.SingleFile)
                {
                    // Simplistic - it's the first/only file
                    theFile = objectFiles[1];
                }
                else if (FileID != -1)
                {
                    //if the FileID parameter is specified then use that to get the file
                    foreach (ObjectFile oFile in objectFiles)
                    {
                        // An explicit FileID that matches nothing is an error rather than a silent
                        // add, so the wrong file is never replaced.
                        if (oFile.ID == FileID)
                        {
                            theFile = oFile;
                            break;
                        }
                    }
                    if (theFile == null)
                    {
                        throw new Exception("The file with id " + FileID + " does not exist in this target " + objVerEx.Title);
                    }
                }
                else
                {
                    foreach (ObjectFile oFile in objectFiles)
                    {
                        // Title must match exactly, while the extension is compared
                        // case-insensitively; with no match a new file is added.
                        if (oFile.Title == FileName && oFile.Extension.ToUpper() == "PDF")
                        {
                            theFile = oFile;
                            break;
                        }
                    }
                }
            }


            if (theFile == null)
            {
                // Okay, no files were returned, so add the file.
                vault.ObjectFileOperations.AddFile(objVerEx.ObjVer, FileName, "pdf", FilePath);
            }
            else
            {
                // The file exists already - update it.
                vault.ObjectFileOperations.UploadFile(theFile.ID, theFile.FileVer.Version, FilePath);
                // Renaming after the upload makes a replaced file carry the requested name and a
                // "pdf" extension even if it had another before.
                vault.ObjectFileOperations.RenameFile(objVerEx.ObjVer, theFile.FileVer, FileName, "pdf", false);
            }

            // Check in if required - this will throw an exception if it's not checked out.
            objVerEx.EndRequireCheckedOut(wasCheckedOutToUs, originalUser);

            // Yield the result
            yield return objVerEx;
        }

        /// <summary>
        /// Deletes temporary files created in the process.
        /// </summary>
        public void DeleteTemporaryFiles()
        {
            try
            {
                SysUtils.DeleteFromDisk(FilePath);
            }
            catch (Exception e)
            {
                SysUtils.ReportWarningToEventLog(
                    QMSCore.EventSourceId, 
                    $"Deleting temporary file: {FilePath} failed.", 
                    e);
            }
        }

        public void VaultUpdate(Vault vault)
        {
            // nothing to update
        }
    }
}
