/*
 * Chooses which level of detail each stream node and its render children should show under a
 * triangle budget, and builds the resulting tree of SearchState entries. FindPaths is a greedy
 * search: every candidate waits in a min-priority queue keyed by EvaluateCost. Each pop either
 * steps the node to its next lower LOD index that has geometry or replaces it with its children,
 * and a running triangle count is adjusted until the budget is reached. FindStartLod and
 * FindNextLod pick which LODs have geometry, and PushChildren passes through nodes that cannot be
 * queued. BuildPath instead expands a fixed depth, and BuildTree and FillTree walk the whole tree
 * and only total its triangles.
 */
using System;
using System.Collections.Generic;
using Valsafen;
using UnityEngine;

namespace App.Materials
{
    internal static class PathCalculator
    {
        /// <summary>
        /// Grace period for nodes whose override frame is recent; PushChildren converts it to
        /// frames at 60 per second, so 3 seconds is 180 frames.
        /// </summary>
        private const float HiddenNodeGraceSeconds = 3f;
        /// <summary>
        /// Quality factor used when a model's QualityPriority is exactly zero, so the cost never
        /// divides by zero.
        /// </summary>
        private const double MinQualityFactor = 0.01;
        /// <summary>
        /// Numerator of the quality factor: priority 4 gives 2 / 4 = 0.5, halving the cost, so
        /// higher-priority nodes are popped and refined sooner.
        /// </summary>
        private const double QualityScale = 2d;

        /// <summary>
        /// Screen area ratio above which FindPaths drops the quality cutoff and spends the whole
        /// triangle budget.
        /// </summary>
        private static float fullDetailThreshold = 1f;

        /// <summary>
        /// Recursively adds every render child down to depth levels below state, with no cost or
        /// budget check. The requested lod is clamped to each child's last geometry index: lod 3 on
        /// a child with 2 geometries gives 1, and a child with none gets -1.
        /// </summary>
        private static void ExpandPath(SearchState state, int depth, int lod)
        {
            if (depth <= 0)
                return;

            foreach (var child in state.Node.RenderChildren)
            {
                ExpandPath(state.AddChild(child, Math.Min(lod, child.GeometryCount - 1)), depth - 1, lod);
            }
        }

        /// <summary>
        /// Builds one fixed-depth path per input node, in input order.
        /// </summary>
        public static List<SearchState> BuildPaths(List<StreamNode> nodes, int depth, int lod)
        {
            var result = new List<SearchState>();
            foreach (var node in nodes)
            {
                result.Add(BuildPath(node, depth, lod));
            }

            return result;
        }

        public static SearchState BuildPath(StreamNode node, int depth, int lod)
        {
            var state = new SearchState { Node = node };
            ExpandPath(state, depth, lod);
            return state;
        }

        /// <summary>
        /// Cost per unit of surface area of showing node at lod, scaled by quality and by distance
        /// raised to an exponent; lower costs are popped first. Example: weight 1000, area 10 and
        /// priority 4 give 100 * 0.5 = 50, and distance 3 with exponent 2 gives 50 * 9 = 450.
        /// </summary>
        public static double EvaluateCost(StreamNode node, int lod, SearchOptions options)
        {
            double cost = node.GetGeometryWeight(lod) / node.SurfaceArea;
            double qualityFactor = node.Model.QualityPriority == 0d ? MinQualityFactor : QualityScale / node.Model.QualityPriority;
            cost *= qualityFactor;

            // Roots are exempt from the hidden check when AlwaysCountRoots is set.
            bool isAlwaysCountedRoot = node.Parent == null && options.AlwaysCountRoots;
            // double.MaxValue becomes infinity when callers cast it to float, which fails their
            // cost < float.MaxValue test and keeps the node out of the queue.
            if (node.HasRenderObject() && !node.IsRenderable() && !isAlwaysCountedRoot)
                return double.MaxValue;

            double distance = node.GetDistanceWithOffset(true, true, 0d);
            double exponent;
            // Closer than CloseUpDistance, the close-up exponent replaces the normal one; a
            // CloseUpDistance of zero or less turns this off.
            if (options.CloseUpDistance > 0d && distance < options.CloseUpDistance)
                exponent = options.CloseUpDistanceFactor;
            else
                exponent = options.DistanceFactor;

            distance = Math.Pow(distance, exponent);
            return cost * distance;
        }

