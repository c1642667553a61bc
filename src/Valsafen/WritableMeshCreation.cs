using UnityEngine;
using UnityEngine.Rendering;
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;
using System.Runtime.InteropServices;
using Unity.Mathematics;
using App.Materials;
using App.Meshes;

namespace Valsafen
{
    /// <summary>
    /// Helper for building Unity Meshes via Mesh.AllocateWritableMeshData and direct vertex / index buffer writes.
    /// 
    /// WHAT / HOW: Builds a mesh using a writable MeshData path:
    ///  1. Allocates MeshDataArray(1)
    ///  2. Configures vertex attribute layout (Pos + optional Normal / UVs / Color)
    ///  3. Uploads vertex + index data directly into the buffers
    ///  4. Produces an indexed mesh (32 bit indices)
    /// </summary>
    internal static class WritableMeshCreation
    {
        /// <summary>
        /// Default() gives no compression and a mesh that stays readable.
        /// </summary>
        public struct MeshCreationOptions
        {
            public WritableMeshCreationCompressionLevel CompressionLevel;
            public bool KeepReadable;
            public bool AutoBounds;
            
            public static MeshCreationOptions Default() => new MeshCreationOptions
            {
                CompressionLevel = WritableMeshCreationCompressionLevel.None,
                KeepReadable = true,
                AutoBounds = true
            };
        }

        /// <summary>
        /// Build a mesh using the WritableMeshData path.
        /// </summary>
        /// <param name="sourceData">Decoded geometry (vertices / normals / uvs etc.)</param>
        /// <param name="bindPoses">Optional bind poses to assign.</param>
        /// <param name="creationOptions">Compression level and readability of the built mesh (Default() when omitted).</param>
        /// <returns>A fully built Mesh.</returns>
        public static Mesh CreateMesh(MeshSourceData sourceData, Matrix4x4[] bindPoses, MeshCreationOptions? creationOptions = null)
        {
            var options = creationOptions ?? MeshCreationOptions.Default();
            // Null or empty vertex input returns null instead of throwing, so CreateMeshes can
            // hold null entries.
            if (sourceData == null || sourceData.Vertices == null || sourceData.Vertices.Length == 0)
            {
                return null; // Not enough data
            }

            try
            {
                var mesh = new Mesh();

                int vertexCount = sourceData.Vertices.Length;
                // With no triangles, indexCount is 0 and the mesh gets a single empty submesh.
                int indexCount = sourceData.Triangles?.Length ?? 0;
                var compressionLevel = options.CompressionLevel;
                // Determine vertex attributes
                var meshDataArray = Mesh.AllocateWritableMeshData(1);
                var meshData = meshDataArray[0];

                // Build layout: position, normal, UVs, color
                var vertexAttributes = new List<VertexAttributeDescriptor>();
                // Each attribute gets its own stream, and Unity allows at most four. Position is
                // always stream 0 and normals take stream 1 when present. UVs and colors are added
                // only while streamIndex < 4. For example, normals plus three UV channels keep
                // TexCoord0 and TexCoord1 and drop the third channel and the colors.
                int streamIndex = 0;

                // Position (always present)
                var posFormat = (compressionLevel == WritableMeshCreationCompressionLevel.None)
                    ? VertexAttributeFormat.Float32
                    : VertexAttributeFormat.Float16;
                // Unity needs each attribute's size to be a multiple of 4 bytes. Three Float16
                // values are 6 bytes, so four are used (8 bytes), which matches the HalfVector4
                // write below.
                int posDim = posFormat == VertexAttributeFormat.Float16 ? 4 : 3;
                vertexAttributes.Add(new VertexAttributeDescriptor(VertexAttribute.Position, posFormat, posDim, streamIndex++));

                // Normals optional - separate stream
                bool hasNormals = sourceData.Normals != null && sourceData.Normals.Length == vertexCount;
                int normalStreamIdx = -1;
                // Normals whose count differs from the vertex count are dropped entirely, with no
                // partial copy.
                if (hasNormals)
                {
                    normalStreamIdx = streamIndex;
                    // Positions use Float16 for any level other than None, but normals distinguish
                    // Balanced (SNorm16) from Aggressive (SNorm8).
                    var normalFormat = compressionLevel switch
                    {
                        WritableMeshCreationCompressionLevel.Balanced => VertexAttributeFormat.SNorm16,
                        WritableMeshCreationCompressionLevel.Aggressive => VertexAttributeFormat.SNorm8,
                        _ => VertexAttributeFormat.Float32,
                    };
                    // Three SNorm8 values are 3 bytes and three SNorm16 values are 6 bytes,
                    // neither a multiple of 4, so both use four components.
                    int normalDim = (normalFormat == VertexAttributeFormat.SNorm8 || normalFormat == VertexAttributeFormat.SNorm16) ? 4 : 3;
                    vertexAttributes.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, normalFormat, normalDim, streamIndex++));
                }

