using App.Meshes;

using Valsafen;

using Unity.Collections;

using UnityEngine;
using UnityEngine.Rendering;

namespace App.Materials
{
    using System;

    internal static class MeshUtility
    {
        /// <summary>
        /// Returns null for null data.
        /// </summary>
        public static Mesh CreateWritableMesh(MeshSourceData data, Matrix4x4[] bindPoses = null)
        {
            if (data == null)
            {
                return null;
            }

            // Default creation options, with compression turned off.
            var options = WritableMeshCreation.MeshCreationOptions.Default();
            options.CompressionLevel = WritableMeshCreationCompressionLevel.None;
            return WritableMeshCreation.CreateMesh(data, bindPoses, options);
        }

        /// <summary>
        /// Converts a managed Matrix4x4 array to a native array.
        /// The caller is responsible for disposing the returned NativeArray.
        /// </summary>
        /// <param name="managedArray">The managed array to convert.</param>
        /// <param name="allocator">The allocator to use for the native array.</param>
        /// <returns>A new native array with the same data as the managed array.</returns>
        public static NativeArray<Matrix4x4> ToNativeArray(Matrix4x4[] managedArray, Allocator allocator = Allocator.TempJob)
        {
            // A null or empty input still allocates a zero-length array, so the caller must
            // dispose it in every case.
            if (managedArray == null || managedArray.Length == 0)
            {
                return new NativeArray<Matrix4x4>(0, allocator, NativeArrayOptions.ClearMemory);
            }

            var nativeArray = new NativeArray<Matrix4x4>(managedArray.Length, allocator, NativeArrayOptions.ClearMemory);
            nativeArray.CopyFrom(managedArray);
            return nativeArray;
        }
        

        #region Mesh Types

        public static Mesh CreateMesh(MeshSourceData data, Matrix4x4[] bindposes)
        {
            if (data == null)
            {
                return null;
            }
            
            var mesh = new Mesh();
            
            // If the vertex count is above 65535, we need to use the
            // 32 bit indexing supported by newer graphic cards.
            // See: https://answers.unity.com/questions/831139/what-is-limit-of-total-unique-vertex-count-of-a-mes.html
            if (data.Vertices != null && data.Vertices.Length > ushort.MaxValue)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }

            // Vertices are assigned before triangles because Unity rejects triangle indices beyond
            // the current vertex count. For the same reason, the index format is set before
            // either.
            mesh.vertices = data.Vertices;
            mesh.triangles = data.Triangles;
            mesh.normals = data.Normals;
            if (data.BoneWeights != null)
            {
                mesh.boneWeights = data.BoneWeights.ToArray();
            }

            mesh.bindposes = bindposes;
            if (data.UvChannels != null)
            {
                // UvChannels[i] becomes UV set i. Unity accepts channels 0 to 7.
                for (int i = 0; i < data.UvChannels.Count; i++)
                {
                    mesh.SetUVs(i, data.UvChannels[i]);
                }
            }

            if (data.VertexColors != null)
            {
                mesh.colors = data.VertexColors;
            }

            // Passing false keeps the CPU-side copy, so the mesh stays readable after upload.
            mesh.UploadMeshData(false);

            return mesh;
        }

        #endregion
    }
}
