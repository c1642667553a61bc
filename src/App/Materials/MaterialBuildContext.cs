using UnityEngine;
using Valsafen;

namespace App.Materials
{
    internal class MaterialBuildContext
    {
        public TextureSet Df;         // decoded textures
        public TalvifenMaterial DG;   // the model's material values
        public Material Dg;           // standard template
        public Material DH;           // transparent template
        public MaterialFlags Dh;
    }
}
