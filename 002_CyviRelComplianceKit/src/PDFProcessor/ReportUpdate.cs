using System;
using System.IO;
using System.Collections.Generic;
using CyviRelAPI;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Extensions;
using CyviRel.VAF.AppTasks.Activities;
using MFile = CyviRelAPI.File;

namespace CyviRel.ComplianceKit.PDFProcessor
{
	/// <summary>
	/// Turns a file into a report object within M-Files.
	/// </summary>
	public class ReportUpdate : ReportObjectCreation
	{

		public ObjVerEx ExistingObject { get; private set; }

		public bool SingleFileReplace { get; }
				
		protected bool ExistingFilesRemove { get; }


		public ReportUpdate(AutoTempFile filePath, string title, ObjVerEx processingInstruction, bool exactReference, bool visibleOnlyToCaller, ObjVerEx existingObject, ObjVerEx propertySource = null, string propertyCopy = null, bool removeExistingFiles = false)
			: base(filePath, title, existingObject.Class, processingInstruction, exactReference, visibleOnlyToCaller, propertySource, propertyCopy)

		{
			this.ExistingObject = existingObject;
			this.SingleFileReplace = true;
			this.ExistingFilesRemove = removeExistingFiles;
		}

		/// <summary>
		/// This constructor has no processing instruction; Title is set to empty because
		/// UpdateWithProperties throws on a null Title.
		/// </summary>
		public ReportUpdate(List<Tuple<int, string, AutoTempFile>> files, bool exactReference, bool visibleOnlyToCaller, ObjVerEx existingObject, ObjVerEx propertySource = null, string propertyCopy = null, bool removeExistingFiles = false)
			: base(files, null, existingObject.Class, null, exactReference, visibleOnlyToCaller, propertySource, propertyCopy)

		{
			this.ExistingObject = existingObject;
			this.SingleFileReplace = false;
			this.Title = string.Empty;
			this.ExistingFilesRemove = removeExistingFiles;
		}

