using System;
using System.Linq;
using CyviRelAPI;
using Xunit;

namespace CyviRel.ComplianceKit.Tests
{
	public class ManagedPropertiesTests
	{
		private const string ModuleKey = "M-Files.ComplianceKit.ManagedProperties";

		[Fact]
		public void AProjectListsTheReportsThatReferToIt()
		{
			var test = Start();
			var user = test.Vault.AsUser(1);

			// The report refers to project 1, so project 1's list shows it.
			var report = CreateReport(user, "Second report", "R2", 1);
			Assert.Equal(new[] { report.ID }, Documents(test.Vault, 1));

			var objVer = user.ObjectOperations.GetLatestObjVer(report, false, false);
			// Property 1102 is the report's project lookup; moving it to project 2 must move the
			// report between the lists.
			user.ObjectPropertyOperations.SetProperty(objVer, Value(1102, MFDataType.MFDatatypeLookup, 2));

			Assert.Empty(Documents(test.Vault, 1));
			Assert.Equal(new[] { report.ID }, Documents(test.Vault, 2));
		}

		[Fact]
		public void AProjectCheckedInWithAWrongListIsBoundAgain()
		{
			var test = Start();
			var user = test.Vault.AsUser(1);
			var report = CreateReport(user, "Second report", "R2", 1);

			var project = user.ObjectOperations.GetLatestObjVer(new ObjID { Type = 101, ID = 1 }, false, false);
			// The list is overwritten with an object that does not refer to project 1; the module
			// binds it again from the reverse references.
			user.ObjectPropertyOperations.SetProperty(project, Value(1101, MFDataType.MFDatatypeMultiSelectLookup, new[] { 1 }));

			Assert.Equal(new[] { report.ID }, Documents(test.Vault, 1));
		}

		[Fact]
		public void TheLabelIsCalculatedOnCheckInAndCreation()
		{
			var test = Start(autoCalculate: true);

			var user = test.Vault.AsUser(1);
			var objVer = user.ObjectOperations.GetLatestObjVer(new ObjID { Type = 0, ID = 1 }, false, false);
			// Changing the code on check-in recalculates the label from the rule
			// "DOC-%PROPERTY_{MP.Property.Code}%".
			user.ObjectPropertyOperations.SetProperty(objVer, Value(1103, MFDataType.MFDatatypeText, "R9"));

			Assert.Equal("DOC-R9", Label(test.Vault, 1));

			// A new object gets its label when it is created.
			Assert.Equal("DOC-R2", Label(test.Vault, CreateReport(user, "Second report", "R2", 1).ID));
		}

		[Fact]
		public void UpdateAutomaticPropertiesCalculatesOneObject()
		{
			var test = Start(autoCalculate: true);

			// "0-1" is object type 0, ID 1.
			Assert.Equal("true", test.Execute("UpdateAutomaticProperties", "0-1"));

			Assert.Equal("DOC-R1", Label(test.Vault, 1));
		}

		[Fact]
		public void ARecalculationJobUpdatesTheExistingObjects()
		{
			var test = Start(autoCalculate: true);

			var taskId = test.Execute("QueueRecalculatePropertyJob", "MP.Property.Label");
			// A second request for the same property is refused while a job for it waits.
			Assert.Equal("Already Queued", test.Execute("QueueRecalculatePropertyJob", "MP.Property.Label"));
			Assert.Contains(taskId, test.Execute("GetPropertyRecalculationJobStatus"));
			// Without a queue ID, every queue is run.
			test.RunTasks();

			Assert.Equal("DOC-R1", Label(test.Vault, 1));
			Assert.Contains("\"Completed\":[{", test.Execute("GetPropertyRecalculationJobStatus"));
		}

		[Fact]
		public void WaitingRecalculationJobsCanBeCanceled()
		{
			var test = Start(autoCalculate: true);
			var taskId = test.Execute("QueueRecalculatePropertyJob", "MP.Property.Label");

			Assert.Contains(taskId, test.Execute("CancelAllPropertyRecalculationJobs"));
			test.RunTasks();

			// The canceled job never ran, so object 1 has no label at all.
			Assert.Null(Label(test.Vault, 1));
		}

