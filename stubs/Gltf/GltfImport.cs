// Stand-in for glTFast (com.unity.cloud.gltfast, here in namespace Valsafen.GLTFast): loads a binary glTF (.glb)
// through NuGet SharpGLTF.Core, converts it to Unity's left-handed space (x mirrored, as MeshDecoder does) and
// instantiates its scene's nodes and legacy animation clips through an IInstantiator. Meshes, materials and
// textures of the file are not imported: the model's geometry comes from its own container.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SharpGLTF.Schema2;
using UnityEngine;

namespace Valsafen.GLTFast
{
    public interface IDownloadProvider { }

    public interface IDeferAgent { }

    // glTFast spreads its work over frames by a time budget; the stand-in loads in one go.
    public class TimeBudgetPerFrameDeferAgent : MonoBehaviour, IDeferAgent { }

    public enum AnimationMethod { None, Legacy }

    public class ImportSettings
    {
        public AnimationMethod AnimationMethod { get; set; }
    }

    public class MeshResult { }

    public interface IInstantiator
    {
        void BeginScene(string name, uint[] rootNodeIndices);
        void CreateNode(uint nodeIndex, uint? parentIndex, Vector3 position, Quaternion rotation, Vector3 scale);
        void SetNodeName(uint nodeIndex, string name);
        void AddAnimation(AnimationClip[] animationClips);
        void EndScene(uint[] rootNodeIndices);
    }

    public class GltfImport
    {
        ModelRoot model;
        Schema.Root root;
        ImportSettings settings;

        public GltfImport(IDownloadProvider downloadProvider = null, IDeferAgent deferAgent = null) { }

        public Task<bool> LoadGltfBinary(byte[] bytes, Uri uri = null, ImportSettings importSettings = null, CancellationToken cancellationToken = default)
        {
            try
            {
                model = ModelRoot.ParseGLB(new ArraySegment<byte>(bytes));
            }
            catch (Exception e)
            {
                Debug.LogError(e.Message);
                return Task.FromResult(false);
            }
            settings = importSettings ?? new ImportSettings();
            root = new Schema.Root
            {
                Skins = model.LogicalSkins.Select(s => new Schema.Skin
                {
                    joints = s.Joints.Select(j => (uint)j.LogicalIndex).ToArray(),
                    skeleton = s.Skeleton?.LogicalIndex ?? -1
                }).ToArray()
            };
            return Task.FromResult(true);
        }

        public Schema.Root GetSourceRoot() => root;

        // The skin's inverse bind matrices in Unity space.
        public Matrix4x4[] GetBindPoses(int skinId) => model.LogicalSkins[skinId].InverseBindMatrices.Select(ToUnity).ToArray();

        public Task<bool> InstantiateSceneAsync(IInstantiator instantiator, int sceneIndex, CancellationToken cancellationToken = default)
        {
            if (model == null || sceneIndex < 0 || sceneIndex >= model.LogicalScenes.Count)
                return Task.FromResult(false);
            var scene = model.LogicalScenes[sceneIndex];
            uint[] rootIndices = scene.VisualChildren.Select(n => (uint)n.LogicalIndex).ToArray();
            instantiator.BeginScene(scene.Name, rootIndices);
            foreach (var node in scene.VisualChildren)
                CreateNodes(instantiator, node, null);
            if (settings.AnimationMethod == AnimationMethod.Legacy && model.LogicalAnimations.Count > 0)
                instantiator.AddAnimation(model.LogicalAnimations.Select(a => new AnimationClip { name = a.Name ?? "Animation" + a.LogicalIndex, legacy = true, length = a.Duration }).ToArray());
            instantiator.EndScene(rootIndices);
            return Task.FromResult(true);
        }

        // Parents before children, as glTFast does.
        static void CreateNodes(IInstantiator instantiator, Node node, uint? parent)
        {
            var t = node.LocalTransform.GetDecomposed();
            var index = (uint)node.LogicalIndex;
            instantiator.CreateNode(index, parent,
                new Vector3(-t.Translation.X, t.Translation.Y, t.Translation.Z),
                new Quaternion(t.Rotation.X, -t.Rotation.Y, -t.Rotation.Z, t.Rotation.W),
                new Vector3(t.Scale.X, t.Scale.Y, t.Scale.Z));
            instantiator.SetNodeName(index, node.Name);
            foreach (var child in node.VisualChildren)
                CreateNodes(instantiator, child, index);
        }

        // Mirrors x: M' = S M S with S = diag(-1, 1, 1, 1), i.e. negates the entries with exactly one index 0.
        // System.Numerics is row-major with row vectors, so its fields in order are Unity's column-major layout.
        static Matrix4x4 ToUnity(System.Numerics.Matrix4x4 m)
        {
            float[] a = { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 };
            var u = new Matrix4x4();
            for (int k = 0; k < 16; k++)
                u[k] = (k % 4 == 0) != (k < 4) ? -a[k] : a[k];
            return u;
        }
    }

    namespace Schema
    {
        public class Root
        {
            public Skin[] Skins;
        }

        public class Skin
        {
            public uint[] joints;
            public int skeleton = -1;
        }
    }
}
