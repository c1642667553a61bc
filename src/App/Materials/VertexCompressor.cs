/*
 * Converts managed Vector3 arrays of mesh positions and normals into compact vertex formats in
 * caller-supplied native arrays, and estimates how much buffer memory those formats save. Each
 * public Compress method copies its input into a pooled float3 native array, schedules a parallel
 * job that converts one element per index, and blocks until the job finishes before the pooled
 * array is returned. Positions become half-precision floats, and normals are normalized and then
 * scaled to signed 16-bit or 8-bit integers. The four-component variants write a zero W so each
 * vertex fills a padded slot. ComputeBufferSizes predicts sizes from counts alone and reads no
 * vertex data.
 */
using System;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Valsafen;
using App.Meshes;

namespace App.Materials
{
    internal static class VertexCompressor
    {
        
        /// <summary>
        /// Writes input[i] as three halves into output[i]. Output must hold at least input.Length
        /// elements, because the job writes every input index into it. A null or empty input
        /// returns without touching output.
        /// </summary>
        public static void CompressToHalf([NotNull] Vector3[] input, NativeArray<HalfVector3> output)
        {
            if (input == null || input.Length == 0) return;
            
            // The pooled buffer is released when this using block ends, so the job must be
            // completed inside the block or it would read returned memory.
            using (var tempInput = new MeshDataMemoryPool.RentedArray<float3>(input.Length, Allocator.Persistent)) {
                // Vector3 converts implicitly to float3, so the copy loop below needs no
                // per-component assignment.
                var tempInputArray = tempInput.Array;
                
                // Vector3[] to NativeArray<float3>
                for (var i = 0; i < input.Length; i++) tempInputArray[i] = input[i];
                
                // Prepare and run job
                var job = new ToHalf3Job
                {
                    Positions = tempInputArray,
                    Output = output
                };
                
                // A default JobHandle carries no dependency, so the job may start at once.
                var handle = new JobHandle();
                // 64 is the number of indices a worker takes per batch; for example, 1000 vertices
                // split into 16 batches, with the last batch holding 40.
                handle = job.Schedule(input.Length, 64, handle);
                
                // Wait to complete
                handle.Complete();
            }
        }
        
        /// <summary>
        /// Normalizes each vector and stores it as three 16-bit signed components scaled by 32767,
        /// plus a zero W. Output must be at least as long as input.
        /// </summary>
        public static void CompressNormals([NotNull] Vector3[] input, NativeArray<ShortVector4> output)
        {
            if (input == null || input.Length == 0) return;
            using (var tempInput = new MeshDataMemoryPool.RentedArray<float3>(input.Length, Allocator.Persistent)) {
                var tempInputArray = tempInput.Array;

                // Vector3[] to NativeArray<float3>
                for (var i = 0; i < input.Length; i++) tempInputArray[i] = input[i];

                // Prepare and run job
                var job = new ToShort4NormalJob
                {
                    Normals = tempInputArray,
                    Output = output
                };

                var handle = new JobHandle();
                handle = job.Schedule(input.Length, 64, handle);

                // Wait to complete
                handle.Complete();
            }
        }
        
        /// <summary>
        /// Same conversion as the ShortVector4 overload, without the padding component, so each
        /// vertex takes 6 bytes.
        /// </summary>
        public static void CompressNormals([NotNull] Vector3[] input, NativeArray<ShortVector3> output)
        {
            if (input == null || input.Length == 0) return;
            using (var tempInput = new MeshDataMemoryPool.RentedArray<float3>(input.Length, Allocator.Persistent)) {
                var tempInputArray = tempInput.Array;

                // Vector3[] to NativeArray<float3>
                for (var i = 0; i < input.Length; i++) tempInputArray[i] = input[i];

                // Prepare and run job
                var job = new ToShort3NormalJob
                {
                    Normals = tempInputArray,
                    Output = output
                };

                var handle = new JobHandle();
                handle = job.Schedule(input.Length, 64, handle);

                // Wait to complete
                handle.Complete();
            }
        }
        
