namespace CyviRel.ComplianceKit
{
	/// <summary>
	/// Names shared by the modules.
	/// </summary>
	public static class ModuleConstants
	{
		/// <summary>
		/// The server-settings named value namespace whose values (JSON) RegistryHelper.ApplyVaultOptions
		/// writes into the vault options key.
		/// </summary>
		public const string VaultOptionsNamedValue = Constants.Names.NamespaceHuman + ".VaultOptions";
	}
}
