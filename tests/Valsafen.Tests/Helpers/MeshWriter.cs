// Test helper: a mesh ENCODER mirroring App.Meshes.MeshDecoder (for the tests, ContainerWriter and the example's sample model).
//   byte[] MeshWriter.Write(positions, triangles, normals = null, uvs = null, weights = null, colors = null,
//                           kind = Kind.Boxes, trianglesPerRun = 65535)
//   BoundingBox MeshWriter.FileBounds(positions): the box in file space, as model.json's boundingBox holds it; a Raw mesh
//   is decoded with the bounds its caller passes (the node's box), so pass this one.
// Input is in Unity space. The file is right-handed (x negated) with each triangle's first two corners swapped, which the
// decoder undoes. The index code can only introduce the next new index, so vertices are renumbered in order of first use
// (unused ones dropped): compare corners, vertices[triangles[i]], not vertex order. No normals: +Z is written.
// Kinds: Raw = no header, version -1 (11-bit positions, a default material block); Meta = "VSFM" + version 0 data;
// Compressed = "VSFCB" + 24-bit big-endian version 6 + data (UV layers, 16-bit positions, colors);
// Boxes = "VSFCB" + version 7 + chunk boxes (uint32 size, uint16 kind, uint16 version; big-endian): Container (1), then
// BoneIndices (10) and BoneWeights (11) when weights are given. Bone data needs Boxes, colors Compressed or Boxes.
// A run holds the vertices first used by up to trianglesPerRun triangles (a smaller value makes more runs).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Valsafen;

namespace Valsafen.Tests
{
    public static class MeshWriter
    {
        public enum Kind { Raw, Meta, Compressed, Boxes }

        public static BoundingBox FileBounds(Vector3[] positions)
        {
            // The box starts inverted so the first point sets every bound; with no positions it
            // stays at MaxValue/MinValue.
            var b = new BoundingBox(float.MaxValue, float.MaxValue, float.MaxValue, float.MinValue, float.MinValue, float.MinValue);
            foreach (var p in positions)
            {
                // File space negates x, so the file's minX comes from the largest Unity x.
                b.minX = Math.Min(b.minX, -p.x); b.maxX = Math.Max(b.maxX, -p.x);
                b.minY = Math.Min(b.minY, p.y); b.maxY = Math.Max(b.maxY, p.y);
                b.minZ = Math.Min(b.minZ, p.z); b.maxZ = Math.Max(b.maxZ, p.z);
            }
            return b;
        }

