/*
 * Connects the uniqueness rules to vault events. Before a new object is finalized and after
 * property updates, missing unique properties are added and saved. At check-in and after creation,
 * every rule runs HandleDuplicates, whose exception propagates out of the handler. On undeletion,
 * missing properties are probed without saving and duplicates are checked; if anything was
 * missing, the object is checked out, the properties are added and saved, and the object is
 * checked in. Configuration is loaded from vault storage under the module key and validated for
 * names, messages and usable property types.
 */
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Core;
using System;
using System.Linq;
using CyviRelAPI;
namespace CyviRel.ComplianceKit.UniqueObjectEnforcement
{
    public class UniqueObjectEnforcementModule : CKBasicModule
    {
        /// <summary>
        /// Casts the base Configuration, so it is only meaningful after LoadConfiguration has run.
        /// </summary>
        public UniqueObjectEnforcementConfiguration Config => (UniqueObjectEnforcementConfiguration)Configuration;

        public override Type GetConfigType()
        {
            return typeof(UniqueObjectEnforcementConfiguration);
        }

        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterUpdateObjectPropertiesFinalize)]
        public void FillMissingUniqueIndexProperties(EventHandlerEnvironment env)
        {
            // With no list nothing is enforced; null entries in the list are skipped.
            if (Config.UniqueObjects == null)
                return;

            // Each rule commits its own additions immediately, because commit defaults to true.
            foreach (var index in Config.UniqueObjects.Where(x => x != null))
                index.AddMissingIndexProperties(env.ObjVerEx);
            }

        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinalize)]
        public void EnforceUniqueIndices(EventHandlerEnvironment env)
        {
            if (Config.UniqueObjects == null)
                return;

            // Rules are checked in list order, and the first duplicate throws, so later rules are
            // not checked.
            foreach (var index in Config.UniqueObjects.Where(x => x != null))
                index.HandleDuplicates(env.ObjVerEx);
            }

        // Fill in the missing properties if the object is undeleted
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeUndeleteObjectFinalize)]
        public void FillMissingUniqueIndexPropertiesAfterUndeletion(EventHandlerEnvironment env)
        {
            if (Config.UniqueObjects == null)
                return;


			// Accumulates across rules. The call comes before || so that AddMissingIndexProperties
			// still runs for every rule once changes is already true.
			bool changes = false;

			//Add Missing Index Properties
			foreach (var index in Config.UniqueObjects.Where(x => x != null))
			{
				changes = index.AddMissingIndexProperties(env.ObjVerEx, false) || changes;
				// Duplicates are checked against in-memory values, including empty ones just added
				// without saving.
				index.HandleDuplicates(env.ObjVerEx);
            }
            if (!changes)
                return;

            //This code will only execute if missing index properties have been added.
            // Check out the file so that we can modify it, and add the properties again 
            // This time we actually SAVE the properties.
            env.ObjVerEx.CheckOut();
            // The second pass repeats the additions with commit on, so they are saved on the
            // checked-out version before CheckIn.
            foreach (var index in Config.UniqueObjects.Where(x => x != null))
				index.AddMissingIndexProperties(env.ObjVerEx);
            env.ObjVerEx.CheckIn("", -1);

        }

        /// <summary>
        /// LoadConfiguration uses this key, together with StorageKey, to locate the stored
        /// configuration.
        /// </summary>
        public override string GetConfigKey()
        {
            return "M-Files.ComplianceKit.UniqueObjectEnforcement";
        }

        public override string GetModuleName()
        {
            return "Unique Object Enforcement";
        }

        public override string GetModuleDescription()
        {
            return CyviRel.ComplianceKit.Resources.TextResources.UniqueObjectEnforcementModuleDescription;
        }

		public override void LoadConfiguration(Vault vault)
		{
			Configuration = ModuleManager.ConfigurationStorage.Load<UniqueObjectEnforcementConfiguration>(vault,
                GetConfigKey(), StorageKey);
		}

        /// <summary>
        /// Only checks that the text deserializes into the configuration type; no vault lookups
        /// happen here.
        /// </summary>
        public override void ValidateConfigurationSyntax(string configurationData)
        {
            ModuleManager.ConfigurationStorage
                .Deserialize<UniqueObjectEnforcementConfiguration>(configurationData);
        }

        public override void ValidateConfiguration(Vault vault, ValidationResultBase validationResult)
        {
            // The metadata validator's result seeds valid; each check below can only turn it
            // false.
            bool valid = ModuleManager.MetadataStructureValidator.ValidateItem(
                vault, Configuration, Config, validationResult);
			if (Config.UniqueObjects != null)
			{
				//Non-Empty entries
				foreach(var index in Config.UniqueObjects.Where(x => x != null))
				{
					if (string.IsNullOrWhiteSpace(index.Name))
					{
						validationResult.MissingValue(Configuration, nameof(UniqueIndex.Name), required: true);
						valid = false;
					}

					// For example, the name "Invoices" gives "Invoices.CustomErrorMessage", and a
					// null name gives ".CustomErrorMessage".
					var fieldName = $"{index.Name ?? ""}.{nameof(UniqueIndex.CustomErrorMessage)}";

					if (index.CustomErrorMessage != null &&
						!index.CustomErrorMessage.Validate(validationResult,	Configuration,
							CyviRel.ComplianceKit.Resources.TextResources.CustomFailureTypeConfiguration,
							fieldName , required: true))
						valid = false;

					// Check unique properties for enforcement of
					// 1. Non MultiLineText Properties, and
					// 2. Searchable properties !
					if (index.UniqueProperties != null)
					{
						foreach (var prop in index.UniqueProperties)
						{
							// Null or unresolved entries are skipped, since their definition
							// cannot be looked up by ID.
							if (prop == null || !prop.IsResolved) continue;
							var propDef = vault.PropertyDefOperations.GetPropertyDef(prop.ID);
							// Both checks run independently, so one property can report two
							// failures.
							if (propDef.DataType == MFDataType.MFDatatypeMultiLineText)
							{
								var customError = String.Format(CyviRel.ComplianceKit.Resources.TextResources
											.UniqueObjectEnforcement_MultLineTextPropsNotAllowed, propDef.Name, propDef.ID);
								validationResult.ReportCustomFailure(Configuration, 
									nameof(UniqueIndex.UniqueProperties), prop, customError);
								valid = false;
							}
							if (!propDef.ObjectsSearchableByThisProperty)
							{
								var customError = String.Format(CyviRel.ComplianceKit.Resources.TextResources
											.UniqueObjectEnforcement_NonSearchablePropsNotAllowed, propDef.Name, propDef.ID);
								validationResult.ReportCustomFailure(Configuration, 
									nameof(UniqueIndex.UniqueProperties), prop, customError);
								valid = false;
							}


						}
					}

				}
			}
            // If we have any invalid data, flag the whole configuration as invalid
            Configuration.SetValidity(valid);
        }
    }

}
