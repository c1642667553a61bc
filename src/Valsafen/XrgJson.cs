using App.Materials;
using App.Meshes;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TimeProviders;
using UnityEngine;

namespace Valsafen
{
    public static class XrgJson
    {
        public static async Task<RootNode> Parse(Stream stream, bool compressed, CancellationToken ct)
        {
            var root = await ModelLoader.RunOnBackgroundThread(() =>
            {
                string strJson;
                if (compressed)
                {
                    using var s = StreamDecompressor.Decompress(stream);
                    strJson = new StreamReader(s, UTF8Encoding.UTF8).ReadToEnd();
                }
                else
                {
                    using var sr = new StreamReader(stream, UTF8Encoding.UTF8);
                    strJson = sr.ReadToEnd();
                }

                // Cancel Async Task
                if (ct.IsCancellationRequested)
                {
                    return null;
                }

                var r = JsonHelper.FromJson<RootNode>(strJson);

                // Up to version 0.0.3, surface areas and triangle counts are estimated.
                if (!ModelLoader.IsVersionAtLeast(ModelLoader.ParseVersion(r.version), new Vector3Int(0, 0, 3)))
                {
                    // Calculation of Total Surface Area, Roots only
                    r.surfaceArea = r.boundingBox.GetSurfaceArea();
                    // Distribute to each node
                    Impress(r);
                    r.surfaceArea = 0.0;
                }

                if (r.materials != null)
                {
                    foreach (var m in r.materials.Values)
                    {
                        m.normalMapType = r.normalMapType;
                    }
                }

                return r;
            }, ct);

            return root;
        }
        private static void Impress(ModelNode d)
        {
            // Default triangle counts per LOD.
            if (d.geometry != null)
            {
                d.triangleCounts = new int[d.geometry.Length];
                var baseCount = 50000;
                for (var i = 0; i < d.triangleCounts.Length; ++i)
                {
                    d.triangleCounts[i] = baseCount;
                    baseCount /= 4;
                }
            }

            // Split the surface area evenly among the children.
            if (d.children != null)
            {
                var eachSurfaceArea = d.surfaceArea / d.children.Length;
                foreach (var child in d.children)
                {
                    child.surfaceArea = eachSurfaceArea;
                    Impress(child);
                }
            }
        }

        public class Animations
        {
            public string file;
        }

        public class TextureLod
        {
            public string file;
            public int width;
            public int height;
        }

        public class Texture
        {
            public int index;
            public TextureLod[] lods;
            public bool isBaked;
        }

        public class ModelNode
        {
            public ModelNode parent;
            public int glbParentNode = -1; // In glTF.

            public ModelNode[] children;
            public int skin = -1;
            public BoundingBox boundingBox;
            public bool hasBoundingBoxOnly;
            public double surfaceArea = 1.0;

            public string[] geometry;
            public string[] material;

            public string[] colorMap;
            public string[] colorMapAlpha;
            public string[] normalMap;
            public string[] metRoughMap;
            public string[] emissiveMap;
            public string[] occlusionMap;
            public string[] diffuseMap;
            public string[] specularGlossinessMap;
            public string[] clearcoatMap;
            public string[] clearcoatRoughnessMap;
            public string[] clearcoatNormalMap;

            public int[] triangleCounts; // For LOD.
        }
        public class RootNode : ModelNode
        {
            public string version;
            public int normalMapType;
            public Dictionary<string, TalvifenMaterial> materials;
            public Texture[] textures;
            public Animations animations;
        }
    }
}