        public static byte[] Write(Vector3[] positions, int[] triangles, Vector3[] normals = null, Vector2[] uvs = null,
            BoneWeight[] weights = null, Color[] colors = null, Kind kind = Kind.Boxes, int trianglesPerRun = 65535)
        {
            // Raw is -1 and writes no bounds (the decoder takes them from its caller); Meta 0,
            // Compressed 6, Boxes 7.
            int version = kind == Kind.Raw ? -1 : kind == Kind.Meta ? 0 : kind == Kind.Compressed ? 6 : 7;
            // Bone boxes exist only from version 7 and per-run colors from version 5, so only
            // Boxes holds weights and Compressed or Boxes colors.
            if ((weights != null && version < 7) || (colors != null && version < 5))
                throw new ArgumentException("this kind cannot hold bone weights or colors");

            // File order of the corners, and the vertices renumbered by first use.
            var ids = new int[triangles.Length];
            var order = new List<int>();
            var map = new Dictionary<int, int>();
            for (int i = 0; i < triangles.Length; i++)
            {
                // Reads each triangle's corners in the order 1, 0, 2, so (a, b, c) is written as
                // (b, a, c).
                int v = triangles[i - i % 3 + (i % 3 == 0 ? 1 : i % 3 == 1 ? 0 : 2)];
                // Ids are handed out in order of first use, so a new id is always order.Count, the
                // one the index code can introduce.
                if (!map.TryGetValue(v, out int id)) { map[v] = id = order.Count; order.Add(v); }
                ids[i] = id;
            }

            var w = new BitWriter();
            var bounds = FileBounds(positions);
            // Positions are 11-bit before version 3; UVs 11-bit before 6; absolute UV values
            // 16-bit before version 1, else 24-bit.
            int posBits = version < 3 ? 11 : 16, uvBits = version < 6 ? 11 : 16, uvAbsBits = version < 1 ? 16 : 24;
            int layers = uvs != null ? 1 : 0;
            float uOff = 0, vOff = 0;
            if (uvs != null && version >= 6)
            {
                // From version 6 the header holds one offset per axis, the minimum UV, with a
                // scale of 1.
                uOff = vOff = float.MaxValue;
                foreach (var uv in uvs) { uOff = Math.Min(uOff, uv.x); vOff = Math.Min(vOff, uv.y); }
            }
            if (version >= 0)
                foreach (var f in new[] { bounds.minX, bounds.maxX, bounds.minY, bounds.maxY, bounds.minZ, bounds.maxZ }) w.Float(f);
            if (version >= 6)
            {
                w.Bits(layers, 16);
                for (int i = 0; i < layers; i++) { w.Float(uOff); w.Float(1); w.Float(vOff); w.Float(1); }
                w.Bits(posBits, 8); w.Bits(posBits, 8); w.Bits(posBits, 8);
                w.Bits(uvBits, 8); w.Bits(uvBits, 8);
            }
            // Default material block of versions below 4, written as is.
            if (version < 4)
                foreach (var b in new byte[] { 255, 255, 255, 255, 0, 1, 0, 0, 0, 0, 1, 0, 255, 0, 1, 255, 0, 1, 255, 0, 1, 0 }) w.Bits(b, 8);

            float[] lo = { bounds.minX, bounds.minY, bounds.minZ }, hi = { bounds.maxX, bounds.maxY, bounds.maxZ };
            int Quant(int id, int axis)
            {
                var p = positions[order[id]];
                float c = axis == 0 ? -p.x : axis == 1 ? p.y : p.z;
                // Maps the axis range onto 0..2^posBits-1: range 0..4, c = 1, 16 bits gives
                // round(0.25 * 65535) = 16384. A flat axis gives 0.
                return hi[axis] > lo[axis] ? (int)Math.Round((c - lo[axis]) / (hi[axis] - lo[axis]) * ((1 << posBits) - 1)) : 0;
            }
            int Uv(int id, int axis)
            {
                var uv = uvs[order[id]];
                float scale = (1 << uvBits) - 1;
                // Scale less half a step: 0.5 above the offset at 16 bits gives round(32767.5 -
                // 0.5) = 32767.
                return (int)Math.Round(((axis == 0 ? uv.x - uOff : uv.y - vOff)) * scale - 0.5f);
            }
            void Color(int id)
            {
                var c = colors[order[id]];
                // Clamped to 0..1, one byte per channel in RGBA order.
                foreach (var f in new[] { c.r, c.g, c.b, c.a }) w.Bits((int)Math.Round(Mathf.Clamp01(f) * 255), 8);
            }

            var emitted = new List<int>();
            // indiceOffset is the highest id written so far; -1 before any.
            int indiceOffset = -1, t = 0, triCount = triangles.Length / 3;
            while (t < triCount)
            {
                // Ids follow first use, so a run's new vertices are exactly the ids
                // firstVertex..end-1.
                int start = t, firstVertex = indiceOffset + 1, end = firstVertex;
                // A run ends before a triangle that brings a new vertex once it is full.
                while (t < triCount)
                {
                    // Under first-use numbering the highest id plus one is the count of vertices
                    // introduced so far.
                    int newEnd = Math.Max(end, Math.Max(ids[3 * t], Math.Max(ids[3 * t + 1], ids[3 * t + 2])) + 1);
                    // The run's first triangle is always taken, and only a triangle bringing a new
                    // vertex can end a run. Both limits are 65535 because the counts are written
                    // in 16 bits.
                    if (t > start && newEnd > end && (t - start >= Math.Min(trianglesPerRun, 65535) || newEnd - firstVertex > 65535))
                        break;
                    end = newEnd;
                    t++;
                }

                // Each run's first triangle brings a new vertex, so firstVertex exists. It is
                // written absolute in 16 bits, the rest as deltas.
                int[] q = { Quant(firstVertex, 0), Quant(firstVertex, 1), Quant(firstVertex, 2) };
                foreach (var c in q) w.Bits(c, 16);
                w.Normal(normals, order[firstVertex]);
                // Before version 6 the layer count is per run; from 6 it is in the header.
                if (version < 6) w.Bits(layers, 16);
                int[] uvq = new int[2];
                // Only one UV layer is ever written, so two slots are enough.
                for (int a = 0; a < 2 * layers; a++) { uvq[a] = Uv(firstVertex, a); w.Bits(uvq[a], uvAbsBits); }
                w.Bits(end - firstVertex, 16);
                w.Bits(t - start, 16);
                // The flag byte comes from version 5 on; 4 is the channel count.
                if (version >= 5)
                {
                    w.Bits(colors != null ? 1 : 0, 8);
                    if (colors != null) { w.Bits(4, 8); Color(firstVertex); }
                }
                for (int id = firstVertex + 1; id < end; id++)
                {
                    for (int a = 0; a < 3; a++) w.Delta(ref q[a], Quant(id, a), 16);
                    w.Normal(normals, order[id]);
                    for (int a = 0; a < 2 * layers; a++) w.Delta(ref uvq[a], Uv(id, a), uvAbsBits);
                    if (colors != null) Color(id);
                }

                // Index code: bit 0 = the next new id; 100, 101, 110 = the last, second-last or
                // third-last emitted id (across runs); 111 + 5 bits = back distance from the
                // newest id, with 31 escaping to 16 bits. Example: newest 40, id 35 gives 111
                // 00101.
                for (int i = 3 * start; i < 3 * t; i++)
                {
                    int id = ids[i], n = emitted.Count, dif = indiceOffset - id;
                    // First use guarantees a new id is indiceOffset + 1, and the first corner
                    // written always takes this branch, so emitted is never read empty.
                    if (id > indiceOffset) { w.Bits(0, 1); indiceOffset = id; }
                    else if (emitted[n - 1] == id) w.Bits(0b100, 3);
                    else if (n >= 2 && emitted[n - 2] == id) w.Bits(0b101, 3);
                    else if (n >= 3 && emitted[n - 3] == id) w.Bits(0b110, 3);
                    else if (dif < 31) { w.Bits(0b111, 3); w.Bits(dif, 5); }
                    else if (dif <= 65535) { w.Bits(0b111, 3); w.Bits(31, 5); w.Bits(dif, 16); }
                    else throw new ArgumentException("a corner refers back more than 65535 vertices");
                    emitted.Add(id);
                }
                // Each run's data starts on a fresh byte.
                w.Align();
            }

            var head = new List<byte>();
            if (kind == Kind.Meta) head.AddRange(System.Text.Encoding.ASCII.GetBytes(ValsafenConstants.VALSAFEN_META_BOX_HEADER));
            // Version follows the header as a 24-bit big-endian number.
            if (version >= 6)
            {
                head.AddRange(System.Text.Encoding.ASCII.GetBytes(ValsafenConstants.VALSAFEN_COMPRESSED_BOX_HEADER));
                head.AddRange(new byte[] { 0, 0, (byte)version });
            }
            // Below version 7 the bit data follows the header directly, without boxes.
            if (version < 7)
            {
                head.AddRange(w.Bytes);
                return head.ToArray();
            }
            Box(head, 1, w.Bytes);
            if (weights != null)
            {
                // Weights reordered to file vertex order; unused vertices dropped as in the
                // positions.
                var bw = new BoneWeight[order.Count];
                for (int i = 0; i < bw.Length; i++) bw[i] = weights[order[i]];
                int maxBone = 0;
                foreach (var x in bw) maxBone = Math.Max(maxBone, Math.Max(Math.Max(x.boneIndex0, x.boneIndex1), Math.Max(x.boneIndex2, x.boneIndex3)));
                // Bone indices take one byte when every index is below 256, else two.
                int boneIndexSize = maxBone < 256 ? 1 : 2;
                Box(head, 10, RunLength(bw, boneIndexSize, x => new long[] { x.boneIndex0, x.boneIndex1, x.boneIndex2, x.boneIndex3 }));
                Box(head, 11, RunLength(bw, 2, x => new long[] { W(x.weight0), W(x.weight1), W(x.weight2), W(x.weight3) }));
            }
            return head.ToArray();
        }

