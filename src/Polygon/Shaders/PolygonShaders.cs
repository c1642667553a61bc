/*
 * Holds the strings that MaterialApplier compares shader names against and passes to HasProperty,
 * the Material setters and the keyword calls. The shader names and the lit shader's property and
 * keyword names come from ErrorMessages.Messages methods when the class is first used. The unlit
 * property names and the preview-surface keyword and property names are literals. Every member is
 * static readonly, so values are fixed after type initialisation, and an exception from any
 * ErrorMessages call during that initialisation surfaces as a TypeInitializationException on first
 * access.
 */
using UnityEngine;

namespace Polygon.Shaders
{
    /// <summary>
    /// The preview-surface property names are shared: the checked, unchecked, I420 tint and
    /// NV12/I420 tint setters all write the same _BaseColor, _BaseMap, _EmissionColor and related
    /// names. Changing one of these strings therefore affects every shader those setters drive.
    /// </summary>
    public static class PolygonValsaFenShaderConstants
    {
        /// <summary>
        /// The dispatch compares shader names with exact string equality, so these values must
        /// equal shader.name exactly, including case, or the material falls through to the checked
        /// fallback setter.
        /// </summary>
        public static readonly string valsafenUnlitName = ErrorMessages.Messages.UnlitShader();
        
        public static readonly string valsafenUnlitTALVIFENName = ErrorMessages.Messages.UnlitTalvifenShader();
        /// <summary>
        /// The unlit property names are opaque reference names passed verbatim to the Material
        /// setters, which raise no error for a name the shader lacks. A mismatch here therefore
        /// fails without any exception.
        /// </summary>
        public static readonly string valsafenUnlitTALVIFENColorName = "Color_bba2d0412132439aba8882757612c39c";
        public static readonly string valsafenUnlitTALVIFENTexName = "Texture2D_71bd19d66cde4147912699388b454e19";
        public static readonly string valsafenUnlitTALVIFENColorUvsName = "Float_ecb7c5b966b345c690b73d8fde11eab4";
        public static readonly string valsafenUnlitTALVIFENColorUvTransformName = "Vector4_516dee1eca7943a28caecdc011c78704";

        /// <summary>
        /// This vector carries roughness in y and metalness in z, not a single metalness value.
        /// </summary>
        public static readonly string valsafenUnlitTALVIFENVectorMetalnessName =
            "Vector4_2b36b799f2ba455a97e8b35d30b936fb";

        public static readonly string valsafenUnlitTALVIFENVectorMetalnessTexName =
            "Texture2D_dcd9f0927d0643ba99a2ef7ac759ef62";

        /// <summary>
        /// The Uv and Uvs names take a UV channel index written as a float, while the
        /// UvTransformName names take the vector (scale.x, scale.y, offset.x, offset.y).
        /// </summary>
        public static readonly string valsafenUnlitTALVIFENVectorMetalnessUv = "Float_bbc2ff9145f44fb2ad8e966c2412b3cc";

        public static readonly string valsafenUnlitTALVIFENVectorMetalnessUvTransformName =
            "Vector4_6124d0c197bc47d6923ec55ca44ebbfa";

        /// <summary>
        /// Strength is a float separate from the emissive vector, whose w the setter fixes at 1.
        /// </summary>
        public static readonly string valsafenUnlitTALVIFENEmissiveStrengthName = "Float_7ed39fcd1818453c8ddcb8cb4064f908";
        public static readonly string valsafenUnlitTALVIFENEmissiveName = "Vector4_d7eba0cf557248d79fc7c74171e3f006";
        public static readonly string valsafenUnlitTALVIFENEmissiveTexName = "Texture2D_9eabc4eb69d4420c9bdf32820d8ef10d";

        public static readonly string valsafenUnlitTALVIFENEmissiveUvs = "Float_917d5e7cfb2b4802abb0005d3bb64154";

        public static readonly string valsafenUnlitTALVIFENEmissiveUvTransformName =
            "Vector4_b1fb077a50b2400881bc79592dd0b1c1";

        public static readonly string valsafenUnlitTALVIFENNormalTexName = "Texture2D_8558e077be0246c5a681a61773501b5d";
        public static readonly string valsafenUnlitTALVIFENNormalUvsName = "Float_efb921b02e3944d0acf7ec59f665c444";
        public static readonly string valsafenUnlitTALVIFENNormalUvTransformName = "Vector4_5ce232a22fc04d669c815560cfc1dce0";
        public static readonly string valsafenUnlitTALVIFENNormalScaleName = "Float_7e92138181bb46df9b122f4c90ea1e93";
        public static readonly string valsafenUnlitTALVIFENOcclusionTexName = "Texture2D_94ac11c89ef14154ba83fa5b2b044caf";

        public static readonly string valsafenUnlitTALVIFENOcclusionUvs = "Float_6256b3cbfe854a3d90b5d082441f31fb";

