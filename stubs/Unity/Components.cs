// Stand-in for Unity's built-in components: Camera, renderers, MeshFilter, legacy Animation, colliders, and
// Physics raycasts (against the colliders' world-space bounds, not their triangles).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();

        public float fieldOfView { get; set; } = 60f;

        // Camera space looks down -Z; the transform's scale does not count, as in Unity.
        public Matrix4x4 worldToCameraMatrix =>
            Matrix4x4.Scale(new Vector3(1, 1, -1)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        // Unity's default clip planes (0.3, 1000) and the screen's aspect.
        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, (float)Screen.width / Screen.height, 0.3f, 1000f);

        // The most recently created enabled camera (Unity: the first enabled one tagged MainCamera).
        public static Camera main
        {
            get
            {
                lock (cameras)
                    for (int i = cameras.Count - 1; i >= 0; i--)
                        if (cameras[i].enabled) return cameras[i];
                return null;
            }
        }

        internal override void Added()
        {
            lock (cameras) cameras.Add(this);
        }

        internal override void OnDestroyInternal()
        {
            lock (cameras) cameras.Remove(this);
            base.OnDestroyInternal();
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    // length: set by whoever builds the clip (the glTF stand-in); Unity computes it from the curves.
    public sealed class AnimationClip : Object
    {
        public bool legacy { get; set; }
        public float length { get; set; }
    }

    // Legacy animation: keeps its clips and plays the default one once, for its length in game time; it samples no curves.
    public sealed class Animation : Behaviour
    {
        readonly Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();
        AnimationClip playing;
        double startTime;

        public AnimationClip clip { get; set; }
        public bool isPlaying => !(playing is null) && Time.timeAsDouble - startTime < playing.length;

        public void AddClip(AnimationClip clip, string newName) => clips[newName] = clip;

        public bool Play()
        {
            if (clip is null) return false;
            playing = clip;
            startTime = Time.timeAsDouble;
            return true;
        }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();

        public bool enabled { get; set; } = true;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        internal override void Added()
        {
            lock (all) all.Add(this);
        }

        internal override void OnDestroyInternal()
        {
            lock (all) all.Remove(this);
            base.OnDestroyInternal();
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds => Physics.ToWorld(sharedMesh, transform);
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        // Unity prepares the mesh's collision data here; raycasts of the stand-in need none.
        public static void BakeMesh(int meshID, bool convex) { }

        // The nearest enabled collider in layerMask whose world box the ray enters
        // (a box that holds the origin is not hit, as in Unity).
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default;
            Collider[] colliders;
            lock (Collider.all) colliders = Collider.all.ToArray();
            Vector3 o = origin, d = direction.normalized;
            if (d == Vector3.zero) return false;
            float best = maxDistance;
            foreach (var c in colliders)
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                var b = c.bounds;
                Vector3 min = b.min, max = b.max;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                for (int i = 0; i < 3; i++)
                {
                    if (d[i] == 0)
                    {
                        if (o[i] < min[i] || o[i] > max[i]) exit = float.NegativeInfinity;
                        continue;
                    }
                    float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    enter = Math.Max(enter, t1);
                    exit = Math.Min(exit, t2);
                }
                if (enter > exit || enter < 0 || enter > best) continue;
                best = enter;
                hitInfo = new RaycastHit { collider = c };
            }
            return !(hitInfo.collider is null);
        }

        // A mesh's local bounds carried into world space through the transform (an empty box at it without a mesh).
        internal static Bounds ToWorld(Mesh mesh, Transform space)
        {
            if (mesh is null) return new Bounds(space.position, Vector3.zero);
            var m = space.localToWorldMatrix;
            Bounds local = mesh.bounds;
            Vector3 c = local.center, e = local.extents;
            var extents = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(m.MultiplyPoint3x4(c), extents * 2);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }

    public abstract class RenderPipelineAsset : Object { }

    public static class GraphicsSettings
    {
        // null: the built-in render pipeline.
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
    }
}
