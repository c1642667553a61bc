// Stand-in for Unity's Shader, Material (properties and keywords held per material), Texture and Texture2D
// (real pixel bytes of the uncompressed formats that are called).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public readonly struct LocalKeyword
    {
        /// <summary>
        /// The shader argument is dropped, so any name gives a keyword, unlike Unity, where a
        /// LocalKeyword belongs to its shader and is not valid for a name that shader does not
        /// declare.
        /// </summary>
        public LocalKeyword(Shader shader, string name) { this.name = name; }
        public string name { get; }
        public override string ToString() => name;
    }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        // Every name resolves: the stand-in has no shader files; the same name gives the same shader.
        public static Shader Find(string name)
        {
            lock (s_Shaders)
            {
                if (!s_Shaders.TryGetValue(name, out var s) || s == null) s_Shaders[name] = s = new Shader { name = name };
                return s;
            }
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> m_Properties = new Dictionary<string, object>();
        readonly HashSet<string> m_Keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var p in source.m_Properties) m_Properties[p.Key] = p.Value;
            m_Keywords.UnionWith(source.m_Keywords);
        }

        public Shader shader { get; set; }
        public LocalKeyword[] enabledKeywords => m_Keywords.Select(k => new LocalKeyword(shader, k)).ToArray();

        // The stand-in shaders declare no properties: a property exists once set (or copied from the source).
        public bool HasProperty(string name) => m_Properties.ContainsKey(name);

        T Get<T>(string name, T fallback) => m_Properties.TryGetValue(name, out var v) && v is T t ? t : fallback;

        public void SetColor(string name, Color value) => m_Properties[name] = value;
        public Color GetColor(string name) => Get(name, default(Color));
        public void SetVector(string name, Vector4 value) => m_Properties[name] = value;
        public Vector4 GetVector(string name) => Get(name, default(Vector4));
        public void SetFloat(string name, float value) => m_Properties[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetTexture(string name, Texture value) => m_Properties[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);

        // Scale and offset live in "<name>_ST" as (scale.x, scale.y, offset.x, offset.y), as in Unity.
        Vector4 GetST(string name) => Get(name + "_ST", new Vector4(1, 1, 0, 0));
        public void SetTextureScale(string name, Vector2 value) { var st = GetST(name); m_Properties[name + "_ST"] = new Vector4(value.x, value.y, st.z, st.w); }
        public void SetTextureOffset(string name, Vector2 value) { var st = GetST(name); m_Properties[name + "_ST"] = new Vector4(st.x, st.y, value.x, value.y); }

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, RG16 = 62, R8 = 63 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public bool isReadable { get; protected set; } = true;
    }

    // Keeps the pixels of mip level 0 only (callers build textures without a mip chain).
    public sealed class Texture2D : Texture
    {
        readonly byte[] m_Pixels;

        public TextureFormat format { get; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D width and height must be positive");
            this.width = width; this.height = height; format = textureFormat;
            m_Pixels = new byte[width * height * BytesPerPixel];
        }

        int BytesPerPixel => format == TextureFormat.R8 ? 1 : format == TextureFormat.RG16 ? 2 : format == TextureFormat.RGB24 ? 3 : 4;

        byte[] Pixels(int mipLevel)
        {
            if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
            if (mipLevel != 0) throw new ArgumentException($"Texture2D mip level {mipLevel} out of range", nameof(mipLevel));
            return m_Pixels;
        }

        // Raw bytes of the texture's format.
        public void SetPixelData<T>(T[] data, int mipLevel) where T : struct
        {
            var bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(data.AsSpan());
            var dst = Pixels(mipLevel);
            if (bytes.Length < dst.Length) throw new ArgumentException($"SetPixelData: not enough data provided (will result in overread). Expected {dst.Length} bytes, got {bytes.Length}.");
            bytes.Slice(0, dst.Length).CopyTo(dst);
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable.");
            // Nothing is uploaded and updateMipmaps is ignored, unlike Unity, which copies the
            // pixels to the GPU here; only the readable flag changes.
            if (makeNoLongerReadable) isReadable = false;
        }
    }
}
