// Stand-in for the Unity engine: UnityWebRequest and its handlers, working through HttpClient.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// The request runs on a worker task; when it ends the results are stored and the operation's
    /// isDone turns true, which the coroutine runner polls. Errors read as Unity's ("Cannot resolve
    /// destination host", "Request timeout", "HTTP/1.1 404 Not Found", …).
    /// A redirect beyond redirectLimit (0 = none followed) ends as a ConnectionError.
    /// The environment variable SELRONOR_WEB_HOSTS ("host=http://127.0.0.1:8080,host2=…") sends
    /// requests for a named host to a local base URL, keeping path and query.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        readonly object gate = new object();
        readonly string url;
        readonly string method;
        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        CancellationTokenSource cancel;
        bool aborted;
        Result state = Result.InProgress;
        string failure;
        ulong received;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string url) =>
            new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds for the whole request; 0 means no limit.</summary>
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;

        public Result result { get { lock (gate) return state; } }
        public string error { get { lock (gate) return failure; } }
        /// <summary>
        /// The byte count is set only when the request ends, so it reads 0 while the body
        /// downloads; in Unity it rises as data arrives.
        /// </summary>
        public ulong downloadedBytes { get { lock (gate) return received; } }

        /// <summary>
        /// Headers are stored with no checks here; Unity throws an ArgumentException for a null or
        /// empty header name.
        /// </summary>
        public void SetRequestHeader(string name, string value) => headers.Add(new KeyValuePair<string, string>(name, value));

        /// <summary>
        /// Calling this a second time starts another run here; Unity throws an
        /// InvalidOperationException when a request that was already sent is sent again.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            lock (gate) cancel = new CancellationTokenSource();
            Task.Run(() => Run(operation));
            return operation;
        }

        public void Abort()
        {
            lock (gate) {
                if (state != Result.InProgress || aborted) return;
                aborted = true;
                cancel?.Cancel();
            }
        }

        /// <summary>
        /// Dispose only aborts here; Unity also releases the request and by default disposes its
        /// upload and download handlers.
        /// </summary>
        public void Dispose() => Abort();

        async Task Run(UnityWebRequestAsyncOperation operation)
        {
            Result outcome = Result.Success;
            string message = null;
            byte[] body = null;
            CancellationToken token;
            lock (gate) token = cancel.Token;
            var handler = new HttpClientHandler {
                AllowAutoRedirect = redirectLimit > 0,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };
            if (redirectLimit > 0) handler.MaxAutomaticRedirections = redirectLimit;
            using (var client = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan })
            using (var timer = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource())
            using (var both = CancellationTokenSource.CreateLinkedTokenSource(token, timer.Token)) {
                try {
                    var request = new HttpRequestMessage(new HttpMethod(method), Target(url));
                    if (uploadHandler != null) {
                        request.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
                        request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/octet-stream");
                    }
                    foreach (var header in headers)
                        if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value) && request.Content != null) {
                            request.Content.Headers.Remove(header.Key);
                            request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }
                    using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, both.Token).ConfigureAwait(false)) {
                        body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400 && response.Headers.Location != null) {
                            outcome = Result.ConnectionError;
                            message = "Redirect limit exceeded";
                        } else if ((int)response.StatusCode >= 400) {
                            outcome = Result.ProtocolError;
                            message = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                        }
                    }
                } catch (OperationCanceledException) when (token.IsCancellationRequested) {
                    outcome = Result.ConnectionError; message = "Request aborted";
                } catch (OperationCanceledException) {
                    outcome = Result.ConnectionError; message = "Request timeout";
                } catch (Exception e) {
                    outcome = Result.ConnectionError; message = Describe(e);
                }
            }
            lock (gate) {
                if (body != null && downloadHandler != null) downloadHandler.data = body;
                received = body == null ? 0 : (ulong)body.Length;
                failure = message;
                state = outcome;
                cancel.Dispose();
                cancel = null;
            }
            operation.Complete();
        }

        static string Describe(Exception e)
        {
            for (Exception x = e; x != null; x = x.InnerException) {
                if (x is SocketException socket) {
                    if (socket.SocketErrorCode == SocketError.HostNotFound || socket.SocketErrorCode == SocketError.NoData
                        || socket.SocketErrorCode == SocketError.TryAgain) return "Cannot resolve destination host";
                    return "Cannot connect to destination host";
                }
                if (x is System.Security.Authentication.AuthenticationException) return "Unable to complete SSL connection";
                if (x is UriFormatException) return "Cannot resolve destination host";
            }
            return "Unknown Error";
        }

        /// <summary>
        /// The same SELRONOR_WEB_HOSTS map for HttpWebRequest (FleetSharing, ChartLibrary): an
        /// https:// request to a named host goes to its local base URL. The player calls this at start.
        /// </summary>
        internal static void MapWebRequests()
        {
            string map = Environment.GetEnvironmentVariable("SELRONOR_WEB_HOSTS");
            if (string.IsNullOrEmpty(map)) return;
            foreach (string entry in map.Split(',')) {
                int equals = entry.IndexOf('=');
                if (equals > 0) System.Net.WebRequest.RegisterPrefix("https://" + entry.Substring(0, equals).Trim() + "/", new LocalHost());
            }
        }
        sealed class LocalHost : System.Net.IWebRequestCreate { public System.Net.WebRequest Create(Uri uri) => System.Net.WebRequest.CreateHttp(Target(uri.AbsoluteUri)); }

        /// <summary>A host named in SELRONOR_WEB_HOSTS is replaced by its local base URL.</summary>
        static Uri Target(string url)
        {
            var uri = new Uri(url);
            string map = Environment.GetEnvironmentVariable("SELRONOR_WEB_HOSTS");
            if (string.IsNullOrEmpty(map)) return uri;
            foreach (string entry in map.Split(',')) {
                int equals = entry.IndexOf('=');
                if (equals <= 0 || !string.Equals(entry.Substring(0, equals).Trim(), uri.Host, StringComparison.OrdinalIgnoreCase)) continue;
                var local = new Uri(entry.Substring(equals + 1).Trim());
                return new Uri(local.GetLeftPart(UriPartial.Authority) + local.AbsolutePath.TrimEnd('/') + uri.PathAndQuery);
            }
            return uri;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() { }
    }

    public class UploadHandler : IDisposable
    {
        internal byte[] data;
        public void Dispose() { }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler : IDisposable
    {
        byte[] bytes;
        public byte[] data { get { lock (this) return bytes; } internal set { lock (this) bytes = value; } }
        public string text => data == null ? "" : Encoding.UTF8.GetString(data);
        public void Dispose() { }
    }

    public class DownloadHandlerBuffer : DownloadHandler { }
}
