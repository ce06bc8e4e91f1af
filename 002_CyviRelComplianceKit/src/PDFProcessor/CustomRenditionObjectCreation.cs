/*
 * Creates a new object from a combo rendition. It stores the rendition key and a name format.
 * Execute builds the title from these and the source object's title and sets the rendition key
 * property when it resolves. In structure-free mode it also sets the PDF status to Completed, then
 * leaves creation to the base class's CreateWithProperties.
 */
using CyviRelAPI;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonAdaptor;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.PDFProcessor
{
    [DataContract]
    public class CustomRenditionObjectCreation : ReportObjectCreation
    {
        [DataMember(Order = 1)]
        public string RenditionKey { get; set; }
        [DataMember(Order = 2)]
        public string NameFormat { get; set; }
        /// <summary>
        /// Not a DataMember, so it is not serialized and is false after deserialization.
        /// </summary>
        private bool structureFree = false;

        public CustomRenditionObjectCreation()
        {
        }

        /// <summary>
        /// The processing instruction's ID is passed to the base, or -1 when the instruction is
        /// null.
        /// </summary>
        public CustomRenditionObjectCreation(string filePath, ObjVerEx processingInstruction, ComboRenditionItem rendition, int outputClassID, ObjVerEx propertySource = null, string propertyCopy = null, bool structureFree = false)
            : base(filePath, null, outputClassID, processingInstruction != null ? processingInstruction.ID : -1, "", rendition.ExactVersion, rendition.VisibleOnlyToCaller, propertySource, propertyCopy)
        {
            this.RenditionKey = rendition.Key;
            this.NameFormat = rendition.NameFormat;
            this.structureFree = structureFree;
        }

        public override IEnumerable<ObjVerEx> Execute(int originalUser, ObjVerEx objVerEx)
        {
            Vault vault = objVerEx.Vault;
            var propertyValues = new MFPropertyValuesBuilder(vault);

            // NameFormat receives the key as {0} and the source title as {1}. For example, "{1}
            // ({0})" with key "A" and title "Spec" gives "Spec (A)".
            this.Title = String.Format(this.NameFormat, RenditionKey, objVerEx.Title);
            if (PDFProcessor.Properties.CustomRenditionKey.IsResolved)
            {
                propertyValues.Add(PDFProcessor.Properties.CustomRenditionKey, MFDataType.MFDatatypeText, RenditionKey);
            }
            if (this.structureFree)
            {
                // The property and the value list item are both resolved without throwing, and the
                // lookup is set only when both exist in this vault.
                if (Properties.PDFStatus.Resolve(vault, typeof(PropertyDef), throwIfNotFound: false).IsResolved == true &&
                     PDFStatus.Completed.Resolve(vault, typeof(ValueListItem), throwIfNotFound: false).IsResolved == true
                    )
                {
                    propertyValues.SetLookup(Properties.PDFStatus, PDFStatus.Completed.ID);

                }
            }
            return CreateWithProperties(originalUser, objVerEx, propertyValues);
        }
    }
}
