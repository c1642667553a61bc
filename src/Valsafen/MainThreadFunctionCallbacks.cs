/*
 * Collects actions and Unity objects to destroy from any thread in concurrent queues, and drains
 * them when the player loop calls the two handler methods on the main thread.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Valsafen
{
    public class MainThreadFunctionCallbacks
    {
        public void QueueMainThreadFunctionCall(Action action) => function_calls.Enqueue(action);

        public void QueueMainThreadObjectDestroy(UnityEngine.Object obj)
        {
            // Only a true null reference is dropped here; the check does not use Unity's
            // overloaded equality.
            if (obj is null)
                return;
            objects_to_destroy.Enqueue(obj);
        }

        /// <summary>
        /// Drains until the queue reads empty, so objects queued during the drain are destroyed in
        /// the same call; exceptions from DestroyImmediate are swallowed so one failure does not
        /// stop the rest.
        /// </summary>
        public void HandleQueuedMainThreadObjectDestroyCalls()
        {
            while (objects_to_destroy.Count > 0)
            {
                if (objects_to_destroy.TryDequeue(out var obj))
                {
                    try
                    {
                        if (!(obj is null))
                            UnityEngine.Object.DestroyImmediate(obj);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Actions queued by running actions also run in this pass; an exception is logged and the
        /// next action still runs.
        /// </summary>
        internal void RunQueuedActions()
        {
            while (function_calls.Count > 0)
            {
                if (function_calls.TryDequeue(out var action))
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }

        private readonly System.Collections.Concurrent.ConcurrentQueue<Action> function_calls = new();

        private readonly System.Collections.Concurrent.ConcurrentQueue<UnityEngine.Object>
            objects_to_destroy = new();
    }
}
