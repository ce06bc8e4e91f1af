namespace CyviRel.ComplianceKit.Resources {
    public partial class TextResources {
        
        public static string Description {
            get {
                return ResourceManager.GetString("Description", resourceCulture);
            }
        }
        
        public static string LogCategory_ControlledPrinting_Helptext {
            get {
                return ResourceManager.GetString("LogCategory_ControlledPrinting_Helptext", resourceCulture);
            }
        }
        
        public static string LogCategory_ControlledPrinting_Label {
            get {
                return ResourceManager.GetString("LogCategory_ControlledPrinting_Label", resourceCulture);
            }
        }
        
        public static string Utilities_cAssignmentClassPermissionsUpgradeAction_Summary {
            get {
                return ResourceManager.GetString("Utilities_cAssignmentClassPermissionsUpgradeAction_Summary", resourceCulture);
            }
        }
        
        public static string Utilities_cAssignmentPermissions_pCanAddNewAssignees {
            get {
                return ResourceManager.GetString("Utilities_cAssignmentPermissions_pCanAddNewAssignees", resourceCulture);
            }
        }
        
        public static string Utilities_cAssignmentPermissions_pCanChangeAssignees {
            get {
                return ResourceManager.GetString("Utilities_cAssignmentPermissions_pCanChangeAssignees", resourceCulture);
            }
        }
        
        public static string Utilities_cAssignmentPermissions_pCanCompleteOnBehalfOfAssignee {
            get {
                return ResourceManager.GetString("Utilities_cAssignmentPermissions_pCanCompleteOnBehalfOfAssignee", resourceCulture);
            }
        }
        
        public static string Utilities_cAssignmentPermissions_pCanCompleteSubstitutedBy {
            get {
                return ResourceManager.GetString("Utilities_cAssignmentPermissions_pCanCompleteSubstitutedBy", resourceCulture);
            }
        }
        
        public static string Utilities_cAssignmentPermissions_pCanDelegateSelf {
            get {
                return ResourceManager.GetString("Utilities_cAssignmentPermissions_pCanDelegateSelf", resourceCulture);
            }
        }
        
        public static string Utilities_cAssignmentPermissions_pCanDelegateSubstitutedBy {
            get {
                return ResourceManager.GetString("Utilities_cAssignmentPermissions_pCanDelegateSubstitutedBy", resourceCulture);
            }
        }
        
        public static string Utilities_cAssignmentPermissions_pCanRemoveAssignees {
            get {
                return ResourceManager.GetString("Utilities_cAssignmentPermissions_pCanRemoveAssignees", resourceCulture);
            }
        }
        
        public static string Utilities_cAssignmentPermissions_pCanRemoveSelf {
            get {
                return ResourceManager.GetString("Utilities_cAssignmentPermissions_pCanRemoveSelf", resourceCulture);
            }
        }
        
        public static string Utilities_cAssignmentPermissions_pCanRemoveSubstitutedBy {
            get {
                return ResourceManager.GetString("Utilities_cAssignmentPermissions_pCanRemoveSubstitutedBy", resourceCulture);
            }
        }
        
        public static string Utilities_cAssignmentPermissions_pCanRevertAssigneeCompletion {
            get {
                return ResourceManager.GetString("Utilities_cAssignmentPermissions_pCanRevertAssigneeCompletion", resourceCulture);
            }
        }
        
        public static string Utilities_cAssignmentPermissions_pCanRevertSelf {
            get {
                return ResourceManager.GetString("Utilities_cAssignmentPermissions_pCanRevertSelf", resourceCulture);
            }
        }
        
        public static string Utilities_cAssignmentPermissions_pCanRevertSubstitutedBy {
            get {
                return ResourceManager.GetString("Utilities_cAssignmentPermissions_pCanRevertSubstitutedBy", resourceCulture);
            }
        }
        
        public static string Utilities_cAssignmentPermissions_pCreatedByUserCanAddNewAssignees {
            get {
                return ResourceManager.GetString("Utilities_cAssignmentPermissions_pCreatedByUserCanAddNewAssignees", resourceCulture);
            }
        }
        
        public static string Utilities_cAssignmentPermissions_pCreatedByUserCanChangeAssignees {
            get {
                return ResourceManager.GetString("Utilities_cAssignmentPermissions_pCreatedByUserCanChangeAssignees", resourceCulture);
            }
        }
        
        public static string Utilities_cAssignmentPermissions_pCreatedByUserCanCompleteOnBehalfOfAssignee {
            get {
                return ResourceManager.GetString("Utilities_cAssignmentPermissions_pCreatedByUserCanCompleteOnBehalfOfAssignee", resourceCulture);
            }
        }
        
        public static string Utilities_cAssignmentPermissions_pCreatedByUserCanRemoveAssignees {
            get {
                return ResourceManager.GetString("Utilities_cAssignmentPermissions_pCreatedByUserCanRemoveAssignees", resourceCulture);
            }
        }
        
        public static string Utilities_cAssignmentPermissions_pCreatedByUserCanRevertAssigneeCompletion {
            get {
                return ResourceManager.GetString("Utilities_cAssignmentPermissions_pCreatedByUserCanRevertAssigneeCompletion", resourceCulture);
            }
        }
    }
}
