// Stand-in for Unity.Jobs: the job interfaces and their Schedule extensions, which run Execute inline on the
// calling thread (so a JobHandle is complete at once), and JobsUtility.JobWorkerCount.
using System;

namespace Unity.Jobs
{
    public interface IJob { void Execute(); }
    public interface IJobParallelFor { void Execute(int index); }
    public interface IJobParallelForBatch { void Execute(int startIndex, int count); }

    public struct JobHandle
    {
        /// <summary>
        /// Empty here because every job has already run inside Schedule. In Unity, Complete blocks
        /// until the job finishes.
        /// </summary>
        public void Complete() { }
    }

    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T job, JobHandle dependsOn = default) where T : struct, IJob { job.Execute(); return default; }
    }

    public static class IJobParallelForExtensions
    {
        public static JobHandle Schedule<T>(this T job, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; i++) job.Execute(i);
            return default;
        }
    }

    public static class IJobParallelForBatchExtensions
    {
        public static void EarlyJobInit<T>() where T : struct, IJobParallelForBatch { }

        // Executes the batches in order, each of at most minIndicesPerJobCount indices.
        public static JobHandle ScheduleBatch<T>(this T job, int arrayLength, int minIndicesPerJobCount, JobHandle dependsOn = default) where T : struct, IJobParallelForBatch
        {
            int batch = Math.Max(1, minIndicesPerJobCount);
            for (int start = 0; start < arrayLength; start += batch) job.Execute(start, Math.Min(batch, arrayLength - start));
            return default;
        }
    }
}

namespace Unity.Jobs.LowLevel.Unsafe
{
    public static class JobsUtility
    {
        public static int JobWorkerCount { get; set; } = Math.Max(1, Environment.ProcessorCount - 1);
    }
}
