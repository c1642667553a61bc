/*
 * These xUnit tests run in the "Player" collection and check mesh decoding, writable mesh
 * creation, the mesh memory pool, box meshes, the partition bounds cache, path search, the range
 * loader, the lease pool, the scored set and the memory cache. A four-vertex tetrahedron, held in
 * static readonly arrays, serves as both input and expected output for the mesh tests. The Model,
 * Json and Tree helpers build a small stream tree that the cache and path tests search from a
 * chosen camera position. Tests that change global state (the job worker count, the bound
 * DownloadingCache) restore it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using App.Materials;
using App.Meshes;
using ErrorMessages;
using TimeProviders;
using Unity.Jobs.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Valsafen.Tests
{
    // The rules the jobs rest on: mesh decoding and building, box meshes, path search, queues and caches.
    [Collection("Player")]
    public class CoreTests
    {
        /// <summary>
        /// The extremes of these four points, x -1..1, y 0..2 and z 0..3, are the bounds min
        /// (-1,0,0) and max (1,2,3) that the mesh tests expect.
        /// </summary>
        static readonly Vector3[] Positions = { new Vector3(-1, 0.5f, 2), new Vector3(1, 0, 0), new Vector3(0, 2, 0), new Vector3(0, 0, 3) };
        /// <summary>
        /// Four triangles, one per face of the tetrahedron, so every vertex index 0..3 appears
        /// three times.
        /// </summary>
        static readonly int[] Triangles = { 0, 1, 2, 0, 2, 3, 0, 3, 1, 1, 3, 2 };
        /// <summary>
        /// Each normal is its position scaled to unit length, which gives AssertCorners distinct
        /// directions to compare.
        /// </summary>
        static readonly Vector3[] Normals = Positions.Select(p => p.normalized).ToArray();
        static readonly Vector2[] Uvs = { new Vector2(0.1f, 0.9f), new Vector2(0.5f, 0.25f), new Vector2(1, 0), new Vector2(0.75f, 0.6f) };
        static readonly Color[] Colors = { Color.red, new Color(0.2f, 0.4f, 0.6f, 0.8f), Color.white, new Color(0, 1, 0, 0.5f) };
        /// <summary>
        /// One weight set per vertex, using up to three bones. The Boxes test compares bone indices
        /// exactly and weights within 0.0001.
        /// </summary>
        static readonly BoneWeight[] Weights =
        {
            new BoneWeight { boneIndex0 = 1, weight0 = 1 },
            new BoneWeight { boneIndex0 = 1, weight0 = 1 },
            new BoneWeight { boneIndex0 = 2, boneIndex1 = 300, weight0 = 0.25f, weight1 = 0.75f },
            new BoneWeight { boneIndex0 = 0, boneIndex1 = 3, boneIndex2 = 4, weight0 = 0.5f, weight1 = 0.3f, weight2 = 0.2f },
        };

        /// <summary>
        /// The tolerance bounds the length of the difference vector, not each axis on its own. For
        /// example, an error of 0.001 in both x and y gives about 0.0014.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual, float tolerance)
        {
            Assert.True((expected - actual).magnitude <= tolerance, $"expected {expected}, got {actual}");
        }

        static void Near(float expected, float actual, float tolerance)
        {
            Assert.True(Math.Abs(expected - actual) <= tolerance, $"expected {expected}, got {actual}");
        }

        /// <summary>
        /// Turning a Color into a Vector4 lets the vector Near compare all four channels, alpha
        /// included, in one distance.
        /// </summary>
        static Vector4 V(Color c) => new Vector4(c.r, c.g, c.b, c.a);

        // Each corner of the mesh holds the attributes of the source corner (the encoder renumbers vertices).
        static void AssertCorners(Mesh mesh, int[] triangles, float positionTolerance, float uvTolerance, bool colors, bool uvs = true)
        {
            // Corners are matched by their place in the index list. Source index s and decoded
            // index d at the same position must carry the same attributes, whatever numbering the
            // decoder chose.
            var tris = mesh.triangles;
            var uv = new List<Vector2>();
            mesh.GetUVs(0, uv);
            // The counts must match first, because the loop indexes the source triangles by the
            // decoded list's length.
            Assert.Equal(triangles.Length, tris.Length);
            for (int i = 0; i < tris.Length; i++)
            {
                int s = triangles[i], d = tris[i];
                Near(Positions[s], mesh.vertices[d], positionTolerance);
                // Normals get a fixed 0.03 tolerance whatever the format, while positions and UVs
                // use the caller's tolerances.
                Near(Normals[s], mesh.normals[d], 0.03f);
                if (uvs)
                {
                    Near(Uvs[s].x, uv[d].x, uvTolerance);
                    Near(Uvs[s].y, uv[d].y, uvTolerance);
                }
                if (colors)
                    Near(V(Colors[s]), V(mesh.colors[d]), 0.01f);
            }
        }

        [Theory]
        [InlineData(MeshWriter.Kind.Raw)]
        [InlineData(MeshWriter.Kind.Meta)]
        [InlineData(MeshWriter.Kind.Compressed)]
        [InlineData(MeshWriter.Kind.Boxes)]
        public void MeshDecoder_EachHeaderKind_BuildsTheSameMesh(MeshWriter.Kind kind)
        {
            // Kinds from Compressed onward in the enum's order are written with colors. Only Boxes
            // also carries bone weights.
            bool colors = kind >= MeshWriter.Kind.Compressed, bones = kind == MeshWriter.Kind.Boxes;
            var bytes = MeshWriter.Write(Positions, Triangles, Normals, Uvs, bones ? Weights : null, colors ? Colors : null, kind);

            var data = MeshDecoder.DecodeMeshData(bytes, kind == MeshWriter.Kind.Raw ? MeshWriter.FileBounds(Positions) : default);
            var mesh = MeshUtility.CreateWritableMesh(data);

            // Formats before 4 carry a material; 11-bit positions before 3.
            Assert.Equal(kind <= MeshWriter.Kind.Meta, data.Material != null);
            // Raw and Meta get the looser position and UV tolerances.
            AssertCorners(mesh, Triangles, kind <= MeshWriter.Kind.Meta ? 0.003f : 0.0002f, kind <= MeshWriter.Kind.Meta ? 0.002f : 0.0001f, colors);
            Near(new Vector3(-1, 0, 0), mesh.bounds.min, 0.0001f);
            Near(new Vector3(1, 2, 3), mesh.bounds.max, 0.0001f);
            if (bones)
            {
                var tris = mesh.triangles;
                var weights = mesh.boneWeights;
                for (int i = 0; i < tris.Length; i++)
                {
                    // Bone weights use the same corner mapping as AssertCorners: source vertex
                    // Triangles[i] against decoded vertex tris[i].
                    BoneWeight e = Weights[Triangles[i]], a = weights[tris[i]];
                    Assert.Equal((e.boneIndex0, e.boneIndex1, e.boneIndex2, e.boneIndex3), (a.boneIndex0, a.boneIndex1, a.boneIndex2, a.boneIndex3));
                    Near(new Vector4(e.weight0, e.weight1, e.weight2, e.weight3), new Vector4(a.weight0, a.weight1, a.weight2, a.weight3), 0.0001f);
                }
            }
        }

        // A run that starts in the last 16 bytes of a chunk box (one triangle, no UVs) is decoded too.
        [Fact]
        public void MeshDecoder_SmallLastRunOfChunkBox_IsKept()
        {
            var quad = new[] { 0, 1, 2, 0, 2, 3 };
            // With one triangle per run, the quad's two triangles fall into separate runs, so the
            // second is the small final run. No UVs or colors are passed.
            var bytes = MeshWriter.Write(Positions, quad, Normals, kind: MeshWriter.Kind.Boxes, trianglesPerRun: 1);

            var mesh = MeshUtility.CreateWritableMesh(MeshDecoder.DecodeMeshData(bytes, default));

            // UVs are skipped and their tolerance is 0, since none were written.
            AssertCorners(mesh, quad, 0.0002f, 0, false, uvs: false);
        }

        [Theory]
        [InlineData(WritableMeshCreationCompressionLevel.None, 0.00001f, 0.00001f)]
        [InlineData(WritableMeshCreationCompressionLevel.Balanced, 0.004f, 0.001f)]
        [InlineData(WritableMeshCreationCompressionLevel.Aggressive, 0.004f, 0.001f)]
        public void WritableMeshCreation_EachCompressionLevel_KeepsTheGeometry(WritableMeshCreationCompressionLevel level, float positionTolerance, float uvTolerance)
        {
            var data = new MeshSourceData
            {
                Vertices = Positions, Normals = Normals, Triangles = Triangles, UvChannels = new List<Vector2[]> { Uvs }, VertexColors = Colors,
            };

            // KeepReadable is set so the test can read vertices, normals, UVs and colors back from
            // the mesh.
            var mesh = WritableMeshCreation.CreateMesh(data, null, new WritableMeshCreation.MeshCreationOptions { CompressionLevel = level, KeepReadable = true });

            // Unlike the decoder, CreateMesh keeps the vertex order here. The triangles must be
            // equal, and the attributes are compared by vertex index i.
            Assert.Equal(Triangles, mesh.triangles);
            var uv = new List<Vector2>();
            mesh.GetUVs(0, uv);
            for (int i = 0; i < Positions.Length; i++)
            {
                Near(Positions[i], mesh.vertices[i], positionTolerance);
                // Only Aggressive loosens normals, to 0.02. The other levels must hold them within
                // 0.0002.
                Near(Normals[i], mesh.normals[i], level == WritableMeshCreationCompressionLevel.Aggressive ? 0.02f : 0.0002f);
                Near(Uvs[i].x, uv[i].x, uvTolerance);
                Near(Uvs[i].y, uv[i].y, uvTolerance);
                Near(V(Colors[i]), V(mesh.colors[i]), 0.004f);
            }
            Near(new Vector3(-1, 0, 0), mesh.bounds.min, positionTolerance);
            Near(new Vector3(1, 2, 3), mesh.bounds.max, positionTolerance);
        }

        // Compressing positions and normals rents a float3 array twice: created once, reused once, both returned.
        [Fact]
        public void MeshDataMemoryPool_CompressedMesh_RentsAndReturnsOneArray()
        {
            // Clearing the pool first makes the statistics count only this one CreateMesh call.
            MeshDataMemoryPool.Clear();
            var data = new MeshSourceData { Vertices = Positions, Normals = Normals, Triangles = Triangles };

            WritableMeshCreation.CreateMesh(data, null, new WritableMeshCreation.MeshCreationOptions { CompressionLevel = WritableMeshCreationCompressionLevel.Balanced });

            var stats = MeshDataMemoryPool.GetStatistics();
            // The statistics text is matched against the same format strings the pool formats
            // with. The expected figures are 2 rents, 1 reuse at 50 (one of two), 1 created and 2
            // returned.
            Assert.Contains(string.Format(Messages.RentCountFormat(), 2), stats);
            Assert.Contains(string.Format(Messages.ReusedFormat(), 1, 50f), stats);
            Assert.Contains(string.Format(Messages.CreatedCountFormat(), 1), stats);
            Assert.Contains(string.Format(Messages.ReturnedCountFormat(), 2), stats);
            Assert.Contains(nameof(Unity.Mathematics.float3) + Messages.PoolLabel() + string.Format(Messages.PoolTotalUsedFormat(), 1, 0), stats);

            // An array too large for the pool is freed when it is returned.
            var large = new MeshDataMemoryPool.RentedArray<Unity.Mathematics.float3>(65536 * 3 + 1);
            large.Dispose();
            // Reflection reads the private field "array" so the test can check the NativeArray
            // itself after Dispose. IsCreated being false means it was freed.
            var array = typeof(MeshDataMemoryPool.RentedArray<Unity.Mathematics.float3>).GetField("array", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(large);
            Assert.False(((Unity.Collections.NativeArray<Unity.Mathematics.float3>)array).IsCreated);
        }

        [Fact]
        public void BoundingBoxMeshBuilder_MergedMesh_PrunesContainedBoxes()
        {
            var outer = new BoundingBox(0, 0, 0, 4, 4, 4);
            var apart = new BoundingBox(10, 0, 0, 11, 1, 1);
            // Of two identical boxes one is kept.
            var boxes = new List<BoundingBox> { outer, new BoundingBox(1, 1, 1, 2, 2, 2), apart, apart };

            // Both meshes are built from the same four boxes; only the merged one prunes.
            var all = BoundingBoxMeshBuilder.BuildBoundingBoxesMesh(boxes);
            var merged = BoundingBoxMeshBuilder.BuildMergedBoundingBoxMesh(boxes);

            // Each box takes 24 vertices (4 per face times 6 faces) and 36 indices (2 triangles
            // per face). All 4 boxes give 96 and 144, and the 2 kept boxes give 48 and 72.
            Assert.Equal((96, 144), (all.vertices.Length, all.triangles.Length));
            Assert.Equal((48, 72), (merged.vertices.Length, merged.triangles.Length));
            var corners = merged.vertices.Distinct().ToList();
            // Sixteen distinct corners are 8 per kept box. The allowed x values 0, 4, 10 and 11
            // show that the inner box (x 1..2) was dropped.
            Assert.Equal(16, corners.Count);
            Assert.All(corners, c => Assert.True(c.x == 0 || c.x == 4 || c.x == 10 || c.x == 11));
            // The largest index, 47, is the last of 48 vertices, so the indices reach only the
            // kept boxes.
            Assert.Equal(47, merged.triangles.Max());
            // Each triangle lies in a face of its box: its corners share an x, a y or a z.
            var v = all.vertices;
            for (var t = 0; t < all.triangles.Length; t += 3)
            {
                var (a, b, c) = (v[all.triangles[t]], v[all.triangles[t + 1]], v[all.triangles[t + 2]]);
                Assert.True(a.x == b.x && b.x == c.x || a.y == b.y && b.y == c.y || a.z == b.z && b.z == c.z);
            }
        }

        [Fact]
        public void BoundingBoxMeshBuilder_BuildsWithNoJobWorkerThreads()
        {
            // JobWorkerCount is process-wide. It is saved here and restored in finally, so later
            // tests in the collection do not run with zero workers.
            int workers = JobsUtility.JobWorkerCount;
            JobsUtility.JobWorkerCount = 0;
            try
            {
                var mesh = BoundingBoxMeshBuilder.BuildBoundingBoxesMesh(new List<BoundingBox> { new BoundingBox(0, 0, 0, 1, 1, 1) });
                // A single box still gives its full 24 vertices and 36 indices when the job system
                // has no worker threads.
                Assert.Equal((24, 36), (mesh.vertices.Length, mesh.triangles.Length));
            }
            finally
            {
                JobsUtility.JobWorkerCount = workers;
            }
        }

        /// <summary>
        /// A new Camera at the viewer position becomes the model's ViewerCamera. Each test picks
        /// this position to place its nodes near or far.
        /// </summary>
        static ModelImplementation Model(Vector3 viewer)
        {
            var camera = new GameObject("viewer").AddComponent<Camera>();
            camera.transform.position = viewer;
            return new ModelImplementation("http://127.0.0.1/model", "hash", null, null, default, new StreamingModelRuntimeOptions(), CancellationToken.None)
            {
                GeometryTransform = new GameObject("model").transform,
                ViewerCamera = camera,
            };
        }

        // triangles: per LOD, finest first.
        static XrgJson.ModelNode Json(BoundingBox box, int[] triangles, params XrgJson.ModelNode[] children) => new XrgJson.ModelNode
        {
            boundingBox = box,
            geometry = triangles.Select((_, i) => "g" + i + ".xrgm").ToArray(),
            material = triangles.Select(_ => "m").ToArray(),
            triangleCounts = triangles,
            children = children,
        };

        /// <summary>
        /// Every node built by Json names material "m", so one MaterialBuilder under that key
        /// serves the whole tree. The other dictionaries start empty.
        /// </summary>
        static StreamNode Tree(ModelImplementation model, XrgJson.ModelNode json)
        {
            var builders = new Dictionary<string, MaterialBuilder>
            {
                ["m"] = new MaterialBuilder("m", new TalvifenMaterial(), new XrgJson.Texture[0], new Dictionary<string, CachedTexture>(), null, null, default),
            };
            return new StreamNode(null, model, "", json, new Dictionary<string, CachedTexture>(), new Dictionary<string, MeshLoader>(),
                new Dictionary<string, TalvifenMaterial>(), builders, null, default);
        }

        [Fact]
        public void PartitionBoundsCache_PartitionMesh_HoldsPaddedBoxesOfBoundingBoxOnlyChildren()
        {
            // An empty triangle-count array gives a node no LODs, and so no geometry or material
            // entries.
            var inside = Json(new BoundingBox(1, 1, 1, 2, 2, 2), new int[0]);
            var outside = Json(new BoundingBox(10, 0, 0, 12, 1, 1), new int[0]);
            inside.hasBoundingBoxOnly = outside.hasBoundingBoxOnly = true;
            var root = Tree(Model(new Vector3(0, 0, -5)), Json(new BoundingBox(0, 0, 0, 4, 4, 4), new int[0], inside, outside));
            // The expected bounds below match boxes mirrored in x and grown by the 0.5 passed
            // here.
            var cache = new PartitionBoundsCache(new StreamControllerImplementation.BoundingBoxOnlyConfig(true, 0.5f, 15f));

            var mesh = cache.BuildPartitionMesh(root);

            // Within the threshold: the distance to the nearest child box (local x -12..-10), squared when asked.
            Assert.Equal(3, cache.GetDistanceToPoint(root, new Vector3(-11, 0.5f, -3), false), 4);
            // The point lies inside the box's local x range -12..-10 and y range 0..1, so only z
            // counts. The distance is 0 - (-3) = 3, and squared it is 9.
            Assert.Equal(9, cache.GetDistanceToPoint(root, new Vector3(-11, 0.5f, -3), true), 4);

            Assert.Equal(2, cache.GetCachedBoundingBoxes(root).Length);
            // Two boxes at 24 vertices and 36 indices each.
            Assert.Equal((48, 72), (mesh.vertices.Length, mesh.triangles.Length));
            // Local boxes mirror x.
            Near(new Vector3(-12.5f, -0.5f, -0.5f), mesh.bounds.min, 0.0001f);
            // For example, the far child's x 12 becomes -12.5 once mirrored and grown, and a top
            // of 4 becomes 4.5.
            Near(new Vector3(0.5f, 4.5f, 4.5f), mesh.bounds.max, 0.0001f);
        }

        [Fact]
        public void PathCalculator_FindPaths_RefinesTheFinestLodBeforeChildren_UntilTheBudget()
        {
            var near = Json(new BoundingBox(0, 0, 0, 1, 1, 1), new[] { 500, 50 });
            var far = Json(new BoundingBox(0, 0, 20, 1, 1, 21), new[] { 500, 50 });
            // The root spans both children. With the viewer at z -20, the child at z 0..1 is
            // nearer than the one at z 20..21.
            var root = Tree(Model(new Vector3(0, 0, -20)), Json(new BoundingBox(0, 0, 0, 1, 1, 21), new[] { 400, 100 }, near, far));
            var options = new PathCalculator.SearchOptions { DistanceFactor = 1, MaximumQuality = 1e9 };

            // Every call writes its budget into the same options object and expects exactly one
            // search state for the one root.
            SearchState Find(int budget)
            {
                options.TriangleBudget = budget;
                return PathCalculator.FindPaths(new List<StreamNode> { root }, 2f, options).Single();
            }

            // Work: 100 (root's coarsest), 400 (its finest), 100 (children's coarsest), 550 (the nearer child's finest).
            var rootOnly = Find(400);
            Assert.Equal(0, rootOnly.Lod);
            Assert.Null(rootOnly.Children);
            // At 550 the near child's finest LOD (500) plus the far child's coarsest (50) fill the
            // budget exactly.
            var state = Find(550);
            Assert.Equal(0, state.Lod);
            Assert.Equal(new[] { (root.RenderChildren[0], 0), (root.RenderChildren[1], 1) }, state.Children.Select(c => (c.Node, c.Lod)));
            // With a budget far above every count, every child reaches its finest LOD, 0.
            Assert.All(Find(100000).Children, c => Assert.Equal(0, c.Lod));
        }

        [Fact]
        public void PathCalculator_BuildTree_EstimatesTheWorkOfAnUnbuiltContainer()
        {
            // The root has no LODs of its own. Each of its two children has a single 10-triangle
            // LOD.
            var root = Tree(Model(new Vector3(0, 0, -50)), Json(new BoundingBox(0, 0, 0, 4, 4, 4), new int[0],
                Json(new BoundingBox(0, 0, 0, 1, 1, 1), new[] { 10 }), Json(new BoundingBox(2, 2, 2, 3, 3, 3), new[] { 10 })));

            var (state, work) = PathCalculator.BuildTree(root);

            Assert.Equal(1000, work);
            Assert.Equal(root.RenderChildren, state.Children.Select(c => c.Node));
            Assert.All(state.Children, c => Assert.Equal(-1, c.Lod));
            // With countRoots false the work is 0, so the 1000 above comes entirely from counting
            // the root.
            Assert.Equal(0, PathCalculator.BuildTree(root, countRoots: false).Item2);
        }

        /// <summary>
        /// Each request's start and length is recorded, in call order, so the test can check which
        /// ranges were merged.
        /// </summary>
        sealed class RecordingSource : IDataSource
        {
            public readonly List<(long, long)> Requests = new List<(long, long)>();

            public override Task<byte[]> DownloadRange(long position, long numBytes, CancellationToken ct)
            {
                Requests.Add((position, numBytes));
                return Task.FromResult(Bytes(position, numBytes));
            }
        }

        /// <summary>
        /// The byte at absolute position p is p % 251. A slice cut from a larger download therefore
        /// equals a direct download of that slice.
        /// </summary>
        static byte[] Bytes(long position, long length) => Enumerable.Range(0, (int)length).Select(i => (byte)((position + i) % 251)).ToArray();

        [Fact]
        public async Task RangeCacheLoader_FetchesRangesWithinMaxGapInOneRequest()
        {
            var source = new RecordingSource();
            var loader = new RangeCacheLoader(source);
            var key = Guid.NewGuid().ToString();
            // The second range starts exactly MaxGapBytes after the first ends (at 100). The third
            // starts MaxGapBytes + 1 after the second ends (at second + 50).
            long second = 100 + RangeCacheLoader.MaxGapBytes, third = second + 50 + RangeCacheLoader.MaxGapBytes + 1;
            var ranges = new[] { new Segment(second, 50), new Segment(0, 100), new Segment(third, 10) };

            // A fresh Guid prefix keeps these keys apart from any entries that other runs left in
            // the cache.
            var tasks = ranges.Select((r, i) => loader.GetRangeAsync(r, key + i)).ToList();
            await loader.ProcessAllAsync(CancellationToken.None);

            // Requests come out in offset order even though the ranges were queued out of order. A
            // gap of exactly MaxGapBytes still merges into one request from 0 to second + 50,
            // while one byte more sends the third range alone.
            Assert.Equal(new[] { (0L, second + 50), (third, 10L) }, source.Requests);
            for (int i = 0; i < ranges.Length; i++)
                Assert.Equal(Bytes(ranges[i].Start, ranges[i].Length), await tasks[i]);
            // Now in the memory cache: no request.
            Assert.Equal(Bytes(0, 100), await loader.GetRangeAsync(new Segment(0, 100), key + 1));
            Assert.Equal(2, source.Requests.Count);
        }

        sealed class OfflineSource : IDataSource
        {
            /// <summary>
            /// Every download throws, so requests sent to the network fail.
            /// </summary>
            public OfflineSource() => EnableDiskCache = true;

            public override Task<byte[]> DownloadRange(long position, long numBytes, CancellationToken ct) => Task.FromException<byte[]>(new IOException("offline"));
        }

        // The index names keys "disk*" in a chunk file that is gone: the retrieved data lacks them.
        sealed class GoneChunkDisk : DownloadingCacheDiskCache
        {
            public GoneChunkDisk(DownloadingCacheConfig config) : base(Path.GetTempPath(), new SystemDateTimeProvider(), config) { }
            /// <summary>
            /// Only keys starting with "disk" are reported as on disk. The "net" keys therefore
            /// take the download path.
            /// </summary>
            public override bool DiskContains(string fileName) => fileName.StartsWith("disk");
            public override string GetDiskFileName(string fileName) => "gone";
            public override Task<Dictionary<string, byte[]>> DiskRetrieve(string diskFileName, CancellationToken ct) => Task.FromResult(new Dictionary<string, byte[]>());
        }

        [Fact]
        public async Task RangeCacheLoader_AFailedDownloadOrAGoneDiskChunk_FailsEachOfItsRequests()
        {
            var config = new DownloadingCacheConfig();
            var disk = new GoneChunkDisk(config);
            // Bind replaces the process-wide cache. Reinitialize in finally puts a fresh one back
            // for the other tests.
            DownloadingCache.Bind(new CacheCoordinator(config, disk, new MemoryCache(config, disk.OnEvictedFromMemory)));
            try
            {
                var loader = new RangeCacheLoader(new OfflineSource());
                // Four 10-byte segments at offsets 0, 10, 20 and 30: two go to the network and two
                // to the disk.
                var tasks = new[] { "net0", "net1", "disk0", "disk1" }.Select((k, i) => loader.GetRangeAsync(new Segment(i * 10, 10), k)).ToList();
                // ProcessAllAsync throws, and every task is faulted as well, both the failed
                // downloads and the disk keys missing from the retrieved chunk.
                await Assert.ThrowsAnyAsync<Exception>(() => loader.ProcessAllAsync(CancellationToken.None));
                Assert.All(tasks, t => Assert.True(t.IsFaulted));
            }
            finally
            {
                DownloadingCache.Reinitialize();
            }
        }

        // Its first load fails, the next ones succeed.
        sealed class FlakyPool : LeasePool<string>
        {
            /// <summary>
            /// Counts calls to CreateResourceAsync, so only the first call fails.
            /// </summary>
            int loads;

            protected override Task<string> CreateResourceAsync(RangeCacheLoader loader, CancellationToken token) =>
                ++loads == 1 ? Task.FromException<string>(new IOException("load error")) : Task.FromResult("loaded");
        }

        [Fact]
        public void LeasePool_AfterAFailedLoad_TheNextAcquireLoadsAgain()
        {
            Player.Run(() =>
            {
                var pool = new FlakyPool();
                // A failed load yields a null lease rather than an exception. The failure is not
                // kept, so the second acquire loads again.
                Assert.Null(pool.AcquireAsync(null, CancellationToken.None).Result);
                using var lease = pool.AcquireAsync(null, CancellationToken.None).Result;
                Assert.Equal("loaded", lease?.GetValue());
            });
        }

        [Fact]
        public void ScoredSet_KeepsEachItemOfAnEqualScore()
        {
            var set = new ScoredSet<string>();
            set.Add("a", 1);
            set.Add("b", 2);
            set.Add("c", 1);

            Assert.Equal(3, set.GetCount());
            Assert.Equal("b", set.PopMax());
            // "a" and "c" share score 1 and their pop order is not fixed, so they are sorted
            // before comparing.
            Assert.Equal(new[] { "a", "c" }, new[] { set.PopMin(), set.PopMin() }.OrderBy(i => i));
        }

        [Fact]
        public void MemoryCache_EvictsTheOldestUnreferencedEntryFirst()
        {
            var evicted = new List<string>();
            // A cap of 100 bytes fits two 40-byte entries but not three.
            var cache = new MemoryCache(new DownloadingCacheConfig { MaxMemoryCacheSize = 100 }, e => evicted.Add(e.Key));

            cache.Insert("a", new byte[40], false);
            cache.Insert("b", new byte[40], false);
            // Retrieving "a" makes it recently used, which leaves "b" as the oldest entry.
            cache.Retrieve("a");
            // Adding "c" brings the total to 120, over 100, so "b" is evicted and the total drops
            // to 80.
            cache.Insert("c", new byte[40], false);
            // A 101-byte entry is larger than the whole cap. It is not kept and evicts nothing,
            // which leaves "a" and "c" at 80 bytes.
            cache.Insert("big", new byte[101], false);

            Assert.Equal(new[] { "b" }, evicted);
            Assert.Equal((true, false, true, false), (cache.Contains("a"), cache.Contains("b"), cache.Contains("c"), cache.Contains("big")));
            Assert.Equal(80, cache.GetTotalBytes());
        }
    }
}
