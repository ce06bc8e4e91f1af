using System;
using System.Linq;
using CyviRelAPI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyviRel.ComplianceKit.Tests
{
	public class TrainingTests
	{
		private const string ModuleKey = "M-Files.ComplianceKit.Training";
		/// <summary>
		/// These object type and class IDs match the ones in the configuration that Start applies.
		/// </summary>
		private const int Item = 201, Employee = 202, Rule = 203, Record = 204;
		/// <summary>
		/// These property IDs match the PropertyDef, Current, Required and Complete entries in
		/// Start.
		/// </summary>
		private const int Items = 2001, Learners = 2002, Rules = 2003, RuleCurrent = 2006, Required = 2008, Complete = 2009, ValidFrom = 2012;
		/// <summary>
		/// These are the NotRequiredStates, PendingStates and ValidStates of workflow 301 in Start.
		/// </summary>
		private const int NotRequired = 3011, Pending = 3012, Valid = 3013;

		[Fact]
		public void RuleGetsARecordForEachLearnerInTheBackground()
		{
			var test = Start();
			// A new rule is queued when it is created.
			var rule = CreateRule(test.Vault, 1, 2);
			// Creating the rule makes no records right away. They appear only after the queued
			// tasks run.
			Assert.Empty(Records(test.Vault));
			test.RunTasks();

			var records = Records(test.Vault);
			Assert.Equal(2, records.Length);
			foreach (var record in records)
			{
				// Each record points to item 1, the only item CreateRule lists.
				Assert.Equal(new[] { 1 }, Lookups(test.Vault, record, Items));
				Assert.Equal(new[] { rule.ObjID.ID }, Lookups(test.Vault, record, Rules));
				Assert.True(Flag(test.Vault, record, Required));
				Assert.Equal(Pending, State(test.Vault, record));
			}
			// Learners 1 and 2 get one record each.
			Assert.Equal(new[] { 1, 2 }, records.SelectMany(r => Lookups(test.Vault, r, Learners)).OrderBy(i => i));

			// Finn leaves the rule: saving the rule queues it, and his record is no longer required.
			Set(test.Vault, rule.ObjID, Learners, MFDataType.MFDatatypeMultiSelectLookup, new[] { 1 });
			test.RunTasks();
			// The records fetched earlier are reused: learner 2's record still exists but is no
			// longer tied to the rule.
			var finn = records.Single(r => Lookups(test.Vault, r, Learners).Contains(2));
			Assert.Empty(Lookups(test.Vault, finn, Rules));
			Assert.False(Flag(test.Vault, finn, Required));
			Assert.Equal(NotRequired, State(test.Vault, finn));
		}

		[Fact]
		public void CompletingARecordMakesItValid()
		{
			var test = Start();
			var rule = CreateRule(test.Vault, 1);
			// The command takes the object type and ID joined by a hyphen.
			test.Execute("EnqueueTrainingItemForUpdates", rule.ObjID.Type + "-" + rule.ObjID.ID);
			test.RunTasks();
			var record = Assert.Single(Records(test.Vault));

			// No tasks run after this save, so the state change and ValidFrom come from the save
			// itself.
			Set(test.Vault, record.ObjID, Complete, MFDataType.MFDatatypeBoolean, true);

			Assert.Equal(Valid, State(test.Vault, record));
			Assert.NotNull(Get(test.Vault, record, ValidFrom).TypedValue.Value);
			Assert.True(Flag(test.Vault, record, Required));
		}

		[Fact]
		public void CurrentOrQueuedTrainingObjectsCannotBeRemoved()
		{
			var test = Start();
			var rule = CreateRule(test.Vault, 1);
			var item = new ObjID();
			item.SetIDs(Item, 1);

			// Item 1 is listed on a current rule, so it cannot be deleted.
			var error = Assert.ThrowsAny<Exception>(() => test.Vault.ObjectOperations.DeleteObject(item));
			Assert.Contains("Item is current", error.Message);
			error = Assert.ThrowsAny<Exception>(() => test.Vault.ObjectOperations.DestroyObject(rule.ObjID, true, -1));
			Assert.Contains("Rule is current", error.Message);

			// Switching the rule off queues it; it cannot be destroyed before the queue has handled it.
			Set(test.Vault, rule.ObjID, RuleCurrent, MFDataType.MFDatatypeBoolean, false);
			// The rule is no longer current but is still queued, so it stays protected until the
			// tasks run.
			error = Assert.ThrowsAny<Exception>(() => test.Vault.ObjectOperations.DestroyObject(rule.ObjID, true, -1));
			Assert.Contains("still queued", error.Message);
			test.RunTasks();
			test.Vault.ObjectOperations.DestroyObject(rule.ObjID, true, -1);
			// Reading the latest version failing shows the rule is gone.
			Assert.ThrowsAny<Exception>(() => test.Vault.ObjectOperations.GetLatestObjVer(rule.ObjID, true, false));
		}

		[Fact]
		public void ProcessingCanBeFollowedWithStatusAndTraces()
		{
			var test = Start();
			// Tracing is switched on before the rule is created, so the shift's messages reach the
			// trace log.
			Assert.Contains("\"Enabled\":true", test.Execute("TraceLoggingStatus", "true"));
			CreateRule(test.Vault, 1, 2);

			var pending = JObject.Parse(test.Execute("GetTrainingStatus"));
			// Before the tasks run, the rule shows as pending under the title set in CreateRule.
			Assert.Equal("Kitchen staff", (string)pending["Pending"].Single()["Title"]);
			test.RunTasks();

			var status = JObject.Parse(test.Execute("GetTrainingStatus"));
			Assert.Empty(status["Pending"]);
			// The last history entry is the shift that just ran. It created two records, one per
			// learner.
			var shift = status["History"].Last();
			Assert.Equal(2, (int)shift["CreatedRecords"]);
			var trace = test.Execute("GetTrainingTraceLog", (string)shift["Id"]);
			Assert.Contains("No record found. Creation scheduled.", trace);

			var dashboard = JObject.Parse(test.Execute("ShowTrainingStatusDashboard"));
			Assert.Contains("<", (string)dashboard.SelectToken("$..Content"));
		}

		[Fact]
		public void ShiftHistoryIsKeptForItsRetentionTimeOnAServerOutsideUtc()
		{
			string zone = Environment.GetEnvironmentVariable("TZ");
			// TimeZoneInfo caches the local zone, so the cache is cleared after TZ is changed and
			// again after it is restored.
			Environment.SetEnvironmentVariable("TZ", "America/New_York");
			TimeZoneInfo.ClearCachedData();
			try
			{
				var test = Start();
				CreateRule(test.Vault, 1);
				test.RunTasks();

				// The retention time is a minute: the shift that just ran stays in the history.
				var history = test.Vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFNamedValueTypeExtendedJson, "M-Files.ComplianceKit.Training.History");
				Assert.NotEmpty(history.Names.Cast<string>());
			}
			finally
			{
				// If TZ was unset, setting it back to null removes it again.
				Environment.SetEnvironmentVariable("TZ", zone);
				TimeZoneInfo.ClearCachedData();
			}
		}

		private static TestApplication Start()
		{
			// The IDs here must stay in step with the constants above.
			return TestApplication.Start("Training.json").Configure(ModuleKey, new
			{
				Enabled = true,
				Items = new[] { new { ObjType = "201", Class = "201", PropertyDef = new[] { "2001" }, Current = "2004", RecordClass = "204", RecordWorkflow = "301" } },
				Learners = new[] { new { ObjType = "202", Class = "202", PropertyDef = new[] { "2002" }, Current = "2005" } },
				Rules = new[] { new { ObjType = "203", Class = "203", PropertyDef = new[] { "2003" }, Current = "2006" } },
				Records = new[] { new { ObjType = "204", Class = "204", PropertyDef = new[] { "2003" }, Current = "2007", Required = "2008", Complete = "2009" } },
				Workflows = new[] { new { Workflow = "301", NotRequiredStates = new[] { "3011" }, PendingStates = new[] { "3012" }, ValidStates = new[] { "3013" }, ExpiredStates = new[] { "3014" }, NeverLearnedStates = new[] { "3015" } } }
			});
		}

		private static ObjVer CreateRule(Vault vault, params int[] learners)
		{
			var properties = new PropertyValues();
			// Property 100 is the class. The configuration uses 203 for both the rule's object
			// type and its class.
			properties.Add(-1, Property(100, MFDataType.MFDatatypeLookup, Rule));
			// Property 0 is the title. GetTrainingStatus reports it as "Kitchen staff".
			properties.Add(-1, Property(0, MFDataType.MFDatatypeText, "Kitchen staff"));
			properties.Add(-1, Property(Items, MFDataType.MFDatatypeMultiSelectLookup, new[] { 1 }));
			properties.Add(-1, Property(Learners, MFDataType.MFDatatypeMultiSelectLookup, learners));
			properties.Add(-1, Property(RuleCurrent, MFDataType.MFDatatypeBoolean, true));
			return vault.ObjectOperations.CreateNewObjectEx(Rule, properties, null, false, true).ObjVer;
		}

		private static void Set(Vault vault, ObjID objID, int propertyDef, MFDataType type, object value)
		{
			vault.ObjectPropertyOperations.SetProperty(vault.ObjectOperations.GetLatestObjVer(objID, false, false), Property(propertyDef, type, value));
		}

		private static ObjVer[] Records(Vault vault)
		{
			var conditions = new SearchConditions();
			var condition = new SearchCondition();
			condition.ConditionType = MFConditionType.MFConditionTypeEqual;
			// This matches on object type, so every record is found whatever its class.
			condition.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectTypeID, null);
			condition.TypedValue.SetValue(MFDataType.MFDatatypeLookup, Record);
			conditions.Add(-1, condition);
			return vault.ObjectSearchOperations.SearchForObjectsByConditions(conditions, MFSearchFlags.MFSearchFlagNone, false).Cast<ObjectVersion>().Select(o => o.ObjVer).ToArray();
		}

		private static PropertyValue Get(Vault vault, ObjVer objVer, int propertyDef)
		{
			return vault.ObjectPropertyOperations.GetProperties(vault.ObjectOperations.GetLatestObjVer(objVer.ObjID, false, false)).SearchForProperty(propertyDef);
		}

		/// <summary>
		/// A missing property or a non-boolean value reads as false.
		/// </summary>
		private static bool Flag(Vault vault, ObjVer objVer, int propertyDef) => Get(vault, objVer, propertyDef)?.TypedValue.Value as bool? == true;

		/// <summary>
		/// Property 39 is compared against the workflow state IDs.
		/// </summary>
		private static int State(Vault vault, ObjVer objVer) => Get(vault, objVer, 39).TypedValue.GetLookupID();

		/// <summary>
		/// A missing property gives an empty array, so Assert.Empty works on a record that was
		/// unlinked.
		/// </summary>
		private static int[] Lookups(Vault vault, ObjVer objVer, int propertyDef) =>
			Get(vault, objVer, propertyDef)?.TypedValue.GetValueAsLookups().Cast<Lookup>().Select(l => l.Item).ToArray() ?? new int[0];

		private static PropertyValue Property(int id, MFDataType type, object value)
		{
			var property = new PropertyValue { PropertyDef = id };
			property.TypedValue.SetValue(type, value);
			return property;
		}
	}
}
