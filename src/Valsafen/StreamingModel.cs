using App.Materials;
using UnityEngine;

namespace Valsafen
{
    /// <summary>
    /// A streamed model under this transform; the StreamController streams it while this component is enabled.
    /// </summary>
    public class StreamingModel : MonoBehaviour
    {
        public StreamController streamController;
        public string url;
        public string hashCode;
        public Material material;
        public Material transparentMaterial;
        public MaterialFlags materialFlags = new MaterialFlags { normals = NormalsMode.OriginalVertexNormals, lightProbeUsage = true };
        public StreamingModelRuntimeOptions runtimeOptions = new StreamingModelRuntimeOptions();
        public float quality = 4;
        public bool occlusionCulling;
        public int layer;

        public ModelImplementation Model { get; private set; }

        bool started;

        // From Start on, not Awake/OnEnable: a host that adds the component sets its fields after AddComponent.
        void Start()
        {
            started = true;
            OnEnable();
        }

        void OnEnable()
        {
            // OnEnable runs before Start on the first enable; this guard skips that call so Start
            // makes the first registration.
            if (!started) return;
            Model = new ModelImplementation(url, hashCode, material, transparentMaterial, materialFlags, runtimeOptions, default)
            {
                GeometryTransform = transform,
                Quality = quality,
                UseOcclusionCulling = occlusionCulling,
                ModelLayer = layer
            };
            // Registers a new model on each enable; OnDisable discards it, so every enable/disable
            // cycle builds a fresh ModelImplementation from the current fields.
            streamController.Register(Model);
        }

        void OnDisable()
        {
            // A component disabled before Start never registered a model, so there is nothing to
            // release.
            if (Model == null) return;
            // Unregistered before Discard, so the controller no longer holds the model when it is
            // discarded.
            streamController.Unregister(Model);
            Model.Discard();
            Model = null;
        }
    }
}
