using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valsafen
{
    public interface IHttpProvider
    {
        Task<WebRequestResponse> SendRequestAsync(WebRequestInfo requestInfo, CancellationToken ct);
    }

    public class WebRequestInfo
    {
        public string Url;
        public Dictionary<string, string> Headers;
        public XRGWebRequestInfo XRGWebRequestInfo;
    }

    // A range request of a model's data; EndPosition is inclusive.
    public struct XRGWebRequestInfo
    {
        public bool isXRGRequest;
        /// <summary>
        /// The byte count is End − Start + 1; 0 to 1023 is 1024 bytes.
        /// </summary>
        public long StartPosition;
        public long EndPosition;
    }

    public class WebRequestResponse
    {
        public bool success;
        public HttpStatusCode statusCode;
        public Exception exception;
        public byte[] attachment;
    }

    // HTTP status codes (cast from the response code), and the negative codes of failures that have none.
    public enum HttpStatusCode
    {
        /// <summary>
        /// Negative so they cannot clash with real HTTP codes, which are positive.
        /// </summary>
        VALSAFEN_EMPTY_RESPONSE_SUSPECTED = -3,
        HTTP_REQUEST_EXCEPTION = -2,
    }

    internal static class Constants
    {
        public static readonly bool DEBUG_LOG_MESH_REQUEST = false;
    }
}