        public static readonly string valsafenUnlitTALVIFENOcclusionUvTransformName =
            "Vector4_a0fd38e2d65e41dc9f5b515fc2cc2408";

        public static readonly string valsafenUnlitTALVIFENOcclusionScaleName = "Float_3540ab9c05274f31918d440d38d26b46";
        public static readonly string valsafenUnlitTALVIFENAlphaCutoffName = "Float_8dcbf121dd37487985d02b833e3b2ed1";
        public static readonly string valsafenUnlitTALVIFENClearcoatName = "Float_4b74d54697a34e42aa5609097864c2a3";
        public static readonly string valsafenUnlitTALVIFENClearcoatTexName = "Texture2D_14aaea6451ae4190a6c2402a9a8ed3c6";

        public static readonly string valsafenUnlitTALVIFENClearcoatUvs = "Float_42b6ec03e03046b6a94b8d1c4212a455";

        public static readonly string valsafenUnlitTALVIFENClearcoatUvTransformName =
            "Vector4_8984df8994c94afebd49588a2dc92c12";

        public static readonly string valsafenUnlitTALVIFENClearcoatRoughnessName = "Float_aa24323cb6d348bbacf29fa31a29841f";

        public static readonly string valsafenUnlitTALVIFENClearcoatRoughnessTexName =
            "Texture2D_395e90e946324bbc8e68da2f6911bb73";

        public static readonly string valsafenUnlitTALVIFENClearcoatRoughnessUvs =
            "Float_ae548f3c2762416d9eb1c42a12d063dd";

        public static readonly string valsafenUnlitTALVIFENClearcoatRoughnessUvTransformName =
            "Vector4_ee5d9a92dd3442f792b2afe3309c44ce";


        /// <summary>
        /// Only the two tint names get dedicated setters; the plain and TALVIFEN I420 and NV12
        /// names are grouped with the other unlit names.
        /// </summary>
        public static readonly string ValsafenUnlit_I420TintName = ErrorMessages.Messages.UnlitI420TintShader();

        public static readonly string valsafenUnlitI420Name = ErrorMessages.Messages.UnlitI420Shader();
        public static readonly string valsafenUnlitI420TALVIFENName = ErrorMessages.Messages.UnlitI420TalvifenShader();
        
        public static readonly string valsafenUnlitNv12Name = ErrorMessages.Messages.UnlitNv12Shader();
        public static readonly string valsafenUnlitNv12TALVIFENName = ErrorMessages.Messages.UnlitNv12TalvifenShader();

        public static readonly string ValsafenUnlit_NV12_I420_TintName = ErrorMessages.Messages.UnlitNv12I420TintShader();

        public static readonly string usdPreviewSurfaceShaderName = ErrorMessages.Messages.UsdPreviewSurfaceShader();

        /// <summary>
        /// These keyword strings are toggled by several setters, including the lit setter, which
        /// uses the metal-roughness, emission and normal keywords.
        /// </summary>
        public static readonly string usdPreviewSurfaceKeyword = "_SURFACE_TYPE_USD_PREVIEW_SURFACE";
        public static readonly string usdPreviewSurfaceMetalRoughnessKeyword = "_USE_METALLIC_ROUGHNESS_TEX";
        public static readonly string usdPreviewSurfaceEmissionKeyword = "_EMISSION";
        public static readonly string usdPreviewSurfaceEmissStrengthKeyword = "_USE_EMISSION_STRENGTH";
        public static readonly string usdPreviewSurfaceInputOcclusionKeyword = "_USE_OCCLUSION_TEX";
        public static readonly string usdPreviewSurfaceInputNormalKeyword = "_USE_NORMAL_TEX";
        /// <summary>
        /// Enabled only when normalMapType is 1, and no setter in MaterialApplier ever disables it.
        /// </summary>
        public static readonly string usdPreviewSurfaceInputNormalConvertKeyword = "_USE_NORMAL_TYPE_CENTER_0_5";
        public static readonly string usdPreviewSurfaceSpecularKeyword = "_USE_SPECULAR_GLOSSINESS_TEX";


        /// <summary>
        /// _AlphaCutoff receives alphaCutoff as given. _BaseColor receives a gamma-converted color
        /// from every apply setter, but SetBaseColor writes its color unconverted.
        /// </summary>
        public static readonly string usdPreviewSurfaceInputOpacityThresholdName = "_AlphaCutoff";
        public static readonly string usdPreviewSurfaceInputDiffuseColorName = "_BaseColor";
        public static readonly string usdPreviewSurfaceInputDiffuseTextureName = "_BaseMap";
        public static readonly string usdPreviewSurfaceInputDiffuseUvsName = "_BaseMapUVs";
        public static readonly string usdPreviewSurfaceInputDiffuseTransformName = "_BaseMapTransform";
        /// <summary>
        /// The specular-glossiness names are written only by the NV12/I420 tint setter.
        /// </summary>
        public static readonly string usdPreviewSurfaceInputSpecularGlossinessTextureName = "_SpecularGlossinessTexture";
        public static readonly string usdPreviewSurfaceInputSpecularGlossinessUvsName = "_SpecularGlossinessTextureUVs";
        public static readonly string usdPreviewSurfaceInputSpecularGlossinessTransformName = "_SpecularGlossinessTextureTransform";

