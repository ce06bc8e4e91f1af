using CyviRel.ComplianceKit.AdvancedNotifications.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.ComplianceKit.AdvancedNotifications
{
    /// <summary>
    /// Holds one cache instance and swaps it for a refreshed one. Patches arriving while a load
    /// runs are both applied to the current cache and queued for replay on the new one, so no
    /// change is lost across the swap.
    /// </summary>
    public class CacheLoader<TCache, TPatch>
        where TCache : class, IPatchableCache<TPatch>
    {
        private readonly object lockObj = new object();

        // An active task refers to the task that anyone can wait for, either the initialization task at first and then
        // the refreshing task during refreshing. At the moment a cache becomes initialized the active task is converted
        // to a completed init task. For some time however the active task still points to the old cache that the task
        // resulted in, i.e. it can be considered "stale" during this time. A stale cache is presumed to be safe to use
        // but isn't as up-to-date as it could be. When the next cache
        // becomes available the active task is overwritten automatically.
        private Task<TCache> activeTask = null;

        // The task for loading or refreshing a cache. The task is assigned during init or refreshing and nulled once
        // the task is complete. Remebering to set it to null is crucial because it otherwise tells that initialization
        // is still running forever, which can cause deadlocks.
        private Task<TCache> loadingTask = null;

        // If a cache is loading or refreshing all patches are queued and applied on the cache once it's complete.
        // This way all changes introduced after completing load is loaded into the new cache, on top of the
        // changes during loading (e.g. load starts, changes happen, and finally load ends).
        private Queue<TPatch> patchQueue = null;

        public bool IsInitializing() => activeTask != null && !activeTask.IsCompleted;
        public bool IsInitialized() => activeTask != null && activeTask.IsCompleted;
        public bool IsRefreshing() => activeTask != null && activeTask.IsCompleted && loadingTask != null;

        public Task<TCache> GetCacheAsync()
        {
            lock (lockObj)
            {
                if (activeTask == null) throw new InvalidOperationException("The " + typeof(TCache).Name + " has not started initializing.");
                return activeTask;
            }
        }

        public Task<TCache> GetRefreshedCacheAsync()
        {
            lock (lockObj)
            {
                if (loadingTask != null) return loadingTask;
                if (activeTask != null) return activeTask;
                throw new InvalidOperationException("The " + typeof(TCache).Name + " has not started initializing.");
            }
        }

        public TCache WaitForCache(int millisecondsTimeout = Timeout.Infinite, System.Threading.CancellationToken cancellationToken = default)
        {
            try
            {
                var task = GetCacheAsync();
                // Wait throws OperationCanceledException on cancellation, and that is not
                // rewrapped. Only a timeout becomes the "not ready" error.
                if (!task.Wait(millisecondsTimeout, cancellationToken)) throw new TimeoutException();
                return task.Result;
            }
            catch (TimeoutException)
            {
                throw new Exception("The " + typeof(TCache).Name + " is not ready.");
            }
        }

        public void SetInitializing(Task<TCache> initTask)
        {
            if (initTask == null) throw new ArgumentNullException(nameof(initTask));
            lock (lockObj)
            {
                if (IsInitialized()) throw new InvalidOperationException("The cache is already initialized.");
                if (IsInitializing()) throw new InvalidOperationException("The cache is already initializing.");
                // The continuation, not the raw init task, becomes the waitable task. Waiters
                // therefore see the cache only after queued patches are replayed and the loading
                // state is cleared.
                loadingTask = initTask.ContinueWith(OnTaskCompleted);
                patchQueue = new Queue<TPatch>();
                // activeTask stays incomplete until the continuation runs, so IsInitializing is
                // true for the whole load.
                activeTask = loadingTask;
            }
        }

        public void SetRefreshing(Task<TCache> refreshTask)
        {
            if (refreshTask == null) throw new ArgumentNullException(nameof(refreshTask));
            lock (lockObj)
            {
                if (!IsInitialized()) throw new InvalidOperationException("The cache isn't initialized yet.");
                if (loadingTask != null) throw new InvalidOperationException("Cache is already refreshing.");
                // activeTask is left pointing at the old completed cache. Readers keep using it
                // until OnTaskCompleted replaces it.
                loadingTask = refreshTask.ContinueWith(OnTaskCompleted);
                patchQueue = new Queue<TPatch>();
            }
        }

        public void Patch(TPatch patch)
        {
            if (patch == null) throw new ArgumentNullException(nameof(patch));
            lock (lockObj)
            {
                if (activeTask == null) throw new InvalidOperationException("The cache hasn't started initializing yet.");
                // A queue exists only while a load or refresh runs. Outside that time, patches go
                // straight to the active cache.
                if (patchQueue != null) patchQueue.Enqueue(patch);
                // During a refresh the old cache also receives the patch, so it keeps up while it
                // is still being served. During the first load the task is not RanToCompletion, so
                // the patch is only queued.
                if (activeTask != null && activeTask.Status == TaskStatus.RanToCompletion) activeTask.Result.Update(patch);
            }
        }

        /// <summary>
        /// Runs under the same lock as Patch, so no patch can slip between draining the queue and
        /// clearing it.
        /// </summary>
        private TCache OnTaskCompleted(Task<TCache> task)
        {
            lock (lockObj)
            {
                TCache cache = null;
                bool replayed = false;
                try
                {
                    // If the load failed or was cancelled, Result throws here. The finally block
                    // still clears loadingTask and patchQueue, so a later SetRefreshing is not
                    // blocked forever.
                    cache = task.Result;
                    while (patchQueue.Count > 0) cache.Update(patchQueue.Dequeue());
                    replayed = true;
                    return cache;
                }
                finally
                {
                    // On success this becomes an already completed task whose result is the
                    // patched cache. On a failed first load the active task ends faulted, and later
                    // waiters see the exception. A failed refresh keeps the old cache.
                    if (replayed) activeTask = Task.FromResult(cache);
                    loadingTask = null;
                    patchQueue = null;
                }
            }
        }
    }
}
