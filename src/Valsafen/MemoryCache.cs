/*
 * Keeps byte arrays in memory under a byte budget from the shared config and evicts them in order
 * of access. Every insert and retrieve enqueues the key and raises the entry's RefCount. Eviction
 * dequeues the oldest access and decrements that count, removing an entry only when the count
 * reaches zero and reporting it to onEvicted first. A key accessed many times therefore needs as
 * many dequeues before it leaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Materials;

namespace Valsafen
{
    public class MemoryCache
    {
        private Dictionary<string, CacheCoordinator.CacheEntry> entries = new Dictionary<string, CacheCoordinator.CacheEntry>();
        private Queue<string> accessQueue = new Queue<string>();
        private long totalBytes = 0;

        private readonly Action<CacheCoordinator.CacheEntry> onEvicted;
        private readonly DownloadingCacheConfig config;

        internal MemoryCache(DownloadingCacheConfig config, Action<CacheCoordinator.CacheEntry> onEvicted = null)
        {
            this.config = config;
            this.onEvicted = onEvicted;
        }

        internal void Insert(string key, byte[] data, bool isPinned)
        {
            // An array larger than the whole budget is ignored: nothing is stored or counted.
            if (data.Length > config.MaxMemoryCacheSize)
                return;

            if (entries.TryGetValue(key, out var entry))
            {
                // A same-length array keeps the stored one; only a different length replaces the
                // data and adjusts totalBytes. isPinned is applied only to new entries.
                if (entry.Data.Length != data.Length)
                {
                    totalBytes -= entry.Data.Length;
                    entry.Data = data;
                    totalBytes += entry.Data.Length;
                }

                entry.RefCount++;
            }
            else
            {
                entry = new CacheCoordinator.CacheEntry() { Key = key, Data = data, RefCount = 1, IsPinned = isPinned };
                entries.Add(key, entry);
                totalBytes += data.Length;
            }

            accessQueue.Enqueue(key);

            this.Evict();
        }

        internal bool Contains(string key) => entries.ContainsKey(key);

        internal byte[] Retrieve(string key)
        {
            if (entries.TryGetValue(key, out var entry))
            {
                accessQueue.Enqueue(key);
                entry.RefCount++;

                return entry.Data;
            }

            return null;
        }

        internal void Evict()
        {
            // Example: budget 10, insert A (6 bytes) then B (6 bytes) gives a total of 12;
            // dequeuing A drops its count from 1 to 0, so A is evicted and the total is 6. Had A
            // been retrieved once before B was inserted, A's count would be 2, and both of A's
            // queued accesses would be dequeued before A is removed.
            while (totalBytes > config.MaxMemoryCacheSize && accessQueue.Count > 0)
            {
                string key = accessQueue.Dequeue();
                if (entries.TryGetValue(key, out var entry))
                {
                    entry.RefCount--;
                    if (entry.RefCount <= 0)
                    {
                        onEvicted?.Invoke(entry);
                        totalBytes -= entry.Data.Length;
                        entries.Remove(key);
                    }
                }
            }
        }

        internal long GetTotalBytes() => totalBytes;

        /// <summary>
        /// Recomputes the sum from the entries, separately from the running totalBytes.
        /// </summary>
        internal long CalculateTotalBytes() => entries.Sum(pair => pair.Value.Data.Length);
    }
}
