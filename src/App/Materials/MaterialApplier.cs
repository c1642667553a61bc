/*
 * Copies the values of a TalvifenMaterial and the textures of a TextureSet onto a Unity Material,
 * choosing how by the exact name of the material's current shader. ApplyShaderMaterial compares
 * that name with the shader names in PolygonValsaFenShaderConstants and hands off to one of five
 * setters. Any name it does not recognise goes to a sixth setter, SetValuesUsdShader, which checks
 * each property before writing. The setters write colors, scalars, texture slots, UV channel
 * indices and UV transforms, and all but the unlit one also enable or disable shader keywords.
 * SetBaseColor uses the same shader-name dispatch but changes only the base color.
 */
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;
using Polygon.Shaders;
using Valsafen;
namespace App.Materials
{
    /// <summary>
    /// Has no fields; all state lives on the Material passed in, so what a call leaves behind
    /// depends on what earlier calls already wrote to that material.
    /// </summary>
    internal static class MaterialApplier
    {
        /// <summary>
        /// Dispatches on material.shader.name using exact, case-sensitive string equality, and the
        /// first match wins. The six unlit names share SetValuesValsafenUnlit, and the two tint
        /// names, the preview-surface name and the lit name each have their own setter. Anything
        /// else goes to SetValuesUsdShader, including a name that differs only in case.
        /// materialFlags is passed through to every setter. A null talvifenMaterial makes the unlit
        /// path throw, while every other setter returns early and leaves the material untouched.
        /// </summary>
        public static void ApplyShaderMaterial(Material material, TextureSet textures,
            TalvifenMaterial talvifenMaterial, MaterialFlags materialFlags)
        {
            // A null material throws here, before any property is written.
            var shaderName = material.shader.name;
            // The exact preview-surface name goes to the setter that skips HasProperty checks; the
            // fallback at the end uses the checked setter instead.
            if (shaderName == PolygonValsaFenShaderConstants.usdPreviewSurfaceShaderName)
            {
                SetValuesUsdShaderUnchecked(material, textures, talvifenMaterial, materialFlags);
            }
            else if (shaderName == PolygonValsaFenShaderConstants.valsafenUnlitName
                     || shaderName == PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENName
                     || shaderName == PolygonValsaFenShaderConstants.valsafenUnlitI420Name
                     || shaderName == PolygonValsaFenShaderConstants.valsafenUnlitI420TALVIFENName
                     || shaderName == PolygonValsaFenShaderConstants.valsafenUnlitNv12Name
                     || shaderName == PolygonValsaFenShaderConstants.valsafenUnlitNv12TALVIFENName)
            {
                // All six unlit variants receive identical writes to identical property names.
                // This setter has no null check, so a null talvifenMaterial throws instead of
                // returning.
                SetValuesValsafenUnlit(material, textures, talvifenMaterial, materialFlags);
            }
            else if (shaderName == PolygonValsaFenShaderConstants.ValsafenUnlit_I420TintName)
            {
                // The I420 tint shader gets only the cutoff, the base color and at most one base
                // texture with its transform.
                SetValuesValsafenUnlitI420(material, textures, talvifenMaterial, materialFlags);
            }
            else if (shaderName == PolygonValsaFenShaderConstants.ValsafenUnlit_NV12_I420_TintName)
            {
                // The NV12/I420 tint shader gets the specular-glossiness inputs, driven by
                // diffuseColor and textures.Diffuse rather than albedo.
                SetValuesValsafenUnlitTextureTint(material, textures, talvifenMaterial, materialFlags);
            }
            else if (shaderName == PolygonValsaFenShaderConstants.litShaderName)
            {
                // Only the exact lit name reaches this setter, which turns roughness into
                // smoothness and sets tiling and offset through Unity's texture scale and offset
                // calls.
                SetValuesLitShader(material, textures, talvifenMaterial, materialFlags);
            }
            else
            {
                // Fallback for every other shader: each property is checked with HasProperty, and
                // a missing one produces a warning instead of an exception.
                SetValuesUsdShader(material, textures, talvifenMaterial, materialFlags);
            }
        }

        /// <summary>
        /// Writes only the base color, routed by the same shader-name tests as ApplyShaderMaterial.
        /// The color is written as given, whereas the apply paths convert their colors with .gamma
        /// first. No branch checks HasProperty.
        /// </summary>
        public static void SetBaseColor(Material material, UnityEngine.Color color)
        {
            // Only the unlit branch uses this vector, because that branch writes its color with
            // SetVector. Components copy one to one, so (1, 0.5, 0, 1) stays (1, 0.5, 0, 1).
            var colorVector = new Vector4(color.r, color.g, color.b, color.a);
            var shaderName = material.shader.name;
            if (shaderName == PolygonValsaFenShaderConstants.usdPreviewSurfaceShaderName)
            {
                material.SetColor(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseColorName, color);
            }
            else if (shaderName == PolygonValsaFenShaderConstants.valsafenUnlitName
                     || shaderName == PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENName
                     || shaderName == PolygonValsaFenShaderConstants.valsafenUnlitI420Name
                     || shaderName == PolygonValsaFenShaderConstants.valsafenUnlitI420TALVIFENName
                     || shaderName == PolygonValsaFenShaderConstants.valsafenUnlitNv12Name
                     || shaderName == PolygonValsaFenShaderConstants.valsafenUnlitNv12TALVIFENName)
            {
                // SetValuesValsafenUnlit fills this same property from talvifenMaterial.albedo, so
                // a later ApplyShaderMaterial call overwrites the value set here.
                material.SetVector(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENColorName, colorVector);
            }
            else if (shaderName == PolygonValsaFenShaderConstants.ValsafenUnlit_I420TintName)
            {
                // The I420 tint, NV12/I420 tint and fallback branches all write the same
                // _BaseColor name as the preview-surface branch.
                material.SetColor(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseColorName, color);
            }
            else if (shaderName == PolygonValsaFenShaderConstants.ValsafenUnlit_NV12_I420_TintName)
            {
                material.SetColor(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseColorName, color);
            }
            else if (shaderName == PolygonValsaFenShaderConstants.litShaderName)
            {
                // The lit shader keeps its base color under litColorName, which is resolved from
                // ErrorMessages when the constants class initialises.
                material.SetColor(PolygonValsaFenShaderConstants.litColorName, color);
            }
            else
            {
                material.SetColor(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseColorName, color);
            }
        }

