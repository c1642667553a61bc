/*
 * Builds an HTTP data source for a model URL and downloads byte ranges through it. Every source
 * gets the same static provider and range cache, so successful ranges from all models are recorded
 * in one cache. DownloadRange sends an inclusive Range request and retries up to the provider's
 * retry limit. It records the first successful response in the cache and returns its body bytes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Valsafen;

namespace App.Materials
{
    /// <summary>
    /// Creates the data source of a model URL. All sources share one HTTP provider and one range statistics cache.
    /// </summary>
    internal static class DataSourceLoader
    {
        internal static readonly RangeCache RangeCache = new RangeCache();
        private static readonly UnityWebRequestHttpProvider HttpProvider = new UnityWebRequestHttpProvider();

        public static Task<IDataSource> CreateDataSourceAsync(string url, CancellationToken ct)
        {
            // Cancellation is checked only here, because the source is built synchronously and
            // returned as an already completed task.
            ct.ThrowIfCancellationRequested();
            return Task.FromResult<IDataSource>(new HttpRangeDataSource(url, HttpProvider, RangeCache));
        }
    }

    /// <summary>
    /// Reads byte ranges of a file over HTTP (Range requests), retrying failed requests.
    /// </summary>
    internal class HttpRangeDataSource : IDataSource
    {
        private readonly IHttpProvider provider;
        private readonly RangeCache rangeCache;

        public HttpRangeDataSource(string url, IHttpProvider provider, RangeCache rangeCache)
        {
            ID = url;
            EnableDiskCache = true;
            this.provider = provider;
            this.rangeCache = rangeCache;
        }

        public override async Task<byte[]> DownloadRange(long position, long numBytes, CancellationToken ct)
        {
            // HTTP ranges include both ends, so position 100 with numBytes 50 gives bytes=100-149.
            long end = position + numBytes - 1;
            var request = new WebRequestInfo
            {
                Url = ID,
                Headers = new Dictionary<string, string> { { "Range", "bytes=" + position + "-" + end } },
                XRGWebRequestInfo = new XRGWebRequestInfo { isXRGRequest = true, StartPosition = position, EndPosition = end }
            };

            WebRequestResponse response = null;
            // A failed response is retried with the same request, and only the last response is
            // kept for the error. If MaxRetries is zero or less, no request is sent and response
            // stays null, which is why the exception below uses null-conditional access.
            for (int attempt = 0; attempt < UnityWebRequestHttpProvider.MaxRetries; attempt++)
            {
                // Checked before each attempt, so a cancel between retries stops any further
                // request.
                ct.ThrowIfCancellationRequested();
                response = await provider.SendRequestAsync(request, ct);
                if (response.success)
                {
                    rangeCache.RecordRangeResponse(ID, request);
                    return response.attachment;
                }
            }

            // Rechecked so that a cancel during the last attempt ends as a cancellation rather
            // than as a download failure.
            ct.ThrowIfCancellationRequested();
            throw new Exception("Failed to download " + ID + " bytes " + position + "-" + end + ": " + response?.statusCode, response?.exception);
        }
    }
}
