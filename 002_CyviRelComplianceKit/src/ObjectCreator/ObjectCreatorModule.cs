using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.ComplianceKit.ControlledPrinting;
using CyviRel.ComplianceKit.ObjectCreator.Enum;
using CyviRel.ComplianceKit.ObjectCreator.Model;
using CyviRel.ComplianceKit.ObjectCreator.UpgradeActions;
using CyviRel.ComplianceKit.QMS_Core.ConfigurationUpgrader;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Core;
using CyviRel.VAF.Placeholders;
using CyviRel.VAF.Placeholders.Commands;
using CyviRelAPI;
using Newtonsoft.Json;

namespace CyviRel.ComplianceKit.ObjectCreator
{
	/// <summary>
	/// Object Creator: command buttons that create new objects from the selected objects (create rules),
	/// and copying of objects with their related objects (copy rules).
	/// </summary>
	public partial class ObjectCreatorModule : CKBasicModule
	{
		public ObjectCreatorConfiguration Config => (ObjectCreatorConfiguration)Configuration;

		public override Type GetConfigType()
		{
			return typeof(ObjectCreatorConfiguration);
		}

		public override string GetConfigKey()
		{
			return "M-Files.ComplianceKit.ObjectCreator";
		}

		public override string GetModuleName()
		{
			return "Object Creator";
		}

		public override string GetModuleDescription()
		{
			return TextResources.ObjectCreatorModuleDescription;
		}

		public override void LoadConfiguration(Vault vault)
		{
			this.RegisterUpgradeActions(new List<ConfigurationUpgradeAction>()
			{
				new Upgrade2_4To3_0UpgradeAction(GetConfigKey()),
				new PropertySetToPropertyValueSetterUpgradeAction(GetConfigKey()),
				new RemoveAllowEmptyValuesOptionFromMatchingPropertiesUpgradeAction(GetConfigKey())
			});

			Configuration = ModuleManager.ConfigurationStorage.Load<ObjectCreatorConfiguration>(vault, GetConfigKey(), StorageKey);

			// Lists left out of the stored JSON are read as empty; Rules is never stored and holds both kinds.
			Config.CreateRules = Config.CreateRules ?? new List<AnyCreateRule>();
			Config.CopyRules = Config.CopyRules ?? new List<AnyCopyRule>();
			Config.PanelGroups = Config.PanelGroups ?? new List<ObjectCreatorGroup>();
			Config.Rules = Config.CreateRules.Concat(Config.CopyRules).Where(r => r != null).ToList();
		}

		public override void ValidateConfigurationSyntax(string configurationData)
		{
			ModuleManager.ConfigurationStorage.Deserialize<ObjectCreatorConfiguration>(configurationData);
		}

		public override void ValidateConfiguration(Vault vault, ValidationResultBase validationResult)
		{
			bool valid = ModuleManager.MetadataStructureValidator.ValidateItem(vault, Configuration, Config, validationResult);

			// A workflow or state named in the rule is only used by the "Defined or Empty" setting.
			foreach (var rule in Config.Rules.Where(r => r.Create != null))
			{
				var mode = rule.Create.WorkflowSetting ?? CreateObject.WorkflowMode.DefinedOrEmpty;
				if (mode != CreateObject.WorkflowMode.DefinedOrEmpty &&
					((rule.Create.Workflow != null && !rule.Create.Workflow.IsEmpty) || (rule.Create.State != null && !rule.Create.State.IsEmpty)))
				{
					validationResult.ReportCustomFailure(Configuration, TextResources.CustomFailureTypeConfiguration, nameof(CreateObject.WorkflowSetting),
						string.Format(TextResources.ObjectCreator_ValidationOnlyDefinedOrEmpty, rule.Key), true);
					valid = false;
				}
			}

			Configuration.SetValidity(valid);
		}

