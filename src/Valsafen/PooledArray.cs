/*
 * Wraps an array rented from an ArrayPool, remembers the requested length, and returns the array
 * to its pool on Dispose.
 */
using System;
using System.Buffers;

namespace Valsafen
{
    // no bounds checking like T[]>!!!
    public sealed class PooledArray<T> : IDisposable
    {
        /// <summary>
        /// The rented array can be longer than Length, so indexes past Length are not rejected
        /// here.
        /// </summary>
        public T[] Array => array;

        public int Length => length;

        /// <summary>
        /// Limited to the requested length rather than the rented array's size.
        /// </summary>
        public Span<T> Span => new(array, 0, length);

        public static PooledArray<T> Rent(int minimumLength, ArrayPool<T> pool = null)
        {
            // Falls back to the shared pool when no pool is given.
            pool = pool ?? ArrayPool<T>.Shared;

            return new PooledArray<T>(pool.Rent(minimumLength), pool, minimumLength);
        }

        public void Dispose()
        {
            if (!disposed && array != null)
            {
                // The array is cleared on return, and the disposed flag makes later calls do
                // nothing.
                pool.Return(array, true);
                array = null;
                disposed = true;
            }
        }

        private PooledArray(T[] array, ArrayPool<T> pool, int length)
        {
            this.array = array;
            this.pool = pool;
            this.length = length;
        }

        private T[] array;
        private readonly ArrayPool<T> pool;
        private readonly int length;
        private bool disposed;
    }

    public static class PooledArrayExtensions
    {
        /// <summary>
        /// Copies element by element from index 0, and throws when the source holds more items than
        /// the requested length.
        /// </summary>
        public static void CopyTo<T>(this System.Collections.Generic.List<T> source, PooledArray<T> destination)
        {
            if (source.Count > destination.Length)
                throw new ArgumentException("source's count > destination's length");

            for (var i = 0; i < source.Count; ++i)
                destination.Array[i] = source[i];
        }
    }
}
