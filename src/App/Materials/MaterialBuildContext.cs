/*
 * Groups the inputs for building one material: textures, source values, the standard and
 * transparent template materials, and the display flags.
 */
using UnityEngine;
using Valsafen;

namespace App.Materials
{
    internal class MaterialBuildContext
    {
        public TextureSet Textures;             // decoded textures
        public TalvifenMaterial SourceMaterial; // the model's material values
        public Material StandardTemplate;
        public Material TransparentTemplate;
        public MaterialFlags Flags;
    }
}
