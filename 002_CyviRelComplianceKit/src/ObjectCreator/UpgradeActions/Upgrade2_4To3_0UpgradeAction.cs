/*
 * Brings older create and copy rules to a newer shape by editing the parsed JSON in place.
 * IsUpgradeRequired and Upgrade walk the same rules, every element of CreateRules and CopyRules,
 * and test the same five conditions: legacy SilentSkip, AllowCopy or ShowCommand flags on rules
 * without RuleType; a SourceToAccessObjectProperty not in %X_Y% placeholder form; a Create section
 * lacking DefaultPropertyActionIsCopy; FileCopy items without Mode; and a Command with IconFile
 * but no IconType. Upgrade first calls IsUpgradeRequired on the raw string and then applies each
 * conversion rule by rule, adding a detail for some of them. It marks Success with indented JSON
 * when details exist or the tree differs from the input.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CyviRel.ComplianceKit.ObjectCreator.Enum;
using CyviRel.ComplianceKit.ObjectCreator.Model;
using CyviRel.ComplianceKit.QMS_Core.ConfigurationUpgrader;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Common;
using CyviRel.VAF.Module.ConfigurationUpgrader;
using CyviRelAPI;
using System.Runtime.CompilerServices;

namespace CyviRel.ComplianceKit.ObjectCreator.UpgradeActions
{
    public class Upgrade2_4To3_0UpgradeAction : ConfigurationUpgradeAction
    {
        public const string ACTION_KEY = "ObjectCreator_Upgrade2_4To3_0";

        public sealed override string ActionSummary { get; set; }

        public Upgrade2_4To3_0UpgradeAction(string sourceKey)
            : base(sourceKey, ACTION_KEY)
        {
            this.ActionSummary = TextResources.ObjectCreator_Upgrade2_4To3_ActionSummary;
        }

        public override bool IsUpgradeRequired(Vault vault, string configJson)
        {
            if (!string.IsNullOrWhiteSpace(configJson))
            {
                var configAsJObject = JObject.Parse(configJson);

                // The union selects every element of both CreateRules and CopyRules; a missing
                // array contributes nothing.
                var tokenList = configAsJObject.SelectTokens("$['CreateRules','CopyRules'][*]");

                foreach (var ruleToken in tokenList)
                {
                    // Legacy flags only count when the rule has no scalar RuleType. A rule that
                    // already carries RuleType keeps any leftover flags without triggering an
                    // upgrade.
                    if ((ruleToken.SelectToken("RuleType") as JValue) is null)
                    {
                        // SilentSkip is an old context property
                        // AllowCopy is an old context property
                        // Showcommand is an old context property
                        var silentSkip = ruleToken.SelectToken("SilentSkip");
                        var allowCopy = ruleToken.SelectToken("AllowCopy");
                        var showCommand = ruleToken.SelectToken("ShowCommand");

                        if (silentSkip != null || allowCopy != null || showCommand != null)
                        {
                            return true;
                        }
                    }

                    var sourceToken = ruleToken.SelectToken("Source");
                    if (sourceToken != null)
                    {
                        var sourceToAccessObjPropValue = sourceToken.SelectToken("SourceToAccessObjectProperty") as JValue;
                        if (sourceToAccessObjPropValue != null)
                        {
                            // The pattern accepts any string with a percent sign, a later
                            // underscore and a later percent sign, such as "%PROPERTY_1021%". A
                            // string like "1021", or a non-string value such as an integer, needs
                            // upgrading.
                            var regEx = new Regex("%.*_.*%");
                            if (sourceToAccessObjPropValue.Type != JTokenType.String
                                || !regEx.IsMatch(sourceToAccessObjPropValue.Value<string>()))
                                return true;

                        }
                    }

                    var createToken = ruleToken.SelectToken("Create");
                    if (createToken != null)
                    {
                        // Only presence is tested, so a DefaultPropertyActionIsCopy key holding
                        // null still counts as present.
                        var defaultPropAIsCopyToken = createToken.SelectToken("DefaultPropertyActionIsCopy");
                        if (defaultPropAIsCopyToken is null)
                        {
                            // this was added in the 2.4 upgrade.....
                            return true;
                        }
                    }

                    foreach (var fileCopyItem in ruleToken.SelectTokens("FileCopy[*]"))
                    {
                        // FileCopy items with no children are skipped.
                        if (fileCopyItem.HasValues)
                        {
                            // Mode must be a scalar. A missing Mode, or one holding an object or
                            // array, triggers the upgrade.
                            if (!(fileCopyItem.SelectToken("Mode") is JValue))
                                return true;
                        }
                    }

                    var commandToken = ruleToken.SelectToken("Command");
                    // The IconType key, whatever its value, marks the command as converted; only
                    // an IconFile without IconType needs the upgrade.
                    if (commandToken != null && commandToken.SelectToken("IconFile") != null && !((IDictionary<string, JToken>)commandToken).ContainsKey("IconType"))
                    {
                        return true;
                    }
                }

            }
            return false;
        }

        public override ConfigurationUpgradeActionResult Upgrade(Vault vault, string configJson, ConfigurationUpgradeActionResult actionResult)
        {
            // Details from earlier actions are copied, so this action appends to them.
            List<UpgradeDetail> details = new List<UpgradeDetail>(actionResult.Details);
            actionResult.Details = details;

            if (string.IsNullOrWhiteSpace(configJson))
            {
                actionResult.UpgradedJson = configJson;
                actionResult.State = UpgradeState.UpgradeNotRequired;
                return actionResult;
            }

            JObject configJObj;
            // A parse failure becomes an Error result, with the exception text in a detail, rather
            // than escaping the method.
            try
            {
                configJObj = JObject.Parse(configJson);
            }
            catch (Exception ex)
            {
                SysUtils.ReportErrorToEventLog($"{QMSCore.EventSourceId}", ex);
                actionResult.State = UpgradeState.Error;
                actionResult.FailureReason = $"Failed to parse configuration.";
                details.Add(new UpgradeDetail("", this.SourceKey, this.ActionKey, String.Join("\n", QMS_Core.ConfigurationUpgrader.ConfigurationUpgrader.ExceptionForDisplay(ex)), UpgradeState.Error));
                return actionResult;
            }
            
            // IsUpgradeRequired parses the original string again. When it finds nothing, State and
            // UpgradedJson come back as received and configJObj is discarded.
            if (this.IsUpgradeRequired(vault, configJson))
            {
                var tokenList = configJObj.SelectTokens("$['CreateRules','CopyRules'][*]");

                foreach (var ruleToken in tokenList)
                {
                    // This is the same gate as in IsUpgradeRequired: legacy flags are handled only
                    // for rules without a scalar RuleType.
                    if ((ruleToken.SelectToken("RuleType") as JValue) is null)
                    {
                        string upgadedComments = string.Empty;

                        // SilentSkip is an old context property
                        // AllowCopy is an old context property
                        // Showcommand is an old context property
                        var silentSkip = ruleToken.SelectToken("SilentSkip");
                        var allowCopy = ruleToken.SelectToken("AllowCopy");
                        var showCommand = ruleToken.SelectToken("ShowCommand");

                        if (silentSkip != null || allowCopy != null || showCommand != null)
                        {
                            // Parent.Path is the path of the array holding the rule, so only copy
                            // rules gain a RuleType. For create rules the flags are just removed,
                            // upgadedComments stays empty, and the detail lists only the removed
                            // properties.
                            if (ruleToken.Parent.Path == "CopyRules")
                            {
                                // Flags map to RuleType in priority order. A true SilentSkip gives
                                // SilentSkip. Otherwise a missing, null or false AllowCopy gives
                                // PreventCopy. Otherwise a missing or true ShowCommand gives
                                // AllowAndShow, and a false or null one gives AllowCopy. For
                                // example, {"AllowCopy": true} becomes AllowAndShow, {"AllowCopy":
                                // true, "ShowCommand": false} becomes AllowCopy, and
                                // {"ShowCommand": true} alone becomes PreventCopy.
                                var bSilentSkip = silentSkip != null && silentSkip.Type != JTokenType.Null && silentSkip.Value<bool>();
                                var bAllowCopy = allowCopy != null && allowCopy.Type != JTokenType.Null && allowCopy.Value<bool>();
                                var bShowCommand = showCommand == null || (showCommand.Type != JTokenType.Null && showCommand.Value<bool>());
                                (ruleToken as JObject).Add(new JProperty("RuleType", (bSilentSkip ? RuleType.SilentSkip : (!bAllowCopy ? RuleType.PreventCopy : bShowCommand ? RuleType.AllowAndShow : RuleType.AllowCopy)).ToString()));
                                upgadedComments += $"Upgraded Create object. A \"RuleType\" property was added as a replacement for deprecated properties.";
                            }

                            // Each flag is deleted by removing its JProperty parent, and the
                            // removed names are listed in the detail message.
                            var removedTokenList = new List<string>();
                            if (silentSkip != null)
                            {
                                removedTokenList.Add("SilentSkip");
                                silentSkip.Parent.Remove();
                            }
                            if (allowCopy != null)
                            {
                                removedTokenList.Add("AllowCopy");
                                allowCopy.Parent.Remove();
                            }
                            if (showCommand != null)
                            {
                                removedTokenList.Add("ShowCommand");
                                showCommand.Parent.Remove();
                            }

                            details.Add(new UpgradeDetail(ruleToken.Path, this.SourceKey, this.ActionKey, $"{upgadedComments}{(removedTokenList.Any() ? $" Removed properties = [ { string.Join(",", removedTokenList) } ]." : "")}", UpgradeState.Success));
                        }
                    }

                    var sourceToken = ruleToken.SelectToken("Source");
                    if (sourceToken != null)
                    {
                        var sourceToAccessObjPropValue = sourceToken.SelectToken("SourceToAccessObjectProperty") as JValue;
                        if (sourceToAccessObjPropValue != null)
                        {
                            //is a guid
                            System.Guid sourceToAccessObjPropGuid;
                            var regEx = new Regex("%.*_.*%");
                            // Three shapes are rewritten into a %PROPERTY_...% placeholder. An
                            // integer such as 1021 becomes "%PROPERTY_1021%". A GUID string is
                            // inserted unchanged. Any other string not already matching the
                            // pattern is wrapped in braces, so "abc" becomes "%PROPERTY_{abc}%".
                            // Strings that already match are left alone, and none of these edits
                            // adds a detail entry.
                            if (sourceToAccessObjPropValue.Type == JTokenType.Integer)
                            {
                                sourceToAccessObjPropValue.Value = $"%PROPERTY_{sourceToAccessObjPropValue.Value<Int32>()}%";
                            }
                            else if (sourceToAccessObjPropValue.Type == JTokenType.String && Guid.TryParse(sourceToAccessObjPropValue.Value<string>(), out sourceToAccessObjPropGuid))
                            {
                                sourceToAccessObjPropValue.Value = $"%PROPERTY_{sourceToAccessObjPropValue.Value<string>()}%";
                            }
                            else if (sourceToAccessObjPropValue.Type == JTokenType.String && !regEx.IsMatch(sourceToAccessObjPropValue.Value<string>()))
                            {
                                sourceToAccessObjPropValue.Value = $"%PROPERTY_{{{sourceToAccessObjPropValue.Value<string>()}}}%";
                            }
                        }
                    }
                    
                    var createToken = ruleToken.SelectToken("Create");
                    if (createToken != null)
                    {
                        // The added DefaultPropertyActionIsCopy is true for copy rules and false
                        // for create rules. This edit adds no detail entry either, so only the
                        // DeepEquals test at the end detects it.
                        var isCopyRule = (ruleToken.Parent.Path == "CopyRules");
                        var defaultPropAIsCopyToken = createToken.SelectToken("DefaultPropertyActionIsCopy");
                        if (defaultPropAIsCopyToken is null)
                        {
                            // this was added in the 2.4 upgrade.....
                            defaultPropAIsCopyToken = new JProperty("DefaultPropertyActionIsCopy", isCopyRule);
                            (createToken as JObject).Add(defaultPropAIsCopyToken);
                        }
                    }
                    
                    // Each FileCopy item is handled on its own and gets its own detail entry,
                    // keyed by the item's path.
                    foreach (var fileCopyItem in ruleToken.SelectTokens("FileCopy[*]"))
                    {
                        if (fileCopyItem.HasValues)
                        {
                            if (!(fileCopyItem.SelectToken("Mode") is JValue))
                            {
                                // Only a boolean true CopyContent selects Copy mode; anything
                                // else gives Drop.
                                var bCopyContent = false;
                                var copyContentToken = fileCopyItem.SelectToken("CopyContent");
                                if (copyContentToken != null && copyContentToken.Type == JTokenType.Boolean)
                                {
                                    if (copyContentToken.Value<bool>())
                                        bCopyContent = true;
                                }

                                // For example, {"CopyContent": true, "DropFile": false} ends as
                                // {"Mode": "Copy"}. A string "true" for CopyContent still gives
                                // Drop, because only a Boolean token is read.
                                JProperty propertyToAdd = new JProperty("Mode", bCopyContent ? CreateObject.FileCopyMode.Copy.ToString() : CreateObject.FileCopyMode.Drop.ToString());
                                (fileCopyItem as JObject).Add(propertyToAdd);
                                var removedTokenList = new List<string>();
                                if (copyContentToken != null)
                                {
                                    removedTokenList.Add("CopyContent");
                                    copyContentToken.Parent.Remove();
                                }
                                // DropFile is removed without its value being read; Mode depends
                                // on CopyContent alone.
                                var dropFileToken = fileCopyItem.SelectToken("DropFile");
                                if (dropFileToken != null)
                                {
                                    removedTokenList.Add("DropFile");
                                    dropFileToken.Parent.Remove();
                                }
                                details.Add(new UpgradeDetail(fileCopyItem.Path, this.SourceKey, this.ActionKey, $"Upgraded FileCopy object. A \"Mode\" property was added as a replacement for deprecated properties.{(removedTokenList.Any() ? $" Removed properties = [ { string.Join(",", removedTokenList) } ]." : "")}", UpgradeState.Success));
                            }
                        }

                    }

                    var commandToken = ruleToken.SelectToken("Command");
                    if (commandToken != null)
                    {
                        var iconFileToken = commandToken.SelectToken("IconFile");
                        if (iconFileToken != null && !((IDictionary<string, JToken>)commandToken).ContainsKey("IconType"))
                        {
                            string comments = string.Empty;
                            int? iconFileID = null;
                            // A numeric string is read as a built-in icon ID, so "3" gives
                            // IconType "DefaultIcon" with DefaultIcon 3. Any other string is kept
                            // as a custom path under IconFilePath, with IconType "Custom".
                            if (iconFileToken.Type == JTokenType.String)
                            {
                                int id = -1;
                                if (int.TryParse(iconFileToken.Value<string>(), out id))
                                {
                                    iconFileID = id;
                                }
                                else
                                {
                                    JProperty propertyToAdd = new JProperty("IconType", "Custom");
                                    (commandToken as JObject).Add(propertyToAdd);
                                    JProperty propertyToAdd2 = new JProperty("IconFilePath", iconFileToken.Value<string>());
                                    (commandToken as JObject).Add(propertyToAdd2);
                                    comments += "Converted custom IconFile value to IconType object. ";
                                }
                            }

                            // Integers and numeric strings share this branch. An IconFile of
                            // another type, such as null or a Boolean, gets no IconType at all and
                            // is only removed.
                            if (iconFileID != null || iconFileToken.Type == JTokenType.Integer)
                            {
                                JProperty propertyToAdd = new JProperty("IconType", "DefaultIcon");
                                (commandToken as JObject).Add(propertyToAdd);
                                JProperty propertyToAdd2 = new JProperty("DefaultIcon", (iconFileID != null ? iconFileID : iconFileToken.Value<int>()));
                                (commandToken as JObject).Add(propertyToAdd2);
                                comments += "Converted default IconFile value to IconType object. ";
                            }
                            // The check above guarantees that IconFile exists, so it is removed in
                            // every case.
                            if (iconFileToken != null)
                            {
                                comments += "Removed IconFile property.";
                                iconFileToken.Parent.Remove();
                            }
                            details.Add(new UpgradeDetail(ruleToken.Path, this.SourceKey, this.ActionKey, comments, UpgradeState.Success));
                        }
                    }
                }
                // details also holds entries copied from earlier actions, so any of those is
                // enough for Success here. The DeepEquals comparison against a fresh parse catches
                // edits that add no detail, such as the placeholder rewrites and the
                // DefaultPropertyActionIsCopy default.
                if (details.Any() || !JToken.DeepEquals(configJObj, JObject.Parse(configJson)))
                {
                    actionResult.State = UpgradeState.Success;
                    actionResult.UpgradedJson = configJObj.ToString(Formatting.Indented);
                }
            }
            // When nothing triggered Success, State is returned as it came in, and UpgradedJson is
            // left unset.
            return actionResult;
        }
    }
}
