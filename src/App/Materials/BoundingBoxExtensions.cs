using System.Runtime.CompilerServices;
using Valsafen;

namespace App.Materials
{
	/// <summary>
	/// Provides efficient methods to extract all bounding boxes from a <see cref="StreamNode"/> tree hierarchy. The result may include several bounding boxes
	/// that overlap (the same region of space is in multiple bounding boxes), so you might need to address that depending on your use case.
	/// <para>Handles all cases:</para>
	/// <list type="bullet">
	/// <item>Adds nothing if node is null</item>
	/// <item>Adds the node's bbox if the node has no child nodes</item>
	/// <item>If the node has child nodes, recursively descends the render children and the bounding-box-only children
	/// to accumulate bounding boxes from all child nodes - thereby returning the bboxes of the leaf nodes</item>
	/// </list>
	/// </summary>
	internal static class BoundingBoxExtensions
	{
		/// <summary>
		/// Recursively collects all bounding boxes from a node and its descendants using Collector pattern with zero allocation
		/// </summary>
		internal static void CollectBoxes(this StreamNode node, ref BoundingBoxCollector collector)
		{
			if (node == null)
				return;

			AccumulateBoundingBoxes(node, ref collector);
		}

		/// <summary>
		/// Internal method that recursively accumulates bounding boxes
		/// </summary>
		private static void AccumulateBoundingBoxes(StreamNode node, ref BoundingBoxCollector collector)
		{
			// Nodes without children are leaves - add their bounding box
			if (!node.HasChildNodes())
			{
				// Only leaves add a box, so an inner node's own box never reaches the collector.
				collector.Add(node.GetLocalBox());
				return;
			}

			// Recurse into render children
			if (node.RenderChildren != null)
			{
				// Render children are walked before bounding-box-only children, so their leaf
				// boxes reach the collector first.
				foreach (var child in node.RenderChildren)
				{
					AccumulateBoundingBoxes(child, ref collector);
				}
			}

			// Recurse into bounding-box-only children
			var boundingBoxOnlyChildren = node.GetBoundingBoxOnlyChildren();
			if (boundingBoxOnlyChildren != null)
			{
				foreach (var child in boundingBoxOnlyChildren)
				{
					AccumulateBoundingBoxes(child, ref collector);
				}
			}
		}

		/// <summary>
		/// Squared distance from <paramref name="point"/> to the nearest leaf box of the node (0 inside one), double.MaxValue when it has none
		/// </summary>
		internal static double GetSquaredDistanceToNearestLeaf(this StreamNode node, UnityEngine.Vector3 point)
		{
			var nearest = double.MaxValue;
			foreach (var box in node.GetBoundingBoxes())
			{
				// Per axis, the gap outside [min, max] or 0 within it; e.g. with min 2 and max 5,
				// x = 7 gives 2 and x = 3 gives 0.
				double dx = System.Math.Max(System.Math.Max(box.minX - point.x, point.x - box.maxX), 0f);
				double dy = System.Math.Max(System.Math.Max(box.minY - point.y, point.y - box.maxY), 0f);
				double dz = System.Math.Max(System.Math.Max(box.minZ - point.z, point.z - box.maxZ), 0f);
				// Squared lengths avoid a square root and still pick the same nearest box.
				nearest = System.Math.Min(nearest, dx * dx + dy * dy + dz * dz);
			}

			return nearest;
		}
	}
}