		/// <summary>
		/// The command groups and the command rules the current user may see, for the client to build its buttons.
		/// </summary>
		[VaultExtensionMethod(ObjectCreator.EventHandlers.UIConfiguration, RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string OnUIConfiguration(EventHandlerEnvironment env)
		{
			var groups = new Dictionary<string, CommandGroupDefinitionForUi>();
			foreach (var group in Config.PanelGroups.Where(g => g != null && !string.IsNullOrEmpty(g.Key)))
				groups[group.Key] = new CommandGroupDefinitionForUi(group);

			var rules = UiRules(env.Vault, env.CurrentUserID);
			return JsonConvert.SerializeObject(new ConfigurationForUi
			{
				Groups = groups,
				Rules = rules,
				UseButtonOptimization = Config.UseButtonOptimization == true,
				MultiSelectEnabled = rules.Any(r => r.IsMultiSelectSupported),
				Debug = Config.Debug == true,
				CustomIcons = Config.CustomIcons?.Where(i => !string.IsNullOrEmpty(i.Key)).GroupBy(i => i.Key).ToDictionary(g => g.Key, g => g.First().Value)
			});
		}

		/// <summary>
		/// Matches rules against the selected objects: the input is a <see cref="UiRuleMatcher.MatchCriteriaRequest"/>;
		/// without MatchCriteria the rules of <see cref="OnUIConfiguration"/> are matched, in the same order.
		/// </summary>
		[VaultExtensionMethod(ObjectCreator.EventHandlers.IsEnabled, RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string IsEnabled(EventHandlerEnvironment env)
		{
			var request = JsonConvert.DeserializeObject<UiRuleMatcher.MatchCriteriaRequest>(Input(env));
			if (request.MatchCriteria == null)
				request.MatchCriteria = UiRules(env.Vault, env.CurrentUserID).Select(ToCriteria).ToList();
			request.ObjVers = request.ObjVers ?? new string[0];

			return JsonConvert.SerializeObject(new UiRuleMatcher(env.Vault, env.CurrentUserID, Settings(null)).MatchRules(request));
		}

		/// <summary>
		/// The IDs of the classes whose objects the current user may copy by a copy rule.
		/// </summary>
		[VaultExtensionMethod(ObjectCreator.EventHandlers.UserCanCopyClasses, RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string UserCanCopyClasses(EventHandlerEnvironment env)
		{
			return JsonConvert.SerializeObject(Config.CopyRules
				.Where(r => r != null && (r.RuleType == RuleType.AllowCopy || r.RuleType == RuleType.AllowAndShow) && UserAllowed(env.Vault, env.CurrentUserID, r))
				.SelectMany(r => Ids(r.Source?.Classes, env.Vault, typeof(ObjectClass)))
				.Distinct()
				.ToList());
		}

		/// <summary>
		/// The JSON input of an extension method: the parameter after the method name, else the whole input.
		/// </summary>
		private static string Input(EventHandlerEnvironment env)
		{
			var input = env.InputParams != null && env.InputParams.Count > 1 ? env.InputParams[1] : env.Input;
			return string.IsNullOrWhiteSpace(input) ? "{}" : input;
		}

		/// <summary>
		/// The resolved ID, or -1 when the identifier is empty or does not resolve.
		/// </summary>
		private static int Id(MFIdentifier identifier, Vault vault, Type type)
		{
			return identifier != null && !identifier.IsEmpty && identifier.Resolve(vault, type, false).IsResolved ? identifier.ID : -1;
		}

		private static List<int> Ids(IEnumerable<MFIdentifier> identifiers, Vault vault, Type type)
		{
			return (identifiers ?? Enumerable.Empty<MFIdentifier>()).Select(i => Id(i, vault, type)).Where(i => i >= 0).ToList();
		}

		private static bool UserAllowed(Vault vault, int userId, AnyCreateRule rule)
		{
			var groups = rule.Source?.AllowToGroups;
			return groups == null || groups.Count == 0 || ControlledPrintingConfiguration.IsUserInAnyOfListedGroups(vault, userId, groups);
		}

		/// <summary>
		/// True when the user may use the rule and the rule's source filter matches the objects.
		/// </summary>
		private bool Applies(Vault vault, int userId, AnyCreateRule rule, List<ObjVerEx> objects)
		{
			if (objects.Count == 0 || !UserAllowed(vault, userId, rule))
				return false;

			var criteria = UiRules(vault, userId, rule, false).Select(ToCriteria).ToList();
			return new UiRuleMatcher(vault, userId, Settings(null)).MatchRules(objects, criteria).Any(r => r.IsMatch);
		}

		/// <summary>
		/// The command rules the user may see: create rules and the copy rules that show a command button.
		/// </summary>
		private List<RuleDefinitionForUi> UiRules(Vault vault, int userId)
		{
			return Config.Rules
				.Where(r => r.Command != null && (!(r is AnyCopyRule) || r.RuleType == RuleType.AllowAndShow) && UserAllowed(vault, userId, r))
				.SelectMany(r => UiRules(vault, userId, r, r is AnyCopyRule))
				.ToList();
		}

		/// <summary>
		/// One definition per object type of the rule's source filter.
		/// </summary>
		private static IEnumerable<RuleDefinitionForUi> UiRules(Vault vault, int userId, AnyCreateRule rule, bool isCopy)
		{
			var source = rule.Source ?? new ObjectFilter();
			var metaProperty = MetaProperty(vault, source);
			return Ids(source.ObjTypes, vault, typeof(ObjType)).Select(objType => new RuleDefinitionForUi
			{
				Key = rule.Key,
				IsCopy = isCopy,
				GroupKey = rule.Command?.GroupKey,
				Command = rule.Command?.Title?.GetTranslatedText(),
				ContextMenuLocation = (int)(rule.Command?.ContextMenuLocation ?? VnextContextMenuLocation.None),
				OrderPriority = rule.Command?.OrderPriority ?? 0,
				Icon = rule.Command?.IconFile,
				ModernIcon = rule.Command?.ModernIconFile,
				ObjType = objType,
				Classes = Ids(source.Classes, vault, typeof(ObjectClass)),
				Workflows = Ids(source.Workflows, vault, typeof(Workflow)),
				States = Ids(source.States, vault, typeof(State)),
				Filter = source.FilterConditions?.ToApiObject(vault).GetAsExportedSearchString(),
				MetaProperty = metaProperty,
				MetaRoles = metaProperty == null ? null : new List<int> { userId },
				IsMultiSelectSupported = source.IsMultiSelectSupported == true,
				MultiSelectMatchingProperties = Ids(source.MultiSelectMatchingProperties, vault, typeof(PropertyDef))
			});
		}

		/// <summary>
		/// A placeholder text that expands, from the source object, to the users in the access object's user properties;
		/// null when the filter does not restrict by an access object.
		/// </summary>
		private static string MetaProperty(Vault vault, ObjectFilter source)
		{
			if (Id(source.AccessObjectType, vault, typeof(ObjType)) < 0 || string.IsNullOrWhiteSpace(source.SourceToAccessObjectProperty))
				return null;

			var path = source.SourceToAccessObjectProperty.Trim().TrimEnd('%');
			var text = string.Concat(Ids(source.AllowToAccessObjectProperties, vault, typeof(PropertyDef)).Select(p => $"{path}.PROPERTY_{p}%"));
			// Aliases in the text become IDs, as the client matches the rules too.
			return text.Length > 0 ? new PlaceholderReferenceResolver().ResolveReferences(vault, Settings(null), text) : null;
		}

		private static UiRuleMatcher.MatchCriteria ToCriteria(RuleDefinitionForUi rule)
		{
			return new UiRuleMatcher.MatchCriteria
			{
				Id = rule.Key,
				MultiSelect = rule.IsMultiSelectSupported,
				ObjType = rule.ObjType,
				Classes = rule.Classes?.ToArray(),
				Workflows = rule.Workflows?.ToArray(),
				States = rule.States?.ToArray(),
				Filter = rule.Filter,
				MetaRoles = rule.MetaRoles?.ToArray(),
				MetaProp = rule.MetaProperty,
				MatchingProperties = rule.MultiSelectMatchingProperties
			};
		}

		/// <summary>
		/// Placeholder settings with PROPERTY and OBJTYPE, and RULE_{key} / RULECOPY_{key} for the originals / copies
		/// of the creation set.
		/// </summary>
		private static PlaceholderTemplateSettings Settings(List<CopyElement> creationSet)
		{
			return new PlaceholderTemplateSettings()
			{
				CommandProviders = new CommandProviders()
				{
					new PlaceholderCommandProvider<PropertyPlaceholder>("PROPERTY"),
					new PlaceholderCommandProvider<DefaultObjTypePropertyPlaceholder>("OBJTYPE"),
					RulePlaceholder.GetProvider("RULE", false, creationSet),
					RulePlaceholder.GetProvider("RULECOPY", true, creationSet)
				}
			};
		}
	}
}
