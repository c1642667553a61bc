/*
 * Reads a model description from a stream on a background thread, unzipping it first when it is
 * compressed, and parses it into a tree of RootNode and ModelNode objects. When the version check
 * against 0.0.3 fails, data missing from older files is filled in: nodes with geometry get default
 * triangle counts per level, and the root's bounding-box surface area is split down the tree.
 * Every material in the root's table then gets the root's normal map type.
 */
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
            return await ModelLoader.RunOnBackgroundThread(() =>
            {
                string json;
                if (compressed)
                {
                    // The decompressed stream is disposed at the end of this block; the
                    // StreamReader built over it is not.
                    using var gzip = StreamDecompressor.Decompress(stream);
                    json = new StreamReader(gzip, UTF8Encoding.UTF8).ReadToEnd();
                }
                else
                {
                    using var reader = new StreamReader(stream, UTF8Encoding.UTF8);
                    json = reader.ReadToEnd();
                }

                // Cancel Async Task
                if (ct.IsCancellationRequested)
                {
                    // The token is checked only after the text has been read, so cancellation
                    // during parsing is not seen, and cancellation here returns null instead of
                    // throwing.
                    return null;
                }

                var root = JsonHelper.FromJson<RootNode>(json);

                // Up to version 0.0.3, surface areas and triangle counts are estimated.
                if (!ModelLoader.IsVersionAtLeast(ModelLoader.ParseVersion(root.version), new Vector3Int(0, 0, 3)))
                {
                    // Calculation of Total Surface Area, Roots only
                    root.surfaceArea = root.boundingBox.GetSurfaceArea();
                    // Distribute to each node
                    EstimateTriangleCountsAndAreas(root);
                    // The children already received their shares before this reset, so only the
                    // root ends with 0.0.
                    root.surfaceArea = 0.0;
                }

                if (root.materials != null)
                {
                    foreach (var material in root.materials.Values)
                    {
                        // This overwrites any normalMapType parsed for the individual material.
                        material.normalMapType = root.normalMapType;
                    }
                }

                return root;
            }, ct);
        }
        private static void EstimateTriangleCountsAndAreas(ModelNode node)
        {
            // Default triangle counts per LOD.
            if (node.geometry != null)
            {
                // Any parsed counts are replaced; four geometry levels give 50000, 12500, 3125 and
                // 781, because the division by 4 is integer division.
                node.triangleCounts = new int[node.geometry.Length];
                var baseCount = 50000;
                for (var i = 0; i < node.triangleCounts.Length; ++i)
                {
                    node.triangleCounts[i] = baseCount;
                    baseCount /= 4;
                }
            }

            // Split the surface area evenly among the children.
            if (node.children != null)
            {
                // For example, 12.0 split among 3 children gives 4.0 each, and each child splits
                // its 4.0 again; an empty array gives a non-finite quotient, but the loop then
                // assigns nothing.
                var eachSurfaceArea = node.surfaceArea / node.children.Length;
                foreach (var child in node.children)
                {
                    child.surfaceArea = eachSurfaceArea;
                    EstimateTriangleCountsAndAreas(child);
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

            /// <summary>
            /// Holds one entry per geometry level, indexed by the same lod as geometry and
            /// material.
            /// </summary>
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
