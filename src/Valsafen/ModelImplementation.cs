using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.Networking;
using App.Materials;
using App.Meshes;
using System.Threading.Tasks;
using System.Threading;

namespace Valsafen
{
    /// <summary>
    /// 模型主类
    /// </summary>
    public class ModelImplementation
    {
        /// <summary>
        /// Set only by Discard and never cleared. InitializeAsync checks it before loading and
        /// after resources arrive, and ApplyNodeSettings checks it before building.
        /// </summary>
        private bool isDiscarded;
        private string cachePrefix;
        internal readonly Material material;
        internal readonly Material transparentMaterial;
        internal readonly MaterialFlags materialFlags;
        private IDataSource dataSource;
        private StreamNode rootNode;
        private readonly string url;
        private Transform geometryTransform;
        private Camera viewerCamera;
        private readonly CancellationToken ownerCancellationToken;

        /// <summary>
        /// Stays -1 until the first real camera change. After that it holds the Time.frameCount of
        /// the frame in which OnViewerCameraChanged ran.
        /// </summary>
        private int cameraChangedFrame = -1;
        private double quality = 4;

        private readonly StreamingModelRuntimeOptions runtimeOptions;

        private StreamControllerImplementation.BoundingBoxOnlyConfig occlusionConfig;

        private uint nodeCount;

        private bool isInitialized;

        /// <summary>
        /// Holds the direct render children of the root from the last successful load. It is
        /// cleared and refilled on each load, invalidated together with the subtree, and its size
        /// is reported by GetCachedNodeCount.
        /// </summary>
        private readonly HashSet<StreamNode> cachedNodes = new HashSet<StreamNode>();

        /// <summary>
        /// Holds the single load task, which is either running or finished, and is guarded by
        /// initializationLock. On cancellation, an empty root or failure it is reset to null, so
        /// the next EnsureInitialized call starts a fresh load.
        /// </summary>
        private Task initialization;

        private string storedHashCode;

        private readonly object initializationLock = new object();

        /// <summary>
        /// 初始化状态的线程安全访问器
        /// </summary>
        public Boolean IsInitializing
        {
            get
            {
                // Returns false both when no task exists (never started, or reset after failure)
                // and after a successful load, because the completed task stays stored.
                lock (initializationLock) return initialization != null && !initialization.IsCompleted;
            }
        }

        /// <summary>
        /// Its token is one of the three sources linked during loading, so cancelling it aborts an
        /// in-flight load. Discard cancels it, disposes it and sets it to null.
        /// </summary>
        private CancellationTokenSource cancellationSource = new CancellationTokenSource();

        private Action onLoadSuccess;

        /// <summary>
        /// 模型对象的全局变换矩阵
        /// </summary>
        public Transform GeometryTransform { get => geometryTransform; set => geometryTransform = value; }

        /// <summary>
        /// 当前观察主相机
        /// </summary>
        public Camera ViewerCamera
        {
            get => viewerCamera;
            set
            {
                // Assigning the camera that is already set does nothing, so nodes are not
                // invalidated and no event fires.
                if (viewerCamera != value)
                {
                    var oldCam = viewerCamera;
                    viewerCamera = value;
                    OnViewerCameraChanged(oldCam, value);
                }
            }
        }

        /// <summary>
        /// 主相机改变时触发（旧相机，新相机）
        /// </summary>
        public event Action<Camera, Camera> CameraChanged;

        /// <summary>
        /// 外部对该模型对象的展示偏好
        /// </summary>
        public double Quality { get => quality; set => quality = value; }

        /// <summary>
        /// 模型的优先质量等级
        /// </summary>
        public double QualityPriority => runtimeOptions.qualityPriority;


        /// <summary>
        /// 该模型是否已经完成初始化
        /// </summary>
        public bool IsInitialized
        {
            get => isInitialized;
            private set => isInitialized = value;
        }

        /// <summary>
        /// 当前模型是否已经不受 StreamController 的管理
        /// </summary>
        public bool IsDiscarded
        {
            get => isDiscarded;
            private set => isDiscarded = value;
        }

        /// <summary>
        /// 模型缓存前缀
        /// </summary>
        public string CachePrefix
        {
            get => cachePrefix;
            private set => cachePrefix = value;
        }

        public DebugSettings debugSettings;

        /// <summary>
        /// 该模型是否启用遮挡剔除
        /// </summary>
        public Boolean UseOcclusionCulling;