        /// <summary>
        /// Quantizes normals to three 8-bit signed components scaled by 127, so each vertex takes 3
        /// bytes.
        /// </summary>
        public static void CompressNormals([NotNull] Vector3[] input, NativeArray<SByteVector3> output)
        {
            if (input == null || input.Length == 0) return;
            using (var tempInput = new MeshDataMemoryPool.RentedArray<float3>(input.Length, Allocator.Persistent)) {
                var tempInputArray = tempInput.Array;

                // Vector3[] to NativeArray<float3>
                for (var i = 0; i < input.Length; i++) tempInputArray[i] = input[i];

                // Prepare and run job
                var job = new ToSByte3NormalJob
                {
                    Normals = tempInputArray,
                    Output = output
                };

                var handle = new JobHandle();
                handle = job.Schedule(input.Length, 64, handle);

                // Wait to complete
                handle.Complete();
            }
        }
        
        /// <summary>
        /// 8-bit variant padded with a zero W, so each vertex takes 4 bytes.
        /// </summary>
        public static void CompressNormals([NotNull] Vector3[] input, NativeArray<SByteVector4> output)
        {
            if (input == null || input.Length == 0) return;
            using (var tempInput = new MeshDataMemoryPool.RentedArray<float3>(input.Length, Allocator.Persistent)) {
                var tempInputArray = tempInput.Array;

                // Vector3[] to NativeArray<float3>
                for (var i = 0; i < input.Length; i++) tempInputArray[i] = input[i];

                // Prepare and run job
                var job = new ToSByte4NormalJob
                {
                    Normals = tempInputArray,
                    Output = output
                };

                var handle = new JobHandle();
                handle = job.Schedule(input.Length, 64, handle);

                // Wait to complete
                handle.Complete();
            }
        }
        
        // Use HalfVector4 for half precision positions padded to four components
        public static void CompressToHalf([NotNull] Vector3[] input, NativeArray<HalfVector4> output)
        {
            // Same early return and output-length precondition as the three-component
            // CompressToHalf.
            if (input == null || input.Length == 0) return;

            using (var tempInput = new MeshDataMemoryPool.RentedArray<float3>(input.Length, Allocator.Persistent)) {
                var tempInputArray = tempInput.Array;
                
                // Vector3[] to NativeArray<float3>
                for (var i = 0; i < input.Length; i++) tempInputArray[i] = input[i];
                
                // Prepare and run job
                var job = new ToHalf4Job
                {
                    Positions = tempInputArray,
                    Output = output,
                };
                
                var handle = new JobHandle();
                handle = job.Schedule(input.Length, 64, handle);
                
                // Wait to complete
                handle.Complete();
            }
        }
        
        /// <summary>
        /// Converts two-component UVs to half precision, one element per index. A caller fills Uvs
        /// and Output, with Output at least as long as the scheduled count, and schedules it with
        /// the UV count.
        /// </summary>
        public struct ToHalf2Job : IJobParallelFor
        {
            /// <summary>
            /// ReadOnly and WriteOnly let the job system run batches in parallel over these arrays.
            /// Each Execute touches only its own index, so there are no write conflicts.
            /// </summary>
            [ReadOnly] public NativeArray<float2> Uvs;
            [WriteOnly] public NativeArray<HalfVector2> Output;

            public void Execute(int index)
            {
                Output[index] = new HalfVector2(Uvs[index]);
            }
        }
           
        /// <summary>
        /// Feeds CompressToHalf's HalfVector4 overload. The HalfVector4 constructor supplies the
        /// zero W.
        /// </summary>
        public struct ToHalf4Job : IJobParallelFor
        {
            [ReadOnly] public NativeArray<float3> Positions;
            [WriteOnly] public NativeArray<HalfVector4> Output;

            public void Execute(int index)
            {
                Output[index] = new HalfVector4(Positions[index]);
            }
        }
        
