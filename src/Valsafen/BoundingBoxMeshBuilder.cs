using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Win32.SafeHandles;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine.Rendering;
using UnityEngine;

namespace Valsafen
{
	/// <summary>
	/// Utility to build a mesh from bounding boxes using Unity's Job System
	/// </summary>
	public static class BoundingBoxMeshBuilder
	{
		/// <summary>
		/// Number of boxes above which the boxes are pruned first and merged if necessary
		/// </summary>
		private const int MaxBoxesPerMesh = 10000;
		
		/// <summary>
		/// Padding for each axis of bbox if we should add padding
		/// </summary>
		const float BBOX_PADDING = 0.0f;

		/// <summary>
		/// Corner indices of the four vertices of each cube face. Bit 0 selects max X, bit 1 max Y, bit 2 max Z.
		/// </summary>
		static readonly int[] FaceCornerIndices;

		// Shared corner index table used by the vertex job
		static NativeArray<int> _sharedIndices;            // lifetime follows the process
		/// <summary>
		/// Guards against allocating twice and lets disposal be a no-op once done.
		/// </summary>
		static bool _sharedInited;                     // has the table been allocated?
		/// <summary>
		/// Held in a static field so the handle stays reachable. Releasing it disposes the
		/// persistent table.
		/// </summary>
		static SharedIndicesReleaseHandle _sharedIndicesReleaser; // releases the shared table on shutdown

		static BoundingBoxMeshBuilder()
		{
			// There are six groups of four, in the face order -Z, +Z, -X, +X, +Y, -Y used by the
			// normals in BoxVertexJob. Each group lists its corners around the quad, so (0,1,2)
			// and (0,2,3) cover the face. Example: face 0 has corners 0, 1, 3, 2, which is min Z
			// walked around.
			FaceCornerIndices = new int [] {
				0, 1, 3, 2, 5, 4, 6, 7, 4, 0, 2, 6, 1, 5, 7, 3, 2, 3, 7, 6, 4, 5, 1, 0
			};

			_sharedInited = false;
			_sharedIndicesReleaser = new SharedIndicesReleaseHandle();
			// Must follow the assignment of FaceCornerIndices, because the native table copies
			// that array.
			InitSharedIndices();
			// Prepares job reflection data up front rather than on first schedule.
			IJobParallelForBatchExtensions.EarlyJobInit<BoxVertexJob>();
			IJobParallelForBatchExtensions.EarlyJobInit<TriangleIndexJob>();
			IJobParallelForBatchExtensions.EarlyJobInit<ShortIndexJob>();
		}

		/// <summary>
		/// Allocates the shared corner index table, once.
		/// </summary>
		static void InitSharedIndices()
		{
			// Allocate on first call (zero-cost afterwards)
			if (!_sharedInited)
			{
				_sharedIndices = new NativeArray<int>(FaceCornerIndices, Unity.Collections.Allocator.Persistent);
				_sharedInited  = true;
			}
		}

		private static void DisposeSharedIndices()
		{
			// A second call does nothing, so both shutdown paths may run.
			if (_sharedInited)
			{
				if (_sharedIndices.IsCreated)
				{
					_sharedIndices.Dispose();
				}
				_sharedInited = false;
			}
		}

