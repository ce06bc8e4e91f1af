using CyviRel.ComplianceKit.Resources;
using Xunit;

namespace CyviRel.ComplianceKit.Tests
{
	public class ResourcesTests
	{
		[Fact]
		public void TextResourcesReadEmbeddedText()
		{
			Assert.False(string.IsNullOrEmpty(TextResources.VersionControlModuleDescription));
		}
	}
}
