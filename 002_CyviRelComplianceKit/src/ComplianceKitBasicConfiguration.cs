using CyviRel.VAF.Module;
using CyviRel.VAF.Configuration;
using CyviRel.ComplianceKit.Resources;
using CyviRelAPI;

namespace CyviRel.ComplianceKit
{
	/// <summary>
	/// This is the base class that is used for all of the other "basic settings" classes
	/// used within the core framework.
	/// </summary>
	public class ComplianceKitBasicConfiguration
		: BasicModuleConfiguration
	{
		/// <summary>
		/// Basic constructor
		/// </summary>
		public ComplianceKitBasicConfiguration()
		{
			// Every derived configuration uses this add-on's text resources for localized names.
			ResourceManager = TextResources.ResourceManager;
		}

		/// <summary>
		/// This property is used to indicate whether or not the configuration is valid.
		/// </summary>
		protected bool IsValid { get; set; }

		/// <summary>
		/// Validity comes only from the stored flag, which is set through SetValidity or Set, and
		/// not from inspecting the settings.
		/// </summary>
		public override bool Valid()
		{
			return IsValid;
		}

		public override void SetValidity(bool isValid)
		{
			IsValid = isValid;
		}
	}
}
