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
			var findings = JArray.Parse(test.Execute("ValidateVault", ModuleKey));
			Assert.DoesNotContain(findings, f => (string)f["Type"] == "Error");
			Assert.Contains(findings, f => (string)f["Reference"] == "M-Files.QMS.Signature.Class.Empty" && (string)f["Type"] != "Error");

			var error = Assert.ThrowsAny<Exception>(() => TestApplication.Start("Basic.json").Configure(ModuleKey, new { Enabled = true }));
			Assert.Contains(ModuleKey, error.Message);
		}
	}
}
