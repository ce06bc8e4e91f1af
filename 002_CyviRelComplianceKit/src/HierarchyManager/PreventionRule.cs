/*
 * Defines a prevention rule that blocks a hierarchy transition when related objects match
 * configured search conditions. IsPreventionActive fetches the related objects through the
 * relationship property. Depending on RelationshipPropertyLocation, that property is read on the
 * triggering object or on the related objects. Deleted and destroyed objects are skipped, older
 * versions are refreshed, and the rest are tested against PreventingConditions. Matches are
 * gathered into a capped text list. The list either becomes the message of a thrown exception or,
 * when throwing is turned off, yields a true result.
 */
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRelAPI;
using System;
using System.Runtime.Serialization;
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.HierarchyManager
{
    [DataContract]
    [JsonConfEditor(NameMember = "PreventionRuleName")]
    public class PreventionRule
    {
        public enum RelationshipPropertyPlacement
        {
            [JsonConfEditor(Label = "Triggering Object")]
            TriggeringObject = 1,
            [JsonConfEditor(Label = "Related Object")]
            RelatedObject = 2
        }

        [DataMember(Order = 1), JsonConfEditor(HelpTextResourceId = "HierarchyManager_cPreventionRule_pPreventionRuleName", Label = "Prevention Rule Name", IsRequired = true)]
        public string PreventionRuleName { get; set; }

        [DataMember(Order = 2), JsonConfEditor(HelpTextResourceId = "HierarchyManager_cPreventionRule_pErrorMessageText", Label = "Error Message Text")]
        public TranslatableContent ErrorMessageText { get; set; }

        [DataMember(Order = 3), JsonConfEditor(HelpTextResourceId = "HierarchyManager_cPreventionRule_pRelationshipPropertyLocation", DefaultValue = RelationshipPropertyPlacement.TriggeringObject, Label = "Relationship Property Location")]
        public RelationshipPropertyPlacement RelationshipPropertyLocation { get; set; }

        [DataMember(Order = 4), MFPropertyDef(Datatypes = new MFDataType[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup } ), JsonConfEditor(HelpTextResourceId = "HierarchyManager_cPreventionRule_pRelationshipProperty", Label = "Relationship Property")]
        public MFIdentifier RelationshipProperty { get; set; }

        [DataMember(Order = 5), JsonConfSearchConditionsJAEditor(IsRequired = true, HelpTextResourceId = "HierarchyManager_cPreventionRule_pPreventingConditions", Label = "Preventing Conditions")]
        public SearchConditionsJA PreventingConditions { get; set; }

        /// <summary>
        /// Starts new rules on the same placement that the editor offers as its default.
        /// </summary>
        public PreventionRule()
        {
            RelationshipPropertyLocation = RelationshipPropertyPlacement.TriggeringObject;
        }


        #region Methods

        public bool IsPreventionActive(EventHandlerEnvironment env, ObjVerEx sourceObj, HierarchyRule hierarchyRule, bool throwOnActivePrevention = true)
        {
            // hierarchyRule is not checked here but is dereferenced for its RuleName, so callers
            // must pass a non-null rule.
            if (env == null)
                throw new ArgumentNullException(nameof(env));
            
            if (sourceObj == null)
                throw new ArgumentNullException(nameof(sourceObj));

            const int MaxConflictingObjectReportCount = 10;

            // The boolean derived from RelationshipPropertyLocation tells the helper which side
            // holds the relationship property. The rule and prevention names are handed along, and
            // the out count is discarded.
            var relatedObjectList = Util.GetRelatedObjectList(env.Vault, sourceObj, RelationshipProperty, RelationshipPropertyLocation == RelationshipPropertyPlacement.TriggeringObject, hierarchyRule.RuleName, PreventionRuleName, out int _, true, false, false);
            
            string conflictingObjects = "";
            int reportedConflictCount = 0;

            foreach (var processedObj in relatedObjectList)
            {
                if (processedObj.IsDestroyed == false && processedObj.IsDeleted == false)
                {
                    // Objects that are not the latest version are refreshed before matching.
                    if (processedObj.IsLatestVersion == false)
                        processedObj.Refresh();

                    // With null or empty preventing conditions nothing matches, so the rule never
                    // prevents a transition.
                    if (PreventingConditions.IsNullOrEmpty() == false && PreventingConditions.IsMatch(processedObj, true, env.CurrentUserID) == true)
                    {
                        // Entries are separated by newlines and each ends with ", "; the last
                        // trailing comma and space are trimmed when the message is built.
                        conflictingObjects += conflictingObjects != "" ? "\n" : "";
                        conflictingObjects += $"{processedObj.ToString(true)}, ";

                        reportedConflictCount++;

                        // Scanning stops at ten matches and ".." is appended. For example, with
                        // twelve matching objects, the first ten are listed followed by a line of
                        // "..", and the remaining objects are not examined.
                        if (reportedConflictCount >= MaxConflictingObjectReportCount)
                        {
                            conflictingObjects += "\n..";
                            break;
                        }
                    }
                }
            }
                
            // Any single match makes the prevention active.
            if (conflictingObjects.Length > 0)
            {
                if (throwOnActivePrevention)
                {
                    string errorMessage = "";

                    // Custom error text, when set and not blank after translation, leads the
                    // message and is followed by a blank line. The standard resource text comes
                    // after it, formatted with the rule name and the object list.
                    if (ErrorMessageText != null && string.IsNullOrWhiteSpace(ErrorMessageText.GetTranslatedText()) == false)
                        errorMessage = ErrorMessageText.GetTranslatedText() + "\n\n";

                    errorMessage += string.Format(TextResources.HierarchyManager_Error_TransitionPrevented, PreventionRuleName, conflictingObjects.TrimEnd(',', ' '));

                    throw new Exception(errorMessage);
                }
                else
                    return true;
            }

            return false;
        } 
        #endregion
    }
}
