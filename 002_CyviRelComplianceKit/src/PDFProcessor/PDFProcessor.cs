using System;
using System.Collections.Generic;
using CyviRel.VAF.Configuration;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.PDFProcessor
{
    /// <summary>
    /// This holds the vault identifiers and fixed names shared across the add-on. Aliases and GUIDs
    /// here must match the vault structure exactly, because the framework resolves them by text.
    /// </summary>
    public static class PDFProcessor
    {

        #region QMS User Information

        /// <summary>
        /// This is a fixed key name, not a user value. Changing the text stops lookups of anything
        /// already stored under the old key. It is a public static field, so it is not a
        /// compile-time constant.
        /// </summary>
        public static string QMSUserID = "CyviRel.QMS.PDFProcessor.OriginalUserID";
        
        #endregion

        #region SystemPropertiesNotNeeded
        /// <summary>
        /// List of object properties which will not get copied when we create new object
        /// </summary>
        public static List<int> SystemPropertiesToNotCopy = new List<int>()
        {
            20,
            21,
            22,
            23,
            24,
            25,
            27,
            28,
            29,
            30,
            31,
            32,
            33,
            35,
            40,
            81,
            89,
            90,
            91,
            92,
            93,
            96
        };
        #endregion

        #region DirectValues
        /// <summary>
        /// Predefined ObjectType IDs/aliases
        /// </summary>
        public static class ObjTypes
        {
            /// <summary>
            /// This is a const so it can be used as the ValueList argument of the lookup property
            /// attributes in Properties, which accept only constants. Changing it re-points all of
            /// those lookups at once.
            /// </summary>
            public const string PDFProcessingInstructionAlias = "M-Files.PdfProcessor.PDFRenditionInstruction";

            /// <summary>
            /// This attribute has no Required = false, unlike the classes and properties. The
            /// object type must exist in the vault, or the vault configuration fails.
            /// </summary>
            [MFObjType]
            public static MFIdentifier PDFProcessingInstruction = PDFProcessingInstructionAlias;
        }


        /// <summary>
        /// Predefined Class IDs/aliases
        /// </summary>
        /// <remarks>Required=false prevents the vault configuration from failing on a detached vault!</remarks>
        public static class Classes
        {
            /// <summary>
            /// This is a const so the alias can be used where a constant expression is needed.
            /// BarcodeStamp below is built from the same text.
            /// </summary>
            public const string BarcodeStampAlias = "M-Files.PdfProcessor.BarcodeStamp";

            /// <summary>
            /// With Required = false, a class missing from the vault does not fail configuration.
            /// The identifier is then left unresolved, and callers must allow for that.
            /// </summary>
            [MFClass(Required = false)]
            public static MFIdentifier Overlay = "M-Files.PdfProcessor.Overlay";
            [MFClass(Required = false)]
            public static MFIdentifier ImageStamp = "M-Files.PdfProcessor.ImageStamp";
            [MFClass(Required = false)]
            public static MFIdentifier DynamicImageStamp = "M-Files.PdfProcessor.DynamicImageStamp";
            [MFClass(Required = false)]
            public static MFIdentifier BarcodeStamp = BarcodeStampAlias;
            [MFClass(Required = false)]
            public static MFIdentifier TextStamp = "M-Files.PdfProcessor.TextStamp";
            [MFClass(Required = false)]
            public static MFIdentifier PageNumberStamp = "M-Files.PdfProcessor.PageNumberStamp";
            [MFClass(Required = false)]
            public static MFIdentifier DocumentRenditionInstruction = "M-Files.PdfProcessor.DocumentRenditionInstruction";
            [MFClass(Required = false)]
            public static MFIdentifier MetadataRenditionInstructionForMultipleObjects = "M-Files.PdfProcessor.MetadataRenditionInstructionForMultipleObjects";
            [MFClass(Required = false)]
            public static MFIdentifier MetadataRenditionInstruction = "M-Files.PdfProcessor.MetadataRenditionInstruction";
            [MFClass(Required = false)]
            public static MFIdentifier CustomRendition = "M-Files.PdfProcessor.CustomRenditionInstruction";
        }


        /// <summary>
        /// Predefined PropertyDef IDs/aliases
        /// </summary>
        /// <remarks>Required=false prevents the vault configuration from failing on a detached vault!</remarks>
        public static class Properties
        {
            /// <summary>
            /// A list of strings in the format of "[PropertyDefID/Alias],[PropertyValueID/Integer]" for a Document Rendition
            /// This is the property that we will retrieve the Property value and copy it to the report and perform GroupBy's  for the associated created PDF renditions
            /// [PropertyDefID/Alias]:[PropertyDataType]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText, MFDataType.MFDatatypeText })]
            public static MFIdentifier PropertyCopy = "M-Files.PdfProcessor.PropertyCopy";
            /// <summary>
            /// Multi-Select lookup pointing to PDF Rendition Instruction objects authorized to generate a document rendition for this object.
            /// [PropertyDefAlias]:[ValueListAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup }, ValueList = ObjTypes.PDFProcessingInstructionAlias)]
            public static MFIdentifier PrependingInstructions = "M-Files.PdfProcessor.PrependingInstructions";
            /// <summary>
            /// Multi-Select lookup pointing to PDF Rendition Instruction objects authorized to generate a document rendition for this object.
            /// [PropertyDefAlias]:[ValueListAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup }, ValueList = ObjTypes.PDFProcessingInstructionAlias)]
            public static MFIdentifier AppendingInstructions = "M-Files.PdfProcessor.AppendingInstructions";
            /// <summary>
            /// Multi-Select lookup pointing to Workflows that valid workflows for Events.
            /// [PropertyDefAlias]:[ValueListAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup }, ValueList = (int)MFBuiltInValueList.MFBuiltInValueListWorkflows)]
            public static MFIdentifier InstructionValidWorkflows = "M-Files.PdfProcessor.RenditionInstructionWorkflows";
            /// <summary>
            /// Multi-Select lookup pointing to States that valid workflows for Events.
            /// [PropertyDefAlias]:[ValueListAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup }, ValueList = (int)MFBuiltInValueList.MFBuiltInValueListStates)]
            public static MFIdentifier InstructionValidStates = "M-Files.PdfProcessor.RenditionInstructionStates";
            /// <summary>
            /// A boolean representing if the state went through a state change. When false, the states worked.
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeBoolean })]
            public static MFIdentifier RequireStateChange = "M-Files.PdfProcessor.RequireStateChange";
            /// <summary>
            /// Lookup indicating the status of a PDF
            /// [PropertyDefAlias]:[ValueListAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeLookup }, ValueList = "M-Files.PdfProcessor.Status")]
            public static MFIdentifier PDFStatus = "M-Files.PdfProcessor.Status";
            /// <summary>
            /// Multi-Select Lookup pointing to objects of overlay class
            /// [PropertyDefAlias]:[ValueListAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup }, ValueList = "M-Files.PdfProcessor.Overlay")]
            public static MFIdentifier Overlays = "M-Files.PdfProcessor.Overlays";
            /// <summary>
            /// Boolean property value to indicate if numbers should be grouped via digits
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeBoolean })]
            public static MFIdentifier NumericDigitGrouping = "M-Files.PdfProcessor.NumericDigitGrouping";
            /// <summary>
            /// Boolean Property to indicate if the overlays in the rendition instruction should ignored when generated via the rendition instruction
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeBoolean })]
            public static MFIdentifier IgnoreReportOverlays = "M-Files.PdfProcessor.IgnoreRenditionInstructionOverlays";
            /// <summary>
            /// Text - Page number format for PDF generation  
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText, MFDataType.MFDatatypeText })]
            public static MFIdentifier OverlayPageNumberFormat = "M-Files.PdfProcessor.PageNumberFormat";
            /// <summary>
            /// Text - Overlay text for PDF stamping
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText, MFDataType.MFDatatypeText })]
            public static MFIdentifier OverlayText = "M-Files.PdfProcessor.OverlayText";
            /// <summary>
            /// Text - Barcode Text Value for PDF stamping
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText })]
            public static MFIdentifier BarcodeValue = "M-Files.PdfProcessor.BarcodeValue";
            /// <summary>
            /// Text - Barcode Format for PDF stamping
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText })]
            public static MFIdentifier BarcodeFormat = "M-Files.PdfProcessor.BarcodeFormat";
            /// <summary>
            /// Lookup – Font typeface for text overlay
            /// [PropertyDefAlias]:[ValueListAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeLookup }, ValueList = "M-Files.PdfProcessor.Fonts")]
            public static MFIdentifier OverlayFont = "M-Files.PdfProcessor.Font";
            /// <summary>
            /// Integer - Font size for text overlay
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeInteger })]
            public static MFIdentifier OverlayFontSize = "M-Files.PdfProcessor.FontSize";
            /// <summary>
            /// Text - Font color for text overlay
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText, MFDataType.MFDatatypeText })]
            public static MFIdentifier OverlayFontColor = "M-Files.PdfProcessor.FontColor";
            /// <summary>
            /// Boolean - Font embed flag for text overlay
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeBoolean })]
            public static MFIdentifier OverlayFontEmbed = "M-Files.PdfProcessor.FontEmbed";
            /// <summary>
            /// Text - Pages to overlay the text on in the format [1-n]
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText, MFDataType.MFDatatypeText })]
            public static MFIdentifier OverlayPages = "M-Files.PdfProcessor.OverlayPages";
            /// <summary>
            /// Boolean - Overlay on background flag
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeBoolean })]
            public static MFIdentifier OverlayOnBackground = "M-Files.PdfProcessor.OverlayOnBackground";
            /// <summary>
            /// Link - Object Link to Image to overlay on a PDF in a rendition
            /// [PropertyDefAlias]:[ValueListAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup }, ValueList = (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument)]
            public static MFIdentifier OverlayImage = "M-Files.PdfProcessor.OverlayImage";
            /// <summary>
            /// Lookup - Horizontal anchor for object overlays 
            /// [PropertyDefAlias]:[ValueListAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup }, ValueList = "M-Files.PdfProcessor.HorizontalAlignments")]
            public static MFIdentifier OverlayHorizontalAnchor = "M-Files.PdfProcessor.OverlayHorizontalAnchor";
            /// <summary>
            /// Lookup - Vertical anchor for object overlays 
            /// [PropertyDefAlias]:[ValueListAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup }, ValueList = "M-Files.PdfProcessor.VerticalAlignments")]
            public static MFIdentifier OverlayVerticalAnchor = "M-Files.PdfProcessor.OverlayVerticalAnchor";
            /// <summary>
            /// Integer – Horizontal position for object overlay
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeInteger })]
            public static MFIdentifier OverlayHorizontalPosition = "M-Files.PdfProcessor.OverlayHorizontalPosition";
            /// <summary>
            /// Integer – Vertical position for object overlay
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeInteger })]
            public static MFIdentifier OverlayVerticalPosition = "M-Files.PdfProcessor.OverlayVerticalPosition";
            /// <summary>
            /// Integer – Clockwise rotation in degrees for object overlay
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeInteger })]
            public static MFIdentifier OverlayRotation = "M-Files.PdfProcessor.Rotation";
            /// <summary>
            /// Integer – Max length for object overlays
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeInteger })]
            public static MFIdentifier OverlayMaxLength = "M-Files.PdfProcessor.MaxLength";
            /// <summary>
            /// Integer – Wrap length for object overlays
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeInteger })]
            public static MFIdentifier OverlayWrapLength = "M-Files.PdfProcessor.WrapLength";
            /// <summary>
            /// Text – Reference tree for object overlay(s), i.e. 'Document.Customer.CustomerOrder.Name'
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText })]
            public static MFIdentifier OverlayReferenceTree = "M-Files.PdfProcessor.ReferenceTree";
            /// <summary>
            /// Integer – Opacity for object overlay
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeInteger })]
            public static MFIdentifier OverlayOpacity = "M-Files.PdfProcessor.Opacity";
            /// <summary>
            /// Integer or Floating Point - Print Page Width for 'ImageStamp' instruction
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeFloating, MFDataType.MFDatatypeInteger })]
            public static MFIdentifier PrintWidth = "M-Files.PdfProcessor.PrintWidth";
            /// <summary>
            /// Integer or Floating Point - Print Page Height for 'ImageStamp' instruction
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeFloating, MFDataType.MFDatatypeInteger })]
            public static MFIdentifier PrintHeight = "M-Files.PdfProcessor.PrintHeight";
            /// <summary>
            /// Link - Source digital certificate to overlay on a PDF in a rendition
            /// [PropertyDefAlias]:[ValueListAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup }, ValueList = (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument)]
            public static MFIdentifier InstructionDigitalCertificate = "M-Files.PdfProcessor.DigitalCertificate";
            /// <summary>
            /// Text - Configured digital signature password for a digital certificate
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText, MFDataType.MFDatatypeText })]
            public static MFIdentifier DigitalCertificatePassword = "M-Files.PdfProcessor.DigitalCertificatePassword";
            /// <summary>
            /// Text - Location of a digital certificate to configure on a document
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText, MFDataType.MFDatatypeText })]
            public static MFIdentifier DigitalCertificateLocation = "M-Files.PdfProcessor.DigitalCertificateLocation";
            /// <summary>
            /// Text - Reason to configure a digital certificate as a Rectangle
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText, MFDataType.MFDatatypeText })]
            public static MFIdentifier DigitalCertificateReason = "M-Files.PdfProcessor.DigitalCertificateReason";
            /// <summary>
            /// Lookup PropertyDef indicating property to merge on when used within a Report Instruction
            /// </summary>
            [MFPropertyDef(Required = false)]
            public static MFIdentifier MergeReportMergeProperty = "M-Files.PdfProcessor.MergeProperty";
            /// <summary>
            /// DEPRECATED: DOCX and XLSX are no longer supported.
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeLookup }, ValueList = (int)MFBuiltInValueList.MFBuiltInValueListClasses)]
            public static MFIdentifier OutputClass = "M-Files.PdfProcessor.OutputClass";
            /// <summary>
            /// Reference to rendition instruction which generated the report
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeLookup }, ValueList = PDFProcessor.ObjTypes.PDFProcessingInstructionAlias)]
            public static MFIdentifier ReportObjectGeneratedBy = "M-Files.PdfProcessor.GeneratedBy";
            /// <summary>
            /// DEPRECATED: XML processing depth is now a hardcoded optimized value. This property is not used in Validator 3+ and is obsolete.
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeInteger })]
            public static MFIdentifier XMLDepthDirect = "M-Files.PdfProcessor.XMLDepthDirect";
            /// <summary>
            /// DEPRECATED: XML processing depth is now a hardcoded optimized value. This property is not used in Validator 3+ and is obsolete.
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeInteger })]
            public static MFIdentifier XMLDepthIndirect = "M-Files.PdfProcessor.XMLDepthIndirect";
            /// <summary>
            /// DEPRECATED: XML processing depth is now a hardcoded optimized value. This property is not used in Validator 3+ and is obsolete.
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText, MFDataType.MFDatatypeText })]
            public static MFIdentifier XMLWhitelistDirect = "M-Files.PdfProcessor.XMLWhitelistDirect";
            /// <summary>
            /// DEPRECATED: XML processing depth is now a hardcoded optimized value. This property is not used in Validator 3+ and is obsolete.
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText, MFDataType.MFDatatypeText })]
            public static MFIdentifier XMLBlacklistDirect = "M-Files.PdfProcessor.XMLBlacklistDirect";
            /// <summary>
            /// DEPRECATED: XML processing depth is now a hardcoded optimized value. This property is not used in Validator 3+ and is obsolete.
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText, MFDataType.MFDatatypeText })]
            public static MFIdentifier XMLWhitelistIndirect = "M-Files.PdfProcessor.XMLWhitelistIndirect";
            /// <summary>
            /// DEPRECATED: XML processing depth is now a hardcoded optimized value. This property is not used in Validator 3+ and is obsolete.
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText, MFDataType.MFDatatypeText })]
            public static MFIdentifier XMLBlacklistIndirect = "M-Files.PdfProcessor.XMLBlacklistIndirect";
            /// <summary>
            /// Boolean - Report Instruction Store In Vault
            /// [PropertyDefAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeBoolean })]
            public static MFIdentifier StoreIntoVault = "M-Files.PdfProcessor.StoreIntoVault";
            /// <summary>
            /// MultiLookup Pointing to Report Instructions
            /// [PropertyDefAlias]:[ValueListAlias]:[Required]
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup })]
            public static MFIdentifier SupportReport = "M-Files.PdfProcessor.SupportingInstructions";
            /// <summary>
            /// Set PDF Header/Footer outline level for generated PDF documents
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeInteger })]
            public static MFIdentifier PdfHeaderOutlineLevel = "M-Files.PdfProcessor.HeaderOutlineLevel";
            /// <summary>
            /// Aspose specific - set outline level for assembled PDF document. 
            /// All bookmarks in input PDF documents will be outlined with level,
            /// which is next to the level, specified in this attribute.
            /// e.g 2 for document with outline level 1.1.1 will be 1.1.2.
            /// When reading PDF document via Aspose bookmark outline for it is taken and used  
            /// Therefore if we need pdf documents one after another - we should set levels
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeInteger })]
            public static MFIdentifier PdfBookmarkOutlineLevel = "M-Files.PdfProcessor.BookmarkOutlineLevel";
            /// <summary>
            /// Controls whether or not comments in office documents should be displayed in PDF renditions
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeBoolean })]
            public static MFIdentifier PdfRenderComments = "M-Files.PdfProcessor.RenderComments";
            /// <summary>
            /// Controls whether or not document revisions (edits) in office documents should be displayed in PDF renditions
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeBoolean })]
            public static MFIdentifier PdfRenderEdits = "M-Files.PdfProcessor.RenderEdits";
            /// <summary>
            /// Determines how markup for revisions (edits) wit office documents is displayed when generating PDF renditions
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeLookup }, ValueList = "M-Files.PdfProcessor.MarkupDisplay")]
            public static MFIdentifier MarkupDisplay = "M-Files.PdfProcessor.MarkupDisplay";
            /// <summary>
            /// Set title information for PDF renditions
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText, MFDataType.MFDatatypeText })]
            public static MFIdentifier PdfMetaTitle = "M-Files.PdfProcessor.PdfMetaTitle";

            /// <summary>
            /// Set author information for PDF renditions
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText, MFDataType.MFDatatypeText })]
            public static MFIdentifier PdfMetaAuthor = "M-Files.PdfProcessor.PdfMetaAuthor";

            /// <summary>
            /// Set subject information for PDF renditions
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText, MFDataType.MFDatatypeText })]
            public static MFIdentifier PdfMetaSubject = "M-Files.PdfProcessor.PdfMetaSubject";

            /// <summary>
            /// Set keywords information for PDF renditions
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText, MFDataType.MFDatatypeText })]
            public static MFIdentifier PdfMetaKeywords = "M-Files.PdfProcessor.PdfMetaKeywords";

            /// <summary>
            /// Set custom property 1 information for PDF renditions
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText, MFDataType.MFDatatypeText })]
            public static MFIdentifier PdfMetaCustom1 = "M-Files.PdfProcessor.PdfMetaCustom1";

            /// <summary>
            /// Set custom property 2 information for PDF renditions
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText, MFDataType.MFDatatypeText })]
            public static MFIdentifier PdfMetaCustom2 = "M-Files.PdfProcessor.PdfMetaCustom2";

            /// <summary>
            /// Set custom property 3 information for PDF renditions
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText, MFDataType.MFDatatypeText })]
            public static MFIdentifier PdfMetaCustom3 = "M-Files.PdfProcessor.PdfMetaCustom3";
            /// <summary>
            /// Control custom rendition retrieval via CyviRel.PDFProcessor.ListCustomRenditions
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText, MFDataType.MFDatatypeText })]
            public static MFIdentifier CustomRenditionKey = "M-Files.PdfProcessor.CustomRenditionKey";
            /// <summary>
            /// Control resulting PDF format
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeLookup })]
            public static MFIdentifier PdfVersion = "M-Files.PdfProcessor.PDFVersion";
            /// <summary>
            /// Controls user restrictions on saved PDF documents
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiSelectLookup })]
            public static MFIdentifier PdfRestrictions = "M-Files.PdfProcessor.Privileges";
            /// <summary>
            /// Controls whether or not a FastWebView (aka Linearization) should be applied to the PDF document
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeBoolean })]
            public static MFIdentifier PdfFastWebView = "M-Files.PdfProcessor.FastWebView";
            /// <summary>
            /// Control how the PDF document will be displayed when opened
            /// See possible values for PDFOpenFit
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeLookup })]
            public static MFIdentifier PdfOpenFit = "M-Files.PdfProcessor.OpenFit";
            /// <summary>
            /// Controls the zoom setting for the PDF document when opening
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeInteger, MFDataType.MFDatatypeBoolean })]
            public static MFIdentifier PdfOpenZoom = "M-Files.PdfProcessor.OpenZoom";
            /// <summary>
            /// Controls which page will be displayed when opening the PDF document
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeInteger, MFDataType.MFDatatypeBoolean })]
            public static MFIdentifier PdfOpenToPage = "M-Files.PdfProcessor.OpenToPage";
            /// <summary>
            /// A lookup to control where you want to save the PDF - options are 'Source' and 'External'.
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeLookup })]
            public static MFIdentifier PdfCreateInto = "M-Files.PdfProcessor.CreateInto";
            /// <summary>
            /// A boolean to control if we should delete any concatenation files (files that are under 1kb in size that are not the first file in the rendition.
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeBoolean })]
            public static MFIdentifier PdfFileConcatenation = "M-Files.PdfProcessor.FileConcatenation";
        }

        /// <summary>
        /// Lookup - Create into
        /// </summary>
        [MFValueList(Required = false, RefMember = nameof(Alias))]
        public static class PDFCreateInto
        {
            /// <summary>
            /// The value list alias reads the same as the Properties.PdfCreateInto property alias.
            /// They name two separate vault entities, so renaming one does not rename the other.
            /// </summary>
            public const string Alias = "M-Files.PdfProcessor.CreateInto";
            [MFValueListItem]
            public static MFIdentifier Source = "{3FBE5593-0D4F-4E1C-A05A-B6E607C52F71}";
            [MFValueListItem]
            public static MFIdentifier External = "{681A1880-BC30-48B3-8E1F-BAF82D7A15C4}";
        }

        /// <summary>
        /// Lookup - PDF user restrictions
        /// </summary>
        [MFValueList(RefMember = nameof(Alias))]
        public static class PDFRestrictions
        {
            /// <summary>
            /// The alias is a GUID rather than a readable name. It must match the vault's value
            /// list exactly, and this list is not marked Required = false.
            /// </summary>
            public const string Alias = "{62C3FDD1-2A06-4AB5-8601-7E70F3073DB8}";
            [MFValueListItem]
            public static MFIdentifier RestrictAll = "{2E37B7E7-07B6-428E-9E41-3E15303E7F98}";
            [MFValueListItem]
            public static MFIdentifier RestrictAssembly = "{458E1D8C-1BB7-4E4C-A92A-359A7C5A2265}";
            [MFValueListItem]
            public static MFIdentifier RestrictCopy = "{97823F92-DE2C-4C77-9C73-EA00D5519403}";
            [MFValueListItem]
            public static MFIdentifier RestrictPrinting = "{7400CF73-BAAD-4724-BF1D-CD8B829DB6CE}";
            /// <summary>
            /// This item carries MFSkip instead of MFValueListItem, so the vault configuration
            /// leaves it out of the value list mapping. It is not checked when the configuration
            /// loads, and nothing here resolves it to a vault ID.
            /// </summary>
            [MFSkip]
            public static MFIdentifier RestrictFillIn = "{A62AD5E5-D787-4021-9E96-63CE00AB5D49}";
            [MFValueListItem]
            public static MFIdentifier RestrictAnnotations = "{ADE19793-0ED6-4259-8574-69F103B61230}";
            [MFValueListItem]
            public static MFIdentifier RestrictModification = "{1AE13D79-011D-4830-AF29-20FEB5C27985}";
            [MFValueListItem]
            public static MFIdentifier RestrictHiResPrint = "{B5ABE36A-F1B4-41EA-8316-7471E291F790}";
            /// <summary>
            /// Default value
            /// </summary>
            [MFValueListItem]
            public static MFIdentifier RestrictScreenReaders = "{2C1605BB-96C3-40F2-951A-5560EE721055}";
        }

        /// <summary>
        /// Lookup - PDF version
        /// </summary>
        [MFValueList(RefMember = nameof(Alias))]
        public static class PDFVersions
        {
            public const string Alias = "{6757BE23-DF3F-4DF1-9A05-C08EA6DCC344}";
            /// <summary>
            /// Each member name must keep pairing with the same GUID. Swapping GUIDs between
            /// members would silently change which output format a stored choice selects.
            /// </summary>
            [MFValueListItem]
            public static MFIdentifier A1a = "{FBEC379F-8B21-4A7A-BF17-3EC90079C857}";
            [MFValueListItem]
            public static MFIdentifier A1b = "{949480E0-AB9C-4A36-85A5-E9AA7D99D7CC}";
            [MFValueListItem]
            public static MFIdentifier A2a = "{23105ADB-4244-416B-AAEB-7777B0C69F7D}";
            [MFValueListItem]
            public static MFIdentifier A2b = "{E87DE9F3-858D-4150-B764-72B8B4F89F49}";
            [MFValueListItem]
            public static MFIdentifier A3a = "{06AD386E-E179-4700-9FC1-F9B08B95F7AA}";
            [MFValueListItem]
            public static MFIdentifier A3b = "{215A7BB8-EE73-4845-B9D9-5E274D96CCBA}";
            /// <summary>
            /// V13 to V17 and the A and X entries are separate list items, each with its own GUID.
            /// V17 is marked as the default below.
            /// </summary>
            [MFValueListItem]
            public static MFIdentifier V13 = "{F63A23D5-12BC-4361-A3E5-6DC72624FF9B}";
            [MFValueListItem]
            public static MFIdentifier V14 = "{8FA55672-A7BE-434D-A802-AD9FB5070FF5}";
            [MFValueListItem]
            public static MFIdentifier V15 = "{C2868D73-C7F2-41A4-ABAC-1676613D2F87}";
            [MFValueListItem]
            public static MFIdentifier V16 = "{A4BD9381-E413-48AC-A92F-112FE8DE8387}";

            /// <summary>
            /// Default value
            /// </summary>
            [MFValueListItem]
            public static MFIdentifier V17 = "{B3A16180-9801-43A9-94C7-2E6C8252764E}";
            /// <summary>
            /// The X entries follow the same rule as the rest: the GUID, not the member name, ties
            /// the item to the vault.
            /// </summary>
            [MFValueListItem]
            public static MFIdentifier X1a = "{1937B030-D7C7-4C88-B39A-9272BD7FAD0E}";
            [MFValueListItem]
            public static MFIdentifier X3 = "{C8D99DD3-02D3-4D09-A69E-73E5E328DC0A}";
        }

        /// <summary>
        /// Lookup - PDF status
        /// </summary>
        [MFValueList(RefMember = nameof(Alias))]
        public static class PDFStatus
        {
            /// <summary>
            /// Unlike the other lists, Alias here is a static MFIdentifier, not a const string. It
            /// cannot be used as an attribute argument, which is why Properties.PDFStatus repeats
            /// the alias text instead of referring to this member. Keep the two strings identical.
            /// </summary>
            public static MFIdentifier Alias = "M-Files.PdfProcessor.Status";
            /// <summary>
            /// The default value.
            /// </summary>
            [MFValueListItem]
            public static MFIdentifier Pending = "{DBF30420-F631-42C6-9AF0-78510D859AE1}";
            /// <summary>
            /// Status items are matched by GUID. Pending is the documented default, and the others
            /// follow it here only in declaration order.
            /// </summary>
            [MFValueListItem]
            public static MFIdentifier Processing = "{135F6184-2D49-4003-B152-6D620C7AA472}";
            [MFValueListItem]
            public static MFIdentifier Failed = "{7A1138ED-46CB-447F-BE7E-9B56B18E959C}";
            [MFValueListItem]
            public static MFIdentifier Succeeded = "{4C93B498-CBD1-4606-A32F-599F0D37A225}";
            [MFValueListItem]
            public static MFIdentifier Completed = "{D45D25DF-8120-42DD-A789-BE11296F387A}";
        }

        /// <summary>
        /// Extensions that are supported by Aspose for document conversion
        /// </summary>
        public static class SupportedFileExtensions
        {
            /// <summary>
            /// Extensions are stored in lower case and without a leading dot. Anything compared
            /// against these arrays needs the same form, for example "docx" rather than ".DOCX".
            /// The readonly modifier fixes only the array reference, not its contents.
            /// </summary>
            public static readonly string[] WordDocuments = new[] {
                "doc",
                "docx",
                "mht",
                "mhtml",
                "odt",
                "txt",
                "rtf",
                "xml",
                "xslt"
            };
            /// <summary>
            /// Same rule: lower case, with no dot.
            /// </summary>
            public static readonly string[] ExcelDocuments = new[] {
                "ods",
                "xls",
                "xlsx",
                "xlsm"
            };
            /// <summary>
            /// Both "jpg" and "jpeg", and both "tif" and "tiff", are listed, because the extension
            /// is matched as text rather than by file type.
            /// </summary>
            public static readonly string[] ImageDocuments = new[]
            {
                "png",
                "jpg",
                "jpeg",
                "tif",
                "tiff",
                "bmp",
                "gif"
            };
            /// <summary>
            /// Same rule: lower case, with no dot.
            /// </summary>
            public static readonly string[] DiagramDocuments = new[]
            {
                "vsd",
                "vsdx"
            };
            /// <summary>
            /// Same rule: lower case, with no dot.
            /// </summary>
            public static readonly string[] SlideshowDocuments = new[]
{
                "odp",
                "ppt",
                "pptx"
            };
            /// <summary>
            /// Same rule: lower case, with no dot.
            /// </summary>
            public static readonly string[] EmailDocuments = new[] {
                "eml",
                "emlx",
                "msg"
            };
        }
        /// <summary>
        /// Embedded fonts that are supported by the Aspose for displaying text.
        /// </summary>
        public static class SupportedAsposeFonts
        {
            /// <summary>
            /// Font names are lower case and hyphenated, and a requested font is expected to match
            /// one of these strings. The array contents can still be changed at run time.
            /// </summary>
            public static readonly string[] AsposeFonts = new[] {
                "courier",
                "courier-bold",
                "courier-boldoblique",
                "courier-oblique",
                "helvetica",
                "helvetica-bold",
                "helvetica-boldoblique",
                "helvetica-oblique",
                "symbol",
                "times-bold",
                "times-bolditalic",
                "times-italic",
                "times-roman",
                "zapfdingbats"
            };
        }

        /// <summary>
        /// Lookup property to control how markup is displayed in generated PDF renditions
        /// </summary>
        [MFValueList(Required = false, RefMember = nameof(Alias))]
        public static class MarkupDisplay
        {
            /// <summary>
            /// The list and all of its items are optional, so a vault without them still passes
            /// configuration. Code reading these members must allow for them not being resolved.
            /// </summary>
            public static MFIdentifier Alias = "M-Files.PdfProcessor.MarkupDisplay";
            /// <summary>
            /// Item identifiers are GUIDs, so renaming the item in the vault does not break the
            /// mapping.
            /// </summary>
            [MFValueListItem(Required = false)]
            public static MFIdentifier NoMarkup = "{1AEFCE16-4D48-45CF-9923-D749B0D53B9A}";
            [MFValueListItem(Required = false)]
            public static MFIdentifier SimpleMarkup = "{4ADEC979-115D-4FC8-9A47-167DD8113C5D}";
            [MFValueListItem(Required = false)]
            public static MFIdentifier AllMarkup = "{27C70D1C-10EB-4F7D-A74D-3427876A09BC}";

            /// <summary>
            /// Default value. This was the default behaviour in version 3
            /// </summary>
            [MFValueListItem(Required = false)]
            public static MFIdentifier Original = "{03C552B8-729E-4E3B-BBCF-ACE85DE2D7CB}";
        }

        /// <summary>
        /// Event handler method identifiers
        /// </summary>
        [MFSkip]
        public static class EventHandlers
        {
            /// <summary>
            /// Before commit event handle for PDF Processor.
            /// </summary>
            public const string CommitActivities = "PDFProcessor.CommitActivities";
            /// <summary>
            /// Generate Rendition user defined event aka PDF Rendition Request
            /// </summary>
            public const string GenerateRendition = "PDFProcessor.GenerateRendition";
            /// <summary>
            /// List renditions
            /// </summary>
            public const string ListCustomRenditions = "PDFProcessor.ListCustomRenditions";
            /// <summary>
            /// Generate File report from Instruction Property
            /// </summary>
            public const string GenerateReport = "PDFProcessor.GenerateReport";
            /// <summary>
            /// Create a combination rendition from multiple objects
            /// </summary>
            public const string CreateRendition = "ComboRendition.CreateRendition";
            /// <summary>
            /// Retrieve all the renditions associated to this user
            /// </summary>
            public const string ListRenditions = "ComboRendition.ListRenditions";
            /// <summary>
            /// Generate Barcode Image for ImageStamp function
            /// </summary>
            public const string GenerateBarcodeImage = "PDFProcessor.GenerateBarcodeImage";
            /// <summary>
            /// Handler to generate into a temporary file to pass to IIS
            /// </summary>
            public const string GenerateToTempFile = "PDFProcessor.GenerateToTempFile";
            /// <summary>
            /// Handler to concatenate temporary rendition files passed from external session
            /// </summary>
            public const string ConcatenateToTempFile = "PDFProcessor.ConcatenateToTempFile";
            /// <summary>
            /// Retry all pending targets
            /// </summary>
            public const string RetryPendingTargets = "PDFProcessor.RetryPendingTargets";
        }

        /// <summary>
        /// Exceptions
        /// </summary>
        public static class Exceptions
        {
            /// <summary>
            /// This is the message text reported when the obsolete XML depth settings are met. It
            /// tells the user the setting has no effect.
            /// </summary>
            public const string ObsoleteXmlDepth = "Is ignored. Processing depth is not set via module configuration, but instead exclusively via the properties of the rendition instruction object.";
        }

        /// <summary>
        /// Lookup - Horizontal Alignments
        /// </summary>
        [MFValueList(RefMember = nameof(Alias))]
        public static class HorizontalAlignments
        {
            /// <summary>
            /// Items here are const strings rather than MFIdentifier. They can be used in attribute
            /// arguments and switch labels, but they hold only the GUID text, not a resolved vault
            /// ID.
            /// </summary>
            public const string Alias = "M-Files.PdfProcessor.HorizontalAlignments";
            [MFValueListItem]
            public const string Left = "{411B92AD-D685-40BE-9A27-8FD479A8971E}";
            [MFValueListItem]
            public const string Center = "{C3B85110-ECCC-4433-8F3E-EABDC0F50E85}";
            /// <summary>
            /// Default value
            /// </summary>
            [MFValueListItem]
            public const string Right = "{F64EC76F-3C4B-46CD-BAA1-82F1E101AD5E}";
        }

        /// <summary>
        /// Lookup - Vertical Alignments
        /// </summary>
        [MFValueList(RefMember = nameof(Alias))]
        public static class VerticalAlignments
        {
            /// <summary>
            /// Same shape as HorizontalAlignments: the items are const GUID strings, and Top is the
            /// default.
            /// </summary>
            public const string Alias = "M-Files.PdfProcessor.VerticalAlignments";
            /// <summary>
            /// Default value
            /// </summary>
            [MFValueListItem]
            public const string Top = "{422096AC-0318-4999-A0B1-D2C409B48B4D}";
            [MFValueListItem]
            public const string Center = "{2EAD6BD6-71CB-4654-810D-095850B33518}";
            [MFValueListItem]
            public const string Bottom = "{B5D07804-DBBE-4A8C-ACE3-A884A3A4E12F}";
        }
        /// <summary>
        /// This class holds only the token used in PropertyCopy entries, kept separate from the
        /// vault identifiers.
        /// </summary>
        public static class PropertyCopy
        {
            /// <summary>
            /// This is the literal token for the third segment of the PropertyCopy format described
            /// on Properties.PropertyCopy. Matching expects exactly "Required".
            /// </summary>
            public const string Required = "Required";
        }
        /// <summary>
        /// Several constants share the same text: "id", "version", "guid" and "name". They are told
        /// apart only by the element they sit on, so they must not be used to look up attributes
        /// across mixed elements.
        /// </summary>
        public static class XmlAttributes
        {
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string ObjTypeID = "objtype-id";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string ObjTypeName = "objtype-name";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string ObjID = "obj-id";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string ObjVersion = "version";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string ObjGuid = "guid";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string ObjDisplayName = "display-name";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string BuiltInPropID = "id";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string BuiltInLookupID = "id";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string Id = "id";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string Ver = "ver";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string Deleted = "deleted";


            //vault properties
            /// <summary>
            /// Attribute in XML element
            /// </summary>

            public const string PropID = "prop-id";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string PropIndex = "index";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string ObjTypeAliases = "objtype-aliases";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string ClassAliases = "class-aliases";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string PropDefAliases = "prop-aliases";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string WorkflowAliases = "wf-aliases";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string StateAliases = "state-aliases";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string Count = "count";


            //file properties
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string FileId = "id";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string FileName = "name";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string FileExtension = "extension";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string FileVersion = "version";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string FileGuid = "guid";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string File = "File";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string Font = "FontName";

            //User
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string UserName = "username";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string Name = "name";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string Domain = "domain";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string FullName = "fullname";
            /// <summary>
            /// Attribute in XML element
            /// </summary>
            public const string Email = "email";
        }
        /// <summary>
        /// These element names must stay in step with whatever reads the generated XML. ImageTag
        /// alone carries a "Pdf:" prefix.
        /// </summary>
        public static class XmlTags
        {
            /// <summary>
            /// Tag in XML element
            /// </summary>
            public const string BuiltInPropertyTag = "prop";
            /// <summary>
            /// Tag in XML element
            /// </summary>
            public const string DirectReferenceObjectsTag = "direct-references";
            /// <summary>
            /// Tag in XML element
            /// </summary>
            public const string IndirectReferenceObjectsTag = "indirect-references";
            /// <summary>
            /// Tag in XML element
            /// </summary>
            public const string ObjectTag = "object";
            /// <summary>
            /// Tag in XML element
            /// </summary>
            public const string PropertyReferencesTag = "property-reference";
            /// <summary>
            /// Tag in XML element
            /// </summary>
            public const string FilesTag = "files";
            /// <summary>
            /// Tag in XML element
            /// </summary>
            public const string FileTag = "file";
            /// <summary>
            /// Tag in XML element
            /// </summary>
            public const string MergePropertiesTag = "merge-property";
            /// <summary>
            /// Tag in XML element
            /// </summary>
            public const string MergeValueTag = "value";
            /// <summary>
            /// Tag in XML element
            /// </summary>
            public const string ImageTag = "Pdf:Image";
            /// <summary>
            /// Tag in XML element
            /// </summary>
            public const string RequestUser = "request-user";
        }
        #endregion
    }
}
