/*
 * Caches JSON settings stored as named values in the vault, with one static mutex guarding the
 * cache. GetSetting looks up "group.key" in the cache. On a miss it loads the named values once,
 * parses the group's JSON string and selects the key as a JSON path. ClearCache discards both the
 * named values and the settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyviRel.ComplianceKit.Common
{
	internal class VaultSettingsBase
	{
		private static Mutex mutex = new Mutex();

		private static NamedValues cachedNamedValues = null;

		private static Dictionary<string, JToken> cachedSettings = new Dictionary<string, JToken>();

		protected static void ClearCache()
		{
			mutex.WaitOne();
			cachedNamedValues = null;
			cachedSettings.Clear();
			mutex.ReleaseMutex();
		}

		protected static bool GetSetting(Vault vault, string group, string key, out JToken setting)
		{
			setting = null;
			bool result = false;
			mutex.WaitOne();
			try
			{
				string uniqueKey = MakeUniqueKey(group, key);
				if (!cachedSettings.ContainsKey(uniqueKey))
				{
					JToken settingTokenFromNvs = GetSettingTokenFromNvs(vault, group, key);
					if (settingTokenFromNvs != null)
					{
						cachedSettings[uniqueKey] = settingTokenFromNvs;
					}
					else
					{
						// A miss is cached as null too, so a missing key is not looked up again
						// until ClearCache runs.
						cachedSettings[uniqueKey] = null;
					}
				}
				setting = cachedSettings[uniqueKey];
				if (setting != null)
				{
					result = true;
				}
			}
			catch (Exception)
			{
				// Releases the mutex before rethrowing, so a failing vault read or JSON parse does
				// not leave it held.
				mutex.ReleaseMutex();
				throw;
			}
			mutex.ReleaseMutex();
			return result;
		}

		private static JToken GetSettingTokenFromNvs(Vault vault, string group, string key)
		{
			JToken result = null;
			if (cachedNamedValues == null)
			{
				cachedNamedValues = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFSystemWideNamedValues, "M-Files.Settings");
			}
			if (cachedNamedValues.Contains(group))
			{
				result = JObject.Parse(cachedNamedValues[group] as string).SelectToken(key);
			}
			return result;
		}

		private static string MakeUniqueKey(string group, string key)
		{
			return group + "." + key;
		}
	}
}
