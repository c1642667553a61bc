/*
 * Checks the Unity-facing start of streaming against a sample model that a local HTTP server
 * serves from a temporary folder. Each test runs its body on the player thread through Player.Run.
 * Start builds a camera, a StreamController and a StreamingModel. The tests then advance frames
 * with Player.Frame, Frames and FramesUntil until a loading condition holds. Start records the
 * created GameObjects in objects, and Dispose destroys them on the player thread before it stops
 * the server and deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Materials;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace Valsafen.Tests
{
    // The start: StreamController and StreamingModel as the Player drives them, XrgDebugStatistics, and PlayerLoopUpdater.
    [Collection("Player")]
    public class StartTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own temporary folder
        /// and server.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("valsafen-start").FullName;
        readonly ModelServer.StaticFileServer server;
        /// <summary>
        /// This stays empty until Start runs, so Dispose also works for a test that never calls
        /// Start.
        /// </summary>
        GameObject[] objects = new GameObject[0];

        public StartTests()
        {
            // The hash written into the container is the same one Start later gives the model as
            // hashCode.
            File.WriteAllBytes(Path.Combine(folder, "model.xrg"), ContainerWriter.SampleModel("hash").ToArray());
            server = new ModelServer.StaticFileServer(folder);
        }

        public void Dispose()
        {
            // Unity objects are destroyed on the player thread, and the server is closed before
            // its folder is deleted recursively.
            Player.Run(() => Array.ForEach(objects, UnityEngine.Object.Destroy));
            server.Dispose();
            Directory.Delete(folder, true);
        }

        // A camera looking at the sample model, placed at x = 10, and the two components as a host adds them.
        (StreamingModel model, StreamController controller) Start()
        {
            var camera = new GameObject("camera").AddComponent<Camera>();
            // The default rotation faces +z, so from x 12.5 the camera looks at the model that
            // Start moves to x 10.
            camera.transform.position = new Vector3(12.5f, 0.5f, -6);
            var controller = new GameObject("controller").AddComponent<StreamController>();
            // With the disk cache off, the model's data comes from the local server.
            controller.enableDiskCache = false;
            var model = new GameObject("model").AddComponent<StreamingModel>();
            model.transform.position = new Vector3(10, 0, 0);
            (model.streamController, model.url, model.hashCode) = (controller, server.BaseUrl + "model.xrg", "hash");
            // The array is replaced, not appended to, so Dispose destroys exactly these three
            // objects.
            objects = new[] { camera.gameObject, controller.gameObject, model.gameObject };
            return (model, controller);
        }

        /// <summary>
        /// A model that is not yet created, or has no root, yields an empty array, so conditions
        /// can be polled from the first frame.
        /// </summary>
        static StreamNode[] Rendered(StreamingModel model) => model.Model?.GetRootNode() == null ? new StreamNode[0]
            : ModelLoader.GetDescendants(model.Model.GetRootNode()).Where(n => n.HasRenderObject()).ToArray();

        /// <summary>
        /// Ordinal sorting makes the comparison independent of tree order. It holds only when
        /// exactly the four leaves render, each at LOD 0.
        /// </summary>
        static bool AllLeavesAtLod0(StreamingModel model) =>
            string.Join(" ", Rendered(model).Select(n => n.Name + "@" + n.GetLod()).OrderBy(s => s, StringComparer.Ordinal)) == "0_0@0 0_1@0 1_0@0 1_1@0";

        [Fact]
        public void Components_StreamTheModelUnderItsTransform_AndDisablingDiscardsIt()
        {
            Player.Run(() =>
            {
                var (model, _) = Start();
                // The component does not create its model at once; the model appears during a
                // later frame.
                Assert.Null(model.Model);
                Assert.True(Player.FramesUntil(() => model.Model?.IsInitialized == true && Rendered(model).Length > 0));
                foreach (var node in Rendered(model))
                {
                    // Each render object is a child of the StreamingModel's transform, so it sits
                    // at the model's position (10, 0, 0). Its mesh holds as many triangles (index
                    // count / 3) as the node's weight at its current LOD.
                    Assert.Same(model.transform, node.RenderObject.transform.parent);
                    Assert.Equal(new Vector3(10, 0, 0), node.RenderObject.transform.position);
                    Assert.Equal(node.GetGeometryWeight(node.GetLod()), node.RenderObject.GetComponent<MeshFilter>().sharedMesh.triangles.Length / 3);
                }

                var first = model.Model;
                // Disabling the component discards the model at once, and its render objects are
                // gone once frames have passed.
                model.enabled = false;
                Assert.True(first.IsDiscarded);
                Assert.Null(model.Model);
                Player.Frames(20);
                Assert.Equal(0, model.transform.childCount);

                model.enabled = true;
                // Enabling the component again creates a new model instead of reusing the
                // discarded one.
                Assert.NotSame(first, model.Model);
                Assert.True(Player.FramesUntil(() => Rendered(model).Length > 0));
            });
        }

        [Fact]
        public void DebugStatistics_TextShowsPartsTrianglesAndDownloadSize_OnceTheModelIsInitialised()
        {
            Player.Run(() =>
            {
                var (model, controller) = Start();
                // One frame lets the component create model.Model, which the statistics are bound
                // to.
                Player.Frame();
                var statistics = new XrgDebugStatistics { model = model.Model, streamController = controller.Implementation, textElementToUpdate = objects[0].AddComponent<Text>() };
                statistics.Update();
                // Before the model is initialised, the statistics leave the text empty.
                Assert.Equal("", statistics.textElementToUpdate.text);

                Assert.True(Player.FramesUntil(() => AllLeavesAtLod0(model)));
                statistics.Update();
                var text = statistics.textElementToUpdate.text;
                Assert.StartsWith("XRG Parts in Model: 4\n", text);
                // The expected numbers use the same "0,000" format as the statistics text, so the
                // check holds whatever group separator the current culture uses.
                Assert.Contains("\nTriangles to be Rendered: " + 32.ToString("0,000") + "\n", text);
                Assert.Contains("\nStreaming Bandwidth Used: " + 0.ToString("0,000") + " KB\n", text);
                // Labels recorded earlier are cleared, so only OnGUI's single label is compared,
                // and it must carry the same text.
                GUI.StandInLabels.Clear();
                statistics.OnGUI();
                Assert.Equal(new[] { text }, GUI.StandInLabels);
            });
        }

        [Fact]
        public void PlayerLoopUpdater_TimesTheFrame_RunsQueuedCallsNextFrame_AndAwaitsALongFrame()
        {
            Player.Run(() =>
            {
                var checker = PlayerLoopUpdater.FrameTimeChecker;
                // MillisecondsSinceLastFrame counts from the last frame. A 60 ms sleep after one
                // frame reads at least 60, and a fresh frame brings it back under 60.
                Player.Frame();
                Thread.Sleep(60);
                Assert.InRange(checker.MillisecondsSinceLastFrame, 60, 10000);
                Player.Frame();
                Assert.InRange(checker.MillisecondsSinceLastFrame, 0, 59);

                var ran = false;
                var doomed = new GameObject("doomed");
                // The calls are queued from a worker thread, and Wait makes sure both are queued
                // before the checks.
                Task.Run(() =>
                {
                    PlayerLoopUpdater.MainThreadFunctionCallbacks.QueueMainThreadFunctionCall(() => ran = true);
                    PlayerLoopUpdater.MainThreadFunctionCallbacks.QueueMainThreadObjectDestroy(doomed);
                }).Wait();
                // Nothing runs until the next frame. Afterwards, Unity's == comparison is what
                // reads the destroyed object as null.
                Assert.False(ran);
                Assert.True(doomed != null);
                Player.Frame();
                Assert.True(ran);
                Assert.True(doomed == null);

                // The threshold is 100 ms, measured by the same checker.
                var longFrame = new AwaitIfFrameLongerThan(100, checker);
                Player.Frame();
                // Just after a frame, less than 100 ms has passed, so the await does not complete
                // synchronously.
                var awaiting = Await(longFrame);
                Assert.False(awaiting.IsCompleted);
                Thread.Sleep(150);
                // After 150 ms the awaitable reports completion, but the awaiting method resumes
                // only as frames advance, and on the player thread.
                Assert.True(longFrame.IsCompleted);
                Assert.True(Player.FramesUntil(() => awaiting.IsCompleted));
                Assert.Equal(Thread.CurrentThread, awaiting.Result);

                // Unpolled, the awaiting method resumes on the main thread too once 100 ms have passed.
                Player.Frame();
                var unpolled = Await(longFrame);
                Assert.True(Player.FramesUntil(() => unpolled.IsCompleted, 30000));
                Assert.Equal(Thread.CurrentThread, unpolled.Result);
            });

            // Returns the thread its continuation ran on, so the test can compare it to the player
            // thread.
            static async Task<Thread> Await(AwaitIfFrameLongerThan awaitable)
            {
                await awaitable;
                return Thread.CurrentThread;
            }
        }
    }
}