                // UV channels
                var uvStreams = new List<(int channel, int streamIdx, Vector2[] data)>();
                if (sourceData.UvChannels != null)
                {
                    var uvFormat = compressionLevel == WritableMeshCreationCompressionLevel.None ? VertexAttributeFormat.Float32 : VertexAttributeFormat.Float16;
                    // There are only eight texture-coordinate slots (TexCoord0 to TexCoord7).
                    for (int uvIdx = 0; uvIdx < sourceData.UvChannels.Count && uvIdx < 8 && streamIndex < 4; uvIdx++)
                    {
                        if (sourceData.UvChannels[uvIdx] != null && sourceData.UvChannels[uvIdx].Length == vertexCount)
                        {
                            uvStreams.Add((uvIdx, streamIndex, sourceData.UvChannels[uvIdx]));
                            // The slot follows the source index, so a skipped null or mismatched
                            // channel does not shift later channels: channel 2 stays TexCoord2.
                            vertexAttributes.Add(new VertexAttributeDescriptor((VertexAttribute)((int)VertexAttribute.TexCoord0 + uvIdx), uvFormat, 2, streamIndex++));
                        }
                    }
                }

                // Color stream
                bool hasColors = sourceData.VertexColors != null && sourceData.VertexColors.Length == vertexCount && streamIndex < 4;
                // Normals plus two UV channels already fill all four streams, which leaves no
                // stream for colors.
                int colorStreamIdx = -1;
                if (hasColors)
                {
                    colorStreamIdx = streamIndex;
                    // UNorm8 with four components is 4 bytes, matching the Color32 element written
                    // below.
                    var colorFormat = compressionLevel == WritableMeshCreationCompressionLevel.None ? VertexAttributeFormat.Float32 : VertexAttributeFormat.UNorm8;
                    vertexAttributes.Add(new VertexAttributeDescriptor(VertexAttribute.Color, colorFormat, 4, streamIndex++));
                }

                // Configure layout
                meshData.SetVertexBufferParams(vertexCount, vertexAttributes.ToArray());

                // Always use 32-bit indices.
                bool use32BitIndices = true; // safe fallback
                // Always UInt32, so vertex indices above 65535 are kept intact.
                var indexFormat = use32BitIndices ? IndexFormat.UInt32 : IndexFormat.UInt16;
                meshData.SetIndexBufferParams(indexCount, indexFormat);

                // Transfer data: Pos, Normal, then UVs, then Color
                
                // 1. Vertices (always present)
                if (compressionLevel != WritableMeshCreationCompressionLevel.None)
                {
                    // Each element type read from a stream must match that stream's layout:
                    // HalfVector4 is four Float16 values.
                    var dst = meshData.GetVertexData<HalfVector4>(0);
                    VertexCompressor.CompressToHalf(sourceData.Vertices, dst);
                }
                else
                {
                    CopyToVertexBufferVec3(sourceData.Vertices, meshData.GetVertexData<Vector3>());
                }

