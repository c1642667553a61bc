/*
 * Builds one level-of-detail entry for a model node and loads it. The constructor looks up the
 * material builder, geometry loader and material by the node's names for that level, and adds up
 * the byte size of the geometry's data block. LoadAsync starts the mesh and material acquisitions
 * together and awaits each in its own try block, so a failure or empty lease on one side is logged
 * without skipping the other. On success the caller owns both leases inside the returned
 * ModelResource; on cancellation or failure they are disposed here before the exception
 * propagates.
 */
using App.Meshes;
using ErrorMessages;
using System.Buffers;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Valsafen;
using UnityEngine;

namespace App.Materials
{
    internal class MeshInstance
    {
        /// <summary>
        /// One pool shared by all instances; each constructor call rents a set and returns it in
        /// finally, so the set must not be kept after the constructor ends.
        /// </summary>
        private static HashSetPool<BlockInfo> setPool = new HashSetPool<BlockInfo>(5, 1024);

        public StreamNode Node;
        public int Lod;
        public int TriangleCount;
        public MeshLoader Geometry;
        public TalvifenMaterial Material;
        public MaterialBuilder MaterialAsset;
        public Matrix4x4[] BindPoses;
        public long ByteSize;

        public MeshInstance(
            StreamNode node, XrgJson.ModelNode json, int lod,
            Dictionary<string, CachedTexture> textures,
            Dictionary<string, MeshLoader> meshes,
            Dictionary<string, TalvifenMaterial> materials,
            Dictionary<string, MaterialBuilder> materialBuilders,
            Matrix4x4[] bindPoses)
        {
            this.Node = node;
            this.Lod = lod;

            // Either branch throws KeyNotFoundException when materialBuilders lacks the name, and
            // indexing json.material or json.geometry throws when lod is out of range.
            if (json.material != null)
            {
                this.MaterialAsset = materialBuilders[json.material[lod]];
            }
            else
            {
                // With no material names, the builder's key comes from this level's geometry name
                // after two string replacements.
                var geometryName = json.geometry[lod];
                geometryName = geometryName.Replace(Messages.MeshSuffix(), Messages.Empty());
                geometryName = geometryName.Replace(Messages.GeometrySuffix(), Messages.MaterialSuffix());

                this.MaterialAsset = materialBuilders[geometryName];
            }
            // triangleCounts needs an entry for this lod; XrgJson fills it in with defaults for
            // older files.
            this.TriangleCount = json.triangleCounts[lod];
            // Geometry and Material are null when their lookups miss, unlike MaterialAsset;
            // LoadAsync needs Geometry to be non-null.
            this.Geometry = TryGetGeometry(json, lod, meshes);
            this.Material = TryGetMaterial(json, lod, materials);
            this.BindPoses = bindPoses;

            this.ByteSize = 0;

            var countedBlocks = setPool.Rent();

            try
            {
                // A null Geometry passes a null block and adds 0 bytes.
                ByteSize += GetBytesIfNotDuplicate(countedBlocks, Geometry?.GetBlockInfo());
            }
            finally
            {
                setPool.Return(countedBlocks);
            }
        }

        /// <summary>
        /// HashSet.Add returns false for a block already in the set, so two calls with the same
        /// 1000-byte block return 1000 and then 0.
        /// </summary>
        private long GetBytesIfNotDuplicate(HashSet<BlockInfo> countedBlocks, BlockInfo? block)
        {
            // No block, no bytes.
            if (block == null) { return 0; }

            var blockInfo = block.Value;
            if (!countedBlocks.Add(blockInfo)) { return 0; }

            // Each block is counted only once.
            return blockInfo.Length;
        }