        /// <summary>
        /// 该模型渲染层
        /// </summary>
        public Int32 ModelLayer;

        /// <summary>
        /// 遮挡剔除配置
        /// </summary>
        public StreamControllerImplementation.BoundingBoxOnlyConfig OcclusionConfig { get => occlusionConfig; set => occlusionConfig = value; }

        /// <summary>
        /// The url and the runtime options are required. A null hashCode is stored as an empty
        /// string. The data source is not created here; InitializeAsync creates it from the url.
        /// </summary>
        public ModelImplementation(string url, string hashCode, Material material, Material transparentMaterial, MaterialFlags materialFlags, StreamingModelRuntimeOptions streamingModelRuntimeOptionsSettings, CancellationToken ownerCancellationToken)
        {
            this.url = url ?? throw new ArgumentNullException(nameof(url));
            this.material = material;
            this.transparentMaterial = transparentMaterial;
            this.materialFlags = materialFlags;
            runtimeOptions = streamingModelRuntimeOptionsSettings ?? throw new ArgumentNullException(nameof(streamingModelRuntimeOptionsSettings));
            this.ownerCancellationToken = ownerCancellationToken;
            SetStoredHashCode(hashCode ?? "");
        }

        /// <summary>
        /// Leaves url null, so HasUrl returns false for models built this way.
        /// </summary>
        internal ModelImplementation(IDataSource dataSource, string hashCode, string cachePrefix, CancellationToken ownerCancellationToken)
        {
            this.dataSource = dataSource;
            CachePrefix = cachePrefix;
            this.ownerCancellationToken = ownerCancellationToken;
            SetStoredHashCode(hashCode ?? "");
        }

        /// <summary>
        /// 异步加载并初始化模型结构。
        /// 线程安全：use lock (initializationLock) 保证只有一个 Task 被创建。
        /// 任意阶段取消时 rootNode 将保持 null，且线程安全地将 initialization 设回 null，方便后续调用重试加载流程。
        /// </summary>
        internal Task EnsureInitialized(CancellationToken cancellationToken)
        {
            // The lock makes concurrent callers share one task. While a task is stored, the token
            // passed by a later caller is ignored.
            lock (initializationLock)
            {
                if (initialization != null) return initialization;
                initialization = InitializeAsync(cancellationToken);
                return initialization;
            }
        }

        /// <summary>
        /// 模型初始化核心逻辑：创建数据源 → 加载模型结构 → 收集节点资源 → 应用节点设置
        /// </summary>
        private async Task InitializeAsync(CancellationToken cancellationToken)
        {
            // A discarded model completes at once without loading. The finished task stays stored,
            // so later calls also return immediately.
            if (IsDiscarded) return;

            CancellationTokenSource linked = null;
            try
            {
                // Cancellation comes from any of three sources: the owner, this caller, or the
                // model's own source that Discard cancels.
                linked = CancellationTokenSource.CreateLinkedTokenSource(this.ownerCancellationToken, cancellationToken, this.cancellationSource.Token);
                var linkedToken = linked.Token;

                // 1. 根据 URL 创建数据加载器
                dataSource = await DataSourceLoader.CreateDataSourceAsync(url, linkedToken);

                // Replaces any prefix set earlier with the ID of the newly created data source.
                CachePrefix = dataSource.ID;

                // 2. 加载模型结构
                var loadResult = await ModelLoader.LoadModelAsync(dataSource, this, materialFlags, linkedToken);

                // A cancelled load or an empty root releases the data source and resets
                // initialization so a retry can happen. Neither OnLoadSuccess nor OnLoadFail fires
                // on this path.
                if (linkedToken.IsCancellationRequested || loadResult.Root == null)
                {
                    dataSource.CleanUp();
                    rootNode = null;

                    lock (initializationLock)
                    {
                        initialization = null;
                    }

                    return;
                }

                rootNode = loadResult.Root;
                
                // Only the top-level render children are cached here, not the whole tree.
                cachedNodes.Clear();
                foreach (var node in rootNode.RenderChildren) cachedNodes.Add(node);
                SetNodeCount((uint)ModelLoader.CountNodes(rootNode));

                var meshNodes = new List<StreamNode>();
                ModelLoader.CollectMeshNodes(rootNode, meshNodes);

                var snapshots = new List<NodeSnapshot>();
                // Each snapshot records the LOD chosen by SelectLod at this moment, and resources
                // are loaded for that LOD.
                foreach (var node in meshNodes)
                {
                    snapshots.Add(new NodeSnapshot(node, node.SelectLod()));
                }

                List<ModelResource> resources = null;
                try
                {
                    resources = await ModelLoader.LoadNodeResourcesAsync(snapshots, linkedToken);
                }
                catch (Exception)
                {
                    if (resources != null)
                        foreach (var resource in resources) resource.Dispose();

                    // On a resource-loading failure, the data source is cleaned up and any render
                    // objects under the root are destroyed before the model is reset for a retry.
                    dataSource?.CleanUp();
                    rootNode?.DestroyRenderObject();
                    rootNode = null;

                    lock (initializationLock)
                    {
                        initialization = null;
                    }

                    // An exception caused by cancellation ends the load quietly. Any other error
                    // is rethrown to the outer catch, which logs it and invokes OnLoadFail.
                    if (!linkedToken.IsCancellationRequested) throw;
                    return;
                }

                // If Discard ran while resources were loading, they are released and the model
                // never becomes initialized. Because initialization is not reset on this path, no
                // retry follows.
                if (this.IsDiscarded && resources != null)
                {
                    foreach (var resource in resources) resource.Dispose();
                    return;
                }

                // The material, layer and occlusion settings are read at build time. Changing them
                // after the load does not rebuild nodes that are already built.
                foreach (var resource in resources)
                {
                    ApplyNodeSettings(resource, debugSettings);
                }

                // The flag is set before the callback so that handlers already see the model as
                // initialized.
                IsInitialized = true;
                OnLoadSuccess?.Invoke();
            }
            catch (Exception e)
            {
                // The exception is not propagated. The task returned by EnsureInitialized
                // completes normally, and failures reach callers only through the log and
                // OnLoadFail.
                lock (initializationLock)
                {
                    initialization = null;
                }
                dataSource?.CleanUp();
                Debug.LogException(e);
                OnLoadFail?.Invoke(e);
            }
            finally
            {
                // The linked source is disposed on every path, including the early returns.
                linked?.Dispose();
            }
        }