        /// <summary>
        /// Steps below lod to the nearest LOD with positive geometry weight, skipping empty ones:
        /// from lod 3, with weight 0 at 2 and 800 at 1, it returns 1. It returns -1 when none is
        /// left, which tells FindPaths to expand the children instead.
        /// </summary>
        private static int FindNextLod(StreamNode node, int lod)
        {
            int next = lod - 1;
            if (next < -1)
                next = -1;

            while (next >= 0)
            {
                if (node.GetGeometryWeight(next) > 0)
                    break;
                next--;
            }

            return next;
        }

        private static int FindStartLod(StreamNode node)
        {
            // A root with no LODs and no current LOD still gets LOD 0 so that it is queued; a
            // skinned or animated one gets -1 and is passed through to its children.
            int lod = node.GetMaxLod();
            if (lod == -1 && node.Parent == null && node.GetLod() == -1)
                return node.HasSkinOrAnimation() ? -1 : 0;

            // Otherwise walks down from the highest LOD to the first with positive weight; -1
            // means no LOD has geometry.
            while (lod >= 0)
            {
                if (node.GetGeometryWeight(lod) > 0)
                    break;
                lod--;
            }

            return lod;
        }

        /// <summary>
        /// Queues the render children of node under state, and for a child that cannot be queued
        /// itself, queues that child's own children in its place. minDistance and triangleCount are
        /// shared with FindPaths through ref, so each queued child adds its starting weight to the
        /// running total.
        /// </summary>
        private static void PushChildren(PriorityQueue<SearchState> queue, SearchState state, StreamNode node,
            SearchOptions options, ref double minDistance, ref int triangleCount)
        {
            foreach (var child in node.RenderChildren)
            {
                if (options.HiddenSettings != null && options.HiddenSettings.IsEnabled)
                {
                    if (child.HasRenderObject())
                    {
                        int graceFrames = Mathf.CeilToInt(HiddenNodeGraceSeconds * 60f);
                        bool recentlyOverridden = child.GetOverrideFrame() != -1 &&
                                                  Time.frameCount - child.GetOverrideFrame() < graceFrames;
                        // A non-renderable child overridden within the grace period stays in the
                        // tree as a -1 placeholder, and its own children are queued instead.
                        if (!child.IsRenderable() & recentlyOverridden)
                        {
                            var hiddenState = state.AddChild(child, -1);
                            PushChildren(queue, hiddenState, child, options, ref minDistance, ref triangleCount);
                            continue;
                        }
                    }

                    // A child with no render object that lies outside the frustum is likewise
                    // passed through to its children.
                    if (!child.HasRenderObject() && !child.IsInFrustum())
                    {
                        var outsideState = state.AddChild(child, -1);
                        PushChildren(queue, outsideState, child, options, ref minDistance, ref triangleCount);
                        continue;
                    }
                }

                int lod = FindStartLod(child);
                if (lod >= 0)
                {
                    // The nearest distance is recorded before the cost check, so even a child kept
                    // out of the queue can put FindPaths into close-up mode.
                    double distance = child.GetDistanceWithOffset(options.DistanceToCentre, false, 0d);
                    if (distance < minDistance)
                        minDistance = distance;

                    var childState = state.AddChild(child, lod);
                    float cost = (float)EvaluateCost(child, lod, options);
                    // A child with infinite cost stays in the tree at its start LOD but is neither
                    // queued nor counted.
                    if (cost < float.MaxValue)
                    {
                        queue.Push(childState, cost);
                        triangleCount += child.GetGeometryWeight(lod);
                    }
                }
                else
                {
                    // No LOD has geometry, so the child gets a null LOD and its children are
                    // queued in its place.
                    var childState = state.AddChild(child, null);
                    PushChildren(queue, childState, child, options, ref minDistance, ref triangleCount);
                }
            }
        }

