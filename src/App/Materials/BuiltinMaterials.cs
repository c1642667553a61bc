/*
 * Exposes the lit and unlit shader names from the Polygon.Shaders constants as static read-only
 * fields.
 */
using Polygon.Shaders;

namespace App.Materials
{
    internal static class BuiltinMaterials
    {
        public static readonly string litShader = PolygonValsaFenShaderConstants.litShaderName;
        public static readonly string unlitShader = PolygonValsaFenShaderConstants.valsafenUnlitName;
    }
}