        public Action OnLoadSuccess { get => onLoadSuccess; set => onLoadSuccess = value; }

        private Action<Exception> onLoadFail;

        public Action<Exception> OnLoadFail { get => onLoadFail; set => onLoadFail = value; }
        private void OnViewerCameraChanged(Camera oldReference, Camera newReference)
        {
            cameraChangedFrame = Time.frameCount;

            // Nodes are invalidated before CameraChanged fires, so handlers observe nodes that are
            // already invalid.
            InvalidateNodes();

            CameraChanged?.Invoke(oldReference, newReference);
        }

        /// <summary>
        /// 销毁模型，取消加载并释放根节点的渲染对象
        /// </summary>
        public void Discard()
        {
            // A second call returns at once because the source has already been cancelled and
            // nulled.
            if (IsDiscarded) return;

            // Cancelling first lets an in-flight load notice at its next token check, before the
            // render objects are destroyed.
            cancellationSource?.Cancel();
            cancellationSource?.Dispose();
            cancellationSource = null;

            // The root reference is kept; only its render objects are destroyed.
            if (rootNode != null) rootNode.DestroyRenderObject();
            IsDiscarded = true;
        }

        /// <summary>
        /// 使所有节点的状态失效，以便重新计算
        /// </summary>
        private void InvalidateNodes()
        {
            if (rootNode != null) InvalidateSubtree(rootNode);
            if (cachedNodes != null)
                foreach (var node in cachedNodes)
                {
                    node?.Invalidate();
                }
        }

        /// <summary>
        /// 递归使子树中的所有节点失效
        /// </summary>
        private void InvalidateSubtree(StreamNode node)
        {
            // Recursion goes through RenderChildren, so the call depth equals the depth of the
            // tree.
            if (node == null) return;

            node.Invalidate();

            if (node.RenderChildren != null && node.RenderChildren.Count > 0)
            {
                foreach (var child in node.RenderChildren) InvalidateSubtree(child);
            }
        }

        internal StreamNode GetRootNode() => rootNode;

        internal IDataSource GetDataSource() => dataSource;

        internal void ApplyNodeSettings(ModelResource resource, DebugSettings settings)
        {
            // Once the model is discarded, resources are no longer built into nodes.
            if (IsDiscarded) return;
            resource.node.Build(resource, material, transparentMaterial, materialFlags, UseOcclusionCulling, ModelLayer, OcclusionConfig, settings);
        }

