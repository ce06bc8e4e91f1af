using System;
using System.Collections.Generic;
using System.Diagnostics;

using Newtonsoft.Json;

using CyviRel.VAF;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using UnmanagedAPI = CyviRelAPI;

namespace CyviRel.ComplianceKit.QMS_Core
{
	/// <summary>
	/// Wraps the default configuration storage, to provide support for staging configuration
	/// changes, i.e. different values for the configuration values with different keys.
	/// </summary>
	/// <remarks>
	/// The active configuration is stored in the value with the key "active", but in earlier
	/// versions of the CK, or when module configurations that do not use staging are combined
	/// with those that do (i.e. this staging storage), the value with the key "configuration"
	/// is used.
	/// </remarks>
	public class StagedConfigurationStorageInVault : ConfigurationStorageInVault
	{
		/// <summary>
		/// The "legacy" configuration key - i.e., the one before staging was introduced.
		/// </summary>
		public const string LegacyConfKey = "configuration";

		/// <summary>
		/// The key for the staged configurations.
		/// </summary>
		public const string StagedConfKey = "staged";

		/// <summary>
		/// The key for the active configuration.
		/// </summary>
		public const string ActiveConfKey = "active";

		/// <summary>
		/// The cache of values.
		/// </summary>
		private readonly Dictionary<string, Dictionary<string, string>> cache
			= new Dictionary<string, Dictionary<string, string>>();

		/// <summary>
		/// Constructs standard storage, in a staged-capable form.
		/// </summary>
		/// <param name="primaryLocation"></param>
		/// <param name="fallbackLocation"></param>
		/// <param name="mode"></param>
		public StagedConfigurationStorageInVault(
			MFNamedValueType primaryLocation = MFNamedValueType.MFSystemNamedValueStore,
			MFNamedValueType? fallbackLocation = null,
			ConfigurationIDCombiningMode mode = ConfigurationIDCombiningMode.UseFirstNamespaceWithConfig)
			: base(primaryLocation, fallbackLocation, mode)
		{
		}

		/// <summary>
		/// Reads the given configuration.
		/// </summary>
		/// <param name="vault"> Vault to read from. </param>
		/// <param name="configNamespace"> Configuration namespace. </param>
		/// <param name="configKey"> Key for the configuration to read. </param>
		/// <param name="data"> Raw serialized configuration data. Null if not found. </param>
		/// <returns> True if the configuration data was located, false if not. </returns>
		public override bool ReadConfigurationData(Vault vault, string configNamespace, string configKey, out string data)
		{
			// If the configuration key is the "legacy" key, read from the "active" key instead.
			if (configKey == LegacyConfKey)
			{
				// Report if the legacy key is used.
				ReportLegacyKeyUse(configKey, "reading");
				// Legacy reads go to "active", so callers using the old key see the applied
				// configuration and not the staged draft.
				configKey = ActiveConfKey;
			}
			else if (configKey != StagedConfKey && configKey != ActiveConfKey)
			{
				// Only the legacy, staged and active keys are supported. Any other key fails
				// loudly instead of reading an unrelated named value.
				throw new Exception($"Unexpected key \"{configKey}\" specified when reading configurations.");
			}

			// read the value from the cache
			data = this.GetValue(vault, configNamespace, configKey);

			// return true if the value was non-null
			return data != null;
		}

		/// <summary>
		/// Load configuration (from the active configuration).
		/// </summary>
		/// <remarks>
		/// This overrides the version from ConfigurationStorageInVault, which does not
		/// work properly in cases where primary storage can have named values with
		/// no name but where the value is null. Those are treated as named values
		/// that exist, which leads to an exception being thrown by that version of the
		/// method. This version avoids that problem.
		/// </remarks>
		public override T Load<T>(Vault vault, string configNamespace, string configKey = LegacyConfKey)
		{
			try
			{
				// Only an ApplicationException with no inner exception is treated as "nothing
				// stored" and becomes a new T. Any other failure propagates.
				return base.Load<T>(vault, configNamespace, configKey);
			}
			catch(ApplicationException ex)
			{
				// if there is no inner exception, return a new instance
				if (ex.InnerException == null)
				{
					return Activator.CreateInstance<T>();
				}

				// rethrow
				throw;
			}
		}

