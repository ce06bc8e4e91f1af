/*
 * Reads and writes a vault's option keys under HKEY_LOCAL_MACHINE and copies JSON option values
 * stored in the vault into them. VaultOptions locates the vault's key, ComplianceKitRoot and
 * SubKey descend from it, and the read and write helpers act on the key they return. In read mode,
 * a key missing at any level passes through as null and the readers return their defaults. In
 * write mode, missing keys are created and a null parent throws.
 */
using CyviRel.ComplianceKit.Resources;
using CyviRelAPI;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace CyviRel.ComplianceKit.Common
{
	public class RegistryHelper
	{
		/// <summary>
		/// Used in place of the server version and the vault GUID when VaultOptions receives a null
		/// vault.
		/// </summary>
		public const string TestVaultGuid = "{00000000-0000-0000-0000-000000000000}";
		public const string TestServerVersion = "00.00.0000.0";

		public static bool KeyExists(RegistryKey rootKey, string keyName) => rootKey.OpenSubKey(keyName) is object;
		/// <summary>
		/// The path is built from the server version's display string, with VaultOptions and the
		/// vault GUID beneath it. Write mode creates any missing keys, while read mode only opens
		/// them and can yield null.
		/// </summary>
		public static RegistryKey VaultOptions(Vault vault, bool forWriting = false)
		{
			var serverVersion = (vault == null) ? TestServerVersion : vault.GetServerVersionOfVault().Display;
			var serverRegKeyBase = $@"SOFTWARE\Motive\M-Files\{serverVersion}\Server\MFServer";

			RegistryKey vaultRootRegKey = null;
			if (forWriting)
				vaultRootRegKey = Registry.LocalMachine.CreateSubKey(serverRegKeyBase);
			else
				vaultRootRegKey = Registry.LocalMachine.OpenSubKey(serverRegKeyBase);

			var vaultGuid = (vault == null) ? TestVaultGuid : vault.GetGUID();
			return SubKey(vaultRootRegKey, $@"VaultOptions\{vaultGuid}", forWriting);
		}
		public static RegistryKey ComplianceKitRoot(Vault vault, bool forWriting = false) => SubKey(VaultOptions(vault, forWriting), @"Application\{58E4F21F-A933-417D-9C9D-DCC7EA170EE3}", forWriting);
		public static RegistryKey ComplianceKitRoot(Vault vault, string subKeys, bool forWriting = false) => SubKey(ComplianceKitRoot(vault, forWriting), subKeys, forWriting);
		/// <summary>
		/// An empty or whitespace subKeys returns root itself, which lets ComplianceKitRoot take an
		/// optional path.
		/// </summary>
		public static RegistryKey SubKey(RegistryKey root, string subKeys, bool forWriting = false)
		{
			if (root is null)
			{
				if (forWriting)
					throw new System.ApplicationException(TextResources.InvalidRegistryKey);
				else
					return null;
			}

			if (string.IsNullOrWhiteSpace(subKeys))
				return root;

			if (forWriting)
				return root.CreateSubKey(subKeys);
			else
				return root.OpenSubKey(subKeys);
		}
		/// <summary>
		/// A missing key or value yields defaultValue. A value that is present is cast to int, so
		/// it must be stored as a DWORD.
		/// </summary>
		public static int ReadDWORD(RegistryKey rootKey, string keyname, int defaultValue)
		{
			if (rootKey == null)
				return defaultValue;

			return (int)rootKey.GetValue(keyname, defaultValue);
		}
		public static string ReadString(RegistryKey rootKey, string keyname, string defaultValue)
		{
			if (rootKey == null)
				return defaultValue;

			return (string)rootKey.GetValue(keyname, defaultValue);
		}
		public static bool ValueExists(RegistryKey rootKey, string keyname)
		{
			if (rootKey == null)
				return false;

			return rootKey.GetValue(keyname) is object;
		}
		/// <summary>
		/// Unlike the readers, a null key throws here instead of being ignored.
		/// </summary>
		public static void WriteDWORD(RegistryKey rootKey, string keyname, uint value)
		{
			if (rootKey is null)
				throw new System.ApplicationException(TextResources.InvalidRegistryKey);

			rootKey.SetValue(keyname, value, RegistryValueKind.DWord);
		}
		public static void WriteString(RegistryKey rootKey, string keyname, string value)
		{
			if (rootKey is null)
				throw new System.ApplicationException(TextResources.InvalidRegistryKey);

			rootKey.SetValue(keyname, value, RegistryValueKind.String);
		}

		/// <summary>
		/// Each named value in the server-settings namespace is parsed as JSON and applied to the
		/// vault options key, which is created if needed. A value that is not valid JSON makes
		/// JToken.Parse throw.
		/// </summary>
		public static void ApplyVaultOptions(Vault vault)
		{
			var vaultSettings = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFServerSettings, CyviRel.ComplianceKit.ModuleConstants.VaultOptionsNamedValue);

            foreach (string valueName in vaultSettings.Names)
            {
				var vaultOptionJsonString = vaultSettings.get_Value(valueName).ToString();
				var jsonRoot = JToken.Parse(vaultOptionJsonString);

				var regKey = VaultOptions(vault, forWriting: false);

				ApplyJsonToRegistry(VaultOptions(vault, forWriting: true), jsonRoot);
			}
		}
		/// <summary>
		/// Maps JSON onto the registry recursively. An object applies each of its properties to the
		/// same key, and a nested object becomes a subkey. Null deletes the value, strings become
		/// REG_SZ, booleans become DWORD 1 or 0, integers become DWORD, and arrays become
		/// REG_MULTI_SZ of their string elements only. Other token types are skipped. For example,
		/// {"A":{"B":true}} writes DWORD B = 1 under subkey A.
		/// </summary>
		public static void ApplyJsonToRegistry(RegistryKey regKey, JToken jtoken)
		{
			if (regKey is null)
				throw new System.ApplicationException(TextResources.InvalidRegistryKey);

			if (jtoken.Type == JTokenType.Object)
			{
				foreach (var t in jtoken.Children())
					ApplyJsonToRegistry(regKey, t);
			}
			else if (jtoken.Type == JTokenType.Property)
			{
				JProperty rkPropertie = (JProperty)jtoken;

				//Check for hack markings to delete registry keys recursively
				var deleteMark = @"\DELETE_KEY_RECURSIVELY";
				// A property named Old\DELETE_KEY_RECURSIVELY deletes the subkey tree Old and
				// ignores its value. A missing subkey is not an error.
				if (rkPropertie.Name.Length >= deleteMark.Length
					&& rkPropertie.Name.Substring(rkPropertie.Name.Length - deleteMark.Length) == deleteMark)
				{
					var rkActualName = rkPropertie.Name.Substring(0, rkPropertie.Name.Length - deleteMark.Length);
					regKey.DeleteSubKeyTree(rkActualName, throwOnMissingSubKey: false);
				}
				else
				{
					//Value types are values and keys (aka. objects)
					if (rkPropertie.Value.Type == JTokenType.Object)
						ApplyJsonToRegistry(SubKey(regKey, rkPropertie.Name, forWriting: true), rkPropertie.Value);
					else if (rkPropertie.Value.Type == JTokenType.Null)
						regKey.DeleteValue(rkPropertie.Name, throwOnMissingValue: false);
					else if (rkPropertie.Value.Type == JTokenType.String)
						regKey.SetValue(rkPropertie.Name, rkPropertie.Value.ToString(), RegistryValueKind.String);
					else if (rkPropertie.Value.Type == JTokenType.Boolean)
						regKey.SetValue(rkPropertie.Name, ((bool)rkPropertie.Value) ? 1 : 0, RegistryValueKind.DWord);
					else if (rkPropertie.Value.Type == JTokenType.Integer)
						regKey.SetValue(rkPropertie.Name, ((int)rkPropertie.Value), RegistryValueKind.DWord);
					else if (rkPropertie.Value.Type == JTokenType.Array)
					{
						var arrayValues = new List<string>();
						foreach (JToken t in rkPropertie.Value.Values())
						{
							if (t.Type == JTokenType.String)
							{
								var p = ((JValue)t);
								arrayValues.Add(p.ToString());
							}
						}
						regKey.SetValue(rkPropertie.Name, arrayValues.ToArray(), RegistryValueKind.MultiString);
					}
				}
			}
		}
	}
}
