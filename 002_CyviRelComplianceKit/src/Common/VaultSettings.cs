/*
 * Reads JSON settings from the vault's "configuration" group through the base-class cache and
 * turns them into sequences, typed values or named properties. It also caches, under its own lock,
 * whether client settings are centrally managed, which it reads from a system-wide extension named
 * value. OnVaultSettingsChanged clears the settings cache only when the configuration group
 * changes, but it resets the client flag on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyviRel.ComplianceKit.Common
{
	internal class VaultSettings : VaultSettingsBase
	{
		private const string GroupKey = "configuration";

		private static bool? clientSettingsManagedCentrally = null;

		private static readonly object clientSettingLock = new object();

		public static bool GetSetting(Vault vault, string key, out JToken setting)
		{
			return GetSetting(vault, "configuration", key, out setting);
		}

		public static bool GetSettingsArray(Vault vault, string key, out IEnumerable<JToken> settings)
		{
			settings = null;
			JToken setting = null;
			bool found = GetSetting(vault, "configuration", key, out setting);
			if (found)
			{
				// The token is returned as the sequence of its children, so a JSON array yields
				// its elements and an object yields its properties.
				settings = setting;
			}
			return found;
		}

		/// <summary>
		/// Looks only at property tokens, such as the children of an object returned by
		/// GetSettingsArray, and converts the first one whose name matches exactly.
		/// </summary>
		public static bool GetSettingValue<T>(IEnumerable<JToken> tokens, string name, out T setting)
		{
			setting = default(T);
			bool result = false;
			foreach (JToken item in tokens.Where((JToken i) => i.Type == JTokenType.Property))
			{
				JProperty jProperty = (JProperty)item;
				if (jProperty.Name == name)
				{
					setting = jProperty.Value.Value<T>();
					result = true;
					break;
				}
			}
			return result;
		}

		public static bool GetSettingValues<T>(Vault vault, string key, out IEnumerable<T> setting)
		{
			setting = null;
			JToken token = null;
			bool found = GetSetting(vault, "configuration", key, out token);
			if (found)
			{
				setting = token.Values<T>();
			}
			return found;
		}

		public static void OnVaultSettingsChanged(string data)
		{
			if (data == "configuration")
			{
				ClearCache();
			}
			lock (clientSettingLock)
			{
				clientSettingsManagedCentrally = null;
			}
		}

		public static bool AreClientSettingsManagedCentrally(Vault vault)
		{
			lock (clientSettingLock)
			{
				if (!clientSettingsManagedCentrally.HasValue)
				{
					// Defaults to false, so a missing "Enabled" value, or any value other than the
					// exact string "true", counts as not centrally managed.
					clientSettingsManagedCentrally = false;
					NamedValues namedValues = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFSystemWideExtensionNamedValues, "M-Files.Settings.Client");
					if (namedValues.Contains("Enabled") && namedValues["Enabled"] as string == "true")
					{
						clientSettingsManagedCentrally = true;
					}
				}
				return clientSettingsManagedCentrally.Value;
			}
		}
	}
}
