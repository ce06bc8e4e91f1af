/*
 * Renders a PDF report from an object's collected metadata, then either commits it to the vault or
 * returns it as a temporary file. UpdateStandaloneReport is the shared pipeline: it gathers
 * property XML, downloads the processing instruction's template files into a temporary folder,
 * loads the XSLT, transforms the XML into a PDF and applies post-processing. ProcessObject runs
 * this pipeline with commit on and disposes the empty placeholder it returns.
 * ProcessObjectToTempResults runs it without commit, between EnterRendition and ExitRendition on
 * the tracker, and hands the PDF to the caller. On commit, the PDF goes to the source object, to
 * the first existing external target, or to a new object, and the vault changes are queued as
 * activities.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;

using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.Logging;
using CyviRel.VAF.Core;
using CyviRelAPI;
using Newtonsoft.Json;

using static CyviRel.ComplianceKit.PDFProcessor.PDFProcessor;

using Res = CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.PDFProcessor
{
	public class StandaloneReportProcessor : ReportProcessor
	{
		public StandaloneReportProcessor(PDFProcessorModule pdfModule)
			: base(pdfModule)
		{ }

		/// <summary>
		/// The processing target is the vault unless store into vault is explicitly set to false.
		/// </summary>
		/// <param name="sourceObject"></param>
		/// <param name="processingInstruction"></param>
		/// <returns>Whether the vault should be modified instead of staying outside the vault entirely.</returns>
		public override InVault ResolveOutputTarget(
			ObjVerEx sourceObject,
			ObjVerEx processingInstruction
		)
		{
			PropertyValue val;
			// The check is skipped when the StoreIntoVault definition is unresolved. Only an
			// explicit false value gives NotInVault; a missing property or a null value falls
			// through to IsInVault.
			if (Properties.StoreIntoVault.IsResolved && processingInstruction.TryGetProperty(Properties.StoreIntoVault, out val))
				if (val != null && val.Value != null && !(bool)val.Value.Value)
					return InVault.NotInVault;

			return InVault.IsInVault;
		}

		public override void ProcessObject(
			ObjVerEx sourceObject,
			ObjVerEx processingInstruction,
			LoginAccount loginAccount,
			CommitActivities activities
		)
		{
			// With commit true, a null activities argument makes UpdateStandaloneReport throw
			// ArgumentException. On success the result is AutoTempFile.Empty, which is disposed
			// straight away.
			UpdateStandaloneReport(sourceObject, processingInstruction, loginAccount, activities, true, new RenditionTracker()).Dispose();
		}

		public override AutoTempFile ProcessObjectToTempResults(
			ObjVerEx sourceObject,
			ObjVerEx processingInstruction,
			LoginAccount loginAccount,
			RenditionTracker renditionTracker
		)
		{
			renditionTracker.EnterRendition(sourceObject, processingInstruction, null);
			// Activities are null and commit is false, so no vault change is queued. The rendered
			// PDF is returned, and the caller owns its disposal.
			var results = UpdateStandaloneReport(sourceObject, processingInstruction, loginAccount, null, false, renditionTracker);
			renditionTracker.ExitRendition(sourceObject, processingInstruction, null);
			return results;
		}

		protected AutoTempFile UpdateStandaloneReport(
			ObjVerEx sourceObject,
			ObjVerEx processingInstruction,
			LoginAccount loginAccount,
			CommitActivities activities,
			bool commit,
			RenditionTracker renditionTracker
		)
		{
			// Committing needs an activity queue because vault writes are added to it rather than
			// done here. Without commit, activities may be null and every Log call is skipped
			// through the null-conditional operator.
			if (commit && activities == null)
				throw new ArgumentException();
			activities?.Log("Collecting metadata.");
			var propertyXml = PdfProcessor.GetPropertyXml(sourceObject, processingInstruction, loginAccount);
			// The downloaded templates exist only inside this using block; the folder is also
			// passed to TransformIntoPdf.
			using (var tempFolder = AutoTempFolder.Create())
			{
				var templateFiles = processingInstruction.Info.Files;
				var xsltPath = Utilities.DownloadTemplateFiles(sourceObject.Vault, tempFolder.Path, templateFiles);

				XmlDocument xmlDocumentTemplate = new XmlDocument();
				xmlDocumentTemplate.Load(xsltPath);

				PreProcessXslt(xmlDocumentTemplate, tempFolder.Path);

				activities?.Log("Processing metadata to PDF.");
				var pdf = TransformIntoPdf(propertyXml, xmlDocumentTemplate, tempFolder);
				try
				{
					activities?.Log("Apply post-processing to PDF.");
					ApplyPostProcessEffectsToFile(sourceObject, processingInstruction, loginAccount, pdf.Path, renditionTracker);
					if (commit)
					{
						activities?.Log("Update or create the target object.");
						UpdateStandaloneReportInVault(sourceObject, processingInstruction, pdf, activities);
						// The PDF is not disposed here because it was handed to the queued
						// activity.
						return AutoTempFile.Empty; //Return no data as the function is being used to commit to the vault.
					}

					return pdf;
				}
				catch (Exception)
				{
					// If post-processing or queuing fails, the temporary PDF is disposed before
					// rethrowing. On success, ownership passes to the caller or to the activity.
					pdf.Dispose();
					throw;
				}
			}
		}

		protected void UpdateStandaloneReportInVault(
			ObjVerEx sourceObject,
			ObjVerEx processingInstruction,
			AutoTempFile pdfFile,
			CommitActivities activities
		)
		{
			//If file target not specified, store against source object
			List<ObjVerEx> targetObjects;
			// StorePdfIntoSource yields a nullable bool; null counts as not true, so external
			// targets are searched.
			if (StorePdfIntoSource(processingInstruction).Value == true)//This is the case for Workflow, just republish the report into the same source objverex
				targetObjects = new List<ObjVerEx>() { sourceObject };
			else
				targetObjects = FindExistingExternalTargets(sourceObject, processingInstruction);

			//Only the first target is updated.
			foreach (var target in targetObjects)
			{
				// Only the first target is checked and used. If it cannot be modified, a
				// PDFProcessorException carries its ID and title.
				if (!target.CanModify)
					throw new PDFProcessorException(
						string.Format(Res.TextResources.CannotUpdateMerge,
						target.ID,
						target.Title),
						false,
						null
					);

				// The return leaves any further targets untouched and skips creation. Creation
				// happens only when the target list is empty.
				UpdateOutputObject(sourceObject, processingInstruction, target, pdfFile, activities);
				return;
			}

			//No target to update.
			CreateOutputObject(sourceObject, processingInstruction, pdfFile, activities);
		}

		private void CreateOutputObject(
			ObjVerEx sourceObject,
			ObjVerEx processingInstruction,
			AutoTempFile file,
			CommitActivities activities
		)
		{
			// The title joins both titles; for example, instruction "Audit" and source "Pump A"
			// give "Audit: Pump A".
			var title = $"{processingInstruction.Title}: {sourceObject.Title}";

			string classProp = null;
			ObjVerEx classOvex;
			// SetPropertyCopy fills classProp and classOvex, which are passed unchanged to the new
			// ReportObjectCreation.
			ReportObjectCreation.SetPropertyCopy(processingInstruction, sourceObject, out classProp, out classOvex);
			var classId = ResolveOutputClassId(processingInstruction);
			// The object is only queued here; it is created when the activities are processed.
			activities.AddActivity(new ReportObjectCreation(file, title, classId, processingInstruction, false, false, classOvex, classProp));
		}

		private void UpdateOutputObject(
			ObjVerEx sourceObject,
			ObjVerEx processingInstruction,
			ObjVerEx existingObject,
			AutoTempFile pdfFile,
			CommitActivities activities
		)
		{
			var title = $"{processingInstruction.Title}: {sourceObject.Title}";

			// The title uses the same format as for creation, so an updated object is retitled the
			// same way.
			UpdateOutputObject(title, sourceObject, processingInstruction, existingObject, pdfFile, false, false, activities);
		}
	}
}
