// The Unity player's own part, which the stand-in does in Unity's place (not Unity API): one main thread with a
// single-threaded SynchronizationContext, the [RuntimeInitializeOnLoadMethod] calls, and frames (Time, queued
// continuations, the player loop's update delegates, MonoBehaviour Start/Update).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace UnityEngine.StandIn
{
    public static class Player
    {
        const double MaximumDeltaTime = 1.0 / 3;
        static readonly object gate = new object();
        static readonly BlockingCollection<Action> bodies = new BlockingCollection<Action>();
        static Thread mainThread;
        static MainThreadContext context;
        static double lastFrame;

        // Runs body on the main thread (inline when already there) and waits; rethrows its exception.
        public static void Run(Action body) => Run<object>(() =>
        {
            body();
            return null;
        });

        public static T Run<T>(Func<T> body)
        {
            Start();
            if (Thread.CurrentThread == mainThread) return body();
            T result = default;
            ExceptionDispatchInfo failure = null;
            using (var done = new ManualResetEventSlim())
            {
                bodies.Add(() =>
                {
                    try { result = body(); }
                    catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            failure?.Throw();
            return result;
        }

        // One frame: Time advances by the real time since the last frame (at most 1/3 s, Unity's maximumDeltaTime),
        // Graphics.StandInDrawn is cleared, then the continuations queued before the frame run, the player loop's
        // update delegates, Start of newly enabled behaviours, and Update.
        public static void Frame()
        {
            if (Thread.CurrentThread != mainThread) throw new InvalidOperationException("Player.Frame runs on the main thread only: call it inside Player.Run.");
            double now = Time.RealSeconds, delta = Math.Min(now - lastFrame, MaximumDeltaTime);
            lastFrame = now;
            Time.frameCount++;
            Time.deltaTime = (float)delta;
            Time.timeAsDouble += delta;
            lock (Graphics.StandInDrawn) Graphics.StandInDrawn.Clear();
            context.RunPending();
            LowLevel.PlayerLoop.Run();
            MonoBehaviour.RunFrame();
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        // Frames until condition holds (checked before each frame); true if it held within maxFrames.
        public static bool FramesUntil(Func<bool> condition, int maxFrames = 3000)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                Frame();
                if (context.IsIdle) Thread.Sleep(1);
            }
            return condition();
        }

        // Queues work for the main thread's next frame (UnityWebRequest completion).
        internal static void Post(Action action)
        {
            Start();
            context.Post(_ => action(), null);
        }

        static void Start()
        {
            lock (gate)
            {
                if (mainThread != null) return;
                context = new MainThreadContext();
                mainThread = new Thread(MainLoop) { IsBackground = true, Name = "Unity main thread (stand-in)" };
                mainThread.Start();
            }
        }

        static void MainLoop()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            lastFrame = Time.RealSeconds;
            RunInitializeMethods();
            foreach (var body in bodies.GetConsumingEnumerable()) body();
        }

        // Calls the [RuntimeInitializeOnLoadMethod] static methods of the assemblies that use the stand-in (loading
        // those they reference).
        static void RunInitializeMethods()
        {
            var stubs = typeof(Player).Assembly;
            var seen = new HashSet<string>();
            var pending = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            var methods = new List<MethodInfo>();
            while (pending.Count > 0)
            {
                var assembly = pending.Dequeue();
                if (assembly.IsDynamic || !seen.Add(assembly.FullName)) continue;
                var references = assembly.GetReferencedAssemblies();
                if (assembly != stubs && !references.Any(r => r.Name == stubs.GetName().Name)) continue;
                foreach (var reference in references)
                    if (!seen.Contains(reference.FullName))
                        try { pending.Enqueue(Assembly.Load(reference)); }
                        catch (Exception) { }
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types.Where(t => !t.ContainsGenericParameters))
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null) methods.Add(method);
            }
            foreach (var method in methods)
                try { method.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public bool IsIdle => queue.IsEmpty;

            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == mainThread) d(state);
                else Run(() => d(state));
            }

            public override SynchronizationContext CreateCopy() => this;

            // Runs what was queued before the call; what those queue runs next frame. Exceptions are logged, as in Unity.
            public void RunPending()
            {
                for (int n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--)
                    try { item.callback(item.state); }
                    catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