        /// <summary>
        /// Fills the unlit shader's opaque property names. Plain values are written on every call:
        /// base color, metal-roughness vector, emissive strength and color, alpha cutoff, clearcoat
        /// and clearcoat roughness. Each texture slot, with its UV channel index and UV transform,
        /// is written only when that texture is non-null. Nothing here clears a slot, so a texture
        /// bound by an earlier call stays bound. No keywords are touched, and a null
        /// talvifenMaterial or textures throws.
        /// </summary>
        static void SetValuesValsafenUnlit(Material material, TextureSet textures,
            TalvifenMaterial talvifenMaterial, MaterialFlags materialFlags)
        {
            // albedo is written unchanged with SetVector, without the .gamma conversion that the
            // preview-surface setters apply to the same field.
            material.SetVector(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENColorName, talvifenMaterial.albedo);
            if (textures.Albedo != null)
            {
                // The texture, its UV channel index (albedoUvs written as a float) and its
                // transform are written together as one group.
                material.SetTexture(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENTexName, textures.Albedo);
                material.SetFloat(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENColorUvsName, talvifenMaterial.albedoUvs);
                // UV transforms are packed as (scale.x, scale.y, offset.x, offset.y). For example,
                // scale (2, 2) with offset (0.5, 0) becomes (2, 2, 0.5, 0). Every texture block in
                // this class that uses a transform vector uses this layout.
                material.SetVector(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENColorUvTransformName,
                    new Vector4
                    {
                        x = talvifenMaterial.albedoUvScale.x, y = talvifenMaterial.albedoUvScale.y,
                        z = talvifenMaterial.albedoUvOffset.x, w = talvifenMaterial.albedoUvOffset.y
                    });
            }

            // Two scalars share one vector: roughness goes in y and metalness in z, with x and w
            // left at zero. Roughness 0.4 and metalness 1 give (0, 0.4, 1, 0).
            var metalRoughness = new Vector4(0, talvifenMaterial.roughness,
                talvifenMaterial.metalness, 0.0f);
            material.SetVector(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENVectorMetalnessName, metalRoughness);
            if (textures.MetalRoughness != null)
            {
                material.SetTexture(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENVectorMetalnessTexName,
                    textures.MetalRoughness);
                material.SetFloat(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENVectorMetalnessUv,
                    talvifenMaterial.metalRoughnessUvs);
                material.SetVector(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENVectorMetalnessUvTransformName,
                    new Vector4
                    {
                        x = talvifenMaterial.metalRoughnessUvScale.x, y = talvifenMaterial.metalRoughnessUvScale.y,
                        z = talvifenMaterial.metalRoughnessUvOffset.x, w = talvifenMaterial.metalRoughnessUvOffset.y
                    });
            }

            // emissiveScale supplies xyz and w is fixed at 1, while strength is written as a
            // separate float. Scale (1, 0.2, 0) with strength 3 gives the vector (1, 0.2, 0, 1)
            // and the float 3.
            var emissiveVector = new Vector4(talvifenMaterial.emissiveScale.x, talvifenMaterial.emissiveScale.y,
                talvifenMaterial.emissiveScale.z, 1.0f);
            material.SetFloat(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENEmissiveStrengthName, talvifenMaterial.emissiveStrength);
            material.SetVector(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENEmissiveName, emissiveVector);
            if (textures.Emissive != null)
            {
                material.SetTexture(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENEmissiveTexName,
                    textures.Emissive);
                material.SetFloat(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENEmissiveUvs,
                    talvifenMaterial.emissiveUvs);
                material.SetVector(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENEmissiveUvTransformName,
                    new Vector4
                    {
                        x = talvifenMaterial.emissiveUvScale.x, y = talvifenMaterial.emissiveUvScale.y,
                        z = talvifenMaterial.emissiveUvOffset.x, w = talvifenMaterial.emissiveUvOffset.y
                    });
            }

            // normalScale is written only together with a normal texture, unlike the scalars above
            // that are written on every call.
            if (textures.Normal != null)
            {
                material.SetTexture(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENNormalTexName,
                    textures.Normal);
                material.SetFloat(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENNormalUvsName,
                    talvifenMaterial.normalUvs);
                material.SetVector(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENNormalUvTransformName,
                    new Vector4
                    {
                        x = talvifenMaterial.normalUvScale.x, y = talvifenMaterial.normalUvScale.y,
                        z = talvifenMaterial.normalUvOffset.x, w = talvifenMaterial.normalUvOffset.y
                    });
                material.SetFloat(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENNormalScaleName, talvifenMaterial.normalScale);
            }

            // occlusionScale is likewise written only when an occlusion texture is present.
            if (textures.Occlusion != null)
            {
                material.SetTexture(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENOcclusionTexName,
                    textures.Occlusion);
                material.SetFloat(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENOcclusionUvs,
                    talvifenMaterial.occlusionUvs);
                material.SetVector(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENOcclusionUvTransformName,
                    new Vector4
                    {
                        x = talvifenMaterial.occlusionUvScale.x, y = talvifenMaterial.occlusionUvScale.y,
                        z = talvifenMaterial.occlusionUvOffset.x, w = talvifenMaterial.occlusionUvOffset.y
                    });

                material.SetFloat(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENOcclusionScaleName,
                    talvifenMaterial.occlusionScale);
            }

            // The cutoff is written whatever the texture set holds, so it always reflects the
            // latest call.
            material.SetFloat(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENAlphaCutoffName, talvifenMaterial.alphaCutoff);

            // Clearcoat and clearcoat roughness follow the same split: the factor is always
            // written, and the texture, UV channel and transform only with a texture.
            material.SetFloat(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENClearcoatName, talvifenMaterial.clearcoat);
            if (textures.Clearcoat != null)
            {
                material.SetTexture(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENClearcoatTexName,
                    textures.Clearcoat);
                material.SetFloat(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENClearcoatUvs,
                    talvifenMaterial.clearcoatUvs);
                material.SetVector(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENClearcoatUvTransformName,
                    new Vector4
                    {
                        x = talvifenMaterial.clearcoatUvScale.x, y = talvifenMaterial.clearcoatUvScale.y,
                        z = talvifenMaterial.clearcoatUvOffset.x, w = talvifenMaterial.clearcoatUvOffset.y
                    });
            }

            material.SetFloat(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENClearcoatRoughnessName,
                talvifenMaterial.clearcoatRoughness);
            if (textures.ClearcoatRoughness != null)
            {
                material.SetTexture(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENClearcoatRoughnessTexName,
                    textures.ClearcoatRoughness);
                material.SetFloat(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENClearcoatRoughnessUvs,
                    talvifenMaterial.clearcoatRoughnessUvs);
                material.SetVector(PolygonValsaFenShaderConstants.valsafenUnlitTALVIFENClearcoatRoughnessUvTransformName,
                    new Vector4
                    {
                        x = talvifenMaterial.clearcoatRoughnessUvScale.x, y = talvifenMaterial.clearcoatRoughnessUvScale.y,
                        z = talvifenMaterial.clearcoatRoughnessUvOffset.x, w = talvifenMaterial.clearcoatRoughnessUvOffset.y
                    });
            }
        }

