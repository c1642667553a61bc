/*
 * Collects byte-range download records per host and periodically posts them as JSON back to that
 * host. RecordRangeResponse turns each qualifying response into a Segment, adds its length to the
 * host's size and to a global total, and folds the oldest segments together once a host passes the
 * segment limit. It also starts an immediate upload when a host passes the size limit, and starts
 * the periodic flush loop the first time it records anything. The flush loop wakes every 60
 * seconds and uploads each host in turn; a successful upload subtracts only what it sent. Dispose
 * waits briefly for a final flush, then cancels the loop and clears all state.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace App.Materials
{
    internal class RangeCache : IDisposable
    {
        /// <summary>
        /// Set once by ReleaseResources and read by background tasks; volatile so those tasks see
        /// the latest write.
        /// </summary>
        private volatile bool disposed;
        /// <summary>
        /// Sum of recorded bytes across all hosts, changed only through Interlocked and exposed by
        /// CachedSize.
        /// </summary>
        private long _totalDataSizeBytes;
        /// <summary>
        /// Lets RecordRangeResponse start the flush loop only once; it is reset only during
        /// disposal.
        /// </summary>
        private bool isFlushLoopRunning;
        /// <summary>
        /// Cancelling this token stops the flush loop's delay and aborts any request still in
        /// flight.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private readonly ConcurrentDictionary<string, HostStats> _statsRegistry = new ConcurrentDictionary<string, HostStats>();

        internal static readonly int FlushIntervalSeconds = 60;
        /// <summary>
        /// 104857600 is 100 * 1024 * 1024 bytes; it is a per-host limit, not a limit on the global
        /// total.
        /// </summary>
        internal static readonly long MaxCacheBytes = 104857600;
        /// <summary>
        /// Segment count above which Merge folds the oldest entries of a host together.
        /// </summary>
        internal static readonly int MaxSegmentsPerHost = 1000;

        internal RangeCache()
        {
        }

        /// <summary>
        /// Passes false, so the finalizer only marks the object disposed and never flushes or
        /// touches the token.
        /// </summary>
        ~RangeCache()
        {
            ReleaseResources(false);
        }

        public void Dispose()
        {
            ReleaseResources(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void ReleaseResources(bool disposing)
        {
            // Makes disposal idempotent across Dispose and the finalizer.
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                try
                {
                    // Blocks for up to five seconds; on timeout it only logs a warning and the
                    // cleanup continues.
                    if (!FlushAllAsync().Wait(TimeSpan.FromSeconds(5)))
                    {
                        Debug.LogWarning(ErrorMessages.Messages.DisposeTimeout());
                    }
                    // Cancellation comes after the flush attempt so that final uploads are not
                    // aborted before they start.
                    cts.Cancel();
                    _statsRegistry.Clear();
                    _totalDataSizeBytes = 0;
                    isFlushLoopRunning = false;
                    cts.Dispose();
                }
                catch (Exception e)
                {
                    Debug.LogError(string.Format(ErrorMessages.Messages.DisposeFailedFormat(), e));
                }
            }
            // Set even if a cleanup step threw, so later calls still throw
            // ObjectDisposedException.
            disposed = true;
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(ErrorMessages.Messages.DisposedObjectName());
            }
        }

        public long CachedSize => _totalDataSizeBytes;

        /// <summary>
        /// Returns true for an unparseable URL or an unseen host. For example, a host at
        /// 100,000,000 bytes asking for 5,000,000 more gives 105,000,000, which exceeds
        /// 104,857,600, so the result is false.
        /// </summary>
        internal bool HasCapacityFor(string url, long length)
        {
            ThrowIfDisposed();
            var host = ExtractHost(url);
            if (host == null)
            {
                return true;
            }
            var hasStats = _statsRegistry.TryGetValue(host, out var stats);
            return !hasStats || (stats.Size + length) <= MaxCacheBytes;
        }

        internal async Task RunPeriodicFlushAsync()
        {
            while (Application.isPlaying && !cts.Token.IsCancellationRequested)
            {
                // Cancellation during the wait surfaces as a TaskCanceledException, which ends the
                // loop.
                await Task.Delay(FlushIntervalSeconds * 1000, cts.Token);
                // Catches a cancellation that lands just as the delay completes.
                if (cts.Token.IsCancellationRequested)
                {
                    break;
                }
                await FlushAllAsync();
            }
        }

        private async Task FlushAllAsync()
        {
            if (!Application.isPlaying || disposed)
            {
                return;
            }
            // Uploads one host at a time, awaiting each. Enumerating a ConcurrentDictionary stays
            // valid while other threads add hosts.
            foreach (var kvp in _statsRegistry)
            {
                if (cts.Token.IsCancellationRequested)
                {
                    break;
                }
                await UploadHostStatsAsync(kvp.Key);
            }
        }

        /// <summary>
        /// Returns true only when the POST succeeds. The IsUploading flag stops the size-triggered
        /// upload and the flush loop from sending the same host at once.
        /// </summary>
        private async Task<bool> UploadHostStatsAsync(string host)
        {
            if (disposed || cts.Token.IsCancellationRequested)
            {
                return false;
            }

            if (!_statsRegistry.TryGetValue(host, out var stats) || stats.Size <= 0 || stats.IsUploading)
            {
                return false;
            }

            stats.IsUploading = true;

            try
            {
                // The snapshot lets segments recorded while the request runs stay in place for the
                // next upload.
                var sentSegments = new List<Segment>(stats.Segments);
                var sentSize = stats.Size;
                string json = JsonUtility.ToJson(new SegmentPayload
                {
                    Key = ErrorMessages.Messages.HttpsPrefix() + host,
                    Segments = sentSegments
                });
                string url = ErrorMessages.Messages.HttpsPrefix() + host + ErrorMessages.Messages.ThroughputsPath();
                using UnityWebRequest request = new UnityWebRequest(url, ErrorMessages.Messages.PostMethod());
                {
                    byte[] data = new UTF8Encoding().GetBytes(json);
                    request.uploadHandler = new UploadHandlerRaw(data);
                    request.SetRequestHeader(ErrorMessages.Messages.ContentTypeHeader(), ErrorMessages.Messages.JsonContentType());
                    request.downloadHandler = new DownloadHandlerBuffer();
                }
                var operation = request.SendWebRequest();
                while (!operation.isDone)
                {
                    if (cts.Token.IsCancellationRequested)
                    {
                        request.Abort();
                        // Leaves the stats untouched, and the finally block still clears
                        // IsUploading.
                        return false;
                    }
                    await Task.Yield();
                }
                if (request.result == UnityWebRequest.Result.Success)
                {
                    // Subtracts only the snapshot size. If 500 bytes were sent and 200 arrived
                    // meanwhile, Size goes from 700 to 200.
                    Interlocked.Add(ref _totalDataSizeBytes, -sentSize);
                    stats.Size -= sentSize;
                    // Segment does not override Equals, so Contains matches by reference and
                    // removes only the objects that were sent.
                    stats.Segments.RemoveAll(sentSegments.Contains);
                    return true;
                }
                else
                {
                    Debug.LogWarning(ErrorMessages.Messages.UploadFailed() + host + ErrorMessages.Messages.ErrorPrefix() + request.error);
                    return false;
                }
            }
            catch (Exception e)
            {
                Debug.LogError(string.Format(ErrorMessages.Messages.UploadThrewFormat(), host, e));
                return false;
            }
            finally
            {
                stats.IsUploading = false;
            }
        }

        internal void RecordRangeResponse(string url, Valsafen.WebRequestInfo webRequestInfo)
        {
            ThrowIfDisposed();
            // Skips requests whose isXRGRequest flag is false, and does nothing outside play mode.
            if (!Application.isPlaying || !webRequestInfo.XRGWebRequestInfo.isXRGRequest)
            {
                return;
            }

            var host = ExtractHost(url);
            if (host == null)
            {
                return;
            }
            var start = webRequestInfo.XRGWebRequestInfo.StartPosition;
            // Positions are inclusive, so start 0 and end 1023 give a length of 1024. Lengths
            // below 2, such as a single byte or an inverted range, are ignored.
            var length = webRequestInfo.XRGWebRequestInfo.EndPosition - webRequestInfo.XRGWebRequestInfo.StartPosition + 1;
            if (length < 2)
            {
                return;
            }
            var stats = _statsRegistry.GetOrAdd(host, (_) => new HostStats());
            // EndOffset is stored as exclusive (start + length), so 0 + 1024 gives 1024.
            var segment =  new Segment
            {
                Bytes = length,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                StartOffset = start,
                EndOffset = start + length
            };
            stats.Segments.Add(segment);
            stats.Size = stats.Size + length;
            Interlocked.Add(ref _totalDataSizeBytes, length);
            // With a limit of 1000, adding the 1001st segment makes Merge fold the two oldest into
            // one, bringing the count back to 1000.
            if (stats.Segments.Count > MaxSegmentsPerHost)
            {
                Merge(stats);
            }
            if (stats.Size > MaxCacheBytes)
            {
               // Fire-and-forget upload; the result is discarded, and IsUploading blocks overlap
               // with the loop.
               _ = UploadHostStatsAsync(host);
            }

            if (!isFlushLoopRunning)
            {
                // This task will run indefinitely unless the application stops or invokes Dispose.
                isFlushLoopRunning = true;
                _ = RunPeriodicFlushAsync();
            }
        }

        /// <summary>
        /// Takes count - 1000 + 1 segments from the front, which is 2 when there are 1001. It
        /// replaces them with one segment that sums their bytes and averages their timestamps by
        /// integer division. Its offsets span the lowest start to the highest end, including any
        /// gaps between them.
        /// </summary>
        private void Merge(HostStats stats)
        {
            var mergeCount = stats.Segments.Count - MaxSegmentsPerHost + 1;
            var mergedSegments = stats.Segments.GetRange(0, mergeCount);
            long totalSize = 0; long totalTimestamp = 0; long minStart = long.MaxValue; long maxEnd = long.MinValue;
            foreach (var segment in mergedSegments)
            {
                totalSize += segment.Bytes;
                totalTimestamp += segment.Timestamp;
                minStart = Math.Min(minStart, segment.StartOffset);
                maxEnd = Math.Max(maxEnd, segment.EndOffset);
            }
            var mergedSegment = new Segment
            {
                Bytes = totalSize,
                Timestamp = totalTimestamp / mergeCount,
                StartOffset = minStart,
                EndOffset = maxEnd
            };
            stats.Segments.RemoveRange(0, mergeCount);
            stats.Segments.Insert(0, mergedSegment);
        }

        internal string ExtractHost(string url)
        {
            try
            {
                // A relative or malformed string raises UriFormatException, so callers get null
                // and treat the URL as having no host.
                return new Uri(url).Host;
            }
            catch (UriFormatException e)
            {
                Debug.LogError(ErrorMessages.Messages.InvalidUrl() + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Mutable per-host state shared by the recording path, Merge and uploads.
        /// </summary>
        private class HostStats
        {
            private long size;
            private bool isUploading;
            private readonly List<Segment> segments = new List<Segment>();

            public List<Segment> Segments => segments;

            public long Size
            {
                get { return size; }
                set { size = value; }
            }

            public bool IsUploading
            {
                get { return isUploading; }
                set { isUploading = value; }
            }
        }

        /// <summary>
        /// Serializable with public fields so JsonUtility writes all four values into the upload
        /// body.
        /// </summary>
        [Serializable]
        private class Segment
        {
            public long Bytes;
            public long Timestamp;
            public long StartOffset;
            public long EndOffset;
        }

        /// <summary>
        /// Upload body: Key is the prefix plus the host, followed by the snapshotted segments.
        /// </summary>
        [Serializable]
        private class SegmentPayload
        {
            public string Key;
            public List<Segment> Segments;
        }
    }
}
