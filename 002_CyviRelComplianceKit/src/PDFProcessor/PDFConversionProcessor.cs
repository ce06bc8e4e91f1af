/*
 * Converts a document's source files into PDFs as directed by a processing instruction object,
 * then queues either the creation of a new object or an update of an existing one through
 * CommitActivities. RunProcessingInstruction reads the instruction's options and two vault
 * settings, chooses the target object, converts each source file with DownloadSourcePdfToTemp and
 * passes the results to PostProcessAndUploadPdfsIntoObject. That method optionally concatenates
 * the PDFs, applies post-process effects and adds a ReportObjectCreation or ReportUpdate activity.
 * ProcessObjectToTempResults runs the same path but takes the file out of a queued creation
 * activity. RenditionTracker keeps source/instruction keys so that re-entering the same pair
 * throws instead of recursing.
 */
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.Resources;
using CyviRel.DocUtils;
using CyviRel.VAF.Common;
using CyviRelAPI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using static CyviRel.ComplianceKit.PDFProcessor.PDFProcessor;

namespace CyviRel.ComplianceKit.PDFProcessor
{
	/// <summary>
	/// This class manages any PDF processing that uses the driver.  It uses the ProcessingInstruction to determine
	/// what options are to be used when processing the PDF
	/// </summary>
	public class PDFConversionProcessor : PDFProcessorBase
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="module">reference to the PDFProcessorModule this wraps</param>
		public PDFConversionProcessor(PDFProcessorModule module) : base(module)
		{
		}

		/// <summary>
		/// Returns null; this processor supplies no XML processing configuration.
		/// </summary>
		public override XMLProcessConfig GetXmlProcessConfig(ObjVerEx processingInstruction)
		{
			return null;
		}

		/// <summary>
		/// Starts processing of a document by a PDF processing instruction.
		/// </summary>
		/// <param name="sourceObject"></param>
		/// <param name="processingInstruction"></param>
		/// <param name="loginAccount"></param>
		public override void ProcessObject(ObjVerEx sourceObject, ObjVerEx processingInstruction, LoginAccount loginAccount, CommitActivities activities)
		{
			// A new tracker is created here, so the recursion guard covers only renditions nested
			// inside this one call.
			RunProcessingInstruction(sourceObject, processingInstruction, loginAccount, activities, new RenditionTracker());
		}

		/// <summary>
		/// Starts processing of a document by a PDF processing instruction and returns the resulting file instead of
		/// creating a new document.
		/// </summary>
		/// <param name="sourceObject"></param>
		/// <param name="processingInstruction"></param>
		/// <param name="loginAccount"></param>
		/// <returns></returns>
		public override AutoTempFile ProcessObjectToTempResults(ObjVerEx sourceObject, ObjVerEx processingInstruction, LoginAccount loginAccount, RenditionTracker renditionTracker)
		{
			// The source/instruction pair is registered before any work; if the same pair is
			// already being rendered higher up the call chain, this throws instead of recursing.
			renditionTracker.EnterRendition(sourceObject, processingInstruction, null);

			AutoTempFile result = null;

			CommitActivities activities = null;
			try
			{
				// The activities only collect the queued work here; they are searched for a result
				// and then cleaned up in the finally block, and nothing in this method commits
				// them.
				activities = new CommitActivities(sourceObject);
				RunProcessingInstruction(sourceObject, processingInstruction, loginAccount, activities, renditionTracker);

				foreach (IObjectActivity activity in activities.Activities)
				{
					if (activity is ReportObjectCreation ro)
					{
						// Only the first file of the first creation activity is taken; it is
						// detached and reattached into a new AutoTempFile before Cleanup runs.
						result = AutoTempFile.Attach(ro.FileNamesAndPaths.FirstOrDefault().Item3.Detach());
						break;
					}
				}
			}
			finally
			{
				activities?.Cleanup();
			}

			renditionTracker.ExitRendition(sourceObject, processingInstruction, null);

			// Result stays null when no creation activity was queued, for example when the output
			// went into the source or an existing target as a ReportUpdate, or when no source
			// files were found.
			if (result == null)
			{
				throw new PDFProcessorException(string.Format(TextResources.GenericErrorPrefix, sourceObject.ObjID.ID));
			}

			return result;
		}

