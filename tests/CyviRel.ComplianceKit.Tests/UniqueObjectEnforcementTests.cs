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
			Assert.Contains("First", error.Message);
			Assert.Contains("Part code", error.Message);
			Assert.Equal(1, CountParts(test.Vault));

			Create(test.Vault, "Third", "P-2");
			Assert.Equal(2, CountParts(test.Vault));
		}

		private static void Create(Vault vault, string title, string code)
		{
			var properties = new PropertyValues();
			properties.Add(-1, Property(100, MFDataType.MFDatatypeLookup, 1));
			properties.Add(-1, Property(0, MFDataType.MFDatatypeText, title));
			properties.Add(-1, Property(1001, MFDataType.MFDatatypeText, code));
			vault.ObjectOperations.CreateNewObjectEx(0, properties, null, false, true);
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
