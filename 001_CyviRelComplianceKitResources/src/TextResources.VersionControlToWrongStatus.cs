/*
 * Exposes localized text as static read-only properties, each mapping one resource key to a lookup
 * on the shared ResourceManager with the resourceCulture value. None of these getters caches
 * anything: every read does a fresh lookup, so a change to resourceCulture between reads shows up
 * in the next value returned. Callers read a property instead of passing the key string, which
 * keeps the key spelling in one place.
 */
namespace CyviRel.ComplianceKit.Resources {
    public partial class TextResources {

        /// <summary>
        /// The property name and the key passed to GetString are the same text here and in every
        /// property below. Renaming one without the other makes the getter look up a different
        /// entry.
        /// </summary>
        public static string VersionControlModuleIsNotValid {
            get {
                return ResourceManager.GetString("VersionControlModuleIsNotValid", resourceCulture);
            }
        }
        
        public static string VersionControlObjectIsInvalid {
            get {
                return ResourceManager.GetString("VersionControlObjectIsInvalid", resourceCulture);
            }
        }
        
        public static string VersionControlSequenceUpgradeDone {
            get {
                return ResourceManager.GetString("VersionControlSequenceUpgradeDone", resourceCulture);
            }
        }

        /// <summary>
        /// The button, dialog title, empty branch value and retire prompt texts follow the same
        /// pattern. They are getters with no setter, so callers cannot override the text at runtime
        /// through these members.
        /// </summary>
        public static string VersionControlUITextButtonCancel {
            get {
                return ResourceManager.GetString("VersionControlUITextButtonCancel", resourceCulture);
            }
        }
        
        public static string VersionControlUITextButtonOK {
            get {
                return ResourceManager.GetString("VersionControlUITextButtonOK", resourceCulture);
            }
        }
        
        public static string VersionControlUITextDialogTitle {
            get {
                return ResourceManager.GetString("VersionControlUITextDialogTitle", resourceCulture);
            }
        }
        
        public static string VersionControlUITextEmptyBranchValue {
            get {
                return ResourceManager.GetString("VersionControlUITextEmptyBranchValue", resourceCulture);
            }
        }
        
        public static string VersionControlUITextPromptRetire {
            get {
                return ResourceManager.GetString("VersionControlUITextPromptRetire", resourceCulture);
            }
        }
        
        public static string WhitelistPropertyNotResolved {
            get {
                return ResourceManager.GetString("WhitelistPropertyNotResolved", resourceCulture);
            }
        }
        
        public static string WorkflowForceError {
            get {
                return ResourceManager.GetString("WorkflowForceError", resourceCulture);
            }
        }
        
        public static string WorkingCopyCheckedOut {
            get {
                return ResourceManager.GetString("WorkingCopyCheckedOut", resourceCulture);
            }
        }
        
        public static string WorkingCopyNotValid {
            get {
                return ResourceManager.GetString("WorkingCopyNotValid", resourceCulture);
            }
        }
        
        public static string WrongExtMethodParamFormat {
            get {
                return ResourceManager.GetString("WrongExtMethodParamFormat", resourceCulture);
            }
        }
        
        public static string WrongFileCount {
            get {
                return ResourceManager.GetString("WrongFileCount", resourceCulture);
            }
        }

        /// <summary>
        /// Like the others, this getter has no fallback text of its own. Whatever GetString returns
        /// for the key, including when the entry is absent, goes straight to the caller.
        /// </summary>
        public static string WrongStatusInChild {
            get {
                return ResourceManager.GetString("WrongStatusInChild", resourceCulture);
            }
        }
    }
}