		public void RunProcessingInstruction(ObjVerEx sourceObject, ObjVerEx processingInstruction, LoginAccount loginAccount, CommitActivities activities, RenditionTracker renditionTracker)
		{
			int headerOutlineLevel = 0;
			int bookmarkOutlineLevel = 0;

			// Each outline level is read only when its property is resolved in the vault;
			// otherwise it stays 0.
			if (Properties.PdfHeaderOutlineLevel.IsResolved)
			{
				headerOutlineLevel = Utilities.GetVariableValue<int>(processingInstruction, 0, Properties.PdfHeaderOutlineLevel, true);
			}
			if (Properties.PdfBookmarkOutlineLevel.IsResolved)
			{
				bookmarkOutlineLevel = Utilities.GetVariableValue<int>(processingInstruction, 0, Properties.PdfBookmarkOutlineLevel, true);
			}

			// Inverted flag: with PdfRenderComments unset or false, removeComments is true and
			// comments are stripped from Word files.
			bool removeComments = (!Utilities.GetVariableValue<bool>(processingInstruction, false, Properties.PdfRenderComments, true));
			WordDocument.MarkupDisplay markupDisplay = WordDocument.MarkupDisplay.NoMarkup;

			// An explicit MarkupDisplay lookup takes precedence; a lookup ID matching none of the
			// four known values leaves NoMarkup. Without it, a true PdfRenderEdits selects
			// AllMarkup.
			if (processingInstruction.HasResolvedValue(Properties.MarkupDisplay))
			{
				int markupVal = ((ObjVerEx)processingInstruction).GetLookupID(Properties.MarkupDisplay);
				if (markupVal == PDFProcessor.MarkupDisplay.NoMarkup.ID)
				{
					markupDisplay = WordDocument.MarkupDisplay.NoMarkup;
				}
				else if (markupVal == PDFProcessor.MarkupDisplay.SimpleMarkup.ID)
				{
					markupDisplay = WordDocument.MarkupDisplay.SimpleMarkup;
				}
				else if (markupVal == PDFProcessor.MarkupDisplay.AllMarkup.ID)
				{
					markupDisplay = WordDocument.MarkupDisplay.AllMarkup;
				}
				else if (markupVal == PDFProcessor.MarkupDisplay.Original.ID)
				{
					markupDisplay = WordDocument.MarkupDisplay.Original;
				}
			}
			else if (Utilities.GetVariableValue<bool>(processingInstruction, false, PDFProcessor.Properties.PdfRenderEdits, false))
			{
				markupDisplay = WordDocument.MarkupDisplay.AllMarkup;
			}

			CyviRel.DocUtils.PdfCompliance pdfCompliance = CyviRel.DocUtils.PdfCompliance.NoCompliance;

			if (PDFProcessor.Properties.PdfVersion.IsResolved)
			{
				// The compliance level is read only when the PdfVersion property is resolved;
				// otherwise it stays NoCompliance.
				pdfCompliance = GetPdfCompliance(processingInstruction.GetProperty(PDFProcessor.Properties.PdfVersion));
			}
			// Locale and extended language support come from vault settings and apply to every
			// file converted in this run.
			string localeName = GetLocaleFromVaultSettings(sourceObject.Vault);
			bool opentypeSupport = GetExtendedLanguageSupportFromVaultSettings(sourceObject.Vault);

			PdfProcessor.GetPdfProcessingInstructionFileSource(sourceObject, processingInstruction, out ObjectFiles sourceFiles, out bool latestVersion);

			if (sourceFiles != null && sourceFiles.Count > 0)
			{
				bool storePdfIntoSource = StorePdfIntoSource(processingInstruction).Value;
				bool concatenatePdfs = ConcatenatePdfs(processingInstruction);

				ObjVerEx pdfTargetObject = sourceObject;
				// When not storing into the source, the first existing external target becomes the
				// target. If that target cannot be modified, the method throws rather than
				// creating a new object. With no existing target, the value stays null and a new
				// object is created later.
				if (!storePdfIntoSource)
				{
					pdfTargetObject = null;
					foreach (ObjVerEx targetPdf in FindExistingExternalTargets(sourceObject, processingInstruction))
					{
						if (!targetPdf.CanModify)
						{
							throw new PDFProcessorException(string.Format(TextResources.CannotUpdateRendition, targetPdf.ID, targetPdf.Title));
						}

						pdfTargetObject = targetPdf;
						break;
					}
				}

				// Example: latest version, storing into the source, no concatenation and a
				// multi-file source gives true. Concatenation always gives false, and so does a
				// single-file target.
				bool removeOriginalFiles = (latestVersion || !storePdfIntoSource) && !concatenatePdfs && (pdfTargetObject == null || !pdfTargetObject.Info.SingleFile);
				// Only in this case does each output carry its source file ID. Post-processing
				// uses it to match the PDF back to the file it came from in the same object; -1
				// means no ID.
				bool appendFileID = !latestVersion && storePdfIntoSource && !removeOriginalFiles;

				List<Tuple<int, string, AutoTempFile>> pdfFiles = new List<Tuple<int, string, AutoTempFile>>();
				foreach (ObjectFile sourceFile in sourceFiles)
				{
					// Two different files with the same title (case-insensitive) would produce
					// same-named PDFs, so this is rejected unless they are being merged into one.
					if (!concatenatePdfs && ContainsSameTitleTwice(sourceFile, sourceFiles))
					{
						throw new PDFProcessorException(string.Format(TextResources.SameNameTwice, sourceObject.ID, sourceObject.Title, sourceObject.Version));
					}

					activities.Log("Process source to PDF.");
					// Unsupported formats throw only when there is a single source file; with
					// several, unsupported files yield an empty or null result and are handled
					// below.
					AutoTempFile pdfFile = DownloadSourcePdfToTemp(sourceObject, sourceFile, headerOutlineLevel, bookmarkOutlineLevel, removeComments, markupDisplay, sourceFiles.Count == 1, pdfCompliance, localeName, opentypeSupport);

					if (pdfFile != null && pdfFile.IsValid)
					{
						pdfFiles.Add(new Tuple<int, string, AutoTempFile>(appendFileID ? sourceFile.ID : -1, sourceFile.Title, pdfFile));
					}
					else if (!concatenatePdfs && (!storePdfIntoSource || latestVersion))
					{
						var tempFile = AutoTempFile.Create(sourceFile.Extension);
						sourceObject.Vault.ObjectFileOperations.DownloadFile(sourceFile.ID, sourceFile.Version, tempFile.Path);
						pdfFiles.Add(new Tuple<int, string, AutoTempFile>(-1, sourceFile.Title, tempFile));
					}
				}

				PostProcessAndUploadPdfsIntoObject(sourceObject, processingInstruction, pdfTargetObject, pdfFiles, loginAccount, activities, renditionTracker, removeOriginalFiles);
			}
		}

