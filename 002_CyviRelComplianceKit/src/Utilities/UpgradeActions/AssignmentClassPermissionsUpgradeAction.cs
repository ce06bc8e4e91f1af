/*
 * Migrates per-class assignment permissions from the vault's registry options into the
 * configuration JSON as an upgrade step. IsUpgradeRequired walks the assignment classes and checks
 * each class with a registry key: the upgrade is needed if the JSON lacks an entry for it or
 * leaves a registry-backed property null. Upgrade parses the JSON and repeats that check. It then
 * builds an entry for each class that has registry values but no configured entry with
 * permissions. Each new entry is appended to the existing list, with one UpgradeDetail per entry.
 * A parse failure is logged and returned as a Failure result.
 */
using CyviRel.ComplianceKit.QMS_Core.ConfigurationUpgrader;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Common;
using CyviRel.VAF.Module.ConfigurationUpgrader;
using CyviRelAPI;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AssignmentPermissions = CyviRel.ComplianceKit.Utilities.AssignmentPermissions;
using AssignmentClassPermissions = CyviRel.ComplianceKit.Utilities.AssignmentClassPermissions;
using CyviRel.VAF.Configuration;
using CyviRel.ComplianceKit.Common;

namespace CyviRel.ComplianceKit.Utilities.UpgradeActions 
{
    public class AssignmentClassPermissionsUpgradeAction : CyviRel.ComplianceKit.QMS_Core.ConfigurationUpgrader.ConfigurationUpgradeAction
    {
        /// <summary>
        /// Hides the base ACTION_KEY and is passed to the base constructor as this action's key.
        /// </summary>
        public new const string ACTION_KEY = "MF2018_AssignmentClassPermissions";

        public sealed override string ActionSummary { get; set; }

        public AssignmentClassPermissionsUpgradeAction(string sourceKey)
            : base(sourceKey, ACTION_KEY)
        {
            ActionSummary = TextResources.Utilities_cAssignmentClassPermissionsUpgradeAction_Summary;
        }

        /// <summary>
        /// Returns false for empty or whitespace JSON, so Upgrade never migrates registry settings
        /// into an empty configuration.
        /// </summary>
        public override bool IsUpgradeRequired(Vault vault, string configJson)
        {
            // Parse for assignment class permissions
            if (!string.IsNullOrWhiteSpace(configJson))
            {
                // This reads "AssignmentClassPermissions", the key Upgrade reads and writes.
                JToken assignmentClassPermissions = JObject.Parse(configJson)["AssignmentClassPermissions"];
                foreach (ObjectClass objectClass in vault.ClassOperations.GetObjectClasses((int)MFBuiltInObjectType.MFBuiltInObjectTypeAssignment))
                {
                    // Opened again for every class; only classes with an AssignmentClass_<ID>
                    // subkey are checked further.
                    RegistryKey rVaultOptions = RegistryHelper.VaultOptions(vault);
                    string regKeyPath = string.Format("AssignmentPermissions\\AssignmentClass_{0}", objectClass.ID);
                    if (RegistryHelper.KeyExists(rVaultOptions, regKeyPath))
                    {
                        // A class with a registry key and no AssignmentClassPermissions array at
                        // all means the upgrade is needed.
                        if (assignmentClassPermissions == null) return true;
                        AssignmentClassPermissions[] assignmentClassPermission = assignmentClassPermissions.Where(item => item.ToObject<AssignmentClassPermissions>().Class.ID == objectClass.ID).Select(item => item.ToObject<AssignmentClassPermissions>()).ToArray();
                        if (!assignmentClassPermission.Any()) return true;
                        RegistryKey rSettings = RegistryHelper.SubKey(rVaultOptions, regKeyPath, false);
                        // For each AssignmentPermissions property present as a registry value, any
                        // matching entry that leaves it null makes the upgrade required.
                        foreach (PropertyInfo pInfo in typeof(AssignmentPermissions).GetProperties())
                            if (RegistryHelper.ValueExists(rSettings, pInfo.Name))
                            {
                                foreach (AssignmentClassPermissions classPermission in assignmentClassPermission)
                                {
                                    if (pInfo.GetValue(classPermission.AssignmentPermissions) == null)
                                        return true;
                                }
                            }
                    }
                }
            }
            return false;
        }



