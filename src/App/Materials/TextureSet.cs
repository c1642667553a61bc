/*
 * Groups ten texture slots for one material, covering albedo, metal-roughness, diffuse-specular
 * and clearcoat maps, as plain public fields with no behavior.
 */
using UnityEngine;


namespace App.Materials
{
    internal class TextureSet
    {
        public Texture2D Albedo;
        public Texture2D Emissive;
        public Texture2D MetalRoughness;
        public Texture2D Occlusion;
        public Texture2D Normal;
        public Texture2D Diffuse;
        public Texture2D Specular;
        public Texture2D Clearcoat;
        public Texture2D ClearcoatRoughness;
        public Texture2D ClearcoatNormal;
    }
}
