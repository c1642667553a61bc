using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace App.Materials
{
    /// <summary>
    /// Items sorted by score, with min and max at hand; equal scores keep adding order, and the
    /// same item may be added more than once.
    /// </summary>
    internal class ScoredSet<T>
    {
        /// <summary>
        /// e.g. two adds with score 1.0 get orders 0 and 1, and GetMinItem returns the first one
        /// added.
        /// </summary>
        public void Add(T item, float priority) => Entries.Add(new Entry(priority, item, addedCount++));

        /// <summary>
        /// Call only when not empty; an empty set has no Max or Min entry.
        /// </summary>
        public T GetMaxItem() => Entries.Max.Item2;

        public T GetMinItem() => Entries.Min.Item2;

        public float GetMaxScore() => Entries.Max.Item1;

        public float GetMinScore() => Entries.Min.Item1;

        public T PopMax()
        {
            var max = Entries.Max;
            Entries.Remove(max);
            return max.Item2;
        }

        public T PopMin()
        {
            var min = Entries.Min;
            Entries.Remove(min);
            return min.Item2;
        }

        public HashSet<T> ToHashSet()
        {
            var result = new HashSet<T>();
            foreach (var item in Entries)
            {
                result.Add(item.Item2);
            }

            return result;
        }

        public int GetCount() => Entries.Count;

        internal SortedSet<Tuple<float, T>> Entries = new(new ScoreComparer());

        private long addedCount;

        // An entry remembers when it was added, so that entries of equal score stay apart
        private class Entry : Tuple<float, T>
        {
            internal readonly long Order;

            internal Entry(float priority, T item, long order) : base(priority, item) => Order = order;
        }

        // Create a comparer for the SortedSet that sorts by the first item, then by the order of adding
        private class ScoreComparer : Comparer<Tuple<float, T>>
        {
            public override int Compare(Tuple<float, T> lhs, Tuple<float, T> rhs)
            {
                var byScore = lhs.Item1.CompareTo(rhs.Item1);
                // Entries must hold only Entry instances, as Add creates them; any other Tuple
                // makes this cast throw.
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
    internal abstract class LeasePool<T> where T : class
    {
        protected virtual void OnLastRelease()
        {
        }

        /// <summary>
        /// Starts the resource on first request, or again after a failed or cancelled load, and
        /// hands out a lease once it exists. Main thread only, since the counters are not locked.
        /// </summary>
        public async Task<Lease<T>> AcquireAsync(RangeCacheLoader loader, CancellationToken token)
        {
            ModelLoader.EnsureMainThread();

            token.ThrowIfCancellationRequested();

            if (resource_task == null || resource_task.IsFaulted || resource_task.IsCanceled)
            {
                // A new source for each load, so a waiter's own token cancels the shared load only
                // through the sole-waiter check below.
                cancellationTokenSource = new CancellationTokenSource();
                resource_task = CreateResourceAsync(loader, cancellationTokenSource.Token);
            }

            if (!resource_task.IsCompleted)
            {
                // Counts waiters, so that Release and other cancelling waiters do not free the
                // resource under them.
                about_to_create_handle_count += 1;

                try
                {
                    // Waits for the load or this caller's cancellation, whichever comes first;
                    // WhenAny does not throw when the load fails.
                    await Task.WhenAny(resource_task, DelayCompletedTaskWhenCancellationHasBeenRequested(token));
                }
                catch (Exception)
                {
                    if (cancellationTokenSource.IsCancellationRequested)
                        UnityEngine.Debug.LogError("ReferenceCountedAndTimeDelayedAction exception in GetHandle. The action should always cancel gracefully.");
                }

                // if the token means we should cancel
                // we check if we should really cancel by checking if we are the first to request that action
                if (token.IsCancellationRequested && about_to_create_handle_count == 1 && lease_count == 0)
                {
                    // cancel async logic, cause nobody actually wants it anymore
                    cancellationTokenSource.Cancel();

                    // wait till the async logic has finished.
                    try
                    {
                        // Waits for the load to stop; if it finished anyway, its resource is
                        // freed, since nobody will lease it.
                        await resource_task;
                        if (resource_task.IsCompletedSuccessfully)
                            OnLastRelease();
                    }
                    catch (Exception)
                    {
                    }

                    // we know nobody will hold a handle right now, and nobody is requesting one.
                    about_to_create_handle_count = 0;
                    lease_count = 0;
                    cancellationTokenSource = null;
                    resource_task = null;
                    token.ThrowIfCancellationRequested();
                }
                else if (token.IsCancellationRequested)
                {
                    // In this case we need to cancel, but are not the last one who wants to cancel.
                    // Because of that, we must keep all the other handles intact.
                    if (about_to_create_handle_count > 1 || lease_count > 0)
                    {
                        // Leaves the load running for the other waiters and the lease holders.
                        about_to_create_handle_count -= 1;
                        token.ThrowIfCancellationRequested();
                    }

                    UnityEngine.Debug.LogError("ReferenceCountedAndTimeDelayedAction exception in GetHandle. The action should have been forced to cancel.");
                }

                about_to_create_handle_count -= 1;
            }

            // A failed or cancelled load yields null instead of throwing; the next call starts a
            // new one.
            if (resource_task != null && resource_task.IsCompletedSuccessfully)
            {
                // Each lease returned adds one; its Dispose calls Release.
                lease_count += 1;
                return new Lease<T>(this, resource_task.Result);
            }
            else
            {
                UnityEngine.Debug.LogWarning("ReferenceCountedAndTimeDelayedAction GetHandleInternal error " + resource_task?.Exception);
            }

            return null;
        }

        public void Release()
        {
            ModelLoader.EnsureMainThread();

            // A release while the load is still running is ignored.
            if (resource_task == null || !resource_task.IsCompleted)
            {
                UnityEngine.Debug.LogWarning("ReferenceCountedAndTimeDelayedAction release error a");
                return;
            }

            if (lease_count <= 0)
            {
                UnityEngine.Debug.LogWarning("ReferenceCountedAndTimeDelayedAction release error b");
            }

            lease_count -= 1;
            if (lease_count < 0)
            {
                UnityEngine.Debug.LogError("ReferenceCountedAndTimeDelayedAction release error 2");
                lease_count = 0;
            }

            // Freed only when no lease is out and nobody is waiting; a later acquire creates the
            // resource anew.
            if (lease_count == 0 && about_to_create_handle_count == 0)
            {
                if (resource_task.IsCompletedSuccessfully)
                    OnLastRelease();
                resource_task = null;
                cancellationTokenSource = null;
            }
        }

        protected abstract Task<T> CreateResourceAsync(RangeCacheLoader loader, CancellationToken token);

        private static Task DelayCompletedTaskWhenCancellationHasBeenRequested(CancellationToken token)
        {
            // A token that cannot be cancelled never completes, so WhenAny waits for the load
            // alone.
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
        private int lease_count = 0;

        private CancellationTokenSource cancellationTokenSource;
        private Task<T> resource_task;
    }

    // A handle resulting from a LeasePool instance, to keep a file or other resource loaded
    // in a type safe manner. Must be disposed after it is no longer used.
    // Will call the pool's Release when it is disposed.
    internal class Lease<T> : IDisposable where T : class
    {
        /// <summary>
        /// An empty lease: HasValue is false and Dispose releases nothing.
        /// </summary>
        public Lease()
        {
            handle_object = null;
            owner_pool = null;
        }

        T handle_object;

        public T GetValue() => handle_object;

        public bool HasValue() => handle_object != null;

        public Lease(LeasePool<T> pool, T value)
        {
            handle_object = value ?? throw new ArgumentNullException(nameof(value));
            owner_pool = pool ?? throw new ArgumentNullException(nameof(pool));
        }

        /// <summary>
        /// Only logs a warning; the pool count drops only through Dispose, so every lease must be
        /// disposed.
        /// </summary>
        ~Lease()
        {
            if (owner_pool != null)
                UnityEngine.Debug.LogWarning("Handle was not released via Dispose but only trough the C# destructor of " + typeof(T).Name);
        }

        public void Dispose()
        {
            // A second Dispose releases nothing, since owner_pool is already cleared.
            handle_object = null;

            if (owner_pool != null)
                owner_pool.Release();
            owner_pool = null;
            GC.SuppressFinalize(this);
        }

        private LeasePool<T> owner_pool;
    }
}
