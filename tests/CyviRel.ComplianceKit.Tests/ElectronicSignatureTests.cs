using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyviRel.ComplianceKit.Tests
{
	public class ElectronicSignatureTests
	{
		private const string ModuleKey = "M-Files.ComplianceKit.ElectronicSignature";

		[Fact]
		public void SignatureMetadataIsValidatedAgainstTheVault()
		{
			var test = TestApplication.Start("ElectronicSignature.json").Configure(ModuleKey, new { Enabled = true });
			// Warnings are allowed but errors are not; the empty signature class is reported only
			// as a non-error finding.
			var findings = JArray.Parse(test.Execute("ValidateVault", ModuleKey));
			Assert.DoesNotContain(findings, f => (string)f["Type"] == "Error");
			Assert.Contains(findings, f => (string)f["Reference"] == "M-Files.QMS.Signature.Class.Empty" && (string)f["Type"] != "Error");

			// A vault without the structure: the configuration is refused and the module stays in error.
			var refused = TestApplication.Start("Basic.json").Configure(ModuleKey, new { Enabled = true });
			Assert.True(refused.Application.ModulesInError);
			Assert.Contains(JArray.Parse(refused.Execute("ModuleConfiguration_List")), m => (string)m["configKey"] == ModuleKey && !(bool)m["isValid"]);
		}
	}
}