        public override ConfigurationUpgradeActionResult Upgrade(Vault vault, string configJson, ConfigurationUpgradeActionResult actionResult)
        {
            // The details are copied into a new list and put back on the result, so details added
            // below go into that copy and not into the caller's collection.
            List<UpgradeDetail> details = new List<UpgradeDetail>(actionResult.Details);
            actionResult.Details = details;

            JObject configuration;
            try
            {
                configuration = JObject.Parse(configJson);
            }
            catch (Exception ex) 
            {
                // A parse failure ends the action with State Failure and one detail carrying the
                // exception text, and no upgraded JSON is set.
                SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, ex);
                actionResult.State = UpgradeState.Failure;
                actionResult.FailureReason = "Failed to parse configuration.";
                details.Add(new UpgradeDetail("", SourceKey, ActionKey, string.Join("\n", ConfigurationUpgrader.ExceptionForDisplay(ex)), UpgradeState.Failure));
                return actionResult;
            }
            if (IsUpgradeRequired(vault, configJson) && !string.IsNullOrWhiteSpace(configJson))
            {
                // Existing configured entries are kept, and new entries are appended after them.
                List<AssignmentClassPermissions> classPermissions = new List<AssignmentClassPermissions>();
                if (configuration["AssignmentClassPermissions"] != null)
                    classPermissions.AddRange(((JArray)configuration["AssignmentClassPermissions"]).Select(item => item.ToObject<AssignmentClassPermissions>()).ToArray());
                PropertyInfo[] propertyInfos = typeof(AssignmentPermissions).GetProperties();
                foreach (ObjectClass objectClass in vault.ClassOperations.GetObjectClasses((int)MFBuiltInObjectType.MFBuiltInObjectTypeAssignment))
                {
                    RegistryKey rVaultOptions = RegistryHelper.VaultOptions(vault);
                    string path = string.Format("AssignmentPermissions\\AssignmentClass_{0}", objectClass.ID);
                    if (RegistryHelper.KeyExists(rVaultOptions, path))
                    {
                        RegistryKey rAssignmentClassOptions = RegistryHelper.SubKey(rVaultOptions, path, false);
                        // Starts with every permission null; only properties copied from the
                        // registry get values.
                        AssignmentClassPermissions assignmentClassPermission = new AssignmentClassPermissions() { Class = new MFIdentifier(objectClass.ID), AssignmentPermissions = new AssignmentPermissions() };
                        assignmentClassPermission.Class.Resolve(vault, typeof(ObjectClass));
                        bool modified = false;
                        foreach (PropertyInfo pInfo in propertyInfos)
                        {
                            // exists turns true when an entry for this class has permissions, and
                            // valExists when that entry has this property.
                            JArray apc = (JArray)configuration["AssignmentClassPermissions"];
                            // Both flags are recomputed for every property, but exists does not
                            // depend on the property. Once any entry for the class has
                            // permissions, no value is copied and no entry is added for that
                            // class.
                            bool exists = false;
                            bool valExists = false;
                            if (apc != null)
                                foreach (JObject jObject in apc)
                                {
                                    if (jObject["AssignmentPermissions"] != null && jObject.ToObject<AssignmentClassPermissions>().Class?.ID == objectClass.ID)
                                    {
                                        exists = true;
                                        if (jObject["AssignmentPermissions"][pInfo.Name] != null)
                                        {
                                            valExists = true;
                                        }
                                    }
                                }
                            // Registry values are copied only while no configured entry for this
                            // class has permissions; a missing DWORD reads as 1.
                            if (!(exists) && RegistryHelper.ValueExists(rAssignmentClassOptions, pInfo.Name))
                            {
                                modified = true;
                                // The DWORD is cast directly to BooleanOptions and stored through
                                // reflection under the property of the same name.
                                BooleanOptions? val = (BooleanOptions)RegistryHelper.ReadDWORD(rAssignmentClassOptions, pInfo.Name, 1);
                                pInfo.SetValue(assignmentClassPermission.AssignmentPermissions, val);
                            }
                            else
                            {
                                if (!(valExists) && RegistryHelper.ValueExists(rAssignmentClassOptions, pInfo.Name))
                                {
                                    pInfo.SetValue(assignmentClassPermission.AssignmentPermissions, null);
                                }
                            }
                        }
                        if (modified)
                        {
                            // copyPath uses the count before the Add below, which is the new
                            // entry's index: with two existing entries it reads
                            // AssignmentClassPermissions[2].
                            details.Add(new UpgradeDetail(
                                copyPath: $"AssignmentClassPermissions[{classPermissions.Count}]",
                                sourceKey: SourceKey,
                                actionKey: ActionKey,
                                message: $"AssignmentClassPermissions generated from \"{rAssignmentClassOptions}\", for class \"{objectClass.Name} ({objectClass.ID})\".",
                                state: UpgradeState.Success));
                            classPermissions.Add(assignmentClassPermission);
                        }
                    }
                }
                // The array is rebuilt and written back even when no entry was added, and State
                // becomes Success in either case.
                configuration["AssignmentClassPermissions"] = JArray.FromObject(classPermissions.ToArray());
                actionResult.UpgradedJson = configuration.ToString(Formatting.Indented);
                actionResult.State = UpgradeState.Success;
            }
            // When no upgrade is needed, the result keeps the State and UpgradedJson it came with,
            // plus the copied details.
            return actionResult;
        }
    }
}