		/// <summary>
		/// Builds a mesh of bbxoxes
		/// </summary>
		/// <param name="boundingBoxes">The bounding boxes, which have been precalcuated without padding. We can
		/// apply padding here if we want, without affecting data from the <see cref="App.Materials.StreamNode"/> that we
		/// applied these bounding boxes to.</param>
		/// <param name="addPadding">Set this to <c>true</c> to <b>add</b> a padding to each axis of the bounding box</param>
		/// <param name="customPadding">If <c>= -1</c> is not specified and <paramref name="addPadding"/> is <c>true</c>, then
		/// uses default padding of <see cref="BBOX_PADDING"/>, else uses the specified custom padding</param>
		/// <returns>The mesh of bboxes</returns>
		public static Mesh BuildBoundingBoxesMesh(List<BoundingBox> boundingBoxes, bool addPadding = false, float customPadding = -1f)
		{
			if (boundingBoxes == null || boundingBoxes.Count == 0)
				return null;

			// Check if we should use the merged mesh approach for large datasets
			const int verticesPerBox = 24; // 6 faces * 4 vertices per face
			// The merged path calls back here with at most MaxBoxesPerMesh boxes, so this branch
			// is not taken twice.
			if (boundingBoxes.Count > MaxBoxesPerMesh)
			{
				return BuildMergedBoundingBoxMesh(boundingBoxes, addPadding, customPadding);
			}

			// A non-negative customPadding wins even when addPadding is false. BBOX_PADDING is 0,
			// so addPadding alone adds nothing.
			var padding = customPadding >= 0 ? customPadding : (addPadding ? BBOX_PADDING : 0.0f);

			// Example: 10,000 boxes give 240,000 vertices and 360,000 indices, far beyond the
			// 16-bit index range.
			var numVertices = boundingBoxes.Count * verticesPerBox;
			const int indicesPerBox = 6 * 6; // 6 faces * 2 triangles * 3 indices
			var numIndices = boundingBoxes.Count * indicesPerBox;

			// Allocate mesh data upfront - clearer memory pattern
			var meshDataArray = Mesh.AllocateWritableMeshData(1);
			var meshData = meshDataArray[0];

			// Set vertex buffer parameters (allocates memory for pre-determined sizes)
			var vertexAttributes = new VertexAttributeDescriptor[]
			{
				new VertexAttributeDescriptor(VertexAttribute.Position,    VertexAttributeFormat.Float32, 3),
				new VertexAttributeDescriptor(VertexAttribute.Normal,      VertexAttributeFormat.Float32, 3)
			};
			// The attribute order and formats must match the MeshVertex field layout: position
			// then normal, 24 bytes per vertex.
			meshData.SetVertexBufferParams(numVertices, vertexAttributes);

			// Allocate index buffer with 32-bit indices
			bool is32Bit = true;
			IndexFormat indexFormat;
			if (is32Bit)
				indexFormat = IndexFormat.UInt32;
			else indexFormat = IndexFormat.UInt16;
			meshData.SetIndexBufferParams(numIndices, indexFormat);

			// Convert List to array for direct memory access (avoids managed iterator overhead)
			var bboxArray = boundingBoxes.ToArray();
			
			// Use Allocator.TempJob for thread-safe parallel job usage
			var bboxNativeArray = new NativeArray<BoundingBox>(bboxArray, Unity.Collections.Allocator.TempJob);
			
			// The finally block frees the TempJob array even if scheduling throws. Each job is
			// completed before it runs, so no job still reads the array.
			try
			{
				var vertexJob = new BoxVertexJob
				{
					boxes = bboxNativeArray,
					padding = padding,
					faceIndices = _sharedIndices,
					vertices = meshData.GetVertexData<MeshVertex>(0)
				};

				// Calculate optimal batch size to minimize job overhead
				var batchSize = math.max(1, boundingBoxes.Count / math.max(1, JobsUtility.JobWorkerCount * 4));
				// About four batches per worker. Example: 8 workers and 10,000 boxes give 10,000 /
				// 32 = 312 boxes per batch. Fewer boxes than the divisor give a batch size of 1.
				var vertexHandle = vertexJob.ScheduleBatch(boundingBoxes.Count, batchSize);
				// Must complete before bboxNativeArray is disposed, since the vertex job reads it.
				vertexHandle.Complete(); // Complete immediately

				// Schedule index buffer job with its own output slice
				if (is32Bit)
				{
					var indexBufferJob = new TriangleIndexJob
					{
						triangleIndices = meshData.GetIndexData<int>()
					};
					// The index job reads no vertex data. It derives its box count from the index
					// buffer length.
					var indexHandle = indexBufferJob.ScheduleBatch(boundingBoxes.Count, batchSize);
					indexHandle.Complete();
				}
				else
				{
					var indexConstructionJob = new ShortIndexJob
					{
						indices16 = meshData.GetIndexData<ushort>()
					};
					var indexHandle = indexConstructionJob.ScheduleBatch(boundingBoxes.Count, batchSize);
					indexHandle.Complete();
				}
			}
			finally
			{
				bboxNativeArray.Dispose();
			}

			// Set submesh descriptor
			meshData.subMeshCount = 1;
			// A single submesh spans every index.
			meshData.SetSubMesh(0, new SubMeshDescriptor(0, numIndices, MeshTopology.Triangles));

			// Apply mesh data and dispose
			var bboxesMesh = new Mesh();
			bboxesMesh.name = "OptimizedBoundingBoxesMesh";
			// Ensure 32-bit indices can accommodate our vertex range
			bboxesMesh.indexFormat = IndexFormat.UInt32;
			// Disposes meshDataArray, so meshData must not be touched after this.
			Mesh.ApplyAndDisposeWritableMeshData(meshDataArray, bboxesMesh);
			
			// Recalculate bounds for proper culling
			bboxesMesh.RecalculateBounds();
			return bboxesMesh;
		}

