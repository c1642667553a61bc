using System;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Valsafen
{
    internal static class NativeArrayHelpers
    {
        // A NativeArray view of memory that the caller keeps pinned while the view is used.
        public static unsafe NativeArray<T> ConvertExistingDataToNativeArray<T>(T* ptr, int length) where T : unmanaged
        {
            var array = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(ptr, length, Allocator.None);
#if ENABLE_UNITY_COLLECTIONS_CHECKS
            NativeArrayUnsafeUtility.SetAtomicSafetyHandle(ref array, AtomicSafetyHandle.Create());
#endif
            return array;
        }

        // Ends the use of a view: its safety handle is released (the memory belongs to the caller).
        public static IDisposable CreateScope<T>(ref NativeArray<T> array) where T : struct
        {
            return new Scope<T>(array);
        }

        private sealed class Scope<T> : IDisposable where T : struct
        {
            private NativeArray<T> _array;

            public Scope(NativeArray<T> array)
            {
                _array = array;
            }

            public void Dispose()
            {
#if ENABLE_UNITY_COLLECTIONS_CHECKS
                AtomicSafetyHandle.Release(NativeArrayUnsafeUtility.GetAtomicSafetyHandle(_array));
#endif
                _array = default;
            }
        }
    }
}
