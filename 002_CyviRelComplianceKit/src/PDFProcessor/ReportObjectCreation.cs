/*
 * Creates a new vault object from one or more temporary files, linked back to a source object. The
 * constructors take the caller's temp files into FileNamesAndPaths by detaching and re-attaching
 * each one. Execute yields what CreateWithProperties builds: the title, class, a lookup to the
 * source, optional generated-by and status values, the workflow, copied properties and an optional
 * caller-only permission list, followed by a single CreateNewObjectEx call. DeleteTemporaryFiles
 * releases the held files afterwards. VaultUpdate rebinds the held ObjVerEx instances to another
 * vault.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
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
	public class ReportObjectCreation : IObjectActivity
	{
		public int ReportOutputClass { get; }

		public ObjVerEx ProcessingInstruction { get; private set; }

		public string Title {get; protected set; }

		public ObjVerEx PropertySourceObject { get; private set; }

		public string PropertyCopy { get; }

		public bool ExactVersion { get; }

		public bool VisibleOnlyToCaller { get; }

		/// <summary>
		/// Each tuple is (existing file id, file title, temp file). The single-file constructor
		/// uses -1 as the id, and CreateWithProperties reads only the title and path.
		/// </summary>
		public List<Tuple<int, string, AutoTempFile>> FileNamesAndPaths { get; } = new List<Tuple<int, string, AutoTempFile>>();
		
		public ReportObjectCreation(AutoTempFile filePath, string title, int reportOutputClass, ObjVerEx processingInstruction, bool exactReference, bool visibleOnlyToCaller, ObjVerEx propertySource = null, string propertyCopy = null)
			: this(reportOutputClass, processingInstruction, exactReference, visibleOnlyToCaller, propertySource, propertyCopy)
		{
			// Each file moves from the caller's wrapper into a new one held here, so its lifetime
			// ends with DeleteTemporaryFiles rather than with the caller.
			this.FileNamesAndPaths.Add(new Tuple<int, string, AutoTempFile>(-1,title,AutoTempFile.Attach(filePath.Detach())));
			this.Title = title;
		}

		public ReportObjectCreation(List<Tuple<int, string, AutoTempFile>> files, string title, int reportOutputClass, ObjVerEx processingInstruction, bool exactReference, bool visibleOnlyToCaller, ObjVerEx propertySource = null, string propertyCopy = null)
			: this(reportOutputClass, processingInstruction, exactReference, visibleOnlyToCaller, propertySource, propertyCopy)
		{
			foreach (var item in files)
			{
				// Ids and titles are kept as given. Only ownership of each temp file changes.
				this.FileNamesAndPaths.Add(new Tuple<int, string, AutoTempFile>(item.Item1, item.Item2, AutoTempFile.Attach(item.Item3.Detach())));
			}
			this.Title = title;
		}

		/// <summary>
		/// Shared by both public constructors, which add the files and set Title after this runs.
		/// </summary>
		private ReportObjectCreation(int reportOutputClass, ObjVerEx processingInstruction, bool exactReference, bool visibleOnlyToCaller, ObjVerEx propertySource = null, string propertyCopy = null)
		{
			this.ReportOutputClass = reportOutputClass;
			this.ProcessingInstruction = processingInstruction;
			this.ExactVersion = exactReference;
			this.VisibleOnlyToCaller = visibleOnlyToCaller;
			this.PropertySourceObject = propertySource;
			this.PropertyCopy = propertyCopy;
		}


		/// <summary>
		/// Gets the new report objects to which the file(s) will be attached.
		/// </summary>
		public virtual IEnumerable<ObjVerEx> Execute(int originalUser, ObjVerEx objVerEx)
		{
			// Because this is an iterator, nothing below runs and no object is created until the
			// result is enumerated.
			MFPropertyValuesBuilder objProps = new MFPropertyValuesBuilder(objVerEx.Vault, null);
			foreach (var item in this.CreateWithProperties(originalUser, objVerEx, objProps))
			{
				yield return item;
			}			
		}

		/// <summary>
		/// This should be called when we know for certain the files created are needed no more.
		/// </summary>
		/// <remarks>
		/// This is basically exist as a way to clear up any earlier/accidentally left over files.
		/// </remarks>
		public virtual void DeleteTemporaryFiles()
		{
			// Call this only after Execute has been fully enumerated, because object creation
			// reads these files' paths.
			foreach (Tuple<int, string, AutoTempFile> item in this.FileNamesAndPaths)
			{
				item.Item3.Dispose();
			}
		}


		/// <summary>
		/// Yields exactly one created object or throws. A null objProps is replaced with an empty
		/// builder.
		/// </summary>
		protected IEnumerable<ObjVerEx> CreateWithProperties(int originalUser, ObjVerEx objVerEx, MFPropertyValuesBuilder objProps)
		{
			Vault vault = objVerEx.Vault;
			ObjectClass outputClass = vault.ClassOperations.GetObjectClass(this.ReportOutputClass);			
			int workflow = outputClass.Workflow;
			int objType = objVerEx.ObjVer.Type;
			ObjType thisObjType = vault.ObjectTypeOperations.GetObjectType(objType);

			// If the main property values weren't already provided, set below:
			if (objProps == null)
				objProps = new MFPropertyValuesBuilder(objVerEx.Vault, null);
			// A title already present in objProps is kept, and Title only fills the gap.
			if (objProps.Values.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle) == null)
				objProps.SetTitle(Title);

			// Set main property values:
			objProps.SetClass(this.ReportOutputClass);
			// Links the new object to objVerEx through the default lookup property of the source's
			// object type. ExactVersion chooses whether the link pins that version.
			objProps.AddLookup((MFIdentifier)thisObjType.DefaultPropertyDef, objVerEx.ObjVer, this.ExactVersion);
			
			// Optional values are set only when their property definitions resolved.
			if (PDFProcessor.Properties.ReportObjectGeneratedBy.IsResolved && this.ProcessingInstruction != null)
				objProps.Add(PDFProcessor.Properties.ReportObjectGeneratedBy.ID, MFDataType.MFDatatypeLookup, this.ProcessingInstruction.ID);
			// The status defaults to succeeded only when the caller has not set it.
			if (PDFProcessor.Properties.PDFStatus.IsResolved && !objProps.Values.HasValue(PDFProcessor.Properties.PDFStatus.ID))
				objProps.SetLookup(PDFProcessor.Properties.PDFStatus.ID, PDFProcessor.PDFStatus.Succeeded.ID);
			if (workflow != 0)
				objProps.SetWorkflowState(workflow);

			// Setup whole object attributes():
			this.CopyProperties(vault, outputClass, objProps);

			// Setup object permissions:
			AccessControlList accessList = this.AccessList(originalUser);

			// Setup object files:
			SourceObjectFiles sourceObjectFiles = new SourceObjectFilesClass();
			foreach (var file in this.FileNamesAndPaths)
			{
				// The extension is the text after the last dot: "a.b.pdf" gives "pdf". A path with
				// no dot gives the whole path, because LastIndexOf returns -1 and -1 + 1 is 0.
				string ext = file.Item3.Path.Substring(file.Item3.Path.LastIndexOf('.') + 1);
				sourceObjectFiles.AddFile(file.Item2, ext, file.Item3.Path);
			}

			// Create the object(s):
			ObjVerEx result = null;
			try
			{
				// Single-file mode is requested only for a document-type class with exactly one
				// file. Two files, or a non-document type, produce a multi-file object.
				bool singleFileIfMultiFiles = outputClass.ObjectType == (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument && sourceObjectFiles.Count == 1;
				result = new ObjVerEx(vault, vault.ObjectOperations.CreateNewObjectEx((int)outputClass.ObjectType, objProps.Values, sourceObjectFiles, singleFileIfMultiFiles, true, accessList));
			}
			catch (Exception e)
			{
				// Timeouts become retryable, and the original exception is kept as the inner
				// exception.
				if (Common.FailableHelper.IsScriptExecutionWasStoppedDueToATimeoutError(e))
				{
					// Retry in case of connection timeout.					
					throw new PDFProcessorException(e.Message, true, e);
				}

				// A message carrying this code becomes non-retryable, without an inner exception.
				// Any other error is rethrown unchanged.
				if (e.Message.Contains("(0x80040011)"))
				{
					throw new PDFProcessorException(e.Message, false);
				}

				// Propagate the exception as it is. Retry may happen later. (e.g. integration scenarios with MSSQL, A-Trust, etc...)
				throw;
			}
			yield return result;
		}

		protected AccessControlList AccessList(int originalUser)
		{
			AccessControlList accessList = null;
			// Without VisibleOnlyToCaller the list stays null, so no explicit permissions are
			// passed. With it, a non-positive originalUser gets an empty custom list, and a
			// positive one gets a single entry allowing that user everything.
			if (this.VisibleOnlyToCaller)
			{
				accessList = new AccessControlListClass();
				if (originalUser > 0)
				{
					AccessControlEntryKey oKey = new AccessControlEntryKeyClass();
					oKey.SetUserOrGroupID(originalUser, false);

					AccessControlEntryData oEntry = new AccessControlEntryDataClass();
					oEntry.SetAllPermissions(MFPermission.MFPermissionAllow);

					accessList.CustomComponent.AccessControlEntries.Add(oKey, oEntry);
				}
			}

			return accessList;
		}

		/// <summary>
		/// We want to copy some properties from the one object to another, so that some report generation logic can be shared between classes. 
		/// </summary>
		public void CopyProperties(Vault vault, ObjectClass outputClass, MFPropertyValuesBuilder objProps)
		{
			// Does nothing unless both a copy specification and a source object are set.
			if (string.IsNullOrWhiteSpace(this.PropertyCopy) || this.PropertySourceObject == null)
				return;

			List<int> copyPropsFrom = null;
			// Matches "Required" in any case with surrounding spaces, e.g. " REQUIRED ". The copy
			// then takes every required property of the output class except
			// SystemPropertiesToNotCopy.
			if (this.PropertyCopy.Trim().ToLower() == "Required".ToLower())
			{
				copyPropsFrom = new List<int>();
				foreach (AssociatedPropertyDef item in outputClass.AssociatedPropertyDefs)
				{
					if (item.Required && !PDFProcessor.SystemPropertiesToNotCopy.Contains(item.PropertyDef))
					{
						copyPropsFrom.Add(item.PropertyDef);
					}
				}
			}
			else
			{
				// Otherwise the text is a list of property identifiers split on comma, space or
				// semicolon, so "a, b;c" gives a, b, c and empty pieces are dropped. An identifier
				// that cannot be resolved yields ID -1.
				copyPropsFrom = this.PropertyCopy.Split(new char[] { ',', ' ', ';' }).Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => new MFIdentifier(a.Trim()).Resolve(vault, typeof(PropertyDef), false).ID).ToList();
				// One unresolved entry stops the whole copy with a non-retryable error that names
				// the full specification.
				if (copyPropsFrom.Contains(-1))
				{
					// Throw non-retryable exception in case of any unresolvable properties.
					throw new PDFProcessorException(string.Format(Resources.TextResources.PropertyNotResolved, PropertyCopy), false);
				}
			}

			foreach (int propId in copyPropsFrom)
			{
				// Values already in objProps are never overwritten, and properties the source
				// lacks are skipped.
				if (objProps.Values.GetProperty(propId) == null)
				{
					PropertyValue propVal = this.PropertySourceObject.GetProperty(propId);
					if (propVal != null)
					{
						objProps.Add(propVal);
					}
				}
			}
		}

		/// <summary>
		/// Pairs the instruction's PropertyCopy text, read as unlocalized, with targetObject as the
		/// source. Both outputs stay null if the property definition is unresolved, the instruction
		/// is null, or the property has no value.
		/// </summary>
		public static void SetPropertyCopy(ObjVerEx processingInstruction, ObjVerEx targetObject, out string propertiesToCopy, out ObjVerEx propertySource)
		{
			propertiesToCopy = null;
			propertySource = null;
			if (PDFProcessor.Properties.PropertyCopy.IsResolved && processingInstruction != null)
			{
				PropertyValue propValue = processingInstruction.GetProperty(PDFProcessor.Properties.PropertyCopy);
				if (propValue != null && propValue.Value.Value != null)
				{
					propertiesToCopy = propValue.GetValueAsUnlocalizedText();
					propertySource = targetObject;
				}
			}
		}

		/// <summary>
		/// Rebuilds each held ObjVerEx against the given vault from its existing info and
		/// properties. Null references stay null.
		/// </summary>
		public virtual void VaultUpdate(Vault vault)
		{
			if (this.PropertySourceObject != null)
				this.PropertySourceObject = new ObjVerEx(vault, this.PropertySourceObject.Info, this.PropertySourceObject.Properties);
			if (this.ProcessingInstruction != null)
				this.ProcessingInstruction = new ObjVerEx(vault, this.ProcessingInstruction.Info, this.ProcessingInstruction.Properties);

		}
	}
}