        public struct ToHalf3Job : IJobParallelFor
        {
            [ReadOnly] public NativeArray<float3> Positions;
            [WriteOnly] public NativeArray<HalfVector3> Output;

            public void Execute(int index)
            {
                Output[index] = new HalfVector3(Positions[index]);
            }
        }

        public struct ToShort4NormalJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<float3> Normals;
            [WriteOnly] public NativeArray<ShortVector4> Output;

            public void Execute(int index)
            {
                // normalizesafe returns zero for a vector it cannot normalize, such as a
                // zero-length one, so a degenerate normal encodes as (0,0,0) rather than NaN.
                // After normalizing, each component lies in [-1,1], so scaling by 32767 stays
                // inside short range. For example, x = 0.5 gives 16383.5, which rounds to 16384.
                var v = math.normalizesafe(Normals[index]);
                Output[index] = new ShortVector4(
                    (short)math.round(v.x * 32767),
                    (short)math.round(v.y * 32767),
                    (short)math.round(v.z * 32767));
            }
        }
        
        /// <summary>
        /// Three-component counterpart of ToShort4NormalJob, with identical normalization and
        /// scaling.
        /// </summary>
        public struct ToShort3NormalJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<float3> Normals;
            [WriteOnly] public NativeArray<ShortVector3> Output;

            public void Execute(int index)
            {
                var v = math.normalizesafe(Normals[index]);
                Output[index] = new ShortVector3(
                    (short)math.round(v.x * 32767),
                    (short)math.round(v.y * 32767),
                    (short)math.round(v.z * 32767));
            }
        }
        
        public struct ToSByte3NormalJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<float3> Normals;
            [WriteOnly] public NativeArray<SByteVector3> Output;

            public void Execute(int index)
            {
                // Scaling by 127 maps a unit component into [-127,127]. For example, y = -0.5
                // gives -63.5, which rounds to -64, and y = 1 gives 127.
                var v = math.normalizesafe(Normals[index]);
                Output[index] = new SByteVector3(
                    (sbyte)math.round(v.x * 127),
                    (sbyte)math.round(v.y * 127),
                    (sbyte)math.round(v.z * 127));
            }
        }
        
        /// <summary>
        /// Same quantization as ToSByte3NormalJob. The SByteVector4 constructor adds W = 0.
        /// </summary>
        public struct ToSByte4NormalJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<float3> Normals;
            [WriteOnly] public NativeArray<SByteVector4> Output;

            public void Execute(int index)
            {
                var v = math.normalizesafe(Normals[index]);
                Output[index] = new SByteVector4(
                    (sbyte)math.round(v.x * 127),
                    (sbyte)math.round(v.y * 127),
                    (sbyte)math.round(v.z * 127));
            }
        }
        
        /// <summary>
        /// Calculates the total memory size and projected size with current settings.
        /// </summary>
        public static (int originalSize, int compressedSize, float savings) ComputeBufferSizes(
            int vertexCount,
            bool includeNormal,
            int uvCount,
            WritableMeshCreationCompressionLevel compressionLevel)
        {
            // Default is Uncompressed mode
            var positionSize = vertexCount * 3 * sizeof(float);
            // The uncompressed estimate assumes 4-byte floats: three per position, three per
            // normal and two per UV set, for every vertex.
            var normalSize = includeNormal ? vertexCount * 3 * sizeof(float) : 0;
            // uvCount is the number of UV sets, and each set adds two floats per vertex.
            var uvSize = uvCount * vertexCount * 2 * sizeof(float);
            var originalSize = positionSize + normalSize + uvSize;
            
            // Initialize with default Uncompressed mode values
            var compressedPositionSize = positionSize;
            var compressedNormalSize = normalSize;
            var compressedUVSize = uvSize;
            
            // Levels other than Balanced and Aggressive keep the uncompressed sizes, which gives
            // zero savings.
            switch(compressionLevel)
            {
                // Balanced stores every stream with 2-byte components. For example, 1000 vertices
                // with normals and one UV set drop from 32000 to 6000 + 6000 + 4000 = 16000 bytes,
                // a 50 percent saving.
                case WritableMeshCreationCompressionLevel.Balanced:
                    // Apply 'Balanced Compression' mode values
                    compressedPositionSize = vertexCount * 3 * sizeof(ushort);
                    compressedNormalSize = includeNormal ? vertexCount * 3 * sizeof(ushort) : 0;
                    compressedUVSize = uvCount * vertexCount * 2 * sizeof(ushort);
                    break;
                
                // Aggressive also stores normals with 1 byte per component. The same 1000 vertices
                // give 6000 + 3000 + 4000 = 13000 bytes, a 59.375 percent saving.
                case WritableMeshCreationCompressionLevel.Aggressive:
                    // Apply 'Aggressive Compression' mode values
                    compressedPositionSize = vertexCount * 3 * sizeof(ushort);
                    compressedNormalSize =  includeNormal ? vertexCount * 3 : 0; // SNorm8 data type
                    compressedUVSize = uvCount * vertexCount * 2 * sizeof(ushort);
                    break;
            }
            
            var compressedSize = compressedPositionSize + compressedNormalSize + compressedUVSize;
            
            // Savings is a percentage of the original size. A zero original size, as with zero
            // vertices, returns 0 instead of dividing by zero.
            return (originalSize, compressedSize, originalSize == 0 ? 0 : (1 - (float)compressedSize/ originalSize) * 100);
        }
    }

    /// <summary>
    /// Three half-precision fields, 6 bytes per vertex. Half keeps only about three significant
    /// decimal digits, so large coordinates lose fine detail.
    /// </summary>
    internal struct HalfVector3
    {
        public half X;
        public half Y;
        public half Z;

        public HalfVector3(float3 input)
        {
            X = new half(input.x);
            Y = new half(input.y);
            Z = new half(input.z);
        }
    }

    internal struct HalfVector4
    {
        public half X;
        public half Y;
        public half Z;
        public half W;

        public HalfVector4(float3 input)
        {
            X = new half(input.x);
            Y = new half(input.y);
            Z = new half(input.z);
            // W is fixed at zero so the struct pads a position out to four halves, 8 bytes.
            W = new half(0);
        }
    }
}