		/// <summary>
		/// Saves the given configuration by updating the given open vault connection.
		/// </summary>
		/// <param name="vault">Vault to update.</param>
		/// <param name="configNamespace">Configuration namespace.</param>
		/// <param name="data">Raw serialized configuration data.</param>
		/// <param name="configKey">Key for the configuration to save.</param>
		public override void SaveConfigurationData(Vault vault, string configNamespace, string data, string configKey = StagedConfKey)
		{
			// if the legacy key was passed, save under the staged key.
			if (configKey == LegacyConfKey)
			{
				// Legacy writes are redirected to "staged", so older callers produce a draft and
				// never change the active configuration directly.
				ReportLegacyKeyUse(configKey, "writing");
				configKey = StagedConfKey;
			}

			// in theory, CassandraCore should never try to save to the active key, but it
			// does on initialization. Handle that by using ApplyConfiguration.
			if (configKey == ActiveConfKey)
			{
				// Saving to "active" goes through ApplyConfiguration, which also removes the
				// staged and legacy values, so the two stay consistent.
				this.ApplyConfiguration(vault, configNamespace, data);
			}
			else if (configKey == StagedConfKey)
			{
				// lock the cache while we read/write the configuration
				lock (this.cache)
				{
					// save the staged configuration
					var namedValues = new NamedValuesClass();
					// SetNamedValues is given only this key, so the other named values in the
					// namespace are not replaced.
					namedValues.Value[configKey] = data;
					vault.NamedValueStorageOperations.SetNamedValues(this.storageLocation, configNamespace, namedValues);

					// invalidate its cache of this namespace
					this.InvalidateCache(configNamespace);
				}
			}
			else
			{
				// Any key other than legacy, staged or active is rejected.
				throw new Exception($"Unexpected key \"{configKey}\" specified when writing configurations.");
			}
		}

		/// <summary>
		/// Returns true if there is a staged configuration that has not yet been applied.
		/// </summary>
		public virtual bool HasStagedConfiguration(Vault vault, string configNamespace)
		{
			// lock the cache while we read/write the configuration
			lock (this.cache)
			{
				// get the active and staged values
				var staged = this.GetValue(vault, configNamespace, StagedConfKey);
				// GetValue falls back from staged to active, so when no staged value is stored the
				// two compare equal and this reports no draft.
				var active = this.GetValue(vault, configNamespace, ActiveConfKey);

				// if they are different, we have a staged configuration
				return staged != active;
			}
		}

		/// <summary>
		/// Applies a staged configuration. Does nothing if there is no configuration to apply.
		/// </summary>
		/// <returns>True if the configuration was applied, false otherwise.</returns>
		public virtual bool ApplyStagedConfiguration(Vault vault, string configNamespace)
		{
			// Applied is set only when the values differ, so callers can skip a restart when there
			// was nothing to apply.
			var applied = false;

			// lock the cache while we read/write the configuration
			lock (this.cache)
			{
				// get the staged values
				var staged = this.GetValue(vault, configNamespace, StagedConfKey, forceRefresh: true);
				var active = this.GetValue(vault, configNamespace, ActiveConfKey);

				// if they are different, we have a staged configuration
				if (staged != active)
				{
					// The staged value was force-refreshed, so a draft saved by another server
					// instance is the one that gets applied.
					this.ApplyConfiguration(vault, configNamespace, staged);
					applied = true;
				}
			}

			// return the status
			return applied;
		}

		/// <summary>
		/// Applies the specified configuration, by replacing the active configuration with the passed
		/// value.
		/// </summary>
		/// <param name="value">The value to apply.</param>
		public virtual void ApplyConfiguration(Vault vault, string configNamespace, string value)
		{
			// lock the cache while we read/write the configuration
			lock (this.cache)
			{
				// save the active configuration and remove the legacy/staged one, if present
				var newValues = new NamedValuesClass();
				// The active value is written before the staged and legacy values are removed. A
				// failure between the two steps leaves a copy of the configuration in place.
				newValues.Value[ActiveConfKey] = value;
				vault.NamedValueStorageOperations.SetNamedValues(this.storageLocation, configNamespace, newValues);

				// invalidate its cache of this namespace
				this.InvalidateCache(configNamespace);

				// remove the staged and legacy values
				var removeValues = new StringsClass();
				// An index of -1 appends the key to the end of the string collection.
				removeValues.Add(-1, StagedConfKey);
				removeValues.Add(-1, LegacyConfKey);
				vault.NamedValueStorageOperations.RemoveNamedValues(this.storageLocation, configNamespace, removeValues);
			}
		}