        /// <summary>
        /// Checked preview-surface setup used for unrecognised shaders. It returns without writing
        /// anything when talvifenMaterial is null, but textures is dereferenced without a check.
        /// Every write except normalScale and emission strength goes through HasProperty, and a
        /// missing property logs a warning naming the material and moves on, so a shader with few
        /// matching properties gets a partial setup. The metal-roughness, occlusion and normal
        /// keywords are enabled only after their texture binds and are disabled when the texture is
        /// null.
        /// </summary>
        static void SetValuesUsdShader(Material material, TextureSet textures,
            TalvifenMaterial talvifenMaterial, MaterialFlags materialFlags)
        {
            if (talvifenMaterial == null)
            {
                return;
            }

            // Enabled unconditionally, even for a shader that has none of the properties below.
            material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceKeyword);

            if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOpacityThresholdName))
            {
                material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOpacityThresholdName,
                    talvifenMaterial.alphaCutoff);
            }
            else
            {
                // Warnings repeat for each missing property on every call, so applying many
                // materials to a sparse shader produces many lines.
                Debug.LogWarning("Shader: " + material.name + " Not Support Alpha Cutoff.");
            }

            if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseColorName))
            {
                // albedo is read as RGBA and converted with .gamma before SetColor; that
                // conversion leaves alpha unchanged.
                var colorConverted = new Color(talvifenMaterial.albedo.x, talvifenMaterial.albedo.y, talvifenMaterial.albedo.z,
                    talvifenMaterial.albedo.w);
                material.SetColor(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseColorName, colorConverted.gamma);
            }
            else
            {
                Debug.LogWarning("Shader: " + material.name + " Not Support Diffuse Color.");
            }

            if (textures.Albedo != null)
            {
                if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseTextureName))
                {
                    material.SetTexture(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseTextureName,
                        textures.Albedo);
                    // The UV channel index is written only inside the texture check, and the
                    // transform is checked separately below, so a shader may get one without the
                    // other.
                    material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseUvsName,
                        talvifenMaterial.albedoUvs);
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + " Not Support Diffuse Texture.");
                }

                if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseTransformName))
                {
                    material.SetVector(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseTransformName,
                        new Vector4
                        {
                            x = talvifenMaterial.albedoUvScale.x, y = talvifenMaterial.albedoUvScale.y,
                            z = talvifenMaterial.albedoUvOffset.x, w = talvifenMaterial.albedoUvOffset.y
                        });
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + " Not Support Diffuse Texture Transform.");
                }
            }

            if (textures.MetalRoughness != null)
            {
                if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputMetalnessTextureName))
                {
                    material.SetTexture(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputMetalnessTextureName,
                        textures.MetalRoughness);
                    // The keyword is tied to a successful texture bind. A shader that lacks the
                    // texture property keeps whatever keyword state it already had, even though a
                    // texture was supplied.
                    material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceMetalRoughnessKeyword);
                    material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputMetalnessUvsName,
                        talvifenMaterial.metalRoughnessUvs);
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + " Not Support Metalness Texture.");
                }

                if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputMetalnessTransformName))
                {
                    material.SetVector(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputMetalnessTransformName,
                        new Vector4
                        {
                            x = talvifenMaterial.metalRoughnessUvScale.x, y = talvifenMaterial.metalRoughnessUvScale.y,
                            z = talvifenMaterial.metalRoughnessUvOffset.x, w = talvifenMaterial.metalRoughnessUvOffset.y
                        });
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + " Not Support Metalness Texture Transform.");
                }
            }
            else
            {
                // With no texture the keyword is turned off; the metalness and roughness factors
                // below are still written.
                material.DisableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceMetalRoughnessKeyword);
            }

            // The metalness and roughness factors are written in both cases, alongside any
            // texture.
            if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputMetalnessColorName))
            {
                material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputMetalnessColorName,
                    talvifenMaterial.metalness);
            }
            else
            {
                Debug.LogWarning("Shader: " + material.name + " Not Support Metalness Color.");
            }

            if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputRoughnessColorName))
            {
                material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputRoughnessColorName,
                    talvifenMaterial.roughness);
            }
            else
            {
                Debug.LogWarning("Shader: " + material.name + " Not Support Roughness Color.");
            }

            if (textures.Emissive != null)
            {
                if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputEmissionTextureName))
                {
                    material.SetTexture(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputEmissionTextureName,
                        textures.Emissive);
                    material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputEmissionUvsName,
                        talvifenMaterial.emissiveUvs);
                    // As with metal-roughness, the emission keyword is enabled here only once the
                    // texture property is found.
                    material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceEmissionKeyword);
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + " Not Support Emission Texture.");
                }

                if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputEmissionTransformName))
                {
                    material.SetVector(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputEmissionTransformName,
                        new Vector4
                        {
                            x = talvifenMaterial.emissiveUvScale.x, y = talvifenMaterial.emissiveUvScale.y,
                            z = talvifenMaterial.emissiveUvOffset.x, w = talvifenMaterial.emissiveUvOffset.y
                        });
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + " Not Support Emission Texture Transform.");
                }
            }
            else
            {
                // This disable can be undone a few lines down. When the shader has the emission
                // color property, the keyword is enabled again regardless of the texture, so on
                // such shaders the emission keyword is on after every call.
                material.DisableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceEmissionKeyword);
            }

            if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputEmissionColorName))
            {
                material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceEmissionKeyword);
                // The emission color comes from the RGB of emissiveScale, with alpha 1 from this
                // three-argument constructor, and is gamma-converted like the diffuse color.
                var colorConverted = new Color(talvifenMaterial.emissiveScale.x, talvifenMaterial.emissiveScale.y,
                    talvifenMaterial.emissiveScale.z);

                material.SetColor(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputEmissionColorName,
                    colorConverted.gamma);
            }
            else
            {
                Debug.LogWarning("Shader: " + material.name + " Not Support Emission Color.");
            }

            // This is an exact float comparison. With a strength of exactly 1.0 the keyword is
            // turned off and _EmissionStrength keeps its previous value; 2.5 turns the keyword on
            // and writes 2.5. This write has no HasProperty check.
            if (talvifenMaterial.emissiveStrength != 1.0f)
            {
                material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceEmissStrengthKeyword);
                material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputEmissStrengthName,
                    talvifenMaterial.emissiveStrength);
            }
            else
            {
                material.DisableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceEmissStrengthKeyword);
            }

            if (textures.Occlusion != null)
            {
                if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOcclusionTextureName))
                {
                    // The occlusion UV index, texture and keyword all sit inside the
                    // texture-property check; the transform and strength are checked separately
                    // below.
                    material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOcclusionUvsName,
                        talvifenMaterial.occlusionUvs);
                    material.SetTexture(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOcclusionTextureName,
                        textures.Occlusion);
                    material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOcclusionKeyword);
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + " Not Support Occlusion Texture.");
                }

                if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOcclusionTransformName))
                {
                    material.SetVector(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOcclusionTransformName,
                        new Vector4
                        {
                            x = talvifenMaterial.occlusionUvScale.x, y = talvifenMaterial.occlusionUvScale.y,
                            z = talvifenMaterial.occlusionUvOffset.x, w = talvifenMaterial.occlusionUvOffset.y
                        });
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + " Not Support Occlusion Texture Transform.");
                }

                if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOcclusionScaleName))
                {
                    material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOcclusionScaleName,
                        talvifenMaterial.occlusionScale);
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + " Not Support Occlusion Scale.");
                }
            }
            else
            {
                material.DisableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOcclusionKeyword);
            }

            if (textures.Normal != null)
            {
                if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputNormalTextureName))
                {
                    material.SetTexture(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputNormalTextureName,
                        textures.Normal);
                    material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputNormalUvsName,
                        talvifenMaterial.normalUvs);
                    // A normalMapType of 1 enables the conversion keyword. Any other value leaves
                    // that keyword as it was, because no branch in this class disables it.
                    if (talvifenMaterial.normalMapType == 1)
                    {
                        material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputNormalConvertKeyword);
                    }

                    material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputNormalKeyword);
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + " Not Support Normal Texture.");
                }

                if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputNormalTransformName))
                {
                    material.SetVector(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputNormalTransformName,
                        new Vector4
                        {
                            x = talvifenMaterial.normalUvScale.x, y = talvifenMaterial.normalUvScale.y,
                            z = talvifenMaterial.normalUvOffset.x, w = talvifenMaterial.normalUvOffset.y
                        });
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + " Not Support Normal Texture Transform.");
                }

                // normalScale is written whenever a normal texture is supplied, without a
                // HasProperty check.
                material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputNormalScaleName,
                    talvifenMaterial.normalScale);
            }
            else
            {
                material.DisableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputNormalKeyword);
            }
        }

        /// <summary>
        /// Specular-glossiness variant of the checked setter. The base color and base texture come
        /// from diffuseColor, textures.Diffuse, diffuseUvs and the diffuse UV transform instead of
        /// the albedo fields. It returns early on a null talvifenMaterial. Apart from the specular
        /// block replacing metal-roughness, the emission, emission strength, occlusion and normal
        /// handling matches SetValuesUsdShader.
        /// </summary>
        static void SetValuesValsafenUnlitTextureTint(Material material, TextureSet textures,
            TalvifenMaterial talvifenMaterial, MaterialFlags materialFlags)
        {
            if (talvifenMaterial == null)
            {
                return;
            }

            material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceKeyword);

            // Unlike the diffuse color below, the cutoff is written without a HasProperty check.
            material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOpacityThresholdName,
                talvifenMaterial.alphaCutoff);

            if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseColorName))
            {
                // diffuseColor, not albedo, feeds the base color here, gamma-converted as in the
                // other setters.
                var colorConverted = new Color(talvifenMaterial.diffuseColor.x, talvifenMaterial.diffuseColor.y,
                    talvifenMaterial.diffuseColor.z, talvifenMaterial.diffuseColor.w);
                material.SetColor(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseColorName,
                    colorConverted.gamma);
            }
            else
            {
                Debug.LogWarning("Shader: " + material.name + "Not Support Diffuse Color.");
            }

            if (textures.Diffuse != null)
            {
                if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseTextureName))
                {
                    material.SetTexture(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseTextureName,
                        textures.Diffuse);
                    material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseUvsName,
                        talvifenMaterial.diffuseUvs);
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + " Not Support Diffuse Texture.");
                }

                if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseTransformName))
                {
                    material.SetVector(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseTransformName,
                        new Vector4
                        {
                            x = talvifenMaterial.diffuseUvScale.x, y = talvifenMaterial.diffuseUvScale.y,
                            z = talvifenMaterial.diffuseUvOffset.x, w = talvifenMaterial.diffuseUvOffset.y
                        });
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + " Not Support Diffuse Texture Transform.");
                }
            }

            // A specular texture first turns off the metal-roughness keyword, then turns on the
            // specular keyword once the texture property is found. Without a specular texture,
            // only the specular keyword is disabled and the metal-roughness keyword is left
            // untouched.
            if (textures.Specular != null)
            {
                material.DisableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceMetalRoughnessKeyword);
                if (material.HasProperty(
                    PolygonValsaFenShaderConstants.usdPreviewSurfaceInputSpecularGlossinessTextureName))
                {
                    material.SetTexture(
                        PolygonValsaFenShaderConstants.usdPreviewSurfaceInputSpecularGlossinessTextureName,
                        textures.Specular);
                    material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputSpecularGlossinessUvsName,
                        talvifenMaterial.specularGlossinessUvs);
                    material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceSpecularKeyword);
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + "Not Support Specular Glossiness Texture.");
                }

                if (material.HasProperty(
                    PolygonValsaFenShaderConstants.usdPreviewSurfaceInputSpecularGlossinessTransformName))
                {
                    material.SetVector(
                        PolygonValsaFenShaderConstants.usdPreviewSurfaceInputSpecularGlossinessTransformName,
                        new Vector4
                        {
                            x = talvifenMaterial.specularGlossinessUvScale.x,
                            y = talvifenMaterial.specularGlossinessUvScale.y,
                            z = talvifenMaterial.specularGlossinessUvOffset.x,
                            w = talvifenMaterial.specularGlossinessUvOffset.y
                        });
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name +
                                     "Not Support Specular Glossiness Texture Transform.");
                }
            }
            else
            {
                material.DisableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceSpecularKeyword);
            }

            if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputSpecularColorName))
            {
                // specularColor is written without the .gamma conversion applied to the diffuse
                // and emission colors, and its alpha is 1 from the three-argument constructor.
                var colorConverted = new Color(talvifenMaterial.specularColor.x, talvifenMaterial.specularColor.y,
                    talvifenMaterial.specularColor.z);
                material.SetColor(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputSpecularColorName,
                    colorConverted);
            }
            else
            {
                Debug.LogWarning("Shader: " + material.name + "Not Support Specular Color.");
            }

            // glossiness is written as given; this path never converts it to or from roughness.
            if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputGlossinessColorName))
            {
                material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputGlossinessColorName,
                    talvifenMaterial.glossiness);
            }
            else
            {
                Debug.LogWarning(
                    "Shader: " + material.name + "Not Support Glossiness Color.");
            }

            if (textures.Emissive != null)
            {
                if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputEmissionTextureName))
                {
                    material.SetTexture(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputEmissionTextureName,
                        textures.Emissive);
                    material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputEmissionUvsName,
                        talvifenMaterial.emissiveUvs);
                    material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceEmissionKeyword);
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + " Not Support Emission Texture.");
                }

                if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputEmissionTransformName))
                {
                    material.SetVector(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputEmissionTransformName,
                        new Vector4
                        {
                            x = talvifenMaterial.emissiveUvScale.x, y = talvifenMaterial.emissiveUvScale.y,
                            z = talvifenMaterial.emissiveUvOffset.x, w = talvifenMaterial.emissiveUvOffset.y
                        });
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + " Not Support Emission Texture Transform.");
                }
            }
            else
            {
                material.DisableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceEmissionKeyword);
            }

            // The same exact-1.0 rule as in SetValuesUsdShader applies: only a strength other than
            // 1 turns the strength keyword on and writes the value.
            if (talvifenMaterial.emissiveStrength != 1.0f)
            {
                material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceEmissStrengthKeyword);
                material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputEmissStrengthName,
                    talvifenMaterial.emissiveStrength);
            }
            else
            {
                material.DisableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceEmissStrengthKeyword);
            }

            // This runs after the emission texture block, so on shaders with this property the
            // emission keyword ends up on even when no emission texture was supplied.
            if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputEmissionColorName))
            {
                material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceEmissionKeyword);
                var colorConverted = new Color(talvifenMaterial.emissiveScale.x, talvifenMaterial.emissiveScale.y,
                    talvifenMaterial.emissiveScale.z);

                material.SetColor(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputEmissionColorName,
                    colorConverted.gamma);
            }
            else
            {
                Debug.LogWarning("Shader: " + material.name + " Not Support Emission Color.");
            }

            if (textures.Occlusion != null)
            {
                if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOcclusionTextureName))
                {
                    material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOcclusionUvsName,
                        talvifenMaterial.occlusionUvs);
                    material.SetTexture(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOcclusionTextureName,
                        textures.Occlusion);
                    material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOcclusionKeyword);
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + " Not Support Occlusion Texture.");
                }

                if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOcclusionTransformName))
                {
                    material.SetVector(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOcclusionTransformName,
                        new Vector4
                        {
                            x = talvifenMaterial.occlusionUvScale.x, y = talvifenMaterial.occlusionUvScale.y,
                            z = talvifenMaterial.occlusionUvOffset.x, w = talvifenMaterial.occlusionUvOffset.y
                        });
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + " Not Support Occlusion Texture Transform.");
                }

                if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOcclusionScaleName))
                {
                    material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOcclusionScaleName,
                        talvifenMaterial.occlusionScale);
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + " Not Support Occlusion Scale.");
                }
            }
            else
            {
                material.DisableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOcclusionKeyword);
            }


            if (textures.Normal != null)
            {
                if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputNormalTextureName))
                {
                    material.SetTexture(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputNormalTextureName,
                        textures.Normal);
                    material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputNormalUvsName,
                        talvifenMaterial.normalUvs);
                    // As in SetValuesUsdShader, only a normalMapType of 1 touches the conversion
                    // keyword, and only to enable it.
                    if (talvifenMaterial.normalMapType == 1)
                    {
                        material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputNormalConvertKeyword);
                    }

                    material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputNormalKeyword);
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + " Not Support Normal Texture.");
                }

                if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputNormalTransformName))
                {
                    material.SetVector(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputNormalTransformName,
                        new Vector4
                        {
                            x = talvifenMaterial.normalUvScale.x, y = talvifenMaterial.normalUvScale.y,
                            z = talvifenMaterial.normalUvOffset.x, w = talvifenMaterial.normalUvOffset.y
                        });
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + " Not Support Normal Texture Transform.");
                }

                material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputNormalScaleName,
                    talvifenMaterial.normalScale);
            }
            else
            {
                material.DisableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputNormalKeyword);
            }
        }
        
        /// <summary>
        /// Minimal setter for the I420 tint shader: it writes the base keyword, cutoff, base color
        /// and at most one base texture with its transform. It writes no UV channel index, no other
        /// maps and no other keywords. It returns early on a null talvifenMaterial. The cutoff,
        /// color and texture writes have no HasProperty check; only the transform does.
        /// </summary>
        static void SetValuesValsafenUnlitI420(Material material, TextureSet textures,
            TalvifenMaterial talvifenMaterial, MaterialFlags materialFlags)
        {
            if (talvifenMaterial == null)
            {
                return;
            }

            material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceKeyword);

            UnityEngine.Color color;
            // usePbrMR chooses the source of the base color: true reads albedo, false reads
            // diffuseColor, and either way the color is gamma-converted below.
            if (talvifenMaterial.usePbrMR)
            {
                color = new UnityEngine.Color(talvifenMaterial.albedo.x, talvifenMaterial.albedo.y,
                    talvifenMaterial.albedo.z, talvifenMaterial.albedo.w);
            }
            else
            {
                color = new UnityEngine.Color(talvifenMaterial.diffuseColor.x, talvifenMaterial.diffuseColor.y,
                    talvifenMaterial.diffuseColor.z, talvifenMaterial.diffuseColor.w);
            }
            material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOpacityThresholdName, talvifenMaterial.alphaCutoff);
            material.SetColor(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseColorName, color.gamma);
            
            // Albedo wins when both textures are set, and Diffuse is bound only when Albedo is
            // null, each with its own UV transform. This choice ignores usePbrMR, so a
            // diffuse-color material that has an albedo texture still binds the albedo texture.
            // With neither texture, the base slot keeps whatever it held.
            if (textures.Albedo != null)
                {
                    material.SetTexture(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseTextureName,
                        textures.Albedo);
                    if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseTransformName))
                    {
                        material.SetVector(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseTransformName,
                            new Vector4
                            {
                                x = talvifenMaterial.albedoUvScale.x, y = talvifenMaterial.albedoUvScale.y,
                                z = talvifenMaterial.albedoUvOffset.x, w = talvifenMaterial.albedoUvOffset.y
                            });
                    }
                    else
                    {
                        Debug.LogWarning("Shader: " + material.name + " Not Support Diffuse Texture Transform.");
                    }
                }
                else if (textures.Diffuse != null)
                {
                    material.SetTexture(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseTextureName,
                        textures.Diffuse);
                    if (material.HasProperty(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseTransformName))
                    {
                        material.SetVector(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseTransformName,
                            new Vector4
                            {
                                x = talvifenMaterial.diffuseUvScale.x, y = talvifenMaterial.diffuseUvScale.y,
                                z = talvifenMaterial.diffuseUvOffset.x, w = talvifenMaterial.diffuseUvOffset.y
                            });
                    }
                    else
                    {
                        Debug.LogWarning("Shader: " + material.name + " Not Support Diffuse Texture Transform.");
                    }
                }
        }

        /// <summary>
        /// Setter for the exact preview-surface shader, writing properties directly with no
        /// HasProperty checks or warnings. It returns early on a null talvifenMaterial. It writes
        /// no UV channel indices, UV transforms, cutoff or emission strength, and it does not
        /// enable the base preview-surface keyword. Keywords are enabled for each supplied
        /// emissive, occlusion and normal texture, but the metal-roughness keyword is the only one
        /// this method ever disables.
        /// </summary>
        static void SetValuesUsdShaderUnchecked(Material material, TextureSet textures,
            TalvifenMaterial talvifenMaterial, MaterialFlags materialFlags)
        {
            if (talvifenMaterial == null)
            {
                return;
            }

            UnityEngine.Color emissionColor;
            // With an albedo texture, only the texture is bound and the base color is not written,
            // so any base color set earlier remains. Without one, the gamma-converted albedo color
            // is written instead.
            if (textures.Albedo != null)
            {
                material.SetTexture(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseTextureName,
                    textures.Albedo);
            }
            else
            {
                var albedoColor = new Color(talvifenMaterial.albedo.x, talvifenMaterial.albedo.y, talvifenMaterial.albedo.z,
                    talvifenMaterial.albedo.w);
                material.SetColor(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputDiffuseColorName, albedoColor.gamma);
            }

            // The metalness and roughness factors are written in both branches; only the texture
            // bind and the keyword state depend on the texture.
            if (textures.MetalRoughness != null)
            {
                material.SetTexture(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputMetalnessTextureName,
                    textures.MetalRoughness);
                material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputRoughnessColorName,
                    talvifenMaterial.roughness);
                material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputMetalnessColorName,
                    talvifenMaterial.metalness);
                material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceMetalRoughnessKeyword);
            }
            else
            {
                material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputMetalnessColorName,
                    talvifenMaterial.metalness);
                material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputRoughnessColorName,
                    talvifenMaterial.roughness);
                material.DisableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceMetalRoughnessKeyword);
            }

            // The emission color is written on every call from the RGB of emissiveScale with alpha
            // 1, gamma-converted. The emission keyword below is only ever enabled here, never
            // disabled.
            emissionColor = new Color(talvifenMaterial.emissiveScale.x, talvifenMaterial.emissiveScale.y,
                talvifenMaterial.emissiveScale.z);
            material.SetColor(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputEmissionColorName, emissionColor.gamma);

            if (textures.Emissive != null)
            {
                material.SetTexture(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputEmissionTextureName,
                    textures.Emissive);
                material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceEmissionKeyword);
            }

            if (textures.Occlusion != null)
            {
                material.SetTexture(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOcclusionTextureName,
                    textures.Occlusion);
                // occlusionScale and normalScale are written only together with their textures.
                material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOcclusionScaleName,
                    talvifenMaterial.occlusionScale);
                material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputOcclusionKeyword);
            }

            if (textures.Normal != null)
            {
                material.SetFloat(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputNormalScaleName,
                    talvifenMaterial.normalScale);
                material.SetTexture(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputNormalTextureName,
                    textures.Normal);
                material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputNormalKeyword);
            }

            // When Debug.isDebugBuild is true, every keyword enabled on the material is logged one
            // per line, including keywords set before this call.
            if (Debug.isDebugBuild)
            {
                foreach (LocalKeyword keyword in material.enabledKeywords)
                {
                    Debug.Log(keyword);
                }
            }
        }

        /// <summary>
        /// Maps the material data onto the lit shader's property names and returns early on a null
        /// talvifenMaterial. Tiling and offset go through SetTextureScale and SetTextureOffset
        /// rather than packed vectors, and roughness is inverted into smoothness. Keyword names are
        /// mixed: metal-roughness, normal and emission use the preview-surface keyword names, while
        /// occlusion uses litOcclusionKeyword. Missing properties log warnings whose text comes
        /// from ErrorMessages.Messages.
        /// </summary>
        static void SetValuesLitShader(Material material, TextureSet textures,
            TalvifenMaterial talvifenMaterial, MaterialFlags materialFlags)
        {
            if (talvifenMaterial == null)
            {
                return;
            }

            if (material.HasProperty(PolygonValsaFenShaderConstants.litAlphaCutoffName))
            {
                material.SetFloat(PolygonValsaFenShaderConstants.litAlphaCutoffName, talvifenMaterial.alphaCutoff);
            }
            else
            {
                Debug.LogWarning("Shader: " + material.name + ErrorMessages.Messages.NoAlphaCutoffProperty());
            }

            if (material.HasProperty(PolygonValsaFenShaderConstants.litColorName))
            {
                var colorConverted = new Color(talvifenMaterial.albedo.x, talvifenMaterial.albedo.y, talvifenMaterial.albedo.z,
                    talvifenMaterial.albedo.w);
                material.SetColor(PolygonValsaFenShaderConstants.litColorName, colorConverted.gamma);
            }
            else
            {
                Debug.LogWarning("Shader: " + material.name + ErrorMessages.Messages.NoBaseColorProperty());
            }

            if (textures.Albedo != null)
            {
                if (material.HasProperty(PolygonValsaFenShaderConstants.litMainTextureName))
                {
                    // Informational log on every base-map bind, emitted before the texture is set.
                    Debug.Log(ErrorMessages.Messages.SettingLitBaseMap());
                    material.SetTexture(PolygonValsaFenShaderConstants.litMainTextureName, textures.Albedo);
                    // albedoUvScale and albedoUvOffset become the texture's tiling and offset;
                    // scale (2, 2) with offset (0.5, 0) gives 2×2 tiling shifted half a tile in x.
                    material.SetTextureScale(PolygonValsaFenShaderConstants.litMainTextureName,
                        new Vector2(talvifenMaterial.albedoUvScale.x, talvifenMaterial.albedoUvScale.y));
                    material.SetTextureOffset(PolygonValsaFenShaderConstants.litMainTextureName,
                        new Vector2(talvifenMaterial.albedoUvOffset.x, talvifenMaterial.albedoUvOffset.y));
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + ErrorMessages.Messages.NoBaseMapProperty());
                }
            }

            // With a metal-roughness texture, only the texture, its tiling and offset, and the
            // keyword are written. The metallic and smoothness factors are set only in the else
            // branch, so with a texture they keep their previous values. This method never
            // disables the metal-roughness keyword.
            if (textures.MetalRoughness != null)
            {
                if (material.HasProperty(PolygonValsaFenShaderConstants.litMetallicGlossTextureName))
                {
                    material.SetTexture(PolygonValsaFenShaderConstants.litMetallicGlossTextureName, textures.MetalRoughness);
                    material.SetTextureScale(PolygonValsaFenShaderConstants.litMetallicGlossTextureName,
                        new Vector2(talvifenMaterial.metalRoughnessUvScale.x, talvifenMaterial.metalRoughnessUvScale.y));
                    material.SetTextureOffset(PolygonValsaFenShaderConstants.litMetallicGlossTextureName,
                        new Vector2(talvifenMaterial.metalRoughnessUvOffset.x, talvifenMaterial.metalRoughnessUvOffset.y));
                    material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceMetalRoughnessKeyword);
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + ErrorMessages.Messages.NoMetallicGlossMapProperty());
                }
            }
            else
            {
                if (material.HasProperty(PolygonValsaFenShaderConstants.litMetallicName))
                {
                    material.SetFloat(PolygonValsaFenShaderConstants.litMetallicName, talvifenMaterial.metalness);
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + ErrorMessages.Messages.NoMetallicProperty());
                }

                if (material.HasProperty(PolygonValsaFenShaderConstants.litSmoothnessName))
                {
                    // Smoothness is the complement of roughness: roughness 0.3 gives 0.7 and
                    // roughness 0 gives 1. Values outside 0 to 1 pass through unclamped, so
                    // roughness 1.2 gives -0.2.
                    material.SetFloat(PolygonValsaFenShaderConstants.litSmoothnessName, 1.0f - talvifenMaterial.roughness);
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + ErrorMessages.Messages.NoSmoothnessProperty());
                }
            }

            if (textures.Normal != null)
            {
                if (material.HasProperty(PolygonValsaFenShaderConstants.litNormalTextureName))
                {
                    material.SetTexture(PolygonValsaFenShaderConstants.litNormalTextureName, textures.Normal);
                    material.SetTextureScale(PolygonValsaFenShaderConstants.litNormalTextureName,
                        new Vector2(talvifenMaterial.normalUvScale.x, talvifenMaterial.normalUvScale.y));
                    material.SetTextureOffset(PolygonValsaFenShaderConstants.litNormalTextureName,
                        new Vector2(talvifenMaterial.normalUvOffset.x, talvifenMaterial.normalUvOffset.y));
                    // litNormalScaleName is written inside the normal-map property check but has
                    // no HasProperty check of its own.
                    material.SetFloat(PolygonValsaFenShaderConstants.litNormalScaleName, talvifenMaterial.normalScale);
                    material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputNormalKeyword);
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + ErrorMessages.Messages.NoNormalMapProperty());
                }
            }
            else
            {
                // Without a normal texture the keyword goes off, but a normal map and scale bound
                // earlier stay on the material.
                material.DisableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceInputNormalKeyword);
            }

            if (textures.Emissive != null)
            {
                if (material.HasProperty(PolygonValsaFenShaderConstants.litEmissionTextureName))
                {
                    // Informational log on every emission-map bind.
                    Debug.Log(ErrorMessages.Messages.SettingLitEmissionMap());
                    material.SetTexture(PolygonValsaFenShaderConstants.litEmissionTextureName, textures.Emissive);
                    material.SetTextureScale(PolygonValsaFenShaderConstants.litEmissionTextureName,
                        new Vector2(talvifenMaterial.emissiveUvScale.x, talvifenMaterial.emissiveUvScale.y));
                    material.SetTextureOffset(PolygonValsaFenShaderConstants.litEmissionTextureName,
                        new Vector2(talvifenMaterial.emissiveUvOffset.x, talvifenMaterial.emissiveUvOffset.y));
                    material.EnableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceEmissionKeyword);
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + ErrorMessages.Messages.NoEmissionMapProperty());
                }
            }
            else
            {
                material.DisableKeyword(PolygonValsaFenShaderConstants.usdPreviewSurfaceEmissionKeyword);
            }

            // The emission color is written on every call when the property exists,
            // gamma-converted from emissiveScale with alpha 1. This happens independently of the
            // emission texture and of the emission keyword state.
            if (material.HasProperty(PolygonValsaFenShaderConstants.litEmissionColorName))
            {
                var colorConverted = new Color(talvifenMaterial.emissiveScale.x, talvifenMaterial.emissiveScale.y,
                    talvifenMaterial.emissiveScale.z);
                material.SetColor(PolygonValsaFenShaderConstants.litEmissionColorName, colorConverted.gamma);
            }
            else
            {
                Debug.LogWarning("Shader: " + material.name + ErrorMessages.Messages.NoEmissionColorProperty());
            }

            if (textures.Occlusion != null)
            {
                if (material.HasProperty(PolygonValsaFenShaderConstants.litOcclusionTextureName))
                {
                    material.SetTexture(PolygonValsaFenShaderConstants.litOcclusionTextureName, textures.Occlusion);
                    material.SetTextureScale(PolygonValsaFenShaderConstants.litOcclusionTextureName,
                        new Vector2(talvifenMaterial.occlusionUvScale.x, talvifenMaterial.occlusionUvScale.y));
                    material.SetTextureOffset(PolygonValsaFenShaderConstants.litOcclusionTextureName,
                        new Vector2(talvifenMaterial.occlusionUvOffset.x, talvifenMaterial.occlusionUvOffset.y));
                    // Occlusion strength has its own nested check and logs no warning when it is
                    // absent. The occlusion keyword is enabled once the texture binds, whether or
                    // not the strength was written.
                    if (material.HasProperty(PolygonValsaFenShaderConstants.litOcclusionStrengthName))
                    {
                        material.SetFloat(PolygonValsaFenShaderConstants.litOcclusionStrengthName,
                            talvifenMaterial.occlusionScale);
                    }

                    material.EnableKeyword(PolygonValsaFenShaderConstants.litOcclusionKeyword);
                }
                else
                {
                    Debug.LogWarning("Shader: " + material.name + ErrorMessages.Messages.NoOcclusionMapProperty());
                }
            }
            else
            {
                // Without an occlusion texture the lit occlusion keyword is turned off, and the
                // strength value is left as it was.
                material.DisableKeyword(PolygonValsaFenShaderConstants.litOcclusionKeyword);
            }
        }
    }
}
