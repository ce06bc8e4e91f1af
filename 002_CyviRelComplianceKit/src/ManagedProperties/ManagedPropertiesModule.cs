/*
 * Keeps managed property values bound to objects in response to vault events, and loads, validates
 * and upgrades this module's configuration. BindProperties runs each configured binding on the
 * object, or on its previous version on undo checkout, under a check-out and a recursion guard.
 * BindPropertiesFromScript wraps the script's vault in a metadata-cache vault before calling
 * BindProperties. UpdateReferences runs each binding's reference update on the earlier,
 * before-type events, without a guard or check-out. LoadConfiguration must run first: it registers
 * an upgrade action, loads the stored configuration and replaces a null Properties list with an
 * empty one, which the event handlers iterate.
 */
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.QMS_Core;
using CyviRel.ComplianceKit.Utilities;
using CyviRel.VAF;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Domain.Updates;
using CyviRel.VAF.Configuration.Logging;
using CyviRel.VAF.Core;
using CyviRel.VAF.MetadataCache;
using CyviRel.VAF.Placeholders;
using CyviRel.VAF.Roles;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

using ConfigurationKey = System.String;

namespace CyviRel.ComplianceKit.ManagedProperties
{
	public partial class ManagedPropertiesModule : CKBasicModule
	{
		private ILogger logger = LogManager.GetLogger(typeof(ManagedPropertiesModule));

		/// <summary>
		/// A typed cast of the base Configuration, set by LoadConfiguration.
		/// </summary>
		public ManagedPropertiesConfiguration Config => (ManagedPropertiesConfiguration)Configuration;

        public override Type GetConfigType()
        {
            return typeof(ManagedPropertiesConfiguration);
        }

        internal UtilitiesModule UtilitiesModule
        {
            get
            {
				// Returns the utilities module only when it exists, has a configuration and is
				// enabled; otherwise it returns null.
				var utility = (UtilitiesModule)ModuleManager.GetModule("M-Files.ComplianceKit.Utilities");
				if (utility == null || utility.Configuration == null || !utility.Configuration.Enabled) return null;
                return utility;
            }
        }

		public void BindPropertiesFromScript(dynamic environment)
		{
			logger.Debug($"Bind properties called from script.");
			var eventEnv = ScriptEnvironment.GetEventHandlerEnvironment((ScriptEnvironment)environment);
			//Since we don't have a proper objver at this point, change the wrap vault.
			if (environment.Vault != null)
			{
				Vault wrapVault = MFUtils.ConvertToLocalVault(environment.Vault, false);

				var cacheOptions = MetadataStructureCache.OptionFlags.Default;
				// Uses the QMSCore cache options when the module manager is a QMSCore, and the
				// defaults otherwise.
				var qmsCore = ModuleManager as QMSCore;
				if (qmsCore != null)
					cacheOptions = qmsCore.GetMetadataStructureCacheOptionFlags;

				var cache = MetadataStructureCache.GetVaultCache(wrapVault, false, cacheOptions);
				environment.Vault = MetadataCacheVault.Wrap(environment.Vault, cache);
			}
			BindProperties(eventEnv);
		}

		[EventHandler(MFEventHandlerType.MFEventHandlerAfterFileUpload)]
		[EventHandler(MFEventHandlerType.MFEventHandlerAfterCheckInChanges)]
		[EventHandler(MFEventHandlerType.MFEventHandlerBeforeUndoCheckoutFinalize)]
		[EventHandler(MFEventHandlerType.MFEventHandlerAfterCheckInChangesFinalize)]
		public void BindProperties(EventHandlerEnvironment env)
		{
			// On undo-checkout finalize the checked-out version is being discarded, so binding
			// works on the previous version.
			var target = env.EventType == MFEventHandlerType.MFEventHandlerBeforeUndoCheckoutFinalize ?
				env.ObjVerEx.PreviousVersion : env.ObjVerEx;

			logger.Debug($"Binding Managed Properties: {env.ObjVerEx}, {env.EventType}");

			var tracer = Config.Debug ? new SimpleTracer(ModuleManager.ExecutionTracer, env) : null;

			MultiChangePreventor preventer = null;
			// An object already marked under this key is skipped. Otherwise it is marked for the
			// duration of binding, so events raised by the binding's own changes skip it.
			if (MultiChangePreventor.CanBeUsed(env))
			{
				preventer = new MultiChangePreventor(env, "DisableManagedPropertyBindObjects");
				if (preventer.AlreadyChanged(target.ObjID))
				{
					logger.Debug($"Recursion detected. Skipping bind.");
					tracer?.Event("Recursion detected. Skipping bind.");
					return;
				}
			}

			// The value from StartRequireCheckedOut is handed back to EndRequireCheckedOut once
			// every binding has run. If a binding throws, EndRequireCheckedOut is not reached.
			var edited = target.StartRequireCheckedOut();

			preventer?.Add(target.ObjID);

			try
			{
				foreach (var pb in Config.Properties)
				{
					using (tracer?.StartDisposable($"Bind {pb.PropertyDef.ID}"))
					{
						logger.Debug($"Attempting to bind property: {pb.PropertyDef}");

						var updated = pb.Bind(target, env.CurrentUserID, tracer);

						logger.Debug($"Property bind attempt complete. Object updated: {updated}");
					}
				}

				target.EndRequireCheckedOut(edited, env.CurrentUserID);
			}
			finally
			{
				// The mark is removed even when binding throws, so later events on the object are
				// bound again.
				preventer?.Remove(target.ObjID);
			}

			logger.Debug($"Completed binding managed properties.");
		}

