/*
 * Builds one Unity material from a material description and up to ten leased textures, as a pooled
 * resource whose creation and final release are handled by the two overrides here. A constructor
 * resolves the texture references, either from per-node map arrays at a given index or from
 * texture-table ids. Each reference is looked up in a shared dictionary of cached textures and
 * given its sRGB mode. CreateResourceAsync starts every texture acquisition at once and awaits
 * each while ignoring failures; it then waits for the material description if it is still missing
 * and hands everything to the material factory. OnLastRelease destroys the material and disposes
 * every lease, and it also runs when cancellation is seen mid-build.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Valsafen;
using static Valsafen.XrgJson;
using UnityEngine;
using Object = UnityEngine.Object;

namespace App.Materials
{
    internal class MaterialBuilder : LeasePool<UnityEngine.Material>
    {
        private string _name;

        /// <summary>
        /// Source description of the material; null until supplied by a constructor or by
        /// SetSourceMaterial, and replaced by an empty description if still missing when the build
        /// resumes.
        /// </summary>
        private TalvifenMaterial _mat;

        /// <summary>
        /// Template materials passed through to the build context unchanged; which one the factory
        /// uses is decided there, not here.
        /// </summary>
        private UnityEngine.Material _standardMaterial;
        private UnityEngine.Material _transparentMaterial;
        private MaterialFlags       _flags;

        /// <summary>
        /// Completed by SetSourceMaterial so a build that started without a description can
        /// continue; only the first constructor creates it.
        /// </summary>
        private TaskCompletionSource<bool> _readyEvent;

        /// <summary>
        /// The material last built; it is non-null only between a successful build and
        /// OnLastRelease, which is what keeps GlobalMaterialCount balanced.
        /// </summary>
        private UnityEngine.Material _material;

        /// <summary>
        /// Texture sources resolved at construction; a null entry means the material has no such
        /// map and its acquire task stays null.
        /// </summary>
        private CachedTexture _albedo;
        private CachedTexture _emissive;
        private CachedTexture _metalRough;
        private CachedTexture _occlusion;
        private CachedTexture _normal;
        private CachedTexture _diffuse;
        private CachedTexture _specular;
        private CachedTexture _clearcoat;
        private CachedTexture _clearcoatRough;
        private CachedTexture _clearcoatNormal;

        /// <summary>
        /// Leases taken during the build and held until OnLastRelease disposes them, so the
        /// textures stay alive while the material uses them.
        /// </summary>
        private Lease<Texture2D> _albedoImage;
        private Lease<Texture2D> _emissiveImage;
        private Lease<Texture2D> _metalRoughImage;
        private Lease<Texture2D> _occlusionImage;
        private Lease<Texture2D> _normalImage;
        private Lease<Texture2D> _diffuseImage;
        private Lease<Texture2D> _specularImage;
        private Lease<Texture2D> _clearcoatImage;
        private Lease<Texture2D> _clearcoatRoughImage;
        private Lease<Texture2D> _clearcoatNormalImage;

        public string Name => _name;

        /// <summary>
        /// Used when the description is not yet known: it is built from node maps alone, and the
        /// build waits on the ready event for SetSourceMaterial.
        /// </summary>
        public MaterialBuilder(string name, ModelNode node, int index, Dictionary<string, CachedTexture> textures, UnityEngine.Material standardMaterial, UnityEngine.Material transparentMaterial, MaterialFlags flags)
        {
            _name = name;
            _mat = null;
            _standardMaterial = standardMaterial;
            _transparentMaterial = transparentMaterial;
            _flags = flags;
            _readyEvent = new TaskCompletionSource<bool>();
            this.SetFromNode(node, index, textures);
        }

        /// <summary>
        /// Description known up front, with textures still taken from the node's per-index map
        /// arrays.
        /// </summary>
        public MaterialBuilder(string name, TalvifenMaterial mat, ModelNode node, int index, Dictionary<string, CachedTexture> textures, UnityEngine.Material standardMaterial, UnityEngine.Material transparentMaterial, MaterialFlags flags)
        {
            _name = name;
            _mat = mat;
            _standardMaterial = standardMaterial;
            _transparentMaterial = transparentMaterial;
            _flags = flags;
            this.SetFromNode(node, index, textures);
        }
        
        /// <summary>
        /// Description known up front, with each texture found through the description's integer
        /// ids into the texture table.
        /// </summary>
        public MaterialBuilder(string name, TalvifenMaterial mat, XrgJson.Texture[] texTable, Dictionary<string, CachedTexture> textures, UnityEngine.Material standardMaterial, UnityEngine.Material transparentMaterial, MaterialFlags flags)
        {
            _name = name;
            _mat = mat;
            _standardMaterial = standardMaterial;
            _transparentMaterial = transparentMaterial;
            _flags = flags;
            this.SetFromTexTable(mat, texTable, textures);
        }

        ~MaterialBuilder()
        {
        }

        /// <summary>
        /// This is the short-circuit transition if you have all the information you need, but just didn't call the
        /// right Loader method at the right time.
        /// </summary>
        public void SetSourceMaterial(TalvifenMaterial mat)
        {
            // Must run on the main thread, where the build's continuation also reads _mat.
            ModelLoader.EnsureMainThread();
            // A description that is already set wins; later calls are ignored and the ready event
            // is not touched again.
            if(_mat != null)
            {
                return;
            }

            _mat = mat;
            // Releases a build paused at the wait in CreateResourceAsync.
            _readyEvent.SetResult(true);
        }

        /// <summary>
        /// Builds the pooled material: textures first, then the description, then the factory call.
        /// A canceled token is checked before starting, after textures and after the description
        /// wait.
        /// </summary>
        protected override async Task<UnityEngine.Material> CreateResourceAsync(RangeCacheLoader loader, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            MaterialBuildContext context = new MaterialBuildContext
            {
                Textures = new TextureSet(),
                SourceMaterial = _mat,
                StandardTemplate = _standardMaterial,
                TransparentTemplate = _transparentMaterial,
                Flags = _flags
            };

            // Fire off all of these tasks first.
            Task<Lease<Texture2D>> albedoImageTask = _albedo?.AcquireAsync(loader, ct);
            Task<Lease<Texture2D>> emissiveImageTask = _emissive?.AcquireAsync(loader, ct);
            Task<Lease<Texture2D>> metalRoughImageTask = _metalRough?.AcquireAsync(loader, ct);
            Task<Lease<Texture2D>> occlusionImageTask = _occlusion?.AcquireAsync(loader, ct);
            Task<Lease<Texture2D>> normalImageTask = _normal?.AcquireAsync(loader, ct);
            Task<Lease<Texture2D>> diffuseImageTask = _diffuse?.AcquireAsync(loader, ct);
            Task<Lease<Texture2D>> specularImageTask = _specular?.AcquireAsync(loader, ct);
            Task<Lease<Texture2D>> clearcoatImageTask = _clearcoat?.AcquireAsync(loader, ct);
            Task<Lease<Texture2D>> clearcoatRoughImageTask = _clearcoatRough?.AcquireAsync(loader, ct);
            Task<Lease<Texture2D>> clearcoatNormalImageTask = _clearcoatNormal?.AcquireAsync(loader, ct);

            // Await and null-protect
            try
            {
                // When a texture source is null its task is null, and awaiting it throws a
                // NullReferenceException that the empty catch swallows, as does any failed
                // acquisition; either way the lease field stays null and that map is simply left
                // out.
                _albedoImage = await albedoImageTask;
            }
            catch
            { }

            try
            {
                _emissiveImage = await emissiveImageTask;
            }
            catch
            { }

            try
            {
                _metalRoughImage = await metalRoughImageTask;
            }
            catch
            { }

            try
            {
                _occlusionImage = await occlusionImageTask;
            }
            catch
            { }

            try
            {
                _normalImage = await normalImageTask;
            }
            catch
            { }

            try
            {
                _diffuseImage = await diffuseImageTask;
            }
            catch
            { }

            try
            {
                _specularImage = await specularImageTask;
            }
            catch
            { }

            try
            {
                _clearcoatImage = await clearcoatImageTask;
            }
            catch
            { }

            try
            {
                _clearcoatRoughImage = await clearcoatRoughImageTask;
            }
            catch
            { }

            try
            {
                _clearcoatNormalImage = await clearcoatNormalImageTask;
            }
            catch
            { }

            // GetValue is read only from leases that arrived, so the texture set carries null for
            // every map that was absent or failed.
            context.Textures.Albedo = _albedoImage?.GetValue();
            context.Textures.Emissive = _emissiveImage?.GetValue();
            context.Textures.MetalRoughness = _metalRoughImage?.GetValue();
            context.Textures.Occlusion = _occlusionImage?.GetValue();
            context.Textures.Normal = _normalImage?.GetValue();
            context.Textures.Diffuse = _diffuseImage?.GetValue();
            context.Textures.Specular = _specularImage?.GetValue();
            context.Textures.Clearcoat = _clearcoatImage?.GetValue();
            context.Textures.ClearcoatRoughness = _clearcoatRoughImage?.GetValue();
            context.Textures.ClearcoatNormal = _clearcoatNormalImage?.GetValue();

            // Leases already acquired would otherwise be held after the throw below, so they are
            // released before cancelling.
            if (ct.IsCancellationRequested)
            {
                OnLastRelease();
            }
            ct.ThrowIfCancellationRequested();


            // The wait is needed only when no description was supplied yet, as with the first
            // constructor.
            if(_mat == null)
            {
                // Task.Delay with -1 never times out; it finishes only when the token is canceled,
                // so WhenAny returns either when SetSourceMaterial fires or when the build is
                // canceled, without throwing.
                await Task.WhenAny(_readyEvent.Task, Task.Delay(-1, ct));
            }

            // Reached without a description only when not canceled; an empty description is logged
            // and used so a material can still be produced.
            if(_mat == null && !ct.IsCancellationRequested)
            {
                Debug.LogError(ErrorMessages.Messages.MaterialDescriptionMissing());
                _mat = new TalvifenMaterial();
            }

            // Same cleanup as above, for cancellation during the description wait.
            if(ct.IsCancellationRequested)
            {
                OnLastRelease();
            }
            ct.ThrowIfCancellationRequested();


            // Refreshed because the context copied _mat before it might have been set or replaced
            // during the wait.
            context.SourceMaterial = _mat;

            _material = TimeProviders.Bootstrap.CreateMaterial(context);
            // Counted only after creation succeeds; OnLastRelease decrements only when _material
            // is non-null, so each created material is counted once each way.
            GlobalMaterialCount.Count++;
            return _material;
        }

        /// <summary>
        /// Tears down a build: destroys the material if one exists and disposes every lease taken.
        /// It is also called on cancellation, when the material may not exist yet and only some
        /// leases were acquired.
        /// </summary>
        protected override void OnLastRelease()
        {
            if(_material != null)
            {
                GlobalMaterialCount.Count--;
                // Object.Destroy is deferred and meant for play mode; outside play mode Unity
                // requires DestroyImmediate.
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(_material);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(_material);
                }
                // Cleared so a repeated call does not decrement the count or destroy again.
                _material = null;
            }

            // Leases that never arrived are null and skipped by the null-conditional calls.
            _albedoImage?.Dispose();
            _emissiveImage?.Dispose();
            _metalRoughImage?.Dispose();
            _occlusionImage?.Dispose();
            _normalImage?.Dispose();
            _diffuseImage?.Dispose();
            _specularImage?.Dispose();
            _clearcoatImage?.Dispose();
            _clearcoatRoughImage?.Dispose();
            _clearcoatNormalImage?.Dispose();

            // Removes this object from the finalization queue, so the empty finalizer does not run
            // after release.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Each map array is indexed by the material index; a missing array or one too short for
        /// the index leaves that texture null. For example, index 2 with a colorMap of length 2
        /// skips albedo.
        /// </summary>
        private void SetFromNode(ModelNode node, int index, Dictionary<string, CachedTexture> textures)
        {
            if (node.colorMap != null && node.colorMap.Length > index)
            {
                // TryGetValue writes null into the field when the name is not in the dictionary,
                // and the null-conditional call below then skips the sRGB setting.
                textures.TryGetValue(node.colorMap[index], out _albedo);
                // Color maps (albedo, emissive, diffuse, specular-glossiness) are sampled as sRGB;
                // data maps such as metal-roughness, occlusion, normal and the clearcoat maps are
                // linear.
                _albedo?.SetSrgb(true);
            }
            if (node.emissiveMap != null && node.emissiveMap.Length > index)
            {
                textures.TryGetValue(node.emissiveMap[index], out _emissive);
                _emissive?.SetSrgb(true);
            }
            if (node.metRoughMap != null && node.metRoughMap.Length > index)
            {
                textures.TryGetValue(node.metRoughMap[index], out _metalRough);
                _metalRough?.SetSrgb(false);
            }
            if (node.occlusionMap != null && node.occlusionMap.Length > index)
            {
                textures.TryGetValue(node.occlusionMap[index], out _occlusion);
                _occlusion?.SetSrgb(false);
            }
            if (node.normalMap != null && node.normalMap.Length > index)
            {
                textures.TryGetValue(node.normalMap[index], out _normal);
                _normal?.SetSrgb(false);
            }
            if (node.diffuseMap != null && node.diffuseMap.Length > index)
            {
                textures.TryGetValue(node.diffuseMap[index], out _diffuse);
                _diffuse?.SetSrgb(true);
            }
            if (node.specularGlossinessMap != null && node.specularGlossinessMap.Length > index)
            {
                textures.TryGetValue(node.specularGlossinessMap[index], out _specular);
                _specular?.SetSrgb(true);
            }

            if (node.clearcoatMap != null && node.clearcoatMap.Length > index)
            {
                textures.TryGetValue(node.clearcoatMap[index], out _clearcoat);
                _clearcoat?.SetSrgb(false);
            }

            if (node.clearcoatRoughnessMap != null && node.clearcoatRoughnessMap.Length > index)
            {
                textures.TryGetValue(node.clearcoatRoughnessMap[index], out _clearcoatRough);
                _clearcoatRough?.SetSrgb(false);
            }

            if (node.clearcoatNormalMap != null && node.clearcoatNormalMap.Length > index)
            {
                textures.TryGetValue(node.clearcoatNormalMap[index], out _clearcoatNormal);
                _clearcoatNormal?.SetSrgb(false);
            }
        }

        /// <summary>
        /// A negative id means the map is absent. Otherwise the first LOD's file name is the
        /// dictionary key; an id past the table's end or a file name not in the dictionary throws
        /// instead of returning null.
        /// </summary>
        private CachedTexture GetImageForId(int id, XrgJson.Texture[] texTable, Dictionary<string, CachedTexture> textures)
        {
            if(id < 0)
            {
                return null;
            }

            return textures[texTable[id].lods[0].file];
        }

        /// <summary>
        /// Same sRGB split as SetFromNode, with every lookup going through GetImageForId, so a bad
        /// id throws from the constructor.
        /// </summary>
        private void SetFromTexTable(TalvifenMaterial mat, XrgJson.Texture[] texTable, Dictionary<string, CachedTexture> textures)
        {
            _albedo = GetImageForId(mat.albedoMap, texTable, textures);
            _albedo?.SetSrgb(true);
            _emissive = GetImageForId(mat.emissiveMap, texTable, textures);
            _emissive?.SetSrgb(true);
            _metalRough = GetImageForId(mat.metalRoughnessMap, texTable, textures);
            _metalRough?.SetSrgb(false);
            _occlusion = GetImageForId(mat.occlusionMap, texTable, textures);
            _occlusion?.SetSrgb(false);
            _normal = GetImageForId(mat.normalMap, texTable, textures);
            _normal?.SetSrgb(false);
            _diffuse = GetImageForId(mat.diffuseMap, texTable, textures);
            _diffuse?.SetSrgb(true);
            _specular = GetImageForId(mat.specularGlossinessMap, texTable, textures);
            _specular?.SetSrgb(true);
            _clearcoat = GetImageForId(mat.clearcoatMap, texTable, textures);
            _clearcoat?.SetSrgb(false);
            _clearcoatRough = GetImageForId(mat.clearcoatRoughnessMap, texTable, textures);
            _clearcoatRough?.SetSrgb(false);
            _clearcoatNormal = GetImageForId(mat.clearcoatNormalMap, texTable, textures);
            _clearcoatNormal?.SetSrgb(false);
        }
    }
}