		/// <summary>
		/// Gets the new report objects to which the file(s) will be attached.
		/// </summary>
		public override IEnumerable<ObjVerEx> Execute(int originalUser, ObjVerEx objVerEx)
		{

			MFPropertyValuesBuilder objProps = new MFPropertyValuesBuilder(objVerEx.Vault, null);
			yield return this.UpdateWithProperties(originalUser, objVerEx, objProps);
		}

		
		protected ObjVerEx UpdateWithProperties(int originalUser, ObjVerEx targetObject, MFPropertyValuesBuilder objProps)
		{
			// Just check in case.
			if (this.FileNamesAndPaths == null || this.Title == null || this.ExistingObject == null)
				throw new ArgumentNullException();

			// Refused when checked out to anyone but -102, so another user's checkout is not taken
			// over.
			if (ExistingObject.Info.ObjectCheckedOut && ExistingObject.Info.CheckedOutTo != Constants.MFServerUserID)
				throw new PDFProcessorException(string.Format(Resources.TextResources.PdfProcessingObjectCheckedOutToAnotherUser, MFUtils.ObjIDString(ExistingObject.ObjID)), false);

			Vault vault = targetObject.Vault;
			// The returned flag goes to EndRequireCheckedOut so that only a checkout started here
			// is checked in.
			bool checkoutChanged = ExistingObject.StartRequireCheckedOut();
			ObjectFiles existingFiles = vault.ObjectFileOperations.GetFilesForModificationInEventHandler(ExistingObject.ObjVer);

			if (this.ExistingFilesRemove)
			{
				foreach (ObjectFile oldFile in existingFiles)
				{
					vault.ObjectFileOperations.RemoveFile(ExistingObject.ObjVer, oldFile.FileVer);
				}
			}

			// Upload / attach the files:
			foreach (var file in this.FileNamesAndPaths)
			{
				
					bool modified = false;
				if (!this.ExistingFilesRemove)
				{
					foreach (ObjectFile oldFile in existingFiles)
					{
						// In single-file replace mode the first existing file gets the upload,
						// whatever its ID.
						if (oldFile.ID == file.Item1 || this.SingleFileReplace)
						{
							vault.ObjectFileOperations.UploadFile(oldFile.ID, oldFile.FileVer.Version, file.Item3.Path);
							string nameToSet = file.Item2;
							if (this.FileNamesAndPaths.Count == 1 && !string.IsNullOrEmpty(this.Title))
								nameToSet = this.Title;
							// The file is renamed to nameToSet with a pdf extension when either
							// differs from the current file.
							if (nameToSet != oldFile.Title || oldFile.Extension != "pdf")
								vault.ObjectFileOperations.RenameFile(ExistingObject.ObjVer, oldFile.FileVer, nameToSet, "pdf", false);
							modified = true;
							break;
						}
					}
				}

				// No matching file found. Maybe there were no existing files to update, or there are multiple files to create:
				// NOTE: might be possible to do both the update and attach within one call to AttachFile, but better avoid the red tape.
				if (!modified)
				{
					// A single-file document cannot gain another file, so an unmatched file is a
					// configuration error.
					if (ExistingObject.Info.SingleFile)
						throw new PDFProcessorException(Resources.TextResources.MultipleFilesIntoSFD, false);

					string ext = file.Item3.Path.Substring(file.Item3.Path.LastIndexOf('.') + 1);
					vault.ObjectFileOperations.AddFile(ExistingObject.ObjVer, file.Item2, ext, file.Item3.Path);
				}
			}
						
			
			int objType = targetObject.ObjVer.Type;
			ObjType thisObjType = vault.ObjectTypeOperations.GetObjectType(objType);

			// If the main property values weren't already provided, set below:
			if (objProps == null)
				objProps = new MFPropertyValuesBuilder(targetObject.Vault, null);
			// The title is only set for single-file documents, where it follows the file name.
			if (!String.IsNullOrEmpty(this.Title) && ExistingObject.Info.SingleFile && objProps.Values.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle) == null)
				objProps.SetTitle(this.Title);

			// Set value list properties if this report object is not the same as the target:
			if (!targetObject.Equals(this.ExistingObject, true))
			{
				objProps.AddLookup((MFIdentifier)thisObjType.DefaultPropertyDef, targetObject.ObjVer, this.ExactVersion);
				// Both the property and the value-list item must resolve before the status is set.
				if (PDFProcessor.Properties.PDFStatus.Resolve(vault, typeof(PropertyDef), false).IsResolved && PDFProcessor.PDFStatus.Succeeded.Resolve(vault, typeof(ValueListItem), false).IsResolved)
					objProps.SetLookup(PDFProcessor.Properties.PDFStatus, PDFProcessor.PDFStatus.Succeeded.ID);

				ObjectClass outputClass = vault.ClassOperations.GetObjectClass(this.ExistingObject.Class);
				this.CopyProperties(vault, outputClass, objProps);
			}

			// Push changes to object:
			this.ExistingObject.SaveProperties(objProps.Values);

			// Fix object permissions if changed:
			AccessControlList accessList = this.AccessList(originalUser);
			if (accessList != null)
			{
				// The ACL is only replaced when visibility is restricted to the caller; Refresh
				// picks up the new version.
				vault.ObjectOperations.ChangePermissionsToACL(this.ExistingObject.ObjVer, accessList, true);
				ExistingObject.Refresh();
			}

			// Skipped if anything above throws, so an error can leave the object checked out.
			ExistingObject.EndRequireCheckedOut(checkoutChanged, originalUser);

			return this.ExistingObject;
		}

		public override void VaultUpdate(Vault vault)
		{
			base.VaultUpdate(vault);
			this.ExistingObject = new ObjVerEx(vault, this.ExistingObject.Info, this.ExistingObject.Properties);
		}
	}
}
