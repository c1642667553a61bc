using App.Materials;
using UnityEngine;

namespace TimeProviders
{
    /// <summary>
    /// Caches the lit and unlit shaders so Shader.Find runs at most once per shader while it
    /// succeeds.
    /// </summary>
    internal static class Bootstrap
    {
        private static Shader s_LitShader;
        private static Shader s_UnlitShader;

        public static void Initialize()
        {
            // The main-thread check comes before the shader lookup, because Shader.Find is a Unity
            // engine call.
            ModelLoader.EnsureMainThread();
            EnsureShaders();
        }

        public static void EnsureShaders()
        {
            // Shader.Find returns null when no shader matches, so a failed lookup is tried again
            // on the next call.
            if (s_LitShader == null)
            {
                s_LitShader = Shader.Find(BuiltinMaterials.litShader);
            }

            if (s_UnlitShader == null)
            {
                s_UnlitShader = Shader.Find(BuiltinMaterials.unlitShader);
            }
        }

        /// <summary>
        /// Copies the standard material (the transparent one for a non-opaque material), or makes one on a built-in
        /// shader when that template is null, and fills it for its shader.
        /// </summary>
        public static Material CreateMaterial(MaterialBuildContext context)
        {
            // Every alpha mode except OPAQUE selects the transparent template.
            Material template = context.SourceMaterial.alphaMode != AlphaMode.OPAQUE ? context.TransparentTemplate : context.StandardTemplate;
            Material material;
            if (template != null)
            {
                material = new Material(template);
            }
            else
            {
                EnsureShaders();
                // The lit shader is used only when a render pipeline is present.
                material = new Material(ModelLoader.HasRenderPipeline() ? s_LitShader : s_UnlitShader);
            }

            MaterialApplier.ApplyShaderMaterial(material, context.Textures, context.SourceMaterial, context.Flags);
            return material;
        }
    }
}
