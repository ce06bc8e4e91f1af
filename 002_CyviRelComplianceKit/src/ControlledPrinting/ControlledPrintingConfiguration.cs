/*
 * Holds the controlled printing and saving settings and answers questions about them at run time.
 * Serialized settings fill the properties. GetConfigurationForClient and GetConfigurationAsJson
 * turn them into a localized object or a JSON string for the client. UserMatch walks a rule's
 * AllowedFor lists through the IsUserIn… helpers and grants access on the first list that contains
 * the user. GetMatchingRules filters rules against one object and one user. GetConfigurationRule,
 * GetWorkflowConfiguration and GetAvailableWorkflowStates look up rules, workflows and state IDs
 * in the two lists the constructor creates.
 */
using CyviRel.ComplianceKit.Common;
using CyviRel.VAF.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace CyviRel.ComplianceKit.ControlledPrinting
{
    /// <summary>
    /// An empty data contract namespace means the serialized members carry no XML namespace.
    /// </summary>
    [DataContract(Namespace = "")]
    public class ControlledPrintingConfiguration : ComplianceKitBasicConfiguration
    {
        #region Configuration properties
        /// <summary>
        /// The DataMember Order values fix the member order when the configuration is serialized.
        /// </summary>
        [DataMember(Order = 2)]
        [JsonConfEditor(HelpTextResourceId = "CPConfigTextButtonGroupName", Label = "Button Group Name", IsRequired = true)]
        public TranslatableContent ButtonGroupName { get; set; }

        [DataMember(Order = 3)]
        [JsonConfEditor(HelpTextResourceId = "CPConfigTextButtonName", Label = "Print Button Name", IsRequired = true)]
        public TranslatableContent ButtonName { get; set; }

        [DataMember(Order = 4)]
        [JsonConfEditor(HelpTextResourceId = "CPConfigTextWorkflows",  ChildName = "Workflow")]
        public List<WorkflowConfiguration> Workflows { get; set; }

        [DataMember(Order = 5)]
        [JsonConfEditor(HelpTextResourceId = "CPConfigTextConfigurationRules", Label = "Configuration Rules", ChildName = "Rule")]
        public List<PrintingConfigurationDefinition> ConfigurationRules { get; set; }

        [DataMember(Order = 6)]
        [JsonConfEditor(HelpTextResourceId = "CPConfigEnableControlledPrint", Label = "Print Without Dashboard", DefaultValue = false)]
        public bool PrintWithoutDashboard { get; set; }


        [DataMember(Order = 7)]
        [JsonConfEditor(HelpTextResourceId = "CPConfigNotificationDialogAfterClick", Label = "Notification Dialog After Click Print", DefaultValue = false)]
        public bool NotificationDialogAfterClickPrint { get; set; }


        /// <summary>
        /// The title, the body and the filter below are hidden in the editor unless
        /// NotificationDialogAfterClickPrint is true, as their ShowWhen expressions check.
        /// </summary>
        [DataMember(Order = 8)]
        [JsonConfEditor(HelpTextResourceId = "CPConfigNotificationDialogTitle", Label = "Notification Dialog Title", Hidden = true, ShowWhen = ".parent{ ._children{ .key == 'NotificationDialogAfterClickPrint' && .value == true } }")]
        public TranslatableContent NotificationDialogTitle { get; set; }

        [DataMember(Order = 9)]
        [JsonConfEditor(HelpTextResourceId = "CPConfigNotificationDialogBody", Label = "Notification Dialog Body", Hidden = true, ShowWhen = ".parent{ ._children{ .key == 'NotificationDialogAfterClickPrint' && .value == true } }")]
        public TranslatableContent NotificationDialogBody { get; set; }

        [DataMember(Order = 10)]
        [JsonConfSearchConditionsJAEditor(HelpTextResourceId = "CPConfigNotificationDialogFilter", Label = "Notification Dialog Filter", Hidden = true, ShowWhen = ".parent{ ._children{ .key == 'NotificationDialogAfterClickPrint' && .value == true } }")]
        public CyviRel.VAF.Configuration.JsonAdaptor.SearchConditionsJA NotificationDialogFilter { get; set; }


        [DataMember(Order = 11)]
        [JsonConfEditor(HelpTextResourceId = "CPConfigEnableControlledSave", Label = "Enable Controlled Save", DefaultValue = false)]
        public bool EnableControlledSave { get; set; }

        /// <summary>
        /// This field is hidden in the editor until EnableControlledSave is set to true.
        /// </summary>
        [DataMember(Order = 12)]
        [JsonConfEditor(HelpTextResourceId = "CPConfigTextSaveButtonName", Label = "Save Button Name", Hidden = true, ShowWhen = ".parent{ ._children{ .key == 'EnableControlledSave' && .value == true } }")]
        public TranslatableContent SaveButtonName { get; set; }
        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public ControlledPrintingConfiguration()
        {
            // Creating both lists here means the lookup helpers and loops find an empty list
            // rather than null when the object is built through this constructor.
            if (ConfigurationRules == null)
                this.ConfigurationRules = new List<PrintingConfigurationDefinition>();

            if (Workflows == null)
                this.Workflows = new List<WorkflowConfiguration>();
            // All three switches start off, matching the DefaultValue = false given to each in the
            // editor attributes.
            EnableControlledSave = NotificationDialogAfterClickPrint = PrintWithoutDashboard = false;
        }

        #region Helpers

        /// <summary>
        /// Returns the first rule whose RuleName equals ruleName by ordinal, case-sensitive string
        /// equality, or null when no rule matches.
        /// </summary>
        public PrintingConfigurationDefinition GetConfigurationRule(string ruleName)
        {
            PrintingConfigurationDefinition rc = null;
            foreach (var rule in this.ConfigurationRules)
            {
                if (rule.RuleName == ruleName)
                {
                    rc = rule;
                    break;
                }
            }
            return rc;
        }

        /// <summary>
        /// Matches workflows by numeric ID only, and the first match wins. When nothing matches, it
        /// throws an exception with the localized missing-workflow text by default, or returns null
        /// if throwOnError is false.
        /// </summary>
        public WorkflowConfiguration GetWorkflowConfiguration(MFIdentifier workflow, bool throwOnError = true)
        {
            WorkflowConfiguration rc = null;
            foreach (var state in this.Workflows)
            {
                if (state.Workflow.ID == workflow.ID)
                {
                    rc = state;
                    break;
                }
            }
            if (throwOnError && rc == null)
                throw new Exception(Resources.TextResources.CPErrorMissingWorkflowConfiguration);
            return rc;
        }

        /// <summary>
        /// This is a lazy iterator over the printable state IDs of every workflow, in list order.
        /// Duplicates stay in, so a state listed under two workflows is yielded twice.
        /// </summary>
        public IEnumerable<int> GetAvailableWorkflowStates()
        {
            foreach (var workflow in this.Workflows)
                foreach (var s in workflow.AvailableForPrintingStates)
                    yield return s.ID;
        }

        /// <summary>
        /// Builds an anonymous object with translated texts and falls back to fixed English strings
        /// for any text left null. It returns null when there are no rules, and
        /// GetConfigurationAsJson relies on that to return an empty string.
        /// </summary>
        public object GetConfigurationForClient(CyviRelAPI.Vault vaultReference)
        {
            if (this.ConfigurationRules != null && this.ConfigurationRules.Count > 0)
            {
                // Rules is a deferred LINQ query, so null rules are skipped and Localize runs only
                // when the object is enumerated, for example during JSON serialization.
                return new
                {
                    ButtonGroupName = ButtonGroupName != null ? ButtonGroupName.GetTranslatedText() : "Group",
                    ButtonName = ButtonName != null ? ButtonName.GetTranslatedText() : "Print",
                    EnableControlledSave = EnableControlledSave,
                    SaveButtonName = SaveButtonName != null ? SaveButtonName.GetTranslatedText() : "Save",
                    PrintWithoutDashboard = PrintWithoutDashboard,
                    NotificationDialogAfterClickPrint = NotificationDialogAfterClickPrint,
                    NotificationDialogTitle = NotificationDialogTitle != null ? NotificationDialogTitle.GetTranslatedText() : "Restricted Confidential Document",
                    NotificationDialogBody = NotificationDialogBody != null ? NotificationDialogBody.GetTranslatedText() : "For each diffusion or communication of this document outside of R&D, please contact the owner.",
                    NotificationDialogFilter = NotificationDialogFilter != null ? NotificationDialogFilter.ToApiObject(vaultReference).GetAsExportedSearchString(CyviRelAPI.MFSearchFlags.MFSearchFlagDisableRelevancyRanking) : "",

                    Rules = ConfigurationRules.Where(x => x != null).Select(rule => rule.Localize(vaultReference)),
                };
            }
            return null;
        }

        /// <summary>
        /// The result is an empty string, not "null", when GetConfigurationForClient finds no
        /// rules.
        /// </summary>
        public string GetConfigurationAsJson(CyviRelAPI.Vault vaultReference)
        {
            var data = this.GetConfigurationForClient(vaultReference);
            if (data != null)
                return JsonConvert.SerializeObject(data);
            return "";
        }

        /// <summary>
        /// Access is open when AllowedFor is null or all six of its lists are empty. Otherwise each
        /// non-empty list is checked in turn, and the later checks are skipped once one grants
        /// access.
        /// </summary>
        public bool UserMatch(CyviRelAPI.Vault vault, PrintingConfigurationDefinition confRule, CyviRel.VAF.Common.ObjVerEx selectedObject, int userId)
        {
            bool allowAccess = false;
            // Because && binds tighter than ||, this reads as "AllowedFor is null, or all six
            // lists are empty", so one non-empty list is enough to start restricting access.
            if (confRule.AllowedFor == null ||
                (confRule.AllowedFor.UserGroups.IsNullOrEmpty() &&
                confRule.AllowedFor.Users.IsNullOrEmpty() &&
                confRule.AllowedFor.UserGroupProperties.IsNullOrEmpty() &&
                confRule.AllowedFor.UserProperties.IsNullOrEmpty() &&
                confRule.AllowedFor.UserPropertyPlaceholders.IsNullOrEmpty()) &&
                confRule.AllowedFor.UserGroupPropertyPlaceholders.IsNullOrEmpty())
            {
                allowAccess = true;
            }
            else
            {

                if (!confRule.AllowedFor.UserGroups.IsNullOrEmpty() && IsUserInAnyOfListedGroups(vault, userId, confRule.AllowedFor.UserGroups))
                    allowAccess = true;
                if (!allowAccess && !confRule.AllowedFor.Users.IsNullOrEmpty() && IsUserInTheList(vault, userId, confRule.AllowedFor.Users))
                    allowAccess = true;
                if (!allowAccess && !confRule.AllowedFor.UserGroupProperties.IsNullOrEmpty() && IsUserInAnyOfListedGroupProperties(vault, userId, selectedObject, confRule.AllowedFor.UserGroupProperties))
                    allowAccess = true;
                if (!allowAccess && !confRule.AllowedFor.UserProperties.IsNullOrEmpty() && IsUserInAnyOfListedProperties(vault, userId, selectedObject, confRule.AllowedFor.UserProperties))
                    allowAccess = true;
                if (!allowAccess && !confRule.AllowedFor.UserGroupPropertyPlaceholders.IsNullOrEmpty() && IsUserInAnyOfListedGroupPropertyPlaceholders(vault, userId, selectedObject, confRule.AllowedFor.UserGroupPropertyPlaceholders))
                    allowAccess = true;
                if (!allowAccess && !confRule.AllowedFor.UserPropertyPlaceholders.IsNullOrEmpty() && IsUserInAnyOfListedPropertyPlaceholders(vault, userId, selectedObject, confRule.AllowedFor.UserPropertyPlaceholders))
                    allowAccess = true;
            }

            return allowAccess;
        }

        /// <summary>
        /// The user's groups are fetched once. Each configured group is then resolved against the
        /// vault and compared by ID with each of the user's groups, returning true on the first
        /// match.
        /// </summary>
        internal static bool IsUserInAnyOfListedGroups(CyviRelAPI.Vault vault, int userId, List<MFIdentifier> allowToGroups)
        {
            var userGroups = vault.UserGroupOperations.GetGroupsOfUserOrGroup(userId, false);
            foreach (var mfid in allowToGroups)
            {
                foreach (CyviRelAPI.UserGroup ug in userGroups)
                {
                    // Resolve is called inside the inner loop, so it runs once for each pair of
                    // configured group and user group.
                    if (ug.ID == mfid.Resolve(vault, typeof(CyviRelAPI.UserGroup), false).ID)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares the resolved ID of each listed user with the user's account ID.
        /// </summary>
        internal static bool IsUserInTheList(CyviRelAPI.Vault vault, int userId, List<MFIdentifier> allowedUsers)
        {
            var user = vault.UserOperations.GetUserAccount(userId);
            foreach (var allowedUser in allowedUsers)
            {
                var allowedUserId = allowedUser.Resolve(vault, typeof(CyviRelAPI.UserAccount), false).ID;
                // A listed entry that resolves to -100 or -103 grants access to any user, whatever
                // the userId.
                if (user.ID == allowedUserId || allowedUserId == -100 || allowedUserId == -103)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads each named property from the selected object. A property that is absent leaves
        /// propVal null, and IsUserListedInProperty then treats that property as not matching.
        /// </summary>
        internal bool IsUserInAnyOfListedProperties(CyviRelAPI.Vault vault, int userId, CyviRel.VAF.Common.ObjVerEx selectedObject, List<MFIdentifier> properties)
        {
            foreach (var allowedUser in properties)
            {
                CyviRelAPI.PropertyValue propVal = null;
                selectedObject.TryGetProperty(allowedUser, out propVal);
                if (IsUserListedInProperty(userId, propVal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// All placeholder strings are joined with no separator into one template, so entries "x"
        /// and "y" expand as "xy". The user matches if any expanded lookup has an Item equal to
        /// userId.
        /// </summary>
        internal bool IsUserInAnyOfListedPropertyPlaceholders(CyviRelAPI.Vault vault, int userId, CyviRel.VAF.Common.ObjVerEx selectedObject, List<string> propertyPlaceholders)
        {
            string propertyPlaceholder = string.Join("", propertyPlaceholders);

            System.Collections.Generic.IEnumerable<CyviRelAPI.Lookup> expandedPropertyPlaceholders = selectedObject.ExpandPlaceholders(propertyPlaceholder).GetExpandedValues<CyviRelAPI.Lookup>();

            return expandedPropertyPlaceholders.Any(l => l.Item == userId);
        }

        /// <summary>
        /// Only lookup and multi-select lookup values are examined. A property of any other data
        /// type never matches.
        /// </summary>
        private bool IsUserListedInProperty(int userId, CyviRelAPI.PropertyValue propVal)
        {
            if (propVal != null)
            {
                var type = propVal.Value.DataType;
                if (type == CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup || type == CyviRelAPI.MFDataType.MFDatatypeLookup)
                {
                    CyviRelAPI.Lookups lookups = propVal.Value.GetValueAsLookups();
                    foreach (CyviRelAPI.Lookup lookup in lookups)
                        if (lookup.Item == userId)
                            return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fetches the user's groups once and reuses them for every listed property, so that the
        /// vault is not queried again for each property.
        /// </summary>
        internal bool IsUserInAnyOfListedGroupProperties(CyviRelAPI.Vault vault, int userId, CyviRel.VAF.Common.ObjVerEx selectedObject, List<MFIdentifier> properties)
        {
            var userGroups = vault.UserGroupOperations.GetGroupsOfUserOrGroup(userId, false);
            foreach (var allowedUser in properties)
            {
                CyviRelAPI.PropertyValue propVal = null;
                selectedObject.TryGetProperty(allowedUser, out propVal);
                if (IsUserGroupListedInProperty(propVal, userGroups))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Collects the user's group IDs into a set and joins the placeholders into one template,
        /// as the user version does. It returns true if any expanded lookup Item is one of those
        /// group IDs.
        /// </summary>
        internal bool IsUserInAnyOfListedGroupPropertyPlaceholders(CyviRelAPI.Vault vault, int userId, CyviRel.VAF.Common.ObjVerEx selectedObject, List<string> propertyPlaceholders)
        {
            System.Collections.Generic.HashSet<int> userGroupIds = new System.Collections.Generic.HashSet<int>();

            foreach (CyviRelAPI.UserGroup userGroup in vault.UserGroupOperations.GetGroupsOfUserOrGroup(userId, false))
                userGroupIds.Add(userGroup.ID);

            string propertyPlaceholder = string.Join("", propertyPlaceholders);

            System.Collections.Generic.IEnumerable<CyviRelAPI.Lookup> expandedPropertyPlaceholders = selectedObject.ExpandPlaceholders(propertyPlaceholder).GetExpandedValues<CyviRelAPI.Lookup>();

            return userGroupIds.Intersect(expandedPropertyPlaceholders.Select(l => l.Item)).Any();
        }

        /// <summary>
        /// Compares every lookup item in the property with every group of the user, returning true
        /// on the first equal ID. The cost grows with the number of lookups times the number of
        /// groups.
        /// </summary>
        private bool IsUserGroupListedInProperty(CyviRelAPI.PropertyValue propVal, CyviRelAPI.UserGroups userGroups)
        {
            if (propVal != null)
            {
                var type = propVal.Value.DataType;
                if (type == CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup || type == CyviRelAPI.MFDataType.MFDatatypeLookup)
                {
                    CyviRelAPI.Lookups lookups = propVal.Value.GetValueAsLookups();
                    foreach (CyviRelAPI.Lookup lookup in lookups)
                        foreach (CyviRelAPI.UserGroup userGroup in userGroups)
                            if (userGroup.ID == lookup.Item)
                                return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Calls OptimizeFilter on each rule in turn, with the same vault for every rule.
        /// </summary>
        public void OptimizeFilters(CyviRelAPI.Vault vault)
        {
            foreach (var rule in this.ConfigurationRules)
            {
                rule.OptimizeFilter(vault);
            }

        }

        /// <summary>
        /// This is a lazy iterator, so nothing is checked until the caller enumerates it. It yields
        /// localized rules whose names appear in the rules array, in ConfigurationRules order.
        /// </summary>
        public IEnumerable<PrintingConfigurationDefinition.LocalizedRule> GetMatchingRules(string[] rules, CyviRel.VAF.Common.ObjVerEx target, int userId)
        {
            // One filter data object for the target and the user is built up front and shared by
            // every rule's IsMatch call.
            var data = new CachedObjVerFilterData(target, userId);
            foreach (var rule in this.ConfigurationRules)
            {
                if (rules.Contains(rule.RuleName))
                {
                    if (rule.IsMatch(data))
                        yield return rule.Localize(target.Vault);
                }
            }
        }
        #endregion
    }
}
