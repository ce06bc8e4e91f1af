using CyviRel.VAF.Common;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.ManagedProperties
{
    /// <summary>
    /// Used to prevent reccursive edits
    /// </summary>
    public class MultiChangePreventor
    {
        /// <summary>
        /// If object edits are possible
        /// </summary>
        /// <param name="env">the current event handler environment</param>
        public static bool CanBeUsed(EventHandlerEnvironment env)
        {
            // Edits are only tracked when the environment carries a transaction cache; callers
            // check this before constructing a preventor.
            return env.TransactionCache != null;
        }

        private string Key { get; set; }
        private EventHandlerEnvironment Environment { get; set; }

        /// <summary>
        /// Checks if the TransactionCache has the specific Key already.
        /// If not the key will be set with an empty HashSet<ObjID>()
        /// Restrictions: The EventHandlerEnvironment cannot be null and the env.TransactionCache has to be availible 
        /// </summary>
        /// <param name="env">the current event handler environment</param>
        /// <param name="key">the key <see cref="CanBeUsed"/></param>
        public MultiChangePreventor(EventHandlerEnvironment env, string key)
        {
            // Key and Environment are stored before the null checks, but an exception still leaves
            // no usable instance.
            Key = key;
            Environment = env;

            if (env == null)
            {
                throw new System.ArgumentException(nameof(env));
            }

            if (env.TransactionCache == null)
            {
                throw new System.ArgumentException(nameof(env.TransactionCache));
            }

            // Only the first preventor for a key creates the set; later ones with the same key in
            // the same transaction share it, which is what lets one handler see another's edits.
            if (!env.TransactionCache.Contains(key))
            {
                // The custom comparer makes two ObjID instances for the same object count as one
                // entry, so lookups do not depend on reference identity.
                env.TransactionCache[key] = new System.Collections.Generic.HashSet<ObjID>(new ObjIDEqualityComparer());
            }
        }

        /// <summary>
        /// If the ObjID is already in the HashSet
        /// </summary>
        /// <param name="obj">the ObjID</param>
        /// <returns><c>true</c> if the ObjID already exist at the key in the TransactionCache, otherwise <c>false</c>.</returns>
        public bool AlreadyChanged(ObjID obj)
        {
            // The cast assumes the cache entry under Key is still the HashSet made by the
            // constructor; any other value stored under that key makes it throw.
            return ((System.Collections.Generic.HashSet<ObjID>)Environment.TransactionCache[Key]).Contains(obj);
        }

        /// <summary>
        /// Adds the ObjID to the Key fiels in the TransactionCache
        /// </summary>
        /// <param name="obj">the ObjID</param>
        /// <returns><c>true</c> if the ObjID was added, otherwise <c>false</c>.</returns>
        public bool Add(ObjID obj)
        {
            // HashSet.Add returns false for a duplicate, so a false result means the object was
            // already marked in this transaction.
            return ((System.Collections.Generic.HashSet<ObjID>)Environment.TransactionCache[Key]).Add(obj);
        }

        /// <summary>
        /// Removes the ObjID from the Key fiels in the TransactionCache
        /// </summary>
        /// <param name="obj">the ObjID</param>
        /// <returns><c>true</c> if the ObjID was removed, otherwise <c>false</c>.</returns>
        public bool Remove(ObjID obj)
        {
            // Removing lets the same object be edited again later in the transaction; false means
            // it was not marked.
            return ((System.Collections.Generic.HashSet<ObjID>)Environment.TransactionCache[Key]).Remove(obj);
        }
    }
}
