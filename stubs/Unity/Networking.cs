// Stand-in for Unity's UnityEngine.Networking.UnityWebRequest: sends over one shared HttpClient; the result is
// applied and `completed` raised on the main thread (through UnityEngine.StandIn.Player), as in Unity.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Unity's enum also has DataProcessingError, which this stub never produces.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        UnityWebRequestAsyncOperation operation;
        bool aborted;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public string method { get; set; } = "GET";
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; }
        public bool isDone => result != Result.InProgress;

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            operation = new UnityWebRequestAsyncOperation(this);
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            _ = SendAsync();
            return operation;
        }

        async Task SendAsync()
        {
            Result outcome;
            long code = 0;
            byte[] body = null;
            string message = null;
            try
            {
                using (var request = new HttpRequestMessage(new HttpMethod(method), url))
                {
                    if (uploadHandler?.data != null) request.Content = new ByteArrayContent(uploadHandler.data);
                    foreach (var h in headers)
                        if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value))
                            request.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    using (var response = await client.SendAsync(request, cancel.Token).ConfigureAwait(false))
                    {
                        code = (long)response.StatusCode;
                        body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        outcome = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                        if (!response.IsSuccessStatusCode) message = "HTTP/1.1 " + code + " " + response.ReasonPhrase;
                    }
                }
            }
            catch (Exception e)
            {
                outcome = Result.ConnectionError;
                message = cancel.IsCancellationRequested ? (aborted ? "Request aborted" : "Request timeout")
                    : e is HttpRequestException ? "Cannot connect to destination host" : e.Message;
            }
            StandIn.Player.Post(() =>
            {
                if (isDone) return;
                responseCode = code;
                error = message;
                if (body != null) downloadHandler?.Receive(body);
                result = outcome;
                operation.Complete();
            });
        }

        // Ends a request in flight with a ConnectionError ("Request aborted"); does nothing once done.
        public void Abort()
        {
            if (operation is null || isDone) return;
            aborted = true;
            cancel.Cancel();
        }

        /// <summary>
        /// Both handlers are always disposed here, whereas Unity disposes them only while
        /// disposeDownloadHandlerOnDispose and disposeUploadHandlerOnDispose are true, which is
        /// their default.
        /// </summary>
        public void Dispose()
        {
            Abort();
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) => webRequest = request;

        public UnityWebRequest webRequest { get; }
    }

    public abstract class DownloadHandler : IDisposable
    {
        byte[] received;

        public byte[] data => received;

        internal void Receive(byte[] bytes) => received = bytes;

        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }

        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) => this.data = data;
    }
}
