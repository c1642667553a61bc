/*
 * Keeps byte arrays evicted from a memory cache in a folder on disk, packing several entries into
 * one disk file and tracking where each entry sits. OnEvictedFromMemory adds data to an in-memory
 * buffer, and once the buffer reaches the configured chunk size it hands a snapshot to
 * WriteLocalDiskCacheAsync on a background task. That write records the new disk file in the
 * lookup maps, then starts either eviction or an index save. DiskRetrieve reads a whole disk file
 * back and slices it into its entries. Eviction and index saving share one semaphore, and
 * InitDiskCache must run before anything is written, since it sets the size limits and the enabled
 * flag.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Materials;
using UnityEngine;
using UnityEngine.Pool;

namespace Valsafen
{
    /// <summary>
    /// Lookups run from an entry key, hashed by GetEncodedFileName, through _diskCacheIndex to a
    /// disk file name, and then through _diskFileMap to that file's ordered records.
    /// </summary>
    public class DownloadingCacheDiskCache : IDisposable
    {
        /// <summary>
        /// Lets a second eviction request return at once instead of queueing behind the one already
        /// running.
        /// </summary>
        private volatile bool _isCleaningInProgress = false;
        /// <summary>
        /// Guards _diskBuffer and _diskBufferRecords together, so the bytes and their records are
        /// always appended and cleared as a pair.
        /// </summary>
        private readonly SemaphoreSlim _diskBufferLock = new(1, 1);

        private const int BufferSize = 20 * 1024 * 1024; // 20MB

        private readonly string _cacheFolder;
        private readonly DownloadingCacheConfig _cacheConfig;
        private readonly IDateTimeProvider _dateTime;
        private readonly DiskCacheIndex _indexFile;
        /// <summary>
        /// Set before any setup work, so a failed setup is not retried by a later call.
        /// </summary>
        private volatile bool _initialized;
        /// <summary>
        /// One-shot flag for CheckAndWriteMeta; it stays set even when the disk cache is disabled.
        /// </summary>
        private bool _isMetaWriteStarted;
        private bool _isDiskCacheEnabled;
        private readonly SemaphoreSlim _diskCacheCleanupSemaphore = new(1, 1);

        private long _diskCacheSize;
        private long _diskFileCount; // tells apart the names of chunks written within one clock tick

        private readonly ConcurrentDictionary<string, string>
            _diskCacheIndex = new(); // cached file name, disk file name

        private readonly ConcurrentDictionary<string, List<ChunkInfo>> _diskFileMap = new(); // disk file name, cache records
        /// <summary>
        /// Holds one count per queue entry for the file: 1 when it is written or loaded, plus 1 for
        /// each DiskRetrieve. Eviction subtracts 1 per dequeue and deletes the file only when the
        /// count reaches 0.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _diskFileRef = new(); // disk file name, count
        private readonly ConcurrentQueue<string> _diskFileNameQueue = new(); // disk file name queue

        /// <summary>
        /// Serialises changes to the lookup maps and the size counter in ClearDiskCache,
        /// WriteLocalDiskCacheAsync and LoadCacheFromDisk, and guards the reads in DiskContains and
        /// GetDiskFileName.
        /// </summary>
        object _lock = new object();

        /// <summary>
        /// The list order of these records matches the order of their bytes inside the disk file,
        /// and DiskRetrieve relies on that order to find each slice.
        /// </summary>
        [Serializable]
        internal class ChunkInfo
        {
            /// <summary>
            /// The entry's original key, not its hashed form.
            /// </summary>
            public string fileName;
            /// <summary>
            /// Byte count of this entry's slice in the disk file. Eviction also subtracts it from
            /// _diskCacheSize.
            /// </summary>
            public int length;
        }

        // These lists are used for generating the disk cache file
        private readonly List<byte> _diskBuffer = new(); // when count exceeds buffer, write to disk
        /// <summary>
        /// Entries waiting here are not yet in _diskCacheIndex, so DiskContains reports false for
        /// them until their batch is written.
        /// </summary>
        private readonly List<ChunkInfo> _diskBufferRecords = new(); // when count exceeds buffer, write to disk

        // Used to generate the file name
        private readonly SHA1CryptoServiceProvider _sha =
            new(); // converts disk file name into a low probability duplicate string

        /********** Memory Stream Pool **********/
        private readonly ObjectPool<MemoryStream> _memoryStreamPool =
            new(
                () => new MemoryStream(),
                (s) => s.SetLength(0),
                (s) => s.SetLength(0),
                (s) => s.Dispose(),
                true,
                4,
                10);

        /********** Processing Methods **********/
        public DownloadingCacheDiskCache(string cacheFolder, IDateTimeProvider dateTimeProvider,
            DownloadingCacheConfig cacheConfig)
        {
            // All three arguments are required; a null throws right away instead of failing later
            // inside a cache operation.
            _cacheFolder = cacheFolder ?? throw new ArgumentNullException(nameof(cacheFolder));
            _dateTime = dateTimeProvider ?? throw new ArgumentNullException(nameof(dateTimeProvider));
            _cacheConfig = cacheConfig ?? throw new ArgumentNullException(nameof(cacheConfig));
            // Index persistence uses the same folder and clock as the data files.
            _indexFile = new DiskCacheIndex(_cacheFolder, _dateTime);
        }

        /// <summary>
        /// Only the first call does anything. Sizes are given in MB and stored in bytes, so 64
        /// becomes 64 * 1024 * 1024 = 67,108,864. The 1024L makes the multiplication long, so
        /// values above 2047 MB do not overflow int.
        /// </summary>
        public virtual void InitDiskCache(int memoryCacheSizeInMB, bool enableDiskCache, int diskCacheSizeInMB)
        {
            if (_initialized)
                return;
            _initialized = true;

            try
            {
                // When WebGL target is set, then max memory cache size is set to 0.
                if (Application.platform == RuntimePlatform.WebGLPlayer)
                {
                    _cacheConfig.MaxMemoryCacheSize = 0;
                }
                else
                {
                    _cacheConfig.MaxMemoryCacheSize = memoryCacheSizeInMB * 1024L * 1024;
                }

                // Stored before the early return, so a disabled cache still makes ClearDiskCache,
                // DiskContains and the metadata save do nothing.
                _isDiskCacheEnabled = enableDiskCache;

                if (!enableDiskCache)
                    return;

                _cacheConfig.MaxDiskCacheSize = diskCacheSizeInMB * 1024L * 1024;

                // A freshly created folder has no index or data files, so loading and the
                // dangling-file sweep are skipped.
                if (!Directory.Exists(_cacheFolder))
                {
                    Directory.CreateDirectory(_cacheFolder);
                    return;
                }

                try
                {
                    LoadCacheFromDisk();
                }
                catch (Exception)
                {
                    // A corrupt or unreadable index wipes the whole folder, because the data files
                    // cannot be sliced without their records.
                    ClearDiskCache();
                    return;
                }

                // remove the garbages
                CleanUpDanglingFiles();
            }
            catch (Exception)
            {
                ClearDiskCache();
            }
        }

        /// <summary>
        /// Runs only after the index has loaded, because "dangling" means a file that is neither
        /// the index file nor a key of _diskFileMap.
        /// </summary>
        private void CleanUpDanglingFiles()
        {
            var danglingFilePaths = new List<string>();
            foreach (var filePath in Directory.EnumerateFiles(_cacheFolder))
            {
                var fileName = Path.GetFileName(filePath);
                if (!string.IsNullOrEmpty(fileName) && _indexFile.IsNotIndexFile(fileName) && !_diskFileMap.ContainsKey(fileName))
                    danglingFilePaths.Add(filePath);
            }

            foreach (var filePath in danglingFilePaths)
            {
                try
                {
                    // Each failed delete is skipped, so one locked file does not stop the rest of
                    // the sweep.
                    File.Delete(filePath);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Deletes every file in the folder, including the index file, then empties all lookup
        /// state and any batch still waiting in the buffer.
        /// </summary>
        public virtual void ClearDiskCache()
        {
            if (!_isDiskCacheEnabled)
                return;

            lock (_lock)
            {
                foreach (var filePath in Directory.EnumerateFiles(_cacheFolder))
                {
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch (Exception)
                    {
                    }
                }

                _diskCacheIndex.Clear();
                _diskFileMap.Clear();
                _diskFileRef.Clear();
                _diskFileNameQueue.Clear();
                // _diskFileCount is not reset, so disk file names written after a clear stay
                // distinct from earlier ones.
                _diskCacheSize = 0;

                lock (_diskBufferLock)
                {
                    _diskBuffer.Clear();
                    _diskBufferRecords.Clear();
                }
            }
        }

        /// <summary>
        /// Only pinned entries are persisted. An entry already on disk is skipped, and so is a key
        /// already waiting in the buffer.
        /// </summary>
        internal virtual void OnEvictedFromMemory(CacheCoordinator.CacheEntry entry)
        {
            if (!entry.IsPinned || !_isDiskCacheEnabled) // only write file which is downloaded successfully
                return;

            var encodedFileName = GetEncodedFileName(entry.Key);
            if (_diskCacheIndex.ContainsKey(encodedFileName)) // the cache has existed
                return;

            var chunkRecord = new ChunkInfo
                { fileName = entry.Key, length = entry.Data.Length };

            // merge the current request data with the cached request data and keep the maximum buffer size is _cacheConfig.MaxDiskChunkSize
            var needWriteBytes = false;

            byte[]? writeBytes = null;
            ChunkInfo[]? writeCacheRecords = null;
            lock (_diskBufferLock)
            {
                // Dedupes by the original key within the batch that has not yet been written.
                if (!_diskBufferRecords.Any(item => item.fileName == chunkRecord.fileName))
                {
                    _diskBufferRecords.Add(chunkRecord);
                    _diskBuffer.AddRange(entry.Data);
                    // The batch is flushed once it reaches the threshold, so one file may exceed
                    // MaxDiskChunkSize by up to one entry. For example, a threshold of 1000 bytes
                    // with 900 bytes buffered and a 300-byte entry gives a 1200-byte file.
                    if (_diskBuffer.Count >= _cacheConfig.MaxDiskChunkSize)
                    {
                        needWriteBytes = true;

                        // The bytes and records are copied and the buffer is cleared while the
                        // lock is held, so the background write works on a private snapshot while
                        // new entries start a fresh batch.
                        writeBytes = _diskBuffer.ToArray();
                        writeCacheRecords = _diskBufferRecords.ToArray();

                        _diskBuffer.Clear();
                        _diskBufferRecords.Clear();
                    }
                }
            }
            if (needWriteBytes && writeBytes != null && writeCacheRecords != null)
            {
                var bytesToWrite = writeBytes;
                var recordsToWrite = writeCacheRecords;
                RunAsync(async () =>
                {
                    try
                    {
                        await WriteLocalDiskCacheAsync(bytesToWrite, recordsToWrite);
                    }
                    catch (Exception)
                    {
                        // On a failed write, every key in the batch is removed from the index so
                        // that no lookup points at a file that may not exist.
                        foreach (var cacheRecord in recordsToWrite)
                        {
                            if (cacheRecord != null && !string.IsNullOrEmpty(cacheRecord.fileName))
                                _diskCacheIndex.TryRemove(GetEncodedFileName(cacheRecord.fileName), out _);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Each read counts as a use. It raises the file's reference count and queues the name
        /// again, so a recently read file survives more eviction passes than an unread one.
        /// </summary>
        public virtual async Task<Dictionary<string, byte[]>> DiskRetrieve(string diskFileName, CancellationToken ct)
        {
            _diskFileRef.AddOrUpdate(diskFileName, 1, (_, count) => count + 1);
            _diskFileNameQueue.Enqueue(diskFileName);
            var cachedFilePath = GetLocalFilePath(diskFileName);
            var results = new Dictionary<string, byte[]>();

            if (!File.Exists(cachedFilePath))
            {
                // A missing file gives an empty dictionary, not an exception. The use recorded
                // above still stands.
                return results; // not existed in local disk
            }

            // Standard .NET file stream retrieve
            MemoryStream? memoryStream = null;
            try
            {
                memoryStream = _memoryStreamPool.Get();

                await using (var stream = new FileStream(cachedFilePath, FileMode.Open,
                    FileAccess.Read, FileShare.Read, BufferSize, true))
                {
                    // Initialize Memory Stream
                    if (stream.Length > int.MaxValue)
                        throw new InvalidOperationException($"Stream is too long: {stream.Length}");
                    // Sizing the capacity to the file length makes GetBuffer below return an array
                    // that holds just the file's bytes.
                    memoryStream.Capacity = (int)stream.Length;

                    // Copy Content
                    await stream.CopyToAsync(memoryStream, BufferSize, ct);
                }

                // If the file was evicted from the map after the existence check, this indexer
                // throws KeyNotFoundException. The generic catch below turns that into a logged
                // error and an empty result.
                var cacheRecords = _diskFileMap[diskFileName];
                var dataBytes = memoryStream.GetBuffer();

                var offset = 0;
                // The slices follow one another in record order. With records of 100 and 50 bytes,
                // the first entry gets bytes [0,100) and the second gets [100,150).
                foreach (var cacheRecord in cacheRecords)
                {
                    var data = new ReadOnlySpan<byte>(dataBytes,
                        offset, cacheRecord.length).ToArray();
                    results.Add(cacheRecord.fileName, data);
                    offset += cacheRecord.length;
                }
                return results;
            }
            catch (OperationCanceledException)
            {
                // Cancellation reaches the caller, while every other failure is logged and returns
                // whatever was collected before it.
                throw;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"DiskCache DiskRetrieve: Error retrieving file {cachedFilePath}: {ex}");
                return results;
            }
            finally
            {
                // The stream goes back to the pool in every case, and the pool's release action
                // empties it.
                if (memoryStream != null)
                    _memoryStreamPool.Release(memoryStream);
            }
        }

        /// <summary>
        /// Writes one batch as a new disk file and then registers it. The index maps are updated
        /// only after the bytes are on disk.
        /// </summary>
        async Task WriteLocalDiskCacheAsync(byte[] data, ChunkInfo[] cacheRecords)
        {
            // The clock tick joined with the counter, for example "638000000000000000-7", is
            // hashed into the disk file name.
            var diskFileName = GetEncodedFileName(_dateTime.Now.Ticks + "-" + Interlocked.Increment(ref _diskFileCount));
            string cachedFilePath = GetLocalFilePath(diskFileName); // This is the full path

            // A batch larger than the whole disk budget is dropped without error, and its keys
            // never enter the index.
            if (data.Length > _cacheConfig.MaxDiskCacheSize)
            {
                return;
            }

            // Standard .NET file stream write
            try
            {
                await using (var stream = new FileStream(cachedFilePath, FileMode.Create,
                    FileAccess.Write, FileShare.None, BufferSize, true))
                {
                    await stream.WriteAsync(data, 0, data.Length);
                }
            }
            catch (IOException)
            {
                // A partially written file is removed before rethrowing, so the caller's handler
                // can undo the batch's index entries.
                try
                {
                    File.Delete(cachedFilePath);
                }
                catch
                {
                }

                throw;
            }

            lock (_lock)
            {
                foreach (var cacheRecord in cacheRecords)
                {
                    // A key that already points at an earlier disk file keeps that mapping; only
                    // new keys point at this file.
                    if (!_diskCacheIndex.ContainsKey(GetEncodedFileName(cacheRecord.fileName)))
                        _diskCacheIndex.TryAdd(GetEncodedFileName(cacheRecord.fileName), diskFileName);
                }
                _diskFileMap.TryAdd(diskFileName, cacheRecords.ToList());
                _diskFileRef.TryAdd(diskFileName, 1);
                _diskFileNameQueue.Enqueue(diskFileName);
                Interlocked.Add(ref _diskCacheSize, data.Length);

                // Eviction and the index save are alternatives. When the size goes over the limit,
                // only eviction starts after this write.
                if (_diskCacheSize > _cacheConfig.MaxDiskCacheSize) // need to clean up
                {
                    RunAsync(EvictLeastRecentlyUsedFiles);
                }
                else if (_indexFile.IsStale()) // only save incremental cache index file
                {
                    RunAsync(CheckAndWriteMetaDataFile);
                }
            }
        }

        /// <summary>
        /// Every loaded disk file starts with reference count 1 and one queue entry, in the map's
        /// key order, so loaded files are the first candidates for eviction.
        /// </summary>
        private void LoadCacheFromDisk()
        {
            lock (_lock)
            {
                try
                {
                    _indexFile.Load(_diskFileMap, _diskCacheIndex, out long diskCacheSize);
                    _diskCacheSize = diskCacheSize;
                    foreach (var key in _diskFileMap.Keys)
                    {
                        _diskFileRef.TryAdd(key, 1);
                        _diskFileNameQueue.Enqueue(key);
                    }
                }
                catch (Exception)
                {
                    // This clear runs while _lock is held, and ClearDiskCache takes the same lock
                    // again, which a Monitor allows on the same thread.
                    ClearDiskCache(); // Clear if loading fails
                }
            }
        }

        /// <summary>
        /// Dequeues names from the oldest first until the size is within the limit or the queue is
        /// empty. Each dequeue uses up one reference. For example, a file written once and read
        /// twice has count 3 and three queue entries, so it is deleted at its third dequeue.
        /// </summary>
        async Task EvictLeastRecentlyUsedFiles()
        {
            if (_isCleaningInProgress)
                return;
            _isCleaningInProgress = true;

            await _diskCacheCleanupSemaphore.WaitAsync();

            try
            {
                while (_diskCacheSize > _cacheConfig.MaxDiskCacheSize &&
                      _diskFileNameQueue.TryDequeue(out var diskFileName))
                {
                    // A name that is no longer in _diskFileRef has already been removed, so its
                    // leftover queue entries are skipped. A count still above zero after the
                    // decrement means a later queue entry exists for this file.
                    if (!_diskFileRef.ContainsKey(diskFileName)
                        || _diskFileRef.AddOrUpdate(diskFileName, 0, (_, count) => count - 1) > 0)
                        continue;
                    {
                        if (!_diskFileMap.TryGetValue(diskFileName, out var allRecords))
                            continue;

                        foreach (var cacheRecord in allRecords)
                        {
                            // The size drops by the sum of the record lengths, which matches the
                            // byte count added when the file was written.
                            Interlocked.Add(ref _diskCacheSize, -cacheRecord.length);
                            _diskCacheIndex.TryRemove(GetEncodedFileName(cacheRecord.fileName), out _);
                        }

                        // The file's map and count entries are dropped before the delete, so
                        // lookups stop resolving to it even if the delete fails.
                        _diskFileMap.TryRemove(diskFileName, out _);
                        _diskFileRef.TryRemove(diskFileName, out _);
                        var removeFilePath = GetLocalFilePath(diskFileName);

                        try
                        {
                            if (File.Exists(removeFilePath)) // incase that it was cleared by users
                            {
                                await Task.Run(() =>
                                {
                                    File.Delete(removeFilePath);
                                });
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            finally
            {
                // Both the flag and the semaphore are released here, so a failed pass does not
                // block later eviction or index saves.
                _isCleaningInProgress = false;
                _diskCacheCleanupSemaphore.Release();
            }
        }

        /// <summary>
        /// Takes the same semaphore as eviction, so an index save never runs while files are being
        /// removed.
        /// </summary>
        async Task CheckAndWriteMetaDataFile()
        {
            if (!_isDiskCacheEnabled) // local disk cache is not enabled, so we don't need to write this info.
            {
                return;
            }

            // semaphore(throttle) to avoid multiple writes
            await _diskCacheCleanupSemaphore.WaitAsync();

            try
            {
                await _indexFile.SaveAsync(_diskFileMap, _diskCacheIndex);
            }
            finally
            {
                _diskCacheCleanupSemaphore.Release();
            }
        }

        /// <summary>
        /// Only the first call has any effect, whether or not the disk cache is enabled.
        /// </summary>
        public virtual void CheckAndWriteMeta()
        {
            if (_isMetaWriteStarted)
                return;
            _isMetaWriteStarted = true;

            if (!_isDiskCacheEnabled)
                return;

            RunAsync(CheckAndWriteMetaDataFile);
        }

        /// <summary>
        /// True only when the key maps to a disk file and that file is still in _diskFileMap, which
        /// leaves out entries whose file is being evicted.
        /// </summary>
        public virtual bool DiskContains(string fileName)
        {
            lock (_lock)
            {
                if (!_isDiskCacheEnabled)
                    return false;

                var encodedFileName = GetEncodedFileName(fileName);
                return _diskCacheIndex.TryGetValue(encodedFileName, out var diskFileName) && _diskFileMap.ContainsKey(diskFileName);
            }
        }
        /// <summary>
        /// Unlike DiskContains, this ignores the enabled flag and _diskFileMap. It returns null for
        /// an unknown key despite the non-nullable return type.
        /// </summary>
        public virtual string GetDiskFileName(string fileName)
        {
            lock (_lock)
            {
                var encodedFileName = GetEncodedFileName(fileName);
                if (_diskCacheIndex.TryGetValue(encodedFileName, out var value))
                    return value;

                return null!;
            }
        }

        /********** Auxiliary Methods **********/
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void RunAsync(Func<Task> task)
        {
            // Fire-and-forget: every exception from the task is swallowed, so callers never see
            // whether the background work succeeded.
            Task.Run(async () =>
            {
                try
                {
                    await task();
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Hashes the key with SHA-1 and Base64-encodes the 20-byte result into 28 characters,
        /// replacing '/' with '_'. Encoding.Default varies by runtime, so the same key can hash
        /// differently on a different platform.
        /// </summary>
        public virtual string GetEncodedFileName(string url)
        {
            var bytes = Encoding.Default.GetBytes(url);
            // The shared hash instance is not safe for concurrent ComputeHash calls, so all
            // callers take turns on it.
            lock (_sha)
                return Convert.ToBase64String(_sha.ComputeHash(bytes)).Replace('/', '_'); // replace / with _ in case disk cache doesn't handle / properly. actually url's name has been already encoded
        }

        private string GetLocalFilePath(string fileName)
        {
            // The name is appended straight onto the folder string, with no separator added.
            return _cacheFolder + fileName;
        }

        public virtual void Dispose()
        {
            // The pool's Clear runs its destroy action, which disposes every stream held in the
            // pool; a stream that is still checked out is not affected.
            _sha?.Dispose();
            _memoryStreamPool.Clear();
        }
    }
}
