/*
 * Provides a pool of reusable HashSet instances and the abstract base for sources that download
 * byte ranges.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valsafen
{
    /// <summary>
    /// Backed by a ConcurrentBag. Rent hands out a pooled set or makes a new one at the default
    /// capacity, and Return clears a set before pooling it.
    /// </summary>
    public class HashSetPool<T>
    {
        private readonly ConcurrentBag<HashSet<T>> _pool;
        private readonly int _defaultCapacity;

        public HashSetPool(int initialCapacity, int defaultCapacity)
        {
            _defaultCapacity = defaultCapacity;
            _pool = new ConcurrentBag<HashSet<T>>();

            for (int i = 0; i < initialCapacity; ++i)
            {
                _pool.Add(new HashSet<T>(_defaultCapacity));
            }
        }

        public HashSet<T> Rent()
        {
            if (_pool.TryTake(out var set))
            {
                return set;
            }

            return new HashSet<T>(_defaultCapacity);
        }

        public void Return(HashSet<T> hashSet)
        {
            hashSet.Clear();
            _pool.Add(hashSet);
        }
    }

    /// <summary>
    /// Subclasses implement DownloadRange to fetch numBytes starting at position; EnableDiskCache
    /// stays false unless a subclass sets it.
    /// </summary>
    public abstract class IDataSource
    {
        public string ID { get; protected set; }
        public virtual void CleanUp() { }
        public virtual bool EnableDiskCache { get; protected set; } = false;
        public abstract Task<byte[]> DownloadRange(long position, long numBytes, CancellationToken ct);
    }
}
