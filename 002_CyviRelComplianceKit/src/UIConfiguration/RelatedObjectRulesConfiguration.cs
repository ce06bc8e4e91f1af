/*
 * Turns four lists of UI rules, edited through a JSON configuration editor, into one JObject
 * shaped for registry storage. GetInRegistryFormat adds one named section per list that has
 * content and hands each list to GetListInRegistryFormat. That method reads each rule's runtime
 * type by reflection to decide which fields to write. Hide flags become inverted 0/1 values,
 * identifier lists become comma-separated IDs, and match flags become "1"/"0" strings. Each rule
 * is stored under its Name inside its section.
 */
using CyviRel.VAF.Configuration;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Linq;
using CyviRel.ComplianceKit.Common;

namespace CyviRel.ComplianceKit.UIConfiguration
{
    [DataContract]
    public class RelatedObjectRulesConfiguration
    {
        [DataMember(Order = 1)]
        [JsonConfEditor(HelpTextResourceId = "UIConfigRelObjRuleHideRelatedObject", Label = "Hide All Related Objects from Main Object", ChildName = "Rule")]
        public List<RelatedObjectRule> HideAllRelatedObjectsFromMainObject { get; set; }
        [DataMember(Order = 2)]
        [JsonConfEditor(HelpTextResourceId = "UIConfigRelObjRuleHideRelationship", Label = "Hide Specific Relationships from Main Object", ChildName = "Rule")]
        public List<RelationshipRule> HideSpecificRelationshipsFromMainObject { get; set; }

        [DataMember(Order = 3)]
        [JsonConfEditor(HelpTextResourceId = "UIConfigRelObjRuleHideCreateLink", Label = "Hide Create Sub Object Links", ChildName = "Rule")]
        public List<SubObjectLinkRule> HideCreateSubObjectLinks { get; set; }
        [DataMember(Order = 4)]
        [JsonConfEditor(HelpTextResourceId = "UIConfigRelObjRuleHideGroupLabel", Label = "Show Related Objects Without Group Label", ChildName = "Rule")]
        public List<GroupLabelRule> ShowRelatedObjectsWithoutGroupLabel { get; set; }

        /// <summary>
        /// Builds the top-level object. A list for which IsNullOrEmpty is true adds no section, so
        /// a configuration with all four lists empty returns an empty JObject.
        /// </summary>
        [MFSkip()]
        public object GetInRegistryFormat()
        {
            JObject value = new JObject();

            // Section names use the positive "CanShow…" form while the lists use "Hide…", so each
            // rule's flag is inverted when it is written.
            if (!HideAllRelatedObjectsFromMainObject.IsNullOrEmpty())
                value.Add(GetListInRegistryFormat("CanShowRelatedObjectsForMainObject", HideAllRelatedObjectsFromMainObject));

            if (!HideSpecificRelationshipsFromMainObject.IsNullOrEmpty())
                value.Add(GetListInRegistryFormat("CanShowRelationshipAsRelatedObject", HideSpecificRelationshipsFromMainObject));

            if (!HideCreateSubObjectLinks.IsNullOrEmpty())
                value.Add(GetListInRegistryFormat("CanShowCreateRelatedObjectLink", HideCreateSubObjectLinks));

            if (!ShowRelatedObjectsWithoutGroupLabel.IsNullOrEmpty())
                value.Add(GetListInRegistryFormat("CanPlaceRelatedObjectUnderGroupLabel", ShowRelatedObjectsWithoutGroupLabel));

            return value;
        }
        
