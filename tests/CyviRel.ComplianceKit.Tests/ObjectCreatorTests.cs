using System;
using System.Linq;
using CyviRel.ComplianceKit.ObjectCreator;
using CyviRel.VAF.Common;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyviRel.ComplianceKit.Tests
{
	/// <summary>
	/// Every test calls Start, which builds its own application from ObjectCreator.json, so objects
	/// made in one test are not seen by another.
	/// </summary>
	public class ObjectCreatorTests
	{
		// Vault: parts Bolt (0-1, a txt and a pdf file) and Nut (0-2); assembly Kit (0-3) whose Parts are Bolt and Nut.
		private static TestApplication Start(string partRuleType = "AllowCopy", Action<JObject> change = null)
		{
			// Built as a JObject, not passed as an anonymous object, so a test can edit it through
			// the change callback before it is serialized.
			var configuration = JObject.FromObject(new
			{
				Enabled = true,
				PanelGroups = new[] { new { Key = "g1", Title = new { Default = "Group" } } },
				CreateRules = new object[]
				{
					new
					{
						// This key is also what %RULE_{newAssembly}% names in the rule's own Parts
						// value; the create test expects it to give the selected parts 1 and 2.
						Key = "newAssembly",
						Command = new { GroupKey = "g1", Title = new { Default = "New assembly" } },
						Source = new { ObjTypes = new[] { "0" }, Classes = new[] { "Test.Class.Part" }, IsMultiSelectSupported = true },
						Create = new
						{
							ObjType = "0", Class = "Test.Class.Assembly", DefaultPropertyActionIsCopy = false,
							SetProperties = new object[]
							{
								new { Property = "0", Value = new { Mode = "DynamicValue", DynamicValue = "Assembly of %PROPERTY_0%" } },
								new { Property = "Test.Property.Parts", Value = new { Mode = "DynamicValue", DynamicValue = "%RULE_{newAssembly}%" } }
							}
						},
						FileCopy = new object[] { new { Extensions = new[] { "pdf" }, Mode = "Copy" } }
					}
				},
				CopyRules = new object[]
				{
					new
					{
						// Points at the copies made by copyPart, so the Show answer of a copy is a
						// copied part, not the assembly copy.
						Key = "copyAssembly", RuleType = "AllowAndShow", AfterCreateShowObject = "%RULECOPY_{copyPart}%",
						Command = new { GroupKey = "g1", Title = new { Default = "Copy assembly" } },
						Source = new { ObjTypes = new[] { "0" }, Classes = new[] { "Test.Class.Assembly" } },
						Create = new { DefaultPropertyActionIsCopy = true, PostSetProperties = new object[] { new { Property = "0", Value = new { Mode = "DynamicValue", DynamicValue = "Copy of %PROPERTY_0%" } } } },
						RelatedObjectRules = new object[] { new { Property = "Test.Property.Parts", UseKey = "copyPart", UpdateRelationship = true } }
					},
					new
					{
						Key = "copyPart", RuleType = partRuleType,
						Source = new { ObjTypes = new[] { "0" }, Classes = new[] { "Test.Class.Part" } },
						Create = new { DefaultPropertyActionIsCopy = true },
						FileCopy = new object[] { new { Mode = "Copy" } }
					}
				}
			});
			// Runs before serialization, so a test's edits reach the stored configuration; the
			// upgrade test uses it only to capture a clone.
			change?.Invoke(configuration);
			return TestApplication.Start("ObjectCreator.json").Configure("M-Files.ComplianceKit.ObjectCreator", configuration.ToString(Formatting.None));
		}

		/// <summary>
		/// Input for the extension methods: the latest ObjVer strings of type-0 objects with the
		/// given IDs, and an optional rule Key. The copy calls here pass null and still run the
		/// matching copy rule.
		/// </summary>
		private static string Selection(TestApplication test, string extra, params int[] ids)
		{
			var objVers = ids.Select(id => ObjVerEx.Latest(test.Vault, new ObjID { Type = 0, ID = id }).ToString()).ToArray();
			var input = JObject.FromObject(new { ObjVers = objVers });
			if (extra != null)
				input["Key"] = extra;
			return input.ToString(Formatting.None);
		}

		/// <summary>
		/// Re-reads the object behind an ObjVer string at its latest version, so assertions see the
		/// object as it is now.
		/// </summary>
		private static ObjVerEx Latest(TestApplication test, string objVer)
		{
			return ObjVerEx.Latest(test.Vault, ObjVerEx.Parse(test.Vault, objVer).ObjID);
		}

		/// <summary>
		/// Item IDs of the lookups in property 1002, in stored order; the asserts compare them with
		/// part object IDs.
		/// </summary>
		private static int[] Parts(ObjVerEx obj)
		{
			return obj.GetLookups(1002).Cast<Lookup>().Select(l => l.Item).ToArray();
		}

		/// <summary>
		/// Counts every object of type 0, so a refused operation that left any object behind would
		/// change the count.
		/// </summary>
		private static int ObjectCount(TestApplication test)
		{
			var conditions = new SearchConditions();
			var condition = new SearchCondition();
			condition.ConditionType = MFConditionType.MFConditionTypeEqual;
			condition.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectTypeID);
			condition.TypedValue.SetValue(MFDataType.MFDatatypeLookup, 0);
			conditions.Add(-1, condition);
			return test.Vault.ObjectSearchOperations.SearchForObjectsByConditions(conditions, MFSearchFlags.MFSearchFlagNone, false).Count;
		}

		[Fact]
		public void UIConfigurationOffersTheButtonsThatMatchTheSelection()
		{
			var test = Start();

			var ui = JObject.Parse(test.Execute("ObjectCreator.UIConfiguration"));
			Assert.Equal("Group", (string)ui["Groups"]["g1"]["Title"]);
			// Rules come in configuration order; copyPart, which has no Command, is not listed.
			Assert.Equal(new[] { "newAssembly", "copyAssembly" }, ui["Rules"].Select(r => (string)r["Key"]));
			Assert.Equal(new[] { "New assembly", "Copy assembly" }, ui["Rules"].Select(r => (string)r["Command"]));

			// The rules are matched in the same order: two parts fit the multi-select create rule, an assembly the copy rule.
			var parts = JArray.Parse(test.Execute("ObjectCopy.IsEnabled", Selection(test, null, 1, 2)));
			Assert.Equal(new[] { true, false }, parts.Select(r => (bool)r["IsMatch"]));
			var kit = JArray.Parse(test.Execute("ObjectCopy.IsEnabled", Selection(test, null, 3)));
			Assert.Equal(new[] { false, true }, kit.Select(r => (bool)r["IsMatch"]));
		}

		[Fact]
		public void AFilterThatRepeatsAConditionThroughAReferenceIsMatched()
		{
			// An assembly with a part whose part code is P-1, given twice.
			var condition = JObject.FromObject(new
			{
				ConditionType = "MFConditionTypeEqual",
				Expression = new { Type = "MFExpressionTypePropertyValue", PropertyDef = "Test.Property.PartCode", IndirectionLevels = new[] { "Test.Property.Parts" } },
				TypedValue = new { DataType = "MFDatatypeText", Value = "P-1" }
			});
			// Only the copy rule gets the filter, so the create rule still answers false for the
			// assembly.
			var test = Start(change: c => c["CopyRules"][0]["Source"]["FilterConditions"] = new JArray(condition, condition.DeepClone()));

			var kit = JArray.Parse(test.Execute("ObjectCopy.IsEnabled", Selection(test, null, 3)));
			Assert.Equal(new[] { false, true }, kit.Select(r => (bool)r["IsMatch"]));
		}

		[Fact]
		public void CreateMakesAnObjectFilledFromTheSelection()
		{
			var test = Start();

			var result = JObject.Parse(test.Execute("ObjectCreator.Create", Selection(test, "newAssembly", 1, 2)));

			var created = Latest(test, (string)result["NewObject"]);
			Assert.False(created.Info.ObjectCheckedOut);
			Assert.Equal(2, created.Class);
			// %PROPERTY_0% is taken from the first selected object, Bolt (0-1), giving "Assembly
			// of Bolt".
			Assert.Equal("Assembly of Bolt", created.Title);
			Assert.Equal(new[] { 1, 2 }, Parts(created));
			// Only Bolt has files, a txt and a pdf; the pdf filter leaves exactly one.
			var file = test.Vault.ObjectFileOperations.GetFiles(created.ObjVer).Cast<ObjectFile>().Single();
			Assert.Equal("pdf", file.Extension);
		}

		[Fact]
		public void CopyCopiesTheObjectWithItsRelatedObjectsAndFiles()
		{
			var test = Start();

			var result = JObject.Parse(test.Execute("ObjectCopy.Copy", Selection(test, null, 3)));

			Assert.True((bool)result["Copied"]);
			var copy = Latest(test, (string)result["NewObject"]);
			// DefaultPropertyActionIsCopy keeps Kit's title, then PostSetProperties prefixes it:
			// "Copy of Kit".
			Assert.Equal("Copy of Kit", copy.Title);
			Assert.Equal(2, copy.Class);
			var parts = Parts(copy);
			Assert.Equal(2, parts.Length);
			// UpdateRelationship points the copy at the parts copied by copyPart, so neither Bolt
			// (1) nor Nut (2) is listed.
			Assert.DoesNotContain(1, parts);
			Assert.DoesNotContain(2, parts);
			// parts[0] is taken as Bolt's copy, so the copied list must keep the original order.
			var boltCopy = ObjVerEx.Latest(test.Vault, new ObjID { Type = 0, ID = parts[0] });
			Assert.Equal("Bolt", boltCopy.Title);
			Assert.Equal("P-1", boltCopy.GetPropertyText(1001));
			var files = test.Vault.ObjectFileOperations.GetFiles(boltCopy.ObjVer).Cast<ObjectFile>().ToList();
			Assert.Equal(new[] { "txt", "pdf" }, files.Select(f => f.Extension));
			// The txt file holds "bolt" in UTF-8; this checks the content is copied, not only the
			// file entry.
			Assert.Equal("bolt", System.Text.Encoding.UTF8.GetString(test.Vault.ObjectFileOperations.DownloadFileInBlocks(files[0].ID, files[0].Version)));
			Assert.Equal(boltCopy.ObjID.ID, ObjVerEx.Parse(test.Vault, (string)result["Show"]).ID);
			// The original Kit still lists Bolt and Nut; copying does not move the relationship.
			Assert.Equal(new[] { 1, 2 }, Parts(ObjVerEx.Latest(test.Vault, new ObjID { Type = 0, ID = 3 })));
		}

		[Fact]
		public void AnInteractiveCopyAskedForTwiceIsKeptOnConfirmation()
		{
			var test = Start(change: c => c["CopyRules"][0]["Interactive"] = true);

			var first = JObject.Parse(test.Execute("ObjectCopy.Copy", Selection(test, null, 3)));
			// The first request returns an Interactive answer instead of copying.
			Assert.NotNull((string)first["Interactive"]);
			// The user closes the dialog without answering and copies again.
			test.Execute("ObjectCopy.Copy", Selection(test, null, 3));

			var confirm = JObject.Parse(Selection(test, null, 3));
			// Confirm on the same selection must complete the copy even though the second,
			// unanswered request came in between.
			confirm["Confirm"] = true;
			var result = JObject.Parse(test.Execute("ObjectCopy.Copy", confirm.ToString(Formatting.None)));
			Assert.True((bool)result["Copied"]);
			Assert.Equal("Copy of Kit", Latest(test, (string)result["NewObject"]).Title);
		}

		[Fact]
		public void AConfigurationOfAnOlderVersionIsUpgradedWhenLoaded()
		{
			JObject old = null;
			// The callback only captures a deep clone of the configuration; the application starts
			// with it unchanged.
			var test = Start(change: c => old = (JObject)c.DeepClone());
			// Old property/value entries beside a current one, and a copy rule without DefaultPropertyActionIsCopy,
			// stored as an older version left them.
			var setProperties = (JArray)old.SelectToken("CreateRules[0].Create.SetProperties");
			// The older form: Value is a plain string instead of an object with Mode and
			// DynamicValue.
			setProperties[1] = JObject.FromObject(new { Property = "Test.Property.Parts", Value = "%RULE_{newAssembly}%" });
			// An extra old-form entry; after the upgrade it must leave property 1003 true on the
			// created object.
			setProperties.Add(JObject.FromObject(new { Property = "Test.Property.Checked", Value = "1" }));
			((JObject)old.SelectToken("CopyRules[1].Create")).Remove("DefaultPropertyActionIsCopy");
			// Every stored named value under the module key is overwritten, so no current
			// configuration is left to load.
			var stored = test.Vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValue, "M-Files.ComplianceKit.ObjectCreator");
			foreach (string name in stored.Names.Cast<string>().ToList())
				stored[name] = old.ToString(Formatting.None);
			test.Vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFConfigurationValue, "M-Files.ComplianceKit.ObjectCreator", stored);
			// Apply reloads the stored configuration, which must run the upgrade before the calls
			// below.
			test.Execute("ModuleConfiguration_Apply");

			var created = Latest(test, (string)JObject.Parse(test.Execute("ObjectCreator.Create", Selection(test, "newAssembly", 1, 2)))["NewObject"]);
			Assert.Equal("Assembly of Bolt", created.Title);
			Assert.Equal(new[] { 1, 2 }, Parts(created));
			Assert.True((bool)created.GetProperty(1003).TypedValue.Value);

			// With DefaultPropertyActionIsCopy removed, the upgraded copyPart rule must still copy
			// the part code P-1.
			var copy = Latest(test, (string)JObject.Parse(test.Execute("ObjectCopy.Copy", Selection(test, "copyPart", 1)))["NewObject"]);
			Assert.Equal("P-1", copy.GetPropertyText(1001));
		}

		[Fact]
		public void RefusedCreationsAndCopiesLeaveTheVaultAsItWas()
		{
			// copyPart prevents copying, so any copy that reaches Bolt or Nut is refused.
			var test = Start("PreventCopy");
			int count = ObjectCount(test);

			// A related part whose rule prevents copying stops the whole copy.
			var prevented = Assert.ThrowsAny<ObjectCopyException>(() => test.Execute("ObjectCopy.Copy", Selection(test, null, 3)));
			Assert.Contains("Bolt", prevented.Message);
			// The create rule does not apply to an assembly, and no copy rule matches a part.
			Assert.ThrowsAny<ObjectCopyException>(() => test.Execute("ObjectCreator.Create", Selection(test, "newAssembly", 3)));
			Assert.ThrowsAny<ObjectCopyException>(() => test.Execute("ObjectCopy.Copy", Selection(test, "copyAssembly", 1)));
			// None of the three refused calls may leave a new object behind.
			Assert.Equal(count, ObjectCount(test));
		}
	}
}