		/// <summary>
		/// Uses fixed options: no heading outline, bookmarks at level 1, comments kept, no markup,
		/// no compliance mode and no locale change.
		/// </summary>
		public void ConvertToPdf(ObjVerEx targetObject, CyviRelAPI.ObjectFile processedFile, out AutoTempFile pdfFile, bool throwOnUnsupported = true)
		{
			pdfFile = DownloadSourcePdfToTemp(targetObject, processedFile, 0, 1, false, WordDocument.MarkupDisplay.NoMarkup, throwOnUnsupported);
		}

		/// <summary>
		/// PDF sources are downloaded as they are; other formats go through a converter chosen by
		/// extension. Returns AutoTempFile.Empty or null for unsupported files when
		/// throwOnUnsupported is false.
		/// </summary>
		public AutoTempFile DownloadSourcePdfToTemp(ObjVerEx targetObject, ObjectFile sourceFile, int headerOutlineLevel, int bookmarkOutlineLevel, bool removeComments, WordDocument.MarkupDisplay markupDisplay, bool throwOnUnsupported, CyviRel.DocUtils.PdfCompliance pdfCompliance = CyviRel.DocUtils.PdfCompliance.NoCompliance, string localeName = "", bool opentypeSupport = false)
		{
			AutoTempFile refPdf = null;
			CultureInfo curCulture = null;
			try
			{
				// Extensions are matched in lower case, so "PDF" and "pdf" are treated alike.
				string extension = sourceFile.Extension.ToLower();
				if (extension != "pdf")
				{

					// The thread culture is switched so the conversion formats with the vault
					// locale; the finally block restores it even when conversion throws.
					if (!String.IsNullOrEmpty(localeName))
					{
						curCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
						System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo(localeName);
					}
					MFDocument mf = GetConverter(extension, throwOnUnsupported);
					if (mf == null)
					{
						return AutoTempFile.Empty;
					}
					mf.PdfComplianceMode = pdfCompliance;
					// A zero-length source is not opened; instead a blank one-page PDF is
					// produced.
					if (sourceFile.LogicalSize > 0)
					{
						mf.Initialize(targetObject.Vault, targetObject.ObjVer, sourceFile);
						mf.Open();
						mf.SetFilename(sourceFile.GetNameForFileSystem());

						// This setting affects Word and Excel converters only.
						if (PdfProcessor.Config.AlwaysUseInternalIdWithInsertProperty)
						{
							if (mf is WordDocument)
							{
								(mf as WordDocument).AlwaysUseInternalId = true;
							}
							else if (mf is ExcelDocument)
							{
								(mf as ExcelDocument).AlwaysUseInternalId = true;
							}
						}
						mf.UpdateProperties(targetObject.Properties);

						if (mf is WordDocument)
						{
							(mf as WordDocument).SetRevisionOptions(markupDisplay);
							(mf as WordDocument).SetHeadingsOutlineLevel(headerOutlineLevel);
							(mf as WordDocument).SetBookmarksOutlineLevel(bookmarkOutlineLevel);
							(mf as WordDocument).OpenTypeSupport = opentypeSupport;
							if (removeComments)
							{
								(mf as WordDocument).RemoveComments();
							}
						}
						refPdf = AutoTempFile.Create("pdf");
						mf.SaveToFile(refPdf.Path);
					}
					else
					{
						// Builds a document with one empty page and saves it as the output.
						Aspose.Pdf.Document document = new Aspose.Pdf.Document();
						document.Pages.Add();
						refPdf = AutoTempFile.Create("pdf");
						document.Save(refPdf.Path);
						document.Dispose();
					}
				}
				else
				{
					refPdf = AutoTempFile.Create("pdf");
					targetObject.Vault.ObjectFileOperations.DownloadFile(sourceFile.ID, sourceFile.Version, refPdf.Path);
				}
			}
			catch (Exception e)
			{
				// PDFProcessorException is rethrown unchanged. An inner NotSupportedException
				// becomes a format error or a null result, depending on throwOnUnsupported. Any
				// other error is wrapped with the file title and extension.
				if (e is PDFProcessorException)
				{
					throw;
				}

				if (e.InnerException is NotSupportedException)
				{
					if (throwOnUnsupported)
					{
						throw new PDFProcessorException(TextResources.FileFormatNotSupported, false, e);
					}
					else
					{
						return null;
					}
				}

				throw new Exception(string.Format(TextResources.PDFConversionFailed, sourceFile.Title, sourceFile.Extension), e);
			}
			finally
			{
				if (curCulture != null)
				{
					System.Threading.Thread.CurrentThread.CurrentCulture = curCulture;
				}
			}

			return refPdf;
		}