		/// <summary>
		/// Builds a single merged bounding box mesh from multiple bounding boxes, optionally adding padding around it. Prunes redundant bounding boxes before building 
		/// mesh, or merges the boxes into a single box if there are an excessive amount of vertices.
		/// </summary>
		public static Mesh BuildMergedBoundingBoxMesh(List<BoundingBox> boundingBoxes, bool addPadding = false, float customPadding = -1f)
		{
			if (boundingBoxes == null || boundingBoxes.Count == 0)
				return null;

			const int verticesPerBox = 24; // 6 faces * 4 vertices per face
			const int maxVerticesPerMesh = 1000000;

			// Pruning only drops boxes lying inside another, so the outline of the result does not
			// change.
			var boxes = PruneRedundantBoxes(boundingBoxes);
			var totalVertices 
				= boxes.Count * verticesPerBox;
			// With at most 10,000 boxes there are at most 240,000 vertices, so in practice the box
			// count decides.
			if (totalVertices <= maxVerticesPerMesh && boxes.Count <= MaxBoxesPerMesh)
			{
				// Fits comfortably in one mesh
				return BuildBoundingBoxesMesh(boxes, addPadding, customPadding);
			}

			// From here on, per-box detail is lost: one box covers them all.
			Debug.LogWarning($"Large bounding box dataset detected: {boxes.Count} boxes = {totalVertices} vertices. Inflating bounding boxes.");

			// Create a single merged bounding box that encompasses all input boxes
			float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
			// float.MinValue is the most negative float, so the first box always raises these.
			float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;

			foreach (var box in boxes)
			{
				minX = Mathf.Min(minX, box.minX);
				minY = Mathf.Min(minY, box.minY);
				minZ = Mathf.Min(minZ, box.minZ);
				maxX = Mathf.Max(maxX, box.maxX);
				maxY = Mathf.Max(maxY, box.maxY);
				maxZ = Mathf.Max(maxZ, box.maxZ);
			}

			var mergedBox = new BoundingBox(minX, minY, minZ, maxX, maxY, maxZ);
			return BuildBoundingBoxesMesh(new List<BoundingBox> { mergedBox }, addPadding, customPadding);
		}

