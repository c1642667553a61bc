using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valsafen
{
    public class HashSetPool<T>
    {
        private readonly ConcurrentBag<HashSet<T>> _pool;
        private readonly int _defaultStringBuilderSize;

        public HashSetPool(int initialCapacity, int defaultStringBuilderSize)
        {
            _defaultStringBuilderSize = defaultStringBuilderSize;
            _pool = new ConcurrentBag<HashSet<T>>();

            for (int i = 0; i < initialCapacity; ++i)
            {
                _pool.Add(new HashSet<T>(_defaultStringBuilderSize));
            }
        }

        public HashSet<T> Rent()
        {
            if (_pool.TryTake(out var sb))
            {
                return sb;
            }

            return new HashSet<T>(_defaultStringBuilderSize);
        }

        public void Return(HashSet<T> hashSet)
        {
            hashSet.Clear();
            _pool.Add(hashSet);
        }
    }

    public abstract class IDataSource
    {
        public string ID { get; protected set; }
        public virtual void CleanUp() { }
        public virtual bool EnableDiskCache { get; protected set; } = false;
        public abstract Task<byte[]> DownloadRange(long position, long numBytes, CancellationToken ct);
    }
}