		/// <summary>
		/// Checks the extension lists in a fixed order (Word, Excel, image, slideshow, diagram,
		/// email) and uses the first list that contains it. No match returns null, or throws when
		/// throwOnUnsupported is true.
		/// </summary>
		private MFDocument GetConverter(string extension, bool throwOnUnsupported = true)
		{
			MFDocument mfd = null;
			if (SupportedFileExtensions.WordDocuments.Contains(extension))
			{
				mfd = new WordDocument();
			}
			else if (SupportedFileExtensions.ExcelDocuments.Contains(extension))
			{
				mfd = new ExcelDocument();
			}
			else if (SupportedFileExtensions.ImageDocuments.Contains(extension))
			{
				mfd = new ImageDocument();
			}
			else if (SupportedFileExtensions.SlideshowDocuments.Contains(extension))
			{
				mfd = new SlideshowDocument();
			}
			else if (SupportedFileExtensions.DiagramDocuments.Contains(extension))
			{
				mfd = new DiagramDocument();
			}
			else if (SupportedFileExtensions.EmailDocuments.Contains(extension))
			{
				mfd = new EmailDocument();
			}
			else if (throwOnUnsupported)
			{
				throw new PDFProcessorException(string.Format(TextResources.UnsupportedFileType, extension));
			}

			return mfd;
		}

