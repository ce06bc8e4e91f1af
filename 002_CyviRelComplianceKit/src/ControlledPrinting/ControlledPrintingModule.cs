/*
 * Runs controlled printing of vault documents and checks its configuration before use.
 * ValidateConfiguration checks the printing rules, then the workflow configurations they name,
 * then the PDF processor prerequisite, and stores the overall result with SetValidity, which most
 * extension methods test before doing any work. CreateControlledPrint is the main path. It checks
 * the selected document and the caller's rule, creates a tracking item, renders it to a temporary
 * PDF through the PDF processor module, stores that file as a printout item, and moves the
 * tracking item through its request-print transition. ConfirmPrint later moves the tracking item
 * through an OK or failed transition. The BeforeCheckInChanges handler reacts to those same
 * transitions, and both destroy the printout item unless the rule keeps the file. The remaining
 * extension methods return configuration, matching rules or pending tracking items as JSON.
 */
using Aspose.Pdf.Facades;
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.PDFProcessor;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.DomainAdministration;
using CyviRel.VAF.Configuration.Placeholders;
using CyviRel.VAF.Core;
using CyviRel.VAF.Extensions;
using CyviRel.VAF.MultiserverMode;
using CyviRel.VAF.Placeholders;
using CyviRelAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using File = System.IO.File;
using CyviRel.VAF.Configuration.Dialog;
using CyviRel.VAF.Configuration.Logging;

namespace CyviRel.ComplianceKit.ControlledPrinting
{
    using Aspose.Pdf;
    using System.IO;

    /// <summary>
    /// Main module class. 
    /// </summary>
    public class ControlledPrintingModule : CKBasicModule
    {
        /// <summary>
        /// Logging instance for this class. Do not use Static constructor with context based logging!
        /// Class is constructed in the VAF Thread, but may access the logger from multiple threads.
        /// </summary>
        readonly CyviRel.VAF.Configuration.Logging.ILogger logger = CyviRel.VAF.Configuration.Logging.LogManager.GetLogger(typeof(ControlledPrintingModule));

        /// <summary>
        /// Looks up the PDF processor module by its configuration key on every access. It returns
        /// null when the module is missing, has no configuration or is disabled, so callers cannot
        /// tell a disabled processor from an absent one. ValidateConfiguration relies on that null
        /// to report a missing PDF setup, and CreateControlledPrint uses the returned module to
        /// render the printout.
        /// </summary>
        internal CyviRel.ComplianceKit.PDFProcessor.PDFProcessorModule PdfProcessorModule
        {
            get
            {
                // The explicit cast throws InvalidCastException when the object registered under
                // this key is of another type. A null result passes through the cast and is
                // handled on the next line.
                var module = (CyviRel.ComplianceKit.PDFProcessor.PDFProcessorModule)ModuleManager.GetModule("M-Files.ComplianceKit.PDFProcessor");
                if (module == null || module.Configuration == null || !module.Configuration.Enabled) return null;

                return module;
            }
        }

        /// <summary>
        /// Module configuration is determined with this property.
        /// </summary>
        public ControlledPrintingConfiguration Config => (ControlledPrintingConfiguration)Configuration;

        public ControlledPrintingModule()
        {

        }

        /// <summary>
        /// This type must match the cast in the Config property, otherwise every read of Config
        /// throws.
        /// </summary>
        public override Type GetConfigType()
            => typeof(ControlledPrintingConfiguration);

        /// <summary>
        /// The key under which LoadConfiguration reads this module's stored configuration.
        /// </summary>
        public override string GetConfigKey()
            => "M-Files.ComplianceKit.ControlledPrinting";

        public override string GetModuleName()
            => "Controlled Printing";
        public override string GetModuleDescription()
            => TextResources.ControlledPrintingModuleDescription;

        /// <summary>
        /// Replaces the current configuration with the one stored for this vault under GetConfigKey
        /// and StorageKey. Validity is set separately, at the end of ValidateConfiguration.
        /// </summary>
        public override void LoadConfiguration(Vault vault)
            => this.Configuration = this.ModuleManager.ConfigurationStorage.Load<ControlledPrintingConfiguration>(vault, this.GetConfigKey(), this.StorageKey);

        /// <summary>
        /// Only checks that the text deserializes. The resulting object is discarded, and malformed
        /// text surfaces as whatever exception the deserializer throws.
        /// </summary>
        public override void ValidateConfigurationSyntax(string configurationData)
            => this.ModuleManager.ConfigurationStorage.Deserialize<ControlledPrintingConfiguration>(configurationData);

