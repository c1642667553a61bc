// Stand-in for the host that serves published models (a static web server or CDN): serves the files of a folder
// over HTTP on 127.0.0.1 (a free port) with byte ranges: "Range: bytes=a-b" -> 206 + Content-Range, no Range -> 200,
// a missing file -> 404, a range past the end -> 416. Requests lists what was asked, for tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ModelServer
{
    public sealed class StaticFileServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string root;
        private readonly List<string> requests = new List<string>();

        /// <summary>"http://127.0.0.1:port/"; a file's URL is BaseUrl + its path relative to the root folder.</summary>
        public string BaseUrl { get; }

        /// <summary>Each request so far: "/path" or "/path bytes=a-b".</summary>
        public string[] Requests { get { lock (requests) return requests.ToArray(); } }

        public StaticFileServer(string rootFolder)
        {
            root = Path.GetFullPath(rootFolder);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                string range = context.Request.Headers["Range"];
                string relative = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                lock (requests) requests.Add(range == null ? relative : relative + " " + range);

                string path = Path.GetFullPath(Path.Combine(root, relative.TrimStart('/')));
                if (!path.StartsWith(root, StringComparison.Ordinal) || !File.Exists(path))
                {
                    response.StatusCode = 404;
                    response.Close();
                    return;
                }

                byte[] data = File.ReadAllBytes(path);
                long start = 0, end = data.Length - 1;
                if (range != null && range.StartsWith("bytes="))
                {
                    string[] bounds = range.Substring(6).Split('-');
                    start = long.Parse(bounds[0]);
                    end = Math.Min(end, long.Parse(bounds[1]));
                    if (start >= data.Length || start > end)
                    {
                        response.StatusCode = 416;
                        response.AddHeader("Content-Range", "bytes */" + data.Length);
                        response.Close();
                        return;
                    }
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + data.Length);
                }
                response.ContentLength64 = end - start + 1;
                response.OutputStream.Write(data, (int)start, (int)(end - start + 1));
                response.Close();
            }
            catch (Exception)
            {
                response.Abort();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
