/*
 * Sets up the download cache and owns one StreamControllerImplementation that streams the models
 * registered with this component. Start configures the memory and disk cache and creates the
 * implementation. Each Update picks the viewer camera, falling back to Camera.main, and tells the
 * implementation when that camera changes. It then passes the registered models, the camera and a
 * cancellation token to the implementation. Update uses Implementation without a null check, so it
 * relies on Start having run first. OnDestroy cancels the token before tearing the implementation
 * down.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Valsafen
{
    /// <summary>
    /// Streams the registered StreamingModels for the viewer camera (or Camera.main) each frame.
    /// </summary>
    public class StreamController : MonoBehaviour
    {
        public StreamControllerImplementation.StreamControllerInitOptions initOptions = new StreamControllerImplementation.StreamControllerInitOptions();
        public HiddenNodeSettings hiddenNodeSettings = new HiddenNodeSettings();
        public StreamControllerImplementation.BoundingBoxOnlyConfig boundingBoxOnlyConfig = new StreamControllerImplementation.BoundingBoxOnlyConfig(true);

        public Camera viewerCamera;
        public bool occlusionCulling;

        public int memoryCacheSizeInMB = 50;
        public bool enableDiskCache = true;
        public int diskCacheSizeInMB = 512;

        internal StreamControllerImplementation Implementation { get; private set; }

        /// <summary>
        /// Models added through Register; this set is passed by reference to the implementation
        /// every frame, and the implementation diffs it against its own active set.
        /// </summary>
        readonly HashSet<ModelImplementation> models = new HashSet<ModelImplementation>();
        /// <summary>
        /// Shared by every iteration started from Update; cancelled only in OnDestroy.
        /// </summary>
        readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// Starts as null, so the first Update that finds a camera calls OnCameraChanged(null,
        /// cam).
        /// </summary>
        Camera currentCamera;

        // Start, not Awake: a host that adds the component sets its fields after AddComponent.
        void Start()
        {
            DownloadingCache.InitDiskCache(memoryCacheSizeInMB, enableDiskCache, diskCacheSizeInMB);
            Implementation = new StreamControllerImplementation(initOptions, boundingBoxOnlyConfig, hiddenNodeSettings);
        }

        internal void Register(ModelImplementation model)
        {
            // Every registered model gets the same bounding-box-only settings this controller
            // passes to the implementation.
            model.OcclusionConfig = boundingBoxOnlyConfig;
            models.Add(model);
        }

        internal void Unregister(ModelImplementation model) => models.Remove(model);

        void Update()
        {
            var cam = viewerCamera != null ? viewerCamera : Camera.main;
            if (cam != currentCamera)
            {
                Implementation.OnCameraChanged(currentCamera, cam);
                currentCamera = cam;
            }

            Implementation.Update(models, cam, cancellation.Token, occlusionCulling);
        }

        void OnDisable() => Implementation?.OnDisable();

        void OnDestroy()
        {
            cancellation.Cancel();
            Implementation?.OnDestroy();
        }
    }
}