		/// <summary>
		/// Prune tiny boxes that are fully contained inside a larger one.
		/// </summary>
		private static List<BoundingBox> PruneRedundantBoxes(List<BoundingBox> boxes)
		{
			// Empty and single-element lists come back as the same instance, not a copy.
			if (boxes.Count <= 1) return boxes;

			// For small lists the O(n²) version is plenty fast
			if (boxes.Count < 100) return PruneSmall(boxes);

			// Sort by volume (largest first) - boxes with larger volume might contain smaller boxes
			var sortedBoxes = new List<(BoundingBox box, int originalIndex, double volume)>(boxes.Count);
			for (int i = 0; i < boxes.Count; i++)
			{
				var box = boxes[i];
				// Volume is computed in float, then widened to double for sorting.
				var volume = (box.maxX - box.minX) * (box.maxY - box.minY) * (box.maxZ - box.minZ);
				sortedBoxes.Add((box, i, volume));
			}

			// A container always has at least the volume of what it holds, so only earlier entries
			// need testing.
			sortedBoxes.Sort((a, b) => b.volume.CompareTo(a.volume));

			// For each box, check if it's fully contained within any already processed box
			var redundant = new bool[boxes.Count];
			for (int i = 0; i < sortedBoxes.Count; i++)
			{
				if (redundant[sortedBoxes[i].originalIndex]) continue; // Already marked as redundant
				
				var currentBox = sortedBoxes[i].box;
				var isContained = false;

				// Check if current box is contained in any previously processed box
				for (int j = 0; j < i; j++)
				{
					// Skipping pruned boxes loses nothing. Anything inside a pruned box is also
					// inside that box's container, which is still tested.
					if (redundant[sortedBoxes[j].originalIndex]) continue; // Skip marked boxes
					
					var containerBox = sortedBoxes[j].box;
					if (currentBox.minX >= containerBox.minX && currentBox.maxX <= containerBox.maxX &&
					    currentBox.minY >= containerBox.minY && currentBox.maxY <= containerBox.maxY &&
					    currentBox.minZ >= containerBox.minZ && currentBox.maxZ <= containerBox.maxZ)
					{
						isContained = true;
						break;
					}
				}

				redundant[sortedBoxes[i].originalIndex] = isContained;
			}

			// Build result list from non-contained boxes
			var result = new List<BoundingBox>();
			// The survivors keep their original input order.
			for (int i = 0; i < boxes.Count; i++)
			{
				if (!redundant[i]) // Keep if not contained in any other box
				{
					result.Add(boxes[i]);
				}
			}

			// Debug log for performance monitoring - useful for large datasets
			if (result.Count < boxes.Count)
				Debug.Log($"Pruned {boxes.Count - result.Count} redundant bounding boxes from {boxes.Count} total (may improve performance for large datasets).");

			return result;
		}

		/// <summary>
		/// Prunes contained boxes with a plain O(N²) comparison; used for small lists.
		/// </summary>
		private static List<BoundingBox> PruneSmall(List<BoundingBox> boxes)
		{
			var result = new List<BoundingBox>();
			
			for (int i = 0; i < boxes.Count; i++)
			{
				var currentBox = boxes[i];
				var isContained = false;
				
				// Check if current box is contained in any other box
				for (int j = 0; j < boxes.Count; j++)
				{
					// Of identical boxes the first is kept, as in the large path
					if (i != j && (j < i || !boxes[j].Equals(currentBox)))
					{
						var containerBox = boxes[j];
						if (currentBox.minX >= containerBox.minX && currentBox.maxX <= containerBox.maxX &&
						    currentBox.minY >= containerBox.minY && currentBox.maxY <= containerBox.maxY &&
						    currentBox.minZ >= containerBox.minZ && currentBox.maxZ <= containerBox.maxZ)
						{
							isContained = true;
							break;
						}
					}
				}
				
				if (!isContained)
					result.Add(currentBox);
			}
			
			return result;
		}

		/// <summary>
		/// Job struct that builds the vertex stream for an axis-aligned bounding box.
		///
		/// Each input <see cref="BoundingBox"/> produces 24 vertices (6 faces × 4 vertices).
		/// The remap-table trick eliminates any branching inside the vertex loop.
		/// </summary>
		struct BoxVertexJob : IJobParallelForBatch
		{
			/// <summary> Source boxes (minXYZ, maxXYZ). </summary>
			[ReadOnly] public NativeArray<BoundingBox> boxes;

