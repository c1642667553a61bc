/*
 * Pools NativeArray buffers per element type so mesh data can reuse allocations instead of
 * allocating each time. RentedArray calls RawRent, which under one shared lock scans that type's
 * list for a free entry that is large enough; otherwise it allocates a new Persistent array 1.5
 * times the request and adds it if the type has fewer than 32 entries. Disposing the RentedArray
 * calls RawRelease, which marks the entry free by its handle id, and id 0 marks an unpooled array
 * that the renter disposes itself. Clear, Trim and GetStatistics work on the same dictionary and
 * counters, dispatching on six known element types, and a safe handle calls Clear when it is
 * released.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using Microsoft.Win32.SafeHandles;
using System.Runtime.CompilerServices;
using App.Materials;
using App.Meshes;

namespace Valsafen
{
    /// <summary> mesh数据内存池 </summary>
    public static class MeshDataMemoryPool
    {
        /// <summary>
        /// Guards poolsByType, the entry lists and the counters; RawRent, RawRelease, Clear, Trim
        /// and GetStatistics each hold it while touching them.
        /// </summary>
        private static readonly object poolLock = new object();
        /// <summary>
        /// Last handle id issued; Interlocked.Increment returns the new value, so the first id
        /// handed out is 2 and 0 stays free to mean unpooled.
        /// </summary>
        private static int nextPoolId = 1;

        #region 内存池配置
        /// <summary> 单个类型最大池子数量 </summary>
        private const int MAX_POOL_COUNT = 32;

        /// <summary> 单个数组最大容量 (2^16 * 3) </summary>
        private const int MAX_ARRAY_CAPACITY = 65536 * 3;

        /// <summary> 扩容倍数 </summary>
        private const float EXPANSION_FACTOR = 1.5f;

        /// <summary> 统计信息 </summary>
        private static int totalRentCount = 0;        // 总租用次数
        /// <summary>
        /// Rents served by an existing free entry; GetStatistics divides it by totalRentCount to
        /// get the reuse percentage.
        /// </summary>
        private static int successfulRentCount = 0;   // 成功从池中租用次数
        /// <summary>
        /// Counts new pooled allocations and also out-of-range requests, which are not added to
        /// totalRentCount.
        /// </summary>
        private static int poolCreateCount = 0;       // 新建池子次数
        /// <summary>
        /// Incremented only when RawRelease finds a matching in-use entry.
        /// </summary>
        private static int returnCount = 0;           // 返还次数
        #endregion

        /// <summary> 进程退出安全句柄 </summary>
        private static MemoryPoolCleanupSafeHandle safeHandle;

        /// <summary> mesh 数据内存池 </summary>
        private static readonly Dictionary<Type, object> poolsByType = new Dictionary<Type, object>();

        static MeshDataMemoryPool()
        {
            nextPoolId = 1;

            // The static field keeps the handle reachable; its ReleaseHandle calls Clear.
            safeHandle = new MemoryPoolCleanupSafeHandle();
        }

        #region Get
        /// <summary>
        /// Returns the array with its handle id, which RentedArray keeps so it can give the entry
        /// back later. Pooled arrays can be longer than size and are always Persistent; the
        /// allocator argument only applies to the unpooled arrays returned with id 0.
        /// </summary>
        private static (NativeArray<T> array, int poolId) RawRent<T>(int size, Allocator allocator = Allocator.Persistent) where T : struct
        {
            // 尺寸不满足池化要求
            if (size <= 0 || size > MAX_ARRAY_CAPACITY)
            {
                // Sizes outside 1..MAX_ARRAY_CAPACITY (196608) bypass the pool; id 0 tells
                // RentedArray to dispose the array itself.
                lock (poolLock) poolCreateCount++;
                return (new NativeArray<T>(size, allocator), 0);
            }

            lock (poolLock)
            {
                totalRentCount++;

                // 获取对应类型的池子
                var type = typeof(T);
                List<PoolEntry<T>> pool;
                // The dictionary stores object values, so each type's list is created on first
                // rent and cast back to List<PoolEntry<T>> afterwards.
                if (!poolsByType.TryGetValue(type, out var poolObj))
                {
                    pool = new List<PoolEntry<T>>();
                    poolsByType[type] = pool;
                }
                else
                    pool = (List<PoolEntry<T>>)poolObj;

                // 查找可用的数组
                for (int i = 0; i < pool.Count; i++)
                {
                    var entry = pool[i];
                    // First fit, not best fit: a request for 100 takes a free 1500-capacity entry
                    // if that entry comes first in the list.
                    if (!entry.inUse && entry.capacity >= size)
                    {
                        // 标记为已使用
                        if (entry.handleId == 0)
                        {
                            // Assigns an id only when the entry does not have one yet.
                            entry.handleId = Interlocked.Increment(ref nextPoolId);
                        }
                        entry.inUse = true;
                        // PoolEntry is a struct, so the modified copy must be written back or the
                        // inUse flag is lost.
                        pool[i] = entry;

                        successfulRentCount++;
                        return (entry.array, entry.handleId);
                    }
                }

                // 没有找到可用的，创建新的
                poolCreateCount++;
                // Example: size 1000 gives ceil(1500) = 1500; size 150000 gives 225000, which the
                // next line caps to 196608, still at least size because size is within the cap.
                int newCapacity = Mathf.CeilToInt(size * EXPANSION_FACTOR);
                newCapacity = Mathf.Min(newCapacity, MAX_ARRAY_CAPACITY);

                // New arrays start zeroed, but reused entries keep whatever the previous renter
                // wrote.
                var newArray = new NativeArray<T>(newCapacity, Allocator.Persistent, NativeArrayOptions.ClearMemory);

                // 如果池子还没满，添加到池中
                if (pool.Count < MAX_POOL_COUNT)
                {
                    int poolId = Interlocked.Increment(ref nextPoolId);
                    pool.Add(new PoolEntry<T>
                    {
                        array = newArray,
                        capacity = newCapacity,
                        inUse = true,
                        handleId = poolId
                    });

                    return (newArray, poolId);
                }

                // 池子已满，返回不池化的数组
                newArray.Dispose();
                // Once the type already has 32 entries, the oversized buffer is discarded and an
                // exact-size array is returned unpooled with the caller's allocator.
                return (new NativeArray<T>(size, allocator), 0);
            }
        }

        /// <summary> 从池中获取或创建一个数组 </summary>
        private static NativeArray<T> Rent<T>(int size, Allocator allocator = Allocator.Persistent) where T : struct
        {
            // Only the array is returned and its id is dropped, so RawRelease cannot later match
            // it to its entry.
            return RawRent<T>(size, allocator).array;
        }
        #endregion

        #region Release
        /// <summary> 通过PoolId释放数组 </summary>
        private static void RawRelease<T>(int poolId) where T : struct
        {
            // Id 0 belongs to unpooled arrays, which RentedArray disposes itself; no pool entry
            // has that id.
            if (poolId == 0) return; // 不池化的数组
            lock (poolLock)
            {
                var type = typeof(T);
                // After Clear the type may have no list, and the release is then ignored.
                if (!poolsByType.TryGetValue(type, out var poolObj))
                    return;

                var pool = (List<PoolEntry<T>>)poolObj;

                // 查找并标记为未使用
                for (int i = 0; i < pool.Count; i++)
                {
                    var entry = pool[i];
                    // Because inUse is also checked, a second release of the same id does nothing
                    // and leaves returnCount unchanged.
                    if (entry.handleId == poolId && entry.inUse)
                    {
                        entry.inUse = false;
                        pool[i] = entry;

                        // 更新统计
                        returnCount++;
                        return;
                    }
                }
            }
        }
        #endregion

        #region Clear
        /// <summary>
        /// Disposes the arrays of the six known element types, including entries still marked in
        /// use, then empties the dictionary and resets the counters. nextPoolId is not reset, so
        /// ids from before the clear never match new entries.
        /// </summary>
        public static void Clear()
        {
            lock (poolLock)
            {
                // 释放所有类型池的数组
                foreach (var kvp in poolsByType)
                {
                    var type = kvp.Key;
                    var poolObj = kvp.Value;

                    // The dictionary holds untyped lists, so each known element type is matched to
                    // its concrete list type before the generic overload can run.
                    if (type == typeof(float3))
                        Clear((List<PoolEntry<float3>>)poolObj);
                    else if (type == typeof(float2))
                        Clear((List<PoolEntry<float2>>)poolObj);
                    else if (type == typeof(HalfVector3))
                        Clear((List<PoolEntry<HalfVector3>>)poolObj);
                    else if (type == typeof(HalfVector2))
                        Clear((List<PoolEntry<HalfVector2>>)poolObj);
                    else if (type == typeof(ShortVector3))
                        Clear((List<PoolEntry<ShortVector3>>)poolObj);
                    else if (type == typeof(SByteVector3))
                        Clear((List<PoolEntry<SByteVector3>>)poolObj);
                }

                // 清空字典
                poolsByType.Clear();

                // 重置统计
                totalRentCount = 0;
                successfulRentCount = 0;
                poolCreateCount = 0;
                returnCount = 0;
            }
        }

        /// <summary> 清空特定类型的数组池 </summary>
        private static void Clear<T>(List<PoolEntry<T>> pool) where T : struct
        {
            foreach (var entry in pool)
            {
                // PoolEntry.Dispose checks IsCreated, so an array that is already disposed is
                // skipped.
                entry.Dispose();
            }
        }
        #endregion

        #region Trim
        /// <summary> 清理未使用的数组以减少内存占用 </summary>
        /// <param name="maxArraysPerType">每种类型最多保留的数组数量</param>
        public static void Trim(int maxArraysPerType = 16)
        {
            lock (poolLock)
            {
                foreach (var kvp in poolsByType)
                {
                    var type = kvp.Key;
                    var poolObj = kvp.Value;
                    if (type == typeof(float3))
                        Trim((List<PoolEntry<float3>>)poolObj, maxArraysPerType);
                    else if (type == typeof(float2))
                        Trim((List<PoolEntry<float2>>)poolObj, maxArraysPerType);
                    else if (type == typeof(HalfVector3))
                        Trim((List<PoolEntry<HalfVector3>>)poolObj, maxArraysPerType);
                    else if (type == typeof(HalfVector2))
                        Trim((List<PoolEntry<HalfVector2>>)poolObj, maxArraysPerType);
                    else if (type == typeof(ShortVector3))
                        Trim((List<PoolEntry<ShortVector3>>)poolObj, maxArraysPerType);
                    else if (type == typeof(SByteVector3))
                        Trim((List<PoolEntry<SByteVector3>>)poolObj, maxArraysPerType);
                }
            }
        }

        /// <summary> 清理特定类型的池子 </summary>
        private static void Trim<T>(List<PoolEntry<T>> pool, int maxCount) where T : struct
        {
            int freedCount = 0;

            // 从后往前删除未使用的数组
            for (int i = pool.Count - 1; i >= maxCount; i--)
            {
                // Walks from the end down to index maxCount, so the first maxCount entries are
                // always kept, and going backwards means RemoveAt never shifts an unvisited item.
                // Example: with 20 entries and maxCount 16, indices 19 to 16 are checked and only
                // the free ones are removed.
                if (!pool[i].inUse)
                {
                    // The native memory is freed before the entry is removed, because after
                    // removal the pool no longer tracks it.
                    pool[i].Dispose();
                    pool.RemoveAt(i);
                    freedCount++;
                }
            }

            if (freedCount > 0)
            {
                // Logs only when at least one array was freed.
                Debug.Log(string.Format(ErrorMessages.Messages.MeshDataMemoryPoolReleasedFormat(), freedCount, typeof(T).Name));
            }
        }

        /// <summary> 释放池中所有未使用的数组，适合切换场景时调用 </summary>
        public static void TrimExcess()
        {
            // Keeps the first 16 entries of each type; only free entries past index 15 are
            // released.
            Trim(16); // 每种类型保留最多16个数组
        }
        #endregion

        /// <summary> 释放所有池化的内存 </summary>
        public static void Dispose()
        {
            // Has the same effect as Clear, so arrays still held by renters are disposed too.
            Clear();
        }

        /// <summary> 获取统计信息 </summary>
        public static string GetStatistics()
        {
            lock (poolLock)
            {
                string stats = ErrorMessages.Messages.MeshDataMemoryPoolStatisticsTitle();
                stats += string.Format(ErrorMessages.Messages.RentCountFormat(), totalRentCount);

                if (totalRentCount > 0)
                {
                    // Example: 4 rents with 3 served from the pool gives 75; the else branch
                    // avoids dividing by zero before the first rent.
                    stats += string.Format(ErrorMessages.Messages.ReusedFormat(), successfulRentCount, (float)successfulRentCount / totalRentCount * 100);
                }
                else
                {
                    stats += ErrorMessages.Messages.ReusedNone();
                }

                stats += string.Format(ErrorMessages.Messages.CreatedCountFormat(), poolCreateCount);
                stats += string.Format(ErrorMessages.Messages.ReturnedCountFormat(), returnCount);
                stats += string.Format(ErrorMessages.Messages.TypeCountFormat(), poolsByType.Count);

                foreach (var kvp in poolsByType)
                {
                    var type = kvp.Key;
                    var poolObj = kvp.Value;

                    string poolStats = null;

                    // Only the six known element types produce a per-type line; any other type
                    // leaves poolStats null and is skipped below.
                    if (type == typeof(float3))
                        poolStats = GetPoolStats<float3>((List<PoolEntry<float3>>)poolObj);
                    else if (type == typeof(float2))
                        poolStats = GetPoolStats<float2>((List<PoolEntry<float2>>)poolObj);
                    else if (type == typeof(HalfVector3))
                        poolStats = GetPoolStats<HalfVector3>((List<PoolEntry<HalfVector3>>)poolObj);
                    else if (type == typeof(HalfVector2))
                        poolStats = GetPoolStats<HalfVector2>((List<PoolEntry<HalfVector2>>)poolObj);
                    else if (type == typeof(ShortVector3))
                        poolStats = GetPoolStats<ShortVector3>((List<PoolEntry<ShortVector3>>)poolObj);
                    else if (type == typeof(SByteVector3))
                        poolStats = GetPoolStats<SByteVector3>((List<PoolEntry<SByteVector3>>)poolObj);

                    if (poolStats != null)
                        stats += ErrorMessages.Messages.Indent() + type.Name + ErrorMessages.Messages.PoolLabel() + poolStats + ErrorMessages.Messages.NewLine();

                }

                return stats;
            }
        }

        /// <summary> 获取特定类型池子的统计 </summary>
        private static string GetPoolStats<T>(List<PoolEntry<T>> pool) where T : struct
        {
            // Total counts every entry, and used counts those whose inUse flag is set.
            int total = pool.Count;
            int used = 0;

            foreach (var entry in pool)
            {
                if (entry.inUse) used++;
            }
            return string.Format(ErrorMessages.Messages.PoolTotalUsedFormat(), total, used);
        }


        /// <summary> 进程退出安全句柄 </summary>
        public sealed class MemoryPoolCleanupSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            /// <summary>
            /// Passing true marks the handle as owned, which lets ReleaseHandle run when the handle
            /// is released or finalized.
            /// </summary>
            public MemoryPoolCleanupSafeHandle() : base(true)
            {
                // The base class treats 0 and -1 as invalid and would never call ReleaseHandle for
                // them, so any other value makes the handle count as valid.
                SetHandle(new IntPtr(1)); // 任意非零值
            }

            protected override bool ReleaseHandle()
            {
                try
                {
                    Clear(); // 释放所有内存池
                    return true;
                }
                catch (Exception ex)
                {
                    // The exception is logged rather than rethrown, and returning false reports
                    // that the release failed.
                    Debug.LogError(string.Format(ErrorMessages.Messages.MeshDataMemoryPoolCleanupFailedFormat(), ex));
                    return false;
                }
            }
        }

        /// <summary> 数组 </summary>
        private struct PoolEntry<T> : IDisposable where T : struct
        {
            public NativeArray<T> array;
            /// <summary>
            /// The real length of array, which can exceed the size asked for; RawRent compares it
            /// with each request.
            /// </summary>
            public int capacity;
            /// <summary>
            /// Set by RawRent and cleared by RawRelease; Trim frees entries and GetStatistics
            /// counts them by this flag.
            /// </summary>
            public bool inUse;
            /// <summary>
            /// The id returned to the renter and matched by RawRelease.
            /// </summary>
            public int handleId;

            public void Dispose()
            {
                if (array.IsCreated)
                {
                    array.Dispose();
                }
            }
        }

        /// <summary> 租用一定大小的数组，使用完毕后dispose会归还到池 </summary>
        public struct RentedArray<T> : IDisposable where T : struct
        {
            /// <summary>
            /// The full underlying buffer, which can be longer than requested; Dispose disposes or
            /// releases this buffer, not the view.
            /// </summary>
            private NativeArray<T> array;
            /// <summary>
            /// 0 when the array is unpooled.
            /// </summary>
            private int poolId;
            private bool disposed;

            /// <summary>
            /// A view trimmed to the requested length; for pooled arrays it shares memory with the
            /// pooled buffer, so it must not be used after Dispose.
            /// </summary>
            public NativeArray<T> Array
            {
                readonly get => arrayView; private set => arrayView = value;
            }
            public int Length
            {
                readonly get => length; private set => length = value;
            }

            private NativeArray<T> arrayView;
            private int length;

            public RentedArray(int size, Allocator allocator = Allocator.Persistent)
            {
                // A struct constructor must assign every field before the property setters can use
                // this, so the whole value is zeroed first.
                this = default;
                (array, poolId) = MeshDataMemoryPool.RawRent<T>(size, allocator);

                Length = size;

                // 提供正确大小的数组视图
                if (array.Length > size)
                {
                    // Example: a request for 1000 served by a 1500-capacity entry exposes a
                    // 1000-element subarray over the same memory.
                    Array = array.GetSubArray(0, size);
                }
                else
                {
                    Array = array;
                }

                disposed = false;
            }

            public void Dispose()
            {
                if (!disposed)
                {
                    // 不池化的数组由租用者释放
                    if (poolId == 0) array.Dispose();
                    // RawRelease returns at once for id 0, so unpooled arrays are disposed only on
                    // the line above, and pooled ones are only marked free, not disposed.
                    MeshDataMemoryPool.RawRelease<T>(poolId);
                    // Later Dispose calls on this same value do nothing.
                    disposed = true;
                }
            }
        }
    }
}
