// Stand-in for Unity's UnityEngine.Mesh, its writable MeshData path (real vertex/index bytes, decoded by the
// attribute descriptors on apply) and the UnityEngine.Rendering types that describe them.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public enum VertexAttribute
    {
        Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3,
        TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices
    }

    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }

    [Flags]
    public enum MeshUpdateFlags { Default = 0, DontRecalculateBounds = 8 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }

        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream;
        }
    }

    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public Bounds bounds { get; set; }

        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology;
            baseVertex = 0; bounds = default;
        }
    }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0 }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
        Color[] m_Colors = new Color[0];
        BoneWeight[] m_BoneWeights = new BoneWeight[0];
        Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        readonly Vector4[][] m_UVs = new Vector4[8][];
        List<SubMeshDescriptor> m_SubMeshes = new List<SubMeshDescriptor>();
        int[] m_Indices = new int[0];

        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; private set; } = true;

        T[] Read<T>(T[] data) => isReadable ? (T[])data.Clone() : NotReadable<T>();

        T[] NotReadable<T>()
        {
            Debug.LogError($"Not allowed to access vertex data on mesh '{name}' (isReadable is false; Read/Write must be enabled in import settings)");
            return new T[0];
        }

        // Like Unity: a channel array must be empty or match the vertex count.
        T[] Channel<T>(T[] value, string what)
        {
            if (value == null || value.Length == 0) return new T[0];
            if (value.Length == m_Vertices.Length) return (T[])value.Clone();
            Debug.LogError($"Mesh.{what} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return null;
        }

        public Vector3[] vertices
        {
            get => Read(m_Vertices);
            set
            {
                int n = value?.Length ?? 0;
                m_Vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone();
                if (m_Normals.Length != 0) Array.Resize(ref m_Normals, n);
                if (m_Colors.Length != 0) Array.Resize(ref m_Colors, n);
                if (m_BoneWeights.Length != 0) Array.Resize(ref m_BoneWeights, n);
                for (int i = 0; i < 8; i++) if (m_UVs[i] != null) Array.Resize(ref m_UVs[i], n);
            }
        }

        public Vector3[] normals { get => Read(m_Normals); set => m_Normals = Channel(value, nameof(normals)) ?? m_Normals; }
        public Color[] colors { get => Read(m_Colors); set => m_Colors = Channel(value, nameof(colors)) ?? m_Colors; }
        public BoneWeight[] boneWeights { get => Read(m_BoneWeights); set => m_BoneWeights = Channel(value, nameof(boneWeights)) ?? m_BoneWeights; }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_Bindposes.Clone(); set => m_Bindposes = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }

        public void SetUVs(int channel, Vector2[] uvs)
        {
            var v = Channel(uvs, "uv");
            if (v != null) m_UVs[channel] = v.Length == 0 ? null : v.Select(u => (Vector4)u).ToArray();
        }

        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear();
            if (m_UVs[channel] != null) uvs.AddRange(Read(m_UVs[channel]).Select(u => (Vector2)u));
        }

        // All submeshes' triangles, baseVertex applied.
        public int[] triangles
        {
            get
            {
                if (!isReadable) return NotReadable<int>();
                return m_SubMeshes.Where(s => s.topology == MeshTopology.Triangles)
                    .SelectMany(s => m_Indices.Skip(s.indexStart).Take(s.indexCount).Select(i => i + s.baseVertex)).ToArray();
            }
            set
            {
                value = value ?? new int[0];
                if (value.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
                if (value.Any(i => i < 0 || i >= m_Vertices.Length)) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
                if (indexFormat == IndexFormat.UInt16 && value.Any(i => i > ushort.MaxValue)) { Debug.LogError("Failed setting triangles. Index buffer format UInt16 cannot address the vertices."); return; }
                m_Indices = (int[])value.Clone();
                m_SubMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, value.Length) };
                RecalculateBounds();
            }
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var c = Vector3.Cross(m_Vertices[t[i + 1]] - m_Vertices[t[i]], m_Vertices[t[i + 2]] - m_Vertices[t[i]]);
                n[t[i]] += c; n[t[i + 1]] += c; n[t[i + 2]] += c;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        /// <summary>
        /// In this stub, this only clears isReadable when asked. Unity also sends the mesh data to
        /// the graphics API, and when marked no longer readable it frees the CPU copy.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) isReadable = false;
        }

        public static MeshDataArray AllocateWritableMeshData(int meshCount) => new MeshDataArray(meshCount);

        public static void ApplyAndDisposeWritableMeshData(MeshDataArray data, Mesh mesh, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (data.Length != 1) throw new ArgumentException("MeshDataArray length must match the number of meshes");
            data[0].ApplyTo(mesh, flags);
            data.Dispose();
        }

        public struct MeshDataArray : IDisposable
        {
            MeshData[] m_Data;

            internal MeshDataArray(int count)
            {
                m_Data = new MeshData[count];
                for (int i = 0; i < count; i++) m_Data[i] = new MeshData(new MeshDataStorage());
            }

            public int Length => m_Data?.Length ?? 0;

            public MeshData this[int index] => m_Data == null ? throw new ObjectDisposedException(nameof(MeshDataArray)) : m_Data[index];

            public void Dispose()
            {
                if (m_Data == null) return;
                foreach (var d in m_Data) d.m_Storage.Dispose();
                m_Data = null;
            }
        }

        internal sealed class MeshDataStorage : IDisposable
        {
            public int vertexCount;
            public VertexAttributeDescriptor[] attributes = new VertexAttributeDescriptor[0];
            public int[] offsets = new int[0], strides = new int[4];
            public NativeArray<byte>[] streams = new NativeArray<byte>[4];
            public NativeArray<byte> indices;
            public IndexFormat indexFormat;
            public SubMeshDescriptor[] subMeshes = new SubMeshDescriptor[0];

            public void Dispose()
            {
                foreach (var s in streams) s.Dispose();
                indices.Dispose();
            }
        }

        public struct MeshData
        {
            internal readonly MeshDataStorage m_Storage;

            internal MeshData(MeshDataStorage storage) { m_Storage = storage; }

            static int FormatSize(VertexAttributeFormat f) =>
                f == VertexAttributeFormat.Float32 || f >= VertexAttributeFormat.UInt32 ? 4 :
                f == VertexAttributeFormat.Float16 || f == VertexAttributeFormat.UNorm16 || f == VertexAttributeFormat.SNorm16 || f == VertexAttributeFormat.UInt16 || f == VertexAttributeFormat.SInt16 ? 2 : 1;

            // Within a stream, attributes lie in VertexAttribute order; each takes a multiple of 4 bytes.
            public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
            {
                var s = m_Storage;
                var attrs = attributes.OrderBy(a => a.stream).ThenBy(a => a.attribute).ToArray();
                var offsets = new int[attrs.Length];
                var strides = new int[4];
                for (int i = 0; i < attrs.Length; i++)
                {
                    var a = attrs[i];
                    int size = FormatSize(a.format) * a.dimension;
                    if (a.stream < 0 || a.stream > 3 || a.dimension < 1 || a.dimension > 4 || size % 4 != 0)
                        throw new ArgumentException($"Invalid vertex attribute format+dimension value ({a.format} x {a.dimension}, data size must be multiple of 4)");
                    if (attrs.Count(b => b.attribute == a.attribute) > 1) throw new ArgumentException($"Duplicate vertex attribute {a.attribute}");
                    offsets[i] = strides[a.stream];
                    strides[a.stream] += size;
                }
                foreach (var old in s.streams) old.Dispose();
                for (int i = 0; i < 4; i++)
                    s.streams[i] = strides[i] > 0 ? new NativeArray<byte>(strides[i] * vertexCount, Allocator.Persistent) : default;
                s.vertexCount = vertexCount; s.attributes = attrs; s.offsets = offsets; s.strides = strides;
            }

            public void SetIndexBufferParams(int indexCount, IndexFormat format)
            {
                m_Storage.indices.Dispose();
                m_Storage.indices = new NativeArray<byte>(indexCount * (format == IndexFormat.UInt16 ? 2 : 4), Allocator.Persistent);
                m_Storage.indexFormat = format;
            }

            public NativeArray<T> GetVertexData<T>(int stream = 0) where T : struct
            {
                var data = m_Storage.streams[stream];
                if (!data.IsCreated) throw new ArgumentOutOfRangeException(nameof(stream), $"Stream {stream} has no vertex data");
                return data.Reinterpret<T>(1);
            }

            public NativeArray<T> GetIndexData<T>() where T : struct => m_Storage.indices.Reinterpret<T>(1);

            public int subMeshCount
            {
                get => m_Storage.subMeshes.Length;
                set => Array.Resize(ref m_Storage.subMeshes, value);
            }

            // Unless told not to, computes the bounds of the submesh from its indices.
            public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
            {
                if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0 && desc.indexCount > 0)
                {
                    var idx = ReadIndices().Skip(desc.indexStart).Take(desc.indexCount).Select(i => i + desc.baseVertex).ToArray();
                    var pos = ReadAttribute(VertexAttribute.Position);
                    var b = new Bounds(pos[idx[0]], Vector3.zero);
                    foreach (var i in idx) b.Encapsulate(pos[i]);
                    desc.bounds = b;
                }
                m_Storage.subMeshes[index] = desc;
            }

            int[] ReadIndices()
            {
                var ix = m_Storage.indices;
                if (!ix.IsCreated) return new int[0];
                return m_Storage.indexFormat == IndexFormat.UInt16
                    ? ix.Reinterpret<ushort>(1).ToArray().Select(i => (int)i).ToArray()
                    : ix.Reinterpret<int>(1).ToArray();
            }

            static unsafe float Decode(byte* p, VertexAttributeFormat f)
            {
                switch (f)
                {
                    case VertexAttributeFormat.Float32: return *(float*)p;
                    case VertexAttributeFormat.Float16: return half.ToFloat(*(ushort*)p);
                    case VertexAttributeFormat.UNorm8: return *p / 255f;
                    case VertexAttributeFormat.SNorm8: return Math.Max(*(sbyte*)p / 127f, -1f);
                    case VertexAttributeFormat.UNorm16: return *(ushort*)p / 65535f;
                    case VertexAttributeFormat.SNorm16: return Math.Max(*(short*)p / 32767f, -1f);
                    case VertexAttributeFormat.UInt8: return *p;
                    case VertexAttributeFormat.SInt8: return *(sbyte*)p;
                    case VertexAttributeFormat.UInt16: return *(ushort*)p;
                    case VertexAttributeFormat.SInt16: return *(short*)p;
                    case VertexAttributeFormat.UInt32: return *(uint*)p;
                    default: return *(int*)p;
                }
            }

            // The attribute's values per vertex (missing components are 0), or null.
            unsafe Vector4[] ReadAttribute(VertexAttribute attribute)
            {
                var s = m_Storage;
                int i = Array.FindIndex(s.attributes, a => a.attribute == attribute);
                if (i < 0) return null;
                var a = s.attributes[i];
                int stride = s.strides[a.stream], size = FormatSize(a.format);
                var result = new Vector4[s.vertexCount];
                byte* basePtr = (byte*)s.streams[a.stream].m_Buffer + s.offsets[i];
                for (int v = 0; v < result.Length; v++)
                {
                    var r = new Vector4(0, 0, 0, 0);
                    for (int c = 0; c < a.dimension; c++)
                    {
                        float f = Decode(basePtr + v * stride + c * size, a.format);
                        if (c == 0) r.x = f; else if (c == 1) r.y = f; else if (c == 2) r.z = f; else r.w = f;
                    }
                    result[v] = r;
                }
                return result;
            }

            internal void ApplyTo(Mesh mesh, MeshUpdateFlags flags)
            {
                var s = m_Storage;
                var self = this;
                T[] Get<T>(VertexAttribute at, Func<Vector4, T> f) => self.ReadAttribute(at)?.Select(f).ToArray() ?? new T[0];
                mesh.m_Vertices = Get(VertexAttribute.Position, v => (Vector3)v);
                mesh.m_Normals = Get(VertexAttribute.Normal, v => (Vector3)v);
                mesh.m_Colors = Get(VertexAttribute.Color, v => (Color)v);
                for (int c = 0; c < 8; c++) mesh.m_UVs[c] = ReadAttribute(VertexAttribute.TexCoord0 + c);
                var w = ReadAttribute(VertexAttribute.BlendWeight);
                var bi = ReadAttribute(VertexAttribute.BlendIndices);
                mesh.m_BoneWeights = bi == null ? new BoneWeight[0] : bi.Select((b, v) => new BoneWeight
                {
                    boneIndex0 = (int)b.x, boneIndex1 = (int)b.y, boneIndex2 = (int)b.z, boneIndex3 = (int)b.w,
                    weight0 = w?[v].x ?? 1f, weight1 = w?[v].y ?? 0f, weight2 = w?[v].z ?? 0f, weight3 = w?[v].w ?? 0f,
                }).ToArray();
                mesh.m_Indices = ReadIndices();
                mesh.indexFormat = s.indexFormat;
                mesh.m_SubMeshes = s.subMeshes.ToList();
                if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0 && s.subMeshes.Length > 0)
                {
                    var b = s.subMeshes[0].bounds;
                    foreach (var sm in s.subMeshes.Skip(1)) b.Encapsulate(sm.bounds);
                    mesh.bounds = b;
                }
            }
        }
    }
}
