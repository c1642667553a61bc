// Stand-in for Unity's engine statics (Screen, Time, Application, Debug, Resources, Graphics, Gizmos, GUI),
// AsyncOperation, UI.Text, and the script attributes (markers only).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    // Set by UnityEngine.StandIn.Player.Frame: game time follows the real time between frames.
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();

        public static int frameCount { get; internal set; }
        public static double timeAsDouble { get; internal set; }
        public static double unscaledTimeAsDouble => timeAsDouble;
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime => deltaTime;
        internal static double RealSeconds => clock.Elapsed.TotalSeconds;
    }

    public enum RuntimePlatform
    {
        OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13, WebGLPlayer = 17,
    }

    public static class Application
    {
        static string dataPath;

        public static bool isPlaying => true;

        public static RuntimePlatform platform { get; } =
            Environment.OSVersion.Platform == PlatformID.Win32NT ? RuntimePlatform.WindowsPlayer
            : Environment.OSVersion.Platform == PlatformID.MacOSX ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        // Stand-in: a folder under the temp folder.
        public static string persistentDataPath => dataPath ??= Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "UnityStandIn", "persistent")).FullName;

        static Func<bool> quitHandlers;

        // Nothing quits the stand-in: its handlers are kept but never asked.
        public static event Func<bool> wantsToQuit
        {
            add => quitHandlers += value;
            remove => quitHandlers -= value;
        }
    }

    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        // Stand-in: every message logged, for tests and hosts to observe.
        public static event Action<LogType, string> StandInLogged;

        public static bool isDebugBuild => false;

        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);

        static void Write(LogType type, object message)
        {
            var text = message?.ToString() ?? "Null";
            (type == LogType.Log ? Console.Out : Console.Error).WriteLine(type == LogType.Log ? text : type + ": " + text);
            StandInLogged?.Invoke(type, text);
        }
    }

    public class AsyncOperation
    {
        Action<AsyncOperation> onCompleted;

        public bool isDone { get; private set; }

        // As in Unity, a handler added after completion is called at once.
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone) value(this);
                else onCompleted += value;
            }
            remove => onCompleted -= value;
        }

        internal void Complete()
        {
            isDone = true;
            var handlers = onCompleted;
            onCompleted = null;
            handlers?.Invoke(this);
        }
    }

    public static class Resources
    {
        // Unity frees unreferenced assets here; the stand-in's assets are freed by the garbage collector.
        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }

    public static class Graphics
    {
        public struct DrawnMesh
        {
            public Mesh mesh;
            public Matrix4x4 matrix;
            public Material material;
            public int layer;
        }

        // Stand-in: the meshes drawn during the current frame (Player.Frame clears it first).
        public static readonly List<DrawnMesh> StandInDrawn = new List<DrawnMesh>();

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer)
        {
            lock (StandInDrawn) StandInDrawn.Add(new DrawnMesh { mesh = mesh, matrix = matrix, material = material, layer = layer });
        }
    }

    // Gizmos are drawn only in the editor's scene view; in a player, as here, they draw nothing.
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }

    // The stand-in has no display: labels are not drawn.
    public static class GUI
    {
        // Stand-in only: the labels drawn, so that tests can read them.
        public static readonly List<string> StandInLabels = new List<string>();

        public static void Label(Rect position, string text) => StandInLabels.Add(text);
    }

    // Inspector markers: nothing reads them outside the editor.
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    public class HideInInspector : Attribute { }

    public enum RuntimeInitializeLoadType { AfterAssembliesLoaded = 2 }

    // Player calls these static methods once, at its start.
    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
    }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All)]
    public class PreserveAttribute : Attribute { }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public virtual string text { get; set; } = "";
    }
}