                // 2. Normals (if present)
                if (hasNormals)
                {
                    if (compressionLevel == WritableMeshCreationCompressionLevel.Balanced)
                    {
                        // ShortVector4 matches four SNorm16 components and SByteVector4 matches
                        // four SNorm8 components.
                        var dst = meshData.GetVertexData<ShortVector4>(normalStreamIdx);
                        VertexCompressor.CompressNormals(sourceData.Normals, dst);
                    }
                    else if (compressionLevel == WritableMeshCreationCompressionLevel.Aggressive)
                    {
                        var dst = meshData.GetVertexData<SByteVector4>(normalStreamIdx);
                        VertexCompressor.CompressNormals(sourceData.Normals, dst);
                    }
                    else
                    {
                        CopyToVertexBufferVec3(sourceData.Normals, meshData.GetVertexData<Vector3>(normalStreamIdx));
                    }
                }

                // 3. UV channels (newly indexed streams)
                foreach (var uvInfo in uvStreams)
                {
                    int uvStream = uvInfo.streamIdx;
                    var uvData = uvInfo.data;
                    if (compressionLevel != WritableMeshCreationCompressionLevel.None)
                    {
                        var dst = meshData.GetVertexData<HalfVector2>(uvStream);
                        CopyToVertexBufferVec2(uvData, dst);
                    }
                    else
                    {
                        CopyToVertexBufferVec2(uvData, meshData.GetVertexData<Vector2>(uvStream));
                    }
                }

                // 4. Colors
                if (hasColors)
                {
                    if (compressionLevel != WritableMeshCreationCompressionLevel.None)
                    {
                        // The Color to Color32 conversion clamps each channel to 0..1 and scales
                        // it to a byte.
                        var dst = meshData.GetVertexData<Color32>(colorStreamIdx);
                        CopyToVertexBufferColor(sourceData.VertexColors, dst);
                    }
                    else
                    {
                        CopyToVertexBufferColor(sourceData.VertexColors, meshData.GetVertexData<Color>(colorStreamIdx));
                    }
                }

                // Triangles
                if (indexCount > 0)
                {
                    if (use32BitIndices)
                    {
                        // An int has the same 4-byte size as a UInt32 index.
                        CopyToIndexBufferIndices(sourceData.Triangles, meshData.GetIndexData<int>());
                    }
                    else
                    {
                        CopyToIndexBufferIndices(sourceData.Triangles, meshData.GetIndexData<ushort>());
                    }
                }

                // Submesh (single topology triangles).
                meshData.subMeshCount = 1;
                // Bounds are not recalculated here because they are set explicitly after the
                // apply. They come from the precomputed source bounds unless all six values are
                // zero, otherwise from the vertices. The apply below disposes meshDataArray, so
                // meshData is not used after it.
                meshData.SetSubMesh(0, new SubMeshDescriptor(0, indexCount, MeshTopology.Triangles), MeshUpdateFlags.DontRecalculateBounds);

                // Assign to mesh
                Mesh.ApplyAndDisposeWritableMeshData(meshDataArray, mesh, MeshUpdateFlags.Default);

                // Set index format post-build
                mesh.indexFormat = indexFormat;