			/// <summary> Optional outward padding applied on all three axes. </summary>
			[ReadOnly] public float padding;

			/// <summary>
			/// Shared corner-remap table – 24 entries, four per face.
			/// </summary>
			[ReadOnly] public NativeArray<int> faceIndices;

			/// <summary>
			/// Output vertex stream. Interleaved layout:
			/// [float3 position][float3 normal] (see <see cref="MeshVertex"/>)
			/// </summary>
			[NativeDisableParallelForRestriction, WriteOnly]
			public NativeArray<MeshVertex> vertices;

			public void Execute(int start, int count)
			{
				// The last batch may run past the end, so it is clamped to the box count.
				int end = math.min(start + count, boxes.Length);

				// ----------------------------------------------------------------
				// Face normals (-Z,+Z,-X,+X,+Y,-Y).
				// ----------------------------------------------------------------
				var negZNormal = new float3(0f, 0f, -1f);
				var posZNormal = new float3(0f, 0f, 1f);
				var negXNormal = new float3(-1f, 0f, 0f);
				var posXNormal = new float3(1f, 0f, 0f);
				var posYNormal = new float3(0f, 1f, 0f);
				var negYNormal = new float3(0f, -1f, 0f);

				for (int i = start; i < end; i++)
				{
					var bbox      = boxes[i];
					// Matches baseVert in the index jobs, which assume the same 24-vertex stride.
					var baseVert  = i * 24;                     // 24 verts per box

					// Pre-pad min/max for branchless select
					var minXYZ = new float3(
						bbox.minX - padding,
						bbox.minY - padding,
						bbox.minZ - padding);
					var maxXYZ = new float3(
						bbox.maxX + padding,
						bbox.maxY + padding,
						bbox.maxZ + padding);

					for (int face = 0; face < 6; ++face)
					{
						int faceBase = baseVert + face * 4;

						// ------------------------------------------------------------
						// Select the face normal once – no per-vertex special cases.
						// ------------------------------------------------------------
						float3 faceNormal;
						// The order of cases must match the face groups in FaceCornerIndices.
						switch (face)
						{
							case 0: faceNormal = negZNormal; break;
							case 1: faceNormal = posZNormal; break;
							case 2: faceNormal = negXNormal; break;
							case 3: faceNormal = posXNormal; break;
							case 4: faceNormal = posYNormal; break;
							case 5: faceNormal = negYNormal; break;
							default: faceNormal = negZNormal; break;
						}

						for (int v = 0; v < 4; ++v)
						{
							int mapIdx  = face * 4 + v;          // [0-23] into remap table
							// Bit 0 of the corner id selects max X, bit 1 max Y, bit 2 max Z.
							int cornerID = faceIndices[mapIdx];  // 0-7

							// Branchless corner pick (x,y,z) = minXYZ or maxXYZ
							var pos = math.select(
										  minXYZ,
										  maxXYZ,
										  new bool3((cornerID & 1) != 0,
												 (cornerID & 2) != 0,
												 (cornerID & 4) != 0));

							int vertexIndex = faceBase + v;
							vertices[vertexIndex] = new MeshVertex
							{
								position = pos,
								normal = faceNormal,
							};
						}
					}
				}
			}
		}

		/// <summary>
		/// Worker that emits <em>int32</em> indices – required when a single submesh
		/// exceeds 65 535 vertices (e.g. ≥2 730 bounding boxes).
		/// </summary>
		struct TriangleIndexJob : IJobParallelForBatch
		{
			/// <summary> Linear output span – 36 int32 entries per box. </summary>
			[NativeDisableParallelForRestriction, WriteOnly]
			public NativeArray<int> triangleIndices;

