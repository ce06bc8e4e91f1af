using CyviRel.ComplianceKit.Common;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.Logging;
using CyviRelAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ComplianceKit.Common
{
    /// <summary>
    /// Caches property presence and lookup values of one object version so that repeated filter
    /// checks don't query the object again.
    /// </summary>
    public class CachedObjVerFilterData
    {
        public int ObjType { get; set; }
        public int Class { get; set; }
        public int Workflow { get; set; }
        public int State { get; set; }
        public ObjVerEx Target { get; set; }
        public Dictionary<int, bool> MissingOrEmpty { get; set; }
        public Dictionary<int, HashSet<int>> Lookups { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// The default user ID is used when no real user is given for user-dependent conditions.
        /// </summary>
        public CachedObjVerFilterData(ObjVerEx target, int userId = -100)
        {
            this.Target = target;
            ObjType = target.Type;
            Class = target.Class; 
            Workflow = target.Workflow;
            State = target.State;
            this.UserId = userId;
        }

        /// <summary>
        /// Fetches property from cache or gets the cache wrapper value for this <see cref="ObjVerEx"/>. 
        /// </summary>
        /// <param name="propId"></param>
        /// <returns></returns>
        public bool HasValue(int propId)
        {
            // The cache is created lazily, so a settable null dictionary is rebuilt on first use.
            if (null == MissingOrEmpty)
            {
                MissingOrEmpty = new Dictionary<int, bool>();
            }
            bool value = false;
            // If returns false, it wasn't found from cache, so we need to fetch it
            if (MissingOrEmpty.TryGetValue(propId, out value)) 
                return value;

            // Cache the result
            value = Target.HasValue(propId);
            // Add is safe here because the lookup above just found no entry for this ID.
            MissingOrEmpty.Add(propId, value);
            return value;
        }

        /// <summary>
        /// Fetches a HashSet of Lookups of value/item IDs for given property ID from cache or gets the cache wrapper value for this <see cref="ObjVerEx"/>. 
        /// </summary>
        /// <param name="propId">Property id</param>
        /// <returns></returns>
        public HashSet<int> GetLookups(int propId)
        {
            if (Lookups == null)
            {
                Lookups = new Dictionary<int, HashSet<int>>();
            }
            HashSet<int> value = null;
            // If returns false, it wasn't found from cache, so we need to fetch it
            if (!Lookups.TryGetValue(propId, out value))
            {
                // Cache the result
                value = Target.GetLookups(propId).Cast<Lookup>().Select(l => l.Item).ToHashSet();
                Lookups[propId] = value;
            }
            return value;
        }
    }
}