                // Calculate bounds using pre-computed values when available (avoiding RecalculateBounds hitch)
                if (sourceData.Bounds.minX != 0 || sourceData.Bounds.maxX != 0 || sourceData.Bounds.minY != 0 || sourceData.Bounds.maxY != 0 || sourceData.Bounds.minZ != 0 || sourceData.Bounds.maxZ != 0)
                {
                    // Use pre-computed bounds
                    // Converting from talvifen format: negate X due to right-handed to left-handed conversion
                    Vector3 minBounds = new Vector3(-sourceData.Bounds.maxX, sourceData.Bounds.minY, sourceData.Bounds.minZ);
                    // Negating X swaps min and max: source minX -2 and maxX 5 give a Unity x range
                    // of -5 to 2.
                    Vector3 maxBounds = new Vector3(-sourceData.Bounds.minX, sourceData.Bounds.maxY, sourceData.Bounds.maxZ);

                    // On the compressed path, bounds come from the full-precision source vertices,
                    // not from the Float16 buffer.
                    var bounds = new Bounds();
                    bounds.SetMinMax(minBounds, maxBounds);

                    mesh.bounds = bounds;
                }
                else if (compressionLevel != WritableMeshCreationCompressionLevel.None)
                {
                    // Compute an AABB from the source vertices.
                    mesh.bounds = ComputeBounds(sourceData.Vertices);
                }
                else
                {
                    // Fallback to traditional path (computes from mesh data)
                    mesh.RecalculateBounds();
                }

                // Attach skinning pose if provided
                if (bindPoses != null && bindPoses.Length > 0)
                {
                    // Skinning data is assigned before UploadMeshData. With KeepReadable false,
                    // that call frees the CPU copy and the mesh can no longer be read from script.
                    mesh.bindposes = bindPoses;
                }

                if (sourceData.BoneWeights != null && sourceData.BoneWeights.Count > 0)
                {
                    mesh.boneWeights = sourceData.BoneWeights.ToArray();
                }

