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
    static class ModelLoader
    {
        public static async Task<List<ModelResource>> CollectModelNodesAsync(List<NodeSnapshot> items, CancellationToken cts)
        {
            if (items.Count == 0) return new List<ModelResource>();
            cts.ThrowIfCancellationRequested();
            var bufferWriter = new RangeCacheLoader(items[0].node.Model.GetDataSource());
            List<Task<ModelResource>> taskList = new List<Task<ModelResource>>();
            List<ModelResource> list = new List<ModelResource>();
            foreach (NodeSnapshot nodeWrapper in items)
            {
                if (nodeWrapper.lod != -1) {
                    if (!nodeWrapper.node.IsValidGeometryIndex(nodeWrapper.lod))
                        Debug.LogWarning(Messages.InvalidGeometryIndex());
                    else
                        taskList.Add(nodeWrapper.node.Geometries[nodeWrapper.lod].LoadAsync(bufferWriter, cts));
                }
            }
            try
            {
                await bufferWriter.ProcessAllAsync(cts);
            }
            catch (Exception e)
            {
                if (!cts.IsCancellationRequested)
                    Debug.LogException(e);
            }
            bool flag = true;
            foreach (Task<ModelResource> task in taskList)
            {
                try
                {
                    ModelResource resource = await task;
                    list.Add(resource);
                }
                catch (Exception)
                {
                    flag = false;
                }
            }
            if (!flag || cts.IsCancellationRequested)
            {
                foreach (ModelResource mesh in (IEnumerable<ModelResource>)list)
                    mesh.Dispose();
                cts.ThrowIfCancellationRequested();
                throw new Exception(Messages.NodeMeshesLoadFailed());
            }
            List<ModelResource> meshList = new List<ModelResource>();
            foreach (Task<ModelResource> task in taskList)
            {
                if (task.IsCompleted)
                {
                    var res = task.Result;
                    if (res != null)
                        meshList.Add(res);
                }
            }
            return meshList;
        }
        public static bool IsWithinBoundsWithMargin(Vector3 point, double margin, Valsafen.BoundingBox bb)
        {
            return point.x >= (double)bb.minX - margin && point.x <= (double)bb.maxX + margin && point.y >= (double)bb.minY - margin && point.y <= (double)bb.maxY + margin &&
                   point.z >= (double)bb.minZ - margin && point.z <= (double)bb.maxZ + margin;
        }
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
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static bool EndsWithEither(string filename, string shortSuffix, string longSuffix)
        {
            if (filename == null || filename.Length < 4) return false;
            if (filename.Length >= 5 && (filename.AsSpan(filename.Length - 5).SequenceEqual(longSuffix.AsSpan())))
                return true;
            return filename.AsSpan(filename.Length - 4).SequenceEqual(shortSuffix.AsSpan());
        }
        public static async Task<LoadResult> LoadModelAsync(IDataSource dataSource, ModelImplementation implementation, MaterialFlags flags, CancellationToken token)
        {
            await using ImporterWrapper hReadWrap = new ImporterWrapper(dataSource);

            LoadResult res = await LoadModelFromStreamAsync(hReadWrap, implementation, flags, token);
            return res;
        }
        internal static bool HasKnownSuffix(string name)
        {
            return EndsWithEither(name, Messages.JpgSuffix(), Messages.Ktx2Suffix());
        }
        internal static bool HasSuffixFromTable(string str)
        {
            return (str.Length >= 5 && (str.AsSpan(str.Length - 5).SequenceEqual(Messages.MeshSuffix().AsSpan())));
        }
        private sealed class MeshBytesHolder
        {
            // data
            public byte[] Data;

            internal byte[] Decompress()
            {
                return StreamDecompressor.Decompress(Data);
            }
        }
        private static async Task AppendFromStreamAsync(Stream stream, MemoryStream memoryStream, int count, CancellationToken cT)
        {
            memoryStream.Position = memoryStream.Length;
            try
            {
                while (count > 0)
                {
                    var readBytes = Math.Min(81920, count);
                    var bytes = ArrayPool<byte>.Shared.Rent(readBytes);
                    try
                    {
                        var actual = await stream.ReadAsync(bytes, 0, readBytes, cT);
                        if (actual == 0)
                            break;
                        await memoryStream.WriteAsync(bytes, 0, actual, cT);
                        count -= actual;
                    }
                    finally
                    {
                        ArrayPool<byte>.Shared.Return(bytes);
                    }
                }
            }
            catch (TaskCanceledException)
            {
            }
        }
        public static async Task<LoadResult> LoadModelFromStreamAsync(Stream stream, ModelImplementation implementation, MaterialFlags flags,
            CancellationToken token)
        {
            LoadResult result = new LoadResult();
            using (MemoryStream memoryStream = new MemoryStream())
            {
                try
                {
                    await ModelLoader.AppendFromStreamAsync(stream, memoryStream, 256, token);
                    if (token.IsCancellationRequested) return result;
                    if (memoryStream.Length == 0L) return result;
                    memoryStream.Position = 0L;
                    result.Header = ContainerReader.ReadHeader(new ReadOnlySpan<byte>(memoryStream.GetBuffer(), 0, (int)memoryStream.Length).ToArray());
                    string str2 = ExtractKeyParts(ComputeMd5Hex(implementation.GetStoredHashCode()));
                    if (result.Header.Uri != null) {
                        if (!result.Header.Uri.Equals(str2))
                            return result; //解析を殺す
                    }
                    long length1 = result.Header.Offset + result.Header.Size;
                    if (memoryStream.Length < length1)
                        await ModelLoader.AppendFromStreamAsync(stream, memoryStream, (int)(length1 - memoryStream.Length), token);
                    if (token.IsCancellationRequested)
                        return result;
                    memoryStream.Position = 0L;
                    result.Assets = await ContainerReader.ReadBlocksAsync(result.Header, memoryStream, token);
                    if (token.IsCancellationRequested)
                        return result;
                    // extract
                    result.AssetsByName = new Dictionary<string, BlockInfo>();
                    result.Extensions = new Dictionary<string, CachedTexture>();
                    result.Extras = new Dictionary<string, MeshLoader>();
                    foreach (BlockInfo exinf in result.Assets)
                    {
                        result.AssetsByName[exinf.Label] = exinf;
                        string name = exinf.Label;
                        if (ModelLoader.HasKnownSuffix(name)) {
                            result.Extensions.Add(name, new CachedTexture(implementation.CachePrefix, exinf));
                        }
                        else if (ModelLoader.HasSuffixFromTable(name))
                            result.Extras.Add(name, new MeshLoader(implementation.CachePrefix, exinf));
                    }
                    var inf1 = result.AssetsByName[Messages.ModelJsonBlock()];
                    BlockInfo? nullable = !(result.AssetsByName.ContainsKey(Messages.AnimationsBlock())) ? new BlockInfo?() : new BlockInfo?(result.AssetsByName[Messages.AnimationsBlock()]);
                    var length2 = !nullable.HasValue ? inf1.End : nullable.Value.End;
                    if ((long)memoryStream.Length < length2)
                        await ModelLoader.AppendFromStreamAsync(stream, memoryStream, (int)((long)length2 - (long)memoryStream.Length), token);
                    if (token.IsCancellationRequested)
                        return result;
                    MemoryStream memoryStream2 = new MemoryStream(memoryStream.GetBuffer(), (int)inf1.Offset, (int)inf1.Length, false);
                    Task<Valsafen.XrgJson.RootNode> Gl = Valsafen.XrgJson.Parse(memoryStream2, inf1.IsCompressed, token);
                    AnimationData ani = null;
                    if (nullable.HasValue) {
                        byte[] array = new byte[nullable.Value.Length];
                        try {
                            Array.Copy(memoryStream.GetBuffer(), nullable.Value.Offset, array, 0L, (int)nullable.Value.Length);
                        }
                        catch (Exception ex)
                        {
                            Debug.LogError(Messages.AnimationBlockReadFailed() + ex.Message);
                        }
                        try
                        {
                            ani = await ModelLoader.LoadAnimationAsync(array, nullable.Value.IsCompressed, implementation.GeometryTransform, token);
                        }
                        catch (Exception ex)
                        {
                            Debug.LogError(Messages.AnimationsLoadFailed() + ex.Message);
                        }
                    }
                    if (token.IsCancellationRequested)
                        return result;
                    // returns root from parallel
                    var root = await Gl;
                    var version = ModelLoader.ParseVersion(root.version);
                    result.MaterialEntries = new Dictionary<string, MaterialBuilder>();
                    if (ModelLoader.IsVersionNewer(version, new Vector3Int(0, 0, 6)))
                    {
                        foreach (var t in root.materials)
                        {
                            var (mString, material) = t;
                            result.MaterialEntries[mString] = new MaterialBuilder(mString, material, root.textures, result.Extensions, implementation.material, implementation.transparentMaterial, flags);
                        }
                    }
                    else if (ModelLoader.IsVersionNewer(version, new Vector3Int(0, 0, 4)))
                    {
                        foreach (var t in root.materials)
                        {
                            var (name, legacyMaterial) = t;
                            var matPair = ModelLoader.FindMaterialNode(root, name);
                            Valsafen.XrgJson.ModelNode node = matPair.Item1;
                            int matIndex = matPair.Item2;
                            if (node != null) {
                                result.MaterialEntries[name] = new MaterialBuilder(name, legacyMaterial, node, matIndex, result.Extensions, implementation.material, implementation.transparentMaterial, flags);
                            }
                        }
                    }
                    else
                    {
                        ModelLoader.RegisterGeometryMaterials(root, result.MaterialEntries, result.Extensions, implementation, flags);
                    }
                    if (token.IsCancellationRequested)
                        return result;
                    try
                    {
                        result.Materials = root.materials;
                        result.Root = new StreamNode(null, implementation, Messages.Empty(), root, result.Extensions, result.Extras, result.Materials, result.MaterialEntries, ani, flags);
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
        public static async Task<AnimationData> LoadAnimationAsync(byte[] avatarGltfBinary, bool isCompressed, Transform root, CancellationToken token)
        {
            MeshBytesHolder holder = new MeshBytesHolder();
            holder.Data = avatarGltfBinary;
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
            TimeBudgetPerFrameDeferAgent profiler = root.gameObject.AddComponent<TimeBudgetPerFrameDeferAgent>();
            Valsafen.GLTFast.GltfImport gltfImport = new Valsafen.GLTFast.GltfImport(null, profiler);
            bool flag = false;
            try
            {
                flag = await gltfImport.LoadGltfBinary(holder.Data, null, settings, token);
            }
            catch (Exception ex)
            {
                Debug.LogError(Messages.AnimationGltfImportFailed() + ex.Message + Messages.NewLine() + ex.StackTrace);
                return null;
            }
            if (!flag)
            {
                Debug.LogError(Messages.AnimationGltfLoadFailed());
                return null;
            }
            Valsafen.GLTFast.Schema.Root sourceRoot = gltfImport.GetSourceRoot();
            if (sourceRoot == null)
                Debug.LogError(Messages.AnimationGltfNoSourceRoot());
            IReadOnlyList<Valsafen.GLTFast.Schema.Skin> skins = sourceRoot.Skins;
            Transform[] transformArray = await Gltf.InstantiateNodes(gltfImport, root, token);
            if (transformArray == null)
            {
                Debug.LogError(Messages.AnimationNodesInstantiateFailed());
                return null;
            }
            AnimationData animationData = new AnimationData();
            animationData.bindposes = new List<Matrix4x4[]>();
            animationData.bones = new List<Transform[]>();
            animationData.rootBones = new List<Transform>();
            animationData.allBones = transformArray;
            for (int index = 0; index < skins?.Count; ++index)
            {
                animationData.bindposes.Add(gltfImport.GetBindPoses(index));
                animationData.bones.Add(new Transform[skins[index].joints.Length]);
                int index1;
                for (index1 = 0; index1 < skins[index].joints.Length; ++index1)
                    animationData.bones[index][index1] = transformArray[(int)skins[index].joints[index1]];
                List<Transform> rootBones = animationData.rootBones;
                Transform[] objArray = transformArray;
                var index2 = skins[index].skeleton;
                Transform transform = index2 < 0 ? null : objArray[(int)index2];
                rootBones.Add(transform);
            }
            return animationData;
        }
        public static bool HasRenderPipeline() => GraphicsSettings.defaultRenderPipeline != null;
        public static HashSet<StreamNode> SubtractSets(HashSet<StreamNode> source, HashSet<StreamNode> excluded)
        {
            HashSet<StreamNode> gjhashSet = new HashSet<StreamNode>();
            foreach (StreamNode i1 in source)
            {
                if (!excluded.Contains(i1))
                    gjhashSet.Add(i1);
            }
            return gjhashSet;
        }
        public static async Task CopyStreamAsync(Stream stream, MemoryStream memoryStream, int count, CancellationToken cancellationToken)
        {
            byte[] buffer = new byte[count];
            await ModelLoader.ReadExactAsync(stream, buffer, 0, count, cancellationToken);
            await memoryStream.WriteAsync(buffer, 0, count, cancellationToken);
        }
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
        public static string RandomString(int length)
        {
            string ar = Messages.RandomStringCharacters();
            char[] chArray = new char[length];
            Random random = new Random();
            for (int index = 0; index < chArray.Length; ++index)
                chArray[index] = ar[random.Next(ar.Length)];
            return new string(chArray);
        }

        public static float GetScreenAreaRatio(AbsoluteBoundingBox absBounds, Camera camera)
        {
            var areaSphere = GetProjectedRadiusRatio(absBounds, camera);
            var areaCircle = Math.PI * Math.Pow(areaSphere, 2);
            var aspect = (float)Screen.width/(float)Screen.height;
            return (float)(areaCircle/aspect);
        }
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
        public static float ClampValue(float val, float min, float max)
        {
            return min < max ? Mathf.Min(Mathf.Max(val, min), max) : Mathf.Max(Mathf.Min(val, min), max);
        }
        public static float RemapRange(float input, float inStart, float inEnd, float outStart, float outEnd)
        {
            return (input - inStart) / (inEnd - inStart) * (outEnd - outStart) + outStart;
        }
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

        public static HashSet<StreamNode> ToParentSet(List<StreamNode> nodes)
        {
            HashSet<StreamNode> ghashSet = new HashSet<StreamNode>();
            foreach (StreamNode node in nodes)
                ModelLoader.AddWithParents(node, ghashSet);
            return ghashSet;
        }
        static void AddWithParents(StreamNode node, HashSet<StreamNode> set)
        {
            set.Add(node);
            if (node.Parent != null && !set.Contains(node.Parent))
                ModelLoader.AddWithParents(node.Parent, set);
        }
        public static List<StreamNode> GetNodesAtDepth(StreamNode start, uint depth, out bool complete)
        {
            complete = true;
            List<StreamNode> gmList = new List<StreamNode>() { start };
            for (uint index1 = 0; (long)index1 < (long)depth; ++index1)
            {
                List<StreamNode> gmList2 = new List<StreamNode>();
                foreach (StreamNode gm2 in gmList)
                {
                    complete = complete & gm2.RenderChildren.Count > 0;
                    foreach (StreamNode cs in gm2.RenderChildren)
                        gmList2.Add(cs);
                }
                gmList = gmList2;
            }
            return gmList;
        }
        public static void CollectMeshNodes(StreamNode node, List<StreamNode> result)
        {
            if (node.IsValidGeometryIndex(0) && node.Geometries[0].Geometry != null)
            {
                result.Add(node);
            }
            else
            {
                foreach (StreamNode cs in node.RenderChildren)
                    ModelLoader.CollectMeshNodes(cs, result);
            }
        }
        static void AddDescendants(StreamNode node, List<StreamNode> list)
        {
            list.Add(node);
            foreach (StreamNode cs in node.RenderChildren)
                ModelLoader.AddDescendants(cs, list);
        }
        public static List<StreamNode> GetDescendants(StreamNode node)
        {
            List<StreamNode> list = new List<StreamNode>();
            ModelLoader.AddDescendants(node, list);
            return list;
        }
        public static int CountNodes(StreamNode node)
        {
            int num = 1;
            foreach (StreamNode cs in node.RenderChildren)
                num += ModelLoader.CountNodes(cs);
            return num;
        }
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
        public static bool IsVersionNewer(Vector3Int and, Vector3Int than) {
            if (and.x != than.x) return and.x > than.x;
            if (and.y != than.y) return and.y > than.y;
            if (and.z != than.z) return and.z >= than.z;
            return true;
        }
        private static readonly StringBuilderPool StringBuilders = new StringBuilderPool(5, 32);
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
        static int? mainThreadId = null;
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
        internal struct LoadResult
        {
            public StreamNode Root;
            public ResourceEntry Header;
            public List<BlockInfo> Assets;
            public Dictionary<string, BlockInfo> AssetsByName;
            public Dictionary<string, CachedTexture> Extensions;
            public Dictionary<string, MeshLoader> Extras;
            public Dictionary<string, Valsafen.TalvifenMaterial> Materials;
            public Dictionary<string, MaterialBuilder> MaterialEntries;
        }
    }
}
