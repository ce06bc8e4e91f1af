/*
 * Memoizes training objects built from vault object versions, grouped by object type ID and then
 * by ObjVerEx, so repeated lookups return the same instance. The static Create methods start a new
 * cache around a root object. Every object created through the cache gets a reference to the cache
 * that made it. A cache is bound to one configuration: a lookup that finds an object with a
 * different Conf throws.
 */
using CyviRel.VAF.Common;
using System.Collections.Concurrent;
using System.Threading;
using System;
using System.Linq;

namespace CyviRel.ComplianceKit.Training
{
    public class TrainingObjectCache
    {
        public static ITrainingObject Create(TrainingConfiguration conf, ObjVerEx objVerEx)
        {
            TrainingObjectCache cache = new TrainingObjectCache();
            ITrainingObject obj = TrainingObjectFactory.Create(conf, objVerEx);
            // A null from the factory is returned without creating a cache entry.
            if (obj is null)
            {
                return obj;
            }
            obj.Cache = cache;
            // Seeds the type's inner map with the root object, so a later GetTrainingObject for
            // the same ObjVerEx returns this instance rather than building another.
            cache.objsByObjTypeId[objVerEx.Type] = new ConcurrentDictionary<ObjVerEx, ITrainingObject>();
            cache.objsByObjTypeId[objVerEx.Type][objVerEx] = obj;
            return obj;
        }

        public static T Create<T>(TrainingConfiguration conf, ObjVerEx objVerEx) where T : ITrainingObject
        {
            TrainingObjectCache cache = new TrainingObjectCache();
            T obj = cache.GetTrainingObject<T>(conf, objVerEx);
            if (obj is null)
            {
                return obj;
            }
            obj.Cache = cache;
            return obj;
        }

        /// <summary>
        ///     Gets a training object and caches it. If it already exists in the cache, the previously stored object is retrieved.
        /// </summary>
        public T GetTrainingObject<T>(TrainingConfiguration conf, ObjVerEx objVerEx) where T : ITrainingObject
        {
            Interlocked.Increment(ref this.retrievals);
            ConcurrentDictionary<ObjVerEx, ITrainingObject> map = objsByObjTypeId.GetOrAdd(objVerEx.Type, i =>
            {
                return new ConcurrentDictionary<ObjVerEx, ITrainingObject>();
            });
            ITrainingObject obj;
            if (!map.TryGetValue(objVerEx, out obj))
            {
                T p = TrainingObjectFactory.Create<T>(conf, objVerEx);
                // A null result is not cached, so the next lookup for this ObjVerEx calls the
                // factory again.
                if (p is null)
                {
                    return p;
                }
                p.Cache = this;
                // GetOrAdd settles races: if another thread stored an object first, that one is
                // returned, p is discarded, and only the stored instance is counted as created.
                obj = map.GetOrAdd(objVerEx, p);
                if (ReferenceEquals(obj, p))
                {
                    Interlocked.Increment(ref this.created);
                }
            }
            // Conf is compared by reference on hits and misses alike, so an equal but distinct
            // configuration object also throws.
            if (!ReferenceEquals(obj.Conf, conf))
            {
                throw new InvalidOperationException("Cache holds objects from multiple configurations.");
            }
            // The cast throws if the object cached for this ObjVerEx was created as a type
            // incompatible with T.
            return (T)obj;
        }

        private ConcurrentDictionary<int, ConcurrentDictionary<ObjVerEx, ITrainingObject>> objsByObjTypeId = new ConcurrentDictionary<int, ConcurrentDictionary<ObjVerEx, ITrainingObject>>();
        /// <summary>
        /// These counters are changed only through Interlocked, so concurrent lookups do not lose
        /// increments.
        /// </summary>
        private int retrievals = 0;
        private int created = 0;
    }
}
