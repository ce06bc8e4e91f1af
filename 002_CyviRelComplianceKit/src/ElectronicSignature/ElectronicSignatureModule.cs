using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Core;
using CyviRel.VAF.Module;
using CyviRelAPI;
using System;
using System.Linq.Expressions;

namespace CyviRel.ComplianceKit.ElectronicSignature
{
	/// <summary>
	/// Electronic Signature module implementation.
	/// </summary>
	public class ElectronicSignatureModule : CKBasicModule
	{
		/// <summary>
		/// Returns the configuration for the Electronic Signature module
		/// </summary>
		public ElectronicSignatureConfiguration Config
		{
			get
			{
				// The cast relies on LoadConfiguration having stored an
				// ElectronicSignatureConfiguration; any other configuration type makes this throw
				// InvalidCastException.
				return (ElectronicSignatureConfiguration)this.Configuration;
			}
		}

		/// <summary>
		/// Returns the type of the module configuration.
		/// </summary>
		/// <returns>The config.</returns>
		public override Type GetConfigType()
		{
			return typeof(ElectronicSignatureConfiguration);
		}

		/// <summary>
		/// Loads the config.
		/// </summary>
		/// <param name="vault"></param>
		public override void LoadConfiguration( CyviRelAPI.Vault vault )
		{
			// Loads from configuration storage under GetConfigKey and StorageKey, so both must
			// stay in step with where the configuration was saved.
			this.Configuration = (IModuleConfiguration)((IVaultApplication)this.ModuleManager).ConfigurationStorage.Load<ElectronicSignatureConfiguration>( vault, this.GetConfigKey(), this.StorageKey );
		}

		/// <summary>
		/// Returns the configuration key.
		/// </summary>
		/// <returns>The key.</returns>
		public override string GetConfigKey()
		{
			// This string is the storage key for saved configuration; changing it means previously
			// stored settings are no longer found.
			return "M-Files.ComplianceKit.ElectronicSignature";
		}

		/// <summary>
		/// Returns the human-readable name of the module.
		/// </summary>
		/// <returns>The name of the module.</returns>
		public override string GetModuleName()
		{
			return "Electronic Signature";
		}

		/// <summary>
		/// Returns the human-readable description of the Electronic Signature module.
		/// </summary>
		/// <returns>The description.</returns>
		public override string GetModuleDescription()
		{
			return TextResources.ElectronicSignatureModuleDescription;
		}

		/// <summary>
		/// Validation of config file.
		/// Check the vaildity of the config file or get some warning messages.
		/// </summary>
		/// <param name="configurationData"> Configuration file </param>
		public override void ValidateConfigurationSyntax(string configurationData)
		{
			((IVaultApplication)this.ModuleManager).ConfigurationStorage.Deserialize<ElectronicSignatureConfiguration>(configurationData);
		}

		/// <summary>
		/// Check that the structure matches what is defined in the configuration JSON
		/// </summary>
		/// <param name="vault"> Vault that will be validated.</param>
		/// <param name="validationResult"> Categorizable validation result.</param>
		public override void ValidateConfiguration(CyviRelAPI.Vault vault, VAF.Configuration.ValidationResultBase validationResult)
		{
			// The flag records whether any check failed; the second check still runs after a
			// failure, so every problem lands in validationResult.
			var result = false;
			result = !((IVaultApplication)this.ModuleManager).MetadataStructureValidator.ValidateItem(vault, (IConfiguration)this.Configuration, typeof(ElectronicSignature), validationResult) || result;
			// Same validator, but run against the loaded configuration instance rather than the
			// ElectronicSignature type.
			result = !((IVaultApplication)this.ModuleManager).MetadataStructureValidator.ValidateItem(vault, (IConfiguration)this.Configuration, this.Config, validationResult) || result;

			// The configuration is marked valid only when both structure checks pass.
			this.Configuration.SetValidity(!result);
		}
	}
}