        /// <summary>
        /// Returns one root state per input node. The queue only holds states that can still be
        /// refined, while the trees under the roots grow in place through AddChild.
        /// </summary>
        public static List<SearchState> FindPaths(List<StreamNode> nodes, float screenAreaRatio, SearchOptions options)
        {
            var roots = new List<SearchState>();
            var queue = new PriorityQueue<SearchState>(64);
            int triangleCount = 0;
            double minDistance = double.MaxValue;
            double cutoff;

            foreach (var node in nodes)
            {
                var state = new SearchState();
                state.Node = node;
                roots.Add(state);

                int lod = FindStartLod(node);
                if (lod >= 0)
                {
                    state.Lod = lod;
                    double distance = node.GetDistanceWithOffset(options.DistanceToCentre, false, 0d);
                    if (distance < minDistance)
                        minDistance = distance;

                    float cost;
                    // A root with no current LOD gets a tiny or capped cost so it is refined
                    // early: 0.0001 when roots always count, otherwise at most 0.1.
                    if (node.GetLod() == -1)
                    {
                        if (options.AlwaysCountRoots)
                            cost = 0.0001f;
                        else
                            cost = (float)Math.Min(0.1f, EvaluateCost(node, lod, options));
                    }
                    else
                    {
                        cost = (float)EvaluateCost(node, lod, options);
                    }

                    queue.Push(state, cost);
                    triangleCount += node.GetGeometryWeight(lod);
                }
                else
                {
                    PushChildren(queue, state, node, options, ref minDistance, ref triangleCount);
                }
            }

            // A cutoff of 0 disables the quality limit when the screen area ratio is above the
            // threshold or the nearest node is closer than CloseUpDistance; otherwise states
            // scoring at or above MaximumQuality are dropped.
            cutoff = screenAreaRatio > fullDetailThreshold ? 0d : minDistance < options.CloseUpDistance ? 0d : options.MaximumQuality;

            // Stops once the running count reaches the budget, and one step can go past it: at
            // 9500, a change from 500 to 2000 triangles gives 11000 against a budget of 10000.
            while (queue.Count > 0 && triangleCount < options.TriangleBudget)
            {
                float score = queue.PeekMinScore();
                var state = queue.PopMin();
                // A state over the cutoff is popped and not pushed back, so it stays at its
                // current LOD.
                if (cutoff > 0d && score >= cutoff)
                    continue;

                bool isAlwaysCountedRoot = state.Node.Parent == null && options.AlwaysCountRoots;
                // When RemoveHiddenNodeMesh is set, hidden meshes are logged and left at their
                // current LOD.
                if (options.RemoveHiddenNodeMesh && state.Node.HasRenderObject() && !state.Node.IsRenderable() && !isAlwaysCountedRoot)
                {
                    Debug.Log(state.Node.Name + ErrorMessages.Messages.BlockedNotRenderable());
                }
                else
                {
                    int nextLod = FindNextLod(state.Node, state.Lod);
                    if (nextLod != -1)
                    {
                        // Only the difference in weight is added, because the old LOD's triangles
                        // were counted when it was queued.
                        int currentWeight = state.Node.GetGeometryWeight(state.Lod);
                        int delta = state.Node.GetGeometryWeight(nextLod) - currentWeight;
                        triangleCount += delta;
                        state.Lod = nextLod;
                        float cost = (float)EvaluateCost(state.Node, state.Lod, options);
                        // Pushed back under its new cost, so it competes again for the rest of the
                        // budget.
                        queue.Push(state, cost);
                    }
                    else if (state.Node.RenderChildren.Count > 0)
                    {
                        // With no lower LOD left, the node's own weight is swapped for the total
                        // of its queued children.
                        int parentWeight = state.Node.GetGeometryWeight(state.Lod);
                        int childWeight = 0;
                        foreach (var child in state.Node.RenderChildren)
                        {
                            int childLod = FindStartLod(child);
                            var childState = state.AddChild(child, childLod);
                            float cost = (float)EvaluateCost(child, childLod, options);
                            // Children with infinite cost are added to the tree but not counted or
                            // queued.
                            if (cost < float.MaxValue)
                            {
                                childWeight += child.GetGeometryWeight(childLod);
                                queue.Push(childState, cost);
                            }
                        }

                        triangleCount += childWeight - parentWeight;
                    }
                }
            }

            return roots;
        }

        /// <summary>
        /// Builds the full tree under node at each node's current LOD and returns it with its
        /// triangle total, with no budget applied.
        /// </summary>
        internal static (SearchState, int) BuildTree(StreamNode node, bool requireRenderable = false, bool countRoots = true)
        {
            var state = new SearchState();
            state.Node = node;
            int triangleCount = 0;
            FillTree(node, state, ref triangleCount, requireRenderable, countRoots);
            return (state, triangleCount);
        }