namespace App.Meshes
{
    /// <summary>
    /// Written by ToShort3NormalJob, with each component already scaled into [-32767,32767].
    /// </summary>
    internal struct ShortVector3
    {
        public short x;
        public short y;
        public short z;

        public ShortVector3(short x, short y, short z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }
    
    /// <summary>
    /// Written by ToSByte4NormalJob. Only three components are taken from the caller.
    /// </summary>
    internal struct SByteVector4
    {
        public sbyte X;
        public sbyte Y;
        public sbyte Z;
        public sbyte W;

        public SByteVector4(sbyte x, sbyte y, sbyte z)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
            // W is always zero, so each normal fills four bytes.
            this.W = 0;
        }
    }

    /// <summary>
    /// Written by ToSByte3NormalJob, with each component in [-127,127].
    /// </summary>
    internal struct SByteVector3
    {
        public sbyte X;
        public sbyte Y;
        public sbyte Z;

        public SByteVector3(sbyte x, sbyte y, sbyte z)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
        }
    }

    /// <summary>
    /// Output element of ToHalf2Job, 4 bytes per UV.
    /// </summary>
    internal struct HalfVector2
    {
        public half X;
        public half Y;
        
        public HalfVector2(float2 input)
        {
            X = new half(input.x);
            Y = new half(input.y);
        }
    }
    
    internal struct ShortVector4
    {
        public short X;
        public short Y;
        public short Z;
        public short W;

        public ShortVector4(short x, short y, short z)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
            // W is always zero, so each normal fills four shorts, 8 bytes.
            this.W = 0;
        }
    }
}