        /// <summary>
        /// 0..1 maps to 0..65535; 0.5 gives 32767.5, rounded to even: 32768.
        /// </summary>
        static long W(float weight) => (long)Math.Round(Mathf.Clamp01(weight) * 65535);

        // Bone box body: value size, count size (2), then runs of 4 values and the number of vertices they cover.
        static List<byte> RunLength(BoneWeight[] bw, int size, Func<BoneWeight, long[]> values)
        {
            // Leading bytes: value size, then the size of each run count (2).
            var body = new List<byte> { (byte)size, 2 };
            for (int i = 0; i < bw.Length;)
            {
                var v = values(bw[i]);
                // Runs are capped at 65535 to fit their 2-byte count.
                int n = 1;
                while (i + n < bw.Length && n < 65535 && values(bw[i + n]).SequenceEqual(v)) n++;
                foreach (var x in v) BigEndian(body, x, size);
                BigEndian(body, n, 2);
                i += n;
            }
            return body;
        }

        static void Box(List<byte> output, int kind, List<byte> body)
        {
            // Box size counts its own 8-byte header.
            BigEndian(output, body.Count + 8, 4);
            BigEndian(output, kind, 2);
            BigEndian(output, 1, 2);
            output.AddRange(body);
        }

        static void BigEndian(List<byte> output, long value, int size)
        {
            // Only the low size bytes of value are written.
            for (int i = size - 1; i >= 0; i--) output.Add((byte)(value >> (8 * i)));
        }