        /// <summary>
        /// The list is typed as dynamic so that one method can serve all four rule types. Each
        /// member is first checked with GetType().GetProperty, because reading a member the runtime
        /// type lacks through dynamic throws a RuntimeBinderException.
        /// </summary>
        [MFSkip()]
        private JProperty GetListInRegistryFormat(string propertyName, dynamic list)
        {
            JProperty property = new JProperty(propertyName, new JObject());

            foreach (dynamic item in list)
            {
                var JObjectValue = new JObject();

                // Only the first matching flag is written, in this order. A rule with HideObjects
                // true gets CanShow 0, and one with it false gets CanShow 1.
                if (item.GetType().GetProperty("HideObjects") != null)
                {
                    JObjectValue.Add("CanShow", item.HideObjects ? 0 : 1);
                }
                else if (item.GetType().GetProperty("HideRelationship") != null)
                {
                    JObjectValue.Add("CanShow", item.HideRelationship ? 0 : 1);
                }
                else if (item.GetType().GetProperty("HideLink") != null)
                {
                    JObjectValue.Add("CanShow", item.HideLink ? 0 : 1);
                }
                else if (item.GetType().GetProperty("HideLabel") != null)
                {
                    // Group-label rules write a different key, CanPlaceUnderGroupLabel, with the
                    // same inversion.
                    JObjectValue.Add("CanPlaceUnderGroupLabel", item.HideLabel ? 0 : 1);
                }

                // The && chain short-circuits, so the dynamic member is only read once the
                // property is known to exist, is non-null and has at least one entry. IDs equal to
                // -1 are dropped: [12, -1, 5] becomes "12,5". A list holding only -1 still writes
                // the key, with an empty string.
                if (item.GetType().GetProperty("MainObjectType") != null && item.MainObjectType != null && item.MainObjectType.Count > 0)
                {
                    JObjectValue.Add("MainObjectType", string.Join(",", (item.MainObjectType as List<MFIdentifier>).Select(ot => ot.ID).Where(id => id != -1)));
                }

                if (item.GetType().GetProperty("ParentOfMainObjectType") != null && item.ParentOfMainObjectType != null && item.ParentOfMainObjectType.Count > 0)
                {
                    JObjectValue.Add("ParentOfMainObjectType", string.Join(",", (item.ParentOfMainObjectType as List<MFIdentifier>).Select(ot => ot.ID).Where(id => id != -1)));
                }

                if (item.GetType().GetProperty("RelatedObjectType") != null && item.RelatedObjectType != null && item.RelatedObjectType.Count > 0)
                {
                    JObjectValue.Add("RelatedObjectType", string.Join(",", (item.RelatedObjectType as List<MFIdentifier>).Select(ot => ot.ID).Where(id => id != -1)));
                }

                if (item.GetType().GetProperty("PropertyDef") != null && item.PropertyDef != null && item.PropertyDef.Count > 0)
                {
                    JObjectValue.Add("PropertyDef", string.Join(",", (item.PropertyDef as List<MFIdentifier>).Select(ot => ot.ID).Where(id => id != -1)));
                }
                
                if (item.GetType().GetProperty("MainObjectPropertyDef") != null && item.MainObjectPropertyDef != null && item.MainObjectPropertyDef.Count > 0)
                {
                    JObjectValue.Add("MainObjectPropertyDef", string.Join(",", (item.MainObjectPropertyDef as List<MFIdentifier>).Select(ot => ot.ID).Where(id => id != -1)));
                }

                if (item.GetType().GetProperty("View") != null && item.View != null && item.View.Count > 0)
                {
                    JObjectValue.Add("View", string.Join(",", (item.View as List<MFIdentifier>).Select(ot => ot.ID).Where(id => id != -1)));
                }

                // Match flags are written as the strings "1" and "0", unlike the integer 0/1 used
                // for CanShow. They are written whenever the property exists, whatever its value.
                if (item.GetType().GetProperty("MatchFromRelationships") != null)
                {
                    JObjectValue.Add("MatchFromRelationships", item.MatchFromRelationships ? "1" : "0");
                }

                if (item.GetType().GetProperty("MatchToRelationships") != null)
                {
                    JObjectValue.Add("MatchToRelationships", item.MatchToRelationships ? "1" : "0");
                }

                if (item.GetType().GetProperty("MatchRecursiveRelatedObjectOnly") != null)
                {
                    JObjectValue.Add("MatchRecursiveRelatedObjectOnly", item.MatchRecursiveRelatedObjectOnly ? "1" : "0");
                }

                (property.Value as JObject).Add(item.Name, JObjectValue);
            }

            // The returned property holds one object per rule, keyed by Name. JObject.Add throws
            // if two rules in the same list share a Name.
            return property;
        }
    }
}
