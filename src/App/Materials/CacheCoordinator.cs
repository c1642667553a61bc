/*
 * Bundles one size configuration, one disk cache and one memory cache so they can be bound
 * together. The constructor throws ArgumentNullException if any of the three is null, and replaces
 * the field's default configuration.
 */
using System;

namespace App.Materials
{
    internal class CacheCoordinator
    {
        internal readonly Valsafen.DownloadingCacheConfig Config = new Valsafen.DownloadingCacheConfig();
        internal Valsafen.MemoryCache Memory;

        internal Valsafen.DownloadingCacheDiskCache Disk;

        internal CacheCoordinator(Valsafen.DownloadingCacheConfig config, Valsafen.DownloadingCacheDiskCache diskCache, Valsafen.MemoryCache memoryCache)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
            Disk = diskCache ?? throw new ArgumentNullException(nameof(diskCache));
            Memory = memoryCache ?? throw new ArgumentNullException(nameof(memoryCache));
        }

        /// <summary>
        /// Per-key record used by MemoryCache: RefCount rises on each insert or retrieve of the key
        /// and falls each time eviction dequeues one of its queued accesses.
        /// </summary>
        internal class CacheEntry
        {
            public byte[] Data;
            public bool IsPinned;
            public int RefCount;
            public string Key;
        }
    }
}
