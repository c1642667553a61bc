using App.Materials;
using Unity.Jobs;
using UnityEngine;

namespace Valsafen
{
    /// <summary>
    /// Occluder and occludee of a rendered node: a MeshCollider on the model's layer, and the share of the node's box
    /// that the viewer camera sees past the other colliders.
    /// </summary>
    internal class StreamingOcclusionCullingObject : MonoBehaviour
    {
        public struct MeshColliderData
        {
            public Mesh ColliderMesh;
            public JobHandle BakeMeshJobHandle;
        }

        private BoundingBox localBox;
        private ModelImplementation model;
        private StreamNode node;
        private double visibility;
        /// <summary>
        /// Starts at -1 so the first read never matches Time.frameCount and always casts rays.
        /// </summary>
        private int visibilityFrame = -1;

        public void Initialize(BoundingBox localBox, ModelImplementation model, MeshColliderData data,
            StreamControllerImplementation.BoundingBoxOnlyConfig bboxConfig)
        {
            this.localBox = localBox;
            this.model = model;
            // Waits for the bake job to finish so the mesh is not handed to the collider while the
            // job still uses it.
            data.BakeMeshJobHandle.Complete();
            gameObject.AddComponent<MeshCollider>().sharedMesh = data.ColliderMesh;
        }

        public void SetStreamNode(StreamNode node) => this.node = node;

        /// <summary>
        /// Share (0..1) of the sample points of the node's world box (its centre and corners) that a ray from the
        /// viewer camera reaches before any other collider on the model's layer; 1 without a camera.
        /// </summary>
        public double Visibility
        {
            get
            {
                var camera = model?.ViewerCamera;
                if (camera == null || node == null)
                    return 1.0;
                // Cached per frame: repeated reads in one frame reuse the result and cast no
                // further rays.
                if (visibilityFrame == Time.frameCount)
                    return visibility;
                visibilityFrame = Time.frameCount;
                var box = localBox.ToWorldBounds(transform);
                var origin = camera.transform.position;
                int reached = 0;
                for (int i = 0; i < 9; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z; i = 5 (binary 101) gives
                    // the corner (+x, -y, +z), and i = 8 is the centre.
                    var point = i == 8 ? box.center : box.center + Vector3.Scale(box.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var direction = point - origin;
                    // The ray stops at the sample point and only hits the model's layer. A point
                    // counts as reached if nothing is hit or the first hit is the node's own
                    // render object.
                    if (!Physics.Raycast(origin, direction, out RaycastHit hit, direction.magnitude, 1 << model.ModelLayer)
                        || hit.collider.gameObject == node.RenderObject)
                        reached++;
                }
                // For example, 6 of 9 points reached gives about 0.667.
                visibility = reached / 9.0;
                return visibility;
            }
        }
    }
}
