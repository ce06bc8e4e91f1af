/*
 * Creates a tracking item object that records one controlled printout of a document version.
 * Generate builds the initial properties from the print rule, the workflow configuration and the
 * print reason, then creates the object. It stamps the responsible user as creator and modifier.
 * It then derives a title from the created object's own tracking number and source lookup, saves
 * it, and checks the object in under that user.
 */
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using CyviRel.VAF.Configuration.Logging;
using System.Linq;
using System.Collections.Generic;
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.ControlledPrinting;

namespace CyviRel.ComplianceKit.ControlledPrinting
{
    public class PrintoutTrackingItem
    {
        private const string DefaultTitle = "Tracking Item - [{0}] - {1}";

        /// <summary>
        /// Holds the object created by the latest Generate call.
        /// </summary>
        private ObjVerEx contents;

        private PropertyValues propertyValues;

        private Vault vaultReference;

        private PrintingConfigurationDefinition confRule;

        private WorkflowConfiguration wfConfig;

        private int responsibleUserId;

        private string reasonForPrint;

        /// <summary>
        /// Only stores the arguments; the vault is first used in Generate.
        /// </summary>
        public PrintoutTrackingItem(Vault currentVault, int creator, string reasonForPrint, PrintingConfigurationDefinition printRule, WorkflowConfiguration wfConfig)
        {
            this.propertyValues = new PropertyValues();
            this.vaultReference = currentVault;
            this.confRule = printRule;
            this.wfConfig = wfConfig;
            this.responsibleUserId = creator;
            this.reasonForPrint = reasonForPrint;
        }

        public ObjVerEx Generate(ObjVerEx sourceObject)
        {

            if (sourceObject == null)
                throw new System.ArgumentNullException(nameof(sourceObject));

            var propertyValuesBuilder = new MFPropertyValuesBuilder(vaultReference, propertyValues);

            //Set type and name
            if (confRule.TrackingItemClass.IsNullOrUnresolved())
            {
                propertyValuesBuilder.SetClass(ControlledPrintingConstants.Classes.DocumentTrackingItem); //Default class
            }
            else
            {
                propertyValuesBuilder.SetClass(confRule.TrackingItemClass);
                // A placeholder so the configured class has a name value at creation; it is
                // overwritten further down when that class's name property is text or multi-line
                // text.
                propertyValuesBuilder.SetTitle("Tracking Item");
            }

            //Set workflow state
            if(wfConfig != null && !wfConfig.Workflow.IsNullOrUnresolved() && !wfConfig.InitialState.IsNullOrUnresolved())
                propertyValuesBuilder.SetWorkflowState(wfConfig.Workflow, wfConfig.InitialState);

            //Set created-from parameters
            propertyValuesBuilder.SetLookup(ControlledPrintingConstants.Properties.CreatedFromSpecificVersion, sourceObject.ObjVer, true);
            // The source is linked twice: once through the specific-version property with the
            // extra flag set, and once through the plain created-from property, whose display
            // value later goes into the title.
            propertyValuesBuilder.SetLookup(ControlledPrintingConstants.Properties.CreatedFrom, sourceObject.ObjVer);
            
            // We will be assigning the actual tracking number after we have checked the
            // tracking item in. Since we can then check the new assigned tracking number
            // from the database.
            propertyValuesBuilder.Add(ControlledPrintingConstants.Properties.TrackingNumber, MFDataType.MFDatatypeText, 0);

            //Set reason for print
            propertyValuesBuilder.Add(ControlledPrintingConstants.Properties.ReasonForPrint, MFDataType.MFDatatypeMultiLineText, this.reasonForPrint);

            //Current print rule name
            propertyValuesBuilder.Add(ControlledPrintingConstants.Properties.PrintRuleName, MFDataType.MFDatatypeText, confRule.RuleName);
            // The display name is translated once here and stored as plain text.
            propertyValuesBuilder.Add(ControlledPrintingConstants.Properties.PrintRuleDisplayName, MFDataType.MFDatatypeText, confRule.RuleDisplayName.GetTranslatedText());

            // This needs to effectively be updated later when the source object properties
            // are available.
            propertyValuesBuilder.Add(ControlledPrintingConstants.Properties.TrackingItemTitle, MFDataType.MFDatatypeText, string.Empty);
            //Copy properties
            if (!confRule.DocPropertiesToCopy.IsNullOrEmpty())
            {
                // Copied values keep their own property IDs from the source document.
                AddPropertiesFromSource(sourceObject, confRule.DocPropertiesToCopy, propertyValuesBuilder);
            }
            NamedACL nACL = null; //internal ACL id

            // Create the object.
            this.contents = new ObjVerEx(
                this.vaultReference,
                this.vaultReference.ObjectOperations.CreateNewObjectEx(
                    ControlledPrintingConstants.ObjectTypes.DocumentTrackingItem.ID,
                    propertyValuesBuilder.Values,
                    null,
                    false,
                    false,
                    nACL?.AccessControlList
                )
            ); 

            // Creator and modifier are set to the responsible user instead of the account that
            // made the API call.
            contents.SetCreatedBy(this.responsibleUserId);
            contents.SetModifiedBy(this.responsibleUserId);

            string createdFromTitle =
                this.contents.GetProperty(ControlledPrintingConstants.Properties.CreatedFrom)
                .Value.DisplayValue;
            // Read back from the created object rather than taken from the 0 sent in, so the title
            // reflects whatever value the vault stored.
            string trackingNumber =
                this.contents.GetProperty(ControlledPrintingConstants.Properties.TrackingNumber)
                .Value.DisplayValue;

            // For tracking number 17 and a source titled Spec A, this yields Tracking Item - [17]
            // - Spec A.
            string defaultTitle = string.Format(DefaultTitle, trackingNumber, createdFromTitle);
            //Both of these are needed for the trigger parameter, not ideal at all, but is the way its setup
            this.contents.SaveProperty(ControlledPrintingConstants.Properties.TrackingItemTitle, MFDataType.MFDatatypeText, defaultTitle);
            // Only a configured class has its name property filled with the generated title, and
            // only when that property holds text; other data types keep the placeholder.
            if (!confRule.TrackingItemClass.IsNullOrUnresolved())
            {
                var objClass = vaultReference.ClassOperations.GetObjectClass((int)confRule.TrackingItemClass);
                var namePdType = vaultReference.PropertyDefOperations.GetPropertyDef(objClass.NamePropertyDef).DataType;
                if (namePdType == MFDataType.MFDatatypeText || namePdType == MFDataType.MFDatatypeMultiLineText)
                {
                    this.contents.SaveProperty(objClass.NamePropertyDef, namePdType, defaultTitle);
                }
            }

            //Don't discard the checkout to be faster
            this.contents.CheckIn("", this.responsibleUserId);

            return this.contents;
        }


        /// <summary>
        /// Copies each listed property that the source has into the builder under the same ID,
        /// skipping null identifiers and properties the source lacks; it returns false only for a
        /// null source or an empty list.
        /// </summary>
        private bool AddPropertiesFromSource(ObjVerEx sourceObject, List<MFIdentifier> properties, MFPropertyValuesBuilder propValuesBuilder)
        {
            if (sourceObject == null || properties.IsNullOrEmpty())
                return false;
            foreach (MFIdentifier prop in properties)
            {
                if (prop == null)
                    continue;

                PropertyValue value = null;
                sourceObject.TryGetProperty(prop, out value);
                if (value != null)
                    propValuesBuilder.Add(value);
            }
            return true;
        }
    }
}
