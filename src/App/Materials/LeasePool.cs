using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace App.Materials
{
    internal class ScoredSet<T0>
    {
        public void Add(T0 item, float priority) => Entries.Add(new Entry(priority, item, added++));

        public T0 GetMaxItem() => Entries.Max.Item2;

        public T0 GetMinItem() => Entries.Min.Item2;

        public float GetMaxScore() => Entries.Max.Item1;

        public float GetMinScore() => Entries.Min.Item1;

        public T0 PopMax()
        {
            var max = Entries.Max;
            Entries.Remove(max);
            return max.Item2;
        }

        public T0 PopMin()
        {
            var min = Entries.Min;
            Entries.Remove(min);
            return min.Item2;
        }

        public HashSet<T0> ToHashSet()
        {
            var result = new HashSet<T0>();
            foreach (var item in Entries)
            {
                result.Add(item.Item2);
            }

            return result;
        }

        public int GetCount() => Entries.Count;

        internal SortedSet<Tuple<float, T0>> Entries = new(new ScoreComparer());

        private long added;

        // An entry remembers when it was added, so that entries of equal score stay apart
        private class Entry : Tuple<float, T0>
        {
            internal readonly long Order;

            internal Entry(float priority, T0 item, long order) : base(priority, item) => Order = order;
        }

        // Create a comparer for the SortedSet that sorts by the first item, then by the order of adding
        private class ScoreComparer : Comparer<Tuple<float, T0>>
        {
            public override int Compare(Tuple<float, T0> lhs, Tuple<float, T0> rhs)
            {
                var byScore = lhs.Item1.CompareTo(rhs.Item1);
                return byScore != 0 ? byScore : ((Entry)lhs).Order.CompareTo(((Entry)rhs).Order);
            }
        }
    }

    // Every created handle must be disposed after it is no longer used.
    // When a handle is disposed, it signals to its creator that the refcount has changed.
    // When all handles are destroyed, the refcount is at 0.
    // Whenever an event of incing the refcount happens, the 'about to be initialized count' should be incremented.
    // This count is a security feature built in to counter some race conditions and deeper failures.
    // If that count is non-zero, we should assume there might be a refcount event coming, and should wait for it before initializing new handle.
    internal abstract class LeasePool<T0> where T0 : class
    {
        protected virtual void OnLastRelease()
        {
        }

        public async Task<Lease<T0>> AcquireAsync(RangeCacheLoader loader, CancellationToken token)
        {
            ModelLoader.EnsureMainThread();

            token.ThrowIfCancellationRequested();

            if (result_task == null || result_task.IsFaulted || result_task.IsCanceled)
            {
                cancellationTokenSource = new CancellationTokenSource();
                result_task = CreateResourceAsync(loader, cancellationTokenSource.Token);
            }

            if (!result_task.IsCompleted)
            {
                about_to_create_handle_count += 1;

                try
                {
                    await Task.WhenAny(result_task, DelayCompletedTaskWhenCancellationHasBeenRequested(token));
                }
                catch (Exception)
                {
                    if (cancellationTokenSource.IsCancellationRequested)
                        UnityEngine.Debug.LogError("ReferenceCountedAndTimeDelayedAction exception in GetHandle. The action should always cancel gracefully.");
                }

                // if the token means we should cancel
                // we check if we should really cancel by checking if we are the first to request that action
                if (token.IsCancellationRequested && about_to_create_handle_count == 1 && count == 0)
                {
                    // cancel async logic, cause nobody actually wants it anymore
                    cancellationTokenSource.Cancel();

                    // wait till the async logic has finished.
                    try
                    {
                        await result_task;
                        if (result_task.IsCompletedSuccessfully)
                            OnLastRelease();
                    }
                    catch (Exception)
                    {
                    }

                    // we know nobody will hold a handle right now, and nobody is requesting one.
                    about_to_create_handle_count = 0;
                    count = 0;
                    cancellationTokenSource = null;
                    result_task = null;
                    token.ThrowIfCancellationRequested();
                }
                else if (token.IsCancellationRequested)
                {
                    // In this case we need to cancel, but are not the last one who wants to cancel.
                    // Because of that, we must keep all the other handles intact.
                    if (about_to_create_handle_count > 1 || count > 0)
                    {
                        about_to_create_handle_count -= 1;
                        token.ThrowIfCancellationRequested();
                    }

                    UnityEngine.Debug.LogError("ReferenceCountedAndTimeDelayedAction exception in GetHandle. The action should have been forced to cancel.");
                }

                about_to_create_handle_count -= 1;
            }

            if (result_task != null && result_task.IsCompletedSuccessfully)
            {
                count += 1;
                return new Lease<T0>(this, result_task.Result);
            }
            else
            {
                UnityEngine.Debug.LogWarning("ReferenceCountedAndTimeDelayedAction GetHandleInternal error " + result_task?.Exception);
            }

            return null;
        }

        public void Release()
        {
            ModelLoader.EnsureMainThread();

            if (result_task == null || !result_task.IsCompleted)
            {
                UnityEngine.Debug.LogWarning("ReferenceCountedAndTimeDelayedAction release error a");
                return;
            }

            if (count <= 0)
            {
                UnityEngine.Debug.LogWarning("ReferenceCountedAndTimeDelayedAction release error b");
            }

            count -= 1;
            if (count < 0)
            {
                UnityEngine.Debug.LogError("ReferenceCountedAndTimeDelayedAction release error 2");
                count = 0;
            }

            if (count == 0 && about_to_create_handle_count == 0)
            {
                if (result_task.IsCompletedSuccessfully)
                    OnLastRelease();
                result_task = null;
                cancellationTokenSource = null;
            }
        }

        protected abstract Task<T0> CreateResourceAsync(RangeCacheLoader loader, CancellationToken token);

        private static Task DelayCompletedTaskWhenCancellationHasBeenRequested(CancellationToken token)
        {
            if (!token.CanBeCanceled)
                return Task.Delay(-1);

            if (token.IsCancellationRequested)
                return Task.CompletedTask;

            var taskCompletionSource = new TaskCompletionSource<bool>();
            token.Register(() => taskCompletionSource.SetResult(true));
            return taskCompletionSource.Task;
        }

        // Sometimes we need to increment a count that "mirrors" the refcount events, but is not equal to it because
        // those events might happen at a later time.
        // If this count is nonzero, we should assume there will be a refcount event coming, and we should wait for it before initializing new handle.
        private int about_to_create_handle_count = 0;
        private int count = 0;

        private CancellationTokenSource cancellationTokenSource;
        private Task<T0> result_task;
    }

    // A handle resulting from a LeasePool instance, to keep a file or other resource loaded
    // in a type safe manner. Must be disposed after it is no longer used.
    // Will call the pool's Release when it is disposed.
    internal class Lease<T0> : IDisposable where T0 : class
    {
        public Lease()
        {
            handle_object = null;
            delayed_action = null;
        }

        T0 handle_object;

        public T0 GetValue() => handle_object;

        public bool HasValue() => handle_object != null;

        public Lease(LeasePool<T0> custom_delayed_action, T0 h_object)
        {
            handle_object = h_object ?? throw new ArgumentNullException(nameof(h_object));
            delayed_action = custom_delayed_action ?? throw new ArgumentNullException(nameof(custom_delayed_action));
        }

        ~Lease()
        {
            if (delayed_action != null)
                UnityEngine.Debug.LogWarning("Handle was not released via Dispose but only trough the C# destructor of " + typeof(T0).Name);
        }

        public void Dispose()
        {
            handle_object = null;

            if (delayed_action != null)
                delayed_action.Release();
            delayed_action = null;
            GC.SuppressFinalize(this);
        }

        private LeasePool<T0> delayed_action;
    }
}
