/*
 * Loads streamed sample models from a local StaticFileServer over HTTP range requests and checks
 * what ModelImplementation builds from them. Each test publishes container bytes from
 * ContainerWriter into its own temporary folder, then drives EnsureInitialized on Player's main
 * thread until its task completes. Other tests bind DownloadingCache to memory and disk caches in
 * that same folder; the caches are global, so those tests must call DownloadingCache.Reinitialize
 * when they end. The remaining tests cover the disk cache's index and eviction, RangeCache's
 * per-host statistics, the JSON upgrade of older versions, and decoding single mesh blocks and
 * collider meshes.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using App.Materials;
using App.Meshes;
using ModelServer;
using Newtonsoft.Json.Linq;
using TimeProviders;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Valsafen.Tests
{
    // Loading a streamed model over HTTP ranges from the ModelServer: container, key, JSON, caches, collider meshes.
    [Collection("Player")]
    public class LoadingTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a fresh folder and server,
        /// and files from one test never reach another.
        /// </summary>
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "loading-" + Guid.NewGuid())).FullName;
        readonly StaticFileServer server;

        /// <summary>
        /// The server serves the files in folder, and each request it records has the form "/path
        /// bytes=a-b".
        /// </summary>
        public LoadingTests() => server = new StaticFileServer(folder);

        public void Dispose()
        {
            server.Dispose();
            // The recursive delete also removes any "cache" or "lru" folder that a test created
            // inside folder.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The file only needs to exist when a request arrives, so a test can build the URL before
        /// it publishes the file.
        /// </summary>
        string Publish(string name, byte[] bytes)
        {
            File.WriteAllBytes(Path.Combine(folder, name), bytes);
            return server.BaseUrl + name;
        }

        // EnsureInitialized on the main thread until done (hash code "hash"); whether OnLoadSuccess fired.
        static (ModelImplementation model, bool succeeded) Load(string url, ModelImplementation model = null)
        {
            // The lambda runs on the main thread, but the flag is read only after Player.Run
            // returns, so it reflects the finished task.
            bool succeeded = false;
            Player.Run(() =>
            {
                // A model is created only when none is passed in, so a second call with the same
                // model retries its initialisation instead of starting a new one.
                model ??= new ModelImplementation(url, "hash", null, null, default, new StreamingModelRuntimeOptions(), CancellationToken.None)
                {
                    GeometryTransform = new GameObject("model").transform,
                };
                // The handler is reassigned on every call, so the flag belongs to this call only.
                model.OnLoadSuccess = () => succeeded = true;
                var task = model.EnsureInitialized(CancellationToken.None);
                // If the task is still unfinished when Player's frame budget runs out, FramesUntil
                // returns false and the test fails here rather than hanging.
                Assert.True(Player.FramesUntil(() => task.IsCompleted));
            });
            return (model, succeeded);
        }

        /// <summary>
        /// The header and block table are read from memory with no server involved; .Result blocks
        /// until the block list is read.
        /// </summary>
        static List<BlockInfo> Blocks(byte[] container) =>
            ContainerReader.ReadBlocksAsync(ContainerReader.ReadHeader(container), new MemoryStream(container), default).Result;

        // A request "/path bytes=a-b": (a, b).
        static (long start, long end) RangeOf(string request)
        {
            // The 6 skips "bytes=". For "/model.xrg bytes=0-99" this gives (0, 99), and the end is
            // inclusive, so that range is 100 bytes long.
            var bounds = request.Substring(request.IndexOf("bytes=", StringComparison.Ordinal) + 6).Split('-');
            return (long.Parse(bounds[0]), long.Parse(bounds[1]));
        }

        /// <summary>
        /// Positions are compared corner by corner with a 1e-3 tolerance, because the decoded mesh
        /// may number its vertices in a different order from the input.
        /// </summary>
        static void AssertCorners(Mesh mesh, Vector3[] positions, int[] triangles)
        {
            Assert.Equal(triangles.Length, mesh.triangles.Length);
            for (int i = 0; i < triangles.Length; i++)
                Assert.True((positions[triangles[i]] - mesh.vertices[mesh.triangles[i]]).magnitude < 1e-3f);
        }

        [Fact]
        public void LoadsTheNodeTreeAndBuildsTheTopMeshNodes()
        {
            // CompressJson makes the JSON block go through the compressed parsing path.
            var writer = ContainerWriter.SampleModel("hash");
            writer.CompressJson = true;
            string url = Publish("model.xrg", writer.ToArray());
            // The range statistics are shared across loads, so only the growth from this value is
            // attributed to this load.
            long recorded = DataSourceLoader.RangeCache.CachedSize;

            var (model, succeeded) = Load(url);

            Assert.True(succeeded && model.IsInitialized);
            var nodes = ModelLoader.GetDescendants(model.GetRootNode());
            // Depth-first order: the root with an empty name, then "0" and its two children, then
            // "1" and its two children.
            Assert.Equal(new[] { "", "0", "0_0", "0_1", "1", "1_0", "1_1" }, nodes.Select(n => n.Name));
            Assert.Equal(new[] { 0, 1, 2, 2, 1, 2, 2 }, nodes.Select(n => n.Depth));
            // Every node except the root has two geometries, of 8 and 2 triangles.
            Assert.All(nodes.Skip(1), n => Assert.Equal(new[] { 8, 2 }, n.Geometries.Select(g => g.TriangleCount)));
            // Only the two depth-1 nodes get a render object under GeometryTransform; their
            // children are not built.
            Assert.Equal(2, model.GeometryTransform.childCount);
            foreach (var node in nodes.Where(n => n.Depth == 1))
            {
                Assert.Same(model.GeometryTransform, node.RenderObject.transform.parent);
                int i = int.Parse(node.Name);
                // The expected grid for node i starts at 3*i, and its last argument is 1 << (1 -
                // lod): 2 at LOD 0 and 1 at LOD 1.
                var (positions, triangles) = ContainerWriter.Grid(3 * i, 3 * i + 2, 0, 2, 1 << (1 - node.GetLod()));
                AssertCorners(node.RenderObject.GetComponent<MeshFilter>().sharedMesh, positions, triangles);
            }
            // Every range was requested as such and recorded for the throughput statistics.
            Assert.All(server.Requests, r => Assert.Contains(" bytes=", r));
            // With inclusive ends, each range adds end - start + 1 bytes; for example, bytes=0-99
            // adds 100.
            Assert.Equal(server.Requests.Sum(r => RangeOf(r).end - RangeOf(r).start + 1), DataSourceLoader.RangeCache.CachedSize - recorded);
        }

        [Fact]
        public void AModelWithAnotherKeyLoadsNothing()
        {
            var writer = ContainerWriter.SampleModel("hash", grandchildren: 0);
            // The container's key is derived from "other", while the model is opened with the hash
            // code "hash".
            writer.Key = ContainerWriter.KeyOf("other");
            var (model, succeeded) = Load(Publish("other.xrg", writer.ToArray()));

            // A key mismatch leaves the model fully unbuilt: no success, no root node, and no
            // objects under GeometryTransform.
            Assert.False(succeeded || model.IsInitialized);
            Assert.Null(model.GetRootNode());
            Assert.Equal(0, model.GeometryTransform.childCount);

            // A container without a key is not checked.
            writer.Key = null;
            Assert.True(Load(Publish("open.xrg", writer.ToArray())).succeeded);
        }

        [Fact]
        public void AMissingModelStaysUninitialisedUntilARetryFindsIt()
        {
            // Nothing is published under this name yet, so every request for it fails.
            string url = server.BaseUrl + "late.xrg";
            var (model, succeeded) = Load(url);

            Assert.False(succeeded || model.IsInitialized);
            Assert.Null(model.GetRootNode());
            // The failed load makes exactly MaxRetries requests and then gives up.
            Assert.Equal(UnityWebRequestHttpProvider.MaxRetries, server.Requests.Length);

            Publish("late.xrg", ContainerWriter.SampleModel("hash").ToArray());
            // Passing the same model back shows that a failed model can be initialised again once
            // the file exists.
            Assert.True(Load(url, model).succeeded && model.IsInitialized);
        }

        [Fact]
        public void AMissingMeshBlockFailsTheLoad()
        {
            var writer = ContainerWriter.SampleModel("hash", grandchildren: 0);
            // The first child's second geometry now names a label that has no block in the
            // container.
            writer.Json["children"][0]["geometry"][1] = "missing.xrgm";
            var model = new ModelImplementation(Publish("bad.xrg", writer.ToArray()), "hash", null, null, default, new StreamingModelRuntimeOptions(), CancellationToken.None)
            {
                GeometryTransform = new GameObject("model").transform,
            };
            Exception failure = null;
            model.OnLoadFail = e => failure = e;

            // The url argument is ignored because a model is passed in.
            Assert.False(Load(null, model).succeeded || model.IsInitialized);
            Assert.NotNull(failure);
            Assert.Null(model.GetRootNode());
        }

        [Fact]
        public void VersionsBefore003GetEstimatedSurfacesAndTriangleCounts()
        {
            // Builds the same JSON under a given version number; compressed picks the gzip path
            // and gzips the bytes to match.
            XrgJson.RootNode Parse(string version, bool compressed)
            {
                var json = new JObject
                {
                    ["version"] = version, ["normalMapType"] = 1, ["materials"] = new JObject { ["m"] = new JObject() },
                    ["boundingBox"] = JObject.FromObject(new BoundingBox(0, 0, 0, 2, 1, 3)),
                    ["children"] = new JArray(new JObject { ["geometry"] = new JArray("a", "b", "c"), ["triangleCounts"] = new JArray(9, 9, 9) },
                        new JObject { ["surfaceArea"] = 5 }),
                };
                var bytes = Encoding.UTF8.GetBytes(json.ToString());
                return XrgJson.Parse(new MemoryStream(compressed ? ContainerWriter.Gzip(bytes) : bytes), compressed, default).Result;
            }

            var old = Parse("0.0.2", true);
            // For 0.0.2 the stated counts of 9 are replaced by 50000, 12500 and 3125, each a
            // quarter of the one before.
            Assert.Equal(new[] { 50000, 12500, 3125 }, old.children[0].triangleCounts);
            // Both children get 11, which equals 2·1 + 1·3 + 2·3 for the 2×1×3 box, even the child
            // that states 5; the root gets 0.
            Assert.Equal(new[] { 11.0, 11.0, 0.0 }, new[] { old.children[0].surfaceArea, old.children[1].surfaceArea, old.surfaceArea });
            // The root's normalMapType of 1 reaches material "m", whose own JSON object is empty.
            Assert.Equal(1, old.materials["m"].normalMapType);

            var current = Parse("0.0.3", false);
            // From 0.0.3 on, the stated counts and surface areas are used as they are; the first
            // child states no area and gets 1.
            Assert.Equal(new[] { 9, 9, 9 }, current.children[0].triangleCounts);
            Assert.Equal(new[] { 1.0, 5.0 }, current.children.Select(c => c.surfaceArea));
        }

        // Caches bound to a folder of this test: memory of memoryBytes, disk of 16 MB when enabled, chunks of chunkBytes.
        CacheCoordinator BindCaches(bool diskEnabled, long memoryBytes, long chunkBytes = 1)
        {
            var config = new DownloadingCacheConfig();
            // The trailing separator is needed because chunk file names are appended directly to
            // this path.
            var disk = new DownloadingCacheDiskCache(Path.Combine(folder, "cache") + Path.DirectorySeparatorChar, new SystemDateTimeProvider(), config);
            // Entries that the memory cache evicts are passed to the disk cache through
            // OnEvictedFromMemory.
            var coordinator = new CacheCoordinator(config, disk, new MemoryCache(config, disk.OnEvictedFromMemory));
            disk.InitDiskCache(1, diskEnabled, 16);
            // The limits are set after InitDiskCache, so these values are the ones in force during
            // the test.
            config.MaxMemoryCacheSize = memoryBytes;
            config.MaxDiskChunkSize = chunkBytes;
            // Binding makes these caches global for every loader, which is why callers reset them
            // in a finally block.
            DownloadingCache.Bind(coordinator);
            return coordinator;
        }

        [Fact]
        public void ASecondLoadTakesTheMeshBlocksFromMemory()
        {
            var bytes = ContainerWriter.SampleModel("hash").ToArray();
            // All mesh blocks lie at or after this offset, so any request ending before it fetched
            // only container or JSON data.
            long firstMesh = Blocks(bytes).Where(b => b.Label.EndsWith(".xrgm")).Min(b => b.Offset);
            string url = Publish("model.xrg", bytes);
            BindCaches(false, 1 << 20);
            try
            {
                Assert.True(Load(url).succeeded);
                int first = server.Requests.Length;
                Assert.True(Load(url).succeeded);

                Assert.Contains(server.Requests.Take(first), r => RangeOf(r).end >= firstMesh);
                // Every request of the second load ends before the first mesh block, so the mesh
                // blocks came from memory.
                Assert.All(server.Requests.Skip(first), r => Assert.True(RangeOf(r).end < firstMesh));
            }
            finally
            {
                // Restores the global caches so that later tests do not use this folder.
                DownloadingCache.Reinitialize();
            }
        }

        [Fact]
        public void EvictedPinnedBlocksGoToDiskAndComeBackFromIt()
        {
            var bytes = ContainerWriter.SampleModel("hash").ToArray();
            var meshes = Blocks(bytes).Where(b => b.Label.EndsWith(".xrgm")).ToList();
            string url = Publish("model.xrg", bytes), cacheFolder = Path.Combine(folder, "cache");
            // A memory limit of the largest block means the memory cache can hold only about one
            // block at a time.
            long largest = meshes.Max(b => b.Length);
            // Cache keys are the model URL followed by the block label; the disk chunk names are
            // compared against these.
            var keys = meshes.Select(b => url + b.Label).ToList();

            // Each call makes a new loader, queues every block range, and processes the queue; the
            // results come back in the order of the blocks.
            List<byte[]> Fetch(List<BlockInfo> blocks) => Player.Run(() =>
            {
                var loader = new RangeCacheLoader(DataSourceLoader.CreateDataSourceAsync(url, default).Result);
                var tasks = blocks.Select(b => loader.GetRangeAsync(b, url)).ToList();
                var all = loader.ProcessAllAsync(default);
                Assert.True(Player.FramesUntil(() => all.IsCompleted));
                return tasks.Select(t => t.Result).ToList();
            });

            try
            {
                // Memory holds one block, a disk chunk one block: the fetched (pinned) blocks are evicted to disk chunks
                // written back to back, unpinned data is not. The folder holds an earlier start's (empty) index, so the
                // writes save none: the one save is the controller's OnDestroy's.
                Directory.CreateDirectory(cacheFolder);
                var indexFile = new DiskCacheIndex(cacheFolder, new SystemDateTimeProvider());
                // Saves an empty index first, so the folder already holds one before the caches
                // are bound.
                indexFile.SaveAsync(new(), new()).Wait();
                var caches = BindCaches(true, largest);
                Fetch(meshes);
                // Two unpinned entries, each the size of the largest block, push the pinned mesh
                // blocks out of memory and onto disk.
                caches.Memory.Insert("unpinned", new byte[largest], false);
                caches.Memory.Insert("other", new byte[largest], false);
                // Disk writes happen in the background, so this polls for up to 10 seconds.
                Assert.True(SpinWait.SpinUntil(() => keys.All(caches.Disk.DiskContains), 10000));
                caches.Disk.CheckAndWriteMeta();
                var index = new ConcurrentDictionary<string, List<DownloadingCacheDiskCache.ChunkInfo>>();
                Assert.True(SpinWait.SpinUntil(() =>
                {
                    // The index file may be half-written while it is saved; an IOException just
                    // means try again.
                    try { indexFile.Load(index, new ConcurrentDictionary<string, string>(), out _); }
                    catch (IOException) { return false; }
                    return index.Values.SelectMany(c => c).Count() == meshes.Count;
                }, 10000));
                // Each chunk in the index carries the key of the mesh block it holds.
                Assert.Equal(keys.OrderBy(k => k), index.Values.SelectMany(c => c).Select(c => c.fileName).OrderBy(k => k));
                Assert.False(caches.Disk.DiskContains("unpinned"));

                // New caches load the index and keep its two files; the blocks come from disk without a request.
                var reloaded = BindCaches(true, 1 << 20);
                Assert.Equal(index.Count + 2, Directory.GetFiles(cacheFolder).Length);
                int requests = server.Requests.Length;
                var data = Fetch(meshes);
                // The request count is unchanged, so every block was read from disk.
                Assert.Equal(requests, server.Requests.Length);
                for (int i = 0; i < meshes.Count; i++)
                    Assert.Equal(bytes.Skip((int)meshes[i].Offset).Take((int)meshes[i].Length), data[i]);

                reloaded.Disk.ClearDiskCache();
                Assert.Empty(Directory.GetFiles(cacheFolder));
                Assert.Equal(new[] { Path.Combine(folder, "model.xrg") }, Directory.GetFiles(folder));
                // Clearing removes every chunk and index file but leaves the published model.xrg
                // in the parent folder.
                Assert.False(reloaded.Disk.DiskContains(keys[0]));
            }
            finally
            {
                DownloadingCache.Reinitialize();
            }
        }

        [Fact]
        public void TheDefaultDiskCacheWritesItsChunksInsidePersistentDataPath()
        {
            // The default disk cache is reached through the Target of the ClearDiskCache delegate.
            var disk = (DownloadingCacheDiskCache)DownloadingCache.ClearDiskCache.Target;
            var cacheFolder = (string)typeof(DownloadingCacheDiskCache).GetField("_cacheFolder", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(disk);
            // Appending "chunk" and then taking GetDirectoryName checks that the folder path ends
            // in a separator and lies directly under Caches/DLCache.
            Assert.Equal(Path.Combine(Application.persistentDataPath, "Caches", "DLCache"), Path.GetDirectoryName(cacheFolder + "chunk"));
        }

        [Fact]
        public void ADiskCacheOf4096MBTakesChunks_AndTheLeastRecentlyReadChunkGoesFirst()
        {
            string cacheFolder = Path.Combine(folder, "lru") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(cacheFolder);
            new DiskCacheIndex(cacheFolder, new SystemDateTimeProvider()).SaveAsync(new(), new()).Wait();
            var config = new DownloadingCacheConfig { MaxDiskChunkSize = 1 };
            var disk = new DownloadingCacheDiskCache(cacheFolder, new SystemDateTimeProvider(), config);
            disk.InitDiskCache(1, true, 4096);
            // Only pinned entries are written to disk; each entry here is 10 bytes.
            void Write(string key) => disk.OnEvictedFromMemory(new CacheCoordinator.CacheEntry { Key = key, Data = new byte[10], IsPinned = true });

            Write("a");
            Assert.True(SpinWait.SpinUntil(() => disk.DiskContains("a"), 10000));
            // Room for one chunk: "a" is read, then "b" is written, so "a" goes.
            config.MaxDiskCacheSize = 15;
            // Reading "a" back finds exactly that key in its chunk.
            Assert.Equal(new[] { "a" }, disk.DiskRetrieve(disk.GetDiskFileName("a"), default).Result.Keys);
            Write("b");
            // "a" is gone and the folder is down to three files.
            Assert.True(SpinWait.SpinUntil(() => !disk.DiskContains("a") && Directory.GetFiles(cacheFolder).Length == 3, 10000));
            Assert.True(disk.DiskContains("b"));
        }

        [Fact]
        public void RangeStatisticsArePerHostAndMergeTheOldestSegments()
        {
            var cache = new RangeCache();
            string url = "http://127.0.0.1/m.xrg";
            WebRequestInfo Request(long start, long end) =>
                new WebRequestInfo { XRGWebRequestInfo = new XRGWebRequestInfo { isXRGRequest = true, StartPosition = start, EndPosition = end } };
            // MaxSegmentsPerHost + 1 adjacent ranges of 10 bytes each: 0-9, 10-19, and so on.
            for (int i = 0; i <= RangeCache.MaxSegmentsPerHost; i++)
                cache.RecordRangeResponse(url, Request(10 * i, 10 * i + 9));
            // This one-byte range lies inside the first range and does not add to CachedSize.
            cache.RecordRangeResponse(url, Request(5, 5));

            Assert.Equal(10L * (RangeCache.MaxSegmentsPerHost + 1), cache.CachedSize);
            // Capacity is counted per host: this host is full at MaxCacheBytes, while another host
            // is not.
            Assert.False(cache.HasCapacityFor(url, RangeCache.MaxCacheBytes));
            Assert.True(cache.HasCapacityFor("http://other.example/m.xrg", RangeCache.MaxCacheBytes));
            var entry = ((IDictionary)typeof(RangeCache).GetField("_statsRegistry", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cache))["127.0.0.1"];
            var segments = (IList)entry.GetType().GetProperty("Segments").GetValue(entry);
            Assert.Equal(RangeCache.MaxSegmentsPerHost, segments.Count);
            long Field(string name) => (long)segments[0].GetType().GetField(name).GetValue(segments[0]);
            // The two oldest segments merged into one covering 0 to 20 and counting 20 bytes,
            // which brings the count back to MaxSegmentsPerHost.
            Assert.Equal(new[] { 0L, 20L, 20L }, new[] { Field("StartOffset"), Field("EndOffset"), Field("Bytes") });

            // Disposing uploads what is recorded (to the host's https port, where nothing answers: the failure is logged).
            var logged = new ConcurrentQueue<string>();
            Action<LogType, string> log = (type, message) => logged.Enqueue(message);
            Debug.StandInLogged += log;
            try
            {
                // Dispose runs on a worker thread while the main thread pumps frames, so the
                // upload and its logging can finish.
                var disposing = System.Threading.Tasks.Task.Run(cache.Dispose);
                Player.Run(() => Assert.True(Player.FramesUntil(() => disposing.IsCompleted)));
            }
            finally
            {
                Debug.StandInLogged -= log;
            }
            Assert.Contains(logged, m => m.StartsWith(ErrorMessages.Messages.UploadFailed() + "127.0.0.1"));
        }

        [Fact]
        public void ACorruptMeshBlockGivesNoLease()
        {
            // These eight bytes are served as a block, but they do not decode as a mesh.
            string url = Publish("corrupt.xrgm", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            Player.Run(() =>
            {
                var loader = new RangeCacheLoader(DataSourceLoader.CreateDataSourceAsync(url, default).Result);
                // The block covers all 8 bytes of the file at offset 0.
                var lease = new MeshLoader(url, new BlockInfo(0, 8, "", 0, false)).AcquireAsync(loader, default);
                var all = loader.ProcessAllAsync(default);
                Assert.True(Player.FramesUntil(() => lease.IsCompleted && all.IsCompleted));
                // A mesh that fails to decode gives a null lease rather than an exception.
                Assert.Null(lease.Result);
            });
        }

        [Fact]
        public void FetchColliderMeshDecodesAMeshFileOrGivesNull()
        {
            var (positions, triangles) = ContainerWriter.Grid(0, 4, 0, 2, 2);
            // MeshWriter's default Boxes kind is used, and no bounds are needed for this kind.
            string url = Publish("collider.xrgm", MeshWriter.Write(positions, triangles));
            Player.Run(() =>
            {
                var found = ModelImplementation.FetchColliderMesh(url);
                var missing = ModelImplementation.FetchColliderMesh(server.BaseUrl + "missing.xrgm");
                Assert.True(Player.FramesUntil(() => found.IsCompleted && missing.IsCompleted));
                AssertCorners(found.Result, positions, triangles);
                // A URL with no file behind it gives null.
                Assert.Null(missing.Result);
            });
        }
    }
}