			public void Execute(int startIndex, int count)
			{
				// The buffer holds count × 36 indices, so dividing by 36 gives the box count.
				int boxCount = triangleIndices.Length / 36;             // 36 indices per box
				int end   = math.min(startIndex + count, boxCount);

				for (int i = startIndex; i < end; ++i)
				{
					int baseVert = i * 24;       // 24 verts per box
					int baseIdx  = i * 36;       // 36 idx  per box

					for (int face = 0; face < 6; ++face)
					{
						int vFace = baseVert + face * 4;         // first vertex of this face
						int iFace = baseIdx  + face * 6;         // first index  of this face

						// Two triangles per quad
						int v0 = vFace + 0;
						// Splits the quad (v0,v1,v2,v3) into triangles (v0,v1,v2) and (v0,v2,v3).
						triangleIndices[iFace + 0] = v0;
						triangleIndices[iFace + 1] = v0 + 1;
						triangleIndices[iFace + 2] = v0 + 2;
						triangleIndices[iFace + 3] = v0;
						triangleIndices[iFace + 4] = v0 + 2;
						triangleIndices[iFace + 5] = v0 + 3;
					}
				}
			}
		}

		/// <summary>
		/// Variant that emits <em>16-bit</em> unsigned indices – same logic as
		/// <see cref="TriangleIndexJob"/>, for meshes with fewer than 65 536 vertices.
		/// </summary>
		struct ShortIndexJob : IJobParallelForBatch
		{
			[NativeDisableParallelForRestriction, WriteOnly]
			public NativeArray<ushort> indices16;

			public void Execute(int startIndex, int count)
			{
				int boxCount = indices16.Length / 36;
				int end   = math.min(startIndex + count, boxCount);

				for (int i = startIndex; i < end; ++i)
				{
					int baseVert = i * 24;
					int baseIdx  = i * 36;

					for (int face = 0; face < 6; ++face)
					{
						int vFace = baseVert + face * 4;
						int iFace = baseIdx  + face * 6;

						int v0 = vFace + 0;
						// The cast wraps for indices above 65,535, so this job fits only meshes
						// under 2,731 boxes.
						indices16[iFace + 0] = (ushort)v0;
						indices16[iFace + 1] = (ushort)(v0 + 1);
						indices16[iFace + 2] = (ushort)(v0 + 2);
						indices16[iFace + 3] = (ushort)v0;
						indices16[iFace + 4] = (ushort)(v0 + 2);
						indices16[iFace + 5] = (ushort)(v0 + 3);
					}
				}
			}
		}

		/// <summary>
		/// Vertex layout of the bounding box mesh
		/// </summary>
		struct MeshVertex
		{
			/// <summary>
			/// The field order must match the attribute descriptors in BuildBoundingBoxesMesh.
			/// </summary>
			public float3 position;
			public float3 normal;
		}

		// ---------------------------------------------------------
		// SafeHandle wrapper → releases the shared index table when
		// the handle is finalised.
		// ---------------------------------------------------------
		sealed class SharedIndicesReleaseHandle : SafeHandleZeroOrMinusOneIsInvalid
		{
			/// <summary>
			/// SafeHandle treats 0 and -1 as invalid and never releases an invalid handle, so any
			/// other value keeps ReleaseHandle reachable.
			/// </summary>
			public SharedIndicesReleaseHandle() : base(ownsHandle: true)
			{
				// We only need _some_ non-null, non-zero pointer value
				// so the base class doesn't complain. Any dummy works.
				SetHandle(new IntPtr(1));
			}

			protected override bool ReleaseHandle()
			{
				try
				{
					BoundingBoxMeshBuilder.DisposeSharedIndices();
					return true;
				}
				catch (Exception e)
				{	// Never let finalisers crash the process
					// Logs the exception and reports failure instead of letting it escape.
					UnityEngine.Debug.LogError($"BoundingBoxMeshBuilder.DisposeSharedIndices() threw an exception: {e}");
					return false;
				}
			}
		}
	}
}
