/*
 * Expands a rule placeholder to the objects that a creation set holds under the rule key given as
 * the placeholder's parameter. Initialize collects the matches and reports template issues for a
 * missing or unknown key. Expand later returns the collected objects or throws when none matched,
 * so Initialize must run first. The copy flag picks between each element's copy and its original,
 * and it also selects the message wording.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration.Placeholders;
using CyviRel.VAF.Placeholders;
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.ObjectCreator.Model;
using CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.ObjectCreator.Model
{
	internal class RulePlaceholder : PlaceholderCommandHandler, IClonablePlaceholderCommandHandler
	{
		private List<CopyElement> creationSet;
		private bool copy;
		private List<string> validRuleNames;

		private ObjectContext results = null;
		
		public override ExpansionContextType ContextType => ExpansionContextType.Object;
		
		public override ExpansionContextType[] AcceptsContextTypes => new[] { ExpansionContextType.ObjectCreationModel };

		protected override PlaceholderLevelType[] SupportedTypes => new[] { PlaceholderLevelType.Context };

		/// <summary>
		/// The clone shares the same creation set and name list instances instead of copying them.
		/// </summary>
		public PlaceholderCommandHandler Clone()
		{
			return new RulePlaceholder(copy, creationSet, validRuleNames);
		}

		public RulePlaceholder(bool copy_, List<CopyElement> creationSet_, List<string> validRuleNames = null)
		{
			this.copy = copy_;
			this.creationSet = creationSet_;
			this.validRuleNames = validRuleNames;
		}

		/// <summary>
		/// No list of valid names is passed here, so handlers from this provider skip the
		/// unknown-key check.
		/// </summary>
		public static IPlaceholderCommandProvider GetProvider(string command, bool copy, List<CopyElement> creationSet)
		{
			var p = new RulePlaceholder(copy, creationSet);
			return new CloningCommandHandlerProvider(command, p);
		}


		public override ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache)
		{
			if(results.Count == 0)
			{
				// The message names the key and its placeholder form, for example RULECOPY_{A}
				// when copying with parameter A.
				throw new ObjectCopyException(string.Format(TextResources.RequestedRuleNotInCopySet, Parameter, (copy ? "RULECOPY_" : "RULE_")+"{"+Parameter+"}"), context.SafeCast<ObjVerEx>().FirstOrDefault());
			}
			return new ExpandedLevel(this.Level, context, results);
		}

		protected override List<PlaceholderTemplateIssue> Initialize()
		{
			List<PlaceholderTemplateIssue> issues = new List<PlaceholderTemplateIssue>();

			results = new CyviRel.VAF.Placeholders.ObjectContext();

			if(creationSet != null)
			{
				// Every element whose key equals the parameter is added, so two elements keyed A
				// give two objects in the results; a null set leaves the results empty.
				foreach(var s in creationSet.FindAll(o => o.Key == Parameter))
				{
					if(copy)
					{
						results.Add(s.Copy);
					}
					else
					{
						results.Add(s.Original);
					}
				}
			}

			if(string.IsNullOrWhiteSpace(Parameter))
			{
				var message = copy ? TextResources.ObjectCreator_RulePlaceholder_MissingCopyRuleKey : TextResources.ObjectCreator_RulePlaceholder_MissingCreateRuleKey;
				issues.Add(new PlaceholderTemplateIssue(this.Level, message, PlaceholderIssueType.Error));
			}
			else if (this.validRuleNames != null && !validRuleNames.Contains(Parameter))
			{
				var message_ = copy ? TextResources.ObjectCreator_RulePlaceholder_InvalidCopyRuleKey : TextResources.ObjectCreator_RulePlaceholder_InvalidCreateRuleKey;
				issues.Add(new PlaceholderTemplateIssue(this.Level, string.Format(message_, Parameter), PlaceholderIssueType.Error));
			}
			return issues;
		}
	}
}
