using System;
using System.Collections.Generic;
using Valsafen;

namespace App.Materials
{
	/// <summary>
	/// Caches the bounding boxes of partitions and builds bounding box meshes for them
	/// </summary>
	internal class PartitionBoundsCache
	{
		/// <summary>
		/// Whether bounding boxes should be used instead of building meshes
		/// </summary>
		private readonly bool _useBboxOnlyPartitions;

		/// <summary>
		/// The padding to apply to bounding boxes
		/// </summary>
		private readonly float _bboxOnlyPartitionPadding;

		/// <summary>
		/// The distance up to which the bounding boxes of a partition are used
		/// </summary>
		private readonly float _leafDistanceThreshold;

		public bool UsesBboxOnlyPartitions => _useBboxOnlyPartitions;

		public float BboxOnlyPartitionPadding => _bboxOnlyPartitionPadding;

		public float LeafDistanceThreshold => _leafDistanceThreshold;

		/// <summary>
		/// Cache of merged bounding boxes per partition
		/// </summary>
		private readonly Dictionary<string, BoundingBox[]> _partitionBoundingBoxCache = new Dictionary<string,BoundingBox[]>();
	
		public PartitionBoundsCache(StreamControllerImplementation.BoundingBoxOnlyConfig config)
		{
			_useBboxOnlyPartitions = config.useBboxOnlyPartitions;
			_bboxOnlyPartitionPadding = config.bboxOnlyPartitionPadding;
			_leafDistanceThreshold = config.leafDistanceThreshold;
		}
		
		/// <summary>
		/// Whether the node is represented by its bounding box only
		/// </summary>
		public bool IsBoundingBoxOnly(StreamNode node)
		{
			return node?.IsBoundingBoxOnly() ?? false;
		}

		/// <summary>
		/// Checks whether the node is close enough to be represented by bounding boxes only
		/// </summary>
		public bool ShouldUseBboxOnly(StreamNode node)
		{
			if (!_useBboxOnlyPartitions)
				return false;

			if (node == null)
				return false;

			// Skinned or animated nodes never take the bounding-box-only path.
			if (node.HasSkinOrAnimation())
				return false;
			
			// The threshold is inclusive: a node exactly at the leaf distance qualifies.
			return node.GetDistance() <= _leafDistanceThreshold;
		}

		/// <summary>
		/// Gets the bounding boxes for a partition node, caching results for performance
		/// </summary>
		public BoundingBox[] GetCachedBoundingBoxes(StreamNode partitionNode)
		{
			// A null node gets an empty array that is not cached.
			if (partitionNode == null)
				return Array.Empty<BoundingBox>();

			// Check cache first
			if (_partitionBoundingBoxCache.TryGetValue(partitionNode.Name, out var cachedBoxes))
				return cachedBoxes;

			// Collect bounding boxes from the bounding-box-only nodes under this partition
			var collector = BoundingBoxCollector.Create(64);
			// The array is taken inside the try, so it exists before the finally disposes the
			// collector. The collector is disposed even if the walk throws.
			try
			{
				CollectLeafBoundingBoxes(partitionNode, ref collector);
				
				// Cache the result
				var result = collector.ToArray();
				// Keys are node names, so nodes sharing a name share one entry. An empty result is
				// cached too, so a partition with no bounding-box-only descendants is not walked
				// again until invalidated. Callers get the cached array itself and must not modify
				// it.
				_partitionBoundingBoxCache[partitionNode.Name] = result;
				return result;
			}
			finally
			{
				collector.Dispose();
			}
		}

		/// <summary>
		/// Invalidates cache when partition structure changes (call when tree is modified)
		/// </summary>
		public void Invalidate(StreamNode node)
		{
			if (node != null)
			{
				// Only this node's entry is removed; ancestors whose cached arrays include this
				// node's boxes keep them until they are removed too or ClearCache runs.
				_partitionBoundingBoxCache.Remove(node.Name);
			}
		}

		/// <summary>
		/// Clears all partition caches (call when significant tree changes occur)
		/// </summary>
		public void ClearCache()
		{
			_partitionBoundingBoxCache.Clear();
		}

