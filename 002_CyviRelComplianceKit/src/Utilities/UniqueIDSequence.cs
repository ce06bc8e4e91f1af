/*
 * Issues per-sequence counters kept in the vault's named value storage, and moves older stored
 * counters into a keyed layout. In that layout each counter sits under a numeric string key, and
 * the "sequence_identifiers" entry holds a JSON map from each key to its sequence name. GetNextID
 * builds the sequence name from SequenceIdentifier and the object's sequencing property values. It
 * maps that name to a key through the static sequenceKeyTable cache, increments or starts the
 * counter, and writes it with a conditional update. The new value is then left-padded with Mask.
 * Cache reads and writes that go through GetNextID and ReadExistingSequenceKeys hold a lock on
 * sequenceKeyTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using MFaw = CyviRelAPI;
using VAF = CyviRel.VAF;
using VAFC = CyviRel.VAF.Common;
using VAFCF = CyviRel.VAF.Configuration;
using VAFCFA = CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using CyviRel.VAF.Common;
using static CyviRel.ComplianceKit.VersionControl.VersionControl;
using CyviRel.ComplianceKit.VersionControl;
using CyviRel.ComplianceKit.Resources;
using CyviRel.ComplianceKit.Common;

namespace CyviRel.ComplianceKit.Utilities
{
    [DataContract(Namespace = "")]
    [CyviRel.VAF.Configuration.JsonConfEditor(NameMember = "SequenceIdentifier")]
    public class UniqueIDSequence : IUniqueIDSequence

    {
        [DataMember(Order = 1)]
        [CyviRel.VAF.Configuration.JsonConfEditor(IsRequired = true, HelpTextResourceId = "UtilitiesConfigTextSequenceIdentifier", Label = "Sequence Identifier")]
        public string SequenceIdentifier { get; set; }

        [DataMember(Order = 2)]
        [CyviRel.VAF.Configuration.JsonConfSearchConditionsJAEditor(HelpTextResourceId = "UtilitiesConfigTextFilterConditions", Label = "Filter Conditions")]
        public VAFCFA.SearchConditionsJA FilterConditions { get; set; }

        [DataMember(Order = 3)]
        [CyviRel.VAF.Configuration.JsonConfSearchConditionsJAEditor(HelpTextResourceId = "UtilitiesConfigTextGenerateSeqConditions", Label = "Generate Sequence Conditions")]
        public VAFCFA.SearchConditionsJA GenerateSeqConditions { get; set; }

        [DataMember(Order = 4)]
        [CyviRel.VAF.Configuration.MFPropertyDef(AllowEmpty = true)]
        [CyviRel.VAF.Configuration.JsonConfEditor(HelpTextResourceId = "UtilitiesConfigTextPropertyDefs", Label = "Sequencing Properties")]
        public List<CyviRel.VAF.Configuration.MFIdentifier> PropertyDefs { get; set; }

        [DataMember(Order = 5)]
        [CyviRel.VAF.Configuration.JsonConfEditor(DefaultValue = false, HelpTextResourceId = "Utilities_cUniqueIDSequence_pAppreciateMultiValueProperties", Label = "Appreciate Multi-Value Properties")]
        public bool AppreciateMultiValueProperties { get; set; }

        [DataMember(Order = 6)]
        [CyviRel.VAF.Configuration.MFPropertyDef()]
        [CyviRel.VAF.Configuration.JsonConfEditor(HelpTextResourceId = "UtilitiesConfigTextSequenceValueProperty", Label = "Sequence Value Property")]
        public CyviRel.VAF.Configuration.MFIdentifier SequenceValueProperty { get; set; }

        [DataMember(Order = 7)]
        [CyviRel.VAF.Configuration.JsonConfEditor(DefaultValue = false, HelpTextResourceId = "UtilitiesConfigTextAllowSequencingPropertiesToChange", Label = "Allow Sequencing Properties Change")]
        public bool AllowSequencingPropertiesChange { get; set; }

        [DataMember(Order = 8)]
        [CyviRel.VAF.Configuration.JsonConfEditor(DefaultValue = true, HelpTextResourceId = "UtilitiesConfigTextEnforceFilterConditions", Label = "Enforce Filter Conditions")]
        public bool EnforceFilterConditions { get; set; }

        [DataMember(Order = 9)]
        [CyviRel.VAF.Configuration.JsonConfEditor(DefaultValue = 1, HelpTextResourceId = "Utilities_cUniqueIDSequence_pInitialValue", Label = "Initial Value", RegExMask = "^([a-z]+|[A-Z]+|[0-9]+)$")]
        public string InitialValue { get; set; }

        [DataMember(Order = 10)]
        [CyviRel.VAF.Configuration.JsonConfEditor(DefaultValue = "", HelpTextResourceId = "Utilities_cUniqueIDSequence_pMask")]
        public string Mask { get; set; }
        /// <summary>
        /// A new behavior is built from InitialValue on every access, so the increment depends on
        /// the configured initial value's form.
        /// </summary>
        public IVersionIncrementingBehavior Incrementor => VersionIncrementingBehavior.Factory(InitialValue.ToString());

        const string ns = "M-Files.ComplianceKit.UniqueSequences";
        const MFNamedValueType nsType = MFNamedValueType.MFConfigurationValue;
        const string SequenceIdLookupTable = "sequence_identifiers";
        /// <summary>
        /// Static, so all instances share it: it maps a sequence name to its numeric storage key,
        /// for example "INV" to "3".
        /// </summary>
        public static Dictionary<string, string> sequenceKeyTable = new Dictionary<string, string>(); /* sequence - unique key pair */

        /// <summary>
        /// Returns true whenever the lookup entry is absent, including when the namespace holds no
        /// values at all.
        /// </summary>
        public static bool IsSequenceNvsKeyUpgradeNeeded(Vault vault)
        {
            if (vault.NamedValueStorageOperations.GetNamedValues(nsType, ns).Contains(SequenceIdLookupTable))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies each stored name/value pair to keys "1", "2", … in enumeration order and records
        /// index-to-name in the lookup entry. For example, A=5 and B=9 become "1"=5, "2"=9 and
        /// {1:"A",2:"B"}. Old entries are removed only after verification passes; otherwise the new
        /// entries are removed and the old layout stays. Returns true only when a migration was
        /// written and verified.
        /// </summary>
        public static bool UpgradeSequenceNvsKeys(Vault vault)
        {
            NamedValues nvs = vault.NamedValueStorageOperations.GetNamedValues(nsType, ns);
            if (!nvs.Contains(SequenceIdLookupTable))
            {
                NamedValues updatedSequences = new NamedValues();
                Dictionary<int, string> indexStoreJSon = new Dictionary<int, string>();
                int index = 1;
                foreach (string seqName in nvs.Names)
                {
                    string val = nvs[seqName].ToString();
                    indexStoreJSon.Add(index, seqName);
                    updatedSequences[index.ToString()] = val;
                    index++;
                }
                updatedSequences[SequenceIdLookupTable] = JsonConvert.SerializeObject(indexStoreJSon, Formatting.Indented);
                vault.NamedValueStorageOperations.SetNamedValues(nsType, ns, updatedSequences);
                if (IsNvsStructureUpgradeForSequencesSuccessful(vault))
                {
                    vault.NamedValueStorageOperations.RemoveNamedValues(nsType, ns, nvs.Names);
                    return true;
                }
                else
                {
                    vault.NamedValueStorageOperations.RemoveNamedValues(nsType, ns, updatedSequences.Names);
                }
            }
            return false;
        }

        /// <summary>
        /// Passes only when every lookup pair has both its numeric entry and its old-name entry
        /// with equal values. Every other stored name must also be either a mapped old name or a
        /// mapped integer key.
        /// </summary>
        private static bool IsNvsStructureUpgradeForSequencesSuccessful(Vault vault)
        {
            NamedValues nvs = vault.NamedValueStorageOperations.GetNamedValues(nsType, ns);
            if (nvs.Contains(SequenceIdLookupTable))
            {
                Dictionary<int, string> indexStore = JsonConvert.DeserializeObject<Dictionary<int, string>>(nvs[SequenceIdLookupTable].ToString());
                foreach (KeyValuePair<int, string> pair in indexStore)
                {
                    if (!nvs.Contains(pair.Key.ToString()) || !nvs.Contains(pair.Value))
                    {
                        return false;
                    }
                    string value = nvs[pair.Value].ToString();
                    if (nvs[pair.Key.ToString()].ToString() != value)
                    {
                        return false;
                    }
                }
                foreach (string key in nvs.Names)
                {
                    if (key == SequenceIdLookupTable)
                    {
                        continue;
                    }
                    bool isStoredAsInt = int.TryParse(key, out int cIndex);
                    if (!indexStore.ContainsValue(key))
                    {
                        if (!isStoredAsInt || !indexStore.ContainsKey(cIndex))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            return false;
        }

        public static void ReadExistingSequenceKeys(Vault vault)
        {
            ReadExistingSequenceKeys(vault.NamedValueStorageOperations.GetNamedValues(nsType, ns));
        }

        /// <summary>
        /// Rebuilds the cache in reverse (name to key) from the stored lookup entry. With no lookup
        /// entry the cache is left empty.
        /// </summary>
        private static void ReadExistingSequenceKeys(NamedValues nvs)
        {
            lock (sequenceKeyTable)
            {
                sequenceKeyTable.Clear();
                if (nvs.Contains(SequenceIdLookupTable))
                {
                    Dictionary<int, string> indexStore = JsonConvert.DeserializeObject<Dictionary<int, string>>(nvs[SequenceIdLookupTable].ToString());
                    foreach (KeyValuePair<int, string> pair in indexStore)
                    {
                        sequenceKeyTable.Add(pair.Value, pair.Key.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Defaults: counters start at "1", no mask, and filter conditions are enforced.
        /// </summary>
        public UniqueIDSequence()
        {
            InitialValue = "1";
            Mask = "";
            SequenceIdentifier = "";
            SequenceValueProperty = ComplianceKit.VersionControl.VersionControl.Property.Identifier;
            FilterConditions = new VAFCFA.SearchConditionsJA();
            GenerateSeqConditions = new VAFCFA.SearchConditionsJA();
            PropertyDefs = new List<MFIdentifier>();
            EnforceFilterConditions = true; 
            AllowSequencingPropertiesChange = false;
        }

        /// <summary>
        /// True when no sequencing properties are configured, or when every one has a non-empty
        /// value on the object.
        /// </summary>
        public bool CheckMatchingProperties(ObjVerEx targetObj)
        {
            if (!PropertyDefs.IsNullOrEmpty())
            {
                foreach (CyviRel.VAF.Configuration.MFIdentifier prop in PropertyDefs)
                {
                    PropertyValue propVal = targetObj.GetProperty(prop);
                    if (propVal == null || propVal.Value == null || propVal.Value.IsNULL())
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Fails on the first property that is empty in either version or whose string form
        /// differs. That property is returned in changedProp; with no sequencing properties the
        /// check passes and changedProp stays null.
        /// </summary>
        public bool VerifyMatchingPropertiesValueMatch(ObjVerEx currObj, ObjVerEx prevObj, out VAFCF.MFIdentifier changedProp)
        {
            changedProp = null;
            if (!PropertyDefs.IsNullOrEmpty())
            {
                foreach (CyviRel.VAF.Configuration.MFIdentifier prop in PropertyDefs)
                {
                    PropertyValue currPropVal = currObj.GetProperty(prop);
                    PropertyValue prevPropVal = prevObj.GetProperty(prop);
                    if (currPropVal == null || currPropVal.Value == null || currPropVal.Value.IsNULL() ||
                        prevPropVal == null || prevPropVal.Value == null || prevPropVal.Value.IsNULL() ||
                        PropertyValueToString(currObj, prop) != PropertyValueToString(prevObj, prop))
                    {
                        changedProp = prop;
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// This method might throw an exception if error is encountered during next ID retrieval for the sequence
        /// </summary>
        /// <returns>
        /// new unique ID from the sequence on success
        /// </returns>
        public string GetNextID(ObjVerEx objVerEx)
        {
            // Holding the lock keeps the cache lookup, key allocation and write together for
            // callers in this process. The conditional write below guards against other writers.
            lock (sequenceKeyTable)
            {
                NamedValues nvs = objVerEx.Vault.NamedValueStorageOperations.GetNamedValues(nsType, ns);

                NamedValues updatedValues = new NamedValues();
                NamedValues oldValues = new NamedValues();

                string sequence = ResolveSequenceName(objVerEx);

                bool firstValue = false;
                // Legacy layout: values exist but there is no lookup entry, so the counter is read
                // and written under the raw sequence name.
                if (!nvs.Contains(SequenceIdLookupTable) && nvs.Names.Count > 0)
                {
                    firstValue = true;
                }
                else if (!sequenceKeyTable.ContainsKey(sequence))
                {
                    ReadExistingSequenceKeys(nvs);
                    if (!sequenceKeyTable.ContainsKey(sequence))
                    {
                        string nextSequenceKey = GetNextSequenceKey();
                        sequenceKeyTable.Add(sequence, nextSequenceKey);
                    }
                }

                string key = firstValue ? sequence : sequenceKeyTable[sequence];

                string value;
                // The prior value goes into oldValues so the conditional write can detect a
                // concurrent change to this counter.
                if (nvs.Contains(key))
                {
                    oldValues[key] = nvs[key];
                    value = Incrementor.IncrementValue(nvs[key].ToString());
                }
                else
                {
                    // A new sequence starts at InitialValue. In the keyed layout its key is also
                    // added to the lookup entry, and the previous lookup entry is recorded so the
                    // write is conditional on it too.
                    value = InitialValue;
                    if (!firstValue)
                    {
                        Dictionary<int, string> indexStoreJSon = new Dictionary<int, string>();
                        if (nvs.Contains(SequenceIdLookupTable))
                        {
                            indexStoreJSon = JsonConvert.DeserializeObject<Dictionary<int, string>>(nvs[SequenceIdLookupTable].ToString());
                            oldValues[SequenceIdLookupTable] = nvs[SequenceIdLookupTable];
                        }
                        // The key always came from GetNextSequenceKey here, so it parses as an
                        // integer.
                        indexStoreJSon.Add(int.Parse(key), sequence);
                        updatedValues[SequenceIdLookupTable] = JsonConvert.SerializeObject(indexStoreJSon, Formatting.Indented);
                    }
                }

                updatedValues[key] = value;

                try
                {
                    objVerEx.Vault.NamedValueStorageOperations.SetNamedValuesIfUnmodified(nsType, ns, updatedValues, oldValues);
                }
                catch (Exception ex)
                {
                    // Clearing the cache drops any key allocated in this call, so the next call
                    // reloads keys from storage.
                    sequenceKeyTable.Clear();
                    throw new Exception(TextResources.UtilitiesErrorSequenceWritingConflict, ex);
                }

                return ApplyMask(value);
            }
        }

        /// <summary>
        /// Takes the highest numeric key in the cache plus one; keys "1" and "3" give "4", and an
        /// empty cache gives "1". It only sees cached keys, which is why GetNextID reloads the
        /// cache first.
        /// </summary>
        private string GetNextSequenceKey()
        {
            int highestKey = 0;
            foreach (string tblKey in sequenceKeyTable.Values)
            {
                if (int.TryParse(tblKey, out int ikey))
                {
                    if (ikey > highestKey)
                    {
                        highestKey = ikey;
                    }
                }
            }
            highestKey++;
            return highestKey.ToString();
        }

        /// <summary>
        /// With one sequencing property the name is, for example, "INV[&lt;item GUID&gt;]". With
        /// several, each contributes "(propertyDefID-itemID)" in list order, giving for example
        /// "INV[(100-5)(101-7)]".
        /// </summary>
        private string ResolveSequenceName(ObjVerEx objVerEx)
        {
            string result = SequenceIdentifier;

            if (!PropertyDefs.IsNullOrEmpty())
            {
                if (PropertyDefs.Count == 1)
                {
                    result = result + "[" + PropertyValueToString(objVerEx, PropertyDefs.FirstOrDefault()) + "]";
                }
                else
                {
                    result += "[";
                    foreach (CyviRel.VAF.Configuration.MFIdentifier prop in PropertyDefs)
                    {
                        result += PropertyValueToString(objVerEx, prop, true);
                    }
                    result += "]";
                }

            }

            return result;
        }

        /// <summary>
        /// Throws when the property is missing or NULL. Otherwise the value is read as lookups, so
        /// the sequencing properties are expected to be lookup-type.
        /// </summary>
        private string PropertyValueToString(ObjVerEx objVerEx, CyviRel.VAF.Configuration.MFIdentifier property, bool useValueListItemIds = false)
        {
            string propertyStr;
            PropertyValue propValue = objVerEx.GetProperty(property);
            if (propValue == null || propValue.Value.IsNULL())
            {
                throw new Exception(string.Format(TextResources.UtilitiesErrorSequencePropertyValueMissing, SequenceIdentifier, property.ToString(), objVerEx.ToString(false)));
            }
            PropertyDef propDef = objVerEx.Vault.PropertyDefOperations.GetPropertyDef(propValue.PropertyDef);
            Lookups lookups = propValue.Value.GetValueAsLookups();
            // All selected item IDs are included, sorted, for example "(100-3&8)", so each
            // combination of selections gets its own sequence.
            if (AppreciateMultiValueProperties)
            {
                List<int> idList = LookupsToIDList(lookups);
                propertyStr = "(" + propDef.ID.ToString() + "-";
                propertyStr += string.Join("&", idList);
                propertyStr += ")";
            }
            else
            {
                // Lookups are 1-based; only the first selected item is used in this branch.
                Lookup lookup = lookups[1];
                if (useValueListItemIds)
                {
                    propertyStr = "(" + propDef.ID.ToString() + "-" + lookup.Item.ToString() + ")";
                }
                else
                {
                    // The value list item's GUID is used instead of its ID in this branch.
                    propertyStr = objVerEx.Vault.ValueListItemOperations.GetValueListItemByIDEx(propDef.ValueList, lookup.Item, false).ItemGUID;
                }
            }
            return propertyStr;
        }

        /// <summary>
        /// Left-pads with the mask's leading characters: Mask "0000" and id "12" give "00" + "12" =
        /// "0012". An id at least as long as the mask is returned unchanged.
        /// </summary>
        private string ApplyMask(string id)
        {
            string maskedId = id;
            if (Mask != null && Mask.Length > maskedId.Length)
            {
                maskedId = Mask.Remove(Mask.Length - maskedId.Length) + maskedId;
            }
            return maskedId;
        }

        private List<int> LookupsToIDList(Lookups lookups)
        {
            List<int> ids = new List<int>();
            // The lookups collection is indexed from 1 to Count.
            for (int i = 1; i <= lookups.Count; i++)
            {
                MFaw.Lookup lookup = lookups[i];
                ids.Add(lookup.Item);
            }
            // Sorting makes the key independent of selection order: items 8 and 3 both give "3&8".
            ids.Sort();
            return ids;
        }
    }
}
