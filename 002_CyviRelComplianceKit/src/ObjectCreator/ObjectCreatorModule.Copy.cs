using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.ComplianceKit.ObjectCreator.Enum;
using CyviRel.ComplianceKit.ObjectCreator.Model;
using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Core;
using CyviRel.VAF.Placeholders;
using CyviRelAPI;
using Newtonsoft.Json;

namespace CyviRel.ComplianceKit.ObjectCreator
{
	public partial class ObjectCreatorModule
	{
		/// <summary>
		/// Creation sets of interactive copies, waiting for the user's answer.
		/// </summary>
		private readonly CreationSetCache creationSets = new CreationSetCache();

		/// <summary>
		/// Copies the selected objects, and their related objects, by the copy rules. An interactive rule first
		/// creates the copies and answers with the copy to show; a second call with Confirm keeps or removes them.
		/// </summary>
		[VaultExtensionMethod(ObjectCreator.EventHandlers.Copy, RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string Copy(EventHandlerEnvironment env)
		{
			var vault = env.Vault;
			var userId = env.CurrentUserID;
			var request = JsonConvert.DeserializeObject<ObjectCreatorRequest>(Input(env));
			var sources = request.Sources(vault);
			if (sources.Count == 0)
				throw new ArgumentException(nameof(ObjectCreatorRequest.ObjVers));
			var cacheKey = request.Key ?? "";

			List<CopyElement> creationSet = null;
			if (request.Confirm.HasValue)
			{
				bool found;
				lock (creationSets)
					found = creationSets.TryPopValue(sources[0], cacheKey, userId, vault, ref creationSet);
				if (!found)
					throw new ObjectCopyException(string.Format(TextResources.NoMatchingCopyRule, sources[0].Title), sources[0]);
				if (request.Confirm == false)
				{
					foreach (var element in creationSet)
						ObjVerEx.Latest(vault, element.Copy.ObjID).Delete();
					return JsonConvert.SerializeObject(new ActionResponse { IsCopy = true, Key = request.Key, Copied = false });
				}
				return FinishCopy(vault, userId, creationSet);
			}

			creationSet = new List<CopyElement>();
			foreach (var source in sources)
			{
				var rule = CopyRuleFor(vault, userId, source, request.Key);
				if (rule == null)
					throw new ObjectCopyException(string.Format(TextResources.NoMatchingCopyRule, source.Title), source);
				AddToCreationSet(vault, userId, creationSet, source, rule, null, null);
			}

			// Insertion sort: CopyElement's ordering is not a total order, so List.Sort could refuse it.
			var sorted = new List<CopyElement>();
			foreach (var element in creationSet)
			{
				int i = sorted.Count;
				while (i > 0 && element.CompareTo(sorted[i - 1]) < 0)
					i--;
				sorted.Insert(i, element);
			}
			creationSet = sorted;

			var main = creationSet.FirstOrDefault(e => e.Referer == null);
			bool interactive = main?.Rule.Interactive == true;
			if (interactive && sources.Count > 1)
				throw new ObjectCopyException(string.Format(TextResources.NoSupportMultipleInteractive, main.Key), main.Original);

			var settings = Settings(creationSet);
			foreach (var element in creationSet)
				element.Copy = CreateFrom(vault, element.Rule, element.Original, settings);

			if (!interactive)
				return FinishCopy(vault, userId, creationSet);

			lock (creationSets)
				creationSets.Push(sources[0], cacheKey, userId, creationSet);
			return JsonConvert.SerializeObject(new ActionResponse
			{
				IsCopy = true,
				Key = main.Key,
				Interactive = main.Copy.ToString(),
				OKMessage = ExpandText(main.Copy, main.Rule.AfterInteractiveOKMessage, settings),
				CancelMessage = ExpandText(main.Copy, main.Rule.AfterInteractiveCancelMessage, settings),
				OpenFile = main.Rule.OpenFile
			});
		}

		/// <summary>
		/// The copy rule of the key (or the first copy rule) that applies to the user and the object.
		/// </summary>
		private AnyCopyRule CopyRuleFor(Vault vault, int userId, ObjVerEx obj, string key)
		{
			return Config.CopyRules.FirstOrDefault(r => r != null && (string.IsNullOrEmpty(key) || r.Key == key) && Applies(vault, userId, r, new List<ObjVerEx> { obj }));
		}

		/// <summary>
		/// Adds the object and, through the rule's related object rules, its related objects. A Prevent Copy rule
		/// refuses the whole copy; a Skip Silently rule leaves the object out.
		/// </summary>
		private void AddToCreationSet(Vault vault, int userId, List<CopyElement> creationSet, ObjVerEx obj, AnyCopyRule rule, ObjVerEx referer, RelatedObjectRule relatedRule)
		{
			if (rule == null || creationSet.Any(e => e.Original.Type == obj.Type && e.Original.ID == obj.ID))
				return;
			if (rule.RuleType == RuleType.PreventCopy)
				throw new ObjectCopyException(string.Format(TextResources.NotAllowed, obj.Title, rule.Key), obj);
			if (rule.RuleType == RuleType.SilentSkip)
				return;

			creationSet.Add(new CopyElement { Key = rule.Key, Original = obj, Rule = rule, Referer = referer, RelRule = relatedRule });
			foreach (var related in (rule.RelatedObjectRules ?? new List<RelatedObjectRule>()).Where(r => r?.Property != null))
			{
				var relatedObjects = related.Reverse
					? obj.GetIndirectReferences(related.Property, related.ObjType, related.Class)
					: obj.GetDirectReferences(related.Property, false, true);
				foreach (var relatedObject in relatedObjects)
				{
					var relatedObjectRule = string.IsNullOrEmpty(related.UseKey)
						? CopyRuleFor(vault, userId, relatedObject, null)
						: Config.CopyRules.FirstOrDefault(c => c != null && c.Key == related.UseKey);
					AddToCreationSet(vault, userId, creationSet, relatedObject, relatedObjectRule, obj, related);
				}
			}
		}

		/// <summary>
		/// Points the copies at each other where a related object rule says so, sets the post-set properties,
		/// and answers with the main copy.
		/// </summary>
		private string FinishCopy(Vault vault, int userId, List<CopyElement> creationSet)
		{
			var settings = Settings(creationSet);
			foreach (var element in creationSet.Where(e => e.Referer != null && e.RelRule != null && e.RelRule.UpdateRelationship))
			{
				var referer = creationSet.FirstOrDefault(e => e.Original.Type == element.Referer.Type && e.Original.ID == element.Referer.ID);
				if (referer == null)
					continue;
				if (element.RelRule.Reverse)
					element.Copy = Relink(vault, userId, element.Copy, element.RelRule.Property, element.Referer.ID, referer.Copy.ID);
				else
					referer.Copy = Relink(vault, userId, referer.Copy, element.RelRule.Property, element.Original.ID, element.Copy.ID);
			}

			foreach (var element in creationSet.Where(e => e.Rule.Create?.PostSetProperties?.Count > 0))
			{
				element.Copy = Save(vault, userId, element.Copy, copy =>
				{
					var values = new PropertyValues();
					foreach (var setter in element.Rule.Create.PostSetProperties)
						values.AddOrMerge(Evaluate(vault, setter, copy, settings));
					return values.Cast<PropertyValue>();
				});
			}

			var main = creationSet.FirstOrDefault(e => e.Referer == null);
			var rule = main?.Rule;
			return JsonConvert.SerializeObject(new ActionResponse
			{
				IsCopy = true,
				Key = main?.Key,
				Copied = main != null,
				NewObject = main?.Copy.ToString(),
				Show = ExpandObject(main?.Copy, rule?.AfterCreateShowObject, settings),
				Select = ExpandObject(main?.Copy, rule?.AfterCreateSelectObject, settings),
				OpenFile = rule?.OpenFile,
				CanRefreshSelectedObjects = rule?.AfterCreateRefreshSelectedObjects,
				CanRefreshCreatedObject = rule?.AfterCreateRefreshCreatedObject
			});
		}

		/// <summary>
		/// In the holder's lookup property, replaces the object fromId with toId.
		/// </summary>
		private static ObjVerEx Relink(Vault vault, int userId, ObjVerEx holder, MFIdentifier property, int fromId, int toId)
		{
			return Save(vault, userId, holder, latest =>
			{
				var value = latest.GetProperty(property);
				if (value == null || !value.RemoveLookup(fromId))
					return new PropertyValue[0];
				value.AddLookup(toId);
				return new[] { value };
			});
		}

		/// <summary>
		/// Saves the values (computed on the object's latest version) to the object; returns its latest version.
		/// </summary>
		private static ObjVerEx Save(Vault vault, int userId, ObjVerEx obj, Func<ObjVerEx, IEnumerable<PropertyValue>> getValues)
		{
			var latest = ObjVerEx.Latest(vault, obj.ObjID);
			var values = getValues(latest).ToList();
			if (values.Count == 0)
				return latest;

			var checkedOut = latest.StartRequireCheckedOut();
			foreach (var value in values)
				latest.SetProperty(value);
			latest.SaveProperties();
			latest.EndRequireCheckedOut(checkedOut, userId);
			return latest;
		}

		private static string ExpandText(ObjVerEx obj, string template, PlaceholderTemplateSettings settings)
		{
			return string.IsNullOrWhiteSpace(template) ? null : obj.ExpandPlaceholders(template, settings).Text;
		}

		/// <summary>
		/// The first object the template expands to, as an object version string.
		/// </summary>
		private static string ExpandObject(ObjVerEx obj, string template, PlaceholderTemplateSettings settings)
		{
			return obj == null || string.IsNullOrWhiteSpace(template) ? null
				: obj.ExpandPlaceholders(template, settings).GetExpandedValues<ObjVerEx>().FirstOrDefault()?.ToString();
		}
	}
}
