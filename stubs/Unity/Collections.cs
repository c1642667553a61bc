// Stand-in for Unity.Collections: NativeArray<T> over real unmanaged memory (views share it), Allocator,
// the job-safety attributes (markers) and the Unsafe utilities that are called.
using System;
using System.Runtime.InteropServices;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)] public sealed class ReadOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)] public sealed class WriteOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class NativeDisableParallelForRestrictionAttribute : Attribute { }

    public unsafe struct NativeArray<T> : IDisposable where T : struct
    {
        internal void* m_Buffer;
        internal int m_Length;
        internal Allocator m_AllocatorLabel;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            if (allocator <= Allocator.None) throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            long bytes = (long)length * UnsafeUtility.SizeOf<T>();
            m_Buffer = UnsafeUtility.Malloc(bytes, 16, allocator);
            if (options == NativeArrayOptions.ClearMemory) UnsafeUtility.MemClear(m_Buffer, bytes);
            m_Length = length;
            m_AllocatorLabel = allocator;
        }

        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator, NativeArrayOptions.UninitializedMemory) => CopyFrom(array);

        public int Length => m_Length;
        public bool IsCreated => m_Buffer != null;

        Span<T> Span => m_Buffer == null ? throw new ObjectDisposedException("NativeArray") : new Span<T>(m_Buffer, m_Length);

        public T this[int index]
        {
            get => (uint)index < (uint)m_Length ? Span[index] : throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
            set { if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length."); Span[index] = value; }
        }

        public void Dispose()
        {
            if (m_Buffer == null) return;
            if (m_AllocatorLabel > Allocator.None) UnsafeUtility.Free(m_Buffer, m_AllocatorLabel);
            m_Buffer = null;
            m_Length = 0;
        }

        public void CopyFrom(T[] array) { CheckLength(array.Length); array.AsSpan().CopyTo(Span); }
        public void CopyFrom(NativeArray<T> array) { CheckLength(array.Length); array.Span.CopyTo(Span); }
        public T[] ToArray() => Span.ToArray();

        void CheckLength(int length)
        {
            if (length != m_Length) throw new ArgumentException("source and destination length must be the same");
        }

        // A view on the same memory; disposing the parent frees it.
        public NativeArray<T> GetSubArray(int start, int length)
        {
            if (start < 0 || length < 0 || start + length > m_Length) throw new ArgumentOutOfRangeException(nameof(length));
            return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>((byte*)m_Buffer + (long)start * UnsafeUtility.SizeOf<T>(), length, Allocator.None);
        }

        public NativeArray<U> Reinterpret<U>(int expectedTypeSize) where U : struct
        {
            if (expectedTypeSize != UnsafeUtility.SizeOf<T>()) throw new InvalidOperationException("Type size does not match the expected size");
            long bytes = (long)m_Length * expectedTypeSize;
            int size = UnsafeUtility.SizeOf<U>();
            if (bytes % size != 0) throw new InvalidOperationException("Types are not compatible in size");
            return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<U>(m_Buffer, (int)(bytes / size), Allocator.None);
        }


    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class UnsafeUtility
    {
        static class Size<T> where T : struct
        {
            public static readonly int Value = MemoryMarshal.AsBytes(new Span<T>(new T[1])).Length;
        }

        public static int SizeOf<T>() where T : struct => Size<T>.Value;

        public static void* Malloc(long size, int alignment, Allocator allocator) => (void*)Marshal.AllocHGlobal((IntPtr)Math.Max(size, 1));
        public static void Free(void* memory, Allocator allocator) => Marshal.FreeHGlobal((IntPtr)memory);
        public static void MemClear(void* destination, long size) => new Span<byte>(destination, checked((int)size)).Clear();
    }

    public static unsafe class NativeArrayUnsafeUtility
    {
        // The array does not own the memory when allocator is None.
        public static NativeArray<T> ConvertExistingDataToNativeArray<T>(void* dataPointer, int length, Allocator allocator) where T : struct =>
            new NativeArray<T> { m_Buffer = dataPointer, m_Length = length, m_AllocatorLabel = allocator };

        public static void* GetUnsafeReadOnlyPtr<T>(this NativeArray<T> array) where T : struct => array.m_Buffer;
    }
}