		/// <summary>
		/// Gets the named values from storage, checking the fallback if needed.
		/// </summary>
		private NamedValues GetNamedValues(Vault vault, string configNamespace)
		{
			var namedValues = vault.NamedValueStorageOperations.GetNamedValues(this.storageLocation, configNamespace);
			// The fallback location is used only when the primary location holds no names at all,
			// and never to fill individual keys that are missing.
			if (namedValues.Names.Count == 0 && this.fallbackStorageLocation.HasValue)
			{
				namedValues = vault.NamedValueStorageOperations.GetNamedValues(this.fallbackStorageLocation.Value, configNamespace);
			}
			return namedValues;
		}

		/// <summary>
		/// Gets the string value of the given key from the namedValues, if the key is present.
		/// </summary>
		private string GetNvsValue(NamedValues namedValues, string key)
		{
			if (namedValues.Contains(key))
			{
				// The as cast makes a value that is not a string read the same as a missing one,
				// which is null.
				return namedValues.Value[key] as string;
			}
			return null;
		}

		/// <summary>
		/// Returns the value of the given key from the cache,
		/// populating the cache if needed.
		/// </summary>
		private string GetValue(Vault vault, string ns, string key, bool forceRefresh = false)
		{
			lock (this.cache)
			{
				// we need a cache for the namespace
				var nsCache = this.GetNsCacheNts(ns);

				// if we have the value and are not refreshing, we can return it
				if (!forceRefresh
					&& nsCache.TryGetValue(key, out var value))
				{
					// A cache miss fills both the staged and active entries together from a single
					// read of storage.
					return value;
				}

				// read the named values from storage
				var namedValues = this.GetNamedValues(vault, ns);

				// get the staged configuration, but if it does not exist use the active one,
				// or the legacy one if it exists
				nsCache[StagedConfKey] = GetNvsValue(namedValues, StagedConfKey)
					?? GetNvsValue(namedValues, ActiveConfKey)
					?? GetNvsValue(namedValues, LegacyConfKey);

				// get the active configuration, but if it does not exist use the legacy one
				nsCache[ActiveConfKey] = GetNvsValue(namedValues, ActiveConfKey)
					?? GetNvsValue(namedValues, LegacyConfKey);

				// return the value
				return nsCache[key];
			}
		}

		/// <summary>
		/// Clears the cache if the key is not passed, or the cache for the given
		/// key and namespace if they are given.
		/// </summary>
		/// <param name="ns"> The namespace . </param>
		/// <param name="key"> The key. </param>
		public void InvalidateCache(string ns = null, string key = null)
		{
			lock (this.cache)
			{
				if (ns == null)
				{
					cache.Clear();
				}
				else if (key == null)
				{
					// Dropping the whole namespace entry forces the next GetValue to read both
					// keys from storage again.
					cache.Remove(ns);
				}
				else if (cache.TryGetValue(ns, out var nsCache) && nsCache != null)
				{
					nsCache.Remove(key);
				}
			}
		}

		/// <summary>
		/// Gets the namespace cache from the cache dictionary, adding an empty one if needed.
		/// </summary>
		private Dictionary<string, string> GetNsCacheNts(string ns)
		{
			// Nts means "not thread-safe": callers must already hold the cache lock, because this
			// mutates the dictionary.
			if (!this.cache.TryGetValue(ns, out var namespaceCache))
			{
				namespaceCache = new Dictionary<string, string>();
				this.cache.Add(ns, namespaceCache);
			}

			return namespaceCache;
		}

		/// <summary>
		/// Reports the use of the legacy NVS key, so that we can locate use of it.
		/// </summary>
		/// <param name="key">The key used.</param>
		/// <param name="operation">The operation.</param>
		private void ReportLegacyKeyUse(string key, string operation)
		{
			var message = $"The key \"{key}\" was used when {operation} CK configurations.";
			// The stack trace is included so the caller that still uses the legacy key can be
			// identified from the event log.
			var stack = new StackTrace().ToString();
			SysUtils.ReportToEventLog(
				SysUtils.DefaultEventSourceIdentifier,
				message + "\n" + stack,
				System.Diagnostics.EventLogEntryType.Warning);
		}
	}
}