                // Release the CPU copy unless the mesh should stay readable
                mesh.UploadMeshData(!options.KeepReadable);
                return mesh;
            }
            catch (Exception ex)
            {
                // Rethrow for now so caller can choose fallback
                Debug.LogWarning(ErrorMessages.Messages.WritableMeshCreationError() + ex.Message);
                // The failure is logged, then rethrown with its original stack trace.
                throw; // allow caller to fallback
            }
        }


        /// <summary>
        /// Builds multiple meshes, one per entry of the source data
        /// </summary>
        /// <param name="sourceDataArray">Array of processed mesh data</param>
        /// <param name="bindPosesArray">Array of bind poses for each mesh</param>
        /// <param name="options">Options applied to every mesh</param>
        /// <returns>Array of built meshes</returns>
        public static Mesh[] CreateMeshes(MeshSourceData[] sourceDataArray, Matrix4x4[][] bindPosesArray, MeshCreationOptions? options = null)
        {
            if (sourceDataArray == null || sourceDataArray.Length == 0)
            {
                // Null or empty input yields an empty array, never null.
                return new Mesh[0];
            }

            try
            {
                var meshes = new Mesh[sourceDataArray.Length];

                // Process meshes one by one
                for (int i = 0; i < sourceDataArray.Length; i++)
                {
                    // When bindPosesArray is not null, it must be at least as long as
                    // sourceDataArray. The first failing entry ends the batch, and meshes built
                    // before it are not returned.
                    meshes[i] = CreateMesh(
                        sourceDataArray[i], 
                        bindPosesArray != null ? bindPosesArray[i] : null,
                        options
                    );
                }

                return meshes;
            }
            catch (Exception ex)
            {
                    Debug.LogWarning(ErrorMessages.Messages.BatchMeshCreationError() + ex.Message);
                throw;
            }
        }
        
        // GENERIC NATIVE ARRAY TRANSFER HELPERS
        
        /// <summary>
        /// Convert Vector2[] to half precision UV data using a parallel job
        /// </summary>
        private static unsafe void CopyToVertexBufferVec2(Vector2[] input, NativeArray<HalfVector2> destination)
        {
            // The native array aliases the pinned managed array, so the job is completed inside
            // the fixed block, before the pin is released.
            if (input != null && input.Length > 0)
            {
                fixed (Vector2* src = input)
                {
                    // Vector2 and float2 are both two consecutive floats, so the pointer cast
                    // keeps the layout.
                    var inputArray = NativeArrayHelpers.ConvertExistingDataToNativeArray<float2>((float2*)src, input.Length);
                    
                    var job = new VertexCompressor.ToHalf2Job
                    {
                        Uvs = inputArray,
                        Output = destination
                    };
                    
                    JobHandle jobHandle = job.Schedule(input.Length, 64);
                    jobHandle.Complete();
                }
            }
        }
        
        /// <summary>
        /// Copy Color[] to a Color32 native array
        /// </summary>
        private static void CopyToVertexBufferColor(Color[] input, NativeArray<Color32> destination)
        {
            if (input != null && input.Length > 0)
            {
                // The destination must hold at least input.Length elements.
                for (int i = 0; i < input.Length; i++)
                {
                    destination[i] = input[i];
                }
            }
        }
        
        

        /// <summary>
        /// Copy Vector3[] to native array
        /// </summary>
        private static unsafe void CopyToVertexBufferVec3(Vector3[] source, NativeArray<Vector3> destination)
        {
            if (source != null && source.Length > 0)
            {
                unsafe
                {
                    fixed (Vector3* inputPtr = source)
                    {
                        NativeArray<Vector3> inputArray = NativeArrayHelpers.ConvertExistingDataToNativeArray<Vector3>(inputPtr, source.Length);
                        // NativeArray.CopyFrom requires equal lengths. CreateMesh passes arrays
                        // whose length equals the vertex count.
                        destination.CopyFrom(inputArray);
                    }
                }
            }
        }
        
        /// <summary>
        /// Copy Vector2[] to native array (UV data)
        /// </summary>
        private static unsafe void CopyToVertexBufferVec2(Vector2[] source, NativeArray<Vector2> destination)
        {
            if (source != null && source.Length > 0)
            {
                unsafe
                {
                    fixed (Vector2* inputPtr = source)
                    {
                        NativeArray<Vector2> inputArray = NativeArrayHelpers.ConvertExistingDataToNativeArray<Vector2>(inputPtr, source.Length);
                        destination.CopyFrom(inputArray);
                    }
                }
            }
        }
        
        /// <summary>
        /// Copy Color[] to native array (color data)
        /// </summary>
        private static unsafe void CopyToVertexBufferColor(Color[] source, NativeArray<Color> destination)
        {
            if (source != null && source.Length > 0)
            {
                unsafe
                {
                    fixed (Color* inputPtr = source)
                    {
                        NativeArray<Color> inputArray = NativeArrayHelpers.ConvertExistingDataToNativeArray<Color>(inputPtr, source.Length);
                        destination.CopyFrom(inputArray);
                    }
                }
            }
        }
        
        
        /// <summary>
        /// Copy int[] triangles to native int32 index array
        /// </summary>
        private static unsafe void CopyToIndexBufferIndices(int[] source, NativeArray<int> destination)
        {
            if (source != null && source.Length > 0)
            {
                unsafe
                {
                    fixed (int* inputPtr = source)
                    {
                        NativeArray<int> inputArray = NativeArrayHelpers.ConvertExistingDataToNativeArray<int>(inputPtr, source.Length);
                        // Triangles.Length equals the index count set on the buffer, so the
                        // lengths match.
                        destination.CopyFrom(inputArray);
                    }
                }
            }
        }
        
        /// <summary>
        /// Copy int[] triangles to native uint16 index array with conversion
        /// </summary>
        private static unsafe void CopyToIndexBufferIndices(int[] source, NativeArray<ushort> destination)
        {
            if (source != null && source.Length > 0)
            {
                unsafe
                {
                    // For uint16 conversion, we need to manually convert each value
                    // since we cannot directly copy int32 to uint16
                    if (source.Length < 1024)
                    {
                        // Under 1024 indices a plain loop is used; larger inputs use a parallel
                        // job in batches of 128. The cast keeps the low 16 bits, so 70000 becomes
                        // 4464.
                        for (int i = 0; i < source.Length; i++)
                        {
                            destination[i] = (ushort)source[i];
                        }
                    }
                    else 
                    {
                        // The job is completed inside the fixed block, so the pinned source
                        // outlives it.
                        fixed (int* inputPtr = source)
                        {
                            NativeArray<int> inputArray = NativeArrayHelpers.ConvertExistingDataToNativeArray<int>(inputPtr, source.Length);
                            
                            // Scope the native array while the conversion job runs
                            using (var inputScope = NativeArrayHelpers.CreateScope<int>(ref inputArray))
                            {
                                // Convert each int32 value to uint16
                                var indexJob = new IntToUShortCopyJob
                                {
                                    Source = inputArray,
                                    Destination = destination
                                };
                                
                                JobHandle conversionHandle = indexJob.Schedule(source.Length, 128);
                                conversionHandle.Complete();
                            }
                        }
                    }
                }
            }
        }
        
        // STATIC BOUNDS COMPUTATION
        
        /// <summary>
        /// Compute AABB bounds from managed vertex array
        /// </summary>
        private static Bounds ComputeBounds(Vector3[] vertices)
        {
            if (vertices == null || vertices.Length == 0)
            {
                // Empty input gives zero-size bounds at the origin.
                return new Bounds();
            }

            Vector3 min = vertices[0];
            Vector3 max = vertices[0];

            for (int i = 1; i < vertices.Length; i++)
            {
                min = Vector3.Min(min, vertices[i]);
                max = Vector3.Max(max, vertices[i]);
            }

            // For example, min (-1, 0, 2) and max (3, 4, 2) give centre (1, 2, 2) and size (4, 4,
            // 0).
            Vector3 center = (min + max) * 0.5f;
            Vector3 size = max - min;

            return new Bounds(center, size);
        }

        /// <summary>
        /// Determine if we can safely use pre-computed bounds for fast mesh creation
        /// </summary>
        private static bool HasValidBoundsForFastCreation(MeshSourceData sourceData)
        {
            // Check if bounds are available and non-zero
            if (sourceData.Bounds.minX == 0 && sourceData.Bounds.maxX == 0 && 
                sourceData.Bounds.minY == 0 && sourceData.Bounds.maxY == 0 && 
                sourceData.Bounds.minZ == 0 && sourceData.Bounds.maxZ == 0)
            {
                // Fallback: validate half bounds, else require full precision
                return AllWithinHalfRange(sourceData.Vertices);
            }

            // Expand bounds to hard 16-bit range guard
            var scaleX = Mathf.Max(Mathf.Abs(sourceData.Bounds.minX), Mathf.Abs(sourceData.Bounds.maxX));
            var scaleY = Mathf.Max(Mathf.Abs(sourceData.Bounds.minY), Mathf.Abs(sourceData.Bounds.maxY));
            var scaleZ = Mathf.Max(Mathf.Abs(sourceData.Bounds.minZ), Mathf.Abs(sourceData.Bounds.maxZ));

            // 65504 is the largest finite half-precision value. Any axis whose bound magnitude
            // exceeds it cannot be stored as Float16. All-zero bounds count as absent, so the
            // vertices are scanned instead.
            if (scaleX > 65504 || scaleY > 65504 || scaleZ > 65504)
            {
                return false; // Exceeds half-precision range
            }

            return true;
        }

        /// <summary>
        /// Checks every component against the half-precision limit; null or empty input passes.
        /// </summary>
        private static bool AllWithinHalfRange(Vector3[] vertices)
        {
            if (vertices == null || vertices.Length == 0) return true;
            foreach (var v in vertices)
            {
                if (Mathf.Abs(v.x) > 65504 || Mathf.Abs(v.y) > 65504 || Mathf.Abs(v.z) > 65504)
                    return false;
            }
            return true;
        }

        private struct IntToUShortCopyJob : IJobParallelFor
        {
            [ReadOnly]
            public NativeArray<int> Source;
            [WriteOnly]
            public NativeArray<ushort> Destination;

            public void Execute(int index)
            {
                // Each index writes only its own element, so batches run independently.
                Destination[index] = (ushort)Source[index];
            }
        }
    }
    
}
