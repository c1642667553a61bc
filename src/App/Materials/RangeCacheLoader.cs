/*
 * Collects byte-range reads from callers and serves them from the memory cache, the disk cache or
 * the data source in a single processing pass. GetRangeAsync answers empty ranges and memory hits
 * at once. It queues every other read as a PendingRequest whose task finishes only when
 * ProcessAllAsync runs. ProcessAllAsync groups disk-cached reads by disk file and groups download
 * reads into batches of nearby ranges, starts one task per group, waits for all of them, then
 * clears the queues. Downloaded bytes go into the memory cache before each request's task
 * completes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using App.Meshes;
using Valsafen;

namespace App.Materials
{
    internal class RangeCacheLoader : IEquatable<RangeCacheLoader>
    {
        private readonly IDataSource _dataSource;

        private readonly List<PendingRequest> _requests;
        private readonly List<PendingRequest> _cachedRequests;
        private readonly List<Task> _tasks;
        /// <summary>
        /// Static, so every instance shares this list; GetBatches clears and refills it on each
        /// non-empty call and returns it.
        /// </summary>
        private static readonly List<List<PendingRequest>> _batches = new List<List<PendingRequest>>();
        /// <summary>
        /// Static and shared by all instances like _batches; GetDiskBatches clears and refills it
        /// on every call.
        /// </summary>
        private static readonly Dictionary<string, List<PendingRequest>> _diskBatches = new Dictionary<string, List<PendingRequest>>();

        public RangeCacheLoader(IDataSource dataSource)
        {
            _dataSource = dataSource;
            _requests = new List<PendingRequest>();
            _cachedRequests = new List<PendingRequest>();
            _tasks = new List<Task>();
        }

        /// <summary>
        /// Largest gap in bytes, 262144, allowed between one request's end and the next request's
        /// start for both to stay in the same batch.
        /// </summary>
        public const int MaxGapBytes = 256 * 1024;

        /// <summary>
        /// One queued range read; Completion is the task handed back to the caller and is finished
        /// by a disk or download task. Requests order by Range and then by Key ordinally, and are
        /// equal when both match.
        /// </summary>
        internal class PendingRequest : IComparable<PendingRequest>, IEquatable<PendingRequest>
        {
            public Segment Range;
            public string Key;
            public TaskCompletionSource<byte[]> Completion;

            public int CompareTo(PendingRequest other)
            {
                if(ReferenceEquals(this, other))
                    return 0;

                if(ReferenceEquals(null, other))
                    return 1;

                var rangeComparison = Range.CompareTo(other.Range);
                if(rangeComparison != 0)
                    return rangeComparison;

                return string.Compare(Key, other.Key, StringComparison.Ordinal);
            }

            public bool Equals(PendingRequest other)
            {
                if(ReferenceEquals(null, other))
                    return false;

                if(ReferenceEquals(this, other))
                    return true;

                return Range.Equals(other.Range) && Key == other.Key;
            }

            public override bool Equals(object obj)
            {
                if(ReferenceEquals(null, obj))
                    return false;

                if(ReferenceEquals(this, obj))
                    return true;

                if(obj.GetType() != GetType())
                    return false;

                return Equals((PendingRequest)obj);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(Range, Key);
            }

            public static bool operator ==(PendingRequest left, PendingRequest right)
            {
                return Equals(left, right);
            }

            public static bool operator !=(PendingRequest left, PendingRequest right)
            {
                return !Equals(left, right);
            }
        }

        /// <summary>
        /// Sorts requests in place by start and splits them wherever the gap from the previous
        /// request's end exceeds MaxGapBytes. For example, ranges [0,100), [100000,100100) and
        /// [500000,500100) give gaps of 99900 and 399900, so the first two share a batch and the
        /// third starts a new one.
        /// </summary>
        private List<List<PendingRequest>> GetBatches(List<PendingRequest> requests)
        {
            // With nothing to group, the shared list is returned as it is, without being cleared.
            if(requests.Count == 0)
                return _batches;

            _batches.Clear();

            requests.Sort((a, b) => a.Range.Start.CompareTo(b.Range.Start));
            var batch = new List<PendingRequest>();
            batch.Add(requests[0]);
            // The gap is measured from the end of the request just before this one in start order.
            var previousEnd = requests[0].Range.Start + requests[0].Range.Length;

            for(var i = 1; i < requests.Count; ++i)
            {
                var request = requests[i];

                if(request.Range.Start - previousEnd > MaxGapBytes)
                {
                    _batches.Add(batch);
                    batch = new List<PendingRequest>();
                }

                batch.Add(request);
                previousEnd = request.Range.Start + request.Range.Length;
            }

            // Adds the last open batch, which always holds at least one request.
            _batches.Add(batch);

            return _batches;
        }

        /// <summary>
        /// Groups disk-cached requests by the disk file the cache reports for each key; a request
        /// whose key has no disk file goes into no group, so its task is not completed here.
        /// </summary>
        private static Dictionary<string, List<PendingRequest>> GetDiskBatches(List<PendingRequest> requests)
        {
            _diskBatches.Clear();

            foreach(var request in requests)
            {
                var diskFile = Valsafen.DownloadingCache.GetDiskFileName(request.Key);

                if(diskFile is not null)
                {
                    if(!_diskBatches.TryGetValue(diskFile, out var list))
                    {
                        list = new List<PendingRequest>();
                        _diskBatches[diskFile] = list;
                    }

                    list.Add(request);
                }
            }

            return _diskBatches;
        }

        private async Task DownloadBatchFromDisk(string diskFile, List<PendingRequest> requests, CancellationToken ct)
        {
            try
            {
                // Reads the whole disk file once, then looks up each request by key in the
                // returned data.
                var data = await Valsafen.DownloadingCache.DiskRetrieve(diskFile, ct);

                foreach(var request in requests)
                {
                    data.TryGetValue(request.Key, out var requestContent);
                    // A key missing from the file fails only that request; the other requests for
                    // the same file still complete.
                    if(requestContent == null)
                        request.Completion.SetException(new Exception("External: Failed to download " + request.Key));
                    else
                    {
                        // Puts the bytes into the memory cache so that later GetRangeAsync calls
                        // return them immediately.
                        Valsafen.DownloadingCache.MemoryInsert(request.Key, requestContent, _dataSource.EnableDiskCache);
                        request.Completion.SetResult(requestContent);
                    }
                }
            }
            catch(Exception e)
            {
                // TrySetException skips requests that already completed; rethrowing lets the
                // WhenAll in ProcessAllAsync fault as well.
                foreach(var request in requests)
                    request.Completion.TrySetException(e);
                throw;
            }
        }

        /// <summary>
        /// True when the batch has at most one request or when any neighbouring pair is more than
        /// MaxGapBytes apart; in either case the ranges are fetched one by one instead of as one
        /// span.
        /// </summary>
        private bool MustDownloadSeparately(List<PendingRequest> batch)
        {
            if(batch.Count <= 1)
                return true;

            for(var i = 1; i < batch.Count; i++)
            {
                var previousEnd = batch[i - 1].Range.Start + batch[i - 1].Range.Length;
                if(batch[i].Range.Start - previousEnd > MaxGapBytes)
                    return true;
            }

            return false;
        }

        private async Task DownloadBatch(List<PendingRequest> batch, CancellationToken ct)
        {
            try
            {
                if(batch.Count == 1 || MustDownloadSeparately(batch))
                {
                    // Each request gets its own download, awaited one after another.
                    foreach(var request in batch)
                    {
                        var requestContent = await _dataSource.DownloadRange(request.Range.Start, request.Range.Length, ct);
                        Valsafen.DownloadingCache.MemoryInsert(request.Key, requestContent, _dataSource.EnableDiskCache);
                        request.Completion.SetResult(requestContent);
                    }
                }
                else
                {
                    // The span runs from the first request's start to the last request's end,
                    // which relies on the batch being sorted by start. For example, requests
                    // [0,100) and [100000,100100) become one download of 100100 bytes.
                    var batchStart = batch[0].Range.Start;
                    var batchEnd = (batch[^1].Range.Start + batch[^1].Range.Length);
                    var batchLength = batchEnd - batchStart;

                    var batchContent = await _dataSource.DownloadRange(batchStart, batchLength, ct);

                    foreach(var request in batch)
                    {
                        // This is the request's position inside the merged bytes; in the example
                        // above, the second request copies 100 bytes from offset 100000.
                        var offset = (int)(request.Range.Start - batchStart);

                        var requestData = new byte[request.Range.Length];
                        Buffer.BlockCopy(batchContent, offset, requestData, 0, (int)request.Range.Length);

                        Valsafen.DownloadingCache.MemoryInsert(request.Key, requestData, _dataSource.EnableDiskCache);
                        request.Completion.SetResult(requestData);
                    }
                }
            }
            catch(Exception e)
            {
                // Fails every request in the batch that has not yet completed, including those
                // left over after an error partway through the loop, then rethrows.
                foreach(var request in batch)
                    request.Completion.TrySetException(e);
                throw;
            }
        }

        /// <summary>
        /// For a read that is not answered at once, the returned task completes only during a later
        /// ProcessAllAsync call.
        /// </summary>
        public Task<byte[]> GetRangeAsync(Segment range, string key)
        {
            if(range.Length == 0)
                return Task.FromResult(Array.Empty<byte>());

            if(Valsafen.DownloadingCache.MemoryContains(key))
                return Task.FromResult(Valsafen.DownloadingCache.MemoryRetrieve(key));

            // Disk hits are queued without a range because the disk path looks them up only by
            // key.
            if(_dataSource.EnableDiskCache && Valsafen.DownloadingCache.DiskContains(key))
            {
                var cachedRequest = new PendingRequest { Completion = new TaskCompletionSource<byte[]>(), Key = key };
                _cachedRequests.Add(cachedRequest);
                return cachedRequest.Completion.Task;
            }

            var downloadRequest = new PendingRequest { Range = range, Completion = new TaskCompletionSource<byte[]>(), Key = key };
            _requests.Add(downloadRequest);
            return downloadRequest.Completion.Task;
        }

        public virtual Task<byte[]> GetRangeAsync(BlockInfo block, string key)
        {
            // The cache key joins key and block.Label, so the same key with different labels is
            // cached separately.
            return GetRangeAsync(new Segment(block.Offset, block.Length), key + block.Label);
        }

        public Task<byte[]> GetRangeAsync(Segment range, string key, CancellationToken ct)
        {
            // The token reaches only WithCancellation; the queued read itself runs with the token
            // later passed to ProcessAllAsync.
            return GetRangeAsync(range, key).WithCancellation(ct);
        }

        public virtual Task<byte[]> GetRangeAsync(BlockInfo block, string key, CancellationToken ct)
        {
            return GetRangeAsync(new Segment(block.Offset, block.Length), key + block.Label, ct);
        }

        /// <summary>
        /// Starts all disk-file groups first, then all download batches, and awaits them together.
        /// Call it after queuing reads with GetRangeAsync.
        /// </summary>
        public async Task ProcessAllAsync(CancellationToken ct)
        {
            try
            {
                if(_cachedRequests.Count > 0)
                {
                    var diskBatches = GetDiskBatches(_cachedRequests);

                    foreach(var (diskFile, batchRequests) in diskBatches)
                        _tasks.Add(DownloadBatchFromDisk(diskFile, batchRequests, ct));
                }

                if(_requests.Count > 0)
                {
                    var batches = GetBatches(_requests);
                    foreach(var batch in batches)
                        _tasks.Add(DownloadBatch(batch, ct));
                }

                if(_tasks.Count > 0)
                    await Task.WhenAll(_tasks);
            }
            finally
            {
                // Runs even when a task fails, so the next round starts with empty queues.
                _requests.Clear();
                _cachedRequests.Clear();
                _tasks.Clear();
            }
        }

        public bool Equals(RangeCacheLoader other)
        {
            if(ReferenceEquals(null, other))
                return false;

            if(ReferenceEquals(this, other))
                return true;

            // List<T> does not override Equals, so the lists compare by reference; two loaders are
            // equal only when they share the same data source and the very same list objects.
            return Equals(_dataSource, other._dataSource) && Equals(_requests, other._requests) && Equals(_cachedRequests, other._cachedRequests) && Equals(_tasks, other._tasks);
        }

        public override bool Equals(object obj)
        {
            if(ReferenceEquals(null, obj))
                return false;

            if(ReferenceEquals(this, obj))
                return true;

            if(obj.GetType() != GetType())
                return false;

            return Equals((RangeCacheLoader)obj);
        }

        public override int GetHashCode()
        {
            // Hashes the same references that Equals compares, keeping the two consistent.
            return HashCode.Combine(_dataSource, _requests, _cachedRequests, _tasks);
        }

        public static bool operator ==(RangeCacheLoader left, RangeCacheLoader right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(RangeCacheLoader left, RangeCacheLoader right)
        {
            return !Equals(left, right);
        }
    }
}
