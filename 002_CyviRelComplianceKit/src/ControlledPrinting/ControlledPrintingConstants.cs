/*
 * Declares the vault aliases the controlled printing feature works against: classes, an object
 * type, property definitions, a tracking workflow and its states. Each static MFIdentifier starts
 * as an alias string. Its attribute marks which kind of vault structure it must resolve to and,
 * for properties, which data types or value list are expected.
 */
using CyviRel.VAF.Configuration;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.ControlledPrinting
{
    public static class ControlledPrintingConstants
    {
        public static class Classes
        {
            [MFClass]
            public static MFIdentifier DocumentTrackingItem = "M-Files.ComplianceKit.DocumentTrackingItem";
            [MFClass]
            public static MFIdentifier PrintoutItem = "M-Files.ControlledPrinting.PrintoutItem";
        }

        public static class ObjectTypes
        {
            /// <summary>
            /// The same alias text names the DocumentTrackingItem class above and, through this
            /// constant, the object type below.
            /// </summary>
            public const string DocumentTrackingItemStr = "M-Files.ComplianceKit.DocumentTrackingItem";

            [MFObjType]
            public static MFIdentifier DocumentTrackingItem = ObjectTypes.DocumentTrackingItemStr;
        }

        public static class Properties
        {
            [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeLookup })]
            public static MFIdentifier CreatedFrom = "M-Files.ControlledPrinting.Original";

            [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeLookup })]
            public static MFIdentifier CreatedFromSpecificVersion = "M-Files.ControlledPrinting.OriginalVersionSpecific";

            /// <summary>
            /// These two properties accept single- or multi-select lookups, so code reading them
            /// must handle either data type.
            /// </summary>
            [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup })]
            public static MFIdentifier PdfProcessingInstruction = "M-Files.PdfProcessor.RenditionInstructions";
            [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup })]
            public static MFIdentifier States = "M-Files.PdfProcessor.RenditionInstructionStates";
            /// <summary>
            /// Declared to need a multi-select lookup based on the built-in user groups list, not
            /// only a matching data type.
            /// </summary>
            [MFPropertyDef(ValueList = MFBuiltInValueList.MFBuiltInValueListUserGroups, Datatypes = new[] { MFDataType.MFDatatypeMultiSelectLookup })]
            public static MFIdentifier AuthorizedUsers = "M-Files.UserSynchronization.UserGroups";

            /// <summary>
            /// The text properties below hold single-line values, except ReasonForPrint, which is
            /// multi-line text.
            /// </summary>
            [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeText })]
            public static MFIdentifier TrackingItemTitle = "M-Files.ControlledPrinting.DocumentTrackingItemTitle";
            [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeText })]
            public static MFIdentifier TrackingNumber = "M-Files.ControlledPrinting.TrackingNumber";
            [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeMultiLineText })]
            public static MFIdentifier ReasonForPrint = "M-Files.ControlledPrinting.ReasonForPrint";
            [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeText })]
            public static MFIdentifier PrintRuleName = "M-Files.ControlledPrinting.PrintRuleName";
            [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeText })]
            public static MFIdentifier PrintRuleDisplayName = "M-Files.ControlledPrinting.PrintRuleDisplayName";
            /// <summary>
            /// Its alias differs from that of the DocumentTrackingItem class and object type, and
            /// it is declared as a multi-select lookup.
            /// </summary>
            [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeMultiSelectLookup })]
            public static MFIdentifier DocumentTrackingItem = ("M-Files.ControlledPrinting.DocumentTrackingItem");
        }

        public static class Workflows
        {
            [MFWorkflow]
            public static MFIdentifier ControlledPrintTracking = "M-Files.ComplianceKit.ControlledPrintTracking";
        }

        /// <summary>
        /// States of the ControlledPrintTracking workflow; each alias begins with that workflow's
        /// alias.
        /// </summary>
        public static class States
        {
            [MFState]
            public static MFIdentifier AvailableForPrinting = "M-Files.ComplianceKit.ControlledPrintTracking.AvailableForPrinting";

            [MFState]
            public static MFIdentifier Printed = "M-Files.ComplianceKit.ControlledPrintTracking.Printed";

            [MFState]
            public static MFIdentifier PrintFailed = "M-Files.ComplianceKit.ControlledPrintTracking.PrintFailed";
        }
    }
}
