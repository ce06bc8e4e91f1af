/*
 * Creates a single-file object that holds a printout PDF, titled after the source and linked to
 * the source object. Creation is retried up to three times with growing pauses. The object is then
 * stamped with the responsible user as creator and modifier and checked in.
 */
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration.Logging;
using CyviRelAPI;
using System;
using System.Threading;
using ILogger = CyviRel.VAF.Configuration.Logging.ILogger;

namespace CyviRel.ComplianceKit.ControlledPrinting
{
    public class TemporaryPrintoutItem
    {
        protected CyviRel.VAF.Common.ObjVerEx contents;
        private Vault vaultReference;
        private PropertyValues propertyValues;
        private int responsibleUserId;
        private int objectTypeIdentifier;
        private ILogger logger;

        public TemporaryPrintoutItem(Vault currentVault, int creator)
        {
            logger = LogManager.GetLogger(typeof(TemporaryPrintoutItem));
            vaultReference = currentVault;
            responsibleUserId = creator;
            propertyValues = new PropertyValues();
            objectTypeIdentifier = 0;
        }

        public ObjVerEx Generate(ObjVerEx sourceObject, string srcTitle, string sourceFilePath)
        {
            var propertyValuesBuilder = new MFPropertyValuesBuilder(vaultReference, propertyValues);
            propertyValuesBuilder.SetClass(ControlledPrintingConstants.Classes.PrintoutItem);
            propertyValuesBuilder.SetTitle(srcTitle);
            //Link to the source item
            int propSelector = vaultReference.ObjectTypeOperations.GetObjectType(sourceObject.Type).DefaultPropertyDef;
            propertyValuesBuilder.AddLookup(propSelector, sourceObject.ObjVer);

            //Create...
            NamedACL nACL = null; //internal ACL id
            // The file is taken from sourceFilePath and named with the given title and a fixed pdf
            // extension.
            var file = new SourceObjectFile();
            file.SourceFilePath = sourceFilePath;
            file.Title = srcTitle;
            file.Extension = "pdf";

            ObjectVersionAndProperties output = null;
            int attempt = 0;
            // Runs attempts one to three: failures sleep 400 ms and then 800 ms, and the third
            // failure rethrows to the caller.
            while (output == null && ++attempt <= 3)
            {
                try
                {
                    output = vaultReference.ObjectOperations.CreateNewSFDObject(
                    objectTypeIdentifier, propertyValuesBuilder.Values, file, false, nACL?.AccessControlList);
                    logger?.Info($"CreateNewSFDObject {output.ObjVer} created from pdf.");
                }
                catch (Exception ex)
                {
                    logger?.Error($"Try {attempt}: Failed to CreateNewSFDObject: {ex.Message}");
                    if (attempt == 3)
                        throw;
                    Thread.Sleep(attempt * 400);
                }
            }

            contents = new ObjVerEx(vaultReference, output);

            // Creator and modifier are rewritten to the responsible user before check-in.
            contents.SetCreatedBy(responsibleUserId);
            contents.SetModifiedBy(responsibleUserId);
            contents.CheckIn("", -1);

            return contents;
        }
    }
}
