using UnityEngine;


namespace App.Materials
{
    internal class TextureSet
    {
        public Texture2D Texture1;
        public Texture2D Texture2;
        public Texture2D Texture3;
        public Texture2D Texture4;
        public Texture2D Texture5;
        public Texture2D Texture6;
        public Texture2D Texture7;
        public Texture2D Texture8;
        public Texture2D Texture9;
        public Texture2D Texture10;
    }
}
