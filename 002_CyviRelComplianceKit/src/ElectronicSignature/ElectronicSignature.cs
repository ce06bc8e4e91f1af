/*
 * Declares the electronic signature object type, its three classes and the properties recorded on
 * a signature, as const alias strings with configuration attributes. The classes are optional and
 * bound to the signature object type through ObjType.Signature. Every property except Signatures
 * is bound the same way. Each property states its data type and whether it is required, and the
 * user and state lookups also name the built-in value list they draw from.
 */
namespace CyviRel.ComplianceKit.ElectronicSignature
{
    using CyviRel.VAF.Configuration;

    using CyviRelAPI;

    public static class ElectronicSignature
    {
        public static class Class
        {
            [MFClass(Required = false, ObjectType = ObjType.Signature)]
            public const string Empty = "M-Files.QMS.Signature.Class.Empty";

            [MFClass(Required = false, ObjectType = ObjType.Signature)]
            public const string Executed = "M-Files.QMS.Signature.Class.Executed";

            [MFClass(Required = false, ObjectType = ObjType.Signature)]
            public const string Invalidated = "M-Files.QMS.Signature.Class.Invalidated";
        }

        public static class ObjType
        {
            [MFObjType]
            public const string Signature = "M-Files.QMS.Signature.ObjectType";
        }

        public static class Property
        {
            /// <summary>
            /// Being multi-select, a single value of this property can list several signatures.
            /// </summary>
            [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeMultiSelectLookup })]
            public const string Signatures = "M-Files.QMS.Signatures";

            [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeText }, ObjectType = ObjType.Signature)]
            public const string Identifier = "M-Files.QMS.Signature.Identifier";

            /// <summary>
            /// Signer and AssignedTo both look up the built-in users list. The AssignedTo alias
            /// ends in .User rather than .AssignedTo, and Signer is separate from the Signer.Name
            /// and Signer.Account text properties below.
            /// </summary>
            [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeLookup }, ValueList = MFBuiltInValueList.MFBuiltInValueListUsers, ObjectType = ObjType.Signature)]
            public const string Signer = "M-Files.QMS.Signature.Signer";

            [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeLookup }, ValueList = MFBuiltInValueList.MFBuiltInValueListUsers, ObjectType = ObjType.Signature)]
            public const string AssignedTo = "M-Files.QMS.Signature.User";

            /// <summary>
            /// Reason is single-line text while Meaning is multi-line. Together with Identifier,
            /// Signer and AssignedTo they are the five required properties, and every property
            /// after Meaning is optional.
            /// </summary>
            [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeText }, ObjectType = ObjType.Signature)]
            public const string Reason = "M-Files.QMS.Signature.Reason";

            [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText }, ObjectType = ObjType.Signature)]
            public const string Meaning = "M-Files.QMS.Signature.Meaning";

            /// <summary>
            /// Name and Account keep the signer's name and account as plain text alongside the
            /// Signer lookup.
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeText }, ObjectType = ObjType.Signature)]
            public const string Name = "M-Files.QMS.Signature.Signer.Name";

            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeText }, ObjectType = ObjType.Signature)]
            public const string Account = "M-Files.QMS.Signature.Signer.Account";

            // Time stamp is in string representation
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeText }, ObjectType = ObjType.Signature)]
            public const string LocalTimestampText = "M-Files.QMS.Signature.LocalTimestampText";

            /// <summary>
            /// UTC time is declared both as text here and as a timestamp value in UTCTimestamp,
            /// while local time exists only as text. Date holds a date without a time part.
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeText }, ObjectType = ObjType.Signature)]
            public const string UTCTimestampText = "M-Files.QMS.Signature.UTCTimestampText";

            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeTimestamp }, ObjectType = ObjType.Signature)]
            public const string UTCTimestamp = "M-Files.QMS.Signature.UTCTimestamp";

            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeDate }, ObjectType = ObjType.Signature)]
            public const string Date = "M-Files.QMS.Signature.Date";

            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiLineText }, ObjectType = ObjType.Signature)]
            public const string AdditionalInfo = "M-Files.QMS.Signature.AdditionalInfo";

            /// <summary>
            /// FromState and ToState look up the built-in states list and are optional, so a
            /// signature may carry no state transition at all.
            /// </summary>
            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeLookup }, ValueList = MFBuiltInValueList.MFBuiltInValueListStates, ObjectType = ObjType.Signature)]
            public const string FromState = "M-Files.QMS.Signature.FromState";

            [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeLookup }, ValueList = MFBuiltInValueList.MFBuiltInValueListStates, ObjectType = ObjType.Signature)]
            public const string ToState = "M-Files.QMS.Signature.ToState";
        }
    }
}
