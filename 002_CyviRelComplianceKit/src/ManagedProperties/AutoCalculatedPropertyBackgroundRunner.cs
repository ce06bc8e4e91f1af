/*
 * Works through a recalculation job rule by rule: it searches the vault for the objects each rule
 * may touch, recomputes the property and saves the objects that change. Recalculate drives the
 * job's lifecycle, RecalculateRule handles one rule and its counters, and
 * GetSearchConditionsForRule narrows the search. Progress goes out through job.UpdateStatus after
 * each object. job.CanContinue is checked before each rule and each object, so a stop takes effect
 * partway through a search.
 */
using CyviRel.ComplianceKit.Common;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRelAPI;
using System;

namespace CyviRel.ComplianceKit.ManagedProperties
{
	public class AutoCalculatedPropertyBackgroundRunner
	{

		private Vault vault;

		public AutoCalculatedPropertyBackgroundRunner(Vault permanentVault)
		{
			if (permanentVault == null) throw new ArgumentNullException("permanentVault");

			this.vault = permanentVault;
		}

		public void Recalculate(RecalculatePropertyJob job)
		{
			job.Begin();

			foreach (var ruleJob in job.RuleJobs)
			{
				RecalculateRule(job, ruleJob);
			}

			job.SetCompleted();
			job.UpdateStatus();
		}

		/// <summary>
		/// Exceptions are caught here and recorded on the job against this rule, so the loop in
		/// Recalculate goes on to the next rule.
		/// </summary>
		private void RecalculateRule(RecalculatePropertyJob job, RecalculateRuleJob ruleJob)
		{
			try
			{
				if (!job.CanContinue()) return;
				
				var autoCalculatedProperty = job.Definition;
				var rule = ruleJob.Rule;
				ruleJob.Begin();
				job.UpdateStatus();
				
				foreach (var objectVersion in GetSearchConditionsForRule(rule, autoCalculatedProperty.Property, job.Created).SearchForObjectsByConditionsSegmented(vault, SearchLimit: 100001))
				{
					if (!job.CanContinue()) break;
					// An object counts only when the definition picks this exact rule instance for
					// it, so objects claimed by another rule are counted as processed but left
					// untouched.
					if (object.ReferenceEquals(rule, autoCalculatedProperty.FindApplicableRule(objectVersion, job.CreatedBy)))
					{
						ruleJob.Applicable++;
						// Checked-out objects are still counted as applicable, but they are
						// neither calculated nor saved.
						if (!objectVersion.Info.ObjectCheckedOut && autoCalculatedProperty.Calculate(rule, objectVersion))
						{
							objectVersion.SaveProperties();
							ruleJob.Updated++;
						}
					}
					ruleJob.Processed++;
					job.UpdateStatus();
				}

				ruleJob.SetCompleted();
			}catch(Exception ex)
			{
				job.SetFailed(ruleJob, ex);
			}
		}

		private SearchConditions GetSearchConditionsForRule(CalculationRule rule, MFIdentifier property, DateTime queuedAt)
		{
			//  Need to make queuedAt local so search conditions aren't misinterpreted by 
			// extender as being already local.
			var localQueuedAt = queuedAt.ToLocalTime();

			var additionalConditions = new MFSearchBuilder(vault);
			additionalConditions.Deleted(false);
			
			// Limits the search to objects last modified before the job was created.
			additionalConditions.Conditions.AddPropertyCondition(
				(int)MFBuiltInPropertyDef.MFBuiltInPropertyDefDateModified,
				MFConditionType.MFConditionTypeLessThan,
				MFDataType.MFDatatypeTimestamp,
				localQueuedAt);
			
			if (!rule.CanAddProperty)
			{
				additionalConditions.PropertyNotMissing(property);
			}
			if (rule.Filters != null)
			{
				var conditions = rule.Filters.ToApiObject(this.vault);
				var s = conditions.GetAsExportedSearchString(MFSearchFlags.MFSearchFlagNone);
				additionalConditions.Conditions.AppendFromExportedSearchString(s);
			}
			return additionalConditions.Conditions;
		}
	}
}
