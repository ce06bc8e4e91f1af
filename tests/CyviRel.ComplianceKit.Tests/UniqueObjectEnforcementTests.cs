using System;
using System.Linq;
using CyviRelAPI;
using Xunit;

namespace CyviRel.ComplianceKit.Tests
{
	public class UniqueObjectEnforcementTests
	{
		[Fact]
		public void SecondObjectWithTheSameUniqueValueIsRefused()
		{
			var test = TestApplication.Start("Basic.json").Configure("M-Files.ComplianceKit.UniqueObjectEnforcement", new
			{
				Enabled = true,
				UniqueObjects = new[] { new { Name = "Part code", ObjType = "0", Class = "Test.Class.Part", UniqueProperties = new[] { "Test.Property.PartCode" } } }
			});

			Create(test.Vault, "First", "P-1");
			var error = Assert.ThrowsAny<Exception>(() => Create(test.Vault, "Second", "P-1"));
			// The message names both the existing object and the rule.
			Assert.Contains("First", error.Message);
			Assert.Contains("Part code", error.Message);
			// The refused object was not created.
			Assert.Equal(1, CountParts(test.Vault));

			Create(test.Vault, "Third", "P-2");
			Assert.Equal(2, CountParts(test.Vault));
		}

		[Fact]
		public void EmptyEntryInTheRuleListIsSkipped()
		{
			var test = TestApplication.Start("Basic.json").Configure("M-Files.ComplianceKit.UniqueObjectEnforcement", new
			{
				Enabled = true,
				UniqueObjects = new object[] { null, new { Name = "Part code", ObjType = "0", Class = "Test.Class.Part", UniqueProperties = new[] { "Test.Property.PartCode" } } }
			});

			var first = Create(test.Vault, "First", "P-1");
			Assert.Contains("First", Assert.ThrowsAny<Exception>(() => Create(test.Vault, "Second", "P-1")).Message);
			// Deleting and undeleting the only holder of P-1 works: an object does not clash with
			// itself.
			test.Vault.ObjectOperations.DeleteObject(first.ObjVer.ObjID);
			test.Vault.ObjectOperations.UndeleteObject(first.ObjVer.ObjID);
			Assert.Equal(1, CountParts(test.Vault));
		}

		[Fact]
		public void MissingAndEmptyUniqueValuesFollowTheRuleBehaviour()
		{
			var test = TestApplication.Start("Basic.json");

			// Missing property: rejected by default, ignored, or appended empty (and two empty values are duplicates).
			Configure(test, "RejectObject", "AcceptValue");
			Assert.Contains("does not have the unique property Part code", Assert.ThrowsAny<Exception>(() => Create(test.Vault, "No code", null)).Message);
			Configure(test, "AppendProperty", "AcceptValue");
			var appended = Create(test.Vault, "Appended", null);
			// Property 1001 holds the part code. AppendProperty adds it with an empty value.
			Assert.True(test.Vault.ObjectPropertyOperations.GetProperty(appended.ObjVer, 1001).TypedValue.IsNULL());
			// The second appended empty value clashes with the first.
			Assert.Contains("Appended", Assert.ThrowsAny<Exception>(() => Create(test.Vault, "Appended again", null)).Message);
			Configure(test, "IgnoreObject", "AcceptValue");
			Create(test.Vault, "No code 1", null);
			Create(test.Vault, "No code 2", null);

			// Empty value: rejected, or ignored so that empty values never clash.
			Configure(test, "RejectObject", "RejectObject");
			Assert.Contains("has an empty value in the unique property Part code", Assert.ThrowsAny<Exception>(() => Create(test.Vault, "Empty", "")).Message);
			Configure(test, "RejectObject", "IgnoreObject");
			// An empty string still adds the property, with an empty value.
			Create(test.Vault, "Empty 1", "");
			Create(test.Vault, "Empty 2", "");
			// The five parts are Appended, No code 1, No code 2, Empty 1 and Empty 2.
			Assert.Equal(5, CountParts(test.Vault));
		}

		[Fact]
		public void ChangesAndUndeletionCannotMakeADuplicateButOtherClassesMay()
		{
			var test = TestApplication.Start("Basic.json");
			Configure(test, "RejectObject", "AcceptValue");
			var first = Create(test.Vault, "First", "P-1");
			var second = Create(test.Vault, "Second", "P-2");

			// Changing the value to another object's value is refused at check-in.
			var checkedOut = test.Vault.ObjectOperations.CheckOut(second.ObjVer.ObjID);
			test.Vault.ObjectPropertyOperations.SetProperty(checkedOut.ObjVer, Property(1001, MFDataType.MFDatatypeText, "P-1"));
			// Check-in is refused, naming First as the holder of P-1.
			Assert.Contains("First", Assert.ThrowsAny<Exception>(() => test.Vault.ObjectOperations.CheckIn(checkedOut.ObjVer)).Message);
			// Undoing the checkout leaves Second at P-2.
			test.Vault.ObjectOperations.ForceUndoCheckout(checkedOut.ObjVer);

			// A deleted object does not count, but it cannot come back while its value is taken.
			test.Vault.ObjectOperations.DeleteObject(first.ObjVer.ObjID);
			// First is deleted, so P-1 is free again.
			Create(test.Vault, "Replacement", "P-1");
			Assert.Contains("Replacement", Assert.ThrowsAny<Exception>(() => test.Vault.ObjectOperations.UndeleteObject(first.ObjVer.ObjID)).Message);

			// The rule is for its class only.
			Create(test.Vault, "Unclassified", "P-1", 0);
		}

		private static void Configure(TestApplication test, string missing, string empty)
		{
			test.Configure("M-Files.ComplianceKit.UniqueObjectEnforcement", new
			{
				Enabled = true,
				UniqueObjects = new[] { new { Name = "Part code", ObjType = "0", Class = "Test.Class.Part", UniqueProperties = new[] { "Test.Property.PartCode" }, MissingPropertyBehavior = missing, EmptyValueBehavior = empty } }
			});
		}

		/// <summary>
		/// Class 1 is the class CountParts counts and the rule's class in these tests.
		/// </summary>
		private static ObjectVersionAndProperties Create(Vault vault, string title, string code, int classId = 1)
		{
			var properties = new PropertyValues();
			properties.Add(-1, Property(100, MFDataType.MFDatatypeLookup, classId));
			properties.Add(-1, Property(0, MFDataType.MFDatatypeText, title));
			// A null code leaves the property out. An empty string adds it empty.
			if (code != null)
				properties.Add(-1, Property(1001, MFDataType.MFDatatypeText, code));
			return vault.ObjectOperations.CreateNewObjectEx(0, properties, null, false, true);
		}

		private static PropertyValue Property(int id, MFDataType type, object value)
		{
			var property = new PropertyValue { PropertyDef = id };
			property.TypedValue.SetValue(type, value);
			return property;
		}

		private static int CountParts(Vault vault)
		{
			var conditions = new SearchConditions();
			var condition = new SearchCondition();
			condition.ConditionType = MFConditionType.MFConditionTypeEqual;
			condition.Expression.SetPropertyValueExpression(100, MFParentChildBehavior.MFParentChildBehaviorNone);
			condition.TypedValue.SetValue(MFDataType.MFDatatypeLookup, 1);
			conditions.Add(-1, condition);
			return vault.ObjectSearchOperations.SearchForObjectsByConditions(conditions, MFSearchFlags.MFSearchFlagNone, false).Count;
		}
	}
}
