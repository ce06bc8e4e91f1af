using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyviRel.ComplianceKit.Tests
{
	public class AdvancedNotificationsTests
	{
		private const string ModuleKey = "M-Files.ComplianceKit.AdvancedNotifications";

		[Fact]
		public void ChangedObjectMatchingARuleIsNotifiedAndLogged()
		{
			var test = Start();

			Change(test.Vault.AsUser(1), 1, 1001, MFDataType.MFDatatypeText, "P-2");
			test.RunTasks();

			// The handler serves AfterCheckIn, AfterCheckInChanges and AfterCheckInChangesFinalize alike: one check-in
			// is notified (and logged) once for each.
			Assert.NotEmpty(test.Vault.SentNotifications);
			Assert.All(test.Vault.SentNotifications, sent =>
			{
				Assert.Equal(new[] { "quality@example.com" }, sent.ToUsers);
				Assert.Equal("Part changed: Bolt", sent.Subject);
				Assert.Contains("P-2", sent.Body);
			});
			var log = Search(test.Vault, 102).First();
			Assert.Equal("Part changed: Bolt", log.Properties.SearchForProperty(1114).TypedValue.DisplayValue);
			Assert.Equal("quality@example.com", log.Properties.SearchForProperty(1119).TypedValue.DisplayValue);
		}

		[Fact]
		public void NewObjectMatchingARuleIsNotified()
		{
			var test = Start();
			var properties = new PropertyValues();
			properties.Add(-1, new PropertyValue { PropertyDef = 100, TypedValue = new TypedValue(MFDataType.MFDatatypeLookup, 1) });
			properties.Add(-1, new PropertyValue { PropertyDef = 0, TypedValue = new TypedValue(MFDataType.MFDatatypeText, "Nut") });

			test.Vault.AsUser(1).ObjectOperations.CreateNewObjectEx(0, properties, null, false, true);
			test.RunTasks();

			Assert.Contains(test.Vault.SentNotifications, sent => sent.Subject == "Part changed: Nut");
		}

		[Fact]
		public void NewObjectCreatedInAStateFiresTheStateChangeRuleAndACheckedOutOneWaitsForItsCheckIn()
		{
			var test = Start();
			var admin = test.Vault.AsUser(1);
			var properties = new PropertyValues();
			properties.Add(-1, new PropertyValue { PropertyDef = 100, TypedValue = new TypedValue(MFDataType.MFDatatypeLookup, 1) });
			properties.Add(-1, new PropertyValue { PropertyDef = 0, TypedValue = new TypedValue(MFDataType.MFDatatypeText, "Nut") });
			properties.Add(-1, new PropertyValue { PropertyDef = 38, TypedValue = new TypedValue(MFDataType.MFDatatypeLookup, 101) });
			properties.Add(-1, new PropertyValue { PropertyDef = 39, TypedValue = new TypedValue(MFDataType.MFDatatypeLookup, 202) });

			admin.ObjectOperations.CreateNewObjectEx(0, properties, null, false, true);
			test.RunTasks();
			Assert.Contains(test.Vault.SentNotifications, n => n.Subject == "Approved: Nut");

			properties.SearchForProperty(0).TypedValue.SetValue(MFDataType.MFDatatypeText, "Washer");
			// The same properties under another name, but not checked in: no notification may go
			// out until the CheckIn below.
			var washer = admin.ObjectOperations.CreateNewObjectEx(0, properties, null, false, false);
			test.RunTasks();
			Assert.DoesNotContain(test.Vault.SentNotifications, n => n.Subject.Contains("Washer"));
			admin.ObjectOperations.CheckIn(washer.ObjVer);
			test.RunTasks();
			Assert.Contains(test.Vault.SentNotifications, n => n.Subject == "Approved: Washer");
		}

		[Fact]
		public void RuleWithAnEmptyIndividualRecipientIsSavedInTheAdminConsole()
		{
			var test = Start();
			var admin = test.Vault.AsUser(1);

			AddOrdersRule(admin, new { Externals = "orders@example.com", IndividualUsers = new string[] { null } });
			var edited = JObject.Parse(Admin(admin, "ANRules.Rule1", "configuration"));
			edited["Recipients"]["IndividualUsers"] = new JArray("(104-1)");
			Admin(admin, "ANRules.Rule1", "save", edited.ToString());
			// A lone null must clear the person saved just before rather than keep it, so rule 1
			// is asserted to end with no lookups.
			edited["Recipients"]["IndividualUsers"] = new JArray(JValue.CreateNull());
			Admin(admin, "ANRules.Rule1", "save", edited.ToString());

			var rules = Search(test.Vault, 101);
			// Nothing is deleted in this test, so the added rule is fourth in the search result.
			Assert.Equal("Orders changed", rules[3].VersionData.Title);
			Assert.Equal(0, rules[3].Properties.SearchForProperty(1113).TypedValue.GetValueAsLookups().Count);
			Assert.Equal(0, rules[0].Properties.SearchForProperty(1113).TypedValue.GetValueAsLookups().Count);
		}

		[Fact]
		public void AsynchronousProcessingBuildsTheNotificationInATask()
		{
			var test = Start(processAsync: true);

			Change(test.Vault.AsUser(1), 1, 1001, MFDataType.MFDatatypeText, "P-2");
			// With ProcessAsync the check-in itself sends nothing; only the queued task run below
			// builds the notification.
			Assert.Empty(test.Vault.SentNotifications);
			test.RunTasks();

			Assert.NotEmpty(test.Vault.SentNotifications);
			Assert.All(test.Vault.SentNotifications, sent => Assert.Equal("Part changed: Bolt", sent.Subject));
			Assert.NotEmpty(Search(test.Vault, 102));
		}

		[Fact]
		public void StateChangeRuleFiresOnlyWhenTheObjectEntersAState()
		{
			var test = Start();
			var admin = test.Vault.AsUser(1);

			var part = admin.ObjectOperations.CheckOut(new ObjID { Type = 0, ID = 1 });
			Set(admin, part.ObjVer, 38, MFDataType.MFDatatypeLookup, 101);
			Set(admin, part.ObjVer, 39, MFDataType.MFDatatypeLookup, 202);
			admin.ObjectOperations.CheckIn(part.ObjVer);
			test.RunTasks();
			Change(admin, 1, 1001, MFDataType.MFDatatypeText, "P-2");
			test.RunTasks();

			var approvals = test.Vault.SentNotifications.Where(n => n.ToUsers.Contains("approvals@example.com")).ToList();
			Assert.Equal("Approved: Bolt", Assert.Single(approvals).Subject);
			Assert.Contains(test.Vault.SentNotifications, n => n.Body == "Code P-2");
		}

		[Fact]
		public void DailyDigestSendsOneNotificationPerTargetOfEachDailyRule()
		{
			var test = Start();

			test.Execute("SendDailyNotificationsNow");
			test.RunTasks();

			var sent = Assert.Single(test.Vault.SentNotifications);
			Assert.Equal(new[] { "orders@example.com" }, sent.ToUsers);
			Assert.Equal("Still open: Order 7", sent.Subject);
			Assert.Equal("Please close Order 7.", sent.Body);
			Assert.Single(Search(test.Vault, 102));
			var lastRun = test.Vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFNamedValueTypeRemote, ModuleKey + ".DailyCheck");
			// The run stamps its time in named-value storage; one minute leaves room only for the
			// test's own run.
			Assert.True(DateTime.UtcNow - DateTime.Parse((string)lastRun["Timestamp"]).ToUniversalTime() < TimeSpan.FromMinutes(1));
		}

		[Fact]
		public void DailyCheckTimeWithAOneDigitHourIsKept()
		{
			var config = new AdvancedNotifications.AdvancedNotificationsConfiguration { DailyCheckTime = "7:30:00" };

			Assert.Equal(new TimeSpan(7, 30, 0), config.GetDailyCheckTimeSpan());
			// The one-digit hour must be parsed as given and not be rewritten, for example as
			// "07:30:00".
			Assert.Equal("7:30:00", config.DailyCheckTime);
		}

		[Fact]
		public void DailyRunInTheHourSkippedBySpringForwardIsScheduled()
		{
			// Standard time UTC+1; summer time from the last Sunday of March, 02:00, to the last Sunday of October, 03:00.
			var rule = TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(DateTime.MinValue.Date, DateTime.MaxValue.Date, TimeSpan.FromHours(1),
				TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 3, 5, DayOfWeek.Sunday),
				TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 3, 0, 0), 10, 5, DayOfWeek.Sunday));
			var zone = TimeZoneInfo.CreateCustomTimeZone("Test", TimeSpan.FromHours(1), "Test", "Test", "Test summer", new[] { rule });
			var scheduler = new AdvancedNotifications.DailyNotificationScheduler(new TimeSpan(2, 30, 0), zone);

			// The last run at 28 March 01:30 UTC is 02:30 local time (UTC+1). On 29 March clocks
			// jump from 02:00 to 03:00, so 02:30 does not exist that day. The expected 01:30 UTC
			// is 02:30 read at the standard offset, which is 03:30 summer time. The run therefore
			// falls a day after the last one and is not skipped to 30 March.
			var next = scheduler.CalculateNextScheduledRunTimeUtc(new DateTime(2026, 3, 28, 1, 30, 0, DateTimeKind.Utc), new DateTime(2026, 3, 28, 12, 0, 0, DateTimeKind.Utc));

			Assert.Equal(new DateTime(2026, 3, 29, 1, 30, 0, DateTimeKind.Utc), next);
			// One minute after the scheduled time, with the last run a day earlier, the send must
			// be allowed.
			Assert.True(scheduler.CanRunScheduledDailySendNow(new DateTime(2026, 3, 28, 1, 30, 0, DateTimeKind.Utc), next, next.AddMinutes(1)));
		}

		[Fact]
		public void ProcessRuleSendsOneNotificationAtOnce()
		{
			var test = Start();

			// No RunTasks follows, so the notification and its log entry must exist as soon as the
			// call returns.
			Assert.Equal("true", test.Execute("AdvancedNotifications.ProcessRule", "0-2-1", "101-1-1"));

			var sent = Assert.Single(test.Vault.SentNotifications);
			Assert.Equal("Part changed: Order 7", sent.Subject);
			Assert.Equal(new[] { "quality@example.com" }, sent.ToUsers);
			var log = Assert.Single(Search(test.Vault, 102));
			Assert.Equal("101-1-1: Part changed", log.Properties.SearchForProperty(1103).TypedValue.DisplayValue);
		}

		[Fact]
		public void RecipientCacheFollowsAccountAndPersonChanges()
		{
			var test = Start();
			var login = test.Vault.LoginAccountOperations.GetLoginAccount("jane");
			login.EmailAddress = "jane.doe@example.com";

			test.Vault.LoginAccountOperations.ModifyLoginAccount(login);
			Set(test.Vault, test.Vault.ObjectOperations.GetLatestObjectVersionAndProperties(new ObjID { Type = 104, ID = 1 }, false).ObjVer, 1104, MFDataType.MFDatatypeText, "jane.person@example.com");
			// Both changes reach the recipient cache only through background work, so the tasks
			// run before resolving.
			test.RunTasks();

			Assert.Contains("jane.doe@example.com", test.Execute("AdvancedNotifications.RecipientCache.Resolve", "LoginAccount", "jane"));
			Assert.Contains("jane.person@example.com", test.Execute("AdvancedNotifications.RecipientCache.Resolve", "Person", "1"));
		}

		[Fact]
		public void RuleFilterCacheFollowsRuleChangesAndRefusesAnEnabledRuleWithoutFilters()
		{
			var test = Start(cachingEnabled: true);
			var admin = test.Vault.AsUser(1);
			var rule = admin.ObjectOperations.CheckOut(new ObjID { Type = 101, ID = 1 });

			Set(admin, rule.ObjVer, 1121, MFDataType.MFDatatypeMultiLineText, "");
			// The refused check-in leaves the rule checked out, which lets the same ObjVer be
			// edited and checked in again below.
			var error = Assert.ThrowsAny<Exception>(() => admin.ObjectOperations.CheckIn(rule.ObjVer));
			Assert.Contains("Enabled rules must define filter conditions.", error.ToString());

			Set(admin, rule.ObjVer, 1121, MFDataType.MFDatatypeMultiLineText, ClassFilter(2));
			admin.ObjectOperations.CheckIn(rule.ObjVer);
			// This lets the rule-filter cache take the new filter before object 2 changes; without
			// it, the change would be matched against stale filters.
			test.RunTasks();
			Change(admin, 2, 0, MFDataType.MFDatatypeText, "Order 8");
			test.RunTasks();

			Assert.Contains(test.Vault.SentNotifications, n => n.Subject == "Part changed: Order 8");
		}

		[Fact]
		public void RulesAreCreatedEditedAndDeletedInTheAdminConsole()
		{
			var test = Start();
			var admin = test.Vault.AsUser(1);

			AddOrdersRule(admin, new { Externals = "orders@example.com" });
			var edited = JObject.Parse(Admin(admin, "ANRules.Rule1", "configuration"));
			edited["Subject"] = "Part edited: %PROPERTY_0%";
			Admin(admin, "ANRules.Rule1", "save", edited.ToString());
			Admin(admin, "ANRules.Rule2", "command", "__DeleteRule");

			var rules = Search(test.Vault, 101);
			Assert.Equal(new[] { "Part changed", "Part approved", "Orders changed" }, rules.Select(r => r.VersionData.Title));
			var created = rules[2];
			Assert.Equal("Order changed: %PROPERTY_0%", created.Properties.SearchForProperty(1116).TypedValue.DisplayValue);
			Assert.Equal("orders@example.com", created.Properties.SearchForProperty(1118).TypedValue.DisplayValue);
			Assert.Equal(1, created.Properties.SearchForProperty(25).TypedValue.GetLookupID());
			Assert.Equal("Part edited: %PROPERTY_0%", rules[0].Properties.SearchForProperty(1116).TypedValue.DisplayValue);
		}

		[Fact]
		public void RuleWithAnIndividualRecipientIsSavedInTheAdminConsole()
		{
			var test = Start();
			var admin = test.Vault.AsUser(1);

			var edited = JObject.Parse(Admin(admin, "ANRules.Rule1", "configuration"));
			edited["Recipients"]["IndividualUsers"] = new JArray("(104-1)");
			Admin(admin, "ANRules.Rule1", "save", edited.ToString());
			test.RunTasks();
			Change(admin, 1, 1001, MFDataType.MFDatatypeText, "P-2");
			test.RunTasks();

			var rule = test.Vault.ObjectOperations.GetLatestObjectVersionAndProperties(new ObjID { Type = 101, ID = 1 }, false);
			Assert.Equal(1, rule.Properties.SearchForProperty(1113).TypedValue.GetValueAsLookups()[1].Item);
			Assert.Contains(test.Vault.SentNotifications, n => n.ToUsers.Contains("jane@example.com"));
		}

		[Fact]
		public void ClientGetsTheTaskPaneCaptionAndPlaceholderChecks()
		{
			var test = Start();

			Assert.Equal("Notify", (string)JObject.Parse(test.Execute("GetAdvancedNotificationsTaskPaneConfig"))["saveButtonCaption"]);
			Assert.Equal("true", test.Execute("ValidatePlaceholder", "Part %PROPERTY_1001% of %RULE.PROPERTY_0%"));
			var error = Assert.ThrowsAny<Exception>(() => test.Execute("ValidatePlaceholder", "Part %PROPERTY_NoSuchProperty%"));
			Assert.Contains("NoSuchProperty", error.Message);
		}

		/// <summary>
		/// Starts the module and waits until its recipient and rule-filter caches have loaded in the background (the
		/// in-memory server serializes every vault call, so a user's action would otherwise hold them up).
		/// </summary>
		private static TestApplication Start(bool processAsync = false, bool cachingEnabled = false)
		{
			var test = TestApplication.Start("AdvancedNotifications.json").Configure(ModuleKey, new
			{
				Enabled = true,
				EnableLogging = true,
				ProcessAsync = processAsync,
				CachingEnabled = cachingEnabled,
				TaskpaneCommandButtonCaption = new { Default = "Notify" },
				FooterText = "Sent by the vault.",
			});
			var module = test.Application.GetModule(ModuleKey);
			// These private fields are looked up by name. If either is renamed in the module,
			// GetField gives null and every test here fails with a null reference. Wait returns
			// false after 10 seconds, and the assertion then fails.
			foreach (var loader in new[] { "recipientCacheLoader", "filterCacheLoader" })
			{
				var cacheLoader = module.GetType().GetField(loader, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(module);
				Assert.True(((Task)cacheLoader.GetType().GetMethod("GetCacheAsync").Invoke(cacheLoader, null)).Wait(10000));
			}
			return test;
		}

		/// <summary>
		/// Adds the rule "Orders changed" for class 2 in the admin console, with the given recipients.
		/// </summary>
		private static void AddOrdersRule(Vault admin, object recipients)
		{
			Admin(admin, "ANRules", "command", "__AddNewRule");
			var domain = JObject.Parse(Admin(admin, "ANRules", "domain"));
			// Single throws unless exactly one node ID holds ".New", so adding a second new rule
			// before saving this one breaks the helper.
			var newNode = domain.SelectTokens("$..ID").Select(t => (string)t).Single(id => id.Contains(".New"));
			// The node path is cut to begin at "ANRules", the same form as "ANRules.Rule1" used
			// elsewhere.
			Admin(admin, newNode.Substring(newNode.IndexOf("ANRules", StringComparison.Ordinal)), "save", JsonConvert.SerializeObject(new
			{
				Name = "Orders changed",
				Enabled = true,
				Subject = "Order changed: %PROPERTY_0%",
				Body = "Changed.",
				Recipients = recipients,
				FilterConditions = JArray.Parse(ClassFilter(2)),
			}));
		}

		private static string Admin(Vault vault, params string[] input)
		{
			// The input goes as one JSON array of strings, for example
			// ["ANRules.Rule1","save","{...}"].
			return vault.ExtensionMethodOperations.ExecuteVaultExtensionMethod("AdvancedNotificationsRulesConfigurationRequest", JsonConvert.SerializeObject(input));
		}

		private static void Change(Vault vault, int id, int propertyDef, MFDataType dataType, object value)
		{
			// This always works on object type 0, checking the object out and back in so that the
			// module sees one check-in.
			var checkedOut = vault.ObjectOperations.CheckOut(new ObjID { Type = 0, ID = id });
			Set(vault, checkedOut.ObjVer, propertyDef, dataType, value);
			vault.ObjectOperations.CheckIn(checkedOut.ObjVer);
		}

		private static void Set(Vault vault, ObjVer objVer, int propertyDef, MFDataType dataType, object value)
		{
			var property = new PropertyValue { PropertyDef = propertyDef };
			property.TypedValue.SetValue(dataType, value);
			vault.ObjectPropertyOperations.SetProperty(objVer, property);
		}

		private static string ClassFilter(int classId)
		{
			// ClassFilter(2) gives one condition: property 100 equal to lookup 2.
			return "[{\"ConditionType\":\"MFConditionTypeEqual\",\"Expression\":{\"Type\":\"MFExpressionTypePropertyValue\",\"PropertyDef\":100},"
				+ "\"TypedValue\":{\"DataType\":\"MFDatatypeLookup\",\"Value\":" + classId + "}}]";
		}

		private static ObjectVersionAndProperties[] Search(Vault vault, int objectType)
		{
			var conditions = new SearchConditions();
			var condition = new SearchCondition();
			condition.ConditionType = MFConditionType.MFConditionTypeEqual;
			condition.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectTypeID);
			condition.TypedValue.SetValue(MFDataType.MFDatatypeLookup, objectType);
			conditions.Add(-1, condition);
			// Each hit is reloaded as its latest version, in the order the search returns them;
			// the tests index into that order.
			return vault.ObjectSearchOperations.SearchForObjectsByConditions(conditions, MFSearchFlags.MFSearchFlagNone, false)
				.Cast<ObjectVersion>()
				.Select(o => vault.ObjectOperations.GetLatestObjectVersionAndProperties(o.ObjVer.ObjID, false))
				.ToArray();
		}
	}
}
