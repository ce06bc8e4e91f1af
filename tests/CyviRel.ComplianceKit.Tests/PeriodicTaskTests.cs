using System;
using System.Linq;
using CyviRelAPI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyviRel.ComplianceKit.Tests
{
	/// <summary>
	/// The fixed dates asserted below do not depend on today; they come from the review object 0-2
	/// stored in PeriodicTask.json.
	/// </summary>
	public class PeriodicTaskTests
	{
		private const string ModuleKey = "M-Files.ComplianceKit.PeriodicTask";

		[Fact]
		public void ANewSopGetsAPeriodicReview()
		{
			var test = Start();
			var properties = new PropertyValues();
			properties.Add(-1, Value(100, MFDataType.MFDatatypeLookup, 1));
			properties.Add(-1, Value(0, MFDataType.MFDatatypeText, "Filling SOP"));

			var sop = test.Vault.AsUser(1).ObjectOperations.CreateNewObjectEx(0, properties, null, false, true).ObjVer.ObjID;

			// The new review is found through property 1208 pointing to the new SOP.
			var review = Reviews(test.Vault).Single(r => Lookup(r, 1208) == sop.ID);
			Assert.Equal("Review of Filling SOP", review.SearchForProperty(0).TypedValue.DisplayValue);
			Assert.Equal(12, (int)review.SearchForProperty(1201).TypedValue.Value);
			Assert.Equal(3011, Lookup(review, 39));
			Assert.Equal(DateTime.Today, Date(review, 1203));
			// Interval 12 in the rule's time unit; the asserts treat it as months from today.
			Assert.Equal(DateTime.Today.AddMonths(12), Date(review, 1204));
		}

		[Fact]
		public void CompletingAReviewSchedulesTheNextPeriod()
		{
			var test = Start();

			// Transition 3021 on review 0-2 must create the next review.
			Transition(test.Vault.AsUser(1), 3021);

			var next = Reviews(test.Vault).Single(r => Lookup(r, 39) == 3011);
			// With FixedPeriod the next period runs 2025-01-01 to 2026-01-01, and property 1205
			// lies one month (TimeToComplete 1) before the end: 2025-12-01.
			Assert.Equal(new DateTime(2025, 1, 1), Date(next, 1203));
			Assert.Equal(new DateTime(2026, 1, 1), Date(next, 1204));
			Assert.Equal(new DateTime(2025, 12, 1), Date(next, 1205));
			// The preserved reference carries the reviewed document, object 1, into the new task.
			Assert.Equal(1, Lookup(next, 1208));
		}

		[Fact]
		public void ReopeningAReviewRecalculatesItsPeriod()
		{
			var test = Start();
			Transition(test.Vault.AsUser(1), 3021);

			// The reopen transition forces a recalculation, which must give the same period as
			// before.
			Transition(test.Vault.AsUser(1), 3022);

			var reopened = Properties(test.Vault, 2);
			Assert.Equal(new DateTime(2025, 1, 1), Date(reopened, 1203));
			Assert.Equal(new DateTime(2026, 1, 1), Date(reopened, 1204));
		}

		[Fact]
		public void ANullProcessingRuleEntryPassesTheValidation()
		{
			// The cast passes one null rule; an uncast null would be taken as the params array
			// itself.
			var findings = JArray.Parse(Start((object)null).Execute("ValidateVault", ModuleKey));

			Assert.DoesNotContain(findings, f => (string)f["Type"] == "Error");
		}

		private static TestApplication Start(params object[] otherRules)
		{
			return TestApplication.Start("PeriodicTask.json").Configure(ModuleKey, new
			{
				Enabled = true,
				TaskProcessingRules = new[]
				{
					(object)new
					{
						RuleName = "Reviews",
						ObjType = "0",
						Classes = new[] { "PT.Class.Review" },
						Workflow = "PT.Workflow.Review",
						FixedPeriod = true,
						RecalculateStates = new[] { "PT.State.Scheduled" },
						ForcedRecalculateTransitions = new[] { "PT.Transition.Reopen" },
						CreateNewTaskTransitions = new[] { "PT.Transition.Complete" },
						NewTaskPreservedProperties = new[] { "PT.Property.ReviewedDocument" },
						NewTaskInitialState = "PT.State.Scheduled"
					}
				}.Concat(otherRules),
				InitialTaskCreationRules = new[]
				{
					new
					{
						RuleName = "SOP reviews",
						TriggeringFilterConditions = new[] { new { Expression = new { PropertyDef = "100" }, TypedValue = new { DataType = "MFDatatypeLookup", Value = "PT.Class.SOP" } } },
						Class = "PT.Class.Review",
						Workflow = "PT.Workflow.Review",
						InitialState = "PT.State.Scheduled",
						ReferenceProperty = "PT.Property.ReviewedDocument",
						NameFormat = "Review of {0}",
						Interval = 12,
						TimeUnit = "{119FD6F3-5294-471F-8FB5-C5D6E88C4FD7}",
						TimeToComplete = 1,
						ActivationTimeUnit = "{119FD6F3-5294-471F-8FB5-C5D6E88C4FD7}"
					}
				}
			});
		}

		/// <summary>
		/// Always acts on object 0-2 in workflow 301.
		/// </summary>
		private static void Transition(Vault vault, int transition)
		{
			var objVer = vault.ObjectOperations.GetLatestObjVer(new ObjID { Type = 0, ID = 2 }, false, false);
			vault.ObjectPropertyOperations.SetWorkflowStateTransition(objVer, 301, transition);
		}

		private static PropertyValues[] Reviews(Vault vault)
		{
			// Probes IDs 1 to 10 and skips those that fail to load; reviews are the ones whose
			// property 100 is 3.
			return Enumerable.Range(1, 10).Select(id => { try { return Properties(vault, id); } catch (Exception) { return null; } })
				.Where(p => p != null && Lookup(p, 100) == 3).ToArray();
		}

		private static PropertyValues Properties(Vault vault, int id)
		{
			var objVer = vault.ObjectOperations.GetLatestObjVer(new ObjID { Type = 0, ID = id }, false, false);
			return vault.ObjectPropertyOperations.GetProperties(objVer);
		}

		private static int Lookup(PropertyValues properties, int id)
		{
			// Returns -1 for a property that is missing or empty.
			return properties.IndexOf(id) == -1 || properties.SearchForProperty(id).TypedValue.IsNULL() ? -1 : properties.SearchForProperty(id).TypedValue.GetLookupID();
		}

		private static DateTime Date(PropertyValues properties, int id)
		{
			// Date part only, so the time of day does not affect comparisons.
			return ((DateTime)properties.SearchForProperty(id).TypedValue.Value).Date;
		}

		private static PropertyValue Value(int id, MFDataType type, object value)
		{
			var property = new PropertyValue { PropertyDef = id };
			property.TypedValue.SetValue(type, value);
			return property;
		}
	}
}
