/*
 * Keeps, for each active trigger rule, the search conditions that decide whether a target matches,
 * keyed by the rule's object ID string. When caching is enabled, Initialize builds the dictionary
 * once; otherwise GetMatchingRules rebuilds every filter on each call. GetMatchingRules tests the
 * target against each filter, loads the latest rule for every hit, and refreshes or drops entries
 * whose rule has changed or gone. Update applies broadcast patches. After initialization, every
 * dictionary read and write locks on the dictionary itself.
 */
using CyviRel.ComplianceKit.Common;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRelAPI;
using Newtonsoft.Json;
using CyviRel.ComplianceKit.AdvancedNotifications.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
	public class RuleFilterCache
		: IPatchableCache<RuleFilterCachePatch>
	{
		#region Properties
		public Vault Vault { get; }

		public NotificationHelper Helper { get; }

		public bool CachingEnabled { get; }

		/// <summary>
		/// This lock guards only the one-time build; later access locks the cache dictionary
		/// instead.
		/// </summary>
		private readonly object initLockObj = new object();
		private Dictionary<string, CachedRuleFilter> cache;
		private long initializationTimeMs = 0;
		private int patchesApplied = 0;
		#endregion Properties
		#region Constructors
		public RuleFilterCache(Vault vault, NotificationHelper helper, bool cachingEnabled)
		{
			this.Vault = vault;
			this.Helper = helper;
			this.CachingEnabled = cachingEnabled;
		}
		#endregion Constructors
		#region Methods
		public void Initialize()
		{
			if (!CachingEnabled)
				return;

			lock (this.initLockObj)
			{
				// A second Initialize throws, while a call with caching disabled returns quietly
				// and leaves the cache null.
				if (this.cache != null)
					throw new InvalidOperationException("Already initialized.");

				var stopWatch = new Stopwatch();
				stopWatch.Start();
				this.cache = ResolveFilters();
				this.initializationTimeMs = stopWatch.ElapsedMilliseconds;
			}
		}

		public Dictionary<string, CachedRuleFilter> ResolveFilters()
		{
			var filterCache = new Dictionary<string, CachedRuleFilter>();

			// A rule that fails to build is logged and skipped, so one bad rule does not stop the
			// rest. Rules that yield no filter are left out, and a later rule with the same object
			// ID overwrites the earlier one.
			foreach (NotificationRule rule in this.Helper.FindAllActiveTriggerRules(Vault))
			{
				try
				{
					var cachedRuleFilter = CreateCachedRuleFilter(rule);
					if (cachedRuleFilter != null)
					{
						filterCache[GetKey(rule.ObjId)] = cachedRuleFilter;
					}
				}
				catch (Exception e)
				{
					CyviRel.VAF.Common.SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, e);
					continue;
				}
			}

			return filterCache;
		}

		public List<NotificationRule> GetMatchingRules(NotificationTarget target, int userId)
		{
			#region Argument Checking
			if (target == null)
				throw new ArgumentNullException(nameof(target));
			#endregion Argument Checking

			//Resolve whether we need to use the cache or not.
			IEnumerable<CachedRuleFilter> ruleFilters;

			// The cache is null when caching is disabled or Initialize has not run, and then all
			// filters are rebuilt from the vault for this call.
			if (this.cache == null)
			{
				ruleFilters = this.ResolveFilters().Values;
			}
			else
			{
				lock (this.cache)
				{
					// A snapshot is taken under the lock, so Add and Remove calls made inside the
					// loop below do not change the collection being enumerated.
					ruleFilters = this.cache.Values.ToArray();
				}
			}

			var rules = new List<NotificationRule>();
			if (ruleFilters.IsNullOrEmpty())
				return rules;

			// The target is loaded once, and only when there is at least one filter to test.
			target.EnsureLoaded();
			foreach (var cachedItem in ruleFilters)
			{
				if (target.IsMatch(cachedItem.Conditions, userId))
				{
					//Fetch entire rule.
					var rule = Helper.GetLastestVersionOfRule(Vault, cachedItem.Rule.ObjID, nullIfNotFound: true);

					if (rule == null)
					{
						//Remove from cache because there is no rule.
						Remove(GetKey(cachedItem.Rule.ObjID));
					}
					else if (rule.Version != cachedItem.Rule.Version)
					{
						//The rule has changed, so its filters are rebuilt and cached again.
						var mustTryCachedItemAgain = CreateCachedRuleFilter(rule);
						if (mustTryCachedItemAgain == null)
							Remove(GetKey(rule.ObjId));
						else
							Add(mustTryCachedItemAgain);

						//.. and ONLY then we compare the rule with target
						if (mustTryCachedItemAgain == null || !target.IsMatch(mustTryCachedItemAgain.Conditions, userId))
						{
							continue;
						}
					}

					// An unchanged or re-matched rule is still returned only if it is valid.
					if(rule.IsValid())
						rules.Add(rule);
				}
			}

			return rules;
		}

		public void Update(RuleFilterCachePatch patch)
		{
			#region Argument Checking
			if (patch == null)
				throw new ArgumentNullException(nameof(patch));
			#endregion Argument Checking

			// Patches are ignored when caching is disabled, but throw when caching is enabled and
			// Initialize has not yet run.
			if (!CachingEnabled)
				return;

			if (this.cache == null)
				throw new InvalidOperationException("Cache is not yet initialized.");

			try
			{
				var ruleObjVer = MFUtils.ParseObjVerString(patch.Rule);

				// A blank Filters string means the rule no longer has filters, so its entry is
				// removed; otherwise the entry is replaced with the parsed conditions.
				if (string.IsNullOrWhiteSpace(patch.Filters))
				{
					Remove(GetKey(ruleObjVer.ObjID));
				}
				else
				{
					var filter = JsonConvert.DeserializeObject<SearchConditionsJA>(patch.Filters);
					filter.ToApiObject(this.Vault);
					var ruleFilter = new CachedRuleFilter(ruleObjVer, filter);
					Add(ruleFilter);
				}
			}
			catch (Exception e)
			{
				CyviRel.VAF.Common.SysUtils.ReportErrorToEventLog(QMSCore.EventSourceId, e);
			}

			// Failed patches are logged rather than thrown, and they are counted as well.
			this.patchesApplied++;
		}

		/// <summary>
		/// Returns null for a null or invalid rule or for empty filters. GetMatchingRules treats
		/// null as a reason to remove the entry.
		/// </summary>
		private CachedRuleFilter CreateCachedRuleFilter(NotificationRule rule)
		{
			if (rule == null || !rule.IsValid())
				return null;

			var json = rule.GetFilters();
			if (json == null || json.Count < 1)
				return null;
			else
				json.ToApiObject(this.Vault);

			return new CachedRuleFilter(rule.ObjVer, json);
		}

		/// <summary>
		/// Uses the same key format as CachedRuleFilter.GetKey, so Add and Remove address the same
		/// entry.
		/// </summary>
		private string GetKey(ObjID rule)
		{
			return MFUtils.ObjIDString(rule);
		}

		private void Remove(string key)
		{
			if (this.cache == null)
				return;

			lock (this.cache)
			{
				this.cache.Remove(key);
			}
		}

		private void Add(CachedRuleFilter ruleFilter)
		{
			if (this.cache == null || ruleFilter == null)
				return;

			lock (this.cache)
			{
				this.cache[ruleFilter.GetKey()] = ruleFilter;
			}
		}
		#endregion Methods

		/// <summary>
		/// Rules reports 0 until the cache has been built.
		/// </summary>
		public Statistics GetStatistics()
		{
			return new Statistics()
			{
				InitializationTimeMs = this.initializationTimeMs,
				Patches = this.patchesApplied,
				Rules = this.cache?.Count ?? 0
			};
		}

		/// <summary>
		/// Pairs a rule's object version with its parsed conditions. The version lets
		/// GetMatchingRules detect stale entries.
		/// </summary>
		public class CachedRuleFilter
		{
			public ObjVer Rule { get; }

			public SearchConditionsJA Conditions { get; }

			public string GetKey()
			{
				return MFUtils.ObjIDString(this.Rule.ObjID);
			}

			public CachedRuleFilter(ObjVer rule, SearchConditionsJA conditions)
			{
				if (rule == null)
					throw new ArgumentNullException(nameof(rule));

				// Empty conditions are rejected, so every cached filter has at least one
				// condition.
				if (conditions == null || conditions.Count < 1)
					throw new ArgumentNullException(nameof(conditions));

				this.Rule = rule;
				this.Conditions = conditions;
			}
		}

		public class Statistics
		{
			public long InitializationTimeMs { get; set; }

			public int Patches { get; set; }

			public int Rules { get; set; }
		}
	}
}
