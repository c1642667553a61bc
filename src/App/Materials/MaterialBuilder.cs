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

        private TalvifenMaterial _mat;

        private UnityEngine.Material _standardMaterial;
        private UnityEngine.Material _shaderMaterial;
        private MaterialFlags       _flags;

        private TaskCompletionSource<bool> _readyEvent;

        private UnityEngine.Material _material;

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

        public MaterialBuilder(string name, ModelNode matDesc, int index, Dictionary<string, CachedTexture> textures, UnityEngine.Material standardMaterial, UnityEngine.Material shaderMaterial, MaterialFlags flags)
        {
            _name = name;
            _mat = null;
            _standardMaterial = standardMaterial;
            _shaderMaterial = shaderMaterial;
            _flags = flags;
            _readyEvent = new TaskCompletionSource<bool>();
            this.SetFromNode(matDesc, index, textures);
        }

        public MaterialBuilder(string name, TalvifenMaterial mat, ModelNode matDesc, int index, Dictionary<string, CachedTexture> textures, UnityEngine.Material standardMaterial, UnityEngine.Material shaderMaterial, MaterialFlags flags)
        {
            _name = name;
            _mat = mat;
            _standardMaterial = standardMaterial;
            _shaderMaterial = shaderMaterial;
            _flags = flags;
            this.SetFromNode(matDesc, index, textures);
        }
        
        public MaterialBuilder(string name, TalvifenMaterial mat, XrgJson.Texture[] texTable, Dictionary<string, CachedTexture> textures, UnityEngine.Material standardMaterial, UnityEngine.Material shaderMaterial, MaterialFlags flags)
        {
            _name = name;
            _mat = mat;
            _standardMaterial = standardMaterial;
            _shaderMaterial = shaderMaterial;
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
            ModelLoader.EnsureMainThread();
            if(_mat != null)
            {
                return;
            }

            _mat = mat;
            _readyEvent.SetResult(true);
        }

        protected override async Task<UnityEngine.Material> CreateResourceAsync(RangeCacheLoader loader, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            MaterialBuildContext td = new MaterialBuildContext
            {
                Textures = new TextureSet(),
                SourceMaterial = _mat,
                StandardTemplate = _standardMaterial,
                TransparentTemplate = _shaderMaterial,
                Flags = _flags
            };

            // Fire off all of these tasks first.
            Task<Lease<Texture2D>> albedoImageTask = _albedo?.AcquireAsync(loader, ct);
            Task<Lease<Texture2D>> emissiveImageTask = _emissive?.AcquireAsync(loader, ct);
            Task<Lease<Texture2D>> metalroughImageTask = _metalRough?.AcquireAsync(loader, ct);
            Task<Lease<Texture2D>> occlusionImageTask = _occlusion?.AcquireAsync(loader, ct);
            Task<Lease<Texture2D>> normalImageTask = _normal?.AcquireAsync(loader, ct);
            Task<Lease<Texture2D>> diffuseImageTask = _diffuse?.AcquireAsync(loader, ct);
            Task<Lease<Texture2D>> specularImageTask = _specular?.AcquireAsync(loader, ct);
            Task<Lease<Texture2D>> clearcoatImageTask = _clearcoat?.AcquireAsync(loader, ct);
            Task<Lease<Texture2D>> clearcoatRoughnessImageTask = _clearcoatRough?.AcquireAsync(loader, ct);
            Task<Lease<Texture2D>> clearcoatNormalTask = _clearcoatNormal?.AcquireAsync(loader, ct);

            // Await and null-protect
            try
            {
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
                _metalRoughImage = await metalroughImageTask;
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
                _clearcoatRoughImage = await clearcoatRoughnessImageTask;
            }
            catch
            { }

            try
            {
                _clearcoatNormalImage = await clearcoatNormalTask;
            }
            catch
            { }

            td.Textures.Albedo = _albedoImage?.GetValue();
            td.Textures.Emissive = _emissiveImage?.GetValue();
            td.Textures.MetalRoughness = _metalRoughImage?.GetValue();
            td.Textures.Occlusion = _occlusionImage?.GetValue();
            td.Textures.Normal = _normalImage?.GetValue();
            td.Textures.Diffuse = _diffuseImage?.GetValue();
            td.Textures.Specular = _specularImage?.GetValue();
            td.Textures.Clearcoat = _clearcoatImage?.GetValue();
            td.Textures.ClearcoatRoughness = _clearcoatRoughImage?.GetValue();
            td.Textures.ClearcoatNormal = _clearcoatNormalImage?.GetValue();

            if (ct.IsCancellationRequested)
            {
                OnLastRelease();
            }
            ct.ThrowIfCancellationRequested();


            if(_mat == null)
            {
                await Task.WhenAny(_readyEvent.Task, Task.Delay(-1, ct));
            }

            if(_mat == null && !ct.IsCancellationRequested)
            {
                Debug.LogError(ErrorMessages.Messages.MaterialDescriptionMissing());
                _mat = new TalvifenMaterial();
            }

            if(ct.IsCancellationRequested)
            {
                OnLastRelease();
            }
            ct.ThrowIfCancellationRequested();


            td.SourceMaterial = _mat;

            _material = TimeProviders.Bootstrap.CreateMaterial(td);
            GlobalMaterialCount.Count++;
            return _material;
        }

        protected override void OnLastRelease()
        {
            if(_material != null)
            {
                GlobalMaterialCount.Count--;
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(_material);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(_material);
                }
                _material = null;
            }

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

            GC.SuppressFinalize(this);
        }

        private void SetFromNode(ModelNode matDesc, int index, Dictionary<string, CachedTexture> textures)
        {
            if (matDesc.colorMap != null && matDesc.colorMap.Length > index)
            {
                textures.TryGetValue(matDesc.colorMap[index], out _albedo);
                _albedo?.SetSrgb(true);
            }
            if (matDesc.emissiveMap != null && matDesc.emissiveMap.Length > index)
            {
                textures.TryGetValue(matDesc.emissiveMap[index], out _emissive);
                _emissive?.SetSrgb(true);
            }
            if (matDesc.metRoughMap != null && matDesc.metRoughMap.Length > index)
            {
                textures.TryGetValue(matDesc.metRoughMap[index], out _metalRough);
                _metalRough?.SetSrgb(false);
            }
            if (matDesc.occlusionMap != null && matDesc.occlusionMap.Length > index)
            {
                textures.TryGetValue(matDesc.occlusionMap[index], out _occlusion);
                _occlusion?.SetSrgb(false);
            }
            if (matDesc.normalMap != null && matDesc.normalMap.Length > index)
            {
                textures.TryGetValue(matDesc.normalMap[index], out _normal);
                _normal?.SetSrgb(false);
            }
            if (matDesc.diffuseMap != null && matDesc.diffuseMap.Length > index)
            {
                textures.TryGetValue(matDesc.diffuseMap[index], out _diffuse);
                _diffuse?.SetSrgb(true);
            }
            if (matDesc.specularGlossinessMap != null && matDesc.specularGlossinessMap.Length > index)
            {
                textures.TryGetValue(matDesc.specularGlossinessMap[index], out _specular);
                _specular?.SetSrgb(true);
            }

            if (matDesc.clearcoatMap != null && matDesc.clearcoatMap.Length > index)
            {
                textures.TryGetValue(matDesc.clearcoatMap[index], out _clearcoat);
                _clearcoat?.SetSrgb(false);
            }

            if (matDesc.clearcoatRoughnessMap != null && matDesc.clearcoatRoughnessMap.Length > index)
            {
                textures.TryGetValue(matDesc.clearcoatRoughnessMap[index], out _clearcoatRough);
                _clearcoatRough?.SetSrgb(false);
            }

            if (matDesc.clearcoatNormalMap != null && matDesc.clearcoatNormalMap.Length > index)
            {
                textures.TryGetValue(matDesc.clearcoatNormalMap[index], out _clearcoatNormal);
                _clearcoatNormal?.SetSrgb(false);
            }
        }

        private CachedTexture GetImageForId(int id, XrgJson.Texture[] texTable, Dictionary<string, CachedTexture> textures)
        {
            if(id < 0)
            {
                return null;
            }

            return textures[texTable[id].lods[0].file];
        }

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