		[EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChanges)]
		[EventHandler(MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize)]
		[EventHandler(MFEventHandlerType.MFEventHandlerBeforeCreateNewValueListItem)]
		[EventHandler(MFEventHandlerType.MFEventHandlerAfterCreateNewValueListItem)]
		[EventHandler(MFEventHandlerType.MFEventHandlerBeforeFileUpload)]
		[EventHandler(MFEventHandlerType.MFEventHandlerBeforeUndoCheckout)]
		public void UpdateReferences(EventHandlerEnvironment env)
		{
			logger.Debug($"Updating managed property references: {env.ObjVerEx}, {env.EventType}");

			var tracer = Config.Debug ? new SimpleTracer(ModuleManager.ExecutionTracer, env) : null;
			foreach (var pb in Config.Properties)
			{
				using (tracer?.StartDisposable($"Updating property references: {pb.PropertyDef.ID}"))
				{
					logger.Debug($"Attempting to update property references: {pb.PropertyDef}");

					var updated = pb.UpdateReferences(env.ObjVerEx, env, tracer);

					logger.Debug($"Property reference update attempt complete. Objects updated: {updated}");
				}
			}

			logger.Debug($"Completed updating managed property references.");
		}

		//
		// Basic Module
		//

		// The key to this module's configuration
		public const string
			ConfigKey = "M-Files.ComplianceKit.ManagedProperties";

		/// <summary>
		/// Returns the same string as ConfigKey, so the two must stay equal.
		/// </summary>
		public override string
			GetConfigKey() => "M-Files.ComplianceKit.ManagedProperties";

		public override string
			GetModuleName() => "Managed Properties";

		public override string 
			GetModuleDescription() => CyviRel.ComplianceKit.Resources.TextResources.ManagedPropertiesModuleDescription;

		// Self-explanatory
		public override void
			LoadConfiguration(Vault vault)
		{
			// The typed-value-setter upgrade action is registered under the module's key before
			// the configuration is loaded.
			RegisterUpgradeActions(
			new List<QMS_Core.ConfigurationUpgrader.ConfigurationUpgradeAction>()
			{
				new ManagedPropertyUpgradeToTypedValueSetterUpgradeAction(GetConfigKey())
			});

			// Load the configuration data.
			Configuration = ModuleManager.ConfigurationStorage.Load<ManagedPropertiesConfiguration>(
				vault, GetConfigKey(), /* configuration name */ StorageKey);

			// Fixup the configuration data.
			// For example, fill in any newly added fields with sensible values.
			if (Config.Properties == null)
				Config.Properties = new List<ManagedPropertyBinding>();
			// A static setting, so it applies to every binding once the configuration is loaded.
			ManagedPropertyBinding.HideObjectTitleFromError = Config.HideObjectTitleFromError;
		}

		public override void
			ValidateConfigurationSyntax(ConfigurationKey configurationData)
		{
			// Checks syntax only: the text must deserialize, and any exception from Deserialize
			// reaches the caller.
			ModuleManager.ConfigurationStorage.Deserialize<ManagedPropertiesConfiguration>(configurationData);
		}

