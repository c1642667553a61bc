using System.Buffers;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Valsafen
{
	/// <summary>
	/// Represents a full 3D axis-aligned bounding box for culling. All values defined relative to the geospatial origin of the tileset.
	/// </summary>
	public struct BoundingBox
	{
		/// <summary>
		/// The min X value
		/// </summary>
		public float minX;
		
		/// <summary>
		/// The min Y value
		/// </summary>
		public float minY;
		
		/// <summary>
		/// The min Z value
		/// </summary>
		public float minZ;
		
		/// <summary>
		/// The max X value
		/// </summary>
		public float maxX;
		
		/// <summary>
		/// The max Y value
		/// </summary>
		public float maxY;
		
		/// <summary>
		/// The max Z value
		/// </summary>
		public float maxZ;
		
		/// <summary>
		/// Create a full bounding box with these values
		/// </summary>
		public BoundingBox(float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
		{
			this.minX = minX;
			this.minY = minY;
			this.minZ = minZ;
			this.maxX = maxX;
			this.maxY = maxY;
			this.maxZ = maxZ;
		}

		/// <summary>
		/// Gets the central point of this bounding box
		/// </summary>
		public readonly Vector3 GetCentre()
		{
			return new Vector3(0.5f * (maxX + minX), 0.5f * (maxY + minY), 0.5f * (maxZ + minZ));
		}

		/// <summary>
		/// Gets the dimensions of this bounding box
		/// </summary>
		public readonly Vector3 GetDimensions()
		{
			return new Vector3(maxX - minX, maxY - minY, maxZ - minZ);
		}

		/// <summary>
		/// Compute distance component for one axis - returns 0 if coordinate is inside the range
		/// </summary>
		private static float ComputeAxisDistance(float coord, float min, float max, bool shouldComputeInsideDistance)
		{
			// Example with min 0 and max 10: coord -2 gives 2, coord 13 gives 3, and coord 3 gives
			// 3 when inside distance is wanted, otherwise 0.
			if (coord < min)
				return min - coord;
			else if (coord > max)
				return coord - max;
			else if (shouldComputeInsideDistance)
			{
				// Inside: distance to nearest face (min or max) on this axis
				float distToMin = coord - min;
				float distToMax = max - coord;
				return Mathf.Min(distToMin, distToMax);
			}
			else
			{
				// Returning 0 keeps in-range axes out of the Euclidean sum when the point lies
				// outside on another axis.
				return 0;
			}
		}

		/// <summary>
		/// Gets the distance from the closest point of the bounding box to <paramref name="point"/>
		/// </summary>
		public readonly float Distance(Vector3 point)
		{
			// Check if point is actually inside
			var isInside = ContainsPoint(point);

			// Compute per-axis distances (this handles the hybrid case naturally)
			var dx = ComputeAxisDistance(point.x, minX, maxX, isInside);
			// Example with box 0..10 on every axis: point (13,14,5) is outside and gives
			// sqrt(9+16+0) = 5. Point (2,5,9) is inside and gives min(2,5,1) = 1.
			var dy = ComputeAxisDistance(point.y, minY, maxY, isInside);
			var dz = ComputeAxisDistance(point.z, minZ, maxZ, isInside);

			// If point is outside, we want Euclidean distance to the box surface
			if (!isInside)
			{
				// Distance to surface = length of the outside component vector
				return Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
			}
			else
			{
				// Inside: return distance to nearest face
				// dx, dy, dz now contain the minimum distances to faces on each axis
				return Mathf.Min(Mathf.Min(dx, dy), dz);
			}
		}

		/// <summary>
		/// Gets the distance from the center of the bounding box to <paramref name="point"/>
		/// </summary>
		public readonly float DistanceToCentre(Vector3 point)
		{
			return Vector3.Distance(point, GetCentre());
		}

		/// <summary>
		/// Checks whether <paramref name="point"/> is contained within the bounding box
		/// </summary>
		public readonly bool ContainsPoint(Vector3 point)
		{
			// Bounds are inclusive, so a point on a face counts as inside and Distance returns 0
			// there. Contains uses the same test.
			return point.x >= minX
				&& point.x <= maxX
				&& point.y >= minY
				&& point.y <= maxY
				&& point.z >= minZ
				&& point.z <= maxZ;
		}

		/// <summary>
		/// Gets the volume of this bounding box in cubic meteres
		/// </summary>
		public readonly float GetVolume()
		{
			// Zero if any axis is flat, and negative if min exceeds max on an odd number of axes.
			return (maxX - minX) * (maxY - minY) * (maxZ - minZ);
		}

		/// <summary>
		/// Gets the edge length of a cube with the same volume as this bounding box
		/// </summary>
		public readonly float GetCubeEdgeLength()
		{
			// Example: 2 × 4 × 8 = 64 gives 4. A negative volume yields NaN.
			return Mathf.Pow(GetVolume(), 1f / 3f);
		}

		/// <summary>
		/// Gets the median edge length of this bounding box
		/// </summary>
		public readonly float GetMedianEdgeLength()
		{
			return App.Materials.ModelLoader.Median(maxX - minX, maxY - minY, maxZ - minZ);
		}

		/// <summary>
		/// Gets the surface area of this cube in square meters
		/// </summary>
		public readonly float GetSurfaceArea()
		{
			// Example: 2 × 4 × 8 gives 2·(8 + 32 + 16) = 112.
			var x = maxX - minX;
			var y = maxY - minY;
			var z = maxZ - minZ;

			var xy = 2 * x * y;
			var yz = 2 * z * y;
			var zx = 2 * z * x;

			return xy + yz + zx;
		}

		/// <summary>
		/// Converts to a <see cref="UnityEngine.Bounds"/> instance
		/// </summary>
		public readonly UnityEngine.Bounds ToUnityBounds()
		{
			var center = new Vector3((minX + maxX) / 2f, (minY + maxY) / 2f, (minZ + maxZ) / 2f);
			var size = new Vector3(maxX - minX, maxY - minY, maxZ - minZ);
			return new UnityEngine.Bounds(center, size);
		}

		/// <summary>
		/// Checks whether the specified <paramref name="point"/> is within the bounding box
		/// </summary>
		public readonly bool Contains(UnityEngine.Vector3 point)
		{
			return point.x >= minX && point.x <= maxX && 
			       point.y >= minY && point.y <= maxY && 
			       point.z >= minZ && point.z <= maxZ;
		}

		/// <summary>
		/// Expands this bounding box with a padding on each side
		/// </summary>
		public readonly BoundingBox WithPadding(float padding)
		{
			// A negative padding shrinks the box. Once it exceeds half an edge, min passes max on
			// that axis.
			return new BoundingBox(
				minX - padding, minY - padding, minZ - padding,
				maxX + padding, maxY + padding, maxZ + padding
			);
		}

		/// <summary>
		/// Applies the <paramref name="transform"/> to this bounding box, and
		/// returns the results as a <see cref="UnityEngine.Bounds"/> instance
		/// </summary>
		public readonly UnityEngine.Bounds ToWorldBounds(UnityEngine.Transform transform)
		{
			// Compute world-space AABB by transforming 8 corners
			var m = transform.localToWorldMatrix;
			
			// Compute transformed center
			var extentsX = (maxX - minX) * 0.5f;
			// Each world extent is the sum of absolute matrix entries times the local
			// half-extents, which bounds all 8 corners. Example: a 45° turn about Z on
			// half-extents (1,1,1) gives an X extent of 0.707 + 0.707 ≈ 1.414.
			var extentsY = (maxY - minY) * 0.5f;
			var extentsZ = (maxZ - minZ) * 0.5f;
			
			// Transform extents taking worst-case sign pattern
			var worldExtentsX = Mathf.Abs(m.m00) * extentsX + Mathf.Abs(m.m01) * extentsY + Mathf.Abs(m.m02) * extentsZ;
			var worldExtentsY = Mathf.Abs(m.m10) * extentsX + Mathf.Abs(m.m11) * extentsY + Mathf.Abs(m.m12) * extentsZ;
			var worldExtentsZ = Mathf.Abs(m.m20) * extentsX + Mathf.Abs(m.m21) * extentsY + Mathf.Abs(m.m22) * extentsZ;
			
			// Transform center
			var centerX = (minX + maxX) * 0.5f;
			var centerY = (minY + maxY) * 0.5f;
			var centerZ = (minZ + maxZ) * 0.5f;
			// The centre is transformed as a point, including the translation column. The extents
			// ignore translation.
			var worldCenterX = m.m00 * centerX + m.m01 * centerY + m.m02 * centerZ + m.m03;
			var worldCenterY = m.m10 * centerX + m.m11 * centerY + m.m12 * centerZ + m.m13;
			var worldCenterZ = m.m20 * centerX + m.m21 * centerY + m.m22 * centerZ + m.m23;
			
			// Bounds takes a full size, so the half-extents are doubled.
			return new UnityEngine.Bounds(new UnityEngine.Vector3(worldCenterX, worldCenterY, worldCenterZ), new UnityEngine.Vector3(worldExtentsX * 2f, worldExtentsY * 2f, worldExtentsZ * 2f));
		}
	}
}