        /// <summary>
        /// Checks the whole configuration in stages: metadata structure, notification dialog and
        /// save button, each printing rule, the workflow configurations (only when everything
        /// before passed), the PDF processor prerequisite, and a trial JSON serialization (again
        /// only when still valid). Once any step sets invalid it stays true. The method reports
        /// through validationResult and then calls SetValidity, so other methods learn the outcome
        /// only through Valid().
        /// </summary>
        public override void ValidateConfiguration(Vault vault, ValidationResultBase validationResult)
        {
            bool invalid = false;

            // The `!check || invalid` form runs the validator first. Every check therefore still
            // runs and reports its own failures after an earlier one has already set invalid.
            invalid = !this.ModuleManager.MetadataStructureValidator.ValidateItem(vault, Configuration, typeof(ControlledPrintingConstants),
                validationResult, null, 15) || invalid;
            invalid = !this.ModuleManager.MetadataStructureValidator.ValidateItem(vault, Configuration, Config,
                validationResult, null, 15) || invalid;

            // Title and body are only required when the dialog is enabled. A null value is
            // reported as missing, and a non-null value must pass its own Validate call.
            bool notificationValid = true;
            if (Config.NotificationDialogAfterClickPrint)
            {
                if (Config.NotificationDialogTitle != null)
                {
                    if (!Config.NotificationDialogTitle.Validate(validationResult, Configuration, TextResources.CustomFailureTypeConfiguration, nameof(Config.NotificationDialogTitle)))
                    {
                        notificationValid = false;
                    }
                }
                else
                {
                    validationResult.MissingValue(Configuration, nameof(Config.NotificationDialogTitle));
                    notificationValid = false;
                }

                if (Config.NotificationDialogBody != null)
                {
                    if (!Config.NotificationDialogBody.Validate(validationResult, Configuration, TextResources.CustomFailureTypeConfiguration, nameof(Config.NotificationDialogBody)))
                    {
                        notificationValid = false;
                    }
                }
                else
                {
                    validationResult.MissingValue(Configuration, nameof(Config.NotificationDialogBody));
                    notificationValid = false;
                }
            }

            // With controlled save on, a save button name is required. With it off, the name is
            // cleared here, so validation also changes the configuration that later reads see.
            bool buttonValid = true;
            if (Config.EnableControlledSave)
            {
                if (Config.SaveButtonName != null)
                {
                    buttonValid = Config.SaveButtonName.Validate(validationResult, Configuration, TextResources.CustomFailureTypeConfiguration, nameof(Config.SaveButtonName));
                }
                else
                {
                    validationResult.MissingValue(Configuration, nameof(Config.SaveButtonName));
                    buttonValid = false;
                }
            }
            else
            {
                Config.SaveButtonName = null;
            }


            // Folds the dialog and button results into the overall flag.
            if (!buttonValid || !notificationValid)
            {
                invalid = true;
            }

            // ruleNumber is one-based, counts only non-null rules, and is used in the message for
            // an unnamed rule. It is incremented after each rule's checks.
            int ruleNumber = 1;
            if (Config != null && Config.ConfigurationRules != null && Config.ConfigurationRules.Any())
            {
                List<string> rNames = new List<string>();
                // Null entries are filtered out here and do not consume a ruleNumber.
                foreach (var rule in Config.ConfigurationRules.Where(x => x != null))
                {
                    if (rule != null)
                    {
                        #region rule name
                        // A blank name is reported with the rule's position. A repeated name is
                        // reported once per repeat, so three rules named "A" give two duplicate
                        // failures. Blank names are also added to rNames, but they never reach the
                        // duplicate test because the blank check comes first.
                        if (string.IsNullOrWhiteSpace(rule.RuleName))
                        {
                            validationResult.ReportCustomFailure(Configuration, TextResources.CustomFailureTypeConfiguration, nameof(PrintingConfigurationDefinition.RuleName),
                                string.Format(TextResources.CPErrorMissingConfigurationRuleName, ruleNumber));
                            invalid = true;
                        }
                        else if (rNames.Contains(rule.RuleName))
                        {
                            validationResult.ReportCustomFailure(Configuration, TextResources.CustomFailureTypeConfiguration, rule.RuleName,
                                TextResources.CPErrorDuplicateRuleName);
                            invalid = true;
                        }
                        rNames.Add(rule.RuleName);
                        #endregion rule name

                        #region rule display name
                        // An unnamed rule is labelled by its zero-based list index, which counts
                        // null entries, while ruleNumber is one-based and skips nulls. Example: in
                        // a list without nulls, an unnamed third entry is "rule 3" in the name
                        // error but "Rule: 2" in every later message. IndexOf returns the first
                        // equal entry, so a rule instance listed twice gets the first index.
                        var condRName = string.IsNullOrWhiteSpace(rule.RuleName) ? "Rule: " + Config.ConfigurationRules.IndexOf(rule) : rule.RuleName;
                        string dispNamePrefix = condRName;
                        string dispNamePostfix = nameof(PrintingConfigurationDefinition.RuleDisplayName);
                        // dispNameInvalid holds the value Validate returns and starts false. A
                        // null display name, which is reported as missing, and a display name
                        // whose Validate returns false both set invalid below.
                        var dispNameInvalid = false;
                        if (rule.RuleDisplayName != null)
                        {
                            dispNameInvalid = rule.RuleDisplayName.Validate(validationResult, Configuration, TextResources.CustomFailureTypeConfiguration, $"{dispNamePrefix}.{dispNamePostfix}");
                        }
                        else
                        {
                            validationResult.MissingValue(Configuration, $"{dispNamePrefix}.{dispNamePostfix}");
                        }
                        if (!dispNameInvalid)
                        {
                            invalid = true;
                        }
                        #endregion rule display name

                        #region rendition instruction

                        // Every rule needs a resolved rendition instruction, because
                        // CreateControlledPrint reads its ObjID to open the processing
                        // instruction.
                        if (rule.PDFRenditionInstruction.IsNullOrUnresolved())
                        {
                            validationResult.ReportCustomFailure(Configuration, TextResources.CustomFailureTypeConfiguration, nameof(PrintingConfigurationDefinition.PDFRenditionInstruction),
                                string.Format(TextResources.CPErrorMissingRenditionInstruction, condRName));
                            invalid = true;
                        }
                        #endregion rendition instruction

                        #region allowed for
                        // AllowedFor entries are placeholders that must expand, in client context,
                        // to a value: the first loop requires the built-in users list, the second
                        // the built-in user groups list. Each entry is reported under a setting
                        // name such as "RuleA.UserPropertyPlaceholders[0]".
                        if (rule.AllowedFor != null)
                        {
                            // user property placeholders
                            if (!rule.AllowedFor.UserPropertyPlaceholders.IsNullOrEmpty())
                            {

                                for (var i = 0; i < rule.AllowedFor.UserPropertyPlaceholders.Count; i++)
                                {
                                    string user = rule.AllowedFor.UserPropertyPlaceholders[i];
                                    string userPostfix = $"{dispNamePrefix}.UserPropertyPlaceholders[{i}]";

                                    // A new PlaceholderValidator is built for each entry. The call
                                    // comes before `|| invalid`, so each placeholder is checked
                                    // and reported even after the configuration is already
                                    // invalid.
                                    invalid = !new PlaceholderValidator(vault: vault,
                                                                moduleConfiguration: Config,
                                                                validationResults: validationResult,
                                                                templateSettings: null
                                                    ).ValidatePlaceholder(placeholder: user,
                                                                        settingName: userPostfix,
                                                                        requireValue: true,
                                                                        fromClient: true,
                                                                        contexts: new ExpansionContextType[] { ExpansionContextType.CLIENT },
                                                                        types: new int[] { (int)MFBuiltInValueList.MFBuiltInValueListUsers }) || invalid;
                                }
                            }

                            // user group property placeholders
                            if (!rule.AllowedFor.UserGroupPropertyPlaceholders.IsNullOrEmpty())
                            {

                                for (var i = 0; i < rule.AllowedFor.UserGroupPropertyPlaceholders.Count; i++)
                                {
                                    string userGroup = rule.AllowedFor.UserGroupPropertyPlaceholders[i];
                                    string userGroupPostfix = $"{dispNamePrefix}.UserGroupPropertyPlaceholders[{i}]";

                                    invalid = !new PlaceholderValidator(vault: vault,
                                                                moduleConfiguration: Config,
                                                                validationResults: validationResult,
                                                                templateSettings: null
                                                    ).ValidatePlaceholder(placeholder: userGroup,
                                                                        settingName: userGroupPostfix,
                                                                        requireValue: true,
                                                                        fromClient: true,
                                                                        contexts: new ExpansionContextType[] { ExpansionContextType.CLIENT },
                                                                        types: new int[] { (int)MFBuiltInValueList.MFBuiltInValueListUserGroups }) || invalid;
                                }
                            }
                        }

                        #endregion allowed for


                        #region property exclusions
                        // A property listed for copying is rejected when its ID is in the PDF
                        // processor's SystemPropertiesToNotCopy list or in the fixed ID array
                        // below. Every such property is reported by name.
                        if (!rule.DocPropertiesToCopy.IsNullOrEmpty())
                        {
                            int[] DataSchedulePropsProps = new int[] { 100, 101, 38, 39, 99 };

                            foreach (MFIdentifier pExclusion in rule.DocPropertiesToCopy)
                            {
                                if (pExclusion != null && (PDFProcessor.PDFProcessor.SystemPropertiesToNotCopy.Contains(pExclusion.ID) || DataSchedulePropsProps.Contains(pExclusion.ID)))
                                {
                                    // The property definition is fetched only to get its name for
                                    // the message. The report is flagged as information only, yet
                                    // the property still marks the configuration invalid.
                                    var prop = vault.PropertyDefOperations.GetPropertyDef(pExclusion.ID);
                                    validationResult.ReportCustomFailure(Configuration, TextResources.CustomFailureTypeConfiguration, new MFIdentifier(prop.Name), string.Format(TextResources.CPErrorProhibitedPropertyToCopy, prop.Name), informationOnly: true);
                                    invalid = true;
                                }
                            }
                        }
                        #endregion property exclusions


                        #region tracking item class & workflow

                        // When the tracking item class forces a workflow, the rule's workflow must
                        // be that same workflow; either way the rule's workflow also needs its own
                        // entry in Workflows. A rule without a resolved workflow fails in the else
                        // branch. Example: a class forcing workflow 5 with a rule naming workflow
                        // 7 gives the overriding error, while a rule naming 5 passes that test and
                        // then still needs a Workflows entry for 5.
                        var classForcesWF = false;
                        var forcedWorkflow = -1;
                        var forcedWFName = "";
                        if (!MFIdentifier.IsNullOrUnresolved(rule.TrackingItemClass))
                        {
                            // forcedWFName takes the class name, so the overriding message names
                            // the class that forces the workflow.
                            var classDef = (ObjectClass)vault.ClassOperations.GetObjectClass(rule.TrackingItemClass);
                            if (classDef.ForceWorkflow)
                            {
                                classForcesWF = true;
                                forcedWorkflow = classDef.Workflow;
                                forcedWFName = classDef.Name;
                            }
                        }

                        if (!MFIdentifier.IsNullOrUnresolved(rule.TrackingItemWorkflow))
                        {
                            if (classForcesWF && forcedWorkflow != rule.TrackingItemWorkflow.ID)
                            {
                                validationResult.ReportCustomFailure(Configuration, TextResources.CustomFailureTypeConfiguration, nameof(PrintingConfigurationDefinition.TrackingItemWorkflow),
                                    string.Format(TextResources.CPErrorOverridingForcedWorkflow, forcedWFName));
                                invalid = true;
                            }
                            else if (Config.GetWorkflowConfiguration(rule.TrackingItemWorkflow, false) == null)
                            {
                                validationResult.ReportCustomFailure(Configuration, TextResources.CustomFailureTypeConfiguration, nameof(PrintingConfigurationDefinition.TrackingItemWorkflow),
                                    TextResources.CPErrorMissingWorkflowConfiguration);
                                invalid = true;
                            }
                        }
                        else
                        {
                            validationResult.ReportCustomFailure(Configuration, TextResources.CustomFailureTypeConfiguration, nameof(PrintingConfigurationDefinition.TrackingItemWorkflow),
                                string.Format(TextResources.CPErrorMissingWorkflowForRule, condRName));
                            invalid = true;
                        }

                        #endregion tracking item class

                        ruleNumber++;
                    }
                }
            }

            #region wf configurations
            // Workflow configurations are only examined when every earlier check passed. The loop
            // stops after the first workflow that fails, so failures from at most one workflow are
            // reported per run.
            if (!invalid)
            {
                foreach (var config in Config.Workflows)
                {
                    // Null entries are skipped. A workflow with no available-for-printing states
                    // fails at once, and the break ends the whole workflow loop.
                    if (config != null)
                    {
                        // state validations
                        if (config.AvailableForPrintingStates.Count < 1)
                        {
                            validationResult.ReportCustomFailure(Configuration, TextResources.CustomFailureTypeConfiguration, nameof(Config.Workflows),
                                string.Format(TextResources.CPErrorWorkflowMissingAvailableStates, config.Workflow.ToString()));
                            invalid = true;
                            break;
                        }

                        #region transition rules

                        // Loaded once per workflow. Its StateTransitions collection is what every
                        // transition check below searches.
                        var wf = vault.WorkflowOperations.GetWorkflowAdmin(config.Workflow.ID);

                        // inputFailedInstruction records the first transition that failed a check,
                        // and failedInstructionName records which setting it came from. Both feed
                        // the single report further down.
                        var inputValid = false;
                        MFIdentifier inputFailedInstruction = null;
                        string failedInstructionName = "";

                        // The request-print transition must start from the configured initial
                        // state. A failure here sets invalid, which skips the OK and failed
                        // transition checks below because both test !invalid.
                        if (!IsTransitionAvailable(wf.StateTransitions, config.RequestPrintTransition, config.InitialState))
                        {
                            inputFailedInstruction = config.RequestPrintTransition;
                            failedInstructionName = nameof(WorkflowConfiguration.RequestPrintTransition);
                            invalid = true;
                        }

                        #region print ok transitions
                        // Each OK transition must start from at least one available-for-printing
                        // state. The first one that starts from none is recorded and ends this
                        // loop. Example: with available states {20, 21}, OK transition 30 defined
                        // only from state 22 fails, while the same transition defined from 21
                        // passes.
                        if (!invalid && config != null && !config.PrintOkTransitions.IsNullOrEmpty())
                        {
                            foreach (var okPrintTransition in config.PrintOkTransitions)
                            {
                                if (okPrintTransition != null)
                                {
                                    inputValid = false;

                                    if (!config.AvailableForPrintingStates.IsNullOrEmpty())
                                    {
                                        foreach (var fromState in config.AvailableForPrintingStates)
                                        {
                                            if (fromState != null)
                                            {
                                                if (IsTransitionAvailable(wf.StateTransitions, okPrintTransition, fromState))
                                                {
                                                    inputValid = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                    if (!inputValid)
                                    {
                                        inputFailedInstruction = okPrintTransition;
                                        failedInstructionName = nameof(WorkflowConfiguration.PrintOkTransitions);
                                        invalid = true;
                                        break;
                                    }
                                }
                            }
                        }
                        #endregion print ok transitions

                        #region print failed transitions
                        // Failed transitions follow the same rule, and this check only runs when
                        // nothing above failed, so at most one failing transition is recorded per
                        // workflow.
                        if (!invalid && !config.PrintFailedTransitions.IsNullOrEmpty())
                        {
                            foreach (var failedPrintTransition in config.PrintFailedTransitions)
                            {
                                if (failedPrintTransition != null)
                                {
                                    inputValid = false;

                                    if (!config.AvailableForPrintingStates.IsNullOrEmpty())
                                    {
                                        foreach (var fromState in config.AvailableForPrintingStates)
                                        {
                                            if (fromState != null)
                                            {
                                                if (IsTransitionAvailable(wf.StateTransitions, failedPrintTransition, fromState))
                                                {
                                                    inputValid = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                    if (!inputValid)
                                    {
                                        inputFailedInstruction = failedPrintTransition;
                                        failedInstructionName = nameof(WorkflowConfiguration.PrintFailedTransitions);
                                        invalid = true;
                                        break;
                                    }
                                }
                            }
                        }
                        #endregion print failed transitions

                        // Only a transition failure is reported here; the missing-states case
                        // above has its own message.
                        if (!inputFailedInstruction.IsNullOrUnresolved())
                        {
                            validationResult.ReportCustomFailure(Configuration, TextResources.CustomFailureTypeConfiguration, nameof(Config.Workflows),
                                string.Format(TextResources.CPErrorInvalidTransitionFromState, config.Workflow.ToString(), failedInstructionName, inputFailedInstruction));
                        }

                        #endregion transition rules

                        #region available printing states
                        // The reverse check: every available-for-printing state must be the
                        // starting state of at least one OK transition and at least one failed
                        // transition, so that ConfirmPrint finds a transition for either outcome.
                        // An empty PrintFailedTransitions list therefore fails as soon as any
                        // available state exists. The first state lacking either kind is reported
                        // and ends the loop. This section runs even when the transition checks
                        // above already failed.
                        if (!config.AvailableForPrintingStates.IsNullOrEmpty())
                        {
                            foreach (var toState in config.AvailableForPrintingStates)
                            {
                                if (toState != null)
                                {
                                    bool confirmOKMatchFound = false;
                                    bool confirmFailedMatchFound = false;

                                    if (!config.PrintOkTransitions.IsNullOrEmpty())
                                    {
                                        foreach (var okPrintTransition in config.PrintOkTransitions)
                                        {
                                            if (okPrintTransition != null)
                                            {
                                                if (IsTransitionAvailable(wf.StateTransitions, okPrintTransition, toState))
                                                {
                                                    confirmOKMatchFound = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                    if (!confirmOKMatchFound)
                                    {
                                        validationResult.ReportCustomFailure(Configuration, TextResources.CustomFailureTypeConfiguration, nameof(Config.Workflows),
                                        string.Format(TextResources.CPErrorWorkflowMissingConfirmationTransition, config.Workflow.ToString(), nameof(WorkflowConfiguration.PrintOkTransitions), toState.ToString()));
                                        invalid = true;
                                        break;
                                    }

                                    if (!config.PrintFailedTransitions.IsNullOrEmpty())
                                    {
                                        foreach (var failedPrintTransition in config.PrintFailedTransitions)
                                        {
                                            if (failedPrintTransition != null)
                                            {
                                                if (IsTransitionAvailable(wf.StateTransitions, failedPrintTransition, toState))
                                                {
                                                    confirmFailedMatchFound = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                    if (!confirmFailedMatchFound)
                                    {
                                        validationResult.ReportCustomFailure(Configuration, TextResources.CustomFailureTypeConfiguration, nameof(Config.Workflows),
                                        string.Format(TextResources.CPErrorWorkflowMissingConfirmationTransition, config.Workflow.ToString(), nameof(WorkflowConfiguration.PrintFailedTransitions), toState.ToString()));
                                        invalid = true;
                                        break;
                                    }
                                }
                            }
                        }
                        #endregion rule handling on target states
                    }
                    if (invalid) break;
                }
            }
            #endregion wf configurations

            // The PDF processor module must be present and enabled, and its CreatedFrom list must
            // contain an alias matching this module's CreatedFromSpecificVersion property alias,
            // compared case-insensitively. This check runs regardless of the earlier result.
            if (PdfProcessorModule == null || PdfProcessorModule.Config.CreatedFrom == null || !PdfProcessorModule.Config.CreatedFrom.Any(p => string.Compare(ControlledPrintingConstants.Properties.CreatedFromSpecificVersion.Alias, p.Alias, true) == 0))
            {
                validationResult.ReportCustomFailure(Configuration, TextResources.CustomFailureTypeConfiguration, "PDFProcessor",
                    TextResources.CPErrorMissingPDFConfiguration);
                invalid = true;
            }

            // As the last step, a configuration that is still valid must also serialize to JSON.
            // Any exception is caught, and its full text is placed in the failure message.
            if (!invalid)
            {
                try
                {
                    Config.GetConfigurationAsJson(vault);
                }
                catch (Exception e)
                {
                    validationResult.ReportCustomFailure(Configuration, TextResources.CustomFailureTypeConfiguration, "GetConfigurationAsJSON",
                        string.Format(TextResources.CPErrorInvalidConfigurationSerializationFailed, e));
                    invalid = true;
                }
            }

            // Stores the outcome on the configuration. CreateControlledPrint, ConfirmPrint, both
            // printout listing methods and Start read it back through Valid().
            this.Configuration.SetValidity(!invalid);
        }


        /// <summary>
        /// Adds this module's client settings under the "controlledPrinting" key, overwriting any
        /// entry already stored under that key.
        /// </summary>
        public override void AppendConfigurationForClient(EventHandlerEnvironment env, Dictionary<string, object> configuration)
        {
            configuration["controlledPrinting"] = Config.GetConfigurationForClient(env.Vault);
        }

        /// <summary>
        /// Get controlled printing configurations.
        /// </summary>
        [VaultExtensionMethod("ControlledPrinting.GetConfigurations", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string GetConfigurations(EventHandlerEnvironment env)
        {
            // check inputs
            if (env.InputParams == null || env.InputParams.Count < 1)
                throw new ArgumentException("InputParams");
            // The first parameter must echo the method name. The result is the same configuration
            // JSON that the last validation step serializes.
            if (env.InputParams[0] != "ControlledPrinting.GetConfigurations")
                throw new ArgumentException("InputParams[ 0 ]");

            // Get the module config for client
            return Config.GetConfigurationAsJson(env.Vault);
        }


        /// <summary>
        /// Resolves the "Printout Item" object that references the given document tracking item.
        /// </summary>
        [VaultExtensionMethod("ControlledPrinting.ResolvePrintoutFromTrackingItem", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string ResolvePrintoutFromTrackingItem(EventHandlerEnvironment env)
        {
            // Expects InputParams[1] to be the tracking item's ObjVer string; InputParams[0] is
            // not checked.
            if (env.InputParams == null || env.InputParams.Count < 2)
                throw new ArgumentException("InputParams");

            ObjVerEx documentTrackingItem = new ObjVerEx(env.Vault, MFUtils.ParseObjVerString(env.InputParams[1]));

            // Lists the objects that refer to the tracking item and returns the first one whose
            // class is the printout item class, formatted as "(type-id-version)". For example,
            // type 0, ID 42, version 3 gives "(0-42-3)". An empty string means no printout refers
            // to the item.
            var alreadyPreparedPrintouts = env.Vault.ObjectOperations.GetRelationships(documentTrackingItem.ObjVer, MFRelationshipsMode.MFRelationshipsModeToThisObject);
            foreach (ObjectVersion item in alreadyPreparedPrintouts)
            {
                if (item.Class == ControlledPrintingConstants.Classes.PrintoutItem.ID)
                {
                    return $"({item.ObjVer.Type}-{item.ObjVer.ID}-{item.ObjVer.Version})";
                }
            }

            return "";
        }



        /// <summary>
        /// This method can be used to trigger a version of the file with PDF print action.
        /// </summary>
        [VaultExtensionMethod("ControlledPrinting.CreateControlledPrint", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string CreateControlledPrint(EventHandlerEnvironment env)
        {
            // Parameters: [0] method name, [1] ObjVer string of the document, [2] rule name, [3]
            // tracking item name, then optional [4] whether to save the printout (default true)
            // and optional [5] whether to return PrintoutDetails instead of two ObjVer strings
            // (default false). The module must be enabled and must have passed its last
            // validation.
            if (!Configuration.Enabled || !Configuration.Valid())
                throw new Exception(TextResources.CPErrorInvalidModuleConfiguration);

            // check inputs
            if (env.InputParams == null || env.InputParams.Count < 4)
                throw new ArgumentException("InputParams");
            if (env.InputParams[0] != "ControlledPrinting.CreateControlledPrint")
                throw new ArgumentException();

            // Read in the ObjID and ObjVer
            ObjVerEx selectedObject = new ObjVerEx(env.Vault, MFUtils.ParseObjVerString(env.InputParams[1]));
            if (selectedObject == null)
                throw new NullReferenceException("selectedObject");

            // Read in the configuration rule name
            var confRuleName = env.InputParams[2];

            // Read in the tracking item name
            var trackingItemName = env.InputParams[3];

            var savePrintoutItem = true;
            // Convert.ToBoolean accepts "true" or "false" in any casing and throws FormatException
            // for other text, so a client passing "1" fails here.
            if (env.InputParams.Count > 4)
            {
                savePrintoutItem = Convert.ToBoolean(env.InputParams[4]);
            }
            var parsePrintoutObj = false;
            if (env.InputParams.Count > 5)
            {
                parsePrintoutObj = Convert.ToBoolean(env.InputParams[5]);
            }

            #region action related sanity checks

            // Every check below rejects the request before anything is created. The object must be
            // a document with at least one file, be checked in, have a file with a supported
            // extension, and name a rule that exists and matches the caller.
            if (selectedObject.Type != (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument)
            {
                throw new Exception(TextResources.CPErrorNonDocumentObjectNotSupported);
            }

            // ensure we are not working with an object without any files
            if (env.Vault.ObjectFileOperations.GetFiles(selectedObject.ObjVer).Count < 1)
            {
                throw new Exception(TextResources.CPErrorDocumentContainsNoFiles);
            }

            // ensure the object is checked in, as part of the workflow
            if (env.Vault.ObjectOperations.IsObjectCheckedOut(selectedObject.ObjID))
            {
                throw new Exception(TextResources.CPErrorCheckedOutDocumentNotSupported);
            }

            if (!TestFileExtensionValidity(selectedObject))
            {
                throw new Exception(TextResources.CPErrorUnsupportedFileType);
            }

            // A blank rule name is rejected. The message is formatted with an empty string rather
            // than the whitespace that was passed.
            if (string.IsNullOrWhiteSpace(confRuleName))
            {
                confRuleName = "";
                throw new Exception(string.Format(TextResources.CPErrorInvalidConfigurationRuleName, confRuleName));
            }

            // A null from GetConfigurationRule is reported as no rule being available for the
            // user. UserMatch then decides whether this user may use the rule on this document.
            var config = Config.GetConfigurationRule(confRuleName);
            if (config == null)
            {
                throw new Exception(TextResources.CPErrorNoConfigurationRuleAvailableForUser);
            }

            if (!Config.UserMatch(env.Vault, config, selectedObject, env.CurrentUserID))
            {
                throw new Exception(TextResources.CPErrorInvalidPermissions);
            }

            // The rule's tracking workflow must have an entry in Workflows; a missing entry ends
            // the request with NullReferenceException.
            var wfConfig = Config.GetWorkflowConfiguration(config.TrackingItemWorkflow, true);
            if (wfConfig == null)
                throw new NullReferenceException("wfConfig");
            #endregion action related sanity checks

            ObjVerEx printoutItemObj = null;
            #region create tracking item

            // The tracking item is created from the selected document together with the rule and
            // workflow settings. From here on, the tracking item, not the document, is what gets
            // rendered and moved through the workflow.
            PrintoutTrackingItem trackingItem = new PrintoutTrackingItem(env.Vault, env.CurrentUserID, trackingItemName, config, wfConfig);
            if (trackingItem == null)
                throw new NullReferenceException("trackingItem");

            var trackingItemObj = trackingItem.Generate(selectedObject);
            if (trackingItemObj == null)
                throw new NullReferenceException("trackingItemObj");
            #endregion create tracking item

            #region process instructions
            // The processing instruction object is opened at version -1 rather than at a version
            // stored in the rule.
            var processingInstruction = new ObjVerEx(env.Vault, config.PDFRenditionInstruction.ObjID.Type, config.PDFRenditionInstruction.ObjID.ID, -1);
            if (processingInstruction == null)
                throw new NullReferenceException("processingInstruction");
            #endregion process instructions

            logger?.Info($"User:{env.CurrentUserID} requesting a printout item:{trackingItemObj.ToString()}.");
            // ProcessToTemp renders the tracking item with the rule's rendition instruction into a
            // temporary file. The third argument is null, and a new RenditionTracker is created
            // for this single call.
            var tmpFile = PdfProcessorModule.ProcessToTemp(trackingItemObj, processingInstruction, null, new RenditionTracker());
            if (tmpFile == null)
                throw new NullReferenceException("tmpFile");
            logger?.Debug($"File {tmpFile.Path} received from PDFProcessor.");

            // When the printout is to be saved, the PDF is rewritten in place with an open action
            // that runs the viewer's Print command, so opening the file brings up the print
            // dialog. The using block disposes the Aspose document before the file is opened again
            // below.
            if (savePrintoutItem)
            {
                using (var document = new Document(tmpFile.Path))
                {
                    document.OpenAction = new Aspose.Pdf.Annotations.NamedAction(Aspose.Pdf.Annotations.PredefinedAction.Print);
                    document.Save(tmpFile.Path);
                }
                logger?.Debug($"File modified to request Print dialog on open.");
            }

            try
            {
                logger?.Debug($"Opening file to lock it.");

                // The temp file is held open for reading with FileShare.Read while the vault
                // objects are created. Other handles can read it but cannot write or delete it
                // until fileLock is released.
                FileInfo info = new FileInfo(tmpFile.Path);

                logger?.Debug($"{info.Name}: Attrib:{info.Attributes} Exists:{info.Exists} Size:{info.Length}");
                using (FileStream fileLock = info.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    logger?.Debug($"File opened and protected for read only.");

                    var wf = env.Vault.WorkflowOperations.GetWorkflowAdmin(wfConfig.Workflow.ID);
                    // The request-print transition must start from the tracking item's current
                    // state. Otherwise the method throws and no printout item is created.
                    if (IsTransitionAvailable(wf.StateTransitions, wfConfig.RequestPrintTransition, trackingItemObj.State))
                    {
                        // The order of steps matters. The tracking item is checked out first, and
                        // the printout item is generated from it with the temp file. The
                        // transition is then set on the checked-out version, and the check-in
                        // commits it as the calling user.
                        trackingItemObj.CheckOut();
                        TemporaryPrintoutItem printoutItem = new TemporaryPrintoutItem(env.Vault, env.CurrentUserID);
                        if (printoutItem == null)
                            throw new NullReferenceException("printoutItem");

                        try
                        {
                            printoutItemObj = printoutItem.Generate(trackingItemObj, trackingItemObj.Title, tmpFile.Path);
                        }
                        catch (Exception e)
                        {
                            // The failure is logged with its stack trace and rethrown unchanged.
                            // The outer catch logs it again with the temp file path.
                            logger?.Error($"Printout generation failed: {e.Message}, {e.StackTrace}");
                            throw;
                        }

                        if (printoutItemObj == null)
                            throw new NullReferenceException("printoutItemObj");

                        // The transition is applied to the checked-out ObjVer; the check-in with
                        // an empty comment then makes it the current version.
                        env.Vault.ObjectPropertyOperations.SetWorkflowStateTransition(trackingItemObj.ObjVer, trackingItemObj.Workflow, wfConfig.RequestPrintTransition);
                        trackingItemObj.CheckIn("", env.CurrentUserID);
                    }
                    else
                    {
                        throw new Exception(string.Format(TextResources.CPErrorWorkflowTransitionNotAvailable, nameof(wfConfig.RequestPrintTransition)));
                    }
                    logger?.Debug($"All file operations completed successfully, closing our handle.");
                    fileLock.Close();
                }
            }
            catch (Exception e)
            {
                // Every failure inside the locked block is logged with the temp path and rethrown
                // with its original stack.
                logger?.Error($"Exception occured, file was {tmpFile.Path} Message: {e.Message}");
                throw;
            }

            // Returns either PrintoutDetails built from both objects, or an object whose
            // printoutObject and originalObject hold ObjVerEx strings. originalObject is the
            // tracking item, not the selected document.
            if (parsePrintoutObj)
            {
                return JsonConvert.SerializeObject(new PrintoutDetails(trackingItemObj, printoutItemObj));
            }
            return JsonConvert.SerializeObject(new
            {
                printoutObject = printoutItemObj.ToString(),
                originalObject = trackingItemObj.ToString()
            });
        }


        /// <summary>
        /// This method can be used to confirm the prepared printout item status.
        /// </summary>
        [VaultExtensionMethod("ControlledPrinting.ConfirmPrint", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string ConfirmPrint(EventHandlerEnvironment env)
        {
            // Parameters: [0] method name, [1] ObjVer string of a tracking item, [2] the print
            // outcome. The module must be enabled and must have passed its last validation.
            if (!Configuration.Enabled || !Configuration.Valid())
                throw new Exception(TextResources.CPErrorInvalidModuleConfiguration);

            // check inputs
            if (env.InputParams == null || env.InputParams.Count < 3)
                throw new ArgumentException("InputParams");
            if (env.InputParams[0] != "ControlledPrinting.ConfirmPrint")
                throw new ArgumentException("InputParams[ 0 ]");

            // Read in our parameters
            var trackingItemObj = new ObjVerEx(env.Vault, MFUtils.ParseObjVerString(env.InputParams[1]));
            if (trackingItemObj == null)
                throw new NullReferenceException("trackingItemObj");
            // Refresh loads the latest version, so the transition search below starts from the
            // item's current state.
            trackingItemObj.Refresh();

            // bool.Parse accepts only "true" or "false", ignoring case, and throws FormatException
            // for anything else.
            bool transitionOK = bool.Parse(env.InputParams[2]);

            int userId = env.CurrentUserID;

            #region action related sanity checks
            // Make sure we were instructed to work against the "Document Tracking Item" type.
            if (trackingItemObj.Type != ControlledPrintingConstants.ObjectTypes.DocumentTrackingItem.ID)
            {
                // Only tracking item objects are accepted. They must also be checked in, because
                // this method checks them out itself.
                throw new ArgumentException();
            }
            if (env.Vault.ObjectOperations.IsObjectCheckedOut(trackingItemObj.ObjID))
            {
                throw new Exception(TextResources.CPErrorCheckedOutDocumentNotSupported);
            }

            #endregion action related sanity checks


            // -1 means no usable transition was found. In that case the item is left unchanged and
            // only its current state name is returned.
            var printConfigurationStatus = -1;

            // The rule is found by the display value of the item's print rule name property. If
            // the rule no longer exists, printout removal is skipped, but the transition still
            // happens.
            var printRuleName = trackingItemObj.GetProperty(ControlledPrintingConstants.Properties.PrintRuleName).Value.DisplayValue;
            var ruleConfig = Config.GetConfigurationRule(printRuleName);

            WorkflowConfiguration wfConfig = Config.GetWorkflowConfiguration(trackingItemObj.Workflow, true);

            if (wfConfig != null)
            {
                printConfigurationStatus = -1;

                if (transitionOK)
                {
                    var wf = env.Vault.WorkflowOperations.GetWorkflowAdmin(wfConfig.Workflow.ID);
                    // The first OK transition, in list order, that starts from the item's current
                    // state is chosen. Example: with OK transitions [12, 15] where only 15 starts
                    // from the current state, the result is 15.
                    foreach (var okState in wfConfig.PrintOkTransitions)
                    {
                        if (IsTransitionAvailable(wf.StateTransitions, okState, trackingItemObj.State))
                        {
                            printConfigurationStatus = okState;
                            break;
                        }
                    }
                }
                else
                {
                    var wf = env.Vault.WorkflowOperations.GetWorkflowAdmin(wfConfig.Workflow.ID);

                    // Failed transitions are searched the same way; an empty list leaves the
                    // status at -1.
                    if (!wfConfig.PrintFailedTransitions.IsNullOrEmpty())
                    {
                        foreach (var failedState in wfConfig.PrintFailedTransitions)
                        {
                            if (IsTransitionAvailable(wf.StateTransitions, failedState, trackingItemObj.State))
                            {
                                printConfigurationStatus = failedState;
                                break;
                            }
                        }
                    }
                }
            }

            // Checkout, transition and check-in run for the calling user. The refresh makes both
            // the printout cleanup and the returned value see the new state. The reply is the
            // state's display name as a JSON string, after Regex.Unescape has turned escape
            // sequences such as \n into their characters.
            if (printConfigurationStatus != -1)
            {
                trackingItemObj.CheckOut();
                env.Vault.ObjectPropertyOperations.SetWorkflowStateTransition(trackingItemObj.ObjVer, trackingItemObj.Workflow, printConfigurationStatus);
                trackingItemObj.CheckIn("", userId);
                trackingItemObj.Refresh();

                // Unless the rule keeps printout files, the printout item that refers to this
                // tracking item is destroyed.
                if (ruleConfig != null && !ruleConfig.KeepPrintoutFile)
                {
                    SeekAndDestroyPrintout(env.Vault, trackingItemObj);
                }
            }

            // return response
            return JsonConvert.SerializeObject(Regex.Unescape(trackingItemObj.GetProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefState).Value.DisplayValue));
        }


        /// <summary>
        /// This method can be executed by anyone viewing the properties of a printed document, to see
        /// if there are any "Document Tracking Item" objects waiting for confirmation.
        /// </summary>
        [VaultExtensionMethod("ControlledPrinting.GetAvailablePrintouts", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string GetAvailablePrintouts(EventHandlerEnvironment env)
        {
            // Parameters: [0] method name, [1] ObjVer string of the document. Returns the ObjVer
            // strings of tracking items the caller created from that document whose current state
            // is one of their workflow's available-for-printing states.
            if (!Configuration.Enabled || !Configuration.Valid())
                throw new Exception(TextResources.CPErrorInvalidModuleConfiguration);

            // check inputs
            if (env.InputParams == null || env.InputParams.Count < 2)
                throw new ArgumentException("InputParams");
            if (env.InputParams[0] != "ControlledPrinting.GetAvailablePrintouts")
                throw new ArgumentException("InputParams[ 0 ]");

            // Read in the "selected object" ID.
            var selectedObject = new ObjVerEx(env.Vault, MFUtils.ParseObjVerString(env.InputParams[1]));
            if (selectedObject == null)
                throw new NullReferenceException("selectedObject");

            // detailed obj
            var searchBuilder = new MFSearchBuilder(env.Vault);
            // The search keeps tracking items that refer to the document's ID through CreatedFrom,
            // were created by the caller and are not deleted. The state filter is applied
            // afterwards, in code.
            searchBuilder.ObjType(ControlledPrintingConstants.ObjectTypes.DocumentTrackingItem.ID);
            searchBuilder.References(ControlledPrintingConstants.Properties.CreatedFrom, selectedObject.ObjVer.ID);
            searchBuilder.Property(MFBuiltInPropertyDef.MFBuiltInPropertyDefCreatedBy, MFDataType.MFDatatypeLookup, env.CurrentUserID);
            searchBuilder.Deleted(false);
            var search = searchBuilder.FindEx(MFSearchFlags.MFSearchFlagDisableRelevancyRanking, true, 0, 60);

            var response = new List<string>();
            foreach (var item in search)
            {
                // Items whose workflow has no entry in Workflows are dropped; the others are
                // listed when their current state matches an available-for-printing state.
                var wfConfig = Config.GetWorkflowConfiguration(item.Workflow, false);
                if (wfConfig != null)
                {
                    foreach (var state in wfConfig.AvailableForPrintingStates)
                    {
                        if (item.State == state.ID)
                        {
                            response.Add(item.ToString());
                        }
                    }
                }
            }

            // return response
            return JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// This method can be executed by anyone viewing the properties of a document, to get the details
        /// of the "Document Tracking Item" objects that are available for printing.
        /// </summary>
        [VaultExtensionMethod("ControlledPrinting.GetAvailablePrintoutDetails", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string GetAvailablePrintoutDetails(EventHandlerEnvironment env)
        {
            // Takes the same inputs as GetAvailablePrintouts, with three differences. The ObjVer
            // string is checked with IsObjVerString first. The state filter runs inside the search
            // against GetAvailableWorkflowStates. The result is PrintoutDetails objects without
            // printout items.
            if (!Configuration.Enabled || !Configuration.Valid())
                throw new Exception(TextResources.CPErrorInvalidModuleConfiguration);

            // check inputs
            if (env.InputParams == null || env.InputParams.Count < 2)
                throw new ArgumentException("InputParams");
            if (env.InputParams[0] != "ControlledPrinting.GetAvailablePrintoutDetails")
                throw new ArgumentException("InputParams[ 0 ]");

            // Read in the "selected object" ID.
            if (!MFUtils.IsObjVerString(env.InputParams[1]))
                throw new ArgumentException("InputParams[ 1 ] is not a valid ObjVer string.");

            var selectedObject = ObjVerEx.Parse(env.Vault, env.InputParams[1]);

            // detailed obj
            var searchBuilder = new MFSearchBuilder(env.Vault);
            searchBuilder.ObjType(ControlledPrintingConstants.ObjectTypes.DocumentTrackingItem.ID);
            searchBuilder.References(ControlledPrintingConstants.Properties.CreatedFrom, selectedObject.ObjVer.ID);
            searchBuilder.Property(MFBuiltInPropertyDef.MFBuiltInPropertyDefCreatedBy, MFDataType.MFDatatypeLookup, env.CurrentUserID);
            searchBuilder.Deleted(false);
            // Only tracking items whose current state is one of the returned states are found,
            // whatever workflow they are in.
            searchBuilder.ReferencesAny(MFBuiltInPropertyDef.MFBuiltInPropertyDefState, Config.GetAvailableWorkflowStates().ToArray());
            var search = searchBuilder.FindEx(MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false, 0, 60);

            // Select is lazy, so the PrintoutDetails objects are built only when JsonConvert
            // enumerates the sequence during serialization.
            var response = search.Select(t => new PrintoutDetails(t, null));

            // return response
            return JsonConvert.SerializeObject(response);
        }

        #region event handlers

        /// <summary>
        /// Runs before tracking item changes are checked in. It acts only when the check-in carries
        /// a state transition, the item names a rule that still exists, and that transition is one
        /// of the workflow's OK or failed transitions. In that case, unless the rule keeps printout
        /// files, it destroys the printout item, which also covers transitions made outside
        /// ConfirmPrint.
        /// </summary>
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChanges, FilterOptions = MFEventFilterOptions.MFExactCommandState, ObjectType = "M-Files.ComplianceKit.DocumentTrackingItem")]
        public void BeforeCheckInChanges(EventHandlerEnvironment env)
        {
            //early abort, don't check unset configuration
            //load configuration from the document tracking item. If we were not triggered from our classes abort gracefully.
            var trackingItemObj = env.ObjVerEx;
            var statusProperty = trackingItemObj.GetProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefStateTransition);

            // No transition is being applied in this check-in, so there is nothing to clean up.
            if (statusProperty == null || statusProperty.Value == null || statusProperty.Value.IsNULL())
                return;

            #region action related sanity checks
            // Objects without a print rule name, or whose rule is no longer configured, are left
            // alone.
            if (!trackingItemObj.HasValue(ControlledPrintingConstants.Properties.PrintRuleName))
            {
                return;
            }

            var printRuleName = trackingItemObj.GetProperty(ControlledPrintingConstants.Properties.PrintRuleName).Value.DisplayValue;
            var ruleConfig = Config.GetConfigurationRule(printRuleName);
            if (ruleConfig == null)
                return;
            #endregion action related sanity checks

            // targetState holds the ID from the state transition property, so it is compared with
            // transition IDs, not state IDs. Example: transition 31 listed in
            // PrintFailedTransitions matches even though the state it leads to has a different ID.
            int targetState = statusProperty.Value.GetLookupID();

            WorkflowConfiguration wfConfig = Config.GetWorkflowConfiguration(trackingItemObj.Workflow, true);

            if (wfConfig != null)
            {
                if ((!wfConfig.PrintOkTransitions.IsNullOrEmpty() && wfConfig.PrintOkTransitions.Exists(t => t.ID == targetState)) ||
                    (!wfConfig.PrintFailedTransitions.IsNullOrEmpty() && wfConfig.PrintFailedTransitions.Exists(t => t.ID == targetState)))
                {
                    if (!ruleConfig.KeepPrintoutFile)
                    {
                        SeekAndDestroyPrintout(env.Vault, trackingItemObj);
                    }
                }
            }

            return;
        }


        #endregion event handlers

        #region helper methods

        /// <summary>
        /// Checks whether the object has a file that can be processed into a printout.
        /// </summary>
        /// <param name="sourceObject">ObjVerEx</param>
        private bool TestFileExtensionValidity(ObjVerEx sourceObject)
        {
            // Returns true as soon as one file qualifies, so a document with a PDF and an
            // unsupported file passes, and a document with no files returns false. The extension
            // is lower-cased and compared without a leading dot: "Report.DOCX" gives "docx", which
            // is checked against the Word list and the other lists.
            foreach (ObjectFile file in sourceObject.Info.Files)
            {
                var ext = file.Extension.ToLower();

                if ((!string.IsNullOrEmpty(ext) && ext == "pdf") ||
                    PDFProcessor.PDFProcessor.SupportedFileExtensions.WordDocuments.Contains(ext) ||
                    PDFProcessor.PDFProcessor.SupportedFileExtensions.ExcelDocuments.Contains(ext) ||
                    PDFProcessor.PDFProcessor.SupportedFileExtensions.ImageDocuments.Contains(ext) ||
                    PDFProcessor.PDFProcessor.SupportedFileExtensions.DiagramDocuments.Contains(ext) ||
                    PDFProcessor.PDFProcessor.SupportedFileExtensions.SlideshowDocuments.Contains(ext))

                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Destroys the printout item that references the given tracking item.
        /// </summary>
        private bool SeekAndDestroyPrintout(Vault vault, ObjVerEx trackingItemObj)
        {
            // The search uses the tracking item object type's default property definition as the
            // reference property, together with the printout item class.
            int propDefForTracking = vault.ObjectTypeOperations.GetObjectType(ControlledPrintingConstants.ObjectTypes.DocumentTrackingItem.ID).DefaultPropertyDef;

            var searchBuilder = new MFSearchBuilder(vault);
            searchBuilder.References(propDefForTracking, trackingItemObj.ID);
            searchBuilder.Class(ControlledPrintingConstants.Classes.PrintoutItem.ID);
            searchBuilder.Deleted(false);

            // At most one result is requested. The first printout found is destroyed and true is
            // returned; otherwise the method returns false. The callers shown ignore the return
            // value.
            var search = searchBuilder.FindEx(MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false, 1);
            if (search.Count == 1)
            {
                search.First().Destroy();
                return true;
            }

            return false;
        }


        /// <summary>
        /// Checks a transition from a specific state.
        /// </summary>
        private bool IsTransitionAvailable(StateTransitions transitions, int transitionId, int fromState)
        {
            // The StateTransitions collection is indexed from 1, so the loop runs over 1..Count
            // inclusive. A transition counts only when both its ID and its starting state match.
            // Example: for transition 5 going from 11 to 12, (5, 11) is true and (5, 10) is false.
            for (int i = 1; i <= transitions.Count; i++)
            {
                if (transitions[i].ID == transitionId && transitions[i].FromState == fromState)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks a transition from any of the given states if provided, and to any of the given states if provided.
        /// If neither list is passed just checks if a transition with the provided id exists.
        /// </summary>
        private bool IsTransitionAvailable(StateTransitions transitions, int transitionId, List<int> fromStates = null, List<int> toStates = null)
        {
            // Stops at the first transition whose ID matches and decides on that one alone. A null
            // list skips its side of the test, while an empty list rejects every transition.
            // Example: transition 5 from 11 to 12 with fromStates [11] and toStates [13] returns
            // false.
            for (int i = 1; i <= transitions.Count; i++)
            {
                if (transitions[i].ID == transitionId)
                {
                    if (fromStates != null && !fromStates.Contains(transitions[i].FromState))
                    {
                        return false;
                    }
                    if (toStates != null && !toStates.Contains(transitions[i].ToState))
                    {
                        return false;
                    }

                    return true;
                }
            }
            return false;
        }

        #endregion


        #region Start Method

        /// <summary>
        /// After the base start-up, filter optimization runs against the permanent vault only when
        /// the configuration is enabled and passed its last validation.
        /// </summary>
        public override void Start()
        {
            base.Start();
            if (Config.Enabled && Config.Valid())
            {
                Config.OptimizeFilters(this.PermanentVault);
            }
        }
        #endregion Start Method

        //args:
        // - Obj selection + array of rule names
        [VaultExtensionMethod("ControlledPrinting.GetRulesMatchingSelection", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone, HasSeparateEventHandlerProxy = false)]
        private string GetRulesMatchingSelection(EventHandlerEnvironment env)
        {
            //Verify and parse args
            ObjVerEx inObject;
            string[] ruleNames;
            // Parameters: [0] is not checked, [1] is the target object's ObjVer string, and [2..n]
            // are rule names. Any failure while reading them, including the case with no rule
            // names, is rethrown as an ArgumentException that describes this layout and keeps the
            // original as its inner exception. Example: [name, objver, "A", "B"] asks about rules
            // A and B.
            try
            {
                if (env.InputParams == null || env.InputParams.Count < 2)
                    throw new ArgumentException("No input provided.");

                inObject = ObjVerEx.Parse(env.Vault, env.InputParams[1]);
                ruleNames = env.InputParams.Skip(2).ToArray();

                if (ruleNames.Length == 0)
                    throw new Exception("No rules specified");
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Invalid arguments. Expected argument array: 0. Method name 1. Target object (ObjVer string) 2..n Rule names", ex);
            }

            // GetMatchingRules receives the names, the parsed object and the caller's user ID, and
            // its result is returned as JSON.
            return JsonConvert.SerializeObject(Config.GetMatchingRules(ruleNames, inObject, env.CurrentUserID));
        }
    }
}