		private bool ContainsSameTitleTwice(ObjectFile objectFile, ObjectFiles objectFiles)
		{
			foreach (ObjectFile sourceFile in objectFiles)
			{
				// The file itself is skipped by ID, so only another file with an equal title
				// counts.
				if (sourceFile.ID != objectFile.ID && sourceFile.Title.Equals(objectFile.Title, System.StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Starts process the object after pdf conversion. Concatenating, renaming, etc.
		/// </summary>
		/// <param name="sourceObject"></param>
		/// <param name="processingInstruction"></param>
		/// <param name="pdfTargetObject"></param>
		/// <param name="pdfFiles"></param>
		/// <param name="loginAccount"></param>
		/// <param name="activities"></param>
		/// <param name="renditionTracker"></param>
		/// <param name="removeOriginalFiles"></param>
		private void PostProcessAndUploadPdfsIntoObject(ObjVerEx sourceObject, ObjVerEx processingInstruction, ObjVerEx pdfTargetObject, List<Tuple<int, string, AutoTempFile>> pdfFiles, LoginAccount loginAccount, CommitActivities activities, RenditionTracker renditionTracker, bool removeOriginalFiles)
		{
			bool concatenatePdfs = PDFProcessorBase.ConcatenatePdfs(processingInstruction);

			activities.Log("Postprocess PDF.");

			// Post process all PDFs according to PostProcess constraints

			if (concatenatePdfs)
			{
				// Only PDF outputs are merged, ordered by title case-insensitively; for example
				// titles "b" and "A" merge as A then b. Non-PDF copies stay as separate files.
				var sorted = pdfFiles
							 .OrderBy(c => c.Item2, StringComparer.OrdinalIgnoreCase)
							 .Where(c => c.Item3.Path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
							 .Select(c => c.Item3)
							 .ToList();

				if (!sorted.Any())
				{
					throw new PDFProcessorException(TextResources.PDFNoFilesToConcatenate);
				}

				AutoTempFile concatenatedPdf = Utilities.ConcatenatePdfs(sorted, PdfProcessor.UsePdfTronForConcatenation, -1);
				if (!concatenatedPdf.IsValid)
				{
					throw new PDFProcessorException(TextResources.PDFConcatenationFailed);
				}

				// Inputs to the merge are disposed. The RemoveAll then leaves only non-PDF copies,
				// to which the merged file is added under the source object's title.
				pdfFiles.ForEach(i =>
				{
					if (i.Item3.Path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
					{
						i.Item3.Dispose();    // Since we're in a loop, dispose of these files
					}
				});
				// Remove all items which point to a temp file that has been disposed.
				pdfFiles.RemoveAll(i => !i.Item3.IsValid);
				pdfFiles.Add(new Tuple<int, string, AutoTempFile>(-1, sourceObject.Title, concatenatedPdf));
			}
			else if (pdfTargetObject != null && pdfTargetObject.Info.SingleFile && pdfFiles.Count > 1)
			{
				throw new PDFProcessorException(TextResources.MultipleFilesIntoSFD);
			}

			try
			{
				// Post-process effects are applied only to PDF paths; if they fail, every temp
				// file in the list is disposed before rethrowing.
				List<string> pdfs = new List<string>(pdfFiles.Where(c => c.Item3.Path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).Select(c => c.Item3.Path));
				ApplyPostProcessEffectsToFiles(sourceObject, processingInstruction, loginAccount, pdfs, renditionTracker);
			}
			catch (Exception)
			{
				pdfFiles.ForEach(f => f.Item3.Dispose());
				throw;
			}

			string customTitleToSet = null;
			ObjVerEx customToPropertiesToSet = null;
			ReportObjectCreation.SetPropertyCopy(processingInstruction, sourceObject, out customTitleToSet, out customToPropertiesToSet);

			// Add new activity

			if (pdfTargetObject == null)
			{
				// A new object is titled "<instruction title>: <source title>".
				string title = string.Format("{0}: {1}", processingInstruction.Title, sourceObject.Title);
				int objclassID = ResolveOutputClassId(processingInstruction);
				activities.AddActivity(new ReportObjectCreation(pdfFiles, title, objclassID, processingInstruction, false, false, customToPropertiesToSet, customTitleToSet));
			}
			else
			{
				// If updating an existing object, compare names in case the source object had a PDF with the same name, or a rendition with the same name

				bool isSourceAndTargetObjectSame = pdfTargetObject == sourceObject;
				// With exactly one output and a single-file target, the output is matched to
				// whatever file the target already has.
				bool appendToSingleFileExisting = ((pdfFiles.Count == 1) && (pdfTargetObject.Info.SingleFile));

				List<Tuple<int, string, AutoTempFile>> finalPdfFiles = new List<Tuple<int, string, AutoTempFile>>();
				foreach (var pdfFile in pdfFiles)
				{
					string pdfFileName = pdfFile.Item2;
					string processTitle = $"{processingInstruction.Title}: {sourceObject.Title}";

					bool pdfFileFound = false;

					// When original files are being removed, no matching is attempted and every
					// output gets -1.
					if (!removeOriginalFiles)
					{

						foreach (ObjectFile file in pdfTargetObject.Info.Files)
						{
							// An output matches an existing file in one of three ways. It matches
							// when the target is single-file and receives one output. It matches
							// when target and source are the same object and the file ID equals
							// the recorded source file ID. It also matches an existing PDF whose
							// title equals the output title or "<instruction>: <source>" title. A
							// match carries that file's ID; otherwise -1 is used.
							if ((appendToSingleFileExisting || (isSourceAndTargetObjectSame && file.ID == pdfFile.Item1) || (file.Extension == "pdf" && (file.Title.Equals(pdfFileName, StringComparison.OrdinalIgnoreCase) || file.Title.Equals(processTitle, StringComparison.OrdinalIgnoreCase)))))
							{
								finalPdfFiles.Add(new Tuple<int, string, AutoTempFile>(file.ID, pdfFile.Item2, pdfFile.Item3));
								pdfFileFound = true;
								break;
							}
						}
					}
					if (!pdfFileFound)
					{
						finalPdfFiles.Add(new Tuple<int, string, AutoTempFile>(-1, pdfFile.Item2, pdfFile.Item3));
					}
				}

				// When updating the source object itself, the property copy from SetPropertyCopy
				// is discarded and the custom title is replaced.
				if (sourceObject == pdfTargetObject)
				{
					customToPropertiesToSet = null;
					customTitleToSet = "";
				}
				activities.AddActivity(new ReportUpdate(finalPdfFiles, false, false, pdfTargetObject, customToPropertiesToSet, customTitleToSet, removeOriginalFiles));
			}
		}

		/// <summary>
		/// Looks first at the vault setting and then at the LocaleName system value. It returns an
		/// empty string when neither exists, which leaves the thread culture unchanged during
		/// conversion.
		/// </summary>
		private string GetLocaleFromVaultSettings(CyviRelAPI.Vault vault)
		{
			JToken locale = null;
			if (VaultSettings.GetSetting(vault, "MFServer.PDFConverter.Word.FormattingLocale", out locale))
			{
				return locale.ToString();
			}
			else
			{
				NamedValues systemSettings = (NamedValues)vault.NamedValueStorageOperations.GetNamedValues(
					  CyviRelAPI.MFNamedValueType.MFSystemAdminConfiguration, // type
				"M-Files.Core.Server.Settings");    // namespace

				if (systemSettings != null && systemSettings.Contains("LocaleName"))
				{
					locale = (string)systemSettings["LocaleName"];
					if (locale != null)
					{
						return ((string)locale).ToString();
					}

				}
			}
			return string.Empty;
		}
		/// <summary>
		/// Returns false when the setting is missing or cannot be read as a boolean.
		/// </summary>
		private bool GetExtendedLanguageSupportFromVaultSettings(CyviRelAPI.Vault vault)
		{
			JToken result = null;
			bool opentypeSupport;
			if (VaultSettings.GetSetting(vault, "MFServer.PDFConverter.Word.ExtendedLanguageSupport", out result))
			{
				try
				{
					opentypeSupport = result.ToObject<bool>();
				}
				catch
				{
					opentypeSupport = false;
				}
			}
			else
			{
				return false;
			}
			return opentypeSupport;
		}
	}

	/// <summary>
	/// Tracks any PDF renditions by creating a string key consisting of the source object and processing instruction.  Can be
	/// used as a lock to prevent recursive processing of the same source/processing instruction combination.
	/// </summary>
	public class RenditionTracker
	{
		/// <summary>
		/// Keys of renditions currently in progress; each key is present at most once.
		/// </summary>
		private HashSet<string> currentRenditions = new HashSet<string>();

		public void EnterRendition(ObjVerEx targetObject, ObjVerEx renditionInstruction, string renditionKey)
		{
			// HashSet.Add returns false for a key already present, which means the same pair is
			// already being rendered.
			if (!currentRenditions.Add(GetRenditionID(targetObject, renditionInstruction, renditionKey)))
			{
				throw new PDFProcessorException(string.Format(TextResources.RecursiveRenditionInstructionsNotAllowed, renditionInstruction.Title, renditionInstruction.ID));
			}
		}

		public void ExitRendition(ObjVerEx targetObject, ObjVerEx renditionInstruction, string renditionKey)
		{
			// Removing a key that was never entered is treated as a tracking error.
			if (!currentRenditions.Remove(GetRenditionID(targetObject, renditionInstruction, renditionKey)))
			{
				throw new ApplicationException(TextResources.RenditionTrackingError);
			}
		}

		/// <summary>
		/// Key format is target, then "--" and instruction, then "--" and key, each part added only
		/// when present. For example, with a null rendition key the result is
		/// "target--instruction".
		/// </summary>
		private string GetRenditionID(ObjVerEx targetObject, ObjVerEx renditionInstruction, string renditionKey)
		{
			string id = targetObject.ToString();
			if (renditionInstruction != null)
			{
				id = id + "--" + renditionInstruction.ToString();
			}

			if (!string.IsNullOrEmpty(renditionKey))
			{
				id = id + "--" + renditionKey;
			}

			return id;
		}
	}
}
