/*
 * Keeps reusable StringBuilder instances in a thread-safe bag. Rent takes one from the bag, or
 * creates one with the default capacity when the bag is empty, and Return clears a builder and
 * puts it back.
 */
using System.Collections.Concurrent;
using System.Text;

namespace App.Materials
{
    internal class StringBuilderPool
    {
        private readonly ConcurrentBag<StringBuilder> _pool;
        private readonly int _defaultStringBuilderSize;

        public StringBuilderPool(int initialCapacity, int defaultStringBuilderSize)
        {
            _defaultStringBuilderSize = defaultStringBuilderSize;
            _pool = new ConcurrentBag<StringBuilder>();

            // Creates initialCapacity builders up front; a value of zero or less creates none.
            for (int i = 0; i < initialCapacity; ++i)
            {
                _pool.Add(new StringBuilder(_defaultStringBuilderSize));
            }
        }

        public StringBuilder Rent()
        {
            if (_pool.TryTake(out var sb))
            {
                return sb;
            }

            return new StringBuilder(_defaultStringBuilderSize);
        }

        public void Return(StringBuilder sb)
        {
            // Clearing sets the length to zero but keeps the grown capacity, so a rented builder
            // starts empty and may already be large.
            sb.Clear();
            _pool.Add(sb);
        }
    }
}
