using Polygon.Shaders;

namespace App.Materials
{
    internal static class BuiltinMaterials
    {
        public static readonly string gltfOpaqueShader = PolygonValsaFenShaderConstants.litShaderName;
        public static readonly string gltfUnlitShader = PolygonValsaFenShaderConstants.valsafenUnlitName;
    }
}