        public static readonly string usdPreviewSurfaceInputSpecularColorName = "_SpecularColor";
        public static readonly string usdPreviewSurfaceInputGlossinessColorName = "_Glossiness";

        public static readonly string usdPreviewSurfaceInputMetalnessTextureName = "_MetallicRoughnessTexture";
        public static readonly string usdPreviewSurfaceInputMetalnessUvsName = "_MetallicRoughnessTextureUVs";
        public static readonly string usdPreviewSurfaceInputMetalnessTransformName = "_MetallicRoughnessTextureTransform";
        /// <summary>
        /// _Metallic and _Roughness take the plain factors, whereas the lit path writes smoothness
        /// as 1 minus roughness under its own name.
        /// </summary>
        public static readonly string usdPreviewSurfaceInputMetalnessColorName = "_Metallic";
        public static readonly string usdPreviewSurfaceInputRoughnessColorName = "_Roughness";
        public static readonly string usdPreviewSurfaceInputEmissionTextureName = "_EmissionMap";
        public static readonly string usdPreviewSurfaceInputEmissionUvsName = "_EmissionMapUVs";
        public static readonly string usdPreviewSurfaceInputEmissionTransformName = "_EmissionMapTransform";
        public static readonly string usdPreviewSurfaceInputEmissionColorName = "_EmissionColor";
        /// <summary>
        /// Written only when emissiveStrength is not exactly 1, together with the strength keyword.
        /// </summary>
        public static readonly string usdPreviewSurfaceInputEmissStrengthName = "_EmissionStrength";

        public static readonly string usdPreviewSurfaceInputOcclusionTextureName = "_OcclusionTexture";
        public static readonly string usdPreviewSurfaceInputOcclusionUvsName = "_OcclusionUVs";
        public static readonly string usdPreviewSurfaceInputOcclusionTransformName = "_OcclusionTransform";
        /// <summary>
        /// _OcclusionStrength and _BumpScale receive occlusionScale and normalScale unchanged.
        /// </summary>
        public static readonly string usdPreviewSurfaceInputOcclusionScaleName = "_OcclusionStrength";
        public static readonly string usdPreviewSurfaceInputNormalTextureName = "_BumpMap";
        public static readonly string usdPreviewSurfaceInputNormalUvsName = "_BumpMapUVs";
        public static readonly string usdPreviewSurfaceInputNormalTransformName = "_BumpMapTransform";
        public static readonly string usdPreviewSurfaceInputNormalScaleName = "_BumpScale";

        /// <summary>
        /// The lit names are resolved from ErrorMessages.Messages during type initialisation, like
        /// the shader names above.
        /// </summary>
        public static readonly string litShaderName = ErrorMessages.Messages.UrpLitShader();
        public static readonly string litAlphaCutoffName = ErrorMessages.Messages.CutoffProperty();
        public static readonly string litColorName = ErrorMessages.Messages.BaseColorProperty();
        public static readonly string litMainTextureName = ErrorMessages.Messages.BaseMapProperty();
        public static readonly string litMetallicGlossTextureName = ErrorMessages.Messages.MetallicGlossMapProperty();
        public static readonly string litMetallicName = ErrorMessages.Messages.MetallicProperty();
        /// <summary>
        /// Receives 1 minus roughness, so roughness 0.75 gives 0.25.
        /// </summary>
        public static readonly string litSmoothnessName = ErrorMessages.Messages.SmoothnessProperty();
        public static readonly string litNormalTextureName = ErrorMessages.Messages.BumpMapProperty();
        public static readonly string litNormalScaleName = ErrorMessages.Messages.BumpScaleProperty();
        public static readonly string litEmissionTextureName = ErrorMessages.Messages.EmissionMapProperty();
        public static readonly string litEmissionColorName = ErrorMessages.Messages.EmissionColorProperty();
        public static readonly string litOcclusionTextureName = ErrorMessages.Messages.OcclusionMapProperty();
        public static readonly string litOcclusionStrengthName = ErrorMessages.Messages.OcclusionStrengthProperty();
        /// <summary>
        /// Unlike the other lit entries this is a keyword, turned on or off according to whether an
        /// occlusion texture is supplied.
        /// </summary>
        public static readonly string litOcclusionKeyword = ErrorMessages.Messages.OcclusionMapKeyword();
    }
}