		[Fact]
		public void UpgradingATemplateStringRuleKeepsTheOtherRules()
		{
			// The legacy rule with a template string is converted on load; the rule "From code" stays and applies first.
			var test = Start(autoCalculate: true, new { Name = "Legacy", Priority = 2, CanAddProperty = true, TemplateString = "OLD-%PROPERTY_{MP.Property.Code}%" });

			Assert.Equal("true", test.Execute("UpdateAutomaticProperties", "0-1"));

			Assert.Equal("DOC-R1", Label(test.Vault, 1));
		}

		[Fact]
		public void ATemplateStringRuleIsCalculatedAfterItsUpgrade()
		{
			// With priority 0 the legacy rule comes before "From code" (priority 1), so its OLD-
			// prefix wins.
			var test = Start(autoCalculate: true, new { Name = "Legacy", Priority = 0, CanAddProperty = true, TemplateString = "OLD-%PROPERTY_{MP.Property.Code}%" });

			Assert.Equal("true", test.Execute("UpdateAutomaticProperties", "0-1"));

			Assert.Equal("OLD-R1", Label(test.Vault, 1));
		}

		private static TestApplication Start(bool autoCalculate = false, object legacyRule = null)
		{
			// Without autoCalculate there are no calculated properties; with no legacyRule only
			// "From code" is configured, because the Where drops the null.
			return TestApplication.Start("ManagedProperties.json").Configure(ModuleKey, new
			{
				Enabled = true,
				Properties = new[]
				{
					new { PropertyDef = "MP.Property.Documents", ObjType = "MP.ObjType.Project", ReferenceProperty = "MP.Property.Project" }
				},
				AutoCalculatedProperties = !autoCalculate ? null : new[]
				{
					new
					{
						Property = "MP.Property.Label",
						Description = "Label",
						CalculationRules = new[]
						{
							new { Name = "From code", Priority = 1, CanAddProperty = true, Value = new { Mode = 4, DynamicValue = "DOC-%PROPERTY_{MP.Property.Code}%" } },
							legacyRule
						}.Where(rule => rule != null)
					}
				}
			});
		}

		private static ObjID CreateReport(Vault vault, string title, string code, int project)
		{
			var properties = new PropertyValues();
			properties.Add(-1, Value(100, MFDataType.MFDatatypeLookup, 2));
			properties.Add(-1, Value(0, MFDataType.MFDatatypeText, title));
			properties.Add(-1, Value(1103, MFDataType.MFDatatypeText, code));
			properties.Add(-1, Value(1102, MFDataType.MFDatatypeLookup, project));
			// Created through the given vault, which the callers pass as user 1.
			return vault.ObjectOperations.CreateNewObjectEx(0, properties, null, false, true).ObjVer.ObjID;
		}

		private static PropertyValue Value(int id, MFDataType type, object value)
		{
			var property = new PropertyValue { PropertyDef = id };
			property.TypedValue.SetValue(type, value);
			return property;
		}

		private static int[] Documents(Vault vault, int project)
		{
			var objVer = vault.ObjectOperations.GetLatestObjVer(new ObjID { Type = 101, ID = project }, false, false);
			return vault.ObjectPropertyOperations.GetProperty(objVer, 1101).TypedValue.GetValueAsLookups().Cast<Lookup>().Select(l => l.Item).ToArray();
		}

		private static string Label(Vault vault, int report)
		{
			var objVer = vault.ObjectOperations.GetLatestObjVer(new ObjID { Type = 0, ID = report }, false, false);
			var properties = vault.ObjectPropertyOperations.GetProperties(objVer);
			// IndexOf returns -1 when the object has no label property; null is returned then
			// instead of searching for it.
			return properties.IndexOf(1104) == -1 ? null : properties.SearchForProperty(1104).TypedValue.DisplayValue;
		}
	}
}
