/*
 * Builds one Unity mesh from a cached byte range and hands it out as a pooled resource through
 * LeasePool. The constructor fixes where the bytes come from. The bounds and bind poses set
 * through SetBounds and SetBindPoses are the values in effect when CreateResourceAsync runs.
 * CreateResourceAsync fetches the bytes, decodes them and builds a writable mesh, raising
 * GlobalMeshCount. OnLastRelease destroys that mesh and lowers the count again. The mesh field
 * links the two, so only the most recently created mesh is tracked for release.
 */
using System.Threading;
using System.Threading.Tasks;

using App.Meshes;

using Valsafen;

using UnityEngine;

namespace App.Materials
{
    internal class LoadedMesh
    {
        internal Mesh Mesh;
        internal TalvifenMaterial Material;
    }

    internal class MeshLoader : LeasePool<LoadedMesh>
    {
        /// <summary>
        /// Identifies the byte range that GetRangeAsync reads, together with cachePrefix.
        /// </summary>
        private readonly BlockInfo blockInfo;
        private readonly string cachePrefix;
        private BoundingBox bounds;
        private Matrix4x4[] bindPoses;
        private Mesh mesh;

        internal BlockInfo GetBlockInfo()
        {
            return this.blockInfo;
        }

        internal string GetCachePrefix()
        {
            return this.cachePrefix;
        }

        internal MeshLoader(string cachePrefix, BlockInfo blockInfo)
        {
            this.cachePrefix = cachePrefix;
            this.blockInfo = blockInfo;
        }

        ~MeshLoader()
        {
        }

        internal void SetBounds(BoundingBox bounds)
        {
            this.bounds = bounds;
        }

        internal void SetBindPoses(Matrix4x4[] bindPoses)
        {
            this.bindPoses = bindPoses;
        }

        protected override async Task<LoadedMesh> CreateResourceAsync(RangeCacheLoader loader, CancellationToken cancellationToken)
        {
            var loaded = new LoadedMesh();
            // Fails before any fetch if the lease was already cancelled, so no mesh is created and
            // no counter is touched.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var bytes = await loader.GetRangeAsync(this.GetBlockInfo(), this.GetCachePrefix(), cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                var meshResult = await MeshDecoder.DecodeMeshDataAsync(bytes, this.bounds, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                this.mesh = MeshUtility.CreateWritableMesh(meshResult, this.bindPoses);
                // Paired with the decrement in OnLastRelease; each created mesh must go through
                // that release to keep the global count balanced.
                GlobalMeshCount.Count++;
                loaded.Mesh = this.mesh;
                loaded.Material = meshResult.Material;
            }
            catch (System.Exception)
            {
                // When cancellation is requested, the error is swallowed so the cleanup below runs
                // and the caller sees an OperationCanceledException instead of the original
                // failure.
                if (!cancellationToken.IsCancellationRequested)
                    throw;
            }

            // A cancel that arrives after the mesh was built would otherwise leak it and its
            // count. OnLastRelease destroys the mesh before the cancellation is thrown.
            if (cancellationToken.IsCancellationRequested)
            {
                this.OnLastRelease();
                cancellationToken.ThrowIfCancellationRequested();
            }

            return loaded;
        }

        protected override void OnLastRelease()
        {
            // A null mesh means nothing was created or it was already released, so the counter is
            // not lowered twice.
            if (this.mesh is not null)
            {
                GlobalMeshCount.Count--;
                // Destroy is deferred and meant for play mode, while edit-mode code must use
                // DestroyImmediate.
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(this.mesh);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(this.mesh);
                }

                this.mesh = null;
            }

            System.GC.SuppressFinalize(this);
        }
    }
}