        public static void FillTree(StreamNode node, SearchState state, ref int triangleCount, bool requireRenderable, bool countRoots = true)
        {
            bool isRoot = node.Parent == null;
            // A container is a root with no geometry and no current LOD, so its content lives only
            // in its children.
            bool isContainer = isRoot && node.GeometryCount == 0 && node.GetLod() == -1;

            if (isContainer)
            {
                // When roots are not counted, a non-renderable container is kept as an empty leaf
                // with LOD -1.
                if (!countRoots && !node.IsRenderable())
                {
                    state.Lod = -1;
                    state.Children = new List<SearchState>();
                    return;
                }

                state.Lod = node.GetLod();
                state.Children = new List<SearchState>(node.RenderChildren.Count);
                int childTriangleCount = 0;
                bool hasContent = false;
                foreach (var child in node.RenderChildren)
                {
                    if (child.GeometryCount > 0 || child.GetLod() >= 0 || child.HasRenderObject())
                    {
                        hasContent = true;
                        break;
                    }
                }

                if (hasContent || node.RenderChildren.Count > 0)
                {
                    foreach (var child in node.RenderChildren)
                    {
                        var childState = state.AddChild(child, null);
                        // Children add to their own total, with countRoots false, so the container
                        // can tell whether they held any triangles.
                        FillTree(child, childState, ref childTriangleCount, requireRenderable, false);
                    }
                }

                if (childTriangleCount > 0)
                {
                    triangleCount += childTriangleCount;
                    return;
                }

                // With no child triangles counted, a counted container gets an estimate instead:
                // more than 10 children gives 5000, 1 to 10 gives the larger of 1000 and 500 per
                // child (4 children give 2000), and none gives 100.
                if (countRoots)
                {
                    int childCount = node.RenderChildren.Count;
                    if (childCount > 10)
                    {
                        triangleCount += 5000;
                        return;
                    }

                    if (childCount > 0)
                    {
                        triangleCount += Math.Max(1000, childCount * 500);
                        return;
                    }

                    triangleCount += 100;
                }

                return;
            }

            // A counted root that must be renderable but isn't still adds its own weight when
            // positive; its subtree is then filled without the renderable requirement.
            if (isRoot & countRoots & requireRenderable && !node.IsRenderable() && !isContainer)
            {
                state.Lod = node.GetLod();
                int weight = node.GetGeometryWeight(node.GetLod());
                if (weight > 0)
                    triangleCount += weight;

                state.Children = new List<SearchState>(node.RenderChildren.Count);
                foreach (var child in node.RenderChildren)
                {
                    var childState = state.AddChild(child, null);
                    FillTree(child, childState, ref triangleCount, false, false);
                }

                return;
            }

            // A node with a render object is a leaf at its current LOD; a node without one only
            // holds its children.
            if (node.HasRenderObject())
            {
                state.Lod = node.GetLod();
                bool counts;
                // With requireRenderable set, only renderable nodes or counted roots add their
                // weight.
                if (!requireRenderable)
                    counts = true;
                else
                    counts = node.IsRenderable() || isRoot & countRoots;

                if (counts)
                    triangleCount += node.GetGeometryWeight(node.GetLod());
            }
            else
            {
                state.Children = new List<SearchState>(node.RenderChildren.Count);
                foreach (var child in node.RenderChildren)
                {
                    var childState = state.AddChild(child, null);
                    FillTree(child, childState, ref triangleCount, requireRenderable, countRoots);
                }
            }
        }

        public struct SearchOptions
        {
            /// <summary>
            /// FindPaths stops refining once the triangle count reaches this value.
            /// </summary>
            public int TriangleBudget;
            /// <summary>
            /// Exponent applied to distance in EvaluateCost outside the close-up range.
            /// </summary>
            public double DistanceFactor;
            /// <summary>
            /// Score at or above which FindPaths discards a popped state while the cutoff is
            /// active.
            /// </summary>
            public double MaximumQuality;
            public bool DistanceToCentre;
            public double CloseUpDistance;
            public double CloseUpDistanceFactor;
            public HiddenNodeSettings HiddenSettings;
            public bool RemoveHiddenNodeMesh;
            public bool AlwaysCountRoots;
            public Plane[] FrustumPlanes;
            public Vector3? CameraPosition;
            public Vector3? ViewDirection;
            public Matrix4x4? WorldToCamera;
        }
    }
}
