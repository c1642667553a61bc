// Does the host's (Unity's) part for the package, with the Unity stand-in's Player: a camera, a StreamController and a
// StreamingModel streaming a model served over HTTP, then a ScenePreview, a collider mesh and XrgDebugStatistics.
// Usage: StreamingHost [<url> <hash code>]   (no arguments: the sample model of models/, served by the ModelServer stand-in)
using System;
using System.IO;
using System.Linq;
using App.Materials;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Valsafen;

var server = args.Length >= 2 ? null : new ModelServer.StaticFileServer(Path.Combine(AppContext.BaseDirectory, "models"));
string url = server == null ? args[0] : server.BaseUrl + "sample.xrg", hashCode = server == null ? args[1] : "sample";
Console.WriteLine("Streaming " + url);

Player.Run(() =>
{
    var camera = new GameObject("Camera").AddComponent<Camera>();
    camera.transform.position = new Vector3(0, 1, -10);
    var controller = new GameObject("StreamController").AddComponent<StreamController>();
    controller.enableDiskCache = false;
    if (server != null) controller.initOptions.TriangleBudget = 60; // small, so that the sample's detail follows the camera
    var model = new GameObject("Model").AddComponent<StreamingModel>();
    (model.streamController, model.url, model.hashCode) = (controller, url, hashCode);

    if (!Player.FramesUntil(() => model.Model?.IsInitialized == true))
    {
        Console.WriteLine("The model did not load.");
        return;
    }
    var root = model.Model.GetRootNode();
    var box = root.GetWorldBounds();
    camera.transform.position = box.center - new Vector3(0, 0, 2 * box.extents.magnitude);
    Settle();
    Print("Frame " + Time.frameCount + ", whole model in view:");

    var near = ModelLoader.GetDescendants(root).First(n => n.HasRenderObject()).GetWorldBounds();
    camera.transform.position = near.center - new Vector3(0, 0, near.extents.magnitude);
    Settle();
    Print("Frame " + Time.frameCount + ", camera close to " + near.center + ":");

    var preview = new ScenePreview(url, hashCode, model.transform, 1, default);
    Player.FramesUntil(() =>
    {
        preview.Draw();
        return Graphics.StandInDrawn.Count > 0;
    });
    Console.WriteLine("ScenePreview drew " + Graphics.StandInDrawn.Count + " meshes, " + Graphics.StandInDrawn.Sum(d => d.mesh.triangles.Length / 3) + " triangles");
    preview.Dispose();

    if (server != null)
    {
        var collider = ModelImplementation.FetchColliderMesh(server.BaseUrl + "collider.xrgm");
        Player.FramesUntil(() => collider.IsCompleted);
        Console.WriteLine("Collider mesh: " + collider.Result.vertices.Length + " vertices, " + collider.Result.triangles.Length / 3 + " triangles");
    }

    var statistics = new XrgDebugStatistics { model = model.Model, streamController = controller.Implementation, textElementToUpdate = new GameObject("Statistics").AddComponent<Text>() };
    statistics.Update();
    Console.WriteLine(statistics.textElementToUpdate.text);
    UnityEngine.Object.Destroy(model.gameObject);
    UnityEngine.Object.Destroy(controller.gameObject);

    // Frames for half a second of real time, so that the downloads the camera asked for arrive.
    void Settle()
    {
        var until = DateTime.Now.AddSeconds(0.5);
        Player.FramesUntil(() => DateTime.Now > until);
    }

    void Print(string title)
    {
        Console.WriteLine(title);
        foreach (var node in ModelLoader.GetDescendants(model.Model.GetRootNode()).Where(n => n.HasRenderObject()))
        {
            var skinned = node.RenderObject.GetComponent<SkinnedMeshRenderer>();
            var mesh = skinned != null ? skinned.sharedMesh : node.RenderObject.GetComponent<MeshFilter>().sharedMesh;
            Console.WriteLine($"  {node.Name,-6} LOD {node.GetLod()}  {mesh.triangles.Length / 3,3} triangles{(skinned != null ? ", skinned" : "")}");
        }
    }
});
server?.Dispose();
