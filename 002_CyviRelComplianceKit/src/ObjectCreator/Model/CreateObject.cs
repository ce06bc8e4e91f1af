/*
 * Holds the settings for creating one object: type, class, workflow and state, access control
 * list, and template and file options. It also holds lists saying which properties are copied,
 * cleared, added, dropped or set. Editor attributes link these lists, with
 * DefaultPropertyActionIsCopy deciding whether CopyProperties or the ClearProperties and
 * DropProperties pair is shown. The static upgrade method rewrites stored JSON in which
 * SetProperties or PostSetProperties entries still use an older Property/Value shape.
 * CreatePropertyValueSetter turns each such entry into PropertyValueSetter objects, and InferMode
 * decides whether the text is a literal of the property's data type or a dynamic value.
 */
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRel.VAF.Configuration.JsonEditor;
using CyviRel.VAF.Extensions;
using CyviRelAPI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace CyviRel.ComplianceKit.ObjectCreator.Model
{
    [DataContract]
    public class CreateObject
    {
        public enum FileCopyMode
        {
            Drop,
            Copy
        }

        public enum WorkflowMode
        {
            [JsonConfEditor(Label = "Defined or Empty")]
            DefinedOrEmpty,

            [JsonConfEditor(Label = "No Override")]
            NoOverride,

            [JsonConfEditor(Label = "Default or Empty")]
            DefaultOrEmpty
        }

        [DataMember(Order = 1), MFObjType(AllowEmpty = true), JsonConfEditor(HelpTextResourceId = "ObjectCreator_cCreateObject_pObjType", Label = "Object Type")]
        public MFIdentifier ObjType { get; set; }

        [DataMember(Order = 2), MFClass(AllowEmpty = true), MFSubstructureReference(HelpTextResourceId = "ObjectCreator_cCreateObject_pClass", FilterReferencePath = ".parent._children{.key == 'ObjType' }")]
        public MFIdentifier Class { get; set; }

        [DataMember(Order = 3), MFWorkflow(AllowEmpty = true), JsonConfEditor(HelpTextResourceId = "ObjectCreator_cCreateObject_pWorkflow")]
        public MFIdentifier Workflow { get; set; }

        [DataMember(Order = 4), MFState(AllowEmpty = true), MFSubstructureReference(HelpTextResourceId = "ObjectCreator_cCreateObject_pState", FilterReferencePath = ".parent._children{.key == 'Workflow' }")]
        public MFIdentifier State { get; set; }

        /// <summary>
        /// Nullable, so an absent setting stays distinct from any of the three WorkflowMode values.
        /// </summary>
        [DataMember(Order = 5), JsonConfEditor(HelpTextResourceId = "ObjectCreator_cCreateObject_pWorkflowSetting", Label = "Workflow Setting")]
        public WorkflowMode? WorkflowSetting { get; set;  }

        [DataMember(Order = 6), JsonConfEditor(TypeEditor = "MFNamedACLReference", HelpTextResourceId = "ObjectCreator_cCreateObject_pAcl", Label = "Named Access Control List"), MFNamedACL(AllowEmpty = true)]
        public MFIdentifier Acl { get; set; }

        [DataMember(Order = 6), JsonConfEditor(HelpTextResourceId = "ObjectCreator_cCreateObject_pEnableTemplateSelection", Label = "Enable Template Selection")]
        public bool EnableTemplateSelection { get; set; }

        [DataMember(Order = 7), JsonConfEditor(HelpTextResourceId = "ObjectCreator_cCreateObject_pSingleFile", Label = "Single File")]
        public bool? SingleFile { get; set; }

        [DataMember(Order = 8), JsonConfEditor(HelpTextResourceId = "ObjectCreator_cCreateObject_pDefaultPropertyActionIsCopy", Label = "Copy All Properties", IsRequired = true)]
        public bool? DefaultPropertyActionIsCopy { get; set; }

        [DataMember(Order = 9), MFPropertyDef(AllowEmpty = true, Required = false), JsonConfEditor(HelpTextResourceId = "ObjectCreator_cCreateObject_pCopyProperties", Label = "Copy Properties", Hidden = true, ShowWhen = ".parent._children{ .key == 'DefaultPropertyActionIsCopy' && .value == false }")]
        public List<MFIdentifier> CopyProperties { get; set; }

        [DataMember(Order = 10), MFPropertyDef(AllowEmpty = true, Required = false), JsonConfEditor(HelpTextResourceId = "ObjectCreator_cCreateObject_pClearProperties", Label = "Clear Properties", Hidden = true, ShowWhen = ".parent._children{ .key == 'DefaultPropertyActionIsCopy' && .value == true }")]
        public List<MFIdentifier> ClearProperties { get; set; }

        [DataMember(Order = 11), MFPropertyDef(AllowEmpty = true, Required = false), JsonConfEditor(HelpTextResourceId = "ObjectCreator_cCreateObject_pAddProperties", Label = "Add Properties")]
        public List<MFIdentifier> AddProperties { get; set; }

        [DataMember(Order = 12), MFPropertyDef(AllowEmpty = true, Required = false), JsonConfEditor(HelpTextResourceId = "ObjectCreator_cCreateObject_pDropProperties", Label = "Drop Properties", Hidden = true, ShowWhen = ".parent._children{ .key == 'DefaultPropertyActionIsCopy' && .value == true }")]
        public List<MFIdentifier> DropProperties { get; set; }

        [DataMember(Order = 13), JsonConfEditor(HelpTextResourceId = "ObjectCreator_cCreateObject_pSetProperties", Label = "Set Properties", ChildName = "Property Value")]
        public List<OCValueSetter> SetProperties { get; set; }

        /// <summary>
        /// Shown only when the node three levels up has the key CopyRules, and edited with the
        /// objectCreator_DefaultAndRules placeholder environment.
        /// </summary>
        [DataMember(Order = 14), JsonConfEditor(HelpTextResourceId = "ObjectCreator_cCreateObject_pPostSetProperties", Options = "{ \"environment\": \"objectCreator_DefaultAndRules\" }", Label = "Post Set Properties", Hidden = true, ShowWhen = ".parent.parent.parent{.key == 'CopyRules'}")]
        public List<OCValueSetter> PostSetProperties { get; set; }


        /// <summary>
        /// Any GUID or int string is literal whatever the type, so "42" is literal even for a text
        /// property. Otherwise booleans and doubles must parse, dates and times may hold only
        /// digits, '-', ':' and '.', and timestamps may also hold 'T', 'Z' and '+'. Everything else
        /// falls through to DynamicValue, as does every non-numeric value when the type is
        /// uninitialized.
        /// </summary>
        private static TypedValueSettingMode InferMode(MFDataType datatype, string value)
        {
            Guid guid;
            if (Guid.TryParse(value, out guid))
            {
                return TypedValueSettingMode.LiteralValue;
            }

            int intid;
            if (int.TryParse(value, out intid))
            {
                return TypedValueSettingMode.LiteralValue;
            }

            switch (datatype)
            {
                case MFDataType.MFDatatypeBoolean:
                    bool boolcast;
                    if (bool.TryParse(value, out boolcast))
                    {
                        return TypedValueSettingMode.LiteralValue;
                    }
                    break;

                case MFDataType.MFDatatypeFloating:
                    double doublecast;
                    if (double.TryParse(value, out doublecast))
                    {
                        return TypedValueSettingMode.LiteralValue;
                    }
                    break;

                case MFDataType.MFDatatypeDate:
                case MFDataType.MFDatatypeTime:
                    // The pattern ends in '*', so an empty string also counts as a literal date or
                    // time.
                    if (Regex.IsMatch(value, "^[-:\\.0-9]*$"))
                    {
                        return TypedValueSettingMode.LiteralValue;
                    }
                    break;

                case MFDataType.MFDatatypeTimestamp:
                    if (Regex.IsMatch(value, "^[-:\\.0-9TZ+]*$"))
                    {
                        return TypedValueSettingMode.LiteralValue;
                    }
                    break;
            }

            return TypedValueSettingMode.DynamicValue;
        }

        /// <summary>
        /// The data type is read only when a vault is given and the identifier resolves in it;
        /// otherwise it stays MFDatatypeUninitialized, and a literal then keeps the raw string
        /// through the default branch.
        /// </summary>
        private static PropertyValueSetter CreatePropertyValueSetter(string prop, string value, Vault vault)
        {
            var propertyId = (MFIdentifier)prop;
            var datatype = MFDataType.MFDatatypeUninitialized;

            // The resolve check comes first so that GetPropertyDef is only asked for an identifier
            // the vault knows.
            if (vault != null && propertyId.ResolveP(vault).IsResolved)
            {
                var pd = vault.PropertyDefOperations.GetPropertyDef((int)propertyId);
                if (pd != null)
                {
                    datatype = pd.DataType;
                }
            }

            var mode = InferMode(datatype, value);

            var setter = new TypedValueSetter()
            {
                Mode = mode
            };

            if (mode == TypedValueSettingMode.LiteralValue)
            {
                setter.TypedValue = new TypedValueJA();
                setter.TypedValue.DataType = datatype;

                switch (datatype)
                {
                    case MFDataType.MFDatatypeBoolean:
                        int boolint;
                        // Numeric text is read as zero or non-zero, so "0" gives false and "5"
                        // gives true; other text such as "True" goes through Convert.ToBoolean.
                        setter.TypedValue.Value = int.TryParse(value, out boolint) ? boolint != 0 : Convert.ToBoolean(value);
                        break;
                    case MFDataType.MFDatatypeFloating:
                        setter.TypedValue.Value = Convert.ToDouble(value);
                        break;
                    case MFDataType.MFDatatypeTimestamp:
                        // A literal timestamp reaches this point either as a number or as ISO-like
                        // text. Only the numeric form, e.g. "44197.5", parses and becomes a
                        // DateTime; text such as "2021-01-01T10:00:00Z" is stored unchanged.
                        if (Double.TryParse(value, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out double oadate))
                        {
                            // we know this value was generated using OADate in C#
                            // the input value is in UTC time, so we need to interpret that as UTC
                            // when we create the already local-time-converted DateTime from it

                            var dateTime = DateTime.FromOADate(oadate).ToLocalTime();
                            setter.TypedValue.Value = dateTime;
                        }
                        else
                        {
                            setter.TypedValue.Value = value;
                        }
                        break;
                    default:
                        // Dates, times and types without their own case keep the text exactly as
                        // given.
                        setter.TypedValue.Value = value;
                        break;
                }

                return new PropertyValueSetter()
                {
                    Property = (MFIdentifier)prop,
                    Value = setter
                };
            }

            // The dynamic branch keeps the text as DynamicValue with no TypedValue. InferMode runs
            // again on the same inputs, so the mode is DynamicValue once more.
            return new PropertyValueSetter()
            {
                Property = (MFIdentifier)prop,
                Value = new TypedValueSetter()
                {
                    Mode = InferMode(datatype, value),
                    DynamicValue = value
                }
            };
        }


        /// <summary>
        /// Returns true when at least one list was rewritten; a rule token without a Create object
        /// changes nothing. Entries that deserialize as PropertyValueSetter are cloned in place,
        /// and entries that fail are treated as the older form and expanded. A list whose entries
        /// all deserialize is left as it was, because pvsList stays empty.
        /// </summary>
        public static bool UpgradePropertySetToPropertyValueSetter(JToken ruleToken, Vault vault)
        {
            bool updated = false;
            var setPropertyTypes = new string[] { nameof(SetProperties), nameof(PostSetProperties) };
            foreach (var setPropertyType in setPropertyTypes)
            {
                // Both collections are rebuilt for each list name, so a change to SetProperties
                // never leaks into PostSetProperties.
                List<PropertyValueSetter> pvsList = new List<PropertyValueSetter>();
                var newItems = new JArray();
                var createToken = ruleToken.SelectToken("$.Create");
                if (createToken != null)
                {
                    foreach (var item in createToken.SelectTokens($"$.{setPropertyType}[*]"))
                    {
                        bool isPvs = true;
                        try
                        {
                            // The result is discarded; the call only tests the entry's shape, and
                            // any exception marks it as the older form.
                            item.ToObject<PropertyValueSetter>();
                        }
                        catch(Exception)
                        {
                            isPvs = false;
                        }

                        if (isPvs)
                        {
                            newItems.Add(item.DeepClone());
                        }

                        if (!isPvs)
                        {
                            // An array value fans out into one setter per element on the same
                            // property, so Value ["a","b"] yields two entries where the old one
                            // stood.
                            if (item["Value"].Type == JTokenType.Array)
                            {
                                foreach (JToken value in (JArray)item["Value"])
                                {
                                    var stringValue = (string)value;
                                    var convertedPvs = CreatePropertyValueSetter((string)item["Property"], stringValue, vault);

                                    if (convertedPvs != null)
                                    {
                                        pvsList.Add(convertedPvs);
                                        newItems.Add(JToken.FromObject(convertedPvs));
                                    }
                                }
                            }
                            else
                            {
                                // A single value converts into exactly one setter, placed where
                                // the old entry stood.
                                var convertedPvs = CreatePropertyValueSetter((string)item["Property"], (string)item["Value"], vault);
                                if (convertedPvs != null)
                                {
                                    pvsList.Add(convertedPvs);
                                    newItems.Add(JToken.FromObject(convertedPvs));
                                }
                            }
                        }
                    }

                    if (pvsList.Any())
                    {
                        // The whole list is replaced by the converted entries together with the
                        // entries that were already current, in their original order.
                        createToken[setPropertyType] = newItems;
                    }
                }

                if (pvsList.Any())
                {
                    updated = true;
                }
            }

            return updated;
        }

        public CreateObject()
        {
            this.EnableTemplateSelection = false;
        }
    }
}
