/*
 * Tests the streaming core in two ways. A Stage drives a real StreamControllerImplementation over
 * ModelImplementation instances that load a sample model from a local StaticFileServer. It calls
 * Update once per player frame while the test moves or turns the camera between waits. Other tests
 * build a StreamNode tree directly with Tree, using in-memory MeshLoader entries, and feed
 * hand-made SearchState or BudgetQueuePair values straight to Budget.AddPairs and
 * Budget.SelectPair. Most assertions read the current state as Rendered's "name@lod" string in
 * name order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using App.Materials;
using App.Meshes;
using ModelServer;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Valsafen.Tests
{
    // The streaming core: what StreamControllerImplementation.Update loads as the camera moves, and the rules of Budget.
    [Collection("Player")]
    public class StreamingTests
    {
        /// <summary>
        /// All three positions sit at x 1 over node "0" (x 0..2) and 0.5 up. Only the z distance to
        /// the model changes, from 50 units to near contact.
        /// </summary>
        static readonly Vector3 Far = new Vector3(1, 0.5f, -50), Middle = new Vector3(1, 0.5f, -3.5f), Close = new Vector3(1, 0.5f, -0.5f);
        /// <summary>
        /// A half turn about y, so the camera faces -z, away from the model it faced before.
        /// </summary>
        static readonly Quaternion Back = new Quaternion(0, 1, 0, 0);

        // A controller (budget 40 triangles, no refinement past cost 4000 when not close) streaming the sample model
        // served by the ModelServer: root -> nodes "0" (x 0..2), "1" (x 3..5) -> "0_0".., LODs of 32, 8 and 2 triangles.
        sealed class Stage : IDisposable
        {
            /// <summary>
            /// A Guid names the folder, so stages never share files.
            /// </summary>
            readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "streaming-" + Guid.NewGuid())).FullName;
            readonly StaticFileServer server;
            /// <summary>
            /// Passed to every Update and cancelled in Dispose before the server stops.
            /// </summary>
            readonly CancellationTokenSource cancellation = new CancellationTokenSource();
            public readonly StreamControllerImplementation Controller;
            /// <summary>
            /// This set is handed to each Update. A model taken out of it is discarded by the
            /// controller on a later Update.
            /// </summary>
            public readonly HashSet<ModelImplementation> Models = new HashSet<ModelImplementation>();
            public Camera Camera = new GameObject("viewer").AddComponent<Camera>();

            public Stage(HiddenNodeSettings hidden = null)
            {
                File.WriteAllBytes(Path.Combine(folder, "model.xrg"), ContainerWriter.SampleModel("hash", lods: 3).ToArray());
                server = new StaticFileServer(folder);
                // A budget of 40 triangles and a quality limit of 4000, the limits the assertions'
                // triangle counts are checked against.
                var options = new StreamControllerImplementation.StreamControllerInitOptions { TriangleBudget = 40, MaximumQuality = 4000 };
                // hidden is null except in the view test, which passes settings so that nodes out
                // of view get their renderers disabled.
                Controller = new StreamControllerImplementation(options, default, hidden);
                // The camera starts far away, so the first plan only needs coarse LODs.
                Camera.transform.position = Far;
            }

            public ModelImplementation Add(float x = 0)
            {
                // Each model gets a new GeometryTransform object, placed at x so that several
                // models can sit apart.
                var model = new ModelImplementation(server.BaseUrl + "model.xrg", "hash", null, null, default, new StreamingModelRuntimeOptions(), CancellationToken.None)
                {
                    GeometryTransform = new GameObject("model").transform,
                };
                model.GeometryTransform.position = new Vector3(x, 0, 0);
                Models.Add(model);
                return model;
            }

            /// <summary>
            /// One controller pass over all models from the current camera.
            /// </summary>
            public void Update() => Controller.Update(Models, Camera, cancellation.Token, false);

            // Frames, each after an Update, until the condition holds.
            public bool Until(Func<bool> condition, int frames = 3000) => Player.FramesUntil(() =>
            {
                // Update runs before the check, so each frame gets exactly one controller pass.
                Update();
                return condition();
            }, frames);

            /// <summary>
            /// The condition never holds, so this runs exactly the given number of frames, and the
            /// false result is dropped.
            /// </summary>
            public void Run(int frames) => Until(() => false, frames);

            public void Dispose()
            {
                cancellation.Cancel();
                server.Dispose();
                Directory.Delete(folder, true);
            }
        }

        static IEnumerable<StreamNode> RenderedNodes(ModelImplementation model) =>
            model.GetRootNode() == null ? Enumerable.Empty<StreamNode>() : ModelLoader.GetDescendants(model.GetRootNode()).Where(n => n.HasRenderObject());

        // "name@lod" of each rendered node, in name order.
        static string Rendered(ModelImplementation model) =>
            string.Join(" ", RenderedNodes(model).Select(n => n.Name + "@" + n.GetLod()).OrderBy(s => s, StringComparer.Ordinal));

        /// <summary>
        /// The triangle total is each rendered node's geometry weight at its current LOD; for
        /// example, "0@1 1@2" gives 8 + 2 = 10.
        /// </summary>
        static int Triangles(ModelImplementation model) => RenderedNodes(model).Sum(n => n.GetGeometryWeight(n.GetLod()));

        [Fact]
        public void Approach_BringsTheFinestLodThenTheChildren_WithinTheBudget()
        {
            Player.Run(() =>
            {
                using var stage = new Stage();
                var model = stage.Add();
                Assert.True(stage.Until(() => model.IsInitialized));
                stage.Run(30);
                // From far away, each top node shows its coarsest LOD of 2 triangles.
                Assert.Equal("0@2 1@2", Rendered(model));

                stage.Camera.transform.position = Middle;
                // At middle distance node 0 is refined to its finest LOD while node 1 may stay
                // coarser. At close range node 0 is replaced by its children.
                Assert.True(stage.Until(() => Rendered(model).StartsWith("0@0 ")));
                stage.Camera.transform.position = Close;
                Assert.True(stage.Until(() => Rendered(model).StartsWith("0_0@")));
                stage.Run(60);

                // Once the children render, node 0's own render object is gone.
                Assert.False(model.GetRootNode().RenderChildren[0].HasRenderObject());
                // Budget plus the last step (node 0's finest LOD, 24 triangles more than the one before).
                Assert.InRange(Triangles(model), 10, 40 + 24);
            });
        }

        [Fact]
        public void RetreatOrLowerBudget_BringCoarserLods_AndASpikeIsLogged()
        {
            Player.Run(() =>
            {
                using var stage = new Stage();
                stage.Camera.transform.position = Close;
                var model = stage.Add();
                Assert.True(stage.Until(() => Rendered(model).StartsWith("0_0@")));
                // Sixty more frames let the close view settle before the budget changes.
                stage.Run(60);
                var warnings = new List<string>();
                // Only warnings are kept. The handler is removed in finally so that later tests do
                // not feed it.
                Action<LogType, string> record = (type, text) => { if (type == LogType.Warning) warnings.Add(text); };
                Debug.StandInLogged += record;
                try
                {
                    // InitOptions is read on each Update, so the lower budget applies on the next
                    // pass.
                    stage.Controller.InitOptions.TriangleBudget = 10;
                    // Ten triangles fit exactly as node 0 at LOD 1 (8) plus node 1 at LOD 2 (2).
                    Assert.True(stage.Until(() => Rendered(model) == "0@1 1@2"));
                }
                finally
                {
                    Debug.StandInLogged -= record;
                }

                // Exceeding the new budget logs a warning that names it.
                Assert.Contains(warnings, w => w.Contains("exceeds the budget 10"));
                stage.Camera.transform.position = Far;
                // Moving far away again returns both nodes to their coarsest LOD.
                Assert.True(stage.Until(() => Rendered(model) == "0@2 1@2"));
            });
        }

        [Fact]
        public void View_NodeOutsideIsNotRefined_AndItsRendererIsDisabledUntilTheCameraTurnsBack()
        {
            Player.Run(() =>
            {
                using var stage = new Stage(new HiddenNodeSettings());
                var model = stage.Add();
                Assert.True(stage.Until(() => model.IsInitialized));
                // Node 1's renderer is taken while its render object exists after initialisation.
                var other = model.GetRootNode().RenderChildren[1].RenderObject.GetComponent<Renderer>();

                stage.Camera.transform.position = Close;
                stage.Camera.transform.rotation = Back;
                stage.Run(60);

                // With the camera turned away, nothing is refined even at close range, and node
                // 1's renderer stays off.
                Assert.Equal("0@2 1@2", Rendered(model));
                Assert.False(other.enabled);
                stage.Camera.transform.rotation = Quaternion.identity;
                Assert.True(stage.Until(() => Rendered(model).StartsWith("0_0@")));
                Assert.True(other.enabled);
            });
        }

        [Fact]
        public void CameraChange_RemovedModel_AndOnDestroy()
        {
            Player.Run(() =>
            {
                using var stage = new Stage();
                var first = stage.Add();
                var second = stage.Add(10);
                Assert.True(stage.Until(() => first.IsInitialized && second.IsInitialized));
                stage.Run(30);

                // A new camera: the next Update plans at once, although this frame's turn is taken.
                var close = new GameObject("close").AddComponent<Camera>();
                close.transform.position = Close;
                // Refresh uses up this frame's scheduler turn, so the following Update shows that
                // OnCameraChanged makes the controller plan anyway.
                stage.Controller.frameScheduler.Refresh();
                stage.Controller.OnCameraChanged(stage.Camera, close);
                stage.Camera = close;
                stage.Update();
                // The new camera reaches the models, and the plan has started downloads.
                Assert.Same(close, first.ViewerCamera);
                Assert.True(stage.Controller.CurrentDownloadSize > 0);

                var objects = RenderedNodes(first).Select(n => n.RenderObject).ToList();
                // Once taken out of the set, the model is discarded within five Updates and all
                // its render objects are destroyed.
                stage.Models.Remove(first);
                Assert.True(stage.Until(() => objects.All(o => o == null), 5));
                Assert.True(first.IsDiscarded);
                Assert.Empty(RenderedNodes(first));

                var writes = 0;
                // CheckAndWriteMeta is replaced by a counter, and Reinitialize in finally restores
                // the cache for other tests.
                DownloadingCache.CheckAndWriteMeta = () => writes++;
                try
                {
                    stage.Controller.OnDestroy();
                }
                finally
                {
                    DownloadingCache.Reinitialize();
                }

                // OnDestroy writes the cache metadata once and discards the models it still holds.
                Assert.Equal(1, writes);
                Assert.True(second.IsDiscarded);
                Assert.Empty(RenderedNodes(second));
            });
        }

        [Fact]
        public void RemovingTheLastModel_DiscardsIt()
        {
            Player.Run(() =>
            {
                using var stage = new Stage();
                var model = stage.Add();
                Assert.True(stage.Until(() => model.IsInitialized));
                var objects = RenderedNodes(model).Select(n => n.RenderObject).ToList();
                // Removing the only model leaves an empty set, and Update still discards that
                // model.
                stage.Models.Remove(model);
                Assert.True(stage.Until(() => objects.All(o => o == null), 5));
                Assert.True(model.IsDiscarded);
            });
        }

        // A node spanning x [x0, x1] with LODs of these triangle counts (finest first); LOD i's mesh block has 3000 / 10^i bytes.
        static XrgJson.ModelNode Json(float x0, float x1, int[] triangles, params XrgJson.ModelNode[] children) => new XrgJson.ModelNode
        {
            boundingBox = new BoundingBox(-x1, 0, 0, -x0, 1, 2),
            geometry = triangles.Select((_, i) => "g" + i + ".xrgm").ToArray(),
            material = triangles.Select(_ => "m").ToArray(),
            triangleCounts = triangles,
            children = children,
        };

        // Root (no geometry) -> "0" (x 0..2), "1" (x 3..5), "2" (x 6..8), each of 32, 8 and 2 triangles -> two halves alike.
        static StreamNode Tree(Vector3 viewer)
        {
            // Triangle counts run finest first, so LOD 0 has 32, LOD 1 has 8 and LOD 2 has 2.
            var lods = new[] { 32, 8, 2 };
            // Each tree gets its own camera at viewer, which sets the distance ordering.
            var camera = new GameObject("viewer").AddComponent<Camera>();
            camera.transform.position = viewer;
            var model = new ModelImplementation("http://127.0.0.1/model", "hash", null, null, default, new StreamingModelRuntimeOptions(), CancellationToken.None)
            {
                GeometryTransform = new GameObject("model").transform,
                ViewerCamera = camera,
            };
            // Mesh blocks by LOD are "g0.xrgm" at 3000 bytes, "g1.xrgm" at 300 and "g2.xrgm" at
            // 30; the pairs' SizeInBytes sums these.
            var meshes = Enumerable.Range(0, 3).ToDictionary(i => "g" + i + ".xrgm", i => new MeshLoader("", new BlockInfo(0, 3000 / (long)Math.Pow(10, i), "g" + i + ".xrgm", 0, false)));
            // Node i spans x [3i, 3i+2], with halves [3i, 3i+1] and [3i+1, 3i+2]. The root gets no
            // triangle counts and so no geometry.
            var json = Json(0, 8, new int[0], Enumerable.Range(0, 3).Select(i => Json(3 * i, 3 * i + 2, lods, Json(3 * i, 3 * i + 1, lods), Json(3 * i + 1, 3 * i + 2, lods))).ToArray());
            // Material "m" maps to null and the texture map is empty. The mesh loaders have loaded
            // nothing, which the Build test relies on.
            return new StreamNode(null, model, "", json, new Dictionary<string, CachedTexture>(), meshes, new Dictionary<string, TalvifenMaterial>(),
                new Dictionary<string, MaterialBuilder> { ["m"] = null }, null, default);
        }

        /// <summary>
        /// Children is null, not empty, when none are given.
        /// </summary>
        static SearchState State(StreamNode node, int lod, params SearchState[] children) =>
            new SearchState { Node = node, Lod = lod, Children = children.Length > 0 ? children.ToList() : null };

        /// <summary>
        /// Snapshots are written as "name@lod", in list order.
        /// </summary>
        static string Describe(List<NodeSnapshot> items) => string.Join(" ", items.Select(i => i.node.Name + "@" + i.lod));

        [Fact]
        public void BudgetAddPairs_PairsForAnotherLodSplitAndMerge_InDistanceOrder()
        {
            // The viewer at x 7 is inside node "2"'s span, so pairs come out nearest first: "2",
            // then "1", then "0".
            var root = Tree(new Vector3(7, 0.5f, -1));
            StreamNode a = root.RenderChildren[0], b = root.RenderChildren[1], c = root.RenderChildren[2];
            // In current, "0" is at LOD 2, "1" is split into children at LODs 1 and 0, and "2" is
            // at LOD 1. In target, "0" is finer at LOD 0, "1" is merged at LOD 1, and "2" is split
            // into children at LODs 2 and 1.
            var current = State(root, -1, State(a, 2), State(b, -1, State(b.RenderChildren[0], 1), State(b.RenderChildren[1], 0)), State(c, 1));
            var target = State(root, 0, State(a, 0), State(b, 1), State(c, 0, State(c.RenderChildren[0], 2), State(c.RenderChildren[1], 1)));
            var queue = new List<Budget.BudgetQueuePair>();

            Budget.AddPairs(current, target, queue, false, null, null, null);

            // Splitting "2" loads 2 + 8 triangles, drops 8 and costs 30 + 300 bytes. Merging "1"
            // loads 8, drops 8 + 32 and costs 300 bytes. Refining "0" swaps 2 triangles for 32 and
            // costs 3000 bytes. The root's change from -1 to 0 gives no pair.
            Assert.Equal(new[]
            {
                ("2_0@2 2_1@1", "2@1", 2 + 8 - 8, 330L),
                ("1@1", "1_0@1 1_1@0", 8 - 8 - 32, 300L),
                ("0@0", "0@2", 32 - 2, 3000L),
            }, queue.Select(p => (Describe(p.ToLoad), Describe(p.ToDestroy), p.TriangleDelta, p.SizeInBytes)));
            queue.Clear();
            // Identical current and target states give no pairs.
            Budget.AddPairs(current, current, queue, false, null, null, null);
            Assert.Empty(queue);

            // A hidden node is made coarser, never finer.
            c.SetOverridden(true);
            // With "2" overridden, only the coarser change from 0 to 2 is queued; the finer change
            // from 2 to 0 adds nothing.
            Budget.AddPairs(State(root, -1, State(c, 0)), State(root, -1, State(c, 2)), queue, false, null, null, null);
            Budget.AddPairs(State(root, -1, State(c, 2)), State(root, -1, State(c, 0)), queue, false, null, null, null);
            Assert.Equal(new[] { "2@2 2@0" }, queue.Select(p => Describe(p.ToLoad) + " " + Describe(p.ToDestroy)));
        }

        [Fact]
        public void StreamNodeBuild_WithoutALoadedMesh_BuildsNothing()
        {
            var node = Tree(Far).RenderChildren[0];
            // Without a loaded mesh, Build returns false and the node's LOD stays -1.
            Assert.False(node.Build(null, null, null, default, false, 0, default, null));
            Assert.Equal(-1, node.GetLod());
        }

        /// <summary>
        /// SizeInBytes stays unset, because SelectPair is checked on TriangleDelta alone.
        /// </summary>
        static Budget.BudgetQueuePair Pair(int triangleDelta, NodeSnapshot toLoad, params NodeSnapshot[] toDestroy) =>
            new Budget.BudgetQueuePair { ToLoad = new List<NodeSnapshot> { toLoad }, ToDestroy = toDestroy.ToList(), TriangleDelta = triangleDelta };

        [Fact]
        public void BudgetSelectPair_UnderBudgetAddsDetail_OverBudgetRemovesTheMost()
        {
            var root = Tree(Far);
            StreamNode a = root.RenderChildren[0], b = root.RenderChildren[1], c = root.RenderChildren[2];
            // small moves "1" to a coarser LOD (-6), finer raises "2" to LOD 0 (+30), and merge
            // joins "0"'s children (-56). firstLevel only loads and destroys nothing.
            var small = Pair(-6, new NodeSnapshot(b, 2), new NodeSnapshot(b, 1));
            var finer = Pair(30, new NodeSnapshot(c, 0), new NodeSnapshot(c, 2));
            var merge = Pair(-56, new NodeSnapshot(a, 1), new NodeSnapshot(a.RenderChildren[0], 0), new NodeSnapshot(a.RenderChildren[1], 0));
            var firstLevel = Pair(2, new NodeSnapshot(b, 2));
            var queue = new List<Budget.BudgetQueuePair> { small, finer, merge };
            var settings = new HiddenNodeSettings();

            // Under budget the largest delta wins: 30, or -6 when no pair adds triangles. Over
            // budget the largest cut wins: -56.
            Assert.Equal(30, Budget.SelectPair(queue, false, null)?.TriangleDelta);
            Assert.Equal(-56, Budget.SelectPair(queue, true, null)?.TriangleDelta);
            Assert.Equal(-6, Budget.SelectPair(new List<Budget.BudgetQueuePair> { small, merge }, false, null)?.TriangleDelta);
            queue.Add(firstLevel);
            // With settings as constructed, the load-only pair is chosen even over budget. Turning
            // allowHighPriorityBudgetOverride off brings back the largest cut.
            Assert.Equal(2, Budget.SelectPair(queue, true, settings)?.TriangleDelta);
            settings.allowHighPriorityBudgetOverride = false;
            Assert.Equal(-56, Budget.SelectPair(queue, true, settings)?.TriangleDelta);
            // Over budget with only additions, or with an empty queue, nothing is chosen.
            Assert.Null(Budget.SelectPair(new List<Budget.BudgetQueuePair> { finer }, true, null));
            Assert.Null(Budget.SelectPair(new List<Budget.BudgetQueuePair>(), false, null));
        }

        /// <summary>
        /// A frame counter the test sets by hand.
        /// </summary>
        sealed class Frames : IFrameProvider
        {
            public int FrameCount { get; set; }
        }

        [Fact]
        public void FrameScheduler_RefreshesOnceEveryCapacityFrames_AndAtOnceAfterReset()
        {
            var frames = new Frames { FrameCount = 5 };
            // A capacity of 10, so refreshes fall 10 frames apart.
            var scheduler = new FrameScheduler(frames, 10);
            var refreshed = new List<int>();

            for (; frames.FrameCount < 40; frames.FrameCount++)
            {
                if (frames.FrameCount == 22) scheduler.Reset();
                if (scheduler.Refresh()) refreshed.Add(frames.FrameCount);
            }

            // 5 is the first call and 15 comes ten frames later. Reset at 22 refreshes at once and
            // restarts the count, which gives 32 rather than 25.
            Assert.Equal(new[] { 5, 15, 22, 32 }, refreshed);
        }

        [Fact]
        public void GetSquaredDistanceTo_IsTheSquaredDistanceToTheNearestLeafBox()
        {
            // From (6, 3, -2), node "1"'s nearest leaf box gives dx = 6 - 5 = 1, dy = 3 - 1 = 2
            // and dz = 0 - (-2) = 2, so the result is 1 + 4 + 4 = 9.
            var node = Tree(Far).RenderChildren[1];

            // Leaves x 3..4 and 4..5 (y 0..1, z 0..2).
            Assert.Equal(1 + 4 + 4, node.GetSquaredDistanceTo(new Vector3(6, 3, -2)), 4);
            // A point inside a leaf box is at distance 0.
            Assert.Equal(0, node.GetSquaredDistanceTo(new Vector3(3.5f, 0.5f, 1)));
        }
    }
}
