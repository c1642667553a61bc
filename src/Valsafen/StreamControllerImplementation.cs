/*
 * Decides, for each viewer camera, which geometry nodes of the active models to load or destroy,
 * keeping within a triangle budget and a download-size limit. Update syncs the camera and the
 * active-model set and refreshes hidden-node visibility. Unless a reset is pending, it then
 * continues only when no iteration holds the lock, the bytes in flight are under the limit and the
 * frame scheduler allows a refresh. GetNextQueuePair builds search options, asks PathCalculator
 * for paths and Budget for one load/destroy pair. IterationUpdate runs that pair in the background
 * under a one-slot semaphore. ProcessDownloads loads the new resources before destroying the
 * render objects they replace.
 */
#nullable enable
#pragma warning disable
using App.Materials;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TimeProviders;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Valsafen
{
    public class StreamControllerImplementation
    {
        [Serializable]
        public class StreamControllerInitOptions
        {
            /// <summary>
            /// How to measure the distance between the camera and the geometry.
            /// </summary>
            [Tooltip("How to measure the distance between the camera and the geometry.")]
            public StreamingOcclusionCulling.DistanceType DistanceTo;

            /// <summary>
            /// Pause downloading more data when the current active downloads exceed this threshold.
            /// </summary>
            [Tooltip("Pause downloading more data when the current active downloads exceed this threshold.")]
            public float MaxDownloadSizeInMB = 4.0f;

            /// <summary>
            /// The maximum amount of triangles that you want to be in the scene at any single point.
            /// </summary>
            [Tooltip("The maximum amount of triangles that you want to be in the scene at any single point.")]
            public int TriangleBudget = 3000000;

            /// <summary>
            /// Preference for nearby objects over objects further away. Values above one mean a preference
            /// for nearby objects. Values below one mean a preference for objects further away. One is neutral.
            /// </summary>
            [Tooltip("Preference for nearby objects over objects further away. Values above one mean a preference for nearby objects. Values below one mean a preference for objects further away. One is neutral.")]
            public float DistanceFactor = 5.0f;

            /// <summary>
            /// When the distance between one of the nodes and the camera is less than this value, the distance factor will be changed to use the close Up distance factor.
            /// </summary>
            [Tooltip("When the distance between one of the nodes and the camera is less than this value, the distance factor will be changed to use the close Up distance factor.")]
            public float CloseUpDistance = 3.0f;

            /// <summary>
            /// When the distance between a one of the nodes and the camera is less than the close up distance, the distance factor will use this value
            /// </summary>
            [Tooltip("When the distance between a one of the nodes and the camera is less than the close up distance, the distance factor will use this value")]
            public float CloseUpDistanceFactor = 5.0f;

            /// <summary>
            /// Stops improving geometry that exceeds the maximum quality. This can be used to stop far away objects from showing more detail which can be wasteful.
            /// Leaving this at 0 means there is no maximum quality.
            /// </summary>
            [Tooltip("Stops improving geometry that exceeds the maximum quality. This can be used to stop far away objects from showing more detail which can be wasteful. Leaving this at 0 means there is no maximum quality.")]
            public float MaximumQuality;

            /// <summary>
            /// Skip hidden nodes when calculating triangle budget (matches web implementation)
            /// </summary>
            [Tooltip("Skip hidden nodes when calculating triangle budget (matches web implementation)")]
            public bool removeHiddenNodeMesh = true;

            /// <summary>
            /// Always include root nodes in triangle budget (safer but less optimal)
            /// </summary>
            [Tooltip("Always include root nodes in triangle budget (safer but less optimal)")]
            public bool alwaysCountRoots = true;

            /// <summary>
            /// Log warning when triangle count exceeds budget by this factor (1.5 = 50% over)
            /// </summary>
            [Tooltip("Log warning when triangle count exceeds budget by this factor (1.5 = 50% over)")]
            public float budgetSpikeWarningThreshold = 1.5f;

            /// <summary>
            /// Both fields start at -1, meaning no byte value has been computed yet.
            /// </summary>
            long _maxDownloadSizeInBytes = -1;
            float _byteSizeCachedMB = -1;

            public long MaxDownloadSizeInBytes
            {
                get
                {
                    // MaxDownloadSizeInMB is a public editable field, so the byte value is
                    // recomputed whenever it differs from the cached MB value. For example, 4.0 MB
                    // gives 4 * 1024 * 1024 = 4194304 bytes. The cast truncates, so 0.5 MB gives
                    // 524288 bytes.
                    if (_maxDownloadSizeInBytes == -1 || _byteSizeCachedMB != MaxDownloadSizeInMB)
                    {
                        _maxDownloadSizeInBytes = (long)(MaxDownloadSizeInMB * 1024L * 1024L);
                        _byteSizeCachedMB = MaxDownloadSizeInMB;
                    }
                    return _maxDownloadSizeInBytes;
                }
            }

            [HideInInspector]
            public HiddenNodeSettings hiddenNodeSettings;

            /// <summary>
            /// With a null camera the frustum planes, position, direction and matrix all stay null,
            /// and callers that check FrustumPlanes for null then skip hidden-node culling.
            /// DistanceToCentre is true only for DistanceType.BoundingBoxCentre.
            /// </summary>
            internal PathCalculator.SearchOptions CreateSearchOptions(Camera camera = null)
            {
                Plane[] frustumPlanes = null;
                Vector3? cameraPosition = null;
                Vector3? viewDirection = null;
                Matrix4x4? worldToCamera = null;

                if (camera != null)
                {
                    frustumPlanes = GeometryUtility.CalculateFrustumPlanes(camera);
                    cameraPosition = camera.transform.position;
                    viewDirection = camera.transform.forward;
                    worldToCamera = camera.worldToCameraMatrix;
                }

                return new PathCalculator.SearchOptions
                {
                    TriangleBudget = TriangleBudget,
                    DistanceFactor = DistanceFactor,
                    DistanceToCentre = DistanceTo == StreamingOcclusionCulling.DistanceType.BoundingBoxCentre,
                    MaximumQuality = MaximumQuality,
                    CloseUpDistance = CloseUpDistance,
                    CloseUpDistanceFactor = CloseUpDistanceFactor,
                    HiddenSettings = hiddenNodeSettings,
                    RemoveHiddenNodeMesh = removeHiddenNodeMesh,
                    AlwaysCountRoots = alwaysCountRoots,
                    FrustumPlanes = frustumPlanes,
                    CameraPosition = cameraPosition,
                    ViewDirection = viewDirection,
                    WorldToCamera = worldToCamera
                };
            }
        }

        /// <summary>
        /// Configuration for bounding-box-only partition handling
        /// </summary>
        [Serializable]
        public struct BoundingBoxOnlyConfig
        {
            public bool useBboxOnlyPartitions;
            public float bboxOnlyPartitionPadding;
            public float leafDistanceThreshold;
            
            /// <summary>
            /// The parameter defaults apply only when this constructor is called. A config created
            /// with default(BoundingBoxOnlyConfig), which is the constructor parameter default
            /// below, has false, 0 and 0 instead of true, 0.004 and 15.
            /// </summary>
            public BoundingBoxOnlyConfig(
                bool useBboxOnlyPartitions = true,
                float bboxOnlyPartitionPadding = 0.004f, 
                float leafDistanceThreshold = 15f)
            {
                this.useBboxOnlyPartitions = useBboxOnlyPartitions;
                this.bboxOnlyPartitionPadding = bboxOnlyPartitionPadding;
                this.leafDistanceThreshold = leafDistanceThreshold;
            }
        }

        
        /// <summary>
        /// Total SizeInBytes of the pairs now being processed. It rises when ProcessDownloads
        /// starts and falls in its finally block, and Update stops starting iterations once it
        /// reaches MaxDownloadSizeInBytes.
        /// </summary>
        public long CurrentDownloadSize { get; private set; }
        public StreamControllerInitOptions InitOptions;

        public DebugSettings debugSettings;

        int _lastDiscardFrame = -1;
        /// <summary>
        /// Set by OnCameraChanged and cleared by the next Update, which then forces a reset that
        /// skips the lock, size and scheduler checks.
        /// </summary>
        bool _viewerCameraChanged = false;

        Camera _viewerCamera = null;
        
        private AbsoluteBoundingBox _absoluteBoundingBox;
        private BoundingBoxOnlyConfig _bboxOnlyConfig;

        /// <summary>
        /// Reused by ProcessHiddenNodeMeshRemoval to avoid allocating on every frame. It is cleared
        /// at the start of each walk, so two walks must never overlap.
        /// </summary>
        readonly Stack<StreamNode> _stack = new Stack<StreamNode>(256);

        /// <summary>
        /// One slot, held by IterationUpdate for a whole ProcessDownloads call. Update treats a
        /// CurrentCount of 0 as a download still in progress.
        /// </summary>
        readonly System.Threading.SemaphoreSlim _lock = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Passed to FrameScheduler as its interval; Refresh on that scheduler gates iterations
        /// that are not resets.
        /// </summary>
        internal const int SchedulerFrameInterval = 10;
        internal FrameScheduler frameScheduler;

        /// <summary>
        /// Frame number of the last time IterationUpdate released the lock.
        /// </summary>
        internal int lastReleaseFrame = -1;
        /// <summary>
        /// The models set seen on the previous Update. It is used to detect added and removed
        /// models, and its members are discarded in OnDestroy.
        /// </summary>
        HashSet<ModelImplementation> _activeModels = new HashSet<ModelImplementation>();

        public StreamControllerImplementation(StreamControllerInitOptions initOptions, 
            BoundingBoxOnlyConfig boundingBoxOnlyConfig = default,
            HiddenNodeSettings hiddenNodeSettings = null)
        {
            // The options object is kept by reference, so changes made to it elsewhere after
            // construction are seen here. Its hiddenNodeSettings is always overwritten with the
            // argument, even when that argument is null.
            InitOptions = initOptions;
            InitOptions.hiddenNodeSettings = hiddenNodeSettings;
            _bboxOnlyConfig = boundingBoxOnlyConfig;
            frameScheduler = new FrameScheduler(new UnityFrameProvider(), SchedulerFrameInterval);
            Bootstrap.Initialize();
        }

        /// <summary>
        /// Writes the cache metadata before discarding each active model. The semaphore is disposed
        /// only when no iteration holds it, so a running IterationUpdate can still call Release.
        /// </summary>
        public void OnDestroy()
        {
            DownloadingCache.CheckAndWriteMeta();
            if (_lock.CurrentCount > 0) _lock.Dispose();

            if (_activeModels != null)
            {
                foreach (var model in _activeModels)
                {
                    model.Discard();
                }

                _activeModels.Clear();
            }

            // Unused assets are unloaded and a garbage collection is forced after the models have
            // been discarded.
            Resources.UnloadUnusedAssets();
            System.GC.Collect();
        }

        public void OnDisable()
        {
            Resources.UnloadUnusedAssets();
            System.GC.Collect();
        }

        public void OnCameraChanged(Camera previousCamera, Camera newCamera)
        {
            // The flag makes the next Update replan right away instead of waiting for the
            // scheduler.
            _viewerCameraChanged = true;
            _lastDiscardFrame = Time.frameCount;
            _viewerCamera = newCamera;

            // Clearing the scheduler and the aggregate box makes the next plan start fresh for the
            // new camera.
            frameScheduler?.Reset();
            _absoluteBoundingBox?.Clear();

            if (_activeModels != null)
            {
                foreach (var model in _activeModels)
                {
                    if (model != null && model.ViewerCamera != newCamera)
                    {
                        model.ViewerCamera = newCamera;
                    }
                }
            }
        }

        public void Update(HashSet<ModelImplementation> models, Camera viewerCamera,CancellationToken ct, bool occlusionCullingEnabled)
        {
            // Stops only when there are no models now and none were active before. When the last
            // model has just been removed, execution continues so UpdateActiveModels can discard
            // it.
            if (models.Count == 0 && _activeModels.Count == 0) return;

            var triggerReset = false;
            
            if (_viewerCameraChanged)
            {
                // A reset skips the gates below, but IterationUpdate still needs the lock. If a
                // download is in progress, the chosen pair is dropped because WaitAsync(0) fails.
                triggerReset = true;
                _viewerCameraChanged = false;
                foreach (var model in models)
                {
                    if (model.ViewerCamera != viewerCamera)
                    {
                        model.ViewerCamera = viewerCamera;
                    }
                }
            }

            // True when any model was initialized or discarded; the scheduler is reset so the new
            // model set is planned at once.
            if (UpdateActiveModels(models, viewerCamera, ct)) {
                triggerReset = true;
                frameScheduler?.Reset();
            }

            // Update hidden node visibility if hidden nodes are enabled
            UpdateHiddenNodeVisibility(models, viewerCamera, occlusionCullingEnabled);

            if (!triggerReset)
            {
                //we are in the middle of reading from disk or downloading...
                //dont start really an iteration
                if (_lock.CurrentCount == 0 || ct.IsCancellationRequested) return;

                //we have downloaded/cached enough data for now
                if (CurrentDownloadSize >= InitOptions.MaxDownloadSizeInBytes ||
                    !frameScheduler.Refresh())
                {
                    return;
                }
            }

            // _activeModels has just been replaced with the contents of models, so both hold the
            // same models here.
            var queuePair = GetNextQueuePair(viewerCamera, _activeModels, ct);

            //process the queue
            if (queuePair != null)
            {
                // Not awaited: the iteration runs on over later frames, while this Update returns
                // at once.
                _ = IterationUpdate(queuePair.Value, viewerCamera, ct); 
            }
        }

        // Automatically process hidden nodes based on current viewer camera
        void UpdateHiddenNodeVisibility(HashSet<ModelImplementation> models,
            Camera viewerCamera, bool occlusionCullingEnabled)
        {
            // The method normally runs, because removeHiddenNodeMesh defaults to true; it returns
            // early only when all three switches are off.
            bool hiddenNodesEnabled = InitOptions?.hiddenNodeSettings != null && InitOptions.hiddenNodeSettings.IsEnabled;

            if (!occlusionCullingEnabled && !hiddenNodesEnabled && !InitOptions.removeHiddenNodeMesh) return; // Skip if not needed

            Plane[] frustumPlanes = null;
            Vector3? cameraPosition = null;
            Vector3? viewDirection = null;
            Matrix4x4? worldToCamera = null;

            // Frustum culling happens only with a camera and with removeHiddenNodeMesh on.
            // Otherwise the mesh-removal pass below receives null frustum, position and direction.
            if (viewerCamera != null && InitOptions.removeHiddenNodeMesh)
            {
                // Extract frustum and camera info from the current viewer camera
                frustumPlanes = GeometryUtility.CalculateFrustumPlanes(viewerCamera);
                cameraPosition = viewerCamera.transform.position;
                viewDirection = viewerCamera.transform.forward;
                worldToCamera = viewerCamera.worldToCameraMatrix;

                // Process hidden nodes for all active, initialized models
                foreach (var model in models)
                {
                    // Uninitialized and discarded models are skipped in both passes.
                    if (model.IsInitialized && !model.IsDiscarded)
                    {
                        // Process all geometry nodes recursively
                        ProcessHiddenNodesRecursively(model.GetRootNode(), frustumPlanes, cameraPosition, viewDirection, worldToCamera);
                    }
                }
            }
            
            // Hidden node mesh removal based on visibility calculation
            if (hiddenNodesEnabled)
            {
                var settings = InitOptions.hiddenNodeSettings;
                foreach (var model in models)
                {
                    if (model.IsInitialized && !model.IsDiscarded)
                    {
                        ProcessHiddenNodeMeshRemoval(model.GetRootNode(), frustumPlanes, cameraPosition, viewDirection, settings);
                    }
                }
            }
        }

        /// <summary>
        /// Processes hidden node mesh removal through the geometry tree
        /// </summary>
        void ProcessHiddenNodeMeshRemoval(StreamNode rootNode, Plane[] frustumPlanes,
            Vector3? cameraPosition, Vector3? viewDirection, HiddenNodeSettings settings)
        {
            // Walks the tree depth-first with the shared _stack instead of recursing. Children are
            // pushed in reverse, so they are popped in list order.
            if (rootNode == null) return;

            _stack.Clear();
            _stack.Push(rootNode);

            while (_stack.Count > 0)
            {
                var node = _stack.Pop();
                // A node with neither a render object nor render children is neither culled nor
                // expanded. This also stops the walk below it.
                if (node.HasRenderObject() || (node.RenderChildren != null && node.RenderChildren.Count != 0))
                {
                    // Only nodes with no render object of their own are culled here, and the
                    // world-to-camera matrix is always passed as null.
                    if (!node.HasRenderObject())
                    {
                        // Calculate visibility for this node
                        node.CullAgainstFrustum(frustumPlanes, cameraPosition, viewDirection, null);
                    }

                    // Push children onto stack
                    if (node.RenderChildren != null)
                    {
                        var nodes = node.RenderChildren;
                        for (var i = nodes.Count - 1; i >= 0; i--)
                        {
                            var child = nodes[i];
                            if (child != null) _stack.Push(child);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Process hidden nodes recursively through the geometry tree
        /// </summary>
        void ProcessHiddenNodesRecursively(StreamNode node, Plane[] frustumPlanes,
            Vector3? cameraPosition, Vector3? viewDirection, Matrix4x4? worldToCamera = null)
        {
            // Unlike the mesh-removal walk, this culls every node and recurses into every child,
            // so stack depth equals tree depth.
            if (node == null) return;

            // Calculate visibility for this node
            node.CullAgainstFrustum(frustumPlanes, cameraPosition, viewDirection, worldToCamera);

            // Recurse through children
            if (node.RenderChildren != null)
            {
                foreach (var child in node.RenderChildren)
                {
                    ProcessHiddenNodesRecursively(child, frustumPlanes, cameraPosition, viewDirection, worldToCamera);
                }
            }
        }

        Budget.BudgetQueuePair? GetNextQueuePair(Camera viewerCamera, IEnumerable<ModelImplementation> models, CancellationToken ct)
        {
            // Roots and the aggregate bounding box are rebuilt on every call, from the models that
            // are currently visible.
            var roots = new List<StreamNode>();

            if (_absoluteBoundingBox == null) _absoluteBoundingBox = new AbsoluteBoundingBox();

            _absoluteBoundingBox.Clear();

            // Calculate visibility info once for all nodes
            var searchOptions = InitOptions.CreateSearchOptions(viewerCamera);

            // Process hidden nodes on main thread where Unity objects are accessible
            if (searchOptions.RemoveHiddenNodeMesh && searchOptions.FrustumPlanes != null)
            {
                // Runs the cull over every model that has a root, including uninitialized ones, so
                // IsInFrustum below reflects this camera.
                foreach (var model in models)
                {
                    var root = model.GetRootNode();
                    if (root != null)
                    {
                        ProcessHiddenNodesRecursively(root, searchOptions.FrustumPlanes, searchOptions.CameraPosition, searchOptions.ViewDirection, searchOptions.WorldToCamera);
                    }
                }
            }

            foreach (var model in models)
            {
                // Skip models whose root is outside the view but still rendered
                if (InitOptions.removeHiddenNodeMesh && viewerCamera != null)
                {
                    var rootNode = model.GetRootNode();
                    // A model whose root is outside the frustum but already rendered keeps its
                    // current detail. It adds nothing to roots or to the box.
                    if (rootNode != null && !rootNode.IsInFrustum() && rootNode.HasRenderObject())
                    {
                        continue;
                    }
                }
                
                // An uninitialized model joins the plan only when its root is in view. Its
                // initialization is started at most once while IsInitializing is true.
                if (!model.IsInitialized)
                {
                    var unInitializedRoot = model.GetRootNode();
                    if (unInitializedRoot != null && unInitializedRoot.IsInFrustum())
                    {
                        roots.Add(unInitializedRoot);
                        // Each local box is placed at the model's GeometryTransform position
                        // before it is merged into the aggregate box.
                        _absoluteBoundingBox.AddOrUpdate(unInitializedRoot.GetLocalBox(), model.GeometryTransform.position);

                        if (!model.IsInitializing)
                        {
                            model.EnsureInitialized(ct);
                        }
                    }

                    continue;
                }

                var modelRoot = model.GetRootNode();
                roots.Add(modelRoot);
                _absoluteBoundingBox.AddOrUpdate(modelRoot.GetLocalBox(), model.GeometryTransform.position);
            }

            // With no roots there is nothing to plan, and Update starts no iteration.
            if (roots.Count <= 0) return null;

            // The screen-area ratio of the aggregate box for this camera is passed to the path
            // search.
            var plannedRoots = PathCalculator.FindPaths(roots, ModelLoader.GetScreenAreaRatio(_absoluteBoundingBox, viewerCamera), searchOptions);
            var queue = new List<Budget.BudgetQueuePair>();
            long estimatedTriangleCount = 0;

            var hiddenNodesEnabled = searchOptions.HiddenSettings?.enabled ?? false;

            foreach (var plannedRoot in plannedRoots)
            {
                // BuildTree returns each planned tree together with its triangle count, and the
                // counts of all roots add up to the estimate checked against the budget.
                var (currentTree, triangleCount) =
                    PathCalculator.BuildTree(plannedRoot.Node, searchOptions.RemoveHiddenNodeMesh, searchOptions.AlwaysCountRoots);
                estimatedTriangleCount += triangleCount;

                // Hidden settings, frustum and camera position reach Budget only when hidden nodes
                // are enabled; otherwise nulls are passed.
                Budget.AddPairs(currentTree, plannedRoot, queue, hiddenNodesEnabled,
                    hiddenNodesEnabled ? searchOptions.HiddenSettings : null,
                    hiddenNodesEnabled ? searchOptions.FrustumPlanes : null,
                    hiddenNodesEnabled ? searchOptions.CameraPosition : null);
            }

            var exceedsBudget = estimatedTriangleCount > searchOptions.TriangleBudget;
            // The product is computed in double. With a budget of 3,000,000 and a threshold of
            // 1.5, a warning is logged above 4,500,000 triangles.
            if (estimatedTriangleCount > searchOptions.TriangleBudget * (double)InitOptions.budgetSpikeWarningThreshold)
                Debug.LogWarning($"Triangle count {estimatedTriangleCount} exceeds the budget {searchOptions.TriangleBudget} by more than {InitOptions.budgetSpikeWarningThreshold}x");

            // Root nodes that still need their first level are always processed first
            if (searchOptions.AlwaysCountRoots)
            {
                bool hasPriorityNodes = false;
                Budget.BudgetQueuePair? priorityPair = null;
                foreach (var budgetPair in queue)
                {
                    foreach (var item in budgetPair.ToLoad)
                    {
                        if (item.node.Parent == null && item.node.GetLod() == -1)
                        {
                            hasPriorityNodes = true;
                            priorityPair = budgetPair;
                            break;
                        }
                    }
                    if (hasPriorityNodes) break;
                }

                if (hasPriorityNodes && priorityPair.HasValue)
                {
                    return priorityPair;
                }
            }

            // Count the pairs that remove and that add triangles
            int reducingPairs = 0;
            int addingPairs = 0;
            // Pairs with a TriangleDelta of zero count as neither reducing nor adding.
            foreach (var entry in queue)
            {
                if (entry.TriangleDelta < 0)
                    reducingPairs++;
                else if (entry.TriangleDelta > 0)
                    addingPairs++;
            }

            // Over budget with nothing to reduce: don't add more detail
            if (exceedsBudget && reducingPairs == 0 && addingPairs > 0)
            {
                return null;
            }

            var selectedPair = Budget.SelectPair(queue, exceedsBudget, searchOptions.HiddenSettings);

            // Beyond 20% over budget, a pair that adds triangles is rejected. With a budget of
            // 3,000,000 the limit is 3,600,000, so an estimate of 3,700,000 with a delta of +500
            // returns null. At 3,300,000 the same pair would still go through.
            if (selectedPair.HasValue && exceedsBudget && estimatedTriangleCount > searchOptions.TriangleBudget * 1.2 && selectedPair.Value.TriangleDelta > 0)
            {
                return null;
            }

            return selectedPair;
        }

        /// <summary>
        /// Every model gets the current camera on every call, whether new or not. A new model is
        /// initialized only when it has a URL, is not discarded and was not already active.
        /// </summary>
        bool UpdateActiveModels(HashSet<ModelImplementation> models, Camera viewerCamera, CancellationToken ct)
        {
            var madeChanges = false;

            // Add new models
            foreach (var model in models)
            {
                // Ensure new models get latest viewer camera
                model.ViewerCamera = viewerCamera;

                if (!model.HasUrl() || model.IsDiscarded || _activeModels.Contains(model)) continue;
                model.debugSettings = debugSettings;
                model.EnsureInitialized(ct);
                madeChanges = true;
            }

            // Remove old models
            foreach (var model in _activeModels)
            {
                // Models dropped from the registered set since the last call are discarded here.
                if (models.Contains(model)) continue;
                model.Discard();
                madeChanges = true;
            }

            // Clear and update tracking set
            _activeModels.Clear();
            // The copy also includes the models skipped above for having no URL or being
            // discarded, so next time they count as already active.
            _activeModels.UnionWith(models);

            return madeChanges;
        }

        async Task IterationUpdate(Budget.BudgetQueuePair queuePair, Camera viewerCamera, CancellationToken ct)
        {
            var acquired = false;
            try
            {
                // A timeout of 0 means the call never waits: when another iteration holds the
                // lock, this pair is dropped. If the token is already cancelled, WaitAsync throws
                // instead.
                acquired = await _lock.WaitAsync(0, ct);
                if (!acquired) return;

                await ProcessDownloads(queuePair, ct);
                await Task.Yield();
                ct.ThrowIfCancellationRequested();
            }
            finally
            {
                // Release happens only when this call acquired the lock; the frame of that release
                // is recorded.
                if (acquired)
                {
                    _lock.Release();
                    lastReleaseFrame = Time.frameCount;
                }
            }
        }

        async Task ProcessDownloads(Budget.BudgetQueuePair queuePair, CancellationToken ct)
        {
            // Nodes that are loaded again are not replaced
            if (queuePair.ToLoad.Count > 0 && queuePair.ToDestroy.Count > 0)
            {
                var names = new HashSet<string>(queuePair.ToLoad.Count);
                foreach (var item in queuePair.ToLoad)
                {
                    names.Add(item.node.Name);
                }

                for (var i = queuePair.ToDestroy.Count - 1; i >= 0; i--)
                {
                    var replaced = queuePair.ToDestroy[i];
                    if (names.Contains(replaced.node.Name))
                    {
                        queuePair.ToDestroy.RemoveAt(i);
                    }
                }
            }

            try
            {
                try
                {
                    // Counted before loading starts so Update sees the bytes in flight; the
                    // finally block subtracts the same amount.
                    CurrentDownloadSize += queuePair.SizeInBytes;

                    foreach (var item in queuePair.ToDestroy)
                    {
                        // Each Retain is paired with a Release in the finally block, whether
                        // loading succeeds or throws.
                        item.node.Retain();
                    }

                    List<ModelResource> loadedResources = null;
                    try
                    {
                        loadedResources = await ModelLoader.LoadNodeResourcesAsync(queuePair.ToLoad, ct);

                        // Old render objects are destroyed only after the new resources have
                        // loaded, so the replaced geometry stays visible during the download.
                        foreach (var item in queuePair.ToDestroy)
                        {
                            item.node.DestroyRenderObject();
                        }

                        foreach (var resource in loadedResources)
                        {
                            var model = resource?.node?.Model;

                            // Resources whose node has no model, or whose model has been
                            // discarded, are skipped and not applied.
                            if (model == null || model.IsDiscarded) continue;

                            resource.node.Model.ApplyNodeSettings(resource, debugSettings);
                        }

                        // Items whose target lod is -1 get ForceLod(-1) after loading.
                        foreach (var item in queuePair.ToLoad)
                        {
                            if (item.lod == -1)
                            {
                                item.node.ForceLod(item.lod);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // loadedResources is still null when LoadNodeResourcesAsync itself threw,
                        // so disposal covers only failures that happen after loading finished.
                        if (loadedResources != null)
                        {
                            foreach (var resource in loadedResources)
                            {
                                resource?.Dispose();
                            }
                        }

                        // The outer catch logs the rethrown exception, cancellation included, so
                        // the exception does not propagate beyond ProcessDownloads.
                        throw;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            finally
            {
                foreach (var item in queuePair.ToDestroy)
                {
                    // Each Release has its own try block, so one failure neither skips the
                    // remaining nodes nor skips the size adjustment below.
                    try
                    {
                        item.node.Release();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }

                CurrentDownloadSize -= queuePair.SizeInBytes;
                // Clamped at 0 so the byte count never goes negative.
                if (CurrentDownloadSize < 0) CurrentDownloadSize = 0;
            }
        }
    }
}
