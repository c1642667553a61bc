/*
 * Exposes the download cache as static delegates, so callers need no instance. The static
 * constructor builds one configuration, a disk cache under persistentDataPath, and a memory cache
 * that passes its evicted entries to the disk cache. Bind then points every delegate at that set.
 * Reinitialize rebinds the delegates to this default set after Bind has been called with another
 * coordinator.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using App.Materials;
using TimeProviders;

namespace Valsafen
{
    public static class DownloadingCache
    {
        private static readonly CacheCoordinator DefaultCoordinator;

        public static Func<long> MaxMemoryCacheSize;
        public static Func<long> MaxDiskCacheSize;
        public static Func<long> MaxDiskChunkSize;

        public static Func<string, bool> MemoryContains;
        public static Func<string, byte[]> MemoryRetrieve;
        public static Action<string, byte[], bool> MemoryInsert;
        public static Func<string, bool> DiskContains;
        public static Func<string, CancellationToken, Task<Dictionary<string, byte[]>>> DiskRetrieve;
        public static Func<string, string> GetDiskFileName;
        public static Action<int, bool, int> InitDiskCache;
        public static Action ClearDiskCache;
        public static Action CheckAndWriteMeta;

        static DownloadingCache()
        {
            IDateTimeProvider dateTimeProvider = new SystemDateTimeProvider();
            DownloadingCacheConfig config = new DownloadingCacheConfig();
            // On WebGL only the disk limit is set. The memory and chunk limits stay at their
            // default of 0, so MemoryCache.Insert drops any non-empty array because its length
            // exceeds 0.
            if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WebGLPlayer)
            {
                config.MaxDiskCacheSize = 0;
            }
            else
            {
                // 50 * 1024 * 1024 = 52,428,800 bytes; the chunk and disk limits work out to
                // 4,194,304 and 536,870,912. The products fit in int and widen to long.
                config.MaxMemoryCacheSize = 50 * 1024 * 1024;
                config.MaxDiskChunkSize = 4 * 1024 * 1024;
                config.MaxDiskCacheSize = 512 * 1024 * 1024;
            }
            DownloadingCacheDiskCache diskCache = new DownloadingCacheDiskCache(System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, "Caches", "DLCache") + System.IO.Path.DirectorySeparatorChar, dateTimeProvider, config);
            // The same config object is handed to the disk cache, the memory cache and the
            // coordinator, so all of them see the same limits.
            MemoryCache memoryCache = new MemoryCache(config, diskCache.OnEvictedFromMemory);
            DefaultCoordinator = new CacheCoordinator(config, diskCache, memoryCache);
            Bind(DefaultCoordinator);
        }

        internal static void Bind(CacheCoordinator coordinator)
        {
            // Unlike the method-group delegates below, these lambdas read the config's fields on
            // each call, so a limit changed later shows up through the getters.
            MaxMemoryCacheSize = () => coordinator.Config.MaxMemoryCacheSize;
            MaxDiskCacheSize = () => coordinator.Config.MaxDiskCacheSize;
            MaxDiskChunkSize = () => coordinator.Config.MaxDiskChunkSize;
            MemoryContains = coordinator.Memory.Contains;
            MemoryRetrieve = coordinator.Memory.Retrieve;
            MemoryInsert = coordinator.Memory.Insert;
            DiskContains = coordinator.Disk.DiskContains;
            DiskRetrieve = coordinator.Disk.DiskRetrieve;
            GetDiskFileName = coordinator.Disk.GetDiskFileName;
            InitDiskCache = coordinator.Disk.InitDiskCache;
            ClearDiskCache = coordinator.Disk.ClearDiskCache;
            CheckAndWriteMeta = coordinator.Disk.CheckAndWriteMeta;
        }

        internal static void Reinitialize()
        {
            Bind(DefaultCoordinator);
        }
    }
}
