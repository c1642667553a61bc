/*
 * Tests that stream a model end to end: each test builds a container of LOD wall meshes and JSON
 * metadata, writes it to a temporary folder served over HTTP, and creates camera, controller and
 * model objects inside Player.Run. Player.FramesUntil then advances frames until both children
 * have render objects. The assertions check the resulting skinned renderers, bind poses, bone
 * parenting and animation, or how LOD and visibility respond to occlusion. Every object created is
 * recorded so that Dispose can destroy it before the server and the folder are removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using App.Materials;
using Newtonsoft.Json.Linq;
using ModelRoot = SharpGLTF.Schema2.ModelRoot;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Num = System.Numerics;

namespace Valsafen.Tests
{
    // Skinned models (animations.glb through the glTFast stand-in, StreamNode.Build) and occlusion culling
    // (StreamingOcclusionCullingObject), each through the StreamController and StreamingModel components.
    [Collection("Player")]
    public class AnimationOcclusionTests : IDisposable
    {
        const int Layer = 9;
        /// <summary>
        /// xUnit creates one instance per test, so each test gets its own folder and server.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("valsafen-anim").FullName;
        readonly ModelServer.StaticFileServer server;
        readonly List<GameObject> objects = new List<GameObject>();

        public AnimationOcclusionTests() => server = new ModelServer.StaticFileServer(folder);

        public void Dispose()
        {
            Player.Run(() => objects.ForEach(UnityEngine.Object.Destroy));
            server.Dispose();
            Directory.Delete(folder, true);
        }

        // An upright grid in the plane z, x in [x0, x1], y in [y0, y1].
        static (Vector3[] positions, int[] triangles) Wall(float x0, float x1, float y0, float y1, float z, int cells)
        {
            // Grid's z coordinate, which spans 0 to 1, is stretched to [y0, y1] and its y is
            // dropped, so the flat grid stands upright at depth z. For example, p.z = 0.5 in
            // Wall(-1, 1, 0, 2, ...) gives y = 1.
            var (grid, triangles) = ContainerWriter.Grid(x0, x1, 0, 1, cells);
            return (grid.Select(p => new Vector3(p.x, y0 + (y1 - y0) * p.z, z)).ToArray(), triangles);
        }

        // A node whose LOD j is a wall of 2 * 4^(lods-1-j) triangles, written into the container.
        static JObject Node(ContainerWriter writer, string name, float x0, float x1, float y0, float y1, float z, int lods,
            Func<Vector3[], BoneWeight[]> weights = null)
        {
            // surfaceArea is the wall's own area, for example 6 × 6 = 36 for the front wall, and
            // the material list holds one entry per LOD.
            var node = new JObject { ["surfaceArea"] = (x1 - x0) * (y1 - y0), ["material"] = new JArray(Enumerable.Repeat("mat0", lods)) };
            var geometry = new JArray();
            var counts = new JArray();
            for (int j = 0; j < lods; j++)
            {
                // The cell count halves with each coarser LOD. With lods = 2, LOD 0 uses 2 cells
                // and LOD 1 uses 1.
                var (positions, triangles) = Wall(x0, x1, y0, y1, z, 1 << (lods - 1 - j));
                writer.Add(name + "_lod" + j + ".xrgm", MeshWriter.Write(positions, triangles, weights: weights?.Invoke(positions)));
                geometry.Add(name + "_lod" + j + ".xrgm");
                counts.Add(triangles.Length / 3);
                // This is overwritten on each pass, but every LOD spans the same rectangle, so the
                // box comes out the same.
                node["boundingBox"] = JObject.FromObject(MeshWriter.FileBounds(positions));
            }
            node["geometry"] = geometry;
            node["triangleCounts"] = counts;
            return node;
        }

        static ContainerWriter Model(params Func<ContainerWriter, JObject>[] children)
        {
            // The "hash" argument must match model.hashCode, which Start sets.
            var writer = new ContainerWriter(new JObject { ["version"] = "0.0.6", ["materials"] = new JObject { ["mat0"] = new JObject() }, ["textures"] = new JArray() }, "hash");
            var nodes = children.Select(c => c(writer)).ToArray();
            // The model bounds enclose 6 × 6 walls at z = 5 and z = 10, so they cover the nodes of
            // every test here.
            writer.Json["boundingBox"] = JObject.FromObject(MeshWriter.FileBounds(Wall(-3, 3, -3, 3, 5, 1).positions.Concat(Wall(-3, 3, -3, 3, 10, 1).positions).ToArray()));
            writer.Json["surfaceArea"] = 36;
            writer.Json["children"] = new JArray(nodes);
            return writer;
        }

        // Serves the container and starts a controller, a camera at cameraPosition and the model at the origin.
        (StreamingModel model, Camera camera) Start(ContainerWriter writer, bool occlusion, Vector3 cameraPosition, float maximumQuality = 0)
        {
            // The file name must match the url given to the model below.
            File.WriteAllBytes(Path.Combine(folder, "model.xrg"), writer.ToArray());
            var camera = new GameObject("camera").AddComponent<Camera>();
            camera.transform.position = cameraPosition;
            var controller = new GameObject("controller").AddComponent<StreamController>();
            controller.viewerCamera = camera;
            // The disk cache is off so that each test fetches the container from its own server.
            controller.enableDiskCache = false;
            controller.occlusionCulling = occlusion;
            controller.initOptions.MaximumQuality = maximumQuality;
            var model = new GameObject("model").AddComponent<StreamingModel>();
            model.streamController = controller;
            model.url = server.BaseUrl + "model.xrg";
            model.hashCode = "hash";
            model.occlusionCulling = occlusion;
            model.layer = Layer;
            // These objects are recorded for Dispose, which destroys them.
            objects.AddRange(new[] { camera.gameObject, controller.gameObject, model.gameObject });
            return (model, camera);
        }

        /// <summary>
        /// The null-conditionals give null until the model and its root node exist, so polling
        /// before loading finishes does not throw.
        /// </summary>
        static StreamNode Child(StreamingModel model, int i) => model.Model?.GetRootNode()?.RenderChildren[i];

        /// <summary>
        /// Once child 0 has a render object, the model is loaded, so child 1 is read without a null
        /// check; this assumes two render children.
        /// </summary>
        static bool Rendered(StreamingModel model) => Child(model, 0)?.HasRenderObject() == true && Child(model, 1).HasRenderObject();

        // armature (0) -> hip (1, turned and moved) -> hand (2); the skin's joints are [hand, hip], its skeleton the armature or none.
        static byte[] SkinnedGlb(bool skeleton = true)
        {
            var gltf = ModelRoot.CreateModel();
            var armature = gltf.UseScene("scene").CreateNode("armature");
            var hip = armature.CreateNode("hip");
            // System.Numerics multiplies row vectors, so the rotation of 0.5 rad about z is
            // applied before the translation to (1, 0.5, 0).
            hip.LocalMatrix = Num.Matrix4x4.CreateRotationZ(0.5f) * Num.Matrix4x4.CreateTranslation(1, 0.5f, 0);
            var hand = hip.CreateNode("hand");
            hand.LocalMatrix = Num.Matrix4x4.CreateTranslation(0, 2, 0);
            var skin = gltf.CreateSkin("skin");
            // Joint order sets the bone indices: 0 is the hand and 1 is the hip.
            // BoneWeight.boneIndex0 and the expected bones list both rely on this order.
            skin.BindJoints(Num.Matrix4x4.Identity, hand, hip);
            if (skeleton) skin.Skeleton = armature;
            // The hip turns from identity at 0 s to 1 rad about z at 1 s.
            gltf.CreateAnimation("wave").CreateRotationChannel(hip, new Dictionary<float, Num.Quaternion>
            {
                [0] = Num.Quaternion.Identity, [1] = Num.Quaternion.CreateFromAxisAngle(Num.Vector3.UnitZ, 1)
            });
            return gltf.WriteGLB().ToArray();
        }

        // "0": a skinned wall (its bottom on the hip, its top on the hand); "1": a wall attached to the hand (glbParentNode 2).
        static ContainerWriter SkinnedModel(byte[] animations)
        {
            var writer = Model(
                w => { var n = Node(w, "body", -1, 1, 0, 2, 5, 1, ps => ps.Select(p => new BoneWeight { boneIndex0 = p.y > 1 ? 0 : 1, weight0 = 1 }).ToArray()); n["skin"] = 0; return n; },
                w => { var n = Node(w, "prop", -0.5f, 0.5f, 0, 1, 0, 1); n["glbParentNode"] = 2; return n; });
            writer.Add("animations.glb", animations);
            return writer;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SkinnedModel_GetsBonesBindPosesAndAttachedNodes(bool skeleton)
        {
            Player.Run(() =>
            {
                var (model, _) = Start(SkinnedModel(SkinnedGlb(skeleton)), false, Vector3.zero);
                Assert.True(Player.FramesUntil(() => Rendered(model)));

                var body = Child(model, 0).RenderObject.GetComponent<SkinnedMeshRenderer>();
                Assert.Equal(new[] { "hand", "hip" }, body.bones.Select(b => b.name));
                Assert.Equal(skeleton ? "armature" : null, body.rootBone?.name);
                if (skeleton) Assert.Same(model.transform, body.rootBone.parent);
                Assert.Equal(2, body.sharedMesh.bindposes.Length);
                for (int i = 0; i < 2; i++)
                {
                    // In Unity space (x mirrored) each bind pose undoes its bone's world matrix.
                    var product = body.sharedMesh.bindposes[i] * body.bones[i].localToWorldMatrix;
                    for (int k = 0; k < 16; k++)
                        Assert.True(Math.Abs(product[k] - Matrix4x4.identity[k]) < 1e-4f, $"bone {i}: {product}");
                }
                // In the bind pose the hand's glTF x is 1 − 2·sin 0.5 ≈ 0.04, so a negative Unity
                // x shows the mirroring.
                Assert.True(body.bones[0].position.x < 0, "x is mirrored");

                var prop = Child(model, 1).RenderObject;
                // The prop is parented to the transform made for the hand node, not to the model
                // root.
                Assert.Same(body.bones[0], prop.transform.parent);
                Assert.Null(prop.GetComponent<SkinnedMeshRenderer>());
                var animation = model.GetComponent<Animation>();
                Assert.Equal("wave", animation.clip.name);
                Assert.True(animation.clip.legacy);
                Assert.True(animation.isPlaying);
            });
        }

        [Fact]
        public void CorruptAnimationBlock_LogsAnErrorAndLoadsUnskinned()
        {
            var errors = new List<string>();
            // Only errors are collected, and each add is guarded by a lock on the list.
            Action<LogType, string> logged = (type, text) => { if (type == LogType.Error) lock (errors) errors.Add(text); };
            Debug.StandInLogged += logged;
            try
            {
                Player.Run(() =>
                {
                    // These bytes are not a valid GLB. The geometry must still load, as plain
                    // meshes without bones or animation.
                    var (model, _) = Start(SkinnedModel(Encoding.ASCII.GetBytes("glTF, but not really")), false, Vector3.zero);
                    Assert.True(Player.FramesUntil(() => Rendered(model)));

                    Assert.Contains(ErrorMessages.Messages.AnimationGltfLoadFailed(), errors);
                    Assert.Null(Child(model, 0).RenderObject.GetComponent<SkinnedMeshRenderer>());
                    Assert.NotNull(Child(model, 0).RenderObject.GetComponent<MeshRenderer>());
                    // Without the GLB, the prop falls back to the model's own transform.
                    Assert.Same(model.transform, Child(model, 1).RenderObject.transform.parent);
                    Assert.Null(model.GetComponent<Animation>());
                });
            }
            finally
            {
                // Unsubscribing in finally keeps the handler from outliving this test when an
                // assertion throws.
                Debug.StandInLogged -= logged;
            }
        }

        // "0": a wall at z = 5 that hides "1", a smaller wall at z = 10, from a camera on the z axis before them.
        // MaximumQuality keeps the far camera at the coarse LODs; within CloseUpDistance everything visible refines.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Occlusion_HiddenNodeIsNotRefinedWhenTheCameraComesCloser(bool occlusion)
        {
            Player.Run(() =>
            {
                // The front wall is 6 × 6 at z = 5 and the back wall is 2 × 2 at z = 10; each has
                // 2 LODs, so LOD 0 is finer than LOD 1.
                var writer = Model(w => Node(w, "front", -3, 3, -3, 3, 5, 2), w => Node(w, "back", -1, 1, -1, 1, 10, 2));
                // The camera sits 35 units before the front wall, with MaximumQuality 1.
                var (model, camera) = Start(writer, occlusion, new Vector3(0, 0, -30), 1);
                Assert.True(Player.FramesUntil(() => Rendered(model)));
                // Extra frames give streaming time to settle, so the LOD 1 checks below do not
                // pass merely because refinement has not started yet.
                Player.Frames(30);
                StreamNode front = Child(model, 0), back = Child(model, 1);
                Assert.Equal(1, front.GetLod());
                Assert.Equal(1, back.GetLod());
                Assert.Equal(1.0, front.GetVisibility());
                // With occlusion on, the back wall is reported fully hidden; without it, fully
                // visible.
                Assert.Equal(occlusion ? 0.0 : 1.0, back.GetVisibility());

                // The camera is now 2 units before the front wall.
                camera.transform.position = new Vector3(0, 0, 3);
                Assert.True(Player.FramesUntil(() => front.GetLod() == 0));
                // The limit of 600 bounds the wait in the occlusion case, where LOD 0 is expected
                // never to arrive and FramesUntil returns false.
                Assert.Equal(!occlusion, Player.FramesUntil(() => back.GetLod() == 0, 600));
            });
        }
    }
}
