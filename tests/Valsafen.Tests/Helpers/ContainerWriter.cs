// Test helper: writes the model container of the README's "Container format", which ModelLoader reads.
//   var w = new ContainerWriter(json, hashCode);  json: a JSON string, JObject or any object (XrgJson.RootNode shape);
//                                                  hashCode: the key is KeyOf(hashCode) (null: no key). Set w.Key to
//                                                  any string for a wrong key, w.CompressJson = true to gzip model.json.
//   w.Json                                         the JObject, editable until ToArray().
//   w.Add(label, bytes, compress = false)          a block: "<name>.xrgm" mesh (MeshWriter.Write), ".jpg"/".ktx2"
//                                                  texture, "animations.glb" (stored right after model.json).
//   int i = w.AddTexture(file, bytes, width, height)  a texture block plus its Json["textures"][i] entry (for albedoMap...).
//   byte[] w.ToArray()                             the container; File.WriteAllBytes it into a ModelServer folder.
//   ContainerWriter.SampleModel(hashCode, children = 2, grandchildren = 2, lods = 2): version 0.0.6, material "mat0";
//     root "" (no geometry) -> nodes "0".."n-1" -> "0_0".., each a sloped grid with `lods` LODs "<node>_lod<j>.xrgm",
//     LOD j having 2*4^(lods-1-j) triangles (its triangleCounts); node i spans x [3i, 3i+2], its children split it in x.
//   ContainerWriter.Grid(x0, x1, z0, z1, cells): the grid's positions and triangles (y = z / 2).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using App.Materials;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Valsafen.Tests
{
    /// <summary>
    /// Writes a block directory after a fixed header. Every number is little-endian, as
    /// BinaryWriter writes it.
    /// </summary>
    public sealed class ContainerWriter
    {
        public JObject Json;
        public string Key;
        public bool CompressJson;
        readonly List<(string label, byte[] data, bool compress)> blocks = new List<(string, byte[], bool)>();

        public ContainerWriter(object json, string hashCode = null)
        {
            // A string is parsed, a JObject is used as is, and anything else is serialized through
            // JObject.FromObject.
            Json = json is string s ? JObject.Parse(s) : json as JObject ?? JObject.FromObject(json);
            Key = hashCode == null ? null : KeyOf(hashCode);
        }

        /// <summary>
        /// Uses the loader's own MD5 and key extraction, so a key from a given hash code matches
        /// what ModelLoader derives.
        /// </summary>
        public static string KeyOf(string hashCode) => ModelLoader.ExtractKeyParts(ModelLoader.ComputeMd5Hex(hashCode));

        public ContainerWriter Add(string label, byte[] data, bool compress = false)
        {
            blocks.Add((label, data, compress));
            return this;
        }

        public int AddTexture(string file, byte[] data, int width, int height)
        {
            // Creates the textures array on first use. Each entry's index is its position in the
            // array.
            var textures = Json["textures"] as JArray ?? (JArray)(Json["textures"] = new JArray());
            textures.Add(new JObject { ["index"] = textures.Count, ["lods"] = new JArray(new JObject { ["file"] = file, ["width"] = width, ["height"] = height }) });
            Add(file, data);
            return textures.Count - 1;
        }

        public byte[] ToArray()
        {
            // model.json is always the first block and animations.glb comes right after it. The
            // other blocks keep the order they were added in.
            var all = new List<(string label, byte[] data, bool compress)> { ("model.json", Encoding.UTF8.GetBytes(Json.ToString(Formatting.None)), CompressJson) };
            all.AddRange(blocks.Where(b => b.label == "animations.glb"));
            all.AddRange(blocks.Where(b => b.label != "animations.glb"));
            // Sizes and checksums are those of the stored bytes, compressed ones included.
            var stored = all.Select(b => b.compress ? Gzip(b.data) : b.data).ToList();
            // With no key, a zero-length key is written.
            var key = Encoding.UTF8.GetBytes(Key ?? "");
            // The header is 4 magic + 4 version + 8 header size + 8 directory size + 2 key length
            // = 26 bytes, plus the key bytes.
            long headerSize = 26 + key.Length;
            // The directory is a 4-byte count, then per block 2 label length + 8 offset + 8 size +
            // 4 CRC + 1 compressed flag = 23 bytes, plus the label bytes.
            long directorySize = 4 + all.Sum(b => 23 + Encoding.UTF8.GetByteCount(b.label));

            var stream = new MemoryStream();
            using (var w = new BinaryWriter(stream))
            {
                w.Write(Encoding.ASCII.GetBytes("XRGC"));
                w.Write(1);
                w.Write(headerSize);
                w.Write(directorySize);
                w.Write((ushort)key.Length);
                w.Write(key);
                w.Write(all.Count);
                // Data starts right after the directory, in directory order, so each offset is the
                // previous one plus its stored length.
                long offset = headerSize + directorySize;
                for (int i = 0; i < all.Count; i++)
                {
                    var label = Encoding.UTF8.GetBytes(all[i].label);
                    w.Write((ushort)label.Length);
                    w.Write(label);
                    w.Write(offset);
                    w.Write((long)stored[i].Length);
                    w.Write(Crc32(stored[i]));
                    w.Write((byte)(all[i].compress ? 1 : 0));
                    offset += stored[i].Length;
                }
                foreach (var data in stored) w.Write(data);
            }
            return stream.ToArray();
        }

        public static byte[] Gzip(byte[] data)
        {
            var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal)) gzip.Write(data, 0, data.Length);
            return output.ToArray();
        }

        public static uint Crc32(byte[] data)
        {
            // Standard CRC-32 with the reflected polynomial 0xEDB88320 and a final inversion.
            uint crc = 0xFFFFFFFF;
            foreach (var b in data)
            {
                crc ^= b;
                // -(int)(crc & 1) is all ones when the low bit is set and zero otherwise, so the
                // polynomial is XORed in only then.
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
            }
            return ~crc;
        }

        public static (Vector3[] positions, int[] triangles) Grid(float x0, float x1, float z0, float z1, int cells)
        {
            // There are (cells + 1)² vertices. Vertex (i, j) sits at index i*(cells+1)+j, with x
            // stepping by i and z by j.
            var positions = new Vector3[(cells + 1) * (cells + 1)];
            for (int i = 0; i <= cells; i++)
                for (int j = 0; j <= cells; j++)
                {
                    float z = z0 + (z1 - z0) * j / cells;
                    positions[i * (cells + 1) + j] = new Vector3(x0 + (x1 - x0) * i / cells, z / 2, z);
                }
            var triangles = new List<int>();
            for (int i = 0; i < cells; i++)
                for (int j = 0; j < cells; j++)
                {
                    int a = i * (cells + 1) + j, b = a + cells + 1;
                    // Two triangles per cell, so cells = 2 gives 9 vertices and 8 triangles.
                    triangles.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                }
            return (positions, triangles.ToArray());
        }

        public static ContainerWriter SampleModel(string hashCode, int children = 2, int grandchildren = 2, int lods = 2)
        {
            var writer = new ContainerWriter(new JObject { ["version"] = "0.0.6", ["materials"] = new JObject { ["mat0"] = new JObject() }, ["textures"] = new JArray() }, hashCode);

            JObject Node(string name, float x0, float x1, IEnumerable<JObject> nodeChildren)
            {
                // Width in x times the depth of 2 in z.
                var node = new JObject { ["surfaceArea"] = (x1 - x0) * 2 };
                var geometry = new JArray();
                var counts = new JArray();
                BoundingBox box = default;
                for (int j = 0; j < lods; j++)
                {
                    // LOD j uses 2^(lods-1-j) cells per side. With lods = 2, LOD 0 has 8 triangles
                    // and LOD 1 has 2.
                    var (positions, triangles) = Grid(x0, x1, 0, 2, 1 << (lods - 1 - j));
                    // Every LOD covers the same extent, so the box of the last one stands for all
                    // of them.
                    box = MeshWriter.FileBounds(positions);
                    geometry.Add(name + "_lod" + j + ".xrgm");
                    counts.Add(triangles.Length / 3);
                    writer.Add(name + "_lod" + j + ".xrgm", MeshWriter.Write(positions, triangles));
                }
                node["boundingBox"] = JObject.FromObject(box);
                node["geometry"] = geometry;
                node["material"] = new JArray(Enumerable.Repeat("mat0", lods));
                node["triangleCounts"] = counts;
                if (nodeChildren != null) node["children"] = new JArray(nodeChildren);
                return node;
            }

            // Child i spans x 3i..3i+2, leaving a gap of 1 between siblings. Grandchild k of g
            // takes 2/g of that span in x.
            var nodes = Enumerable.Range(0, children).Select(i => Node(i.ToString(), 3 * i, 3 * i + 2,
                grandchildren == 0 ? null : Enumerable.Range(0, grandchildren).Select(k =>
                    Node(i + "_" + k, 3 * i + 2f * k / grandchildren, 3 * i + 2f * (k + 1) / grandchildren, null)).ToList())).ToList();
            // A one-cell grid has the same extent as the union of the children: the last child
            // ends at 3(n-1)+2 = 3n-1.
            writer.Json["boundingBox"] = JObject.FromObject(MeshWriter.FileBounds(Grid(0, 3 * children - 1, 0, 2, 1).positions));
            writer.Json["surfaceArea"] = (3 * children - 1) * 2;
            writer.Json["children"] = new JArray(nodes);
            return writer;
        }
    }
}