        public static async Task<UnityEngine.Mesh> FetchColliderMesh(string url)
        {
            // A failed download yields null here, and the method returns null instead of a mesh.
            byte[] data = await DownloadCollider(url);
            if (data == null) return null;

            BoundingBox bounds = new BoundingBox(0, 0, 0, 1, 1, 2);

            // A default token is passed, so decoding cannot be cancelled.
            MeshSourceData source = await MeshDecoder.DecodeMeshDataAsync(data, bounds, default);

            var mesh = new UnityEngine.Mesh();

            // Unity's default 16-bit indices address at most 65535 vertices. For example, 70000
            // vertices switches to 32-bit. The format is set before the triangles are assigned so
            // that higher indices are accepted.
            if (source.Vertices != null && source.Vertices.Length > ushort.MaxValue)
            {
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }

            mesh.vertices = source.Vertices;
            mesh.triangles = source.Triangles;

            return mesh;
        }

        public static async System.Threading.Tasks.Task<byte[]> DownloadCollider(string url)
        {
            using (UnityWebRequest request = new UnityWebRequest(url, "GET", new DownloadHandlerBuffer(), (UploadHandler)null))
            {
                await request.SendWebRequest();

                // Network and HTTP errors both set request.error, so any failure returns null
                // rather than throwing. The request is disposed by the using block after the data
                // is read.
                if (request.error != null)
                {
                    return null;
                }

                return request.downloadHandler.data;
            }
        }

        /// <summary>
        /// A url that is empty or only whitespace counts as having no url.
        /// </summary>
        internal bool HasUrl() => !string.IsNullOrWhiteSpace(url);

        internal string GetStoredHashCode() => storedHashCode;

        private void SetStoredHashCode(string value) => storedHashCode = value;

        internal uint GetNodeCount() => nodeCount;

        private void SetNodeCount(uint value) => nodeCount = value;

        internal uint GetCachedNodeCount() => (uint)cachedNodes.Count;

        internal Vector3 GetViewerLocalPosition()
        {
            // Returns the origin when either the camera or the transform is missing, and also when
            // the transform throws.
            if (ViewerCamera == null || GeometryTransform == null)
            {
                return Vector3.zero;
            }

            try
            {
                // Maps the camera's world position into model space. For example, with the model
                // unrotated and unscaled at (10,0,0) and the camera at (12,0,0), the result is
                // (2,0,0).
                Matrix4x4 worldToLocal = GeometryTransform.worldToLocalMatrix;
                return worldToLocal.MultiplyPoint(ViewerCamera.transform.position);
            }
            catch (Exception e)
            {
                Debug.LogError(ErrorMessages.Messages.ViewerPositionFailed() + e.Message);
                return Vector3.zero;
            }
        }
    }
}

namespace App.Materials
{
    /// <summary>
    /// Pairs a node and its LOD with leased mesh and material references. The leases are released
    /// by Dispose.
    /// </summary>
    internal class ModelResource : IDisposable
    {
        public StreamNode node;

        public int lod;

        public Valsafen.TalvifenMaterial materialAsset;

        public Lease<LoadedMesh> meshLease;

        /// <summary>
        /// Material 引用
        /// </summary>
        public Lease<Material> materialLease;

        /// <summary>
        /// 析构函数，检测资源泄漏
        /// </summary>
        ~ModelResource()
        {
            // Warns only when a lease is still held. Dispose nulls both leases and suppresses
            // finalization, so disposed instances never reach this code.
            if (meshLease != null || materialLease != null)
            {
                Debug.LogWarning("LOD模型集体类泄漏的未释放资源：可能涉及资源泄漏");
            }
        }

        /// <summary>
        /// 释放持有的引用。
        /// </summary>
        public void Dispose()
        {
            // Calling Dispose again does nothing, because both leases are already null after the
            // first call.
            materialLease?.Dispose();
            meshLease?.Dispose();
            materialLease = null;
            meshLease = null;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns a new, empty TextureSet on every call, unrelated to the resource's state.
        /// </summary>
        public TextureSet CreateNodeInfo() => new TextureSet();
    }

    /// <summary>
    /// A plain field holder whose constructor sets nothing. The caller fills in the pixel buffer,
    /// the dimensions and the channel count.
    /// </summary>
    internal class DecodedImage
    {
        public byte[] pixels;

        public int width;

        public int height;

        public int channelCount;

        public DecodedImage()
        {
        }
    }
}
