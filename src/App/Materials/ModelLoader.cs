/*
 * Loads streamed 3D models from a block container and provides helpers for working with the
 * resulting node tree. The main path reads a small header from a stream and compares its key with
 * one derived from an MD5 of the implementation's stored hash code. It then reads the block region
 * and only as many further bytes as the model JSON and optional animation block need. The JSON
 * parse and the glTF animation import feed material builders, chosen by format version, and the
 * StreamNode root returned in LoadResult. LoadNodeResourcesAsync batches per-node geometry loads
 * through one shared range loader and disposes partial results on failure. The remaining methods
 * cover tree walks, screen-coverage math, version parsing and small stream or string utilities;
 * mainThreadId is static state recorded by the first EnsureMainThread call.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Meshes;
using ErrorMessages;
using Valsafen;
using Valsafen.GLTFast;
using TimeProviders;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;
using Random = System.Random;

namespace App.Materials
{
    /// <summary>
    /// Holds no instance state; its only static fields are the StringBuilder pool and the recorded
    /// main-thread id.
    /// </summary>
    static class ModelLoader
    {
        /// <summary>
        /// Loads the geometry selected by each snapshot's lod and returns the resources in snapshot
        /// order. Every load is queued on one RangeCacheLoader built from the first item's model
        /// data source, so all items are expected to share that model. Either every queued load
        /// succeeds and the results are returned, or the partial results are disposed and the
        /// method throws.
        /// </summary>
        public static async Task<List<ModelResource>> LoadNodeResourcesAsync(List<NodeSnapshot> items, CancellationToken ct)
        {
            // An empty list returns early, which also keeps items[0] below from being read on an
            // empty list.
            if (items.Count == 0) return new List<ModelResource>();
            ct.ThrowIfCancellationRequested();
            // Each LoadAsync call receives this loader before ProcessAllAsync runs, so all loads
            // are registered first and the loader is then processed once for all of them.
            var rangeLoader = new RangeCacheLoader(items[0].node.Model.GetDataSource());
            List<Task<ModelResource>> loadTasks = new List<Task<ModelResource>>();
            List<ModelResource> loaded = new List<ModelResource>();
            foreach (NodeSnapshot snapshot in items)
            {
                // An lod of -1 requests no geometry for this node. An out-of-range index only logs
                // a warning, and that snapshot is skipped.
                if (snapshot.lod != -1) {
                    if (!snapshot.node.IsValidGeometryIndex(snapshot.lod))
                        Debug.LogWarning(Messages.InvalidGeometryIndex());
                    else
                        loadTasks.Add(snapshot.node.Geometries[snapshot.lod].LoadAsync(rangeLoader, ct));
                }
            }
            // Processing errors are logged unless cancellation was requested, and they are not
            // rethrown. Success is judged below by awaiting each load task.
            try
            {
                await rangeLoader.ProcessAllAsync(ct);
            }
            catch (Exception e)
            {
                if (!ct.IsCancellationRequested)
                    Debug.LogException(e);
            }
            // Every task is awaited even after one fails, so all successful resources are
            // collected and can be disposed together.
            bool allLoaded = true;
            foreach (Task<ModelResource> task in loadTasks)
            {
                try
                {
                    loaded.Add(await task);
                }
                catch (Exception)
                {
                    allLoaded = false;
                }
            }
            // On failure or cancellation the resources already loaded are disposed. Cancellation
            // then surfaces as OperationCanceledException; otherwise a general exception is
            // thrown.
            if (!allLoaded || ct.IsCancellationRequested)
            {
                foreach (ModelResource resource in loaded)
                    resource.Dispose();
                ct.ThrowIfCancellationRequested();
                throw new Exception(Messages.NodeMeshesLoadFailed());
            }
            // Every task has completed successfully by this point, so Result does not block; null
            // results are dropped.
            List<ModelResource> resources = new List<ModelResource>();
            foreach (Task<ModelResource> task in loadTasks)
            {
                if (task.IsCompleted)
                {
                    var resource = task.Result;
                    if (resource != null)
                        resources.Add(resource);
                }
            }
            return resources;
        }
        /// <summary>
        /// Performs an inclusive axis-aligned test with the box grown by margin on every side. For
        /// example, with minX 0, maxX 10 and margin 0.5, any x from -0.5 to 10.5 passes. A negative
        /// margin shrinks the box.
        /// </summary>
        public static bool IsWithinBoundsWithMargin(Vector3 point, double margin, Valsafen.BoundingBox bb)
        {
            return point.x >= bb.minX - margin && point.x <= bb.maxX + margin && point.y >= bb.minY - margin && point.y <= bb.maxY + margin &&
                   point.z >= bb.minZ - margin && point.z <= bb.maxZ + margin;
        }
        /// <summary>
        /// Runs func on the thread pool, except on WebGL, where it runs synchronously on the
        /// calling thread and its result or cancellation is wrapped in a completed task. An
        /// already-cancelled token returns a cancelled task without calling func. On WebGL,
        /// exceptions other than OperationCanceledException propagate directly from this call
        /// rather than through the task.
        /// </summary>
        public static Task<T> RunOnBackgroundThread<T>(Func<T> func, CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested)
                return Task.FromCanceled<T>(cancellationToken);
            if (Application.platform == RuntimePlatform.WebGLPlayer)
            {
                try
                {
                    T result = func.Invoke();
                    return Task.FromResult(result);
                }
                catch (OperationCanceledException)
                {
                    return Task.FromCanceled<T>(cancellationToken);
                }
            }
            else
                return Task.Run<T>(func, cancellationToken);
        }
        /// <summary>
        /// Matches when filename ends with longSuffix, judged on its last five characters, or with
        /// shortSuffix, judged on its last four. Null and names shorter than four characters return
        /// false. Because only fixed-length tails are compared, the suffixes can only match if they
        /// are exactly five and four characters long.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static bool EndsWithEither(string filename, string shortSuffix, string longSuffix)
        {
            if (filename == null || filename.Length < 4) return false;
            if (filename.Length >= 5 && (filename.AsSpan(filename.Length - 5).SequenceEqual(longSuffix.AsSpan())))
                return true;
            return filename.AsSpan(filename.Length - 4).SequenceEqual(shortSuffix.AsSpan());
        }
        /// <summary>
        /// Wraps the data source in an ImporterWrapper stream, which is disposed asynchronously
        /// after the whole load has finished.
        /// </summary>
        public static async Task<LoadResult> LoadModelAsync(IDataSource dataSource, ModelImplementation implementation, MaterialFlags flags, CancellationToken token)
        {
            await using ImporterWrapper stream = new ImporterWrapper(dataSource);

            return await LoadModelFromStreamAsync(stream, implementation, flags, token);
        }
        /// <summary>
        /// Passes Messages.JpgSuffix as the four-character suffix and Messages.Ktx2Suffix as the
        /// five-character one.
        /// </summary>
        internal static bool HasTextureSuffix(string name)
        {
            return EndsWithEither(name, Messages.JpgSuffix(), Messages.Ktx2Suffix());
        }
        /// <summary>
        /// Compares the last five characters with Messages.MeshSuffix. Unlike EndsWithEither, it
        /// has no null check.
        /// </summary>
        internal static bool HasMeshSuffix(string name)
        {
            return (name.Length >= 5 && (name.AsSpan(name.Length - 5).SequenceEqual(Messages.MeshSuffix().AsSpan())));
        }
        /// <summary>
        /// Carries the animation bytes so the Task.Run lambda can replace them with the
        /// decompressed array.
        /// </summary>
        private sealed class GltfBytesHolder
        {
            // data
            public byte[] Data;

            internal byte[] Decompress()
            {
                return StreamDecompressor.Decompress(Data);
            }
        }
        /// <summary>
        /// Appends up to count bytes from stream to the end of memoryStream in chunks of at most
        /// 81920 bytes, returning each pooled buffer after its chunk. It stops early at end of
        /// stream, so fewer bytes may be appended. Cancellation that surfaces as
        /// TaskCanceledException is swallowed, so callers check the token afterward.
        /// </summary>
        private static async Task AppendFromStreamAsync(Stream stream, MemoryStream memoryStream, int count, CancellationToken ct)
        {
            // Writes always go to the end, whatever Position an earlier reader left behind.
            memoryStream.Position = memoryStream.Length;
            try
            {
                while (count > 0)
                {
                    var chunkSize = Math.Min(81920, count);
                    // Rent may return a larger array, so the read asks for only chunkSize bytes.
                    var chunk = ArrayPool<byte>.Shared.Rent(chunkSize);
                    try
                    {
                        var read = await stream.ReadAsync(chunk, 0, chunkSize, ct);
                        if (read == 0)
                            break;
                        await memoryStream.WriteAsync(chunk, 0, read, ct);
                        count -= read;
                    }
                    finally
                    {
                        ArrayPool<byte>.Shared.Return(chunk);
                    }
                }
            }
            catch (TaskCanceledException)
            {
            }
        }
        /// <summary>
        /// Reads the container in steps: 256 bytes for the header, then up to the end of the region
        /// ReadBlocksAsync needs, then up to the end of the animations block if one exists, or
        /// otherwise the end of the model JSON block. Textures and meshes are registered by name
        /// suffix as CachedTexture and MeshLoader objects before the JSON root drives material
        /// builders and the StreamNode tree. Cancellation, a key mismatch or any exception returns
        /// the partly filled result instead of throwing, so callers must check which fields are
        /// set.
        /// </summary>
        public static async Task<LoadResult> LoadModelFromStreamAsync(Stream stream, ModelImplementation implementation, MaterialFlags flags,
            CancellationToken token)
        {
            LoadResult result = new LoadResult();
            using (MemoryStream memoryStream = new MemoryStream())
            {
                try
                {
                    await ModelLoader.AppendFromStreamAsync(stream, memoryStream, 256, token);
                    // An empty stream or a cancelled read returns a result with no Header.
                    if (token.IsCancellationRequested) return result;
                    if (memoryStream.Length == 0L) return result;
                    memoryStream.Position = 0L;
                    // Copies only the bytes read so far, because GetBuffer can be longer than
                    // Length.
                    result.Header = ContainerReader.ReadHeader(new ReadOnlySpan<byte>(memoryStream.GetBuffer(), 0, (int)memoryStream.Length).ToArray());
                    // The expected key is 16 characters taken from the MD5 hex of the
                    // implementation's stored hash code. A header with a null key skips the check.
                    string expectedKey = ExtractKeyParts(ComputeMd5Hex(implementation.GetStoredHashCode()));
                    if (result.Header.Key != null) {
                        if (!result.Header.Key.Equals(expectedKey))
                            return result; //解析を殺す
                    }
                    // Fetches only the missing bytes. For example, Offset 16 and Size 400 give an
                    // end of 416; with 256 bytes already read, 160 more are appended.
                    long directoryEnd = result.Header.Offset + result.Header.Size;
                    if (memoryStream.Length < directoryEnd)
                        await ModelLoader.AppendFromStreamAsync(stream, memoryStream, (int)(directoryEnd - memoryStream.Length), token);
                    if (token.IsCancellationRequested)
                        return result;
                    memoryStream.Position = 0L;
                    result.Assets = await ContainerReader.ReadBlocksAsync(result.Header, memoryStream, token);
                    if (token.IsCancellationRequested)
                        return result;
                    // extract
                    result.AssetsByName = new Dictionary<string, BlockInfo>();
                    result.Textures = new Dictionary<string, CachedTexture>();
                    result.Meshes = new Dictionary<string, MeshLoader>();
                    // A later block with the same label overwrites AssetsByName. A duplicate
                    // texture or mesh label makes Dictionary.Add throw, and the outer catch logs
                    // it.
                    foreach (BlockInfo block in result.Assets)
                    {
                        result.AssetsByName[block.Label] = block;
                        string name = block.Label;
                        if (ModelLoader.HasTextureSuffix(name)) {
                            result.Textures.Add(name, new CachedTexture(implementation.CachePrefix, block));
                        }
                        else if (ModelLoader.HasMeshSuffix(name))
                            result.Meshes.Add(name, new MeshLoader(implementation.CachePrefix, block));
                    }
                    // The model JSON block must exist; if it is missing, KeyNotFoundException is
                    // caught and logged by the outer handler.
                    var modelJsonBlock = result.AssetsByName[Messages.ModelJsonBlock()];
                    BlockInfo? animationsBlock = !(result.AssetsByName.ContainsKey(Messages.AnimationsBlock())) ? new BlockInfo?() : new BlockInfo?(result.AssetsByName[Messages.AnimationsBlock()]);
                    // For example, a JSON block ending at 5000 and an animations block ending at
                    // 12000 mean the stream is read up to 12000.
                    var requiredLength = !animationsBlock.HasValue ? modelJsonBlock.End : animationsBlock.Value.End;
                    if (memoryStream.Length < requiredLength)
                        await ModelLoader.AppendFromStreamAsync(stream, memoryStream, (int)(requiredLength - memoryStream.Length), token);
                    if (token.IsCancellationRequested)
                        return result;
                    // Reads the JSON bytes in place from the shared buffer. The view stays valid
                    // because memoryStream is not appended to after this point, so the buffer is
                    // not reallocated.
                    MemoryStream jsonStream = new MemoryStream(memoryStream.GetBuffer(), (int)modelJsonBlock.Offset, (int)modelJsonBlock.Length, false);
                    // The parse is started before the animation import and awaited after it, so
                    // the two can overlap.
                    Task<Valsafen.XrgJson.RootNode> parseTask = Valsafen.XrgJson.Parse(jsonStream, modelJsonBlock.IsCompressed, token);
                    AnimationData animation = null;
                    if (animationsBlock.HasValue) {
                        byte[] animationBytes = new byte[animationsBlock.Value.Length];
                        try {
                            Array.Copy(memoryStream.GetBuffer(), animationsBlock.Value.Offset, animationBytes, 0L, (int)animationsBlock.Value.Length);
                        }
                        catch (Exception ex)
                        {
                            Debug.LogError(Messages.AnimationBlockReadFailed() + ex.Message);
                        }
                        try
                        {
                            // An animation failure is logged and leaves animation null; the model
                            // still loads without it.
                            animation = await ModelLoader.LoadAnimationAsync(animationBytes, animationsBlock.Value.IsCompressed, implementation.GeometryTransform, token);
                        }
                        catch (Exception ex)
                        {
                            Debug.LogError(Messages.AnimationsLoadFailed() + ex.Message);
                        }
                    }
                    if (token.IsCancellationRequested)
                        return result;
                    // returns root from parallel
                    var root = await parseTask;
                    var version = ModelLoader.ParseVersion(root.version);
                    result.MaterialEntries = new Dictionary<string, MaterialBuilder>();
                    // Version 0.0.6 and later resolve materials against root.textures. From 0.0.4
                    // up to that, legacy materials are matched to the first node that lists them.
                    // Older files derive materials from geometry names.
                    if (ModelLoader.IsVersionAtLeast(version, new Vector3Int(0, 0, 6)))
                    {
                        foreach (var entry in root.materials)
                        {
                            var (name, material) = entry;
                            result.MaterialEntries[name] = new MaterialBuilder(name, material, root.textures, result.Textures, implementation.material, implementation.transparentMaterial, flags);
                        }
                    }
                    else if (ModelLoader.IsVersionAtLeast(version, new Vector3Int(0, 0, 4)))
                    {
                        foreach (var entry in root.materials)
                        {
                            var (name, legacyMaterial) = entry;
                            var matPair = ModelLoader.FindMaterialNode(root, name);
                            Valsafen.XrgJson.ModelNode node = matPair.Item1;
                            int matIndex = matPair.Item2;
                            // A material that no node references gets no builder.
                            if (node != null) {
                                result.MaterialEntries[name] = new MaterialBuilder(name, legacyMaterial, node, matIndex, result.Textures, implementation.material, implementation.transparentMaterial, flags);
                            }
                        }
                    }
                    else
                    {
                        ModelLoader.RegisterGeometryMaterials(root, result.MaterialEntries, result.Textures, implementation, flags);
                    }
                    if (token.IsCancellationRequested)
                        return result;
                    try
                    {
                        result.Materials = root.materials;
                        result.Root = new StreamNode(null, implementation, Messages.Empty(), root, result.Textures, result.Meshes, result.Materials, result.MaterialEntries, animation, flags);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError(Messages.NodeTreeBuildFailed() + ex.Message);
                    }
                }
                catch (Exception ex2)
                {
                    Debug.LogException(ex2);
                }
                return result;
            }
        }
        /// <summary>
        /// Decompresses the glTF binary when needed, imports it with legacy animation and
        /// instantiates its nodes under root. For each skin it collects bind poses, joint
        /// transforms and the skeleton root. It returns null outside play mode, on null data, or
        /// when decompression, import or node instantiation fails. Each call that passes the first
        /// checks adds a TimeBudgetPerFrameDeferAgent component to root's GameObject.
        /// </summary>
        public static async Task<AnimationData> LoadAnimationAsync(byte[] gltfBinary, bool isCompressed, Transform root, CancellationToken token)
        {
            GltfBytesHolder holder = new GltfBytesHolder();
            holder.Data = gltfBinary;
            if (!Application.isPlaying || holder.Data == null)
                return null;
            if (isCompressed)
                holder.Data = await Task.Run(() => holder.Decompress());
            if (holder.Data == null)
            {
                Debug.LogError(Messages.AnimationDecompressionFailed());
                return null;
            }
            ImportSettings settings = new ImportSettings()
            {
                AnimationMethod = AnimationMethod.Legacy
            };
            TimeBudgetPerFrameDeferAgent deferAgent = root.gameObject.AddComponent<TimeBudgetPerFrameDeferAgent>();
            Valsafen.GLTFast.GltfImport gltfImport = new Valsafen.GLTFast.GltfImport(null, deferAgent);
            bool loaded = false;
            try
            {
                loaded = await gltfImport.LoadGltfBinary(holder.Data, null, settings, token);
            }
            catch (Exception ex)
            {
                Debug.LogError(Messages.AnimationGltfImportFailed() + ex.Message + Messages.NewLine() + ex.StackTrace);
                return null;
            }
            if (!loaded)
            {
                Debug.LogError(Messages.AnimationGltfLoadFailed());
                return null;
            }
            Valsafen.GLTFast.Schema.Root sourceRoot = gltfImport.GetSourceRoot();
            if (sourceRoot == null)
                Debug.LogError(Messages.AnimationGltfNoSourceRoot());
            IReadOnlyList<Valsafen.GLTFast.Schema.Skin> skins = sourceRoot.Skins;
            Transform[] nodes = await Gltf.InstantiateNodes(gltfImport, root, token);
            if (nodes == null)
            {
                Debug.LogError(Messages.AnimationNodesInstantiateFailed());
                return null;
            }
            AnimationData animationData = new AnimationData();
            animationData.bindposes = new List<Matrix4x4[]>();
            animationData.bones = new List<Transform[]>();
            animationData.rootBones = new List<Transform>();
            animationData.allBones = nodes;
            // When skins is null, the lifted comparison with null is false, so no skin is
            // collected.
            for (int skin = 0; skin < skins?.Count; ++skin)
            {
                animationData.bindposes.Add(gltfImport.GetBindPoses(skin));
                animationData.bones.Add(new Transform[skins[skin].joints.Length]);
                for (int joint = 0; joint < skins[skin].joints.Length; ++joint)
                    animationData.bones[skin][joint] = nodes[(int)skins[skin].joints[joint]];
                var skeleton = skins[skin].skeleton;
                // A negative skeleton index is stored as null, which keeps rootBones aligned with
                // bones.
                animationData.rootBones.Add(skeleton < 0 ? null : nodes[skeleton]);
            }
            return animationData;
        }
        public static bool HasRenderPipeline() => GraphicsSettings.defaultRenderPipeline != null;
        /// <summary>
        /// Builds a new set of the nodes in source that are not in excluded; neither input is
        /// changed.
        /// </summary>
        public static HashSet<StreamNode> SubtractSets(HashSet<StreamNode> source, HashSet<StreamNode> excluded)
        {
            HashSet<StreamNode> result = new HashSet<StreamNode>();
            foreach (StreamNode node in source)
            {
                if (!excluded.Contains(node))
                    result.Add(node);
            }
            return result;
        }
        /// <summary>
        /// Reads exactly count bytes into a fresh buffer and then writes them at memoryStream's
        /// current position. A stream that ends too soon throws EndOfStreamException, and nothing
        /// is written.
        /// </summary>
        public static async Task CopyStreamAsync(Stream stream, MemoryStream memoryStream, int count, CancellationToken cancellationToken)
        {
            byte[] buffer = new byte[count];
            await ModelLoader.ReadExactAsync(stream, buffer, 0, count, cancellationToken);
            await memoryStream.WriteAsync(buffer, 0, count, cancellationToken);
        }
        /// <summary>
        /// Loops because ReadAsync may return fewer bytes than requested; a read of zero means the
        /// stream ended before length bytes arrived.
        /// </summary>
        public static async Task ReadExactAsync(Stream stream, byte[] buffer, int offset, int length, CancellationToken ct)
        {
            int totalRead = 0;
            while (totalRead < length)
            {
                int read = await stream.ReadAsync(buffer, offset + totalRead, length - totalRead, ct);
                if (read == 0)
                    throw new EndOfStreamException();
                totalRead += read;
            }
        }
        /// <summary>
        /// Draws each character uniformly from Messages.RandomStringCharacters using a new
        /// System.Random per call; a length of 0 gives an empty string.
        /// </summary>
        public static string RandomString(int length)
        {
            string characters = Messages.RandomStringCharacters();
            char[] chars = new char[length];
            Random random = new Random();
            for (int index = 0; index < chars.Length; ++index)
                chars[index] = characters[random.Next(characters.Length)];
            return new string(chars);
        }

        /// <summary>
        /// Turns the projected radius r, a fraction of screen height, into a disc area πr² divided
        /// by the aspect ratio. For example, r 0.25 on a 16:9 screen gives 0.196 / 1.778 ≈ 0.110.
        /// </summary>
        public static float GetScreenAreaRatio(AbsoluteBoundingBox absBounds, Camera camera)
        {
            var radiusRatio = GetProjectedRadiusRatio(absBounds, camera);
            var areaCircle = Math.PI * Math.Pow(radiusRatio, 2);
            var aspect = (float)Screen.width/(float)Screen.height;
            return (float)(areaCircle/aspect);
        }
        /// <summary>
        /// Computes the bounding sphere's projected radius as a fraction of viewport height, using
        /// the tangent distance: cot(fov/2)·R/√(d²−R²), halved. It returns 0 when the radius
        /// exceeds the distance to the center. For example, fov 60, R 1 and d 2 give
        /// 1.732·1/1.732·0.5 = 0.5.
        /// </summary>
        public static double GetProjectedRadiusRatio(AbsoluteBoundingBox absBounds, Camera camera)
        {
            var rad = camera.fieldOfView/2f*Math.PI/180d;
            var dist = Vector3.Distance(absBounds.Center,camera.transform.position);
            if (absBounds.Radius > dist)
                return 0d;

            var cotan = 1d / Math.Tan(rad);
            var a = cotan * absBounds.Radius;
            var b = Math.Sqrt(Math.Pow(dist, 2) - Math.Pow(absBounds.Radius, 2));
            return a/b*0.5f;
        }
        /// <summary>
        /// Picks the median through min and max. For example, (5, 1, 3) has b &lt; c, so min(max(5,
        /// 1), 3) = 3.
        /// </summary>
        public static float Median(float a, float b, float c)
        {
            return b < c ? Mathf.Min(Mathf.Max(a, b), c) : Mathf.Max(Mathf.Min(a, b), c);
        }
        /// <summary>
        /// Maps linearly without clamping; 5 in 0..10 to 100..200 gives 150. Equal inStart and
        /// inEnd divide by zero and give Infinity or NaN.
        /// </summary>
        public static float RemapRange(float input, float inStart, float inEnd, float outStart, float outEnd)
        {
            return (input - inStart) / (inEnd - inStart) * (outEnd - outStart) + outStart;
        }
        /// <summary>
        /// Walks the tree depth first and derives a material key from each geometry name by
        /// removing the mesh suffix and replacing the geometry suffix with the material suffix. The
        /// first geometry to produce a key creates its builder, and later ones are skipped.
        /// </summary>
        public static void RegisterGeometryMaterials(Valsafen.XrgJson.ModelNode modelNode, Dictionary<string, MaterialBuilder> builders,
            Dictionary<string, CachedTexture> textures, ModelImplementation implementation, MaterialFlags flags)
        {
            for (int index = 0; index < modelNode.geometry.Length; ++index)
            {
                string key = modelNode.geometry[index];
                key = key.Replace(Messages.MeshSuffix(), Messages.Empty());
                key = key.Replace(Messages.GeometrySuffix(), Messages.MaterialSuffix());
                if (!builders.ContainsKey(key))
                    builders[key] = new MaterialBuilder(key, modelNode, index, textures, implementation.material, implementation.transparentMaterial, flags);
            }
            if (modelNode.children == null)
                return;
            foreach (var child in modelNode.children)
                RegisterGeometryMaterials(child, builders, textures, implementation, flags);
        }
        
        /// <summary>
        /// Searches depth first, checking a node's own material list before its children, and
        /// returns the first node and index that list materialName, or (null, -1) if none does.
        /// </summary>
        public static (Valsafen.XrgJson.ModelNode, int) FindMaterialNode(Valsafen.XrgJson.ModelNode node, string materialName)
        {
            if (node.material != null) {
                for (var i = 0; i < node.material.Length; i++) {
                    if (node.material[i] == materialName)
                        return (node, i);
                }
            }

            if (node.children != null) {
                foreach (var child in node.children) {
                    var (childNode, index) = FindMaterialNode(child, materialName);
                    if (childNode != null)
                        return (childNode, index);
                }
            }

            return (null, -1);
        }

        /// <summary>
        /// Collects the given nodes plus all their ancestors up to the root, each only once.
        /// </summary>
        public static HashSet<StreamNode> ToSetWithAncestors(List<StreamNode> nodes)
        {
            HashSet<StreamNode> result = new HashSet<StreamNode>();
            foreach (StreamNode node in nodes)
                ModelLoader.AddWithAncestors(node, result);
            return result;
        }
        static void AddWithAncestors(StreamNode node, HashSet<StreamNode> set)
        {
            set.Add(node);
            // Stopping at a parent already in the set avoids walking a shared ancestor chain
            // again.
            if (node.Parent != null && !set.Contains(node.Parent))
                ModelLoader.AddWithAncestors(node.Parent, set);
        }
        /// <summary>
        /// Returns the nodes exactly depth levels below start, following RenderChildren; a depth of
        /// 0 returns start alone. complete becomes false when any node on a level above the result
        /// has no render children, meaning a branch ended early.
        /// </summary>
        public static List<StreamNode> GetNodesAtDepth(StreamNode start, uint depth, out bool complete)
        {
            complete = true;
            List<StreamNode> level = new List<StreamNode>() { start };
            for (uint index = 0; index < depth; ++index)
            {
                List<StreamNode> nextLevel = new List<StreamNode>();
                foreach (StreamNode node in level)
                {
                    complete = complete & node.RenderChildren.Count > 0;
                    foreach (StreamNode child in node.RenderChildren)
                        nextLevel.Add(child);
                }
                level = nextLevel;
            }
            return level;
        }
        public static void CollectMeshNodes(StreamNode node, List<StreamNode> result)
        {
            // Stops descending at the first node with geometry at index 0, so mesh nodes beneath
            // it are not collected.
            if (node.IsValidGeometryIndex(0) && node.Geometries[0].Geometry != null)
            {
                result.Add(node);
            }
            else
            {
                foreach (StreamNode child in node.RenderChildren)
                    ModelLoader.CollectMeshNodes(child, result);
            }
        }
        /// <summary>
        /// Adds in pre-order, each node before its descendants.
        /// </summary>
        static void AddDescendants(StreamNode node, List<StreamNode> list)
        {
            list.Add(node);
            foreach (StreamNode child in node.RenderChildren)
                ModelLoader.AddDescendants(child, list);
        }
        public static List<StreamNode> GetDescendants(StreamNode node)
        {
            List<StreamNode> list = new List<StreamNode>();
            ModelLoader.AddDescendants(node, list);
            return list;
        }
        /// <summary>
        /// Counts the node itself plus every node below it through RenderChildren.
        /// </summary>
        public static int CountNodes(StreamNode node)
        {
            int count = 1;
            foreach (StreamNode child in node.RenderChildren)
                count += ModelLoader.CountNodes(child);
            return count;
        }
        /// <summary>
        /// Parses "x.y.z" and stops at the first missing or non-numeric part, leaving that part and
        /// the later ones at 0. For example, "1.2" gives (1, 2, 0) and null gives (0, 0, 0).
        /// </summary>
        public static Vector3Int ParseVersion(string version)
        {
            int x = 0, y = 0, z = 0;
            try
            {
                var split = version.Split('.');
                x = int.Parse(split[0]);
                y = int.Parse(split[1]);
                z = int.Parse(split[2]);
            }
            catch
            {
            }
            return new Vector3Int(x, y, z);
        }
        /// <summary>
        /// Compares x, then y, then z; equal versions count as at least the minimum.
        /// </summary>
        public static bool IsVersionAtLeast(Vector3Int version, Vector3Int minimum) {
            if (version.x != minimum.x) return version.x > minimum.x;
            if (version.y != minimum.y) return version.y > minimum.y;
            if (version.z != minimum.z) return version.z >= minimum.z;
            return true;
        }
        private static readonly StringBuilderPool StringBuilders = new StringBuilderPool(5, 32);
        /// <summary>
        /// Hashes the UTF-8 bytes with MD5 and appends each of the 16 hash bytes formatted with
        /// Messages.HexByteFormat, using a pooled builder that is returned in finally.
        /// </summary>
        public static string ComputeMd5Hex(string text)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(text);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                var sb = StringBuilders.Rent();
                try
                {
                    for (int i = 0; i < hashBytes.Length; i++)
                    {
                        sb.Append(hashBytes[i].ToString(Messages.HexByteFormat()));
                    }
                    return sb.ToString();
                }
                finally
                {
                    StringBuilders.Return(sb);
                }
            }
        }
        /// <summary>
        /// Set by the first EnsureMainThread call, so that first call must come from the main
        /// thread.
        /// </summary>
        static int? mainThreadId = null;
        /// <summary>
        /// Records the calling thread on first use. On later calls from any other thread it logs an
        /// error and throws InvalidOperationException.
        /// </summary>
        public static void EnsureMainThread()
        {
	        int currentThreadId = Thread.CurrentThread.ManagedThreadId;
	        if (mainThreadId is int id)
	        {
		        if (currentThreadId != id)
		        {
			        Debug.LogError(Messages.NotOnMainThread());
			        throw new InvalidOperationException(Messages.NotOnMainThread()); 
		        }
	        }
	        else
	        {
		        mainThreadId = currentThreadId;
	        }
        }
        /// <summary>
        /// Takes characters 0–3, 6–7, 10–13, 18–21 and 24–25 of hash, 16 characters in all. hash
        /// must be at least 26 characters long, or Append throws ArgumentOutOfRangeException.
        /// </summary>
        internal static string ExtractKeyParts(string hash)
        {
            var sb = StringBuilders.Rent();
            try
            {
                sb.Append(hash, 0, 4);
                sb.Append(hash, 6, 2);
                sb.Append(hash, 10, 4);
                sb.Append(hash, 18, 4);
                sb.Append(hash, 24, 2);
                return sb.ToString();
            }
            finally
            {
                StringBuilders.Return(sb);
            }
        }
        /// <summary>
        /// Filled step by step by LoadModelFromStreamAsync. Fields set before an early return or
        /// exception stay set and later ones stay null, and Root is assigned only once all earlier
        /// steps have passed.
        /// </summary>
        internal struct LoadResult
        {
            public StreamNode Root;
            public ResourceEntry Header;
            public List<BlockInfo> Assets;
            public Dictionary<string, BlockInfo> AssetsByName;
            public Dictionary<string, CachedTexture> Textures;
            public Dictionary<string, MeshLoader> Meshes;
            public Dictionary<string, Valsafen.TalvifenMaterial> Materials;
            public Dictionary<string, MaterialBuilder> MaterialEntries;
        }
    }
}
