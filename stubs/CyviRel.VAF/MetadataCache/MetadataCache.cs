// Stand-in for the application framework (CyviRel.VAF): the metadata structure cache. The in-memory server answers
// structure look-ups directly, so the cache keeps the structure version it was read at and the wrapped vault
// forwards to the vault.
using System;
using System.Collections.Generic;
using CyviRelAPI;

namespace CyviRel.VAF.MetadataCache
{
	/// <summary>
	/// Lets the cache be refreshed.
	/// </summary>
	public interface IMetadataStructureCacheUpdate
	{
		void Refresh(Vault vault);
	}

	/// <summary>
	/// Told about structure changes (the application's event handlers may forward them).
	/// </summary>
	public interface IMetadataStructureCacheEventSink
	{
		void StructureChanged(Vault vault);
	}

	/// <summary>
	/// A vault's structure as last read.
	/// </summary>
	public class MetadataStructureCache : IMetadataStructureCacheUpdate
	{
		[Flags]
		public enum OptionFlags
		{
			Default = 0,
			SuppressEventHandlers = 1,
		}

		private static readonly Dictionary<string, MetadataStructureCache> caches = new Dictionary<string, MetadataStructureCache>();

		private MetadataStructureCache(Vault vault, OptionFlags options)
		{
			Options = options;
			Refresh(vault);
		}

		public OptionFlags Options { get; }

		/// <summary>
		/// The structure version the cache was read at.
		/// </summary>
		public int StructureVersion { get; private set; }

		/// <summary>
		/// The cache of the vault (created when first asked for, or anew when forceNew).
		/// </summary>
		public static MetadataStructureCache GetVaultCache(Vault vault, bool forceNew, OptionFlags options = OptionFlags.Default)
		{
			lock (caches)
			{
				string key = vault.GetGUID();
				if (forceNew || !caches.TryGetValue(key, out var cache))
				{
					cache = new MetadataStructureCache(vault, options);
					caches[key] = cache;
				}
				else if (cache.StructureVersion != vault.GetMetadataStructureVersionID())
				{
					cache.Refresh(vault);
				}
				return cache;
			}
		}

		public void Refresh(Vault vault)
		{
			StructureVersion = vault.GetMetadataStructureVersionID();
		}
	}

	/// <summary>
	/// Refreshes a cache when told about structure changes.
	/// </summary>
	public class MetadataStructureCacheEventSink : IMetadataStructureCacheEventSink
	{
		private readonly IMetadataStructureCacheUpdate cache;

		public MetadataStructureCacheEventSink(IMetadataStructureCacheUpdate cache)
		{
			this.cache = cache;
		}

		public void StructureChanged(Vault vault)
		{
			cache?.Refresh(vault);
		}
	}

	/// <summary>
	/// A vault whose structure look-ups go through a cache (here: to the vault itself).
	/// </summary>
	public class MetadataCacheVault : Vault
	{
		private MetadataCacheVault(Vault vault, MetadataStructureCache cache)
			: base(vault)
		{
			Inner = vault;
			Cache = cache;
		}

		public Vault Inner { get; }

		public MetadataStructureCache Cache { get; }

		public static Vault Wrap(Vault vault, MetadataStructureCache cache)
		{
			if (vault == null || vault is MetadataCacheVault)
				return vault;
			return new MetadataCacheVault(vault, cache);
		}
	}
}
