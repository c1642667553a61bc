using System.Collections.Generic;
using UnityEngine;
using Valsafen;

namespace App.Materials
{
    /// <summary>
    /// Turns the difference between what is rendered now and the planned tree into load steps.
    /// </summary>
    internal static class Budget
    {
        /// <summary>
        /// One load step: load <see cref="ToLoad"/>, then destroy <see cref="ToDestroy"/>.
        /// </summary>
        public struct BudgetQueuePair
        {
            public List<NodeSnapshot> ToLoad;
            public List<NodeSnapshot> ToDestroy;
            /// <summary>Change of the triangle count.</summary>
            public int TriangleDelta;
            /// <summary>Bytes to fetch.</summary>
            public long SizeInBytes;
        }

        /// <summary>
        /// Adds, in distance order, a pair for each place where <paramref name="current"/> and <paramref name="target"/> differ:
        /// a node at another LOD, a rendered node split into its children, or rendered children merged into their parent.
        /// </summary>
        public static void AddPairs(SearchState current, SearchState target, List<BudgetQueuePair> queue, bool hiddenEnabled,
            HiddenNodeSettings settings, Plane[] frustumPlanes, Vector3? viewPoint)
        {
            // Hidden flags are refreshed before comparing, because Compare refines nothing under
            // an overridden node.
            if (hiddenEnabled) UpdateHidden(current, settings, frustumPlanes, viewPoint);
            Compare(current, target, queue);
        }

        private static void UpdateHidden(SearchState state, HiddenNodeSettings settings, Plane[] frustumPlanes, Vector3? viewPoint)
        {
            // A node with Lod >= 0 is rendered, so it is tested itself and its children are not
            // visited.
            if (state.Lod >= 0)
            {
                var node = state.Node;
                // Cleared first so that a node hidden earlier is shown again once it tests
                // visible.
                if (node.IsOverridden()) node.SetOverridden(false);
                var visible = node.TestHiddenNode(settings, frustumPlanes, viewPoint);
                if (!visible) node.SetOverridden(true);
                node.SetRendererEnabled(visible);
                return;
            }

            if (state.Children == null) return;
            foreach (var child in state.Children)
                UpdateHidden(child, settings, frustumPlanes, viewPoint);
        }

        private static void Compare(SearchState current, SearchState target, List<BudgetQueuePair> queue)
        {
            var node = target.Node;
            var split = target.Children != null && target.Children.Count > 0;

            if (current.Lod >= 0)
            {
                // nothing is refined under a hidden or fully occluded node
                var refines = split || target.Lod >= 0 && target.Lod < current.Lod;
                // A split or a lower Lod counts as refining; moves to a higher Lod are still
                // queued.
                if (refines && node.IsOverridden()) return;
                if (refines && node.GetVisibility() <= 0) return;
                // The same Lod with no split adds no pair.
                if (split || target.Lod >= 0 && target.Lod != current.Lod)
                    Add(queue, Collect(target, true), Collect(current, false));
                return;
            }

            if (split)
            {
                for (var i = 0; i < target.Children.Count; i++)
                {
                    var child = target.Children[i];
                    // The current child is reused only at the same index with the same node;
                    // otherwise a state holding only the node is compared in its place.
                    var currentChild = current.Children != null && i < current.Children.Count && current.Children[i].Node == child.Node
                        ? current.Children[i]
                        : new SearchState { Node = child.Node };
                    Compare(currentChild, child, queue);
                }

                return;
            }

            // The plan renders this node where current renders its descendants or nothing, so they
            // are destroyed as this node loads.
            if (target.Lod >= 0)
                Add(queue, Collect(target, true), Collect(current, false));
        }

        // the nodes a tree renders: a planned node is rendered when it is not split
        private static List<NodeSnapshot> Collect(SearchState state, bool planned, List<NodeSnapshot> result = null)
        {
            result ??= new List<NodeSnapshot>();
            var split = state.Children != null && state.Children.Count > 0;
            // In the current tree a node with Lod >= 0 counts as rendered even with children; in
            // the plan only when it is not split.
            if (state.Lod >= 0 && !(planned && split))
            {
                result.Add(new NodeSnapshot(state.Node, state.Lod));
                return result;
            }

            if (state.Children != null)
            {
                foreach (var child in state.Children)
                    Collect(child, planned, result);
            }

            return result;
        }

        private static void Add(List<BudgetQueuePair> queue, List<NodeSnapshot> toLoad, List<NodeSnapshot> toDestroy)
        {
            var pair = new BudgetQueuePair { ToLoad = toLoad, ToDestroy = toDestroy };
            foreach (var item in toLoad)
            {
                // Loads add triangles and destroys subtract them; only loads add bytes, since
                // destroying fetches nothing.
                pair.TriangleDelta += item.node.GetGeometryWeight(item.lod);
                pair.SizeInBytes += item.node.GetGeometrySize(item.lod);
            }

            foreach (var item in toDestroy)
                pair.TriangleDelta -= item.node.GetGeometryWeight(item.lod);

            var distance = GetDistance(pair);
            // Keeps the queue sorted by distance; the scan stops at the first pair not farther, so
            // equal distances stay in arrival order.
            var index = queue.Count;
            while (index > 0 && GetDistance(queue[index - 1]) > distance) index--;
            queue.Insert(index, pair);
        }

        private static double GetDistance(BudgetQueuePair pair)
        {
            // A pair that loads nothing gets double.MaxValue and sorts last.
            var distance = double.MaxValue;
            foreach (var item in pair.ToLoad)
            {
                if (item.node.GetDistance() < distance) distance = item.node.GetDistance();
            }

            return distance;
        }

        /// <summary>
        /// The pair to process now: over budget, the one that removes the most triangles (a root's first level
        /// first when <see cref="HiddenNodeSettings.allowHighPriorityBudgetOverride"/>); else the nearest that adds
        /// detail, or the nearest other one. Null when there is nothing to do.
        /// </summary>
        public static BudgetQueuePair? SelectPair(List<BudgetQueuePair> queue, bool exceedsBudget, HiddenNodeSettings settings)
        {
            if (queue.Count == 0) return null;

            if (!exceedsBudget)
            {
                foreach (var pair in queue)
                {
                    // The queue is sorted by distance, so the first pair that adds triangles is
                    // the nearest one that adds detail.
                    if (pair.TriangleDelta > 0) return pair;
                }

                return queue[0];
            }

            if (settings != null && settings.allowHighPriorityBudgetOverride)
            {
                foreach (var pair in queue)
                {
                    // Only pure loads touching depth 0 or 1 qualify, and they are taken ahead of
                    // any pair that removes triangles.
                    if (pair.ToDestroy.Count == 0 && pair.ToLoad.Exists(item => item.node.Depth <= 1)) return pair;
                }
            }

            BudgetQueuePair? best = null;
            foreach (var pair in queue)
            {
                // Strictly less keeps the nearest of equal pairs; null when no pair lowers the
                // triangle count.
                if (pair.TriangleDelta < 0 && (best == null || pair.TriangleDelta < best.Value.TriangleDelta)) best = pair;
            }

            return best;
        }
    }
}