		/// <summary>
		/// Builds a mesh of bounding boxes for the given node
		/// </summary>
		public UnityEngine.Mesh BuildPartitionMesh(StreamNode node, bool useChildPartitions = true)
		{
			// Returns null when the feature is off, so callers must handle a missing mesh.
			if (!_useBboxOnlyPartitions || node == null)
				return null;

			// Use cached bounding boxes from child nodes
			var childBoxes = useChildPartitions ? GetCachedBoundingBoxes(node) : Array.Empty<BoundingBox>();
			
			// Build bbox list with padding
			var paddedBoxes = new List<BoundingBox>(childBoxes.Length + 1);
			// The capacity leaves one slot for the node's own box, which is always appended last,
			// so the list is never empty even when child partitions are skipped.
			foreach (var bbox in childBoxes)
			{
				paddedBoxes.Add(AddPaddingToBbox(bbox, _bboxOnlyPartitionPadding));
			}

			// Add padded version of node's own bounding box
			paddedBoxes.Add(AddPaddingToBbox(node.GetLocalBox(), _bboxOnlyPartitionPadding));

			// Build merged mesh from all bboxes (BuildMergedBoundingBoxMesh handles size inflation if >1M vertices)
			return BoundingBoxMeshBuilder.BuildMergedBoundingBoxMesh(paddedBoxes);
		}

		/// <summary>
		/// Checks whether a viewer point is inside any bounding box of a partition
		/// </summary>
		public bool ContainsPointInBounds(StreamNode node, UnityEngine.Vector3 viewerPoint)
		{
			if (!_useBboxOnlyPartitions || node == null)
				return false;
		
			// Check against node's own bounding box
			var nodeBbox = node.GetLocalBox();
			// The node's own box is tested unpadded here, unlike in BuildPartitionMesh.
			if (nodeBbox.Contains(viewerPoint))
				return true;
		
			// Check against child bounding boxes if the node is close enough
			if (node.GetDistance() <= _leafDistanceThreshold)
			{
				// Child boxes are consulted only within the leaf distance threshold, and this call
				// may fill the cache as a side effect.
				var childBoxes = GetCachedBoundingBoxes(node);
				foreach (var bbox in childBoxes)
				{
					if (bbox.Contains(viewerPoint))
						return true;
				}
			}
		
			return false;
		}
		
		/// <summary>
		/// Gets the minimum distance from viewer to partition (either bbox or mesh)
		/// </summary>
		public double GetDistanceToPoint(StreamNode node, UnityEngine.Vector3 viewerPoint, bool squaredDist)
		{
			// With the feature off, the node's own distance is returned; a null node gives
			// double.MaxValue.
			if (!_useBboxOnlyPartitions || node == null)
				return node?.GetDistanceWithOffset(squaredDist, true, 0d) ?? double.MaxValue;
		
			// If viewer is inside bbox, distance is 0
			if (ContainsPointInBounds(node, viewerPoint))
				return 0.0;
		
			// Use bbox distances if available and close enough
			if (node.GetDistance() <= _leafDistanceThreshold)
			{
				var childBoxes = GetCachedBoundingBoxes(node);
				if (childBoxes.Length > 0)
				{
					double minDistance = double.MaxValue;
					foreach (var bbox in childBoxes)
					{
						double distance = bbox.Distance(viewerPoint);
						// Each child distance is squared here when requested, so the minimum is in
						// the units the caller asked for.
						minDistance = Math.Min(minDistance, squaredDist ? distance * distance : distance);
					}
					return minDistance;
				}
			}
		
			// Fall back to original method
			var fallbackDistance = node.GetDistanceWithOffset(squaredDist, true, 0d);
			return squaredDist ? fallbackDistance * fallbackDistance : fallbackDistance;
		}

		/// <summary>
		/// Recursively collect bounding boxes from all bounding-box-only nodes under a node
		/// </summary>
		private void CollectLeafBoundingBoxes(StreamNode node, ref BoundingBoxCollector collector)
		{
			if (node == null)
				return;

			// Add the bounding boxes of children that are represented by their bounding box only
			if (node.GetBoundingBoxOnlyChildren() != null)
			{
				foreach (var child in node.GetBoundingBoxOnlyChildren())
				{
					// Children are filtered again by IsBoundingBoxOnly, so only those currently
					// flagged contribute.
					if (child.IsBoundingBoxOnly())
					{
						collector.Add(child.GetLocalBox());
					}
				}
			}

			// Recursively check render children
			if (node.RenderChildren != null)
			{
				foreach (var child in node.RenderChildren)
				{
					// Recursion follows RenderChildren, so the cached boxes cover the whole
					// subtree and recursion depth equals tree depth.
					CollectLeafBoundingBoxes(child, ref collector);
				}
			}
		}

		/// <summary>
		/// Add padding to a bounding box in all directions
		/// </summary>
		private BoundingBox AddPaddingToBbox(BoundingBox original, float padding)
		{
			// Each side moves outward by the padding; padding 0.5 turns a box from (0,0,0) to
			// (1,1,1) into one from (-0.5,-0.5,-0.5) to (1.5,1.5,1.5).
			return new BoundingBox(
				original.minX - padding,
				original.minY - padding, 
				original.minZ - padding,
				original.maxX + padding,
				original.maxY + padding,
				original.maxZ + padding
			);
		}
	}
}
