/*
 * Lets code await Unity web requests, and sends HTTP requests through UnityWebRequest behind the
 * IHttpProvider interface. The GetAwaiter extensions wrap a UnityWebRequestAsyncOperation in an
 * awaiter that resumes the awaiting code from the operation's completed event. SendRequestAsync
 * builds a buffered request, sends it through that awaiter, and turns the outcome into a
 * WebRequestResponse. Exceptions, aborts, cancellation, transport errors and empty XRG replies
 * each return early with a different shape, and only a complete reply carries the downloaded bytes
 * with success set to true.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Valsafen
{
    /// <summary>
    /// Subscribes to completed in the constructor and stores a single continuation in OnCompleted.
    /// The event handler runs whatever continuation is stored when the operation finishes.
    /// </summary>
    public class UnityWebRequestAwaiter : System.Runtime.CompilerServices.INotifyCompletion
    {
        private UnityWebRequestAsyncOperation asyncOp;
        private Action continuation;
     
        public UnityWebRequestAwaiter(UnityWebRequestAsyncOperation asyncOp)
        {
            this.asyncOp = asyncOp;
            if (asyncOp != null) asyncOp.completed += OnRequestCompleted;
        }
     
        /// <summary>
        /// The await machinery reads this first and calls OnCompleted only when the operation is
        /// not yet done.
        /// </summary>
        public bool IsCompleted { get { return asyncOp.isDone; } }
     
        public void GetResult() { } // Void, so nothing to get
     
        public void OnCompleted(Action continuation)
        {
            this.continuation = continuation;
        }
     
        void OnRequestCompleted(AsyncOperation _)
        {
            continuation?.Invoke();
        }
    }
 
    public static class ExtensionMethods
    {
        /// <summary>
        /// Makes a UnityWebRequestAsyncOperation awaitable, which is what lets SendRequestAsync
        /// write await request.SendWebRequest().
        /// </summary>
        public static UnityWebRequestAwaiter GetAwaiter(this UnityWebRequestAsyncOperation asyncOp)
        {
            return new UnityWebRequestAwaiter(asyncOp);
        }
        
        public static UnityWebRequestAwaiter GetAwaiter(this UnityWebRequestAsyncOperation asyncOp, CancellationToken ct)
        {
            // Cancelling the token aborts the underlying web request.
            ct.Register(() => asyncOp.webRequest.Abort());
            return new UnityWebRequestAwaiter(asyncOp);
        }
    }

    public class UnityWebRequestHttpProvider : IHttpProvider, IDisposable
    {
        internal static readonly int MaxRetries = 10;
        internal static readonly int MaxConnections = 20;
        internal static readonly int ProgressIntervalMs = 1000;
        /// <summary>
        /// Applied to each request's timeout property, in seconds.
        /// </summary>
        internal static readonly int TimeoutSeconds = 40;
         
        public async Task<WebRequestResponse> SendRequestAsync(WebRequestInfo requestInfo, CancellationToken ct)
        {
            var response = new WebRequestResponse();
            var aborted = false;
            Exception exception = null;
                
            // DownloadHandlerBuffer collects the response body in memory for downloadHandler.data.
            // With no upload handler attached, no request body is sent.
            using (var request = new UnityWebRequest(requestInfo.Url, ErrorMessages.Messages.GetMethod(), new DownloadHandlerBuffer(), null))
            {
                if (requestInfo.Headers != null)
                    foreach (var header in requestInfo.Headers)
                        request.SetRequestHeader(header.Key, header.Value);

                request.timeout = TimeoutSeconds;
                
                // Cancel request
                using var cancelRegistration = ct.Register(() =>
                {
                    // The callback aborts only when responseCode is not -1, and it records this in
                    // aborted so the later checks return early. Any exception raised while
                    // touching the request here is swallowed.
                    try
                    {
                        if (request != null && request.responseCode != -1)
                        {
                            aborted = true;
                            request?.Abort();
                        }
                    }
                    catch
                    {
                    }
                });

                // Request Call
                if (!aborted && !ct.IsCancellationRequested)
                {
                    try
                    {
                        // Awaiting goes through UnityWebRequestAwaiter and resumes when the
                        // operation's completed event fires.
                        await request.SendWebRequest();
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }

                // Exception handling
                if (!aborted && exception != null)
                    return new WebRequestResponse
                    {
                        success = false,
                        statusCode = HttpStatusCode.HTTP_REQUEST_EXCEPTION,
                        exception = exception
                    };
                #region Request end handling
                
                // Aborted, cancelled and errored requests return with only statusCode copied from
                // responseCode and success left as constructed.
                response.statusCode = (HttpStatusCode)request.responseCode;
                if (aborted) return response;

                if (ct.IsCancellationRequested) return response;
                
                // success only
                if (request.error != null) return response;

                var attachment = request.downloadHandler.data;
                // For XRG requests, an empty body with no error is reported as
                // VALSAFEN_EMPTY_RESPONSE_SUSPECTED instead of as success.
                if (requestInfo.XRGWebRequestInfo.isXRGRequest)
                {
                    // We have determined that sometimes there is no error even if the response is an empty byte array.
                    // Therefore, we will process it as a success, but treat it as a kind of failure.
                    if (attachment.Length == 0)
                    {
                        response.success = false;
                        response.statusCode = HttpStatusCode.VALSAFEN_EMPTY_RESPONSE_SUSPECTED;
                        return response;
                    }
                    
                    // Logging runs only when the debug flag is set, and it checks the body length
                    // against the requested byte range.
                    if (Constants.DEBUG_LOG_MESH_REQUEST) WriteRequestLog(requestInfo.XRGWebRequestInfo, attachment);
                }

                response.attachment = attachment;
                response.success = true;

                return response;
                
                #endregion
            }
            
        }

        /// <summary>
        /// StartPosition and EndPosition are inclusive, so Start 0 and End 1023 expect 1024 bytes.
        /// A mismatch or a null attachment is logged as an error and is not thrown.
        /// </summary>
        private void WriteRequestLog(XRGWebRequestInfo requestInfo, System.Collections.Generic.IEnumerable<byte> attachment)
        {
            if (!requestInfo.isXRGRequest)
                return;
            
            long requestContentLength = requestInfo.EndPosition - requestInfo.StartPosition + 1;
            if (attachment == null)
            {
                UnityEngine.Debug.LogError(ErrorMessages.Messages.MeshRequestEmpty() + requestContentLength.ToString());
                return;
            }

            // Consider more cases than byte[], ICollection<byte>.
            int attachmentLength = 0;
            // byte[] and ICollection report their length directly. Other sequences fall back to
            // Count(), which enumerates them.
            if (attachment is byte[] asBytes)
            {
                attachmentLength = asBytes.Length;
            }
            else if (attachment is System.Collections.Generic.ICollection<byte> asCollection)
            {
                attachmentLength = asCollection.Count;
            }
            else
            {
                attachmentLength = attachment.Count();
            }
            if (requestContentLength != attachmentLength)
                UnityEngine.Debug.LogError(string.Format(ErrorMessages.Messages.MeshRequestLengthMismatchFormat(),
                    requestInfo.StartPosition, requestInfo.EndPosition, requestContentLength, attachmentLength));
        }
        
        /// <summary>
        /// Holds nothing to release, because each UnityWebRequest is disposed by its own using
        /// block.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
