using System;
using System.Buffers;

namespace Valsafen
{
	/// <summary>
	/// A rented array
	/// </summary>
	public struct ArrayPoolWrapper<T> : IDisposable
	{
		/// <summary>
		/// The pool
		/// </summary>
		private readonly ArrayPool<T> _pool;

		/// <summary>
		/// The actual data. Note that this may be _larger_ than <see cref="MinimumLength"/>; see <see cref="ArrayPool{T}.Rent"/>
		/// for reasoning.
		/// </summary>
		private T[] _array;

		/// <summary>
		/// The expected minimum length of the array
		/// </summary>
		private readonly int _minimumLength;

		/// <summary>
		/// Has the array already been returned to the pool?
		/// </summary>
		private bool _isReturned;

		/// <summary>
		/// Can be longer than MinimumLength, and is null after Dispose.
		/// </summary>
		public T[] Array => _array;

		public int MinimumLength => _minimumLength;

		/// <summary>
		/// Rents a new array
		/// </summary>
		/// <param name="minimumLength">The minimum length required of the array</param>
		/// <param name="pool">The pool. Defaults to <see cref="ArrayPool{T}.Shared"/></param>
		public static ArrayPoolWrapper<T> Rent(int minimumLength, ArrayPool<T> pool = null)
		{
			// A null pool falls back to the shared pool, so the constructor's null check never
			// fires through Rent.
			pool ??= ArrayPool<T>.Shared;
			return new ArrayPoolWrapper<T>(pool, minimumLength);
		}

		private ArrayPoolWrapper(ArrayPool<T> pool, int minimumLength)
		{
			_pool = pool ?? throw new ArgumentNullException(nameof(pool));
			_minimumLength = minimumLength;
			// ArrayPool.Rent throws for a negative length, and may hand back a larger array, for
			// example 16 slots for a request of 10.
			_array = pool.Rent(minimumLength);
			_isReturned = false;
		}

		public void Dispose()
		{
			// The flag lives in this copy only. Other copies of the struct still hold the array
			// after this one is disposed.
			if (!_isReturned && _array != null)
			{
				// clearArray is true, so the contents are wiped before the next renter gets the
				// array.
				_pool.Return(_array, true);
				_array = null;
				_isReturned = true;
			}
		}

		/// <summary>
		/// Get the span of this rented array. The length of the span is the value <see cref="MinimumLength"/>.
		/// </summary>
		public Span<T> AsSpan()
		{
			return new Span<T>(_array, 0, _minimumLength);
		}

		/// <summary>
		/// Get the span of this rented array, specifying a specific length of the span, which must not exceed the
		/// length of the underlying array.
		/// </summary>
		/// <param name="length">The length of the span. Must be less than or equal to the length of the underlying array</param>
		public Span<T> AsSpan(int length)
		{
			// Only the upper bound is checked here. The Span constructor rejects a negative
			// length.
			if (length > _array.Length)
				throw new ArgumentOutOfRangeException(nameof(length), $"Value {length} is larger than the underlying array size of {_array.Length}");

			return new Span<T>(_array, 0, length);
		}
	}
}
