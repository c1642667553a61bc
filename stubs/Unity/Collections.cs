// Stand-in for Unity.Collections: NativeArray<T> over real unmanaged memory (views share it), Allocator,
// the job-safety attributes (markers) and the NativeArrayUnsafeUtility calls.
using System;
using System.Runtime.InteropServices;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Collections
{
    /// <summary>
    /// Temp is not declared here, though Unity's Allocator has it (value 2) and the constructor's
    /// error message below names it.
    /// </summary>
    public enum Allocator { None = 1, TempJob = 3, Persistent = 4 }

    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)] public sealed class ReadOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)] public sealed class WriteOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class NativeDisableParallelForRestrictionAttribute : Attribute { }

    public unsafe struct NativeArray<T> : IDisposable where T : struct
    {
        internal void* m_Buffer;
        internal int m_Length;
        internal Allocator m_AllocatorLabel;
        internal static readonly int ElementSize = MemoryMarshal.AsBytes(new Span<T>(new T[1])).Length;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            if (allocator <= Allocator.None) throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            long bytes = (long)length * ElementSize;
            m_Buffer = (void*)Marshal.AllocHGlobal((IntPtr)Math.Max(bytes, 1));
            if (options == NativeArrayOptions.ClearMemory) new Span<byte>(m_Buffer, checked((int)bytes)).Clear();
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
            // A view made with Allocator.None, such as one from GetSubArray, is only cleared here,
            // unlike Unity, which throws InvalidOperationException when such an array is disposed.
            if (m_AllocatorLabel > Allocator.None) Marshal.FreeHGlobal((IntPtr)m_Buffer);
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
            return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>((byte*)m_Buffer + (long)start * ElementSize, length, Allocator.None);
        }

        public NativeArray<U> Reinterpret<U>(int expectedTypeSize) where U : struct
        {
            if (expectedTypeSize != ElementSize) throw new InvalidOperationException("Type size does not match the expected size");
            long bytes = (long)m_Length * expectedTypeSize;
            int size = NativeArray<U>.ElementSize;
            if (bytes % size != 0) throw new InvalidOperationException("Types are not compatible in size");
            return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<U>(m_Buffer, (int)(bytes / size), Allocator.None);
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class NativeArrayUnsafeUtility
    {
        // The array does not own the memory when allocator is None.
        public static NativeArray<T> ConvertExistingDataToNativeArray<T>(void* dataPointer, int length, Allocator allocator) where T : struct =>
            new NativeArray<T> { m_Buffer = dataPointer, m_Length = length, m_AllocatorLabel = allocator };
    }
}