		// Validate the configuration data.
		public override void
			ValidateConfiguration(Vault vault, ValidationResultBase validationResult)
		{
			var metadataStructureValid = ModuleManager.MetadataStructureValidator.ValidateItem(vault, this.Configuration, Config, validationResult, null, 15);
			var customValidationValid = ((ManagedPropertiesConfiguration)Configuration).Validate(vault, validationResult);

			var calcSettingValid = true;
			if (Config.AutoCalculatedProperties != null)
			{
				var placeholderValidator = new PlaceholderValidator(vault, Configuration, validationResult);
				foreach (var autoCalced in Config.AutoCalculatedProperties)
				{
					// Null entries and entries without rules are not checked.
					if (autoCalced == null || autoCalced.CalculationRules == null || !autoCalced.CalculationRules.Any()) continue;

					var index = 0;
					foreach (var calcRule in autoCalced.CalculationRules)
					{
						// The index is 1-based and names unnamed rules in reports, e.g. the second
						// unnamed rule appears as CalculationRule[2], and a rule named X as
						// CalculationRule(X).
						index++;
						if (calcRule == null) continue;

						var name = "CalculationRule";
						name += !string.IsNullOrWhiteSpace(calcRule.Name)
							? $"({calcRule.Name})"
							: $"[{index}]";

						// A priority must be at least 1.
						if (calcRule.Priority < 1)
						{
							validationResult.ReportCustomFailure(Config, name,
								new MFIdentifier("Priority"),
								string.Format(Resources.TextResources.ValidationErrorValueMustBeGreaterThan, 0));
						}

						if (calcRule.Value != null)
						{
							if (calcRule.Value.Mode == TypedValueSettingMode.DynamicValue)
							{
								if (calcRule.Value.TypedValue != null && calcRule.Value.TypedValue.Value != null)
								{
									// The validator call comes before && calcSettingValid, so
									// every template is still validated after an earlier failure.
									calcSettingValid = placeholderValidator.ValidatePlaceholderTemplate(calcRule.Value.DynamicValue, $"DynamicValue ({calcRule.Name})", true, true) && calcSettingValid;
								}
							}
							else if (calcRule.Value.Mode == TypedValueSettingMode.StaticValue)
							{
								if (calcRule.Value.TypedValue != null && calcRule.Value.TypedValue.Value != null)
								{
									calcSettingValid = placeholderValidator.ValidatePlaceholderTemplate(calcRule.Value.TypedValue.Value as string, $"StaticValue ({calcRule.Name})", true, true) && calcSettingValid;
								}
							}
						}
					}
				}
			}
			// The configuration is valid only if all three checks pass.
			Configuration.SetValidity(metadataStructureValid && customValidationValid && calcSettingValid);
		}

		/// <summary>
		/// Reads the stored configuration as raw JSON and converts each auto-calculated property's
		/// template strings to typed-value setters. When anything changed, it saves the result and
		/// reloads it as a typed configuration. It returns false if the load fails or nothing
		/// changed.
		/// </summary>
		public bool TryUpgradeToSupportTypedValueSetter(Vault vault, out ManagedPropertiesConfiguration upgradedConf)
		{
			upgradedConf = null;
			JObject configJObj;
			bool upgraded = false;
			try
			{
				// Older version cannot deserailize the current config to configuration object properly.
				configJObj = ModuleManager.ConfigurationStorage.Load<JObject>(vault, GetConfigKey(), StorageKey);
			}
			catch (Exception)
			{
				return false;
			}

			// The JSONPath selects each element of the AutoCalculatedProperties array; elements
			// that are not objects are skipped.
			foreach (var autoCalcPropToken in configJObj.SelectTokens("$." + nameof(ManagedPropertiesConfiguration.AutoCalculatedProperties) + "[*]"))
			{
				// subnode must be JObject, void others.
				if (autoCalcPropToken.Type == JTokenType.Object)
				{
					// With |=, one converted entry marks the whole configuration as upgraded, and
					// every entry is still processed.
					upgraded |= AutoCalculatedProperty.UpgradeTemplateStringToTypedValueSetter((JObject)autoCalcPropToken);
				}
			}

			if (upgraded)
			{
				string upgradedConfStr = configJObj.ToString();
				ModuleManager.ConfigurationStorage.SaveConfigurationData(vault, GetConfigKey(), upgradedConfStr, "configuration");
				upgradedConf = ModuleManager.ConfigurationStorage.Load<ManagedPropertiesConfiguration>(vault, GetConfigKey(), "configuration");
				return true;
			}

			return false;
		}
	}
}
