/*
 * Saves and loads the disk cache's two lookup tables as two binary files under the base path: a
 * map from each key to its list of chunk file names and lengths, and a string-to-string map. Each
 * file's name is a SHA-1 hash of a fixed name. SaveAsync rewrites both files under a one-slot
 * semaphore and records the sync time, which IsStale checks against a sixty-second interval. Load
 * fills dictionaries the caller supplies, sums the chunk lengths into totalLength, and discards
 * everything if either file fails to parse. IsNotIndexFile lets callers scanning the directory
 * tell the two index files apart from other files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static Valsafen.DownloadingCacheDiskCache;

namespace App.Materials
{
    internal class DiskCacheIndex
    {
        internal DateTime LastSyncTime => lastSyncTime;
        internal bool IsSaveNeeded => isSaveNeeded;
        private readonly string basePath;
        private readonly Valsafen.IDateTimeProvider dateTimeProvider;
        /// <summary>
        /// MinValue makes IsStale return true until the first successful save or load.
        /// </summary>
        private DateTime lastSyncTime = DateTime.MinValue;
        private bool isSaveNeeded = false;
        /// <summary>
        /// Lets only one SaveAsync call write the files at a time. After DisposeIoLock, a later
        /// SaveAsync fails with ObjectDisposedException.
        /// </summary>
        private readonly SemaphoreSlim ioLock = new SemaphoreSlim(1, 1);

        private const int SaveIntervalSeconds = 60; //一分钟存盘
        private const string FileMapsFileName = "m_diskFileMaps";
        private const string ChunkDictFileName = "m_diskChunkDict";

        internal DiskCacheIndex(string path, Valsafen.IDateTimeProvider dateTimeProvider)
        {
            basePath = path ?? throw new ArgumentNullException(nameof(path));
            this.dateTimeProvider = dateTimeProvider ?? throw new ArgumentNullException(nameof(dateTimeProvider));
        }

        public void DisposeIoLock()
        {
            ioLock.Dispose();
        }

        /// <summary>
        /// Example: last sync at 12:00:00 and now 12:01:01 gives 61 seconds, so the index is stale;
        /// exactly 60 seconds is not.
        /// </summary>
        internal bool IsStale() => (dateTimeProvider.Now - lastSyncTime).TotalSeconds > SaveIntervalSeconds;

        /// <summary>
        /// Both index names are rehashed on each call; any other file name returns true.
        /// </summary>
        internal bool IsNotIndexFile(string fileName) => fileName != ComputeHashName(FileMapsFileName) && fileName != ComputeHashName(ChunkDictFileName);

        internal async Task SaveAsync(ConcurrentDictionary<string, List<ChunkInfo>> chunkMap, ConcurrentDictionary<string, string> pathMap)
        {
            await ioLock.WaitAsync();
            try
            {
                var fileMapsPath = this.GetFilePath(ComputeHashName(FileMapsFileName));
                var chunkDictPath = this.GetFilePath(ComputeHashName(ChunkDictFileName));

                // Existing index files are deleted before writing, so a failure part-way leaves a
                // missing or partial file, which Load then treats as empty or unparseable.
                if (File.Exists(chunkDictPath))
                {
                    File.Delete(chunkDictPath);
                }

                if (File.Exists(fileMapsPath))
                {
                    File.Delete(fileMapsPath);
                }

                await using (FileStream fileMapsStream = new FileStream(fileMapsPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await using (BinaryWriter fileMapsWriter = new BinaryWriter(fileMapsStream))
                    {
                        // Layout: map count, then for each key the key, its chunk count, and each
                        // chunk's file name and length. Load reads the fields back in exactly this
                        // order, so both sides must change together.
                        fileMapsWriter.Write(chunkMap.Count);
                        foreach (var pair in chunkMap)
                        {
                            fileMapsWriter.Write(pair.Key);
                            fileMapsWriter.Write(pair.Value.Count);
                            foreach (var chunkInfo in pair.Value)
                            {
                                fileMapsWriter.Write(chunkInfo.fileName);
                                fileMapsWriter.Write(chunkInfo.length);
                            }
                        }
                    }
                }

                await using (FileStream chunkDictStream = new FileStream(chunkDictPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await using (BinaryWriter chunkDictWriter = new BinaryWriter(chunkDictStream))
                    {
                        // Second file: entry count followed by key/value string pairs.
                        chunkDictWriter.Write(pathMap.Count);
                        foreach (var pair in pathMap)
                        {
                            chunkDictWriter.Write(pair.Key);
                            chunkDictWriter.Write(pair.Value);
                        }
                    }
                }

                // Set only after both files are written, so a failed save leaves the previous sync
                // time in place.
                lastSyncTime = dateTimeProvider.Now;
            }
            finally
            {
                ioLock.Release();
            }
        }

        /// <summary>
        /// Clears both dictionaries first, so on return they hold only what was loaded. If either
        /// file is absent, it returns with empty maps, totalLength zero and isSaveNeeded unchanged.
        /// </summary>
        internal void Load(ConcurrentDictionary<string, List<ChunkInfo>> chunkMap, ConcurrentDictionary<string, string> pathMap, out long totalLength)
        {
            chunkMap.Clear();
            pathMap.Clear();

            totalLength = 0;

            string fileMapsPath = GetFilePath(ComputeHashName(FileMapsFileName));
            string chunkDictPath = GetFilePath(ComputeHashName(ChunkDictFileName));

            if (!File.Exists(fileMapsPath) || !File.Exists(chunkDictPath))
                return;

            bool hasError = false;

            // File.Open is outside the try, so a failure to open a file is not caught here and
            // propagates to the caller.
            using (BinaryReader fileMapsReader = new BinaryReader(File.Open(fileMapsPath, FileMode.Open)))
            {
                try
                {
                    var mapCount = fileMapsReader.ReadInt32();
                    for (int i = 0; i < mapCount; i++)
                    {
                        string key = fileMapsReader.ReadString();
                        var chunks = new List<ChunkInfo>();
                        var chunkCount = fileMapsReader.ReadInt32();
                        for (int j = 0; j < chunkCount; j++)
                        {
                            var chunk = new ChunkInfo();
                            chunk.fileName = fileMapsReader.ReadString();
                            chunk.length = fileMapsReader.ReadInt32();
                            chunks.Add(chunk);
                            // totalLength adds every chunk's length; for example, chunks of
                            // 4,194,304 and 1,000 give 4,195,304.
                            totalLength += chunk.length;
                        }

                        // TryAdd keeps the first list when a key appears twice in the file.
                        chunkMap.TryAdd(key, chunks);
                    }
                }
                catch (Exception)
                {
                    hasError = true;
                }
            }

            // The second file is read even after the first one failed, so hasError covers both
            // files.
            using (BinaryReader chunkDictReader = new BinaryReader(File.Open(chunkDictPath, FileMode.Open)))
            {
                try
                {
                    var entryCount = chunkDictReader.ReadInt32();
                    for (int k = 0; k < entryCount; k++)
                    {
                        string key = chunkDictReader.ReadString();
                        string value = chunkDictReader.ReadString();
                        pathMap.TryAdd(key, value);
                    }
                }
                catch (Exception)
                {
                    hasError = true;
                }

                // A parse error in either file drops all partially loaded entries and leaves
                // lastSyncTime as it was.
                if (hasError)
                {
                    chunkMap.Clear();
                    pathMap.Clear();
                    totalLength = 0;
                }
                else
                {
                    lastSyncTime = dateTimeProvider.Now;
                }
            }

            // Set after every load that found both files, whether or not parsing succeeded.
            isSaveNeeded = true;
        }

        internal string GetFilePath(string fileName) => Path.Combine(basePath, fileName);

        internal string ComputeHashName(string fileName)
        {
            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                var buffer = Encoding.Default.GetBytes(fileName);
                // SHA-1 of the name's bytes in Encoding.Default, Base64-encoded with '/' replaced
                // by '_' so the result can serve as a file name; '+' and '=' are left as they are.
                return Convert.ToBase64String(sha1.ComputeHash(buffer)).Replace('/', '_');
            }
        }
    }
}
