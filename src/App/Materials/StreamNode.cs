/*
 * Builds and manages a tree of streamed model nodes, each holding per-LOD mesh instances and split
 * into rendered children and bounding-box-only children. Per-frame queries such as importance,
 * distances, viewer containment, frustum culling and the hidden test compute once per
 * Time.frameCount and cache their result in fields stamped with that frame; Invalidate clears
 * those stamps so the next query recomputes. Build turns a loaded ModelResource into a GameObject
 * with a skinned or plain mesh renderer, parented under the model's geometry transform or an
 * animation bone, and can add occlusion culling. DestroyRenderObject tears this down from the
 * leaves up and disposes the resource, while Retain and Release keep a count on the node and every
 * ancestor.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Threading;
using Valsafen;
using Unity.Jobs;
using UnityEngine;

namespace App.Materials
{
    internal class StreamNode
    {
        public readonly string Name;
        public readonly int Depth;
        public readonly int GeometryCount;
        /// <summary>
        /// Index into animationData.allBones that Build uses as the render object's parent; -1
        /// means the geometry transform is used, and the constructor forces -1 when there is no
        /// animation data.
        /// </summary>
        public readonly int GlbParentNode;
        /// <summary>
        /// Index into the animation data's bindposes, bones and rootBones arrays; the constructor
        /// reads bind poses only when it is at least 0, and Build uses a skinned renderer when it
        /// is not -1.
        /// </summary>
        public readonly int SkinIndex;
        public readonly double SurfaceArea;
        /// <summary>
        /// Square root of SurfaceArea, used as the numerator of importance in UpdatePriority.
        /// </summary>
        public readonly double SurfaceRadius;
        /// <summary>
        /// Set by Invalidate and cleared by the next UpdatePriority.
        /// </summary>
        private bool invalidated;
        /// <summary>
        /// Multicast delegate run by Invalidate; the add and remove methods swap it with
        /// CompareExchange, so concurrent callers do not lose each other's handlers.
        /// </summary>
        private Action? refreshHandlers;
        private bool overridden;
        public readonly ModelImplementation Model;
        public readonly StreamNode? Parent;
        public readonly IReadOnlyList<StreamNode> RenderChildren;
        /// <summary>
        /// Null rather than empty when the node has no bounding-box-only children.
        /// </summary>
        private List<StreamNode>? boundingBoxOnlyChildren;
        public readonly MaterialFlags Options;
        public GameObject? RenderObject;
        private bool rendererEnabled = true;
        private Renderer? cachedRenderer;
        /// <summary>
        /// Frame on which distance, distanceToCentre, surfaceDistance and importance were last
        /// computed; -1 forces a recompute on the next query.
        /// </summary>
        private int priorityFrame = -1;
        private double distance = double.MaxValue;
        private double importance;
        private bool hasSurfaceDistance;
        private double distanceToCentre = double.MaxValue;
        private double surfaceDistance = double.MaxValue;
        private int containsViewerFrame = -1;
        private bool hiddenTestResult = true;
        private bool containsViewer;
        public List<MeshInstance> Geometries;
        private int hiddenTestFrame = -1;
        /// <summary>
        /// Padding that produced hiddenTestResult; a cached result is reused only when both the
        /// frame and the padding match.
        /// </summary>
        private float hiddenTestPadding = 1f;
        private bool boundingBoxOnly;
        private int retainCount;
        private bool retained;
        private int invalidatedFrame = -1;
        private ModelResource? resource;
        private bool inFrustum = true;
        private int overrideFrame = -1;
        private int frustumTestFrame = -1;
        private List<BoundingBox>? boundingBoxes;
        /// <summary>
        /// Starts true so the first GetBoundingBoxes call collects; MarkBoundingBoxesDirty sets it
        /// again on this node and its ancestors.
        /// </summary>
        private bool boundingBoxesDirty = true;
        /// <summary>
        /// Holds its default until Build assigns it; it decides the near-distance threshold in
        /// UpdatePriority and IsNearPoint, and whether GetDistanceWithOffset may use the centre
        /// distance.
        /// </summary>
        private Valsafen.StreamControllerImplementation.BoundingBoxOnlyConfig boundingBoxOnlyConfig;
        /// <summary>
        /// Built by the constructor from the model node's box with X mirrored, and used with viewer
        /// positions from Model.GetViewerLocalPosition.
        /// </summary>
        private BoundingBox localBox;
        private BoundingBox worldBox;
        private Valsafen.StreamingOcclusionCullingObject? occlusionCulling;
        private AnimationData? animationData;
        /// <summary>
        /// -1 when no mesh is built; Build and ForceLod set it, and every failed Build exit and
        /// DestroyRenderObject set it back to -1.
        /// </summary>
        private int lod = -1;

        /// <summary>
        /// Adds a handler without a lock by retrying until no other thread changed the field
        /// between the read and the swap.
        /// </summary>
        public void AddRefreshHandler(Action handler)
        {
            Action? current = refreshHandlers;
            Action? previous;
            do
            {
                previous = current;
                var combined = (Action?) Delegate.Combine(previous, handler);
                // CompareExchange writes combined only if the field still holds previous and
                // returns what it found; a mismatch means another thread won, so the loop retries
                // with that newer value.
                current = Interlocked.CompareExchange(ref refreshHandlers, combined, previous);
            } while (current != previous);
        }

        /// <summary>
        /// Removes a handler with the same retry loop; Delegate.Remove leaves the list unchanged
        /// when the handler is not in it.
        /// </summary>
        public void RemoveRefreshHandler(Action handler)
        {
            Action? current = refreshHandlers;
            Action? previous;
            do
            {
                previous = current;
                var remaining = (Action?) Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange(ref refreshHandlers, remaining, previous);
            } while (current != previous);
        }

        /// <summary>
        /// Recomputes the priority values at most once per frame; GetDistance and
        /// GetDistanceToCentre share the same cache.
        /// </summary>
        public double GetImportance()
        {
            int frameCount = Time.frameCount;
            if (priorityFrame != frameCount)
                this.UpdatePriority();
            return importance;
        }

        public double GetDistance()
        {
            int frameCount = Time.frameCount;
            if (priorityFrame != frameCount)
                UpdatePriority();
            return distance;
        }

        public double GetDistanceToCentre()
        {
            int frameCount = Time.frameCount;
            if (priorityFrame != frameCount)
                this.UpdatePriority();
            return distanceToCentre;
        }

        /// <summary>
        /// Computes the viewer's distance to the local box and to its centre, and near the node
        /// also the surface distance through the nearest leaf, then derives importance; without a
        /// model or viewer camera all values fall back to ClearPriority.
        /// </summary>
        private void UpdatePriority()
        {
            if (invalidated)
            {
                this.priorityFrame = -1;
                this.invalidated = false;
            }

            this.priorityFrame = Time.frameCount;
            if (this.Model == null)
            {
                this.ClearPriority();
            }
            else
            {
                if (Model.ViewerCamera == null)
                {
                        this.ClearPriority();
                }   
                else
                {
                    
                    try
                    {
                        var position = Model.GetViewerLocalPosition();
                        distance = GetLocalBox().Distance(position);
                        distanceToCentre = GetLocalBox().DistanceToCentre(position);
                        hasSurfaceDistance = false;
                        surfaceDistance = double.MaxValue;

                        // The nearest-leaf search runs only inside this range: the configured leaf
                        // threshold when bounding-box-only partitions are in use, otherwise 10
                        // units.
                        double partitioningMaxDistance = this.boundingBoxOnlyConfig.useBboxOnlyPartitions ? this.boundingBoxOnlyConfig.leafDistanceThreshold : 10.0;
                        double effectiveDistance;
                        // Either the viewer is inside the box or within range; otherwise the
                        // surface distance stays cleared and the box distance is used.
                        if (GetLocalBox().Contains(position) || distance < partitioningMaxDistance)
                        {
                            var squaredSurfaceDistance = this.GetSquaredDistanceTo(position);
                            // double.MaxValue means no leaf distance was found, so the box
                            // distance stays in use.
                            if (squaredSurfaceDistance < double.MaxValue)
                            {
                                hasSurfaceDistance = true;
                                surfaceDistance = Math.Sqrt(squaredSurfaceDistance);
                            }
                            else
                            {
                                hasSurfaceDistance = false;
                            }
                        }

                        // The 0.01 offset keeps the divisor positive when the viewer touches the
                        // surface; with SurfaceArea 100 the radius is 10, and a distance of 4.99
                        // gives 10 / 5 = importance 2.
                        effectiveDistance = 0.01 + (hasSurfaceDistance ? surfaceDistance : distance);
                        importance = this.SurfaceRadius / effectiveDistance;
                    }
                    catch (Exception ex)
                    {
                        // Any failure is logged with the node name and the node drops to the
                        // cleared values, importance 0.
                        Debug.LogError((ErrorMessages.Messages.NodePriorityFailed() + this.Name + ErrorMessages.Messages.ErrorPrefix()) + ex.Message);
                        ClearPriority();
                    }    
                }
            }
        }


        /// <summary>
        /// Values used when there is no viewer or the computation failed: every distance is the
        /// maximum and importance is 0.
        /// </summary>
        private void ClearPriority()
        {
            distance = double.MaxValue;
            distanceToCentre = double.MaxValue;
            surfaceDistance = double.MaxValue;
            importance = 0.0;
            hasSurfaceDistance = false;
        }

        /// <summary>
        /// Only the centre goes through the full world matrix; the box size is scaled by lossyScale
        /// and not rotated, so the result keeps the local box's axes.
        /// </summary>
        public Bounds GetWorldBounds()
        {
            var worldSpaceMatrix = WorldSpaceMatrix;
            var worldSpaceCenter = worldSpaceMatrix.MultiplyPoint3x4(GetLocalBox().GetCentre());
            var dimensions = GetLocalBox().GetDimensions();
            dimensions.Scale(worldSpaceMatrix.lossyScale);

            return new Bounds(worldSpaceCenter, dimensions);
        }

        /// <summary>
        /// Falls back from the node's own render object, to the parent's matrix, to the model's
        /// geometry transform, and finally to identity.
        /// </summary>
        private Matrix4x4 WorldSpaceMatrix =>
            RenderObject is not null
                ? RenderObject.transform.localToWorldMatrix
                : this.Parent != null
                    ? this.Parent.WorldSpaceMatrix
                    : this.Model is {GeometryTransform: not null}
                        ? this.Model.GeometryTransform.localToWorldMatrix
                        : Matrix4x4.identity;

        /// <summary>
        /// Walks the geometries from index 0 and returns the first index whose threshold the
        /// importance reaches, scaling the threshold by each step's triangle ratio; with no
        /// geometries it returns -1.
        /// </summary>
        public int SelectLod()
        {
            // Quality is clamped to 0..7; quality 7 gives qualityFactor 0.5 and a first threshold
            // near 0.167, and quality 0 gives 2.6 and about 0.867, so lower quality needs more
            // importance to keep index 0.
            float quality = Mathf.Clamp((float)this.Model.Quality, 0.0f, 7f);
            double importance = this.GetImportance();
            double qualityFactor = 0.5 + (7f - quality) * 0.3;
            double threshold = qualityFactor / 3.0;
            for (int index = 0; index < this.GeometryCount - 1; ++index)
            {
                // For triangle counts 1000, 250 and 60 at quality 7, the threshold starts near
                // 0.167, falls to about 0.042 after index 0, and an importance below both
                // thresholds returns index 2.
                double triangleRatio = (double)Geometries[index + 1].TriangleCount / Geometries[index].TriangleCount;
                if (importance >= threshold)
                    return index;
                threshold *= triangleRatio;
            }

            return this.GeometryCount - 1;
        }

        /// <summary>
        /// -1 when the node has no geometries.
        /// </summary>
        public int GetMaxLod() => this.GeometryCount - 1;

        public bool IsRenderable() => !overridden && this.inFrustum;

        public bool IsHidden() => overridden || !this.inFrustum;

        public bool IsOverridden() => overridden;

        public bool IsInFrustum() => this.inFrustum;

        public int GetOverrideFrame() => this.overrideFrame;

        /// <summary>
        /// Stamps the frame and recurses through render children only; bounding-box-only children
        /// keep their state.
        /// </summary>
        public void SetOverridden(bool isOverridden)
        {
            this.overridden = isOverridden;
            this.overrideFrame = Time.frameCount;
            if (this.RenderChildren != null)
            {
                foreach (StreamNode child in this.RenderChildren)
                    child.SetOverridden(isOverridden);
            }
        }

        /// <summary>
        /// Runs at most once per frame and sets inFrustum; empty or missing planes and a view point
        /// inside the bounds both count as visible, and two cheap rejection tests may cull before
        /// the plane test.
        /// </summary>
        public void CullAgainstFrustum(
            Plane[] viewFrustumPlanes,
            Vector3? viewPoint,
            Vector3? viewDirection,
            Matrix4x4? worldToCamera = null)
        {
            var frameCount = Time.frameCount;
            if (this.frustumTestFrame == frameCount)
                return;
            this.frustumTestFrame = frameCount;
            if (viewFrustumPlanes == null || viewFrustumPlanes.Length == 0)
            {
                inFrustum = true;
                return;
            }

            Bounds boundingBox = GetWorldBounds();
            if (viewPoint.HasValue && boundingBox.Contains(viewPoint.Value))
            {
                this.inFrustum = true;
                return;
            }

            if (worldToCamera.HasValue)
            {
                var worldToCameraMatrix = worldToCamera.Value;
                var viewSpaceCenter = worldToCameraMatrix.MultiplyPoint3x4(boundingBox.center);
                // Only when the box centre has positive z in this space are the corners checked;
                // if every corner also has positive z, the node is culled without the plane test.
                if (viewSpaceCenter.z > 0f)
                {
                    var min = boundingBox.min;
                    var max = boundingBox.max;

                    float minViewDepth = float.MaxValue;

                    for (int i = 0; i < 8; i++)
                    {
                        // Bits 0, 1 and 2 of i choose min or max for x, y and z, so the eight
                        // values cover every corner; i = 5 (binary 101) gives max.x, min.y, max.z.
                        var corner = new Vector3(
                            (i & 1) == 0 ? min.x : max.x,
                            (i & 2) == 0 ? min.y : max.y,
                            (i & 4) == 0 ? min.z : max.z
                        );

                        var viewSpaceCorner = worldToCameraMatrix.MultiplyPoint3x4(corner);
                        minViewDepth = Mathf.Min(minViewDepth, viewSpaceCorner.z);
                    }

                    if (minViewDepth > 0f)
                    {
                        this.inFrustum = false;
                        return;
                    }
                }
            }
            else if (viewPoint.HasValue && viewDirection.HasValue)
            {
                float vectorToBoxCenterDotViewDirection =
                    Vector3.Dot(boundingBox.center - viewPoint.Value, viewDirection.Value);
                if (vectorToBoxCenterDotViewDirection < 0f)
                {
                    float boxRadius = boundingBox.extents.magnitude;
                    // A negative dot means the centre lies against the view direction; the node is
                    // culled only when that depth exceeds the box half-diagonal, so with radius 5
                    // a dot of -12 culls and -3 falls through.
                    if (-vectorToBoxCenterDotViewDirection > boxRadius)
                    {
                        this.inFrustum = false;
                        return;
                    }
                }
            }

            this.inFrustum = GeometryUtility.TestPlanesAABB(viewFrustumPlanes, boundingBox);
        }

        /// <summary>
        /// Uses the node's own occlusion component when Build added one, otherwise inherits from
        /// the nearest ancestor, with 1.0 at the root.
        /// </summary>
        public double GetVisibility()
        {
            if (this.occlusionCulling is not null)
                return occlusionCulling.Visibility;
            return this.Parent != null ? this.Parent.GetVisibility() : 1.0;
        }

        public bool IsBoundingBoxOnly() => this.boundingBoxOnly;

        /// <summary>
        /// GlbParentNode can only differ from -1 when animation data was supplied, so this is true
        /// for a skin or for animation data.
        /// </summary>
        public bool HasSkinOrAnimation() => this.SkinIndex >= 0 || this.animationData != null || !(GlbParentNode == -1);

        public IReadOnlyList<StreamNode>? GetBoundingBoxOnlyChildren() => this.boundingBoxOnlyChildren?.AsReadOnly();

        public BoundingBox GetLocalBox() => this.localBox;

        private void SetLocalBox(BoundingBox box) => this.localBox = box;

        public BoundingBox GetWorldBox() => this.worldBox;

        private void SetWorldBox(BoundingBox box) => this.worldBox = box;

        public bool IsRetained() => this.retainCount > 0;

        /// <summary>
        /// The retained flag keeps one node from counting twice; the count is raised on this node
        /// and every ancestor, so a retained leaf two levels down leaves the root's count at 1 and
        /// IsRetained true there.
        /// </summary>
        public void Retain()
        {
            if (this.retained)
            {
                Debug.LogWarning((ErrorMessages.Messages.NodePrefix() + this.Name + ErrorMessages.Messages.AlreadyRetained()));
            }
            else
            {
                this.retained = true;
                for (StreamNode? node = this; node != null; node = node.Parent)
                    ++node.retainCount;
            }
        }

        /// <summary>
        /// Mirrors Retain, lowering the count on this node and every ancestor; a release without a
        /// matching retain only logs a warning.
        /// </summary>
        public void Release()
        {
            if (!this.retained)
            {
                Debug.LogWarning((ErrorMessages.Messages.NodePrefix() + this.Name + ErrorMessages.Messages.ReleasedButNotRetained()));
            }
            else
            {
                this.retained = false;
                for (StreamNode? node = this; node != null; node = node.Parent)
                    --node.retainCount;
            }
        }

        /// <summary>
        /// The surface distance is preferred when UpdatePriority found one; otherwise the centre or
        /// box distance is used, and the centre is never used under bounding-box-only partitions. A
        /// surface distance of 3 with margin 0.5 returns 3.5, and usesMargin false drops the
        /// margin.
        /// </summary>
        public double GetDistanceWithOffset(bool toCentre, bool usesMargin = true,
            double margin = 0.0)
        {
            margin = usesMargin ? margin : 0.0;
            if (this.boundingBoxOnlyConfig.useBboxOnlyPartitions)
                toCentre = false;
            var frameCount = Time.frameCount;
            if (priorityFrame != frameCount)
                this.UpdatePriority();
            if (hasSurfaceDistance)
                return surfaceDistance + margin;
            return toCentre ? distanceToCentre + margin : distance + margin;
        }

        public bool ContainsViewer()
        {
            var frameCount = Time.frameCount;
            if (containsViewerFrame != frameCount)
                this.UpdateContainsViewer();
            return containsViewer;
        }

        /// <summary>
        /// The frame is stamped before the children are visited; the node contains the viewer if
        /// its own local box does or if any render or bounding-box-only child does, and each child
        /// uses its own per-frame cache.
        /// </summary>
        private void UpdateContainsViewer()
        {
            containsViewerFrame = Time.frameCount;
            if (this.GetLocalBox().Contains(Model.GetViewerLocalPosition()))
            {
                containsViewer = true;
            }
            else
            {
                if (RenderChildren != null)
                {
                    foreach (StreamNode child in this.RenderChildren)
                    {
                        if (child.ContainsViewer())
                        {
                            containsViewer = true;
                            return;
                        }
                    }
                }

                if (boundingBoxOnlyChildren != null)
                {
                    foreach (StreamNode boundingBoxOnlyChild in this.boundingBoxOnlyChildren)
                    {
                        if (boundingBoxOnlyChild.ContainsViewer())
                        {
                            containsViewer = true;
                            return;
                        }
                    }
                }

                containsViewer = false;
            }
        }

        public bool HasRenderObject() => RenderObject is not null;

        /// <summary>
        /// True means the node lies inside the padded frustum, and it is also returned when the
        /// setting is off or there is no render object; a node that is overridden or outside the
        /// frustum returns false without testing.
        /// </summary>
        internal bool TestHiddenNode(HiddenNodeSettings settings,
            Plane[]? frustumPlanes = null, Vector3? viewPoint = null)
        {
            if (settings is not {IsEnabled: true})
                return true;
            if (this.RenderObject is null)
                return true;
            if (!this.IsRenderable())
                return false;
            var frameCount = Time.frameCount;
            var removalPadding = settings.removalPadding;
            // The cache is keyed on both the frame and the padding, so a second call in the same
            // frame with a different padding tests again.
            if (this.hiddenTestFrame == frameCount && this.hiddenTestPadding == removalPadding)
                return this.hiddenTestResult;
            this.hiddenTestFrame = frameCount;
            this.hiddenTestPadding = removalPadding;
            this.hiddenTestResult = this.IsInsidePaddedFrustum(removalPadding, frustumPlanes, viewPoint);
            return this.hiddenTestResult;
        }

        /// <summary>
        /// Looks up the Renderer on the object, then its children, only once and reuses it until
        /// DestroyRenderObject clears it.
        /// </summary>
        public void SetRendererEnabled(bool enabled)
        {
            if (this.RenderObject is null)
                return;
            if (this.cachedRenderer is null)
            {
                this.cachedRenderer = this.RenderObject.GetComponent<Renderer>();
                if (this.cachedRenderer is null)
                    this.cachedRenderer = this.RenderObject.GetComponentInChildren<Renderer>();
            }

            // With no renderer found, or with it already in the requested state, rendererEnabled
            // is left unchanged.
            if (this.cachedRenderer is null || this.cachedRenderer.enabled == enabled)
                return;
            this.cachedRenderer.enabled = enabled;
            this.rendererEnabled = enabled;
        }

        public bool GetRendererEnabled() => this.rendererEnabled;

        /// <summary>
        /// Without planes it builds them from the model's viewer camera and returns true when there
        /// is none.
        /// </summary>
        private bool IsInsidePaddedFrustum(float padding, Plane[]? frustumPlanes = null,
            Vector3? viewPoint = null)
        {
            if (frustumPlanes == null || frustumPlanes.Length == 0)
            {
                if (this.Model == null || this.Model.ViewerCamera is null)
                    return true;
                frustumPlanes = GeometryUtility.CalculateFrustumPlanes(this.Model.ViewerCamera);
            }

            Bounds worldSpaceBounds = this.GetWorldBounds();
            // Padding scales the size about the same centre and only grows the box: padding 1.5
            // turns size (2, 4, 2) into (3, 6, 3), and values up to 1 leave it as is.
            if (padding > 1.0)
            {
                Vector3 size = worldSpaceBounds.size * padding;
                worldSpaceBounds = new Bounds(worldSpaceBounds.center, size);
            }

            Vector3 eyePosition;
            if (!viewPoint.HasValue)
                eyePosition = this.Model != null && this.Model.ViewerCamera is not null
                    ? Model.ViewerCamera.transform.position
                    : Vector3.zero;
            else
                eyePosition = viewPoint.Value;
            // The inside-the-box shortcut applies only when a view point was passed in.
            if (viewPoint.HasValue && worldSpaceBounds.Contains(eyePosition))
                return true;
            return GeometryUtility.TestPlanesAABB(frustumPlanes, worldSpaceBounds);
        }

        public int GetLod() => this.lod;

        private void SetLod(int value) => this.lod = value;

        public string GetCachePrefix() => this.Model == null ? ErrorMessages.Messages.Empty() : this.Model.CachePrefix;

        /// <summary>
        /// Recursively builds the whole subtree, one node per child of the model node, giving every
        /// node one MeshInstance per geometry entry.
        /// </summary>
        public StreamNode(StreamNode? parent, ModelImplementation modelImplementation,
            string name,
            XrgJson.ModelNode modelNode, Dictionary<string, CachedTexture> textures,
            Dictionary<string, MeshLoader> meshLoaders, Dictionary<string, TalvifenMaterial> materials,
            Dictionary<string, MaterialBuilder> materialBuilders, AnimationData? animationData, MaterialFlags options)
        {
            Model = modelImplementation;
            this.Parent = parent;
            this.Depth = this.Parent != null ? this.Parent.Depth + 1 : 0;
            this.Name = name;
            SetWorldBox(modelNode.boundingBox);
            // Mirrors X: the local min is minus the world max and the local max is minus the world
            // min, so a world range of 1..3 becomes -3..-1 while Y and Z are kept.
            SetLocalBox(new BoundingBox(-modelNode.boundingBox.maxX, modelNode.boundingBox.minY,
                modelNode.boundingBox.minZ, -modelNode.boundingBox.minX, modelNode.boundingBox.maxY,
                modelNode.boundingBox.maxZ));
            this.Options = options;
            this.animationData = animationData;
            this.SkinIndex = modelNode.skin;
            this.GlbParentNode = animationData != null ? modelNode.glbParentNode : -1;
            this.SurfaceArea = modelNode.surfaceArea;
            this.SurfaceRadius = Math.Sqrt(SurfaceArea);
            this.GeometryCount = modelNode.geometry != null ? modelNode.geometry.Length : 0;
            this.Geometries = new List<MeshInstance>();
            for (var index = 0; index < GeometryCount; ++index)
            {
                // Every geometry of a skinned node gets the bind poses of that node's skin;
                // without animation data or a skin it gets null.
                Matrix4x4[]? bindPoses = null;
                if (this.animationData != null && this.SkinIndex >= 0)
                    bindPoses = this.animationData.bindposes[this.SkinIndex];
                Geometries.Add(new MeshInstance(this, modelNode, index, textures, meshLoaders,
                    materials, materialBuilders, bindPoses));
            }

            var childCount = modelNode.children != null ? modelNode.children.Length : 0;
            this.boundingBoxOnly = modelNode.hasBoundingBoxOnly;
            if (childCount > 0)
            {
                var renderChildren = new List<StreamNode>();
                var bboxOnlyChildren = new List<StreamNode>();
                for (var index = 0; index < childCount; ++index)
                {
                    var child = modelNode.children![index];
                    // Passing this.Parent != null makes the root's children be named by index
                    // alone, and deeper nodes get the parent name, an underscore and the index.
                    var childName = this.BuildChildName(index, this.Name, this.Parent != null);
                    var childNode = new StreamNode(this, this.Model, childName, child,
                        textures, meshLoaders, materials, materialBuilders, animationData, Options);
                    // Children flagged as bounding-box-only go to their own list, so
                    // RenderChildren and the other recursive walks over render children skip them.
                    if (child.hasBoundingBoxOnly)
                        bboxOnlyChildren.Add(childNode);
                    else
                        renderChildren.Add(childNode);
                }

                RenderChildren = renderChildren.AsReadOnly();
                boundingBoxOnlyChildren = bboxOnlyChildren.Count > 0 ? bboxOnlyChildren : null;
            }
            else
            {
                // RenderChildren is never null after construction, even for a leaf.
                RenderChildren = new List<StreamNode>().AsReadOnly();
                boundingBoxOnlyChildren = null;
            }
        }

        /// <summary>
        /// For parent "3" and index 1 the result is "3_1"; the 10 spare characters fit any
        /// non-negative int, whose longest form is 10 digits.
        /// </summary>
        private string BuildChildName(int index, string parentName,
            bool hasParent)
        {
            if (!hasParent)
                return index.ToString();
            Span<char> span = stackalloc char[parentName.Length + 1 + 10];
            parentName.AsSpan().CopyTo(span);
            span[parentName.Length] = '_';
            var destination = span.Slice(parentName.Length + 1);
            index.TryFormat(destination, out var charsWritten);
            return new string(span.Slice(0, parentName.Length + 1 + charsWritten));
        }

        /// <summary>
        /// Returns the cached list until it is marked dirty; the collector is disposed in finally
        /// even if collection throws, and the dirty flag clears only after a successful collection.
        /// </summary>
        public List<BoundingBox> GetBoundingBoxes()
        {
            if (boundingBoxesDirty == false && boundingBoxes != null)
                return boundingBoxes;
            var collector = BoundingBoxCollector.Create(64);
            try
            {
                BoundingBoxExtensions.CollectBoxes(this, ref collector);
                boundingBoxes = collector.ToList();
            }
            finally
            {
                collector.Dispose();
            }

            boundingBoxesDirty = false;
            return boundingBoxes;
        }

        /// <summary>
        /// True as soon as any collected box meets the camera frustum; an empty box list gives
        /// false.
        /// </summary>
        public bool IsVisibleToCamera(Camera camera)
        {
            var boxes = GetBoundingBoxes();

            var frustumPlanes = GeometryUtility.CalculateFrustumPlanes(camera);
            foreach (var boundingBox in boxes)
            {
                var bounds = boundingBox.ToUnityBounds();
                if (GeometryUtility.TestPlanesAABB(frustumPlanes, bounds))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Yields render children first, then bounding-box-only children.
        /// </summary>
        public IEnumerable<StreamNode> EnumerateChildNodes()
        {
            if (RenderChildren != null)
            {
                foreach (StreamNode node in RenderChildren)
                    yield return node;
            }

            if (boundingBoxOnlyChildren == null)
                yield break;
            foreach (StreamNode node in boundingBoxOnlyChildren)
                yield return node;
        }

        public bool HasChildNodes() => RenderChildren != null && RenderChildren.Count > 0 || boundingBoxOnlyChildren != null && boundingBoxOnlyChildren.Count > 0;

        /// <summary>
        /// Marks this node and every ancestor, so each one collects again on its next
        /// GetBoundingBoxes call.
        /// </summary>
        private void MarkBoundingBoxesDirty()
        {
            boundingBoxesDirty = true;
            Parent?.MarkBoundingBoxesDirty();
        }

        public double GetSquaredDistanceTo(Vector3 point)
        {
            return BoundingBoxExtensions.GetSquaredDistanceToNearestLeaf(this, point);
        }
        
        /// <summary>
        /// Near means inside the local box or closer to it than the configured leaf threshold.
        /// </summary>
        public bool IsNearPoint(Vector3 point)
        {
            if (GetLocalBox().Contains(point))
            {
                return true;
            }
            else
            {
                return  GetLocalBox().Distance(point) <
                                        boundingBoxOnlyConfig.leafDistanceThreshold;
            }
        }
        
        public Mesh BuildBoundsMesh(bool useUvCoordinates = true,
            float rootExtension = -1f)
        {
            return BoundingBoxMeshBuilder.BuildBoundingBoxesMesh(GetBoundingBoxes(),
                useUvCoordinates, rootExtension);
        }

        /// <summary>
        /// Clearing the frame stamps forces the next query to recompute even within the same frame;
        /// handlers run last, after the cached values are reset.
        /// </summary>
        public void Invalidate()
        {
            priorityFrame = -1;
            containsViewerFrame = -1;
            hiddenTestFrame = -1;
            invalidatedFrame = Time.frameCount;
            this.invalidated = true;
            distance = double.MaxValue;
            distanceToCentre = double.MaxValue;
            surfaceDistance = double.MaxValue;
            importance = 0.0;
            containsViewer = false;
            hasSurfaceDistance = false;
            refreshHandlers?.Invoke();
        }

        /// <summary>
        /// An index outside 0..GeometryCount-1 yields 0 rather than throwing.
        /// </summary>
        public long GetGeometrySize(int i)
        {
            return !this.IsValidGeometryIndex(i)
                ? 0L
                : Geometries[i].ByteSize;
        }

        public int GetGeometryWeight(int i)
        {
            return !this.IsValidGeometryIndex(i) ? 0 : Geometries[i].TriangleCount;
        }


        public bool IsValidGeometryIndex(int index)
        {
            return index >= 0 && index < this.GeometryCount;
        }

        /// <summary>
        /// Builds the render object for one loaded LOD and returns whether it did; every failure
        /// path leaves lod at -1 and no render object.
        /// </summary>
        public bool Build(ModelResource loadedResource, Material material,
            Material overlayMaterial, MaterialFlags flags, bool useOcclusionCulling, int occlusionLayer,
            Valsafen.StreamControllerImplementation.BoundingBoxOnlyConfig bboxOnlyConfig, DebugSettings debugSettings)
        {
            // Destroys the previous render objects of the whole subtree first, which also disposes
            // resources those nodes held.
            this.DestroyRenderObject();
            this.boundingBoxOnlyConfig = bboxOnlyConfig;
            this.SetLod(loadedResource?.lod ?? -1);
            if (!Application.isPlaying)
            {
                SetLod(-1);
                return false;
            }

            if (loadedResource == null || loadedResource.meshLease == null)
            {
                SetLod(-1);
                return false;
            }

            if (Model.GeometryTransform is null)
            {
                SetLod(-1);
                return false;
            }

            resource = loadedResource;
            // None removes the mesh normals and GeneratedVertexNormals rebuilds them from the
            // triangles; any other mode keeps the normals the mesh came with.
            if (flags.normals == NormalsMode.None)
                loadedResource.meshLease.GetValue().Mesh.normals = null;
            else if (flags.normals == NormalsMode.GeneratedVertexNormals)
            {
                loadedResource.meshLease.GetValue().Mesh.normals = null;
                loadedResource.meshLease.GetValue().Mesh.RecalculateNormals();
            }

            RenderObject = new GameObject();
            this.RenderObject.name = this.Name;
            Renderer? renderer = null;
            // A skinned renderer is used only with animation data and a skin; its bones and root
            // bone come from that skin index.
            if (animationData != null && !(SkinIndex == -1))
            {
                var skinnedRenderer = RenderObject.AddComponent<SkinnedMeshRenderer>();
                skinnedRenderer.sharedMesh = loadedResource.meshLease.GetValue().Mesh;
                skinnedRenderer.bones = animationData.bones[SkinIndex];
                skinnedRenderer.rootBone = animationData.rootBones[SkinIndex];
                skinnedRenderer.updateWhenOffscreen = true;
                renderer = skinnedRenderer;
            }
            else
            {
                var meshRenderer = RenderObject.AddComponent<MeshRenderer>();
                var meshFilter = RenderObject.AddComponent<MeshFilter>();
                meshFilter.sharedMesh = loadedResource.meshLease.GetValue().Mesh;
                renderer = meshRenderer;
            }

            renderer.sharedMaterial = loadedResource.materialLease.GetValue();
            // A node with a GLB parent is attached to that animation bone instead of the geometry
            // transform, keeping its local pose because SetParent gets false.
            var parentTransform = GlbParentNode == -1 ? this.Model.GeometryTransform : animationData!.allBones[GlbParentNode];
            RenderObject.transform.SetParent(parentTransform, false);
            if (!flags.lightProbeUsage)
                renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            cachedRenderer = renderer;
            this.rendererEnabled = true;
            // A fresh object starts visible and not overridden, with the cached renderer already
            // set for SetRendererEnabled.
            overridden = false;
            inFrustum = true;
            Animation animation = RenderObject.GetComponentInParent<Animation>();
            if (animation != null)
                animation.Play();

            var isAnimated = !(GlbParentNode == -1);

            // Occlusion culling is added only for opaque, non-animated nodes when enabled and when
            // a layer other than -1 is given.
            if (useOcclusionCulling && !isAnimated && !UsesAlphaMode(loadedResource.materialAsset) && occlusionLayer != -1)
            {
                RenderObject.layer = occlusionLayer;
                this.occlusionCulling = RenderObject.AddComponent<Valsafen.StreamingOcclusionCullingObject>();
                if (Model.GeometryTransform is not null && RenderObject is not null)
                {
                    var mesh = loadedResource.meshLease.GetValue().Mesh;

                    // The collider bake is scheduled as a job, and its handle goes to the
                    // occlusion component with the mesh.
                    var bakeMeshJobHandle =
                        new PhysicsMeshBakeJob(mesh.GetInstanceID()).Schedule();
                    var meshColliderData =
                        new Valsafen.StreamingOcclusionCullingObject.MeshColliderData()
                        {
                            ColliderMesh = mesh,
                            BakeMeshJobHandle = bakeMeshJobHandle
                        };
                    occlusionCulling.Initialize(GetLocalBox(), Model, meshColliderData, bboxOnlyConfig);
                    occlusionCulling.SetStreamNode(this);
                }
            }

            return true;
        }

        /// <summary>
        /// A missing material counts as opaque.
        /// </summary>
        internal static bool UsesAlphaMode(TalvifenMaterial? material)
        {
            if (material == null)
                return false;
            return material.alphaMode != AlphaMode.OPAQUE;
        }

        /// <summary>
        /// Children are destroyed before this node; a node without a render object only resets its
        /// LOD, while one with it also disposes its resource and clears occlusion, override,
        /// frustum and priority state.
        /// </summary>
        public void DestroyRenderObject()
        {
            if (RenderChildren != null)
            {
                foreach (StreamNode child in this.RenderChildren)
                    child.DestroyRenderObject();
            }

            if (boundingBoxOnlyChildren != null)
            {
                foreach (StreamNode boundingBoxOnlyChild in this.boundingBoxOnlyChildren)
                    boundingBoxOnlyChild.DestroyRenderObject();
            }

            if (RenderObject is null)
            {
                SetLod(-1);
            }
            else
            {
                if (RenderObject is not null)
                {
                    // Destroy is deferred to the end of the frame and is the form used in play
                    // mode; outside play mode DestroyImmediate is needed.
                    if (Application.isPlaying)
                        UnityEngine.Object.Destroy(RenderObject);
                    else
                        UnityEngine.Object.DestroyImmediate(RenderObject);
                    RenderObject = null;
                    cachedRenderer = null;
                    this.rendererEnabled = true;
                }

                if (this.resource != null)
                {
                    this.resource.Dispose();
                    this.resource = null;
                }

                this.occlusionCulling = null;
                SetLod(-1);
                overridden = false;
                inFrustum = true;
                priorityFrame = -1;
                hasSurfaceDistance = false;
                overrideFrame = -1;
            }
        }

        /// <summary>
        /// Sets the LOD value without building or destroying anything.
        /// </summary>
        public void ForceLod(int value)
        {
            SetLod(value);
        }

        public enum SlotKind
        {
            Slot0 = 0,
            Slot1 = 1,
            Slot2 = 2,
            Slot3 = 3,
            Slot4 = 4,
            Slot5 = 5,
            Slot6 = 6,
            Slot7 = 7,
            Slot8 = 8,
            Slot9 = 9,
            Slot10 = 10,
            Slot11 = 11,
        }
    }
}
