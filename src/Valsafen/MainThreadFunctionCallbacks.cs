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
            if (obj is null)
                return;
            object_destroy.Enqueue(obj);
        }

        public void HandleQueuedMainThreadObjectDestroyCalls()
        {
            while (object_destroy.Count > 0)
            {
                if (object_destroy.TryDequeue(out var result))
                {
                    try
                    {
                        if (!(result is null))
                            UnityEngine.Object.DestroyImmediate(result);
                    }
                    catch
                    {
                    }
                }
            }
        }

        internal void RunQueuedActions()
        {
            while (function_calls.Count > 0)
            {
                if (function_calls.TryDequeue(out var result))
                {
                    try
                    {
                        result();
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
            object_destroy = new();
    }
}
