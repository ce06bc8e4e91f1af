// Stand-in for the application framework (CyviRel.VAF): configuration storage. Configurations are kept as JSON in the
// vault's named value storage, one namespace per configuration, one named value per key.
using System;
using System.Resources;
using CyviRelAPI;
using Newtonsoft.Json;

namespace CyviRel.VAF.Configuration
{
	/// <summary>
	/// A configuration.
	/// </summary>
	public interface IConfiguration
	{
		/// <summary>
		/// The configuration's ID.
		/// </summary>
		string ConfigurationId { get; set; }

		/// <summary>
		/// The resources the configuration's texts come from.
		/// </summary>
		ResourceManager ResourceManager { get; }

		/// <summary>
		/// The outcome of the last validation.
		/// </summary>
		bool Valid();
	}

	/// <summary>
	/// How configuration IDs that appear in several namespaces are combined.
	/// </summary>
	public enum ConfigurationIDCombiningMode
	{
		/// <summary>
		/// The first namespace that holds a configuration wins.
		/// </summary>
		UseFirstNamespaceWithConfig = 0,

		/// <summary>
		/// Configurations of all namespaces are listed.
		/// </summary>
		Combine = 1,
	}

	/// <summary>
	/// Reads and writes configurations.
	/// </summary>
	public interface IConfigurationStorage
	{
		/// <summary>
		/// Reads and deserializes a configuration; throws ApplicationException (without inner exception) when none is
		/// stored.
		/// </summary>
		T Load<T>(Vault vault, string configNamespace, string configKey = "configuration");

		bool ReadConfigurationData(Vault vault, string configNamespace, string configKey, out string data);

		/// <summary>
		/// The stored text, or null.
		/// </summary>
		string ReadConfigurationData(Vault vault, string configNamespace, string configKey = "configuration");

		void SaveConfigurationData(Vault vault, string configNamespace, string data, string configKey = "configuration");

		void Save<T>(Vault vault, T configuration, string configNamespace, string configKey = "configuration");

		T Deserialize<T>(string data);

		string Serialize(object configuration);
	}

	/// <summary>
	/// Configuration storage in the vault's named value storage.
	/// </summary>
	public class ConfigurationStorageInVault : IConfigurationStorage
	{
		protected MFNamedValueType storageLocation;
		protected MFNamedValueType? fallbackStorageLocation;
		protected ConfigurationIDCombiningMode combiningMode;

		public ConfigurationStorageInVault(
			MFNamedValueType primaryLocation = MFNamedValueType.MFConfigurationValue,
			MFNamedValueType? fallbackLocation = null,
			ConfigurationIDCombiningMode mode = ConfigurationIDCombiningMode.UseFirstNamespaceWithConfig)
		{
			storageLocation = primaryLocation;
			fallbackStorageLocation = fallbackLocation;
			combiningMode = mode;
		}

		/// <summary>
		/// The JSON settings of (de)serialization (DataContract / DataMember as Newtonsoft reads them).
		/// </summary>
		public static JsonSerializerSettings SerializerSettings { get; } = new JsonSerializerSettings
		{
			NullValueHandling = NullValueHandling.Ignore,
			ObjectCreationHandling = ObjectCreationHandling.Replace,
			MissingMemberHandling = MissingMemberHandling.Ignore,
			DateTimeZoneHandling = DateTimeZoneHandling.Utc,
		};

		public virtual bool ReadConfigurationData(Vault vault, string configNamespace, string configKey, out string data)
		{
			data = ReadFrom(vault, storageLocation, configNamespace, configKey);
			if (data == null && fallbackStorageLocation.HasValue)
				data = ReadFrom(vault, fallbackStorageLocation.Value, configNamespace, configKey);
			return data != null;
		}

		public virtual string ReadConfigurationData(Vault vault, string configNamespace, string configKey = "configuration")
		{
			ReadConfigurationData(vault, configNamespace, configKey, out string data);
			return data;
		}

		private static string ReadFrom(Vault vault, MFNamedValueType location, string configNamespace, string configKey)
		{
			var values = vault.NamedValueStorageOperations.GetNamedValues(location, configNamespace);
			if (values == null || !values.Contains(configKey))
				return null;
			return values[configKey] as string;
		}

		public virtual T Load<T>(Vault vault, string configNamespace, string configKey = "configuration")
		{
			string data = ReadConfigurationData(vault, configNamespace, configKey);
			if (data == null)
				throw new ApplicationException($"No configuration \"{configKey}\" is stored in \"{configNamespace}\".");
			try
			{
				return Deserialize<T>(data);
			}
			catch (Exception ex)
			{
				throw new ApplicationException($"The configuration \"{configKey}\" in \"{configNamespace}\" could not be read: {ex.Message}", ex);
			}
		}

		public virtual void SaveConfigurationData(Vault vault, string configNamespace, string data, string configKey = "configuration")
		{
			var values = new NamedValues();
			values[configKey] = data;
			vault.NamedValueStorageOperations.SetNamedValues(storageLocation, configNamespace, values);
		}

		public virtual void Save<T>(Vault vault, T configuration, string configNamespace, string configKey = "configuration")
		{
			SaveConfigurationData(vault, configNamespace, Serialize(configuration), configKey);
		}

		public virtual T Deserialize<T>(string data)
		{
			if (string.IsNullOrWhiteSpace(data))
				return default(T);
			return JsonConvert.DeserializeObject<T>(data, SerializerSettings);
		}

		public virtual string Serialize(object configuration)
		{
			return JsonConvert.SerializeObject(configuration, Formatting.Indented, SerializerSettings);
		}
	}
}
