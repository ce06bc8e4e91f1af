/*
 * Tests the print prevention module through vault extension methods on a test application started
 * from PrintPrevention.json. One test switches the vault-wide setting on and off; the other
 * decides whether objects may be printed under an exception rule. The setting is read straight
 * from named value storage, so the toggle is checked by its effect on the vault.
 */
using System;
using CyviRelAPI;
using Xunit;

namespace CyviRel.ComplianceKit.Tests
{
	public class PrintPreventionTests
	{
		private const string ModuleKey = "M-Files.ComplianceKit.PrintPreventionManager";

		[Fact]
		public void TogglePrintPreventionWritesTheVaultSettingEvenWhileTheModuleIsOff()
		{
			var test = TestApplication.Start("PrintPrevention.json");

			test.Execute("PrintPreventionManager.TogglePrintPrevention", "EnablePrintPrevention");
			Assert.Equal("1", Setting(test.Vault));
			// User 2 is refused, and the setting keeps the value it had.
			Assert.ThrowsAny<UnauthorizedAccessException>(() => test.Vault.AsUser(2).ExtensionMethodOperations.ExecuteVaultExtensionMethod("PrintPreventionManager.TogglePrintPrevention", "[\"DisablePrintPrevention\"]"));
			Assert.Equal("1", Setting(test.Vault));
			test.Execute("PrintPreventionManager.TogglePrintPrevention", "DisablePrintPrevention");
			Assert.Equal("0", Setting(test.Vault));
			// Any argument other than the two toggle names throws.
			Assert.ThrowsAny<Exception>(() => test.Execute("PrintPreventionManager.TogglePrintPrevention", "Print"));
		}

		[Fact]
		public void OnlyObjectsMatchingAnExceptionRuleMayBePrinted()
		{
			var test = TestApplication.Start("PrintPrevention.json").Configure(ModuleKey, new
			{
				Enabled = true,
				PreventionExceptionRules = new[]
				{
					new
					{
						RuleName = "Drawings",
						DocumentMatchingConditions = new[]
						{
							new { ConditionType = "MFConditionTypeEqual", Expression = new { Type = "MFExpressionTypePropertyValue", PropertyDef = "100" }, TypedValue = new { DataType = "MFDatatypeLookup", Value = 1 } }
						}
					}
				}
			});

			// The arguments are parenthesized triples joined by ';'.
			Assert.Equal("true", MayPrint(test, "(0,1,-1)"));
			Assert.Equal("false", MayPrint(test, "(0,2,-1)"));
			// A list that mixes an allowed and a refused object gets false, so every listed object
			// must match a rule.
			Assert.Equal("false", MayPrint(test, "(0,2,-1);(0,1,-1)"));
		}

		private static string MayPrint(TestApplication test, string objVers)
		{
			return test.Vault.AsUser(1).ExtensionMethodOperations.ExecuteVaultExtensionMethod("CheckIfUserIsAllowedToPrint", objVers);
		}

		private static string Setting(Vault vault)
		{
			return vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValue, "M-Files.Core.PrintPrevention.Configuration")["PrintPreventionEnabled"]?.ToString();
		}
	}
}