        public async Task<ModelResource> LoadAsync(RangeCacheLoader loader, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            // The bind poses reach the loader before its acquisition starts.
            Geometry.SetBindPoses(BindPoses);

            var meshTask = Geometry.AcquireAsync(loader, ct);

            // Both acquisitions are started before either is awaited, so they run at the same
            // time.
            var materialTask = MaterialAsset.AcquireAsync(loader, ct);

            Lease<LoadedMesh> meshLease = null;
            Lease<UnityEngine.Material> materialLease = null;

            try
            {
                meshLease = await meshTask;

                // An empty mesh lease is only logged here; the combined check further down turns
                // it into a failure.
                if (meshLease == null || !meshLease.HasValue())
                {
                    UnityEngine.Debug.LogWarning(Messages.MeshLeaseEmpty());
                }
                else if (meshLease.GetValue().Material != null)
                {
                    // A material that comes with the loaded mesh is handed to the material builder
                    // as its source material.
                    MaterialAsset.SetSourceMaterial(meshLease.GetValue().Material);
                }
            }
            catch (System.Exception e)
            {
                // Errors caused by cancellation are not reported.
                if (!ct.IsCancellationRequested)
                {
                    // The exception is swallowed here, so meshLease stays null and the material
                    // await below still runs.
                    UnityEngine.Debug.LogWarning(Messages.MeshLoadFailed() + e.Message);
                }
            }

            try
            {
                materialLease = await materialTask;
                if (materialLease == null || !materialLease.HasValue())
                {
                    UnityEngine.Debug.LogWarning(Messages.MaterialLeaseEmpty());
                }
            }
            catch (System.Exception e)
            {
                // Errors caused by cancellation are not reported.
                if (!ct.IsCancellationRequested)
                {
                    UnityEngine.Debug.LogWarning(Messages.MaterialLoadFailed() + e.Message);
                }
            }

            // Release what was acquired before cancelling.
            if (ct.IsCancellationRequested)
            {
                meshLease?.Dispose();
                materialLease?.Dispose();
                // Any lease that was acquired has already been disposed, so the
                // OperationCanceledException leaves nothing for the caller to release.
                ct.ThrowIfCancellationRequested();
            }

            // Fails unless both were loaded.
            if (meshLease == null || !meshLease.HasValue() || materialLease == null || !materialLease.HasValue())
            {
                // Release what was acquired.
                meshLease?.Dispose();
                materialLease?.Dispose();

                // A generic exception, kept apart from the cancellation path above.
                throw new System.Exception(Messages.ResourceLoadFailed());
            }

            // Past this point the leases belong to the resource and this method no longer disposes
            // them.
            var resource = new ModelResource
            {
                node = this.Node,
                lod = this.Lod,
                materialAsset = this.Material
            };
            resource.meshLease = meshLease;
            resource.materialLease = materialLease;

            // The mesh's own material takes precedence.
            if (meshLease.GetValue().Material != null)
            {
                // Otherwise materialAsset keeps the material found in the constructor, which may
                // be null.
                resource.materialAsset = meshLease.GetValue().Material;
            }

            return resource;
        }

        // Returns null when the geometry is unknown.
        private static MeshLoader TryGetGeometry(XrgJson.ModelNode json, int index, Dictionary<string, MeshLoader> meshes)
        {
            // ElementOrEmpty turns a null array or an out-of-range index into a failed lookup
            // instead of an exception.
            var name = ElementOrEmpty(json.geometry, index);

            if (!string.IsNullOrWhiteSpace(name) && meshes.TryGetValue(name, out var mesh))
            {
                // The node's bounding box is set on the loader taken from the dictionary each time
                // it is found.
                mesh.SetBounds(json.boundingBox);
                return mesh;
            }

            return null;
        }

        private static TalvifenMaterial TryGetMaterial(XrgJson.ModelNode json, int index, Dictionary<string, TalvifenMaterial> materials)
        {
            var name = ElementOrEmpty(json.material, index);

            if (!string.IsNullOrWhiteSpace(name))
            {
                // A null materials dictionary returns null rather than throwing; meshes has no
                // such guard.
                if (materials != null)
                {
                    if (materials.TryGetValue(name, out var material))
                    {
                        return material;
                    }
                }
            }

            return null;
        }

        // Returns string.empty to index miss.
        private static string ElementOrEmpty(string[] strings, int index)
        {
            // For example, index 2 on a two-element array returns string.Empty.
            if (strings == null || index < 0 || index >= strings.Length)
            {
                return string.Empty;
            }

            return strings[index];
        }
    }
}
