using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Valsafen
{
	/// <summary>
	/// Zero-allocation bounding box collector.
	/// Uses ArrayPool for memory management and provides span-based access for optimal performance.
	/// Avoids implicit casts to IEnumerable which would cause boxing allocations.
	/// </summary>
	public struct BoundingBoxCollector : IDisposable
	{
		/// <summary>
		/// Because this is a struct, a copy shares _array but keeps its own _count; mutate and
		/// dispose through one instance only, passing it by ref.
		/// </summary>
		private BoundingBox[] _array;
		private int _count;
		private ArrayPool<BoundingBox> _pool;

		/// <summary>
		/// Current count of bounding boxes in the collector
		/// </summary>
		public int Count => _count;

		/// <summary>
		/// Span access to collected bounding boxes for high-performance iteration without allocation
		/// </summary>
		public ReadOnlySpan<BoundingBox> Boxes => _array.AsSpan(0, _count);

		/// <summary>
		/// Creates a new collector with the specified initial capacity using the shared ArrayPool
		/// </summary>
		/// <param name="initialCapacity">Initial array capacity (will grow automatically if needed)</param>
		public static BoundingBoxCollector Create(int initialCapacity = 64)
		{
			var pool = ArrayPool<BoundingBox>.Shared;
			return new BoundingBoxCollector
			{
				_pool = pool,
				_array = pool.Rent(Math.Max(1, initialCapacity)),
				_count = 0
			};
		}
		
		/// <summary>
		/// False for default(BoundingBoxCollector) and after Dispose; Add then throws.
		/// </summary>
		public bool IsCreated => _array != null;

		/// <summary>
		/// Add a single bounding box to the collector, growing array if necessary
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Add(BoundingBox box)
		{
			EnsureCapacity(_count + 1);
			_array[_count++] = box;
		}

		/// <summary>
		/// Add multiple bounding boxes from any IReadOnlyList, growing array if necessary
		/// </summary>
		public void AddRange(IReadOnlyList<BoundingBox> boxes)
		{
			if (boxes == null || boxes.Count == 0)
				return;

			// Capacity is ensured once here, so the loop writes without further checks.
			EnsureCapacity(_count + boxes.Count);
			
			for (int i = 0; i < boxes.Count; i++)
			{
				_array[_count++] = boxes[i];
			}
		}

		/// <summary>
		/// Clear the collector without returning memory to pool (keeps capacity for reuse)
		/// </summary>
		public void Clear()
		{
			// Old entries stay in the array and are overwritten by later adds.
			_count = 0;
		}

		/// <summary>
		/// Copy collected bounding boxes to an existing List&lt;BoundingBox&gt; to avoid allocation
		/// </summary>
		/// <param name="list">Target list to copy bounding boxes into</param>
		/// <param name="clearList">Whether to clear the target list first (default: false for appending)</param>
		/// <remarks>
		/// This method provides compatibility with existing APIs that expect List&lt;BoundingBox&gt; 
		/// while avoiding allocation by copying to a pre-allocated list. The target list capacity 
		/// will be expanded if necessary.
		/// </remarks>
		public void CopyTo(List<BoundingBox> list, bool clearList = false)
		{
			if (list == null)
				throw new ArgumentNullException(nameof(list));

			if (clearList)
				list.Clear();

			// Ensure target list has sufficient capacity
			var requiredCapacity = list.Count + _count;
			if (list.Capacity < requiredCapacity)
				list.Capacity = requiredCapacity;

			// Copy all collected bounding boxes
			for (int i = 0; i < _count; i++)
			{
				list.Add(_array[i]);
			}
		}

		/// <summary>
		/// Convert collected bounding boxes to a new List&lt;BoundingBox&gt; for compatibility with existing code
		/// </summary>
		/// <returns>A new List containing copies of all collected bounding boxes</returns>
		/// <remarks>
		/// This method creates a new list with exact capacity to match the collector count. 
		/// For better performance when reusing lists, consider using CopyTo() with an existing list instead.
		/// </remarks>
		public List<BoundingBox> ToList()
		{
			if (_count == 0)
				return new List<BoundingBox>(0);

			var result = new List<BoundingBox>(_count);
			for (int i = 0; i < _count; i++)
			{
				result.Add(_array[i]);
			}
			return result;
		}

		/// <summary>
		/// Get array segment for zero-copy access to collected bounding boxes
		/// </summary>
		public ArraySegment<BoundingBox> ToArraySegment()
		{
			return new ArraySegment<BoundingBox>(_array, 0, _count);
		}

		/// <summary>
		/// Convert collected bounding boxes to an exact-sized array
		/// </summary>
		public BoundingBox[] ToArray()
		{
			var result = new BoundingBox[_count];
			Array.Copy(_array, 0, result, 0, _count);
			return result;
		}

		/// <summary>
		/// Ensure array has sufficient capacity, growing and copying if necessary
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void EnsureCapacity(int requiredCapacity)
		{
			if (_array.Length >= requiredCapacity)
				return;

			// Doubling keeps growth amortised; e.g. length 64 needing 65 rents 128, while needing
			// 200 rents exactly 200. The pool may hand back a longer array.
			var newCapacity = _array.Length * 2;
			if (newCapacity < requiredCapacity)
				newCapacity = requiredCapacity;
			
			var newArray = _pool.Rent(newCapacity);
			// Only the first _count entries are live, so the rest of the old array is not copied.
			Array.Copy(_array, 0, newArray, 0, _count);
			// Once returned, any span or segment taken over the old array must not be used.
			_pool.Return(_array);
			_array = newArray;
		}

		/// <summary>
		/// Return array to ArrayPool and reset the collector
		/// </summary>
		public void Dispose()
		{
			if (_array != null)
			{
				_pool.Return(_array);
				// Nulling the field stops a second Dispose from returning the same array to the
				// pool twice.
				_array = null;
				_count = 0;
			}
		}
	}
}
