/*
 * Caches creation sets per object version, rule key and user for one later read. TryPopValue first
 * drops entries older than 15 minutes, then returns a hit and removes it, so each pushed set is
 * read at most once. On a hit, every element's ObjVerEx is rebuilt against the vault passed to
 * that call. CacheKey compares on type, ID, version, rule key and user. Its creation time only
 * drives expiry.
 */
using CyviRel.VAF.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ComplianceKit.ObjectCreator
{
    internal class CreationSetCache
    {
        private Dictionary<CacheKey, List<CopyElement>> cache = new Dictionary<CacheKey, List<CopyElement>>();

        /// <summary>
        /// Returns false and leaves creationSet unchanged on a miss or an expired entry. Expiry is
        /// only checked here, so stale entries stay in memory until the next lookup.
        /// </summary>
        public bool TryPopValue(ObjVerEx objVer, string ruleKey, int userId, CyviRelAPI.Vault vault, ref List<CopyElement> creationSet)
        {
            CleanUp();
            var cacheKey = new CacheKey(objVer, ruleKey, userId);
            if (cache.TryGetValue(cacheKey, out var cs))
            {
                creationSet = RefreshCreationSetVault(cs, vault);
                // single use cache.
                cache.Remove(cacheKey);
                return true;
            }
            return false;
        }

        public void Push(ObjVerEx objVer, string ruleKey, int userId, List<CopyElement> creationSet)
        {
            // An entry with an equal key (same object version, rule and user) that is still
            // present is replaced, together with its creation time.
            var cacheKey = new CacheKey(objVer, ruleKey, userId);
            // Dictionary.Add throws on an existing key, so the old entry is removed first.
            cache.Remove(cacheKey);
            cache.Add(cacheKey, creationSet);
        }

        private void CleanUp()
        {
            var limit = DateTime.Now.AddMinutes(-15);
            // The matches are copied with ToList because removing from a dictionary while
            // enumerating it throws.
            foreach(var key in cache.Where(cs => cs.Key.createdAt < limit).ToList())
            {
                cache.Remove(key.Key);
            }
        }

        /// <summary>
        /// Rebinds Copy, Original and Referer to the given vault through their ObjVer, mutating the
        /// cached elements and returning the same list instance. Null members stay null.
        /// </summary>
        internal List<CopyElement> RefreshCreationSetVault(List<CopyElement> cs, CyviRelAPI.Vault vault)
        {
            foreach(var e in cs)
            {
                if (e.Copy != null) e.Copy = new ObjVerEx(vault, e.Copy.ObjVer);
                if (e.Original != null) e.Original = new ObjVerEx(vault, e.Original.ObjVer);
                if (e.Referer != null) e.Referer = new ObjVerEx(vault, e.Referer.ObjVer);
            }
            return cs;
        }


        internal class CacheKey
        {
            public int type;
            public int id;
            public int version;

            public string key;
            public int user;
            public DateTime createdAt;
            public CacheKey(ObjVerEx objVer, string ruleKey, int userID)
            {
                this.type = objVer.Type; 
                this.id = objVer.ID;
                this.version = objVer.Version;
                this.key = ruleKey;
                this.user = userID;
                this.createdAt = DateTime.Now;
            }

            public override bool Equals(object obj)
            {
                if (!(obj is CacheKey key)) return false;

                return this.type == key.type &&
                    this.id == key.id &&
                    this.version == key.version &&
                    this.key == key.key &&
                    this.user == key.user;

            }
            /// <summary>
            /// Type and version are left out but still compared in Equals, so keys that differ only
            /// there share a hash. ruleKey must be non-null, because its GetHashCode is called
            /// here. Example: id 5, user 2 gives 5*23 + keyHash*529 + 2.
            /// </summary>
            public override int GetHashCode()
            {
                return 
                    (this.id.GetHashCode() * 23) + 
                    (this.key.GetHashCode() * 23 * 23) +
                    (this.user.GetHashCode());
            }
        }
    }
}
