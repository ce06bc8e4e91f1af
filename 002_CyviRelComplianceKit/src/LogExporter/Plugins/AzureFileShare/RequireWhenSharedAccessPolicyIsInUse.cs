/*
 * Marks a configuration value as required only while its configuration object has
 * UsesSharedAccessPolicy set to true.
 */
namespace CyviRel.ComplianceKit.LogExporter.Plugins.AzureFileShare
{
	using CyviRel.ComplianceKit.Resources;
	using CyviRel.VAF.Configuration.Validation;

	using Newtonsoft.Json.Linq;

	/// <summary>
	/// A requirement that checks whether UsesSharedAccessPolicy is set.
	/// </summary>
	internal class RequireWhenSharedAccessPolicyIsInUse
		: IConditionalRequirement
	{
		public string Description
		{
			get
			{
				return TextResources.LogExporter_RequireWhenSharedAccessPolicyIsInUse_Description;
			}
		}

		public string JsPath { get => ".parent{ ._children{ .key == 'UsesSharedAccessPolicy' && .value == true } }"; }

		public bool IsRequired(object conf)
		{
			// A null conf gives false; any other object must implement IUsesSharedAccessPolicy or
			// the cast throws InvalidCastException.
			return conf != null
				&& ((IUsesSharedAccessPolicy)conf).UsesSharedAccessPolicy;
		}
	}
}