        // Bits most significant first, as MeshDecoder.Read takes them.
        sealed class BitWriter
        {
            public readonly List<byte> Bytes = new List<byte>();
            int bit;

            public void Bits(long value, int count)
            {
                for (int i = count - 1; i >= 0; i--)
                {
                    // bit 0 means the current byte is full or none exists, so a new zero byte is
                    // started.
                    if (bit == 0) Bytes.Add(0);
                    // bit 0 is the byte's most significant bit.
                    if (((value >> i) & 1) != 0) Bytes[Bytes.Count - 1] |= (byte)(0x80 >> bit);
                    bit = (bit + 1) & 7;
                }
            }

            /// <summary>
            /// Later bits start a new byte; the partial byte keeps its zero padding.
            /// </summary>
            public void Align() => bit = 0;

            public void Float(float f)
            {
                // Bytes come in BitConverter's order, the machine's.
                foreach (var b in BitConverter.GetBytes(f)) Bits(b, 8);
            }

            // A change within +-127 as one byte (value + 127), else 255 and the absolute value.
            public void Delta(ref int previous, int value, int absBits)
            {
                int d = value - previous;
                // previous 100, value 90 gives d = -10, byte 117. Deltas span 0..254, leaving 255
                // as the escape.
                if (d >= -127 && d <= 127) Bits(d + 127, 8);
                else { Bits(255, 8); Bits(value, absBits); }
                previous = value;
            }

            // Octahedral normal of the file-space direction (x negated), two bytes.
            public void Normal(Vector3[] normals, int v)
            {
                var n = normals != null ? normals[v] : new Vector3(0, 0, 1);
                // s is the L1 norm, projecting the direction onto the octahedron.
                float x = -n.x, y = n.y, z = n.z, s = Math.Abs(x) + Math.Abs(y) + Math.Abs(z);
                float px = x / s, py = y / s;
                if (z < 0)
                {
                    // The lower hemisphere is folded onto the corners of the square.
                    float fx = (1 - Math.Abs(py)) * (px >= 0 ? 1 : -1), fy = (1 - Math.Abs(px)) * (py >= 0 ? 1 : -1);
                    px = fx; py = fy;
                }
                // -1..1 maps to 0..255; +Z gives px = 0 and round(127.5) = 128.
                Bits((int)Math.Round((px + 1) * 0.5f * 255), 8);
                Bits((int)Math.Round((py + 1) * 0.5f * 255), 8);
            }
        }
    }
}
